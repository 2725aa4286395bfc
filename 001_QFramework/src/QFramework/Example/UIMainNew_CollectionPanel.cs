using System;
using System.Collections.Generic;
using QFramework;
using SuperScrollView;
using UnityEngine;

namespace QFramework.Example
{
    /// <summary>
    /// The main window's Collection tab: a grid of unlocked wallpapers and souvenirs. A wallpaper
    /// card opens UIWallpaperDetail; viewing an item (detail shown, souvenir clicked) clears its red
    /// dot.
    /// </summary>
    public class UIMainNew_CollectionPanel : UIElement, IController
    {
        [SerializeField] private LoopGridView mGridView;

        /// <summary>
        /// Wallpapers first (in library order), then souvenirs (in server order). Rebuilt from the
        /// library model and the last souvenir reply on every data change.
        /// </summary>
        private readonly List<CollectionPreviewItem> mItems = new List<CollectionPreviewItem>();
        private readonly List<IUnRegister> mRegistrations = new List<IUnRegister>();
        private InventoryItemDto[] mSouvenirs = Array.Empty<InventoryItemDto>();
        private WallpaperLibraryModel mLibraryModel;
        private WallpaperLibrarySystem mLibrarySystem;
        private UIMainNew mMainPanel;
        private bool mGridViewInitialized;
        /// <summary>
        /// Bumped on every souvenir request and on disable, so only the newest reply of a visible
        /// page is kept.
        /// </summary>
        private int mSouvenirRequestVersion;
        private string mSelectedId;
        private bool mSelectedIsWallpaper;

        private void Awake()
        {
            mMainPanel = GetComponentInParent<UIMainNew>();
            mLibraryModel = this.GetModel<WallpaperLibraryModel>();
            mLibrarySystem = this.GetSystem<WallpaperLibrarySystem>();
            if (mGridView != null)
            {
                mGridView.InitGridView(0, OnGetItemByRowColumn);
                mGridViewInitialized = true;
            }
            else
            {
                Debug.LogError("[Collection] mGridView 未绑定 LoopGridView。", this);
            }

            // Wallpaper red dots cleared anywhere come back through the library system as an
            // overview update.
            mRegistrations.Add(this.RegisterEvent<WallpaperOverviewUpdatedEvent>(_ => OnCollectionDataChanged()));
            mRegistrations.Add(this.RegisterEvent<AIRealtimeInventoryDirtyEvent>(_ => RefreshIfVisible()));
            mRegistrations.Add(this.RegisterEvent<AIRealtimeItemsGrantedEvent>(_ => RefreshIfVisible()));
        }

        private void OnDisable()
        {
            mSouvenirRequestVersion++;
            UIKit.GetPanel<UIWallpaperDetail>()?.CloseForOwner(this);
        }

        protected override void OnBeforeDestroy()
        {
            foreach (var registration in mRegistrations)
            {
                registration.UnRegister();
            }
            mRegistrations.Clear();
        }

        /// <summary>
        /// Called by UIMainNew each time the tab is switched to: shows the cached data at once,
        /// then reloads wallpapers and souvenirs.
        /// </summary>
        public void OpenPage()
        {
            mSelectedId = null;
            BuildItems();
            RefreshGrid(true);
            RequestWallpapers();
            RequestSouvenirs();
        }

        /// <summary>
        /// Called while the main window's sidebar changes this page's left inset.
        /// </summary>
        public void RefreshContentLayout()
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            RefreshShownItems();
        }

        /// <summary>
        /// Reported once per opening by the wallpaper detail this page opened; that counts as
        /// viewing the wallpaper.
        /// </summary>
        public void OnWallpaperDetailShown(CollectionPreviewItem item)
        {
            ClearRedDot(item);
        }

