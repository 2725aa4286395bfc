/*
 * QFramework system in front of ShopApi. Each call builds a fresh ShopApi from the current
 * AIBackendConfigModel, runs it on the AIRuntimeDriver singleton, checks the business code and
 * broadcasts events. A successful catalog fetch sends ShopCatalogUpdatedEvent and remembers
 * catalogVersion, which the shorter PurchaseGoods overloads pass as expectedCatalogVersion.
 * Purchases are single-flight: a flag rejects a new purchase while one is pending, and every
 * change to that flag is announced with ShopPurchaseStateChangedEvent.
 */
using System;
using System.Diagnostics;
using QFramework;

public class ShopSystem : AbstractSystem
{
    private const string CatalogTimingTag = "[ShopSystem][CatalogTiming]";
    private bool mIsPurchasingGoods;
    /// <summary>
    /// Stays empty until a catalog fetch succeeds, so purchases made before then send an empty
    /// expected version.
    /// </summary>
    private string mCurrentCatalogVersion = string.Empty;

    public bool IsPurchasingGoods => mIsPurchasingGoods;
    public string CurrentCatalogVersion => mCurrentCatalogVersion;

    protected override void OnInit()
    {
        // Makes sure the driver exists before any call reads AIRuntimeDriver.Instance.
        AIRuntimeDriver.CreateIfNeeded();
    }

    public void GetCatalog(Action<ShopCatalogResponse> onSuccess, Action<string> onError)
    {
        long startTimestamp = GetTimestamp();
        LogCatalogTiming("GetCatalog.Start", startTimestamp);
        ShopApi api = CreateApiWithCurrentConfig();
        LogCatalogTiming("CreateApiWithCurrentConfig.Done", startTimestamp);
        api.GetCatalog(AIRuntimeDriver.Instance, response =>
        {
            LogCatalogTiming("ShopApi.Success", startTimestamp);
            if (!IsBusinessSuccess(response, out string error))
            {
                LogCatalogTiming("BusinessCheck.Failed", startTimestamp);
                onError?.Invoke(error);
                return;
            }

            LogCatalogTiming("BusinessCheck.Success", startTimestamp);
            // The version is assigned after SendEvent, so a handler that runs during SendEvent
            // still reads the previous CurrentCatalogVersion.
            this.SendEvent(new ShopCatalogUpdatedEvent
            {
                Data = response.data
            });
            // Null data and null catalogVersion both become an empty string, so the property is
            // never null.
            mCurrentCatalogVersion = response.data != null ? response.data.catalogVersion ?? string.Empty : string.Empty;
            LogCatalogTiming("SendEvent.Done", startTimestamp);
            onSuccess?.Invoke(response);
            LogCatalogTiming("OnSuccess.Done", startTimestamp);
        }, error =>
        {
            LogCatalogTiming("ShopApi.Error", startTimestamp);
            onError?.Invoke(error);
        });
    }

    public void PurchaseGoods(
        string goodsId,
        Action<ShopPurchaseResponse> onSuccess,
        Action<string> onError)
    {
        // Quantity defaults to 1.
        PurchaseGoods(goodsId, 1, onSuccess, onError);
    }

    public void PurchaseGoods(
        string goodsId,
        int quantity,
        Action<ShopPurchaseResponse> onSuccess,
        Action<string> onError)
    {
        // Uses the version from the last successful catalog fetch, which may be empty.
        PurchaseGoods(goodsId, quantity, mCurrentCatalogVersion, onSuccess, onError);
    }

