/*
 * Keeps the client's payment state: the observable channel, selected method, paying flag and last
 * error, plus the current order and cached lists of methods and pending orders. The list setters
 * replace a whole list and skip null entries. The paying flag follows the current order's status.
 */
using System.Collections.Generic;
using QFramework;

/// <summary>
/// 支付域数据模型。
/// 缓存渠道、支付方式和最近一笔订单的运行时状态，不处理网络请求。
/// </summary>
public class PaymentModel : AbstractModel
{
    private readonly List<PaymentMethodDto> mAvailableMethods = new List<PaymentMethodDto>();
    private readonly List<PaymentOrderDto> mPendingOrders = new List<PaymentOrderDto>();

    public readonly BindableProperty<string> RuntimeChannel = new BindableProperty<string>("steam");
    public readonly BindableProperty<string> SelectedMethod = new BindableProperty<string>("steam_wallet");
    public readonly BindableProperty<bool> IsPaying = new BindableProperty<bool>(false);
    public readonly BindableProperty<string> LastError = new BindableProperty<string>(string.Empty);
    public PaymentOrderDto CurrentOrder { get; private set; }

    protected override void OnInit()
    {
        ResetRuntime();
    }

    /// <summary>
    /// Restores the steam and steam_wallet defaults, clears the error and the paying flag, and
    /// drops the current order and both cached lists.
    /// </summary>
    public void ResetRuntime()
    {
        RuntimeChannel.Value = "steam";
        SelectedMethod.Value = "steam_wallet";
        IsPaying.Value = false;
        LastError.Value = string.Empty;
        CurrentOrder = null;
        mAvailableMethods.Clear();
        mPendingOrders.Clear();
    }

    public void SetAvailableMethods(PaymentMethodDto[] methods)
    {
        mAvailableMethods.Clear();
        // A null array leaves the list empty; null entries are skipped.
        if (methods == null)
        {
            return;
        }

        for (var i = 0; i < methods.Length; i++)
        {
            if (methods[i] != null)
            {
                mAvailableMethods.Add(methods[i]);
            }
        }
    }

    public PaymentMethodDto[] GetAvailableMethodsSnapshot()
    {
        // Returns a new array on each call, but the DTOs inside are the same instances held in the
        // cache.
        return mAvailableMethods.ToArray();
    }

    public void ApplyCurrentOrder(PaymentOrderDto order)
    {
        CurrentOrder = order;
        if (order != null)
        {
            // A blank channel or method keeps the previous value instead of overwriting it with
            // blank.
            RuntimeChannel.Value = string.IsNullOrWhiteSpace(order.channel) ? RuntimeChannel.Value : order.channel;
            SelectedMethod.Value = string.IsNullOrWhiteSpace(order.method) ? SelectedMethod.Value : order.method;
            // Any status outside the terminal set counts as still paying, including null or an
            // unknown string. For example, Paid gives true and Granted gives false.
            IsPaying.Value = !PaymentOrderStatusDefine.IsTerminal(order.status);
        }
        else
        {
            IsPaying.Value = false;
        }
    }

    public void ClearCurrentOrderIfTerminal()
    {
        // A non-terminal order is left in place; only a terminal order is dropped, and then the
        // paying flag is cleared.
        if (CurrentOrder != null && PaymentOrderStatusDefine.IsTerminal(CurrentOrder.status))
        {
            CurrentOrder = null;
            IsPaying.Value = false;
        }
    }

    public void SetPendingOrders(PaymentOrderDto[] orders)
    {
        mPendingOrders.Clear();
        if (orders == null)
        {
            return;
        }

        for (var i = 0; i < orders.Length; i++)
        {
            if (orders[i] != null)
            {
                mPendingOrders.Add(orders[i]);
            }
        }
    }

    public PaymentOrderDto[] GetPendingOrdersSnapshot()
    {
        return mPendingOrders.ToArray();
    }
}
