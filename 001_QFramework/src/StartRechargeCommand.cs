/*
 * Wraps a single-unit recharge. It stores the SKU id, payment method and callbacks, and on execute
 * calls RechargeSystem.StartRecharge with a fixed quantity of 1.
 */
using System;
using QFramework;

public sealed class StartRechargeCommand : AbstractCommand
{
    private readonly string mSkuId;
    private readonly string mMethod;
    private readonly Action<PaymentBeginResult> mOnSuccess;
    private readonly Action<string> mOnError;

    public StartRechargeCommand(string skuId, string method, Action<PaymentBeginResult> onSuccess, Action<string> onError)
    {
        mSkuId = skuId;
        mMethod = method;
        mOnSuccess = onSuccess;
        mOnError = onError;
    }

    protected override void OnExecute()
    {
        this.GetSystem<RechargeSystem>().StartRecharge(mSkuId, 1, mMethod, mOnSuccess, mOnError);
    }
}
