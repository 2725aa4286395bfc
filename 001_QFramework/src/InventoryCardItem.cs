/*
 * Shows one inventory entry as a card with a quantity label, a time-left badge, an icon and a
 * button that reports the card's index. Init wires the click callback, and SetItemData fills every
 * part from a DTO, first recovering badge labels left unassigned in the inspector by searching
 * children by name. Badge text and expiry rules come from InventoryItemTimeBadgeUtility.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ObviTro;

public class InventoryCardItem : MonoBehaviour
{
    [SerializeField] private Image mItemImage;
    [SerializeField] private TMP_Text mTmpCount;
    [SerializeField] private Image mImgTimeBg;
    [SerializeField] private TMP_Text mTmpValidTime;
    [SerializeField] private TMP_Text mTmpValidTimeUnit;
    [SerializeField] private Button mBtnItem;
    [SerializeField] private RemoteImageBinder remoteImageBinder;
    /// <summary>
    /// Index handed back through the click callback; stays -1 until SetItemData runs.
    /// </summary>
    private int mItemIndex = -1;
    private Action<int> mClickCallback;

    public void Init(Action<int> clickCallback)
    {
        mClickCallback = clickCallback;
        if (mBtnItem != null)
        {
            // Removing before adding keeps a single listener when Init is called again on a reused
            // card.
            mBtnItem.onClick.RemoveListener(OnItemButtonClicked);
            mBtnItem.onClick.AddListener(OnItemButtonClicked);
        }
    }

    public void SetItemData(InventoryItemDto itemData, int itemIndex)
    {
        EnsureTimeBindings();
        mItemIndex = itemIndex;
        // A null DTO is shown as quantity 0, which hides the count and disables the button.
        SetCount(itemData != null ? itemData.GetDisplayQuantity() : 0);
        SetValidTime(InventoryItemTimeBadgeUtility.FromInventoryItem(itemData));
        SetImage(itemData != null ? itemData.GetPreferredIconAsset() : null);
        SetButtonState(itemData);
    }

    private void SetCount(int quantity)
    {
        if (mTmpCount == null)
        {
            return;
        }

        var hasQuantity = quantity > 0;
        mTmpCount.gameObject.SetActive(hasQuantity);
        // Quantity 3 shows as "x3"; zero or negative hides the label and clears its text.
        mTmpCount.text = hasQuantity ? $"x{quantity}" : string.Empty;
    }

    private void SetValidTime(InventoryItemTimeBadge badge)
    {
        var visible = badge.Visible;
        if (mImgTimeBg != null)
        {
            mImgTimeBg.gameObject.SetActive(visible);
        }

        if (mTmpValidTime != null)
        {
            mTmpValidTime.gameObject.SetActive(visible);
            mTmpValidTime.text = visible ? badge.ValueText : string.Empty;
        }

        if (mTmpValidTimeUnit != null)
        {
            // The unit label is hidden on its own when the badge has no unit, as with the expired
            // badge.
            var hasUnit = visible && !string.IsNullOrWhiteSpace(badge.UnitText);
            mTmpValidTimeUnit.gameObject.SetActive(hasUnit);
            mTmpValidTimeUnit.text = hasUnit ? badge.UnitText : string.Empty;
        }
    }

    private void SetImage(RemoteImageAsset imageAsset)
    {
        // With a binder assigned, the asset is passed on, null included; otherwise the plain Image
        // is reset and disabled, so no sprite shows through this path.
        if (remoteImageBinder != null)
        {
            remoteImageBinder.SetImage(imageAsset);
            return;
        }

        if (mItemImage == null)
        {
            return;
        }

        mItemImage.sprite = null;
        mItemImage.type = Image.Type.Simple;
        mItemImage.preserveAspect = true;
        mItemImage.enabled = false;
    }

    private void SetButtonState(InventoryItemDto itemData)
    {
        if (mBtnItem != null)
        {
            // Clicks are allowed only for an entry with a non-blank id and a positive display
            // quantity.
            mBtnItem.interactable = itemData != null
                && !string.IsNullOrWhiteSpace(itemData.itemId)
                && itemData.GetDisplayQuantity() > 0;
        }
    }

    private void EnsureTimeBindings()
    {
        if (mImgTimeBg == null)
        {
            mImgTimeBg = FindChildComponentByName<Image>("ImgTimeBg");
        }

        if (mTmpValidTime == null)
        {
            mTmpValidTime = FindChildComponentByName<TMP_Text>("TmpValidTime");
        }

        if (mTmpValidTimeUnit == null)
        {
            mTmpValidTimeUnit = FindChildComponentByName<TMP_Text>("TmpValidTimeUnit");
        }
    }

    private T FindChildComponentByName<T>(string childName) where T : Component
    {
        if (string.IsNullOrWhiteSpace(childName))
        {
            return null;
        }

        // Includes inactive objects and this GameObject itself; when names repeat, the first match
        // in hierarchy order wins.
        var components = GetComponentsInChildren<T>(true);
        for (var index = 0; index < components.Length; index++)
        {
            var component = components[index];
            if (component != null && component.name == childName)
            {
                return component;
            }
        }

        return null;
    }

    private void OnItemButtonClicked()
    {
        mClickCallback?.Invoke(mItemIndex);
    }
}
