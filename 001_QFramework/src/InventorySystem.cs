/*
 * Coordinates the player's inventory. Each request gets a fresh InventoryApi built from the
 * current backend config, and each reply's business code is checked. On success the system updates
 * InventoryModel and sends events. List loads are guarded by a revision counter and the access
 * token captured at call time, so a reply from an older request, a different session or after
 * deinit is dropped without calling either callback. Asset-refresh events with the inventory flag
 * trigger a reload with no callbacks.
 */
using System;
using QFramework;

/// <summary>
/// 玩家个人背包系统
/// </summary>
public class InventorySystem : AbstractSystem
{
    private IUnRegister mAssetRefreshSubscription;
    /// <summary>
    /// Bumped by every list request and by OnDeinit; only a reply whose captured value still
    /// matches may touch the model.
    /// </summary>
    private int mListRevision;
    protected override void OnInit()
    {
        // Created before any request, since every call passes AIRuntimeDriver.Instance as the
        // runner.
        AIRuntimeDriver.CreateIfNeeded();
        mAssetRefreshSubscription = this.GetArchitecture().RegisterEvent<AccountAssetsRefreshRequestedEvent>(evt =>
        {
            if (evt.Inventory)
            {
                GetInventoryList(null, null);
            }
        });
    }

    protected override void OnDeinit()
    {
        mAssetRefreshSubscription?.UnRegister();
        // Replies to list requests still in flight will now fail the revision check and be
        // ignored.
        mListRevision++;
    }

    public void GetInventoryList(
        Action<InventoryListResponse> onSuccess,
        Action<string> onError)
    {
        var api = CreateApiWithCurrentConfig();
        int revision = ++mListRevision;
        var expectedAccessToken = this.GetModel<AccountSessionModel>().AccessToken;

        api.GetInventoryList(
            AIRuntimeDriver.Instance,
            response =>
            {
                // Example: request A takes revision 1 and request B takes revision 2. If A's reply
                // arrives after B started, 1 != 2 and it is ignored. A change of access token
                // between send and reply is caught the same way.
                if (revision != mListRevision ||
                    expectedAccessToken != this.GetModel<AccountSessionModel>().AccessToken)
                {
                    return;
                }
                if (!IsBusinessSuccess(response, out string errorMessage))
                {
                    onError?.Invoke(errorMessage);
                    return;
                }

                // The model is replaced before the event is sent, so listeners that read
                // InventoryModel already see the new items.
                this.GetModel<InventoryModel>()?.ReplaceItems(response.data?.items);
                this.SendEvent(new InventoryListUpdatedEvent { Data = response.data });
                onSuccess?.Invoke(response);
            },
            error =>
            {
                if (revision != mListRevision ||
                    expectedAccessToken != this.GetModel<AccountSessionModel>().AccessToken)
                {
                    return;
                }
                onError?.Invoke(error);
            });
    }

    /// <summary>
    /// Fetches the souvenir-typed list for its caller only. It has no revision or token guard,
    /// makes no model update and sends no event, and transport errors go to onError unchanged.
    /// </summary>
    public void GetSouvenirList(
        Action<InventoryListResponse> onSuccess,
        Action<string> onError)
    {
        var api = CreateApiWithCurrentConfig();
        api.GetInventoryList(
            AIRuntimeDriver.Instance,
            "souvenir",
            response =>
            {
                if (!IsBusinessSuccess(response, out string errorMessage))
                {
                    onError?.Invoke(errorMessage);
                    return;
                }

                onSuccess?.Invoke(response);
            },
            onError);
    }

    public void UseInventoryItem(string itemId, Action<InventoryUseResponse> onSuccess, Action<string> onError)
    {
        UseInventoryItem(itemId, 1, onSuccess, onError);
    }

    public void UseInventoryItem(
        string itemId,
        int quantity,
        Action<InventoryUseResponse> onSuccess,
        Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            onError?.Invoke("物品 ID 不能为空");
            return;
        }

        if (quantity <= 0)
        {
            onError?.Invoke("使用数量必须大于 0");
            return;
        }

        var api = CreateApiWithCurrentConfig();
        var request = new InventoryUseRequest
        {
            itemId = itemId,
            quantity = quantity,
        };

        api.UseInventoryItem(
            AIRuntimeDriver.Instance,
            request,
            response =>
            {
                if (!IsBusinessSuccess(response, out string errorMessage))
                {
                    onError?.Invoke(errorMessage);
                    return;
                }

                var inventoryModel = this.GetModel<InventoryModel>();
                // The model is patched only when the reply names an item. GetRemainingQuantity
                // returns 0 when no quantity field is present, which removes the item unless it
                // has a virtual quantity.
                if (inventoryModel != null && response.data != null)
                {
                    string itemIdFromResponse = response.data.ResolveItemId();
                    if (!string.IsNullOrWhiteSpace(itemIdFromResponse))
                    {
                        inventoryModel.TryApplyRemainingQuantity(
                            itemIdFromResponse,
                            response.data.GetRemainingQuantity());
                    }
                }

                // Sent even when the model was not patched.
                this.SendEvent(new InventoryItemUsedEvent { Data = response.data });
                onSuccess?.Invoke(response);
            },
            error =>
            {
                onError?.Invoke(error);
            });
    }

    /// <summary>
    /// A new channel and API are built per call, so each request uses whatever config the model
    /// holds at that moment. IsLoadFinish is read and discarded; its value does not gate the
    /// request.
    /// </summary>
    private InventoryApi CreateApiWithCurrentConfig()
    {
        var configModel = this.GetModel<AIBackendConfigModel>();
        _ = configModel.IsLoadFinish;
        var channel = AIChannelFactory.CreateLocalizedBackendHttpChannel();
        return new InventoryApi(channel, configModel.Http);
    }

    private static bool IsBusinessSuccess(InventoryListResponse response, out string error)
    {
        // A null response is checked as code -1 with no message.
        return IsBusinessSuccess(response != null ? response.code : -1,
            response != null ? response.message : null,
            out error);
    }

    private static bool IsBusinessSuccess(InventoryUseResponse response, out string error)
    {
        if (!IsBusinessSuccess(response != null ? response.code : -1,
                response != null ? response.message : null,
                out error))
        {
            return false;
        }

        // With a good code, an explicit success of false still fails, using the server message or
        // a default. A null success counts as success, and missing data is a failure.
        if (response != null && response.data != null)
        {
            if (response.data.success.HasValue && !response.data.success.Value)
            {
                error = string.IsNullOrWhiteSpace(response.message) ? "背包物品使用失败" : response.message;
                return false;
            }
            return true;
        }
        error = "背包物品使用响应数据为空";
        return false;
    }

    private static bool IsBusinessSuccess(int code, string message, out string error)
    {
        if (ChannelResponse.IsSuccessfulBusinessCode(code))
        {
            error = string.Empty;
            return true;
        }

        // Falls back to a fixed text when the server sent no message.
        error = string.IsNullOrWhiteSpace(message) ? "背包接口返回失败" : message;
        return false;
    }
}
