/*
 * Shows a travel footprint browser: a left list of region summaries, a right detail area for one
 * city at a time, and a list of that city's spots, with previous/next paging between the cities of
 * the selected region. Opening the panel calls RequestRegions, whose callback HandleRegionsLoaded
 * filters and reorders the regions and selects the first one with an id; SelectRegion then uses
 * the per-opening cache or LoadRegion, and ApplyRegion shows the first city through
 * ShowCityAtIndex. Two request-version counters and mIsClosed let every asynchronous callback
 * check whether it is still current before touching the UI. Update handles back navigation and
 * animates the hover-driven paging arrows every frame.
 */
using System;
using System.Collections.Generic;
using QFramework;
using SuperScrollView;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TDPet;

namespace QFramework.Example
{
    public class UIPanelFootprint : UIPanel, IController
    {
        /// <summary>
        /// Replayed from hidden on every OnShow; mDetailMotion below is replayed whenever the
        /// right-side detail changes.
        /// </summary>
        [SerializeField] private ObviTroVisibilityMotion mContentMotion;
        [SerializeField] private ObviTroVisibilityMotion mDetailMotion;
        /// <summary>
        /// FindImage matches this GameObject name exactly (ordinal) to locate the city cover Image.
        /// </summary>
        private const string CityCoverObjectName = "ImgCityPic";
        /// <summary>
        /// Non-null region summaries in display order; its count and indexes drive the left
        /// LoopListView.
        /// </summary>
        private readonly List<TravelFootprintRegionSummaryDto> mRegions =
            new List<TravelFootprintRegionSummaryDto>();
        /// <summary>
        /// Non-null spots of the city being shown; its count and indexes drive the right
        /// LoopListView.
        /// </summary>
        private readonly List<TravelFootprintSpotDto> mCurrentSpots =
            new List<TravelFootprintSpotDto>();
        /// <summary>
        /// Region responses keyed by region id with ordinal comparison. Only non-null responses are
        /// stored, and the cache is cleared on every RequestRegions and OnClose, so it only skips
        /// reloads within one opening.
        /// </summary>
        private readonly Dictionary<string, TravelFootprintRegionResponseData> mRegionCache =
            new Dictionary<string, TravelFootprintRegionResponseData>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the label bindings for localized or computed text; enabled and disabled together
        /// with this component.
        /// </summary>
        private readonly BusinessTextBindings mBusinessTexts = new BusinessTextBindings();
        /// <summary>
        /// Set from the template GameObject names at list init and passed to NewListViewItem to
        /// pick the clone pool.
        /// </summary>
        private string mRegionItemPrefabName = string.Empty;
        private string mSpotItemPrefabName = string.Empty;
        /// <summary>
        /// Compared ordinally both for the left list highlight and to discard region callbacks for
        /// a region no longer selected.
        /// </summary>
        private string mSelectedRegionId = string.Empty;
        private TravelFootprintSystem mFootprintSystem;
        private RemoteImageBinder mCityCoverBinder;
        private GameObject mCitySealContainer;
        private TravelFootprintRegionResponseData mCurrentRegion;
        /// <summary>
        /// Incremented per RequestRegions and on close; a regions callback applies only when its
        /// captured value still equals this.
        /// </summary>
        private int mRegionsRequestVersion;
        /// <summary>
        /// Incremented per region load, on a cache hit, per RequestRegions and on close, so at most
        /// the newest region load can apply.
        /// </summary>
        private int mRegionRequestVersion;
        /// <summary>
        /// Index into mCurrentRegion.Cities; -1 means no city is shown, which disables both paging
        /// directions.
        /// </summary>
        private int mCurrentCityIndex = -1;
        private bool mRegionListInitialized;
        private bool mSpotListInitialized;
        /// <summary>
        /// Set on close and cleared on open; both request checks and the hover test refuse to act
        /// while it is set.
        /// </summary>
        private bool mIsClosed;

        public const string Name = "UIPanelFootprint";

        // ===== 自动生成：UI 元素字段（来自 MVC 视图绑定） =====

        [SerializeField] public RectTransform TransPanel;
        [SerializeField] public Button BtnBack;
        [SerializeField] public TopRightWidget TopRightWidget;
        [SerializeField] public LoopListView2 LeftLoopView;
        [SerializeField] public UIPanelFootprint_ItemLab ItemLab;
        [SerializeField] public TextMeshProUGUI TmpRightCityName;
        [SerializeField] public TextMeshProUGUI TmpRightCityNameSmall;
        [SerializeField] public TextMeshProUGUI TmpRightFirstDate;
        [SerializeField] public TextMeshProUGUI TmpRightYetVisit;
        [SerializeField] public TextMeshProUGUI TmpSealDate;
        [SerializeField] public LoopListView2 RightLoopView;
        [SerializeField] public UIPanelFootprint_ItemSpot ItemSpot;
        [SerializeField] public Button BtnPre;
        [SerializeField] public Button BtnNext;

