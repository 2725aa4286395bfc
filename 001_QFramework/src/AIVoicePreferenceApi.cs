/*
 * Turns the server-side speech output flag on or off with an authenticated PUT whose body holds
 * only tts_enabled. The path and timeout are read from the injected config at call time. A missing
 * path, channel errors and unreadable replies go to the string error callback, and a parsed reply
 * goes to onSuccess.
 */
using System;
using Newtonsoft.Json;

/// <summary>
/// 语音播报开关只提交布尔值。
/// </summary>
public class AIVoicePreferenceApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public AIVoicePreferenceApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    /// <summary>
    /// 切换服务端可见的语音播报开关。
    /// </summary>
    /// <param name="runner">发送请求的运行时驱动。</param>
    /// <param name="enabled">新的语音播报状态。</param>
    /// <param name="onSuccess">服务端确认成功时的回调。</param>
    /// <param name="onError">网络失败、认证失败或响应损坏时的回调。</param>
    public void SetVoiceOutputEnabled(
        AIRuntimeDriver runner,
        bool enabled,
        Action<AIVoicePreferenceResponse> onSuccess,
        Action<string> onError)
    {
        // The null-conditional sends a null config into this error branch instead of throwing.
        if (string.IsNullOrWhiteSpace(mConfig?.VoicePreferenceApiPath))
        {
            onError?.Invoke("语音播报设置接口路径未配置");
            return;
        }

        // Passing true produces the body {"tts_enabled":true}. RequireAuth is set explicitly even
        // though true is also ChannelRequest's default.
        mChannel.Send(
            runner,
            new ChannelRequest
            {
                Path = mConfig.VoicePreferenceApiPath,
                Method = AIHttpMethod.Put,
                Body = JsonConvert.SerializeObject(new AIVoicePreferenceRequest { tts_enabled = enabled }),
                TimeoutSeconds = mConfig.RequestTimeoutSeconds,
                RequireAuth = true
            },
            response =>
            {
                try
                {
                    // The reply's code is not checked, so a parsed envelope with a failure code
                    // still goes to onSuccess.
                    var result = JsonConvert.DeserializeObject<AIVoicePreferenceResponse>(response.Text);
                    onSuccess?.Invoke(result);
                }
                catch (Exception e)
                {
                    // Reached for any exception in the try block, so one raised inside onSuccess
                    // is also reported as a deserialization failure.
                    onError?.Invoke("语音播报设置响应反序列化失败: " + e.Message);
                }
            },
            errorResponse =>
            {
                onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
            });
    }
}

[Serializable]
public class AIVoicePreferenceRequest
{
    /// <summary>
    /// 是否在服务端输出 TTS。
    /// </summary>
    public bool tts_enabled;
}

[Serializable]
public class AIVoicePreferenceResponse
{
    public int code;
    public string message;
    public AIVoicePreferenceData data;
}

[Serializable]
public class AIVoicePreferenceData
{
    public bool tts_enabled;
}
