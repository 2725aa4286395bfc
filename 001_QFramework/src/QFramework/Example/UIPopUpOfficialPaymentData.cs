/*
 * Holds the inputs for an official payment popup: product, order identifiers, payment method,
 * price, currency, arrival text and confirm/cancel callbacks. The constructor fills only some
 * fields and leaves CreditsProduct, SteamOrderRecovery, CreditsOrderId and SkuId at their
 * defaults.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public class UIPopUpOfficialPaymentData : UIPanelData
    {
        public CreditsProduct CreditsProduct;
        public bool SteamOrderRecovery;
        public string CreditsOrderId;
        public string InitialMethod;
        public string SkuId;
        public string ProductName;
        public long PriceAmount;
        public string Currency;
        public string SuccessArrivalText;
        public Action<string> OnConfirm;
        public Action OnCancel;

        public UIPopUpOfficialPaymentData(
            string initialMethod = "alipay",
            Action<string> onConfirm = null,
            Action onCancel = null,
            string productName = null,
            long priceAmount = 0,
            string currency = null,
            string successArrivalText = null)
        {
            // A null, empty or whitespace method falls back to "alipay", so InitialMethod is never
            // blank after construction.
            InitialMethod = string.IsNullOrWhiteSpace(initialMethod) ? "alipay" : initialMethod;
            OnConfirm = onConfirm;
            OnCancel = onCancel;
            // Null strings become empty here, so readers of these three fields need no null
            // checks.
            ProductName = productName ?? string.Empty;
            PriceAmount = priceAmount;
            Currency = currency ?? string.Empty;
            SuccessArrivalText = successArrivalText ?? string.Empty;
        }
    }
}