        /// <summary>
        /// Backing store for the mData property below, which replaces the base field of the same
        /// name.
        /// </summary>
        private UIPanelFootprintData mPrivateData;
        private readonly UIBackNavigation mBackNavigation = new UIBackNavigation();

        [Header("足迹翻页提示 · 布局在对应 RectTransform 调整")]
        [SerializeField] private RectTransform mPagingHoverArea;
        [SerializeField] private CanvasGroup mPreviousPageHint;
        [SerializeField] private CanvasGroup mNextPageHint;
        [SerializeField] private TextMeshProUGUI mPageNumber;
        [Tooltip("无法向该方向翻页时的透明度；0 表示隐藏")]
        [SerializeField, Range(0f, 1f)] private float mUnavailableArrowAlpha;
        [Header("翻页箭头 · 悬停动效")]
        [Tooltip("上下浮动最大距离，UI 单位")]
        [SerializeField, Min(0f)] private float mArrowFloatAmplitude = 4f;
        [Tooltip("一次完整上下浮动的秒数")]
        [SerializeField, Min(0.1f)] private float mArrowFloatDuration = 1.2f;
        [Tooltip("每次浮动结束后静止的秒数")]
        [SerializeField, Min(0f)] private float mArrowFloatInterval = 3f;
        [Tooltip("进入和离开纸张时的淡入淡出秒数")]
        [SerializeField, Min(0f)] private float mArrowFadeDuration = .15f;
        /// <summary>
        /// Captured once in InitializePagingHint; the per-frame float offset is always added to
        /// these origins rather than accumulated.
        /// </summary>
        private RectTransform mPreviousArrowRect;
        private RectTransform mNextArrowRect;
        private Vector2 mPreviousArrowOrigin;
        private Vector2 mNextArrowOrigin;
        /// <summary>
        /// Root canvas of the hover area; its render mode decides which camera the hover hit test
        /// uses.
        /// </summary>
        private Canvas mPagingCanvas;
        private bool mPagingHintInitialized;
        private bool mPagingHovered;
        /// <summary>
        /// Time since the current hover began; drives the float cycle and resets to 0 when a new
        /// hover starts.
        /// </summary>
        private float mPagingHoverTime;
        /// <summary>
        /// Shared fade value in 0..1 applied to both arrows and to the float amplitude.
        /// </summary>
        private float mPagingHintAlpha;

        /// <summary>
        /// Resetting the hint here means a re-enabled panel starts with hidden arrows at their
        /// origins.
        /// </summary>
        private void OnDisable()
        {
            mBusinessTexts.Disable();
            ResetPagingHint();
        }

        private void OnEnable()
        {
            mBusinessTexts.Enable();
        }

        public int CurrentCityIndex => mCurrentCityIndex;
        public int CurrentCityCount => mCurrentRegion?.Cities?.Count ?? 0;
        public bool CanShowPreviousCity => mCurrentCityIndex > 0;
        /// <summary>
        /// With 3 cities: index 0 gives previous false and next true; index 2 gives previous true
        /// and next false (3 &lt; 3 fails); index -1 gives both false.
        /// </summary>
        public bool CanShowNextCity => mCurrentCityIndex >= 0
                                       && mCurrentCityIndex + 1 < CurrentCityCount;

        /// <summary>
        /// Runs every frame, so the back shortcut and the paging hint fade and float keep
        /// responding while the panel is active.
        /// </summary>
        private void Update()
        {
            mBackNavigation.Handle(this, BtnBack, true);
            UpdatePagingHint();
        }

        /// <summary>
        /// One-time setup; the listeners added here are removed in OnBeforeDestroy.
        /// InitializePagingHint must run before RefreshCityNavigation, because the page number is
        /// left untouched until the hint is initialized.
        /// </summary>
        protected override void OnInit(IUIData uiData = null)
        {
            mData = uiData as UIPanelFootprintData ?? new UIPanelFootprintData();
            mFootprintSystem = this.GetSystem<TravelFootprintSystem>();
            EnsureRegionListInitialized();
            EnsureSpotListInitialized();
            InitializeCityCoverBinder();
            // The seal date label's parent acts as the seal container; SetSealDate shows it only
            // when a date is present.
            mCitySealContainer = TmpSealDate != null && TmpSealDate.transform.parent != null
                ? TmpSealDate.transform.parent.gameObject : null;

            BtnBack?.onClick.AddListener(OnBackClicked);
            BtnPre?.onClick.AddListener(ShowPreviousCity);
            BtnNext?.onClick.AddListener(ShowNextCity);
            InitializePagingHint();
            RefreshCityNavigation();

            // 绑定面板右上角小组件（设置 / 通知 / 头像，互动与对应弹窗）
            BindTopRightWidget();
        }

        /// <summary>
        /// Every opening reloads the regions from scratch; the top-right widget is rebound because
        /// the previous panel, and so the window host, may differ.
        /// </summary>
        protected override void OnOpen(IUIData uiData = null)
        {
            mData = uiData as UIPanelFootprintData ?? new UIPanelFootprintData();
            mIsClosed = false;
            BindTopRightWidget();
            RequestRegions();
        }

