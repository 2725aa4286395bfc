/*
 * Fetches the recharge catalog over the request channel and returns it to the caller as a
 * RechargeCatalogResponse or an error string. Unlike CreditsApi, the response has no envelope
 * check and is deserialized directly.
 */
using System;
using Newtonsoft.Json;

public class RechargeApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public RechargeApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    public void GetCatalog(AIRuntimeDriver runner, Action<RechargeCatalogResponse> onSuccess, Action<string> onError)
    {
        // When no path is configured, the error callback runs at once and nothing is sent.
        if (string.IsNullOrWhiteSpace(mConfig.RechargeCatalogApiPath)) { onError?.Invoke("充值目录接口路径未配置"); return; }
        mChannel.Send(runner, new ChannelRequest
        {
            Path = mConfig.RechargeCatalogApiPath, Method = AIHttpMethod.Get,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds, RequireAuth = true
        }, response =>
        {
            // Any deserialization exception becomes an error message that includes the exception
            // text.
            try { onSuccess?.Invoke(JsonConvert.DeserializeObject<RechargeCatalogResponse>(response.Text)); }
            catch (Exception exception) { onError?.Invoke("充值目录响应反序列化失败: " + exception.Message); }
        }, errorResponse => onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse)));
    }
}
