/*
 * A reward popup that lists items and stays attached to another UI frame while it is open. On open
 * it takes the passed data, or a fresh default, and binds a frame follower to the owner panel or
 * to a captured notification frame. It then clones the hidden template item once for each non-null
 * reward. On show it brings itself to the front, rebuilds the layout, and turns on horizontal
 * scrolling only when the content is wider than its viewport. Each LateUpdate re-syncs the
 * follower, or closes the popup once the follower is no longer valid; closing destroys the clones
 * and fires OnClosed once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public class UIPopUpObtainItemData : UIPanelData
    {
        /// <summary>
        /// Cleared before it is invoked in OnClose, so it runs at most once per close even if the
        /// callback closes or reopens the popup.
        /// </summary>
        public System.Action OnClosed;
        public UIPanel OwnerPanel;
        public RectTransform FollowFrame;
        /// <summary>
        /// Null entries are skipped when the items are built, and a null array is treated as empty.
        /// </summary>
        public global::PetTravelRewardDisplayItem[] Rewards = Array.Empty<global::PetTravelRewardDisplayItem>();
    }

    public class UIPopUpObtainItem : UIPanel
    {
        public UIPopUpObtainItemData Data => mData;
        private ScrollRect mScrollRect;
        private UIPopupFrameFollow mFrameFollow;

        public const string Name = "UIPopUpObtainItem";

        [SerializeField]
        public Image TransPanel;
        [SerializeField]
        public RectTransform TransContent;
        [SerializeField]
        public UIPopUpObtainItem_Item Item;
        [SerializeField]
        public Button BtnClose;
        
        /// <summary>
        /// Backing field for mData; the getter fills it lazily, so mData never reads as null.
        /// </summary>
        private UIPopUpObtainItemData mPrivateData = null;

        protected override void OnInit(IUIData uiData = null)
        {
            mData = uiData as UIPopUpObtainItemData ?? new UIPopUpObtainItemData();
            
            // The follower is created only here, so OnOpen, OnShow and LateUpdate all depend on
            // OnInit having run first.
            mFrameFollow = new UIPopupFrameFollow(transform as RectTransform);
            BtnClose.onClick.AddListener(CloseSelf);
            // 隐藏模板 Item
            Item.gameObject.SetActive(false);

            mScrollRect = TransContent.GetComponentInParent<ScrollRect>();
            // Earlier siblings draw beneath later ones in Unity UI, so the close button ends up
            // behind the panel's other children.
            BtnClose.transform.SetAsFirstSibling();

            // Inactive graphics are included; only the close button's graphic and graphics under
            // the scroll rect keep raycasts, so clicks elsewhere on the panel are not caught.
            foreach (var graphic in TransPanel.GetComponentsInChildren<Graphic>(true))
            {
                graphic.raycastTarget = graphic == BtnClose.targetGraphic
                    || (mScrollRect != null && graphic.transform.IsChildOf(mScrollRect.transform));
            }
        }

        protected override void OnOpen(IUIData uiData = null)
        {
            mData = uiData as UIPopUpObtainItemData ?? new UIPopUpObtainItemData();
            // With neither an owner nor a frame given, the popup follows the current notification
            // frame instead.
            if (mData.OwnerPanel == null && mData.FollowFrame == null)
            {
                mData.FollowFrame = UIPopupFrameFollow.CaptureNotificationFrame();
            }
            mFrameFollow.Bind(mData.OwnerPanel, mData.FollowFrame);
            // Removes clones from a previous open so that reopening does not stack items.
            ClearRewardItems();

            foreach (var info in mData.Rewards ?? Array.Empty<global::PetTravelRewardDisplayItem>())
            {
                if (info == null)
                    continue;

                // The template is kept inactive, so each clone must be activated explicitly.
                var obj = Instantiate(Item, TransContent);
                obj.gameObject.SetActive(true);
                obj.Bind(info);
                mRewardItems.Add(obj);
            }
        }

        protected override void OnShow()
        {
            mFrameFollow.Sync();
            transform.SetAsLastSibling();
            TransContent.anchoredPosition = Vector2.zero;
            // Forces the canvas and layout to update so TransContent.rect already includes the new
            // items before the width comparison below.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(TransContent);
            if (mScrollRect != null)
            {
                mScrollRect.StopMovement();
                var viewport = mScrollRect.viewport != null
                    ? mScrollRect.viewport
                    : mScrollRect.transform as RectTransform;
                // For example, content 600 wide in a 400-wide viewport enables scrolling and
                // resets to the left edge (0); content 300 wide disables scrolling.
                mScrollRect.horizontal = TransContent.rect.width > viewport.rect.width;
                if (mScrollRect.horizontal)
                {
                    mScrollRect.horizontalNormalizedPosition = 0f;
                }
            }
        }

        protected override void OnHide()
        {
            if (mScrollRect != null)
            {
                mScrollRect.StopMovement();
            }
        }

        private void LateUpdate()
        {
            if (!mFrameFollow.IsValid)
            {
                CloseSelf();
                return;
            }
            mFrameFollow.Sync();
        }

        protected override void OnClose()
        {
            BtnClose.onClick.RemoveListener(CloseSelf);
            ClearRewardItems();
            // Copied and cleared before it is invoked, so a callback that triggers another close
            // does not run it again.
            var closed = mData.OnClosed;
            mData.OnClosed = null;
            closed?.Invoke();
        }

        private void ClearRewardItems()
        {
            foreach (var item in mRewardItems)
            {
                if (item == null)
                    continue;

                item.gameObject.SetActive(false);
                Destroy(item.gameObject);
            }
            mRewardItems.Clear();
        }

        protected override void ClearUIComponents()
        {
            TransPanel = null;
            TransContent = null;
            Item = null;
            BtnClose = null;
            
            // Goes through the setter, which nulls both mUIData and the backing field; the next
            // read of mData then creates empty data.
            mData = null;
        }
        
        private UIPopUpObtainItemData mData
        {
            // Writes also go to the base mUIData, so both references always point to the same
            // data.
            get => mPrivateData ?? (mPrivateData = new UIPopUpObtainItemData());
            set
            {
                mUIData = value;
                mPrivateData = value;
            }
        }

        private readonly List<UIPopUpObtainItem_Item> mRewardItems = new List<UIPopUpObtainItem_Item>();

    }
}
