/*
 * Holds the recharge state that RechargeSystem writes and views can observe. This covers the SKU
 * list from the last catalog, its version and refresh marker, and bindable values for catalog
 * loaded, payment in progress, selected SKU, current order id and last error. A new catalog
 * replaces the list wholesale. Applying an order derives both the current id and the in-progress
 * flag from that one order.
 */
using System;
using System.Collections.Generic;
using QFramework;

/// <summary>
/// 充值模型
/// </summary>
public class RechargeModel : AbstractModel
{
    private readonly List<RechargeSkuDto> mSkus = new List<RechargeSkuDto>();

    public readonly BindableProperty<bool> IsCatalogLoaded = new BindableProperty<bool>(false);
    public readonly BindableProperty<bool> IsRecharging = new BindableProperty<bool>(false);
    public readonly BindableProperty<string> SelectedSkuId = new BindableProperty<string>(string.Empty);
    public readonly BindableProperty<string> CurrentOrderId = new BindableProperty<string>(string.Empty);
    public readonly BindableProperty<string> LastError = new BindableProperty<string>(string.Empty);

    public string CatalogVersion { get; private set; } = string.Empty;
    public string RefreshAt { get; private set; } = string.Empty;

    protected override void OnInit()
    {
    }

    /// <summary>
    /// Replaces rather than merges. The list is cleared first, null SKU entries are dropped, and
    /// IsCatalogLoaded turns true even when data is null.
    /// </summary>
    public void ApplyCatalog(RechargeCatalogData data)
    {
        mSkus.Clear();
        CatalogVersion = data?.catalogVersion ?? string.Empty;
        RefreshAt = data?.refreshAt ?? string.Empty;

        if (data?.skus != null)
        {
            for (var i = 0; i < data.skus.Length; ++i)
            {
                if (data.skus[i] != null)
                {
                    mSkus.Add(data.skus[i]);
                }
            }
        }

        IsCatalogLoaded.Value = true;
    }

    /// <summary>
    /// Returns a new array on each call, so callers cannot change the list, although the SKU
    /// objects themselves are shared.
    /// </summary>
    public RechargeSkuDto[] GetSkusSnapshot()
    {
        return mSkus.ToArray();
    }

    /// <summary>
    /// Matches skuId ignoring case, so "VIP_30" finds "vip_30". Blank input or no match yields
    /// null, and the first match wins if ids repeat.
    /// </summary>
    public RechargeSkuDto FindSku(string skuId)
    {
        if (string.IsNullOrWhiteSpace(skuId))
        {
            return null;
        }

        for (var i = 0; i < mSkus.Count; ++i)
        {
            if (mSkus[i] == null)
            {
                continue;
            }

            if (string.Equals(mSkus[i].skuId, skuId, StringComparison.OrdinalIgnoreCase))
            {
                return mSkus[i];
            }
        }

        return null;
    }

    public void ApplyCurrentOrder(PaymentOrderDto order)
    {
        CurrentOrderId.Value = order?.orderId ?? string.Empty;
        // A null order clears both values. Otherwise the flag stays true only while
        // PaymentOrderStatusDefine does not report the status as terminal.
        IsRecharging.Value = order != null && !PaymentOrderStatusDefine.IsTerminal(order.status);
    }
}