        protected override void OnShow()
        {
            // Snapping to hidden first makes Show replay the full entrance even if the motion was
            // already visible.
            mContentMotion.HideImmediate();
            mContentMotion.Show();
            UIMainNew.NotifyWindowPageShown(this, mData?.PreviousPanel);
            TopRightWidget?.ApplyWindowState();
        }

        protected override void OnHide()
        {
            mContentMotion.CancelAndRestore();
            mDetailMotion.CancelAndRestore();
        }

        /// <summary>
        /// Bumping both versions together with mIsClosed makes any region or regions callback still
        /// in flight return without touching the UI.
        /// </summary>
        protected override void OnClose()
        {
            UIMainNew.NotifyWindowPageClosed(this);
            mIsClosed = true;
            mRegionsRequestVersion++;
            mRegionRequestVersion++;
            mRegionCache.Clear();
            mCityCoverBinder?.Clear();
        }

        protected override void OnBeforeDestroy()
        {
            BtnBack?.onClick.RemoveListener(OnBackClicked);
            BtnPre?.onClick.RemoveListener(ShowPreviousCity);
            BtnNext?.onClick.RemoveListener(ShowNextCity);
            TopRightWidget?.Unbind(this);
            mCityCoverBinder?.Clear();
            base.OnBeforeDestroy();
        }

        public void ShowNextCity()
        {
            if (CanShowNextCity) ShowCityAtIndex(mCurrentCityIndex + 1);
        }

        public void ShowPreviousCity()
        {
            if (CanShowPreviousCity) ShowCityAtIndex(mCurrentCityIndex - 1);
        }

        /// <summary>
        /// Clears all lists and the detail before requesting, so nothing from a previous opening
        /// stays visible during loading. Bumping mRegionRequestVersion as well discards any pending
        /// single-region load.
        /// </summary>
        private void RequestRegions()
        {
            mRegionCache.Clear();
            int requestVersion = ++mRegionsRequestVersion;
            mRegionRequestVersion++;
            mSelectedRegionId = string.Empty;
            mCurrentRegion = null;
            mCurrentCityIndex = -1;
            mRegions.Clear();
            mCurrentSpots.Clear();
            RefreshRegionList(true);
            RefreshSpotList(true);
            ClearCityDetail();
            RefreshCityNavigation();

            if (mFootprintSystem == null)
            {
                // Match the character module: systems may be registered after
                // panels are initialized, so retry at request time too.
                mFootprintSystem = this.GetSystem<TravelFootprintSystem>();
            }
            // Still missing: report through the normal failure handler so the same version check
            // and toast apply.
            if (mFootprintSystem == null)
            {
                HandleRegionsLoadFailed(requestVersion,
                    LanKit.GetLan("travel.footprintUnavailable"));
                return;
            }

            // Both callbacks capture this request's version, so a reply to an older request is
            // ignored.
            mFootprintSystem.LoadRegions(regions =>
                    HandleRegionsLoaded(requestVersion, regions),
                error => HandleRegionsLoadFailed(requestVersion, error));
        }

        /// <summary>
        /// Keeps the non-null summaries, moves the matched group to the front, then auto-selects
        /// the first region with a non-blank id. If there is none, nothing is selected and the
        /// right side stays cleared.
        /// </summary>
        private void HandleRegionsLoaded(
            int requestVersion,
            IReadOnlyList<TravelFootprintRegionSummaryDto> regions)
        {
            if (!IsCurrentRegionsRequest(requestVersion)) return;

            mRegions.Clear();
            if (regions != null)
            {
                for (int i = 0; i < regions.Count; i++)
                {
                    TravelFootprintRegionSummaryDto region = regions[i];
                    if (region != null) mRegions.Add(region);
                }
            }

            MoveChinaRegionsFirst(mRegions);

            // The list is refilled before selection; SelectRegion then only re-binds the visible
            // items to show the highlight.
            RefreshRegionList(true);
            for (int i = 0; i < mRegions.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(mRegions[i].RegionId)) continue;

                SelectRegion(mRegions[i].RegionId);
                return;
            }
        }

        /// <summary>
        /// Stable partition of the regions that IsChina matches. Example: [A country, B province, C
        /// unassigned, D country] becomes [B, C, A, D].
        /// </summary>
        private static void MoveChinaRegionsFirst(
            List<TravelFootprintRegionSummaryDto> regions)
        {
            // Keep each group's API order so the status filter's ordering still
            // applies inside the prioritized group and the remainder.
            List<TravelFootprintRegionSummaryDto> prioritized =
                regions.FindAll(IsChina);
            regions.RemoveAll(IsChina);
            regions.InsertRange(0, prioritized);
        }

