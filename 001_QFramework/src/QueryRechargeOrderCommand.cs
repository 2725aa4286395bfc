/*
 * Command form of a payment order lookup. It stores the order id and callbacks and, when executed,
 * forwards them to RechargeSystem.QueryRechargeOrder, which delegates to PaymentSystem.
 */
using System;
using QFramework;

public sealed class QueryRechargeOrderCommand : AbstractCommand
{
    private readonly string mOrderId;
    private readonly Action<PaymentOrderDto> mOnSuccess;
    private readonly Action<string> mOnError;

    public QueryRechargeOrderCommand(string orderId, Action<PaymentOrderDto> onSuccess, Action<string> onError)
    {
        mOrderId = orderId;
        mOnSuccess = onSuccess;
        mOnError = onError;
    }

    protected override void OnExecute()
    {
        this.GetSystem<RechargeSystem>().QueryRechargeOrder(mOrderId, mOnSuccess, mOnError);
    }
}
