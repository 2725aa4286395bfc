/*
 * Fetches the static resource manifest. After checking the configured path, it sends an
 * authenticated GET with the configured timeout through the injected channel and parses the reply
 * into LaunchRemoteWarmupResponse. Parse failures and transport failures both reach onError as
 * text.
 */
using System;
using Newtonsoft.Json;

public class LaunchRemoteWarmupApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public LaunchRemoteWarmupApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    public void GetWarmupManifest(
        AIRuntimeDriver runner,
        Action<LaunchRemoteWarmupResponse> onSuccess,
        Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(mConfig.StaticImageResourcesApiPath))
        {
            onError?.Invoke("静态图片资源清单接口路径未配置");
            return;
        }

        var request = new ChannelRequest
        {
            Path = mConfig.StaticImageResourcesApiPath,
            Method = AIHttpMethod.Get,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = true
        };

        mChannel.Send(
            runner,
            request,
            response =>
            {
                try
                {
                    // onSuccess runs inside the try, so an exception from the caller's handler is
                    // reported with the parse-failure message.
                    var payload = JsonConvert.DeserializeObject<LaunchRemoteWarmupResponse>(response.Text);
                    onSuccess?.Invoke(payload);
                }
                catch (Exception exception)
                {
                    onError?.Invoke($"静态图片资源清单响应反序列化失败: {exception.Message}");
                }
            },
            errorResponse =>
            {
                onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
            });
    }
}