    public void PurchaseGoods(
        string goodsId,
        int quantity,
        string expectedCatalogVersion,
        Action<ShopPurchaseResponse> onSuccess,
        Action<string> onError)
    {
        // Input checks come before the busy check, so invalid input is rejected without touching
        // the purchasing flag or sending an event.
        if (string.IsNullOrWhiteSpace(goodsId))
        {
            onError?.Invoke("商品 ID 不能为空");
            return;
        }
        if (quantity <= 0)
        {
            onError?.Invoke("购买数量必须大于 0");
            return;
        }
        // Rejects a second purchase while the first has not reached any callback yet.
        if (mIsPurchasingGoods)
        {
            onError?.Invoke("当前已有购买请求进行中，请稍后再试。");
            return;
        }

        ShopApi api = CreateApiWithCurrentConfig();
        // Set before sending; the business-failure, success and channel-error paths each clear it,
        // so the flag is released on every reported outcome.
        SetGoodsPurchasingState(true);
        api.PurchaseGoods(AIRuntimeDriver.Instance, new ShopPurchaseRequest
        {
            goodsId = goodsId,
            quantity = quantity,
            expectedCatalogVersion = expectedCatalogVersion,
            requestId = $"req_shop_purchase_{Guid.NewGuid():N}"
        }, response =>
        {
            if (!IsBusinessSuccess(response, out string error))
            {
                SetGoodsPurchasingState(false);
                onError?.Invoke(error);
                return;
            }

            // Cleared before the event and onSuccess, so their handlers can start another purchase
            // straight away.
            SetGoodsPurchasingState(false);
            this.SendEvent(new ShopGoodsPurchasedEvent
            {
                Data = response.data
            });
            onSuccess?.Invoke(response);
        }, error =>
        {
            SetGoodsPurchasingState(false);
            onError?.Invoke(error);
        });
    }

    private void SetGoodsPurchasingState(bool isPurchasing)
    {
        // Returns early when the value does not change, so listeners get an event only on a real
        // transition.
        if (mIsPurchasingGoods == isPurchasing)
            return;

        mIsPurchasingGoods = isPurchasing;
        this.SendEvent(new ShopPurchaseStateChangedEvent
        {
            IsPurchasing = isPurchasing
        });
    }

    /// <summary>
    /// A new channel and ShopApi are created per call, so the next request picks up the current
    /// Http config from the model.
    /// </summary>
    private ShopApi CreateApiWithCurrentConfig()
    {
        var configModel = this.GetModel<AIBackendConfigModel>();
        _ = configModel.IsLoadFinish;
        IRequestChannel channel = AIChannelFactory.CreateBackendHttpChannel();
        return new ShopApi(channel, configModel.Http);
    }

    private static bool IsBusinessSuccess(ShopCatalogResponse response, out string error)
    {
        // A null response is passed on as code -1 with no message; whether that counts as success
        // is decided by ChannelResponse.IsSuccessfulBusinessCode.
        return IsBusinessSuccess(response != null ? response.code : -1, response != null ? response.message : null, out error);
    }

    private static bool IsBusinessSuccess(ShopPurchaseResponse response, out string error)
    {
        // Purchases also require non-null data, because the success path sends response.data in
        // ShopGoodsPurchasedEvent.
        if (!IsBusinessSuccess(response != null ? response.code : -1, response != null ? response.message : null, out error))
            return false;
        if (response != null && response.data != null)
            return true;

        error = "商店商品购买响应数据为空";
        return false;
    }

    private static bool IsBusinessSuccess(int code, string message, out string error)
    {
        if (ChannelResponse.IsSuccessfulBusinessCode(code))
        {
            error = string.Empty;
            return true;
        }

        // Prefers the server's message and falls back to a generic failure text when it is blank.
        error = string.IsNullOrWhiteSpace(message) ? "商店接口返回失败" : message;
        return false;
    }

    private static void LogCatalogTiming(string step, long startTimestamp)
    {
    }

    private static long GetTimestamp()
    {
        return Stopwatch.GetTimestamp();
    }

    private static double GetElapsedMilliseconds(long startTimestamp)
    {
        if (startTimestamp <= 0)
            return 0d;

        return (Stopwatch.GetTimestamp() - startTimestamp) * 1000d / Stopwatch.Frequency;
    }
}
