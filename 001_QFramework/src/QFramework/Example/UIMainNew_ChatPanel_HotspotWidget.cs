/*
 * Shows the News-type entries of the news feed in a recycling LoopListView2, using the bound
 * ItemHotspot object as its single row template. Awake or the first RefreshList resolves
 * NewsFeedSystem and sets up the list once: it repairs the ScrollRect viewport, registers the
 * template in the list's prefab configs and hooks OnGetItemByIndex. RefreshList copies either the
 * given items or the system snapshot into mVisibleItems, prunes expansion state and resizes the
 * list. The list then pulls rows by index and binds each one with its data, index, saved expansion
 * state and two callbacks. While enabled it refreshes from each NewsFeedUpdatedEvent, and
 * NewsItemExpansionStateStore keeps expansion by item key so it survives row recycling and
 * refreshes.
 */
using System;
using System.Collections.Generic;
using QFramework;
using SuperScrollView;
using UnityEngine;
using UnityEngine.UI;

// UIMainNew ChatPanel - HotspotWidget controller (LoopListView version: HotspotLoopView + ItemHotspot)
namespace QFramework.Example
{
    public class UIMainNew_ChatPanel_HotspotWidget
        : UIElement, IController
    {
        /// <summary>
        /// Initial pool size for the template entry, used when an entry is added or has a
        /// non-positive count.
        /// </summary>
        private const int DefaultItemCreateCount = 5;
        private NewsFeedSystem mNewsFeedSystem;
        private IUnRegister mNewsFeedUpdatedUnregister;
        private bool mListInitialized;
        /// <summary>
        /// Rows are created by this name, and other prefab configs whose prefab has the same name
        /// are removed.
        /// </summary>
        private string mItemPrefabName = string.Empty;
        /// <summary>
        /// Filtered copy whose order matches the list's row indexes; OnGetItemByIndex reads it.
        /// </summary>
        private readonly List<NewsFeedItemData> mVisibleItems = new List<NewsFeedItemData>();
        private readonly NewsItemExpansionStateStore mExpansionStateStore = new NewsItemExpansionStateStore();

        [SerializeField]
        public LoopListView2 HotspotLoopView;

        [SerializeField]
        public UIMainNew_ChatPanel_HotspotWidget_ItemHotspot ItemHotspot;

        private void Awake()
        {
            EnsureNewsFeedSystem();
            EnsureListInitialized();
        }

        private void OnEnable()
        {
            // RegisterNewsFeedEvent drops any earlier subscription first, so repeated enables
            // never subscribe twice.
            RegisterNewsFeedEvent();
            RefreshList();
        }

        private void OnDisable()
        {
            UnregisterNewsFeedEvent();
        }

        public IArchitecture GetArchitecture()
        {
            return GameApp.Interface;
        }

        /// <summary>
        /// Returns without changing anything if the system cannot be resolved or the list cannot be
        /// initialised.
        /// </summary>
        public void RefreshList(NewsFeedItemData[] items = null)
        {
            if (!EnsureNewsFeedSystem())
            {
                return;
            }

            if (!EnsureListInitialized())
            {
                return;
            }

            // Only a null argument falls back to the snapshot; an empty array from an event clears
            // the list.
            items ??= mNewsFeedSystem.GetVisibleItemsSnapshot();
            mVisibleItems.Clear();
            if (items != null)
            {
                for (var i = 0; i < items.Length; i++)
                {
                    var item = items[i];
                    // Null entries and non-News types are skipped, so row indexes count only news
                    // items.
                    if (item != null && item.ItemType == NewsFeedItemType.News)
                    {
                        mVisibleItems.Add(item);
                    }
                }
            }

            // Pruned before resizing, so items that vanished lose their expanded state and start
            // collapsed if they come back.
            mExpansionStateStore.RetainVisibleItems(mVisibleItems);

            HotspotLoopView.SetListItemCount(mVisibleItems.Count, false);
            // Rows already on screen are rebound, because their index may now point at different
            // data.
            HotspotLoopView.RefreshAllShownItem();
        }

        private bool EnsureNewsFeedSystem()
        {
            // Resolved once and cached; if it stays null, every RefreshList returns early.
            mNewsFeedSystem ??= this.GetSystem<NewsFeedSystem>();
            return mNewsFeedSystem != null;
        }

        private bool EnsureListInitialized()
        {
            if (mListInitialized)
            {
                return true;
            }

            // Missing bindings log on every attempt and leave the list uninitialised until both
            // are bound.
            if (HotspotLoopView == null || ItemHotspot == null)
            {
                Debug.LogWarning("[HotspotWidget] HotspotLoopView 或 ItemHotspot 未绑定。", this);
                return false;
            }

            mItemPrefabName = ItemHotspot.gameObject.name;
            // The viewport repair and template registration run before InitListView, which starts
            // the list with zero rows.
            EnsureScrollRectLayout();
            HotspotLoopView.SupportScrollBar = true;
            EnsureItemPrefabRegistered();
            HotspotLoopView.InitListView(0, OnGetItemByIndex);
            mListInitialized = true;
            return true;
        }

        /// <summary>
        /// 兜底补齐 ScrollRect 的 Viewport 与滚轮参数，避免 Viewport 保留零尺寸
        /// 导致列表无法上下滚动。
        /// </summary>
        private void EnsureScrollRectLayout()
        {
            var scrollRect = HotspotLoopView.GetComponent<ScrollRect>();
            if (scrollRect == null)
            {
                return;
            }

            var viewport = scrollRect.viewport;
            // Only a viewport with near-zero size (squared sizeDelta ≤ 0.01) and collapsed anchors
            // is stretched to fill the ScrollRect; a deliberately sized viewport is left alone.
            if (viewport != null && viewport.sizeDelta.sqrMagnitude <= 0.01f
                && viewport.anchorMin == viewport.anchorMax)
            {
                viewport.anchorMin = Vector2.zero;
                viewport.anchorMax = Vector2.one;
                viewport.offsetMin = Vector2.zero;
                viewport.offsetMax = Vector2.zero;
            }

            // AutoHideAndExpandViewport lets the ScrollRect resize the viewport itself; AutoHide
            // leaves the viewport rect as set above.
            if (scrollRect.verticalScrollbarVisibility == ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport)
            {
                scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            }

            // A wheel sensitivity of 1 or less is raised to 50.
            if (scrollRect.scrollSensitivity <= 1f)
            {
                scrollRect.scrollSensitivity = 50f;
            }

            // 显式重建一次 ScrollRect 的布局。
            if (scrollRect.transform is RectTransform scrollRectTransform)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRectTransform);
            }
        }

        /// <summary>
        /// 把本条目注册为列表的条目 prefab：复用已有或空的注册项，
        /// 并清理残留的无效注册。
        /// </summary>
        private void EnsureItemPrefabRegistered()
        {
            var prefabDataList = HotspotLoopView.ItemPrefabDataList;
            ItemPrefabConfData targetData = null;
            // An entry already holding the template wins and ends the scan; otherwise the first
            // entry with a null prefab is reused, and null entries are skipped. With [empty A,
            // template B], A is picked first, then B replaces it.
            for (var i = 0; i < prefabDataList.Count; i++)
            {
                var data = prefabDataList[i];
                if (data == null)
                {
                    continue;
                }

                if (data.mItemPrefab == ItemHotspot.gameObject)
                {
                    targetData = data;
                    break;
                }

                // 复用残留的空注册。
                if (targetData == null && data.mItemPrefab == null)
                {
                    targetData = data;
                }
            }

            if (targetData == null)
            {
                // Added only when nothing matched, with zero padding and the default pool size.
                targetData = new ItemPrefabConfData
                {
                    mPadding = 0,
                    mInitCreateCount = DefaultItemCreateCount
                };
                prefabDataList.Add(targetData);
            }

            targetData.mItemPrefab = ItemHotspot.gameObject;

            if (targetData.mInitCreateCount <= 0)
            {
                targetData.mInitCreateCount = DefaultItemCreateCount;
            }

            // The list hands out rows as LoopListViewItem2, so the template gets one if it lacks
            // it.
            if (ItemHotspot.GetComponent<LoopListViewItem2>() == null)
            {
                ItemHotspot.gameObject.AddComponent<LoopListViewItem2>();
            }

            RemoveInvalidItemPrefabConfigs(prefabDataList, targetData);
            // Only the scene template is hidden; the list creates the visible rows from it.
            ItemHotspot.gameObject.SetActive(false);
        }

        private void RemoveInvalidItemPrefabConfigs(
            List<ItemPrefabConfData> prefabDataList,
            ItemPrefabConfData targetData)
        {
            // Walks backwards so RemoveAt does not shift entries that are still to be checked.
            for (var i = prefabDataList.Count - 1; i >= 0; i--)
            {
                var data = prefabDataList[i];
                if (data == targetData)
                {
                    continue;
                }

                // 移除空注册以及与本条目同名的重复注册。
                if (data == null || data.mItemPrefab == null
                    || data.mItemPrefab.name == mItemPrefabName)
                {
                    prefabDataList.RemoveAt(i);
                }
            }
        }

        private LoopListViewItem2 OnGetItemByIndex(LoopListView2 listView, int index)
        {
            // Returns null for indexes outside mVisibleItems.
            if (index < 0 || index >= mVisibleItems.Count)
            {
                return null;
            }

            var item = listView.NewListViewItem(mItemPrefabName);
            if (item == null)
            {
                Debug.LogWarning("[HotspotWidget] 创建热点循环列表条目失败：" + mItemPrefabName, this);
                return null;
            }

            var itemScript = item.GetComponent<UIMainNew_ChatPanel_HotspotWidget_ItemHotspot>();
            if (itemScript == null)
            {
                Debug.LogWarning("[HotspotWidget] ItemHotspot 预制体缺少条目脚本。", this);
                return null;
            }

            var data = mVisibleItems[index];
            // The stored expansion state is passed in because a recycled row view carries no state
            // of its own; the index lets the row report size changes.
            itemScript.Bind(
                data,
                index,
                mExpansionStateStore.IsExpanded(data),
                OnItemExpansionChanged,
                OnItemSizeChanged);
            return item;
        }

        private void OnItemExpansionChanged(
            UIMainNew_ChatPanel_HotspotWidget_ItemHotspot item,
            bool expanded)
        {
            if (item != null)
            {
                // Keyed by the row's BoundData, so the state follows the news item, not the
                // recycled view.
                mExpansionStateStore.SetExpanded(item.BoundData, expanded);
            }
        }

        private void OnItemSizeChanged(
            UIMainNew_ChatPanel_HotspotWidget_ItemHotspot item)
        {
            // 列表尚未初始化或条目无效时忽略尺寸变化。
            if (!mListInitialized || item == null || item.ItemIndex < 0)
            {
                return;
            }

            // Tells the list that this row's height changed, for example after it expanded, so the
            // rows below can move.
            HotspotLoopView.OnItemSizeChanged(item.ItemIndex);
        }

        private void RegisterNewsFeedEvent()
        {
            UnregisterNewsFeedEvent();
            mNewsFeedUpdatedUnregister = this.RegisterEvent<NewsFeedUpdatedEvent>(OnNewsFeedUpdated);
        }

        private void UnregisterNewsFeedEvent()
        {
            mNewsFeedUpdatedUnregister?.UnRegister();
            mNewsFeedUpdatedUnregister = null;
        }

        private void OnNewsFeedUpdated(NewsFeedUpdatedEvent e)
        {
            // Events that arrive while inactive are ignored; OnEnable refreshes from the snapshot
            // instead.
            if (!isActiveAndEnabled)
            {
                return;
            }

            RefreshList(e.Items);
        }

        protected override void OnBeforeDestroy()
        {
            UnregisterNewsFeedEvent();
            mVisibleItems.Clear();
        }

        public void Clear()
        {
            HotspotLoopView = null;
            ItemHotspot = null;
        }

        public override string ComponentName => "UIMainNew_ChatPanel_HotspotWidget";
    }

    /// <summary>
    /// 根据资讯基础数据生成跨刷新稳定的展开状态键，并在刷新时清理已消失的条目。
    /// </summary>
    public class NewsItemExpansionStateStore
    {
        /// <summary>
        /// Holds the keys of expanded items only; a missing key means collapsed.
        /// </summary>
        private readonly HashSet<string> mExpandedKeys = new HashSet<string>();

        public bool IsExpanded(NewsFeedItemData item)
        {
            var key = GetItemKey(item);
            // An item without a key always reads as collapsed.
            return !string.IsNullOrEmpty(key) && mExpandedKeys.Contains(key);
        }

        public void SetExpanded(NewsFeedItemData item, bool expanded)
        {
            var key = GetItemKey(item);
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            if (expanded)
            {
                mExpandedKeys.Add(key);
            }
            else
            {
                mExpandedKeys.Remove(key);
            }
        }

        public void RetainVisibleItems(IEnumerable<NewsFeedItemData> visibleItems)
        {
            // Skips building the visible set when nothing is expanded.
            if (mExpandedKeys.Count == 0)
            {
                return;
            }

            var visibleKeys = new HashSet<string>();
            if (visibleItems != null)
            {
                foreach (var item in visibleItems)
                {
                    var key = GetItemKey(item);
                    if (!string.IsNullOrEmpty(key))
                    {
                        visibleKeys.Add(key);
                    }
                }
            }

            // Keeps only the expanded keys that still belong to a visible item.
            mExpandedKeys.RemoveWhere(key => !visibleKeys.Contains(key));
        }

        /// <summary>
        /// Uses the trimmed ItemKey when it is not blank; otherwise builds
        /// "Type|BatchId|SortIndex|Title", such as "News|b1|3|Headline", with null parts as empty
        /// text. Only a null item gives an empty key, which every caller ignores.
        /// </summary>
        private static string GetItemKey(NewsFeedItemData item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(item.ItemKey))
            {
                return item.ItemKey.Trim();
            }

            return item.ItemType.ToString()
                + "|"
                + (item.BatchId ?? string.Empty)
                + "|"
                + item.SortIndex
                + "|"
                + (item.Title ?? string.Empty);
        }
    }
}
