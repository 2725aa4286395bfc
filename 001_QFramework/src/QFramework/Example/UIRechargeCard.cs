/*
 * Shows one credits product as a purchase card and forwards Buy clicks to a caller-supplied
 * callback with the product that was bound at the time. Bind fills every text, sprite and badge
 * from a CreditsProduct and stores the product and callback. It then calls SetCurrentTier and
 * SetPurchasing in that order, because the buy label reads the mCurrent flag that SetCurrentTier
 * sets. Callers can also run SetCurrentTier and SetPurchasing again later to update the
 * current-tier badge or the busy state without rebinding.
 */
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;

namespace QFramework.Example
{
    public sealed class UIRechargeCard : MonoBehaviour
    {
        [SerializeField] private TMP_Text mTitle;
        [SerializeField] private TMP_Text mDescription;
        [SerializeField] private TMP_Text mPrice;
        [SerializeField] private TMP_Text mRewards;
        [SerializeField] private TMP_Text mBuyLabel;
        [SerializeField] private Button mBuyButton;
        [SerializeField] private Image mMonthlyOutline;
        [SerializeField] private ObviTroVisibilityMotion mContentMotion;
        [SerializeField] private Image mTierIcon;
        [SerializeField] private Image mInner;
        [SerializeField] private Image mBuyBackground;
        /// <summary>
        /// Indexed by the tier that Bind computes: 0 for non-membership products and 1 to 3 for
        /// membership tiers, so it needs at least four entries.
        /// </summary>
        [SerializeField] private Sprite[] mTierIcons;
        [SerializeField] private Sprite mStandardInner;
        [SerializeField] private Sprite mPremiumInner;
        [SerializeField] private Sprite mBuyNormal;
        [SerializeField] private Sprite mBuyDisabled;
        [SerializeField] private GameObject mCurrentBadge;
        [SerializeField] private GameObject mDiscountBadge;
        [SerializeField] private GameObject mPremiumDecoration;
        [SerializeField] private GameObject mDiscountedCurrentBadge;
        [SerializeField] private TMP_Text mDiscountText;
        [SerializeField] private TMP_Text mOriginalPrice;
        [SerializeField] private ObviTroInteractionMotion mBuyMotion;
        /// <summary>
        /// Set by SetCurrentTier and read by SetPurchasing to choose between the renew and buy
        /// labels.
        /// </summary>
        private bool mCurrent;
        private CreditsProduct mProduct;
        private Action<CreditsProduct> mOnBuy;

        /// <summary>
        /// These compare by reference, so outside code can tell whether a given label belongs to
        /// this card.
        /// </summary>
        public bool IsDiscountLabel(TMP_Text text) => text == mDiscountText;
        public bool IsRewardsLabel(TMP_Text text) => text == mRewards;

        private void Awake() => mBuyButton.onClick.AddListener(OnBuy);
        private void OnDestroy() => mBuyButton.onClick.RemoveListener(OnBuy);
        /// <summary>
        /// The null-conditional call means a click before any Bind does nothing.
        /// </summary>
        private void OnBuy() => mOnBuy?.Invoke(mProduct);
        public bool ShowsProduct(string productId) => mProduct != null && mProduct.productId == productId;

        public void PlayEntrance()
        {
            mContentMotion.HideImmediate();
            mContentMotion.Show(null);
        }