        /// <summary>
        /// Matches RegionType "province" or "unassigned" exactly, case-sensitive and ordinal; a
        /// null region never matches.
        /// </summary>
        private static bool IsChina(TravelFootprintRegionSummaryDto region)
        {
            // Historical data can miss its region type, but an unclassified first
            // destination is treated as China before other countries.
            return region != null
                   && (string.Equals(region.RegionType, "province",
                           StringComparison.Ordinal)
                       || string.Equals(region.RegionType, "unassigned",
                           StringComparison.Ordinal));
        }

        /// <summary>
        /// Only the current regions request reports errors; a late failure after reopening or
        /// closing stays silent.
        /// </summary>
        private void HandleRegionsLoadFailed(int requestVersion, string error)
        {
            if (!IsCurrentRegionsRequest(requestVersion)) return;

            ShowLoadError(LanKit.GetLan("travel.overviewFailed"), error);
        }

        /// <summary>
        /// Ignores blank ids. The detail and spot list are cleared before loading, so the old city
        /// never shows under the new selection.
        /// </summary>
        private void SelectRegion(string regionId)
        {
            if (string.IsNullOrWhiteSpace(regionId)) return;

            mSelectedRegionId = regionId;
            mCurrentRegion = null;
            mCurrentCityIndex = -1;
            mCurrentSpots.Clear();
            RefreshRegionShownItems();
            RefreshSpotList(true);
            ClearCityDetail();
            RefreshCityNavigation();

            // A cache hit still bumps the version so no earlier pending load can overwrite the
            // cached region being shown.
            if (mRegionCache.TryGetValue(regionId, out TravelFootprintRegionResponseData cached))
            {
                mRegionRequestVersion++;
                ApplyRegion(cached);
                return;
            }

            int requestVersion = ++mRegionRequestVersion;
            mFootprintSystem.LoadRegion(regionId,
                region => HandleRegionLoaded(requestVersion, regionId, region),
                error => HandleRegionLoadFailed(requestVersion, regionId, error));
        }

        /// <summary>
        /// Applies only if both the version and the region id still match. A null response is not
        /// cached but is still applied, which shows the empty state.
        /// </summary>
        private void HandleRegionLoaded(
            int requestVersion,
            string requestedRegionId,
            TravelFootprintRegionResponseData region)
        {
            if (!IsCurrentRegionRequest(requestVersion, requestedRegionId)) return;

            if (region != null) mRegionCache[requestedRegionId] = region;
            ApplyRegion(region);
        }

        private void HandleRegionLoadFailed(
            int requestVersion,
            string requestedRegionId,
            string error)
        {
            // A failure for a region the user has already left is dropped silently.
            if (!IsCurrentRegionRequest(requestVersion, requestedRegionId)) return;

            ShowLoadError(LanKit.GetLan("travel.regionFailed"), error);
        }

        /// <summary>
        /// With at least one city it shows city 0. Otherwise it shows the empty state: the region
        /// name and a "no cities" line, or blank text when the region itself is null.
        /// </summary>
        private void ApplyRegion(TravelFootprintRegionResponseData region)
        {
            mCurrentRegion = region;
            if (region?.Cities != null && region.Cities.Count > 0)
            {
                ShowCityAtIndex(0);
                return;
            }

            mCurrentCityIndex = -1;
            mCurrentSpots.Clear();
            RefreshSpotList(true);
            ClearCityDetail();
            // A region can legitimately have no footprint cities.
            mBusinessTexts.Bind(TmpRightCityName, region?.DisplayNameId,
                region?.DisplayName);
            SetText(TmpRightCityNameSmall, region?.DisplayNameEn);
            mBusinessTexts.BindComputed(TmpRightYetVisit, _ =>
                region == null ? string.Empty : LanKit.GetLan("travel.noCities"));
            RefreshCityNavigation();
            PlayDetailMotion();
        }

        /// <summary>
        /// Out-of-range indexes and a missing city list are ignored. The text lambdas capture the
        /// local region and city, so if they are evaluated later they still describe this city even
        /// after mCurrentRegion changes.
        /// </summary>
        private void ShowCityAtIndex(int cityIndex)
        {
            List<TravelFootprintCityDto> visibleCities = mCurrentRegion?.Cities;
            if (visibleCities == null || cityIndex < 0 || cityIndex >= visibleCities.Count)
                return;

            mCurrentCityIndex = cityIndex;
            TravelFootprintCityDto city = visibleCities[cityIndex];
            TravelFootprintRegionResponseData region = mCurrentRegion;

            mBusinessTexts.BindComputed(TmpRightCityName, t => ComposeLocation(
                t.Text(region.DisplayNameId, region.DisplayName),
                t.Text(city.CityNameId, city.CityName)));
            SetText(TmpRightCityNameSmall, ComposeLocation(
                mCurrentRegion.DisplayNameEn, city.CityNameEn));
            mBusinessTexts.BindComputed(
                TmpRightFirstDate,
                _ => FormatFirstVisitedDate(
                    city.IsVisited,
                    city.FirstVisitedDate));
            mBusinessTexts.BindComputed(TmpRightYetVisit, _ =>
                LanKit.Format("travel.visitedSpots",
                    city.VisitedSpotCount, city.TotalSpotCount));
            SetSealDate(city.SealDate);
            // The cover is cleared first and only visited cities load an image, so an unvisited
            // city never shows the previous city's cover.
            mCityCoverBinder?.Clear();
            if (city.IsVisited) mCityCoverBinder?.SetImage(city.Cover);
            RefreshCityNavigation();

            // The spot list is rebuilt with nulls dropped, and the position is reset so a new city
            // starts at the top.
            mCurrentSpots.Clear();
            if (city.Spots != null)
            {
                for (int i = 0; i < city.Spots.Count; i++)
                {
                    if (city.Spots[i] != null) mCurrentSpots.Add(city.Spots[i]);
                }
            }
            RefreshSpotList(true);
            PlayDetailMotion();
        }