        private void RefreshIfVisible()
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            RequestWallpapers();
            RequestSouvenirs();
        }

        private void RequestWallpapers()
        {
            if (mLibraryModel == null || mLibrarySystem == null || mLibraryModel.IsLoading.Value)
            {
                return;
            }
            mLibrarySystem.LoadOverview(_ =>
            {
                if (this == null)
                {
                    return;
                }
                OnCollectionDataChanged();
            }, error => Debug.LogWarning("[Collection] 壁纸总览加载失败: " + error));
        }

        private void RequestSouvenirs()
        {
            int version = ++mSouvenirRequestVersion;
            this.GetSystem<InventorySystem>().GetSouvenirList(response =>
            {
                if (this == null || version != mSouvenirRequestVersion)
                {
                    return;
                }
                mSouvenirs = response.data?.items ?? Array.Empty<InventoryItemDto>();
                OnCollectionDataChanged();
            }, error =>
            {
                if (this == null || version != mSouvenirRequestVersion)
                {
                    return;
                }
                Debug.LogWarning("[Collection] 纪念品列表加载失败: " + error);
            });
        }

        private void OnCollectionDataChanged()
        {
            // Changes while the page is hidden are picked up by the next OpenPage.
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            BuildItems();
            RefreshGrid(false);
        }

        private void BuildItems()
        {
            mItems.Clear();
            var wallpapers = mLibraryModel?.Wallpapers;
            if (wallpapers != null)
            {
                foreach (var wallpaper in wallpapers)
                {
                    // Locked wallpapers are not owned yet, so they are not part of the collection.
                    if (wallpaper != null && wallpaper.IsUnlocked)
                    {
                        mItems.Add(CreateWallpaperItem(wallpaper));
                    }
                }
            }
            foreach (var souvenir in mSouvenirs)
            {
                if (souvenir != null && !string.IsNullOrWhiteSpace(souvenir.itemId))
                {
                    mItems.Add(CreateSouvenirItem(souvenir));
                }
            }
        }

        private static CollectionPreviewItem CreateWallpaperItem(WallpaperLibraryItem wallpaper)
        {
            var item = new CollectionPreviewItem
            {
                Id = wallpaper.WallpaperId,
                NameId = wallpaper.NameId,
                DescriptionId = wallpaper.DescriptionId,
                ObtainedLocationId = wallpaper.ObtainedLocationId,
                Name = wallpaper.DisplayName,
                Description = string.IsNullOrWhiteSpace(wallpaper.DisplayDescription)
                    ? wallpaper.Description
                    : wallpaper.DisplayDescription,
                ObtainedDate = FormatObtainedDate(wallpaper.ObtainedAt),
                ObtainedLocation = wallpaper.ObtainedLocation,
                Category = "wallpaper",
                RedDotId = wallpaper.RedDot?.id,
                IsWallpaper = true,
                IsVideo = wallpaper.MediaType == "video",
                Icon = wallpaper.ThumbnailAsset ?? wallpaper.MediaAsset,
                Preview = wallpaper.PreviewAsset ?? wallpaper.MediaAsset,
                Wallpaper = wallpaper
            };
            // Without media dimensions the item keeps its 2560×1440 default.
            if (wallpaper.MediaAsset != null && wallpaper.MediaAsset.width > 0 && wallpaper.MediaAsset.height > 0)
            {
                item.Width = wallpaper.MediaAsset.width;
                item.Height = wallpaper.MediaAsset.height;
            }
            return item;
        }

        private static CollectionPreviewItem CreateSouvenirItem(InventoryItemDto souvenir)
        {
            return new CollectionPreviewItem
            {
                Id = souvenir.itemId,
                NameId = souvenir.nameId,
                DescriptionId = souvenir.descriptionId,
                ObtainedLocationId = souvenir.obtainedLocationId,
                Name = souvenir.displayName,
                Description = string.IsNullOrWhiteSpace(souvenir.displayDescription)
                    ? souvenir.description
                    : souvenir.displayDescription,
                ObtainedDate = FormatObtainedDate(souvenir.obtainedAt),
                ObtainedLocation = souvenir.obtainedLocation,
                Category = string.IsNullOrWhiteSpace(souvenir.category) ? souvenir.itemType : souvenir.category,
                RedDotId = souvenir.reddot?.id,
                Icon = souvenir.GetPreferredIconAsset(),
                Preview = souvenir.preview ?? souvenir.itemIcon,
                Quantity = souvenir.GetDisplayQuantity()
            };
        }

        /// <summary>
        /// Same date form as the wallpaper list: UTC+8, "yyyy.MM.dd". Null (shown as unknown date)
        /// when missing or unparsable.
        /// </summary>
        private static string FormatObtainedDate(string obtainedAt)
        {
            return DateTimeOffset.TryParse(obtainedAt, out var parsed)
                ? parsed.ToOffset(TimeSpan.FromHours(8d)).ToString("yyyy.MM.dd")
                : null;
        }

        private void RefreshGrid(bool resetPosition)
        {
            if (!mGridViewInitialized || mGridView == null)
            {
                return;
            }
            mGridView.SetListItemCount(mItems.Count, resetPosition);
            if (resetPosition && mItems.Count > 0)
            {
                mGridView.MovePanelToItemByIndex(0);
            }
            // Shown cards are rebound even when the count is unchanged, since red dots and the
            // selection may have changed.
            mGridView.RefreshAllShownItem();
        }

        private void RefreshShownItems()
        {
            if (mGridViewInitialized && mGridView != null)
            {
                mGridView.RefreshAllShownItem();
            }
        }

        private LoopGridViewItem OnGetItemByRowColumn(LoopGridView gridView, int index, int row, int column)
        {
            if (index < 0 || index >= mItems.Count)
            {
                return null;
            }
            string prefabName = InventoryPageUtility.GetGridItemPrefabName(gridView);
            if (string.IsNullOrWhiteSpace(prefabName))
            {
                Debug.LogWarning("[Collection] LoopGridView 未配置收藏卡片预制体。", this);
                return null;
            }
            LoopGridViewItem gridItem = gridView.NewListViewItem(prefabName);
            if (gridItem == null)
            {
                return null;
            }
            UICollectionCard card = gridItem.GetComponent<UICollectionCard>()
                ?? gridItem.GetComponentInChildren<UICollectionCard>(true);
            if (card == null)
            {
                return gridItem;
            }
            CollectionPreviewItem item = mItems[index];
            card.Bind(item, IsSelected(item), OnCardClicked);
            return gridItem;
        }

        private bool IsSelected(CollectionPreviewItem item)
        {
            // A wallpaper and a souvenir may share an id, so the kind is part of the selection.
            return item != null && mSelectedId != null && item.IsWallpaper == mSelectedIsWallpaper
                && string.Equals(item.Id, mSelectedId, StringComparison.Ordinal);
        }

        private void OnCardClicked(CollectionPreviewItem item)
        {
            if (item == null)
            {
                return;
            }
            mSelectedId = item.Id;
            mSelectedIsWallpaper = item.IsWallpaper;
            RefreshShownItems();
            if (item.IsWallpaper)
            {
                // The red dot is cleared once the detail reports it was shown.
                OpenWallpaperDetail(item);
                return;
            }
            ClearRedDot(item);
        }

        private void OpenWallpaperDetail(CollectionPreviewItem item)
        {
            UIKit.OpenPanel<UIWallpaperDetail>(new UIWallpaperDetailData
            {
                OwnerPanel = mMainPanel,
                OwnerPage = this,
                Item = item
            });
        }

        private void ClearRedDot(CollectionPreviewItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.RedDotId))
            {
                return;
            }
            this.GetSystem<CollectionRedDotSystem>().Clear(item.RedDotId, cleared =>
            {
                if (this == null)
                {
                    return;
                }
                ApplyClearedRedDots(cleared);
            }, error => Debug.LogWarning("[Collection] 红点清除失败: " + error));
        }

        /// <summary>
        /// Wallpaper markers are dropped by WallpaperLibrarySystem itself; souvenir markers are
        /// dropped here, in the cached reply too, so a rebuild does not bring them back.
        /// </summary>
        private void ApplyClearedRedDots(IReadOnlyList<string> clearedIds)
        {
            if (clearedIds == null)
            {
                return;
            }
            var cleared = new HashSet<string>(clearedIds, StringComparer.Ordinal);
            foreach (var souvenir in mSouvenirs)
            {
                if (souvenir?.reddot != null && cleared.Contains(souvenir.reddot.id))
                {
                    souvenir.reddot = null;
                }
            }
            foreach (var item in mItems)
            {
                if (item.RedDotId != null && cleared.Contains(item.RedDotId))
                {
                    item.RedDotId = null;
                }
            }
            RefreshShownItems();
        }

        public IArchitecture GetArchitecture()
        {
            return GameApp.Interface;
        }

        public override string ComponentName => "UIMainNew_CollectionPanel";
    }
}
