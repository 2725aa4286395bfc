/*
 * Wraps an order id and its success and error callbacks so that running the command asks
 * PaymentSystem to cancel that recharge order.
 */
using System;
using QFramework;

public sealed class CancelRechargeOrderCommand : AbstractCommand
{
    private readonly string mOrderId;
    private readonly Action mOnSuccess;
    private readonly Action<string> mOnError;

    public CancelRechargeOrderCommand(string orderId, Action onSuccess, Action<string> onError)
    {
        mOrderId = orderId; mOnSuccess = onSuccess; mOnError = onError;
    }

    protected override void OnExecute()
    {
        // The callbacks go to PaymentSystem unchanged, so their results come from that system.
        this.GetSystem<PaymentSystem>().CancelOrder(mOrderId, mOnSuccess, mOnError);
    }
}
