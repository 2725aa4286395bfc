/*
 * Wraps the two inventory HTTP endpoints: a GET for the item list, optionally filtered by item
 * type, and a POST that uses an item. Each method first checks that its path is configured in the
 * shared AIBackendHttpConfig. It then builds an authenticated ChannelRequest with the configured
 * timeout and hands it to the injected IRequestChannel. Replies are parsed with Json.NET into the
 * matching response type, and transport failures are turned into text by
 * ChannelResponse.GetErrorMessage. The caller therefore gets either onSuccess with a parsed
 * payload or onError with a message.
 */
using System;
using Newtonsoft.Json;

public class InventoryApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public InventoryApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    public void GetInventoryList(
        AIRuntimeDriver runner,
        Action<InventoryListResponse> onSuccess,
        Action<string> onError)
    {
        // Passing null as the type selects the unfiltered path.
        GetInventoryList(runner, null, onSuccess, onError);
    }

    public void GetInventoryList(
        AIRuntimeDriver runner,
        string itemType,
        Action<InventoryListResponse> onSuccess,
        Action<string> onError)
    {
        // A blank path ends the call here with onError, and no request is sent.
        if (string.IsNullOrWhiteSpace(mConfig.InventoryListApiPath))
        {
            onError?.Invoke("背包列表接口路径未配置");
            return;
        }

        // With itemType "food & tool" the path becomes the configured path plus
        // "?itemType=food%20%26%20tool". The '?' is always added, so the configured path is
        // expected to carry no query string of its own.
        var request = new ChannelRequest
        {
            Path = string.IsNullOrWhiteSpace(itemType)
                ? mConfig.InventoryListApiPath
                : mConfig.InventoryListApiPath + "?itemType=" + Uri.EscapeDataString(itemType),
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
                    // JSON text "null" gives a null payload, which is still passed to onSuccess.
                    // Because onSuccess runs inside the try, an exception from the caller's
                    // handler is also reported through onError with the parse-failure prefix.
                    var payload = JsonConvert.DeserializeObject<InventoryListResponse>(response.Text);
                    onSuccess?.Invoke(payload);
                }
                catch (Exception exception)
                {
                    onError?.Invoke($"背包列表响应反序列化失败: {exception.Message}");
                }
            },
            errorResponse => { onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse)); });
    }

    public void UseInventoryItem(
        AIRuntimeDriver runner,
        InventoryUseRequest request,
        Action<InventoryUseResponse> onSuccess,
        Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(mConfig.InventoryUseApiPath))
        {
            onError?.Invoke("背包物品使用接口路径未配置");
            return;
        }

        // These checks repeat the ones in InventorySystem, so a direct caller cannot send an empty
        // id or a non-positive quantity.
        if (request == null || string.IsNullOrWhiteSpace(request.itemId))
        {
            onError?.Invoke("使用物品 itemId 不能为空");
            return;
        }

        if (request.quantity <= 0)
        {
            onError?.Invoke("使用物品 quantity 必须大于 0");
            return;
        }

        var channelRequest = new ChannelRequest
        {
            Path = mConfig.InventoryUseApiPath,
            Method = AIHttpMethod.Post,
            Body = JsonConvert.SerializeObject(request),
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = true
        };

        mChannel.Send(
            runner,
            channelRequest,
            response =>
            {
                try
                {
                    var payload = JsonConvert.DeserializeObject<InventoryUseResponse>(response.Text);
                    onSuccess?.Invoke(payload);
                }
                catch (Exception exception)
                {
                    onError?.Invoke($"背包物品使用响应反序列化失败: {exception.Message}");
                }
            },
            errorResponse => { onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse)); });
    }
}