        /// <summary>
        /// Idempotent; returns false while the list or template is unbound so the callers skip the
        /// refresh. OnInit calls it, and so does every RefreshRegionList.
        /// </summary>
        private bool EnsureRegionListInitialized()
        {
            if (mRegionListInitialized) return true;

            if (LeftLoopView == null || ItemLab == null)
            {
                Debug.LogWarning(
                    "[UIPanelFootprint] LeftLoopView or ItemLab is not bound.",
                    this);
                return false;
            }

            // The prefab source is removed from the final layout; only LoopListView's
            // clone pool is shown, matching the bag list-table pattern.
            mRegionItemPrefabName = ItemLab.gameObject.name;
            LeftLoopView.SupportScrollBar = true;
            EnsureItemPrefabRegistered(LeftLoopView, ItemLab.gameObject,
                padding: 6f, initialCreateCount: 6);
            // Starts with zero items; RefreshRegionList sets the real count once regions arrive.
            LeftLoopView.InitListView(0, OnGetRegionItemByIndex);
            mRegionListInitialized = true;
            return true;
        }

        private bool EnsureSpotListInitialized()
        {
            if (mSpotListInitialized) return true;

            if (RightLoopView == null || ItemSpot == null)
            {
                Debug.LogWarning(
                    "[UIPanelFootprint] RightLoopView or ItemSpot is not bound.",
                    this);
                return false;
            }

            // Keep ItemSpot as the clone source for the right-side LoopListView.
            mSpotItemPrefabName = ItemSpot.gameObject.name;
            RightLoopView.SupportScrollBar = true;
            // Deep lists can create many uniform-size cells in one rebuild. Prewarm
            // the pool, matching the bag panel, so opening a city does not jump to
            // the final destination and visibly replay every appearance motion.
            EnsureItemPrefabRegistered(RightLoopView, ItemSpot.gameObject,
                padding: 6f, initialCreateCount: 8);
            RightLoopView.InitListView(0, OnGetSpotItemByIndex);
            mSpotListInitialized = true;
            return true;
        }

        /// <summary>
        /// Finds an existing entry by template reference and adds one only when none matches. It
        /// fills in the initial create count only when the entry's count is not positive. The
        /// template gets a LoopListViewItem2 component if it lacks one and is deactivated, so only
        /// the clones are visible.
        /// </summary>
        private static void EnsureItemPrefabRegistered(LoopListView2 listView, GameObject itemPrefab,
            float padding, int initialCreateCount)
        {
            List<ItemPrefabConfData> itemPrefabDataList = listView.ItemPrefabDataList;
            ItemPrefabConfData confData = null;
            for (int i = 0; i < itemPrefabDataList.Count; i++)
            {
                ItemPrefabConfData existingData = itemPrefabDataList[i];
                if (existingData == null || existingData.mItemPrefab != itemPrefab) continue;

                confData = existingData;
                break;
            }

            if (confData == null)
            {
                confData = new ItemPrefabConfData
                {
                    mItemPrefab = itemPrefab,
                    mPadding = padding,
                    mInitCreateCount = initialCreateCount
                };
                itemPrefabDataList.Add(confData);
            }
            else if (confData.mInitCreateCount <= 0)
            {
                confData.mInitCreateCount = initialCreateCount;
            }

            if (itemPrefab.GetComponent<LoopListViewItem2>() == null)
            {
                itemPrefab.AddComponent<LoopListViewItem2>();
            }

            itemPrefab.SetActive(false);
        }

        /// <summary>
        /// Looks for the item script on the root first, then on children including inactive ones.
        /// The item is bound with its ordinal selected state and SelectRegion as the click handler.
        /// </summary>
        private LoopListViewItem2 OnGetRegionItemByIndex(LoopListView2 listView, int index)
        {
            if (index < 0 || index >= mRegions.Count) return null;

            LoopListViewItem2 listItem = listView.NewListViewItem(mRegionItemPrefabName);
            if (listItem == null) return null;

            UIPanelFootprint_ItemLab item = listItem.GetComponent<UIPanelFootprint_ItemLab>();
            if (item == null) item = listItem.GetComponentInChildren<UIPanelFootprint_ItemLab>(true);
            TravelFootprintRegionSummaryDto region = mRegions[index];
            item?.Bind(region,
                string.Equals(region.RegionId, mSelectedRegionId, StringComparison.Ordinal),
                SelectRegion);
            return listItem;
        }

