/*
 * Shows one skill as a card with an icon, a time-left badge and a button that reports the card's
 * index, and dims the whole card once the skill has expired. Init registers the click handler.
 * SetSkillData takes the remaining seconds, the expiry flag and the icon as computed by the
 * caller, first recovering badge labels from children by name when inspector references are
 * missing. The badge comes from InventoryItemTimeBadgeUtility.FromRemainingSeconds, so a card with
 * no time left that is not flagged expired shows no badge.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using ObviTro;

public class SkillsItemCard : MonoBehaviour
{
    [SerializeField] private Image mItemImage;
    /// <summary>
    /// FormerlySerializedAs keeps references saved under the old field name; SetRemainingTimeText
    /// always hides and clears this label, and the badge fields carry the time instead.
    /// </summary>
    [FormerlySerializedAs("mTmpCount"), SerializeField] private TMP_Text mTmpTime;
    [SerializeField] private Image mImgTimeBg;
    [SerializeField] private TMP_Text mTmpValidTime;
    [SerializeField] private TMP_Text mTmpValidTimeUnit;
    [SerializeField] private Button mBtnItem;
    [SerializeField] private RemoteImageBinder remoteImageBinder;
    [SerializeField] private CanvasGroup mCanvasGroup;
    /// <summary>
    /// Stays -1 until SetSkillData runs; the click callback receives it.
    /// </summary>
    private int mItemIndex = -1;
    private Action<int> mClickCallback;

    public void Init(Action<int> clickCallback)
    {
        mClickCallback = clickCallback;
        if (mBtnItem != null)
        {
            // Remove-then-add keeps exactly one listener across repeated Init calls.
            mBtnItem.onClick.RemoveListener(OnItemButtonClicked);
            mBtnItem.onClick.AddListener(OnItemButtonClicked);
        }
    }

    public void SetSkillData(
        SkillLibraryItem skill,
        int itemIndex,
        long remainingSeconds,
        bool isExpired,
        RemoteImageAsset iconAsset)
    {
        EnsureTimeBindings();
        mItemIndex = itemIndex;
        SetRemainingTimeText(remainingSeconds, isExpired);
        SetImage(iconAsset);
        SetButtonState(skill, isExpired);
        SetExpiredVisual(isExpired);
    }

    private void SetRemainingTimeText(long remainingSeconds, bool isExpired)
    {
        var badge = InventoryItemTimeBadgeUtility.FromRemainingSeconds(remainingSeconds, isExpired);
        if (mTmpTime != null)
        {
            mTmpTime.gameObject.SetActive(false);
            mTmpTime.text = string.Empty;
        }

        if (mImgTimeBg != null)
        {
            mImgTimeBg.gameObject.SetActive(badge.Visible);
        }

        if (mTmpValidTime != null)
        {
            mTmpValidTime.gameObject.SetActive(badge.Visible);
            mTmpValidTime.text = badge.Visible ? badge.ValueText : string.Empty;
        }

        if (mTmpValidTimeUnit != null)
        {
            var hasUnit = badge.Visible && !string.IsNullOrWhiteSpace(badge.UnitText);
            mTmpValidTimeUnit.gameObject.SetActive(hasUnit);
            mTmpValidTimeUnit.text = hasUnit ? badge.UnitText : string.Empty;
        }
    }

    private void SetImage(RemoteImageAsset imageAsset)
    {
        if (remoteImageBinder != null)
        {
            // Unlike the inventory card, a null asset clears the binder instead of being passed
            // on.
            if (imageAsset != null)
            {
                remoteImageBinder.SetImage(imageAsset);
                return;
            }

            remoteImageBinder.Clear();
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

    private void SetButtonState(SkillLibraryItem skill, bool isExpired)
    {
        if (mBtnItem != null)
        {
            // Expired skills stay visible but cannot be clicked.
            mBtnItem.interactable = skill != null && !isExpired;
        }
    }

    private void SetExpiredVisual(bool isExpired)
    {
        if (mCanvasGroup != null)
        {
            // Expired cards drop to 45% opacity, and the CanvasGroup alpha also applies to all
            // child graphics.
            mCanvasGroup.alpha = isExpired ? 0.45f : 1f;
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

        // Searches inactive children and this object too; the first name match wins.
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
