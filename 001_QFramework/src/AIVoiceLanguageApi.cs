/*
 * Sends a business language number to the backend and parses the reply into
 * AIVoiceLanguageSwitchResponse. The path and timeout are read from the injected
 * AIBackendHttpConfig on each call. A null request, channel errors and unparseable replies all
 * reach the caller as one string callback.
 */
using System;
using Newtonsoft.Json;

/// <summary>
/// 运行时只提交业务语种编号；响应同样只暴露业务语种编号。
/// </summary>
public class AIVoiceLanguageApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public AIVoiceLanguageApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    /// <summary>
    /// 切换 AI backend 后续回复输出语言。
    /// </summary>
    /// <param name="runner">发送请求的运行时驱动。</param>
    /// <param name="request">业务语种切换请求。</param>
    /// <param name="onSuccess">切换成功且响应可解析时的回调。</param>
    /// <param name="onError">网络失败、业务失败或响应损坏时的回调。</param>
    public void SwitchVoiceLanguage(
        AIRuntimeDriver runner,
        AIVoiceLanguageSwitchRequest request,
        Action<AIVoiceLanguageSwitchResponse> onSuccess,
        Action<string> onError)
    {
        // Checked before any request is built, so a null request never reaches the channel.
        if (request == null)
        {
            onError?.Invoke("语音语种切换请求不能为空");
            return;
        }

        mChannel.Send(runner, new ChannelRequest {
            Path = mConfig.VoiceLanguageSwitchApiPath, Method = AIHttpMethod.Post,
            Body = JsonConvert.SerializeObject(request), TimeoutSeconds = mConfig.RequestTimeoutSeconds }, response =>
        {
            try
            {
                // The parsed envelope is handed over without checking code, so a reply carrying a
                // failure code still arrives through onSuccess.
                var resp = JsonConvert.DeserializeObject<AIVoiceLanguageSwitchResponse>(response.Text);
                onSuccess?.Invoke(resp);
            }
            catch (Exception e)
            {
                // Any exception in the try block lands here, including one thrown by onSuccess
                // itself, and is reported as a deserialization failure.
                onError?.Invoke("语音语种切换响应反序列化失败: " + e.Message);
            }
        }, errorResponse =>
        {
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }
}

/// <summary>
/// Serializes as {"output_language":2} for language number 2.
/// </summary>
[Serializable]
public class AIVoiceLanguageSwitchRequest
{
    /// <summary>
    /// 业务语种编号。
    /// </summary>
    public int output_language;
}

[Serializable]
public class AIVoiceLanguageSwitchResponse
{
    public int code;
    public string message;
    public AIVoiceLanguageSwitchData data;
}

[Serializable]
public class AIVoiceLanguageSwitchData
{
    /// <summary>
    /// OutputLanguageType exposes this number through a plain cast, so any integer converts, even
    /// one with no named LanguageType member. JsonIgnore keeps that property out of the JSON.
    /// </summary>
    public int output_language;

    /// <summary>
    /// 业务语种编号对应的语言枚举。
    /// </summary>
    [JsonIgnore]
    public LanguageType OutputLanguageType => (LanguageType)output_language;
}