        /// <summary>
        /// Same lookup as the region items; an index outside mCurrentSpots yields null.
        /// </summary>
        private LoopListViewItem2 OnGetSpotItemByIndex(LoopListView2 listView, int index)
        {
            if (index < 0 || index >= mCurrentSpots.Count) return null;

            LoopListViewItem2 listItem = listView.NewListViewItem(mSpotItemPrefabName);
            if (listItem == null) return null;

            UIPanelFootprint_ItemSpot item = listItem.GetComponent<UIPanelFootprint_ItemSpot>();
            if (item == null) item = listItem.GetComponentInChildren<UIPanelFootprint_ItemSpot>(true);
            item?.Bind(mCurrentSpots[index]);
            return listItem;
        }

        /// <summary>
        /// Sets the item count from mRegions and re-binds the visible items; skips everything when
        /// the list cannot be initialized.
        /// </summary>
        private void RefreshRegionList(bool resetPosition)
        {
            if (!EnsureRegionListInitialized()) return;

            LeftLoopView.SetListItemCount(mRegions.Count, resetPosition);
            LeftLoopView.RefreshAllShownItem();
        }

        private void RefreshSpotList(bool resetPosition)
        {
            if (!EnsureSpotListInitialized()) return;

            RightLoopView.SetListItemCount(mCurrentSpots.Count, resetPosition);
            RightLoopView.RefreshAllShownItem();
        }

        /// <summary>
        /// Only re-binds the visible items, so the count and the scroll position are kept; used to
        /// move the selection highlight.
        /// </summary>
        private void RefreshRegionShownItems()
        {
            if (mRegionListInitialized && LeftLoopView != null)
                LeftLoopView.RefreshAllShownItem();
        }

        /// <summary>
        /// Keeps the page number and both buttons in sync with CanShowPreviousCity and
        /// CanShowNextCity; call it after any change of city index or region.
        /// </summary>
        private void RefreshCityNavigation()
        {
            RefreshPageNumber();

            // The region carousel is a peer overview, not an endless loop. Button
            // state reflects whether another footprint city is available.
            if (BtnPre != null) BtnPre.interactable = CanShowPreviousCity;
            if (BtnNext != null) BtnNext.interactable = CanShowNextCity;
        }

        /// <summary>
        /// Reuses or adds a RemoteImageBinder on the found Image. If the Image is missing, the
        /// binder stays null and every cover call below is skipped through the null-conditional.
        /// </summary>
        private void InitializeCityCoverBinder()
        {
            Image targetImage = FindImage(CityCoverObjectName);
            if (targetImage == null)
            {
                Debug.LogWarning(
                    $"[UIPanelFootprint] {CityCoverObjectName} was not found under the panel.",
                    this);
                return;
            }

            mCityCoverBinder = targetImage.GetComponent<RemoteImageBinder>();
            if (mCityCoverBinder == null)
                mCityCoverBinder = targetImage.gameObject.AddComponent<RemoteImageBinder>();

            mCityCoverBinder.SetTargetImage(targetImage);
            mCityCoverBinder.SetPlaceholderSprites(null);
        }

