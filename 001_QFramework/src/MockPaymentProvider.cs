/*
 * Simulates a payment provider entirely in memory. BeginPayment creates an order and hands it
 * straight back. HandleCallback, QueryPayment and CancelPayment then all act on that one stored
 * order. Only the most recent order is kept, so starting a new payment replaces the previous one,
 * and a later call naming the old id fails. The auto-grant flag decides at creation whether the
 * order starts Granted or waits for a callback. Events go out only from HandleCallback and
 * CancelPayment, never from BeginPayment.
 */
using System;
using QFramework;

/// <summary>
/// 离线 Mock 支付渠道。
/// 用于跑通支付链路、按钮、缓存和发奖事件，不接外部支付平台。
/// </summary>
public class MockPaymentProvider : IPaymentProvider
{
    private readonly IArchitecture mArchitecture;
    /// <summary>
    /// Read only by BeginPayment, so changing it affects orders created afterwards and not the
    /// stored one.
    /// </summary>
    private bool mAutoGrant = true;
    /// <summary>
    /// The single order that every query, callback and cancel works on; it stays null until the
    /// first BeginPayment.
    /// </summary>
    private PaymentOrderDto mLastOrder;

    public string Channel => "steam";

    public MockPaymentProvider(IArchitecture architecture)
    {
        mArchitecture = architecture;
    }

    public void SetAutoGrant(bool autoGrant)
    {
        mAutoGrant = autoGrant;
    }

    public bool Supports(string method)
    {
        return string.Equals(method, "steam_wallet", StringComparison.OrdinalIgnoreCase)
               || string.Equals(method, "wechat_pay", StringComparison.OrdinalIgnoreCase)
               || string.Equals(method, "alipay", StringComparison.OrdinalIgnoreCase);
    }

    public void BeginPayment(PaymentCreateContext context, Action<PaymentBeginResult> onSuccess, Action<string> onError)
    {
        // The id is the prefix plus the current Unix time in milliseconds, so two orders started
        // in the same millisecond get the same id.
        var orderId = "mock_order_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // With auto-grant the order starts Granted with action none. Otherwise it starts
        // WaitingUserAction with a steam_overlay action and is settled by HandleCallback.
        mLastOrder = new PaymentOrderDto
        {
            orderId = orderId,
            skuId = context.SkuId,
            quantity = context.Quantity,
            channel = string.IsNullOrWhiteSpace(context.Channel) ? "steam" : context.Channel,
            method = string.IsNullOrWhiteSpace(context.Method) ? "steam_wallet" : context.Method,
            status = mAutoGrant ? PaymentOrderStatusDefine.Granted : PaymentOrderStatusDefine.WaitingUserAction,
            actionType = mAutoGrant ? "none" : "steam_overlay",
            actionPayload = string.Empty,
            message = mAutoGrant ? "mock payment granted" : "mock payment waiting user action",
            createdAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
            updatedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
        };

        onSuccess?.Invoke(new PaymentBeginResult
        {
            Order = mLastOrder,
            ActionType = mLastOrder.actionType,
            ActionPayload = mLastOrder.actionPayload
        });
    }

    public void HandleCallback(PaymentProviderCallback callback)
    {
        if (mLastOrder == null)
        {
            return;
        }

        // A null callback is treated the same as an unauthorized one and cancels the order.
        mLastOrder.status = callback != null && callback.Authorized
            ? PaymentOrderStatusDefine.Granted
            : PaymentOrderStatusDefine.Cancelled;
        mLastOrder.message = callback != null && callback.Authorized ? "mock authorized" : "mock cancelled";
        mLastOrder.updatedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

        // The change event is always sent first, then exactly one of the succeeded or cancelled
        // events, chosen by the new status.
        mArchitecture.SendEvent(new PaymentOrderChangedEvent
        {
            Order = mLastOrder,
            Source = "mock_callback"
        });

        if (PaymentOrderStatusDefine.IsSuccess(mLastOrder.status))
        {
            mArchitecture.SendEvent(new PaymentSucceededEvent
            {
                Order = mLastOrder
            });
        }
        else
        {
            mArchitecture.SendEvent(new PaymentCancelledEvent
            {
                Order = mLastOrder,
                Reason = mLastOrder.message
            });
        }
    }

    public void QueryPayment(string orderId, Action<PaymentOrderDto> onSuccess, Action<string> onError)
    {
        // Ids match the stored order case-insensitively; any other id, or having no order yet,
        // reports an error.
        if (mLastOrder == null || !string.Equals(mLastOrder.orderId, orderId, StringComparison.OrdinalIgnoreCase))
        {
            onError?.Invoke("Mock 订单不存在: " + orderId);
            return;
        }

        onSuccess?.Invoke(mLastOrder);
    }

    public void CancelPayment(string orderId, Action onSuccess, Action<string> onError)
    {
        if (mLastOrder == null || !string.Equals(mLastOrder.orderId, orderId, StringComparison.OrdinalIgnoreCase))
        {
            onError?.Invoke("Mock 订单不存在: " + orderId);
            return;
        }

        mLastOrder.status = PaymentOrderStatusDefine.Cancelled;
        mLastOrder.message = "mock cancelled by client";
        mLastOrder.updatedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        // Only a cancelled event is sent here, with no order-changed event, and it goes out before
        // onSuccess runs.
        mArchitecture.SendEvent(new PaymentCancelledEvent
        {
            Order = mLastOrder,
            Reason = mLastOrder.message
        });
        onSuccess?.Invoke();
    }
}
