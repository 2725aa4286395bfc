// Stand-in for SuperScrollView's LoopGridView: asks its callback for the items of the shown rows
// (see ShownWindow) with their row and column, and pools them per prefab under the content transform.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SuperScrollView
{
    [RequireComponent(typeof(ScrollRect))] // a list view is its ScrollRect's list
    public class LoopGridView : MonoBehaviour
    {
        [SerializeField] List<GridViewItemPrefabConfData> mItemPrefabDataList = new List<GridViewItemPrefabConfData>();
        // Columns per row, as the prefab sets it; 0 counts as one column.
        [SerializeField] int mFixedRowOrColumnCount = 0;

        readonly ShownWindow<LoopGridViewItem> mWindow = new ShownWindow<LoopGridViewItem>();
        Func<LoopGridView, int, int, int, LoopGridViewItem> mOnGetItemByRowColumn;

        public List<GridViewItemPrefabConfData> ItemPrefabDataList => mItemPrefabDataList;

        int Columns => Math.Max(1, mFixedRowOrColumnCount);

        RectTransform ContainerTrans
        {
            get
            {
                var scrollRect = GetComponent<ScrollRect>();
                return scrollRect != null && scrollRect.content != null ? scrollRect.content : (RectTransform)transform;
            }
        }

        float ViewPortHeight
        {
            get
            {
                var scrollRect = GetComponent<ScrollRect>();
                if (scrollRect == null) return ((RectTransform)transform).rect.height;
                return (scrollRect.viewport != null ? scrollRect.viewport : (RectTransform)scrollRect.transform).rect.height;
            }
        }

        public void InitGridView(int itemTotalCount, Func<LoopGridView, int, int, int, LoopGridViewItem> onGetItemByRowColumn)
        {
            mOnGetItemByRowColumn = onGetItemByRowColumn;
            mWindow.TotalCount = itemTotalCount;
            mWindow.FirstIndex = 0;
            UpdateWindow(false);
        }

        public void SetListItemCount(int itemCount, bool resetPosition = true)
        {
            mWindow.TotalCount = itemCount;
            if (resetPosition) mWindow.FirstIndex = 0;
            UpdateWindow(false);
        }

        public void RefreshAllShownItem() => UpdateWindow(true);

        public void MovePanelToItemByIndex(int itemIndex, float offsetX = 0, float offsetY = 0)
        {
            if (mWindow.TotalCount <= 0) return;
            // offsetX and offsetY are ignored here, unlike SuperScrollView, which scrolls the item
            // to that offset.
            mWindow.FirstIndex = itemIndex;
            UpdateWindow(false);
        }

        public LoopGridViewItem NewListViewItem(string itemPrefabName)
        {
            GameObject prefab = null;
            foreach (var data in mItemPrefabDataList)
            {
                if (data != null && data.mItemPrefab != null && data.mItemPrefab.name == itemPrefabName)
                {
                    prefab = data.mItemPrefab;
                    break;
                }
            }
            // Unlike SuperScrollView, which gives null for a name with no prefab, this makes a
            // bare object.
            return mWindow.Take(itemPrefabName, prefab, ContainerTrans);
        }

        void UpdateWindow(bool refreshAll)
        {
            var callback = mOnGetItemByRowColumn;
            int columns = Columns;
            Func<int, LoopGridViewItem> create = callback == null
                ? null
                : index => callback(this, index, index / columns, index % columns);
            mWindow.Update(create, ViewPortHeight, columns, refreshAll);
        }
    }
}
