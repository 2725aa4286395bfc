// Stand-in for SuperScrollView's LoopListView2: asks its callback for the items of the shown window
// (see ShownWindow) and pools them per prefab under the content transform; positions are not laid out.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SuperScrollView
{
    [RequireComponent(typeof(ScrollRect))] // a list view is its ScrollRect's list
    public class LoopListView2 : MonoBehaviour, IBeginDragHandler, IEndDragHandler
    {
        [SerializeField] List<ItemPrefabConfData> mItemPrefabDataList = new List<ItemPrefabConfData>();
        [SerializeField] bool mSupportScrollBar = true;

        public Action mOnBeginDragAction;
        public Action mOnEndDragAction;

        readonly ShownWindow<LoopListViewItem2> mWindow = new ShownWindow<LoopListViewItem2>();
        Func<LoopListView2, int, LoopListViewItem2> mOnGetItemByIndex;
        ScrollRect mScrollRect;
        bool mIsDraging;

        public List<ItemPrefabConfData> ItemPrefabDataList => mItemPrefabDataList;

        public bool SupportScrollBar
        {
            get => mSupportScrollBar;
            set => mSupportScrollBar = value;
        }

        public ScrollRect ScrollRect
        {
            get
            {
                if (mScrollRect == null) mScrollRect = GetComponent<ScrollRect>();
                return mScrollRect;
            }
        }

        public RectTransform ContainerTrans
        {
            get
            {
                var scrollRect = ScrollRect;
                return scrollRect != null && scrollRect.content != null ? scrollRect.content : (RectTransform)transform;
            }
        }

        public float ViewPortHeight => ViewPort.rect.height;

        public bool IsDraging => mIsDraging;

        public int ShownItemCount => mWindow.Items.Count;

        RectTransform ViewPort
        {
            get
            {
                var scrollRect = ScrollRect;
                if (scrollRect == null) return (RectTransform)transform;
                return scrollRect.viewport != null ? scrollRect.viewport : (RectTransform)scrollRect.transform;
            }
        }

        public void InitListView(int itemTotalCount, Func<LoopListView2, int, LoopListViewItem2> onGetItemByIndex)
        {
            mOnGetItemByIndex = onGetItemByIndex;
            mWindow.TotalCount = itemTotalCount;
            mWindow.FirstIndex = 0;
            UpdateWindow(false);
        }

        public void SetListItemCount(int itemCount, bool resetPos = true)
        {
            mWindow.TotalCount = itemCount;
            if (resetPos) mWindow.FirstIndex = 0;
            UpdateWindow(false);
        }

        public void RefreshAllShownItem() => UpdateWindow(true);

        public void RefreshItemByItemIndex(int itemIndex)
        {
            mWindow.RefreshOne(CreateCallback(), itemIndex, ViewPortHeight, 1);
        }

        public void MovePanelToItemIndex(int itemIndex, float offset)
        {
            if (mWindow.TotalCount <= 0) return;
            // offset is ignored here, unlike SuperScrollView, which scrolls the item to that
            // distance from the viewport top.
            mWindow.FirstIndex = itemIndex;
            UpdateWindow(false);
        }

        public void ResetListView(bool resetPos = true)
        {
            if (!resetPos) return;
            mWindow.FirstIndex = 0;
            UpdateWindow(false);
        }

        // Item positions are not laid out here, so a size change moves nothing.
        public void OnItemSizeChanged(int itemIndex)
        {
        }

        public LoopListViewItem2 GetShownItemByIndex(int index) =>
            index >= 0 && index < mWindow.Items.Count ? mWindow.Items[index] : null;

        public LoopListViewItem2 GetShownItemByItemIndex(int itemIndex) => mWindow.Find(itemIndex);

        public LoopListViewItem2 NewListViewItem(string itemPrefabName)
        {
            ItemPrefabConfData conf = null;
            foreach (var data in mItemPrefabDataList)
            {
                if (data != null && data.mItemPrefab != null && data.mItemPrefab.name == itemPrefabName)
                {
                    conf = data;
                    break;
                }
            }
            // Unlike SuperScrollView, which gives null for a name with no prefab, this makes a
            // bare object.
            var item = mWindow.Take(itemPrefabName, conf?.mItemPrefab, ContainerTrans);
            item.ParentListView = this;
            item.Padding = conf?.mPadding ?? 0f;
            return item;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            mIsDraging = true;
            mOnBeginDragAction?.Invoke();
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            mIsDraging = false;
            mOnEndDragAction?.Invoke();
        }

        void UpdateWindow(bool refreshAll)
        {
            mWindow.Update(CreateCallback(), ViewPortHeight, 1, refreshAll);
        }

        Func<int, LoopListViewItem2> CreateCallback()
        {
            var callback = mOnGetItemByIndex;
            if (callback == null) return null;
            return index => callback(this, index);
        }
    }
}
