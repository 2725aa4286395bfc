/*
 * HTTP client for the notification red dot endpoints. GetSummary sends an authenticated GET to the
 * configured summary path, and Read POSTs the ids to clear as a JSON body. Both take path and
 * timeout from the config given at construction. An unset path is reported through onError without
 * sending anything, and response text goes through a shared deserializer.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

public sealed class CollectionRedDotApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;
    public CollectionRedDotApi(IRequestChannel channel, AIBackendHttpConfig config) { mChannel = channel; mConfig = config; }
    public void GetSummary(AIRuntimeDriver runner, Action<ApiResponse<CollectionRedDotSummaryData>> onSuccess, Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(mConfig.NotificationSummaryApiPath)) { onError?.Invoke("红点概览接口路径未配置"); return; }
        mChannel.Send(runner, new ChannelRequest { Path = mConfig.NotificationSummaryApiPath, Method = AIHttpMethod.Get, TimeoutSeconds = mConfig.RequestTimeoutSeconds, RequireAuth = true }, resp => Deserialize(resp.Text, onSuccess, onError), resp => onError?.Invoke(ChannelResponse.GetErrorMessage(resp)));
    }
    public void Read(AIRuntimeDriver runner, IReadOnlyList<string> ids, Action<ApiResponse<CollectionRedDotReadData>> onSuccess, Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(mConfig.NotificationReadApiPath)) { onError?.Invoke("红点清除接口路径未配置"); return; }
        // The body has the form {"notificationIds": [...]}, keyed by the request model's
        // JsonProperty name.
        mChannel.Send(runner, new ChannelRequest { Path = mConfig.NotificationReadApiPath, Method = AIHttpMethod.Post, Body = JsonConvert.SerializeObject(new CollectionRedDotReadRequest { notificationIds = ids }), TimeoutSeconds = mConfig.RequestTimeoutSeconds, RequireAuth = true }, resp => Deserialize(resp.Text, onSuccess, onError), resp => onError?.Invoke(ChannelResponse.GetErrorMessage(resp)));
    }
    /// <summary>
    /// A parse failure reaches onError as a fixed prefix plus the exception message. A JSON null
    /// body deserializes to null and reaches onSuccess as null, which callers check for.
    /// </summary>
    private static void Deserialize<T>(string json, Action<ApiResponse<T>> onSuccess, Action<string> onError) { try { onSuccess?.Invoke(JsonConvert.DeserializeObject<ApiResponse<T>>(json)); } catch (Exception e) { onError?.Invoke("红点响应解析失败: " + e.Message); } }
}