        /// <summary>
        /// Searches all child Images including inactive ones and returns the first exact ordinal
        /// name match, or null.
        /// </summary>
        private Image FindImage(string objectName)
        {
            Image[] images = GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                if (images[i] != null && string.Equals(images[i].gameObject.name, objectName,
                        StringComparison.Ordinal))
                {
                    return images[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Blanks every detail label, hides the seal container and clears the cover.
        /// </summary>
        private void ClearCityDetail()
        {
            mBusinessTexts.Bind(TmpRightCityName, null, string.Empty);
            SetText(TmpRightCityNameSmall, string.Empty);
            mBusinessTexts.Bind(TmpRightFirstDate, null, string.Empty);
            mBusinessTexts.Bind(TmpRightYetVisit, null, string.Empty);
            SetSealDate(null);
            mCityCoverBinder?.Clear();
        }

        /// <summary>
        /// Does nothing while the motion is inactive. If the motion is mid-transition, it is not
        /// snapped hidden, and Show continues from its current state.
        /// </summary>
        private void PlayDetailMotion()
        {
            if (!mDetailMotion.isActiveAndEnabled) return;
            if (!mDetailMotion.IsTransitioning) mDetailMotion.HideImmediate();
            mDetailMotion.Show();
        }

        /// <summary>
        /// 把面板右上角三枚小组件（设置 / 通知 / 头像）绑到本面板。
        /// 互动区使用统一的大厅合图姿态，并打开与主界面相同的弹窗。
        /// </summary>
        private void BindTopRightWidget()
        {
            TopRightWidget?.Bind(this, TransPanel, UIMainNew.ResolveWindowHost(mData?.PreviousPanel));
        }

        /// <summary>
        /// The previous panel is read into a local before the exit motion, so the callback shows it
        /// regardless of later changes to mData.
        /// </summary>
        private void OnBackClicked()
        {
            UIPanel previousPanel = mData?.PreviousPanel;
            ObviTroExitMotion.Play(this, () =>
            {
                CloseSelf();
                previousPanel?.Show();
            });
        }

        /// <summary>
        /// Stale when closed or when a newer RequestRegions has incremented the counter.
        /// </summary>
        private bool IsCurrentRegionsRequest(int requestVersion) =>
            !mIsClosed && requestVersion == mRegionsRequestVersion;

        /// <summary>
        /// A region reply must match the latest version and the still-selected region id.
        /// </summary>
        private bool IsCurrentRegionRequest(int requestVersion, string regionId) =>
            !mIsClosed && requestVersion == mRegionRequestVersion
                       && string.Equals(regionId, mSelectedRegionId, StringComparison.Ordinal);

        /// <summary>
        /// A blank error becomes the localized unknown-error text. The message is logged, and if a
        /// toast system is registered it is shown for the 2f duration.
        /// </summary>
        private void ShowLoadError(string title, string error)
        {
            string message =
                string.IsNullOrWhiteSpace(error) ? LanKit.GetLan("common.unknownError") : error;
            Debug.LogWarning($"[UIPanelFootprint] {title}: {message}", this);
            this.GetSystem<HintTopToastSystem>()?.Show($"{title}：{message}", 2f);
        }

        /// <summary>
        /// Three cases: not visited gives "not visited", visited without a date gives "unknown
        /// first visit", and otherwise the date is formatted into the first-visit text.
        /// </summary>
        private static string FormatFirstVisitedDate(bool isVisited, string date)
        {
            if (!isVisited) return LanKit.GetLan("travel.notVisited");

            return string.IsNullOrWhiteSpace(date)
                ? LanKit.GetLan("travel.firstVisitUnknown")
                : LanKit.Format("travel.firstVisit", date);
        }

        /// <summary>
        /// ("A", "B") gives "A · B"; (" ", "B") gives "B"; ("A", null) gives "A"; and (null, null)
        /// gives an empty string.
        /// </summary>
        private static string ComposeLocation(string displayName, string cityName)
        {
            bool hasRegion = !string.IsNullOrWhiteSpace(displayName);
            bool hasCity = !string.IsNullOrWhiteSpace(cityName);
            if (hasRegion && hasCity) return $"{displayName} · {cityName}";
            return hasCity ? cityName : displayName ?? string.Empty;
        }

        private static void SetText(TextMeshProUGUI label, string value)
        {
            if (label != null) label.text = value ?? string.Empty;
        }

        /// <summary>
        /// Both a null and a whitespace date hide the seal container while the label gets the
        /// value.
        /// </summary>
        private void SetSealDate(string sealDate)
        {
            SetText(TmpSealDate, sealDate);
            if (mCitySealContainer != null)
                mCitySealContainer.SetActive(!string.IsNullOrWhiteSpace(sealDate));
        }

        public IArchitecture GetArchitecture()
        {
            return GameApp.Interface;
        }

        /// <summary>清空 UI 元素引用与面板数据。</summary>
        protected override void ClearUIComponents()
        {
            TransPanel = null;
            BtnBack = null;
            TopRightWidget = null;
            LeftLoopView = null;
            ItemLab = null;
            TmpRightCityName = null;
            TmpRightCityNameSmall = null;
            TmpRightFirstDate = null;
            TmpRightYetVisit = null;
            TmpSealDate = null;
            RightLoopView = null;
            ItemSpot = null;
            BtnPre = null;
            BtnNext = null;

            mData = null;
        }

        public UIPanelFootprintData Data => mData;

        // 隐藏 UIPanel.mData，面板数据保存在 mPrivateData
        private UIPanelFootprintData mData
        {
            // Lazily creates an empty data object, so reads never return null even after
            // ClearUIComponents.
            get => mPrivateData ?? (mPrivateData = new UIPanelFootprintData());
            // Writes the base mUIData too, so base UIPanel code sees the same data object.
            set
            {
                mUIData = value;
                mPrivateData = value;
            }
        }

        /// <summary>
        /// All four references are required. If any is missing, an error is logged and the hint
        /// stays uninitialized, which turns RefreshPageNumber, UpdatePagingHint and ResetPagingHint
        /// into no-ops.
        /// </summary>
        private void InitializePagingHint()
        {
            if (mPagingHoverArea == null || mPreviousPageHint == null
                                         || mNextPageHint == null || mPageNumber == null)
            {
                Debug.LogError("[UIPanelFootprint] 翻页提示的序列化引用未完整配置。", this);
                return;
            }
            mPreviousArrowRect = (RectTransform)mPreviousPageHint.transform;
            mNextArrowRect = (RectTransform)mNextPageHint.transform;
            mPreviousArrowOrigin = mPreviousArrowRect.anchoredPosition;
            mNextArrowOrigin = mNextArrowRect.anchoredPosition;
            // The root canvas decides the hit-test camera: null for screen-space overlay,
            // otherwise its world camera.
            mPagingCanvas = mPagingHoverArea.GetComponentInParent<Canvas>().rootCanvas;
            mPagingHintInitialized = true;
            // Start from a known invisible state so no editor preview remains
            // visible at runtime.
            ResetPagingHint();
        }

        /// <summary>
        /// Example: index 0 of 3 cities shows "1 / 3". With no city shown the label is hidden, and
        /// with one city or fewer the arrows are reset because paging is impossible.
        /// </summary>
        private void RefreshPageNumber()
        {
            if (!mPagingHintInitialized) return;
            bool hasFootprint = CurrentCityIndex >= 0 && CurrentCityCount > 0;
            mPageNumber.gameObject.SetActive(hasFootprint);
            mPageNumber.text = hasFootprint
                ? $"{CurrentCityIndex + 1} / {CurrentCityCount}" : string.Empty;
            if (CurrentCityCount <= 1) ResetPagingHint();
        }

        /// <summary>
        /// Hover needs an open panel, more than one city, input focus and the mouse inside the
        /// hover area. Alpha moves toward 1 or 0 by deltaTime / fade duration per frame; with 0.15
        /// s at 60 fps that is about 0.111 per frame, so about 9 frames, and a zero duration snaps
        /// in one step. Unscaled time keeps it animating when the time scale is 0.
        /// </summary>
        private void UpdatePagingHint()
        {
            if (!mPagingHintInitialized) return;
            Camera eventCamera = mPagingCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : mPagingCanvas.worldCamera;
            NativeUIInput input = NativeUIInput.For(this);
            bool hovered = !mIsClosed && CurrentCityCount > 1 && input.isFocused
                && RectTransformUtility.RectangleContainsScreenPoint(mPagingHoverArea,
                    input.mousePosition, eventCamera);
            // Entering hover restarts the float cycle so the arrows always begin from rest.
            if (hovered && !mPagingHovered) mPagingHoverTime = 0f;
            mPagingHovered = hovered;
            float deltaTime = Time.unscaledDeltaTime;
            mPagingHintAlpha = Mathf.MoveTowards(
                mPagingHintAlpha, hovered ? 1f : 0f,
                mArrowFadeDuration <= 0f ? 1f : deltaTime / mArrowFadeDuration);
            float verticalOffset = 0f;
            // Time advances only while the arrows are visible, including during the fade-out.
            if (mPagingHintAlpha > 0f)
            {
                mPagingHoverTime += deltaTime;
                float floatCycle = Mathf.Max(0.1f, mArrowFloatDuration);
                // Cycle length is float time plus rest; with 1.2 s and 3 s, the first 1.2 s of
                // each 4.2 s period moves and the remaining 3 s rests.
                float cycleTime = mPagingHoverTime
                                  % (floatCycle + Mathf.Max(0f, mArrowFloatInterval));
                if (cycleTime < floatCycle)
                {
                    float floatPhase = cycleTime / floatCycle;
                    // sin(2πp)·sin²(πp) is 0 at p = 0 and p = 1, so each float starts and ends at
                    // the origin without a jump; it is scaled by the amplitude and the current
                    // fade.
                    verticalOffset = Mathf.Sin(floatPhase * Mathf.PI * 2f)
                                     * Mathf.Pow(Mathf.Sin(floatPhase * Mathf.PI), 2f)
                                     * mArrowFloatAmplitude * mPagingHintAlpha;
                }
            }
            mPreviousArrowRect.anchoredPosition = mPreviousArrowOrigin + Vector2.up * verticalOffset;
            mNextArrowRect.anchoredPosition = mNextArrowOrigin + Vector2.up * verticalOffset;
            // A direction with no further city is dimmed by mUnavailableArrowAlpha on top of the
            // shared fade.
            mPreviousPageHint.alpha = mPagingHintAlpha
                * (CanShowPreviousCity ? 1f : mUnavailableArrowAlpha);
            mNextPageHint.alpha = mPagingHintAlpha
                * (CanShowNextCity ? 1f : mUnavailableArrowAlpha);
        }

        /// <summary>
        /// Returns both arrows to invisible at their origins and forgets the hover, so the next
        /// hover fades in from zero.
        /// </summary>
        private void ResetPagingHint()
        {
            if (!mPagingHintInitialized) return;
            mPagingHovered = false;
            mPagingHoverTime = 0f;
            mPagingHintAlpha = 0f;
            mPreviousPageHint.alpha = 0f;
            mNextPageHint.alpha = 0f;
            mPreviousArrowRect.anchoredPosition = mPreviousArrowOrigin;
            mNextArrowRect.anchoredPosition = mNextArrowOrigin;
        }
    }
}