        public void Bind(CreditsProduct product, Action<CreditsProduct> onBuy, string currentTier = null)
        {
            // The buy motion is reset only when the card switches to a different product id, or on
            // the first Bind while mProduct is still null. Rebinding the same product keeps its
            // motion state.
            if (!ShowsProduct(product.productId)) {
                mBuyMotion.ResetState(false);
            }
            mProduct = product;
            mOnBuy = onBuy;
            mTitle.text = CreditsDisplay.ProductName(product);
            // Membership products get the annual prefix, or an empty string, followed by the
            // formatted period count and days. Every other kind gets the permanent hint.
            mDescription.text = product.kind == "membership"
                ? (product.isAnnual ? LanKit.GetLan("membership.annualPrefix") : "")
                  + LanKit.Format("membership.periods", product.periodCount, product.periodDays)
                : LanKit.GetLan("membership.permanentHint");
            // The unit is empty for non-membership products, so their price shows only the money
            // text.
            string unit = product.kind == "membership" ? (product.isAnnual ? LanKit.GetLan("membership.yearUnit") : LanKit.GetLan("membership.monthUnit")) : "";
            mPrice.text = CreditsDisplay.Money(product.amountCents) + "<size=28>" + unit + "</size>";
            // For example, a membership with tierRank null gives tier 1, and tierRank 5 is clamped
            // to 3. Any non-membership product gets tier 0.
            int tier = product.kind == "membership" ? Mathf.Clamp(product.tierRank ?? 1, 1, 3) : 0;
            mTierIcon.sprite = mTierIcons[tier];
            mTierIcon.preserveAspect = true;
            mTierIcon.SetNativeSize();
            // Only tier 3 gets the premium inner sprite and the premium decoration.
            mInner.sprite = tier == 3 ? mPremiumInner : mStandardInner;
            mPremiumDecoration.SetActive(tier == 3);
            // Whether the badge shows depends on the raw discountLabel, while its text comes from
            // CreditsDisplay.DiscountLabel, with null turned into an empty string.
            mDiscountBadge.SetActive(!string.IsNullOrEmpty(product.discountLabel));
            mDiscountText.text = CreditsDisplay.DiscountLabel(product) ?? "";
            // A struck original price is shown only when it is strictly higher than the current
            // price. For example, 1999 against 1499 shows it, but equal amounts hide it. Unlike
            // the main price, the unit here is appended without a size tag.
            bool hasOriginalPrice = product.originalAmountCents.HasValue && product.originalAmountCents.Value > product.amountCents;
            mOriginalPrice.gameObject.SetActive(hasOriginalPrice);
            mOriginalPrice.text = hasOriginalPrice ? CreditsDisplay.Money(product.originalAmountCents.Value) + unit : "";
            mRewards.text = product.kind == "membership"
                ? LanKit.Format("membership.monthlyPoints", CreditsDisplay.Points(product.pointsPerPeriod))
                : LanKit.Format("membership.points", CreditsDisplay.Points(product.permanentPoints));
            // This must run before SetPurchasing, which reads mCurrent for its label.
            SetCurrentTier(currentTier);
            SetPurchasing(false);
        }

        public void SetCurrentTier(string tier)
        {
            // The card is current only when the product is a membership and its tierId equals a
            // non-empty tier. Before any Bind, mProduct is null, so this is false.
            mCurrent = mProduct?.kind == "membership" && !string.IsNullOrEmpty(tier) && tier == mProduct.tierId;
            bool discounted = !string.IsNullOrEmpty(mProduct?.discountLabel);
            // When the card is current, exactly one of the two badges is shown. Which one depends
            // on whether the product carries a discount label.
            mCurrentBadge.SetActive(mCurrent && !discounted);
            mDiscountedCurrentBadge.SetActive(mCurrent && discounted);
        }

        public void SetPurchasing(bool busy)
        {
            // Before any Bind there is no product to evaluate, so the button is left untouched.
            if (mProduct == null) return;
            bool purchasable = mProduct.purchasable && CreditsPaymentPolicy.HasAvailableMethod(mProduct);
            // A product with the downgrade-not-allowed reason keeps the button clickable even
            // though it cannot be bought, so clicks still reach mOnBuy. A busy card disables the
            // button in every case.
            mBuyButton.interactable = (purchasable
                || mProduct.disabledReasonCode == "MEMBERSHIP_DOWNGRADE_NOT_ALLOWED") && !busy;
            // The background reflects only purchasability, so the downgrade case looks disabled
            // while still being clickable.
            mBuyBackground.sprite = purchasable ? mBuyNormal : mBuyDisabled;
            // The label is chosen in priority order: busy gives placing order, then purchasable
            // gives renew or buy, then the downgrade reason gives no downgrade, and anything else
            // gives unavailable.
            mBuyLabel.text = busy ? LanKit.GetLan("membership.placingOrder")
                : purchasable ? (mCurrent ? LanKit.GetLan("membership.renew") : LanKit.GetLan("membership.buy"))
                : mProduct.disabledReasonCode == "MEMBERSHIP_DOWNGRADE_NOT_ALLOWED"
                    ? LanKit.GetLan("membership.noDowngrade") : LanKit.GetLan("membership.unavailable");
        }
    }
}
