/*
 * Shows a list of travel letters on the left and the selected letter's detail on the right.
 * Opening the panel calls RequestLetterList, which clears the view and asks TravelLetterSystem for
 * the list; when it arrives, the letters fill the loop list view and the first one is selected,
 * which starts a detail load that ApplyDetail writes into the text fields, thumbnail and fonts.
 * Every async result carries a version number and is dropped unless it still matches the panel's
 * current list or detail version, and closing bumps both versions so late replies do nothing.
 * Read-state events update the cached summaries in place and redraw the visible items.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using QFramework;
using SuperScrollView;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TDPet;

namespace QFramework.Example
{
    public class UIPanelLetterData : UIPanelData
    {
        public UIPanel PreviousPanel;
    }
    public class UIPanelLetter : UIPanel, IController
    {
        /// <summary>
        /// Entry motion for the whole content, replayed from hidden on each show.
        /// </summary>
        [SerializeField]private ObviTroVisibilityMotion mContentMotion;
        [SerializeField]private ObviTroVisibilityMotion mDetailMotion;
        [SerializeField]private GameObject mEmptyState;
        [SerializeField]private GameObject mDetailBackground;
        /// <summary>
        /// Set once a detail has been applied for mSelectedLetterId; SelectLetter uses it to skip
        /// reloading the same letter.
        /// </summary>
        private bool mSelectedDetailLoaded;
        private readonly List<TravelLetterSummaryDto> mLetters = new List<TravelLetterSummaryDto>();
        /// <summary>
        /// Maps a letter id to the newest detail version that wants it, so repeated selections of a
        /// letter whose load is still in flight share one request.
        /// </summary>
        private readonly Dictionary<string, int> mPendingDetailRequests = new Dictionary<string, int>(StringComparer.Ordinal);
        private TravelLetterSystem mLetterSystem;
        private RemoteImageBinder mThumbnailBinder;
        private string mItemPrefabName = string.Empty;
        private string mSelectedLetterId = string.Empty;
        private bool mListInitialized;
        private bool mIsClosed;
        /// <summary>
        /// Incremented for each list request and on close; replies carrying an older number are
        /// ignored.
        /// </summary>
        private int mListRequestVersion;
        private int mDetailRequestVersion;
        private readonly UIBackNavigation mBackNavigation = new UIBackNavigation();

        public const string Name = "UIPanelLetter";

        [SerializeField] public RectTransform TransPanel;
        [SerializeField] public Button BtnBack;
        [SerializeField] public TopRightWidget TopRightWidget;
        [SerializeField] public LoopListView2 LetterLoopView;
        [SerializeField] public UIPanelLetter_ItemLetter ItemLetter;
        [SerializeField] public TextMeshProUGUI TmpCityNameEn;
        [SerializeField] public TextMeshProUGUI TmpDate;
        [SerializeField] public RectTransform TransLetterContent;
        [SerializeField] public TextMeshProUGUI TmpLetterInfo;
        [SerializeField] public TextMeshProUGUI TmpPosName;
        [SerializeField] public Image ImgIcon;
        [SerializeField] public TextMeshProUGUI TmpSealDate;

        private void Update()
        {
            mBackNavigation.Handle(this, BtnBack, true);
        }
        protected override void OnInit(IUIData uiData = null)
        {
            // Falls back to empty data so later reads of PreviousPanel see null rather than
            // failing.
            mData = uiData as UIPanelLetterData ?? new UIPanelLetterData();
            mLetterSystem = this.GetSystem<TravelLetterSystem>();
            EnsureListInitialized();
            InitializeThumbnailBinder();
            BtnBack?.onClick.AddListener(OnBackClicked);
            this.RegisterEvent<TravelLetterReadStateChangedEvent>(OnLetterReadStateChanged);
            BindTopRightWidget();
        }

        protected override void OnOpen(IUIData uiData = null)
        {
            mData = uiData as UIPanelLetterData ?? new UIPanelLetterData();
            mIsClosed = false;
            BindTopRightWidget();
            RequestLetterList();
        }
        protected override void OnShow()
        {
            // Hiding first makes the show motion start from the hidden state every time.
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

        protected override void OnClose()
        {
            UIMainNew.NotifyWindowPageClosed(this);
            mIsClosed = true;
            // Bumping both versions makes any list or detail reply that arrives after close fail
            // its currency check.
            mListRequestVersion++;
            mDetailRequestVersion++;
            mThumbnailBinder?.Clear();
        }

        protected override void OnBeforeDestroy()
        {
            BtnBack?.onClick.RemoveListener(OnBackClicked);
            this.UnRegisterEvent<TravelLetterReadStateChangedEvent>(OnLetterReadStateChanged);
            TopRightWidget?.Unbind(this);
            mThumbnailBinder?.Clear();
            base.OnBeforeDestroy();
        }

        private void RequestLetterList()
        {
            SetEmptyState(false);
            // Also bumps the detail version, so a detail reply from the previous list is ignored
            // once a new list is requested.
            int requestVersion = ++mListRequestVersion;
            mDetailRequestVersion++;
            mSelectedLetterId = string.Empty;
            mLetters.Clear();
            RefreshList(true);
            ClearDetail();

            if (mLetterSystem == null)
                mLetterSystem = this.GetSystem<TravelLetterSystem>();
            if (mLetterSystem == null)
            {
                HandleListLoadFailed(requestVersion, LanKit.GetLan("letter.unavailable"));
                return;
            }

            // Both callbacks capture requestVersion, so only the reply to the newest request is
            // applied.
            mLetterSystem.LoadList(letters => HandleListLoaded(requestVersion, letters),error => HandleListLoadFailed(requestVersion, error));
        }

        private void HandleListLoaded(int requestVersion, IReadOnlyList<TravelLetterSummaryDto> letters)
        {
            if (!IsCurrentListRequest(requestVersion)) return;

            mLetters.Clear();
            // Null entries are skipped, so every cached summary can be read without null checks
            // during binding.
            if (letters != null)
            {
                for (int index = 0; index < letters.Count; index++)
                {
                    if (letters[index] != null)
                        mLetters.Add(letters[index]);
                }
            }

            RefreshList(true);
            SetEmptyState(mLetters.Count == 0);
            // The first letter is auto-selected, which starts its detail load.
            if (mLetters.Count > 0)
                SelectLetter(mLetters[0].LetterId);
        }
        private void SetEmptyState(bool isEmpty)
        {
            // Empty hides both the detail background and the list, and shows the empty-state
            // object.
            mEmptyState.SetActive(isEmpty);
            mDetailBackground.SetActive(!isEmpty);
            LetterLoopView.gameObject.SetActive(!isEmpty);
        }
        private void HandleListLoadFailed(int requestVersion, string error)
        {
            if (!IsCurrentListRequest(requestVersion)) return;
            ShowLoadError(LanKit.GetLan("letter.listFailed"), error);
        }

        private void SelectLetter(string letterId)
        {
            if (mIsClosed || mLetterSystem == null || string.IsNullOrWhiteSpace(letterId))
                return;

            // Re-selecting the current letter does nothing once its detail is shown or already on
            // the way.
            if (string.Equals(mSelectedLetterId, letterId, StringComparison.Ordinal) &&
                (mSelectedDetailLoaded || mPendingDetailRequests.ContainsKey(letterId)))
                return;

            mSelectedLetterId = letterId;
            RefreshShownItems();
            ClearDetail();

            int requestVersion = ++mDetailRequestVersion;
            bool alreadyPending = mPendingDetailRequests.ContainsKey(letterId);
            // Example: select A (version 1, request sent), then B (version 2), then A again
            // (version 3, already pending, so no new request); A's reply reads 3 from the map,
            // which matches the current version and id, so it is applied.
            mPendingDetailRequests[letterId] = requestVersion;
            if (alreadyPending)
                return;
            mLetterSystem.LoadDetail(
                letterId,
                data =>
                {
                    // The version is read from the map at reply time rather than captured, so the
                    // newest selection of this letter decides whether the reply still counts.
                    int latestVersion = mPendingDetailRequests[letterId];
                    mPendingDetailRequests.Remove(letterId);
                    // The Unity null check stops a reply from touching a destroyed panel.
                    if (this != null)
                        HandleDetailLoaded(latestVersion, letterId, data);
                },
                error =>
                {
                    int latestVersion = mPendingDetailRequests[letterId];
                    mPendingDetailRequests.Remove(letterId);
                    if (this != null)
                        HandleDetailLoadFailed(latestVersion, letterId, error);
                });
        }

        private void HandleDetailLoaded(int requestVersion, string requestedLetterId, TravelLetterDetailResponseData data)
        {
            if (!IsCurrentDetailRequest(requestVersion, requestedLetterId)) return;
            ApplyDetail(data != null ? data.Letter : null);
            // Set only after a current reply is applied, so a stale reply never marks the
            // selection as loaded.
            mSelectedDetailLoaded = true;
        }

        private void HandleDetailLoadFailed(int requestVersion, string requestedLetterId, string error)
        {
            if (!IsCurrentDetailRequest(requestVersion, requestedLetterId)) return;
            ShowLoadError(LanKit.GetLan("letter.detailFailed"), error);
        }

        private void ApplyDetail(TravelLetterDetailDto letter)
        {
            SetText(TmpCityNameEn, letter != null ? letter.CityNameEn : null);
            SetText(TmpDate, letter != null ? letter.LetterDate : null);
            SetText(TmpLetterInfo, letter != null ? letter.Content : null);
            // The place display name is shown when present, otherwise the spot name.
            SetText(TmpPosName,
                string.IsNullOrEmpty(letter != null ? letter.PlaceDisplayName : null)
                    ? (letter != null ? letter.SpotName : null)
                    : letter.PlaceDisplayName);
            ApplyContentFont(TmpPosName, letter != null ? letter.ContentLocale : null);
            ApplyContentFont(TmpLetterInfo, letter != null ? letter.ContentLocale : null);
            SetText(TmpSealDate, letter != null ? letter.SealDate : null);
            mThumbnailBinder?.SetImage(letter != null ? letter.ThumbnailImage : null);
            PlayDetailMotion();
        }

        private void ApplyContentFont(TMP_Text target, string locale)
        {
            if (target == null) return;
            // When LanguageFontBinding handles the locale, the fallback font swap below is
            // skipped.
            if (LanguageFontBinding.ApplyContentLocale(target, locale)) return;

            // The first font seen for each text component is cached, so every later swap can go
            // back to it.
            if (!mOriginalContentFonts.TryGetValue(target, out var original))
            {
                original = target.font;
                mOriginalContentFonts.Add(target, original);
            }

            if (string.IsNullOrEmpty(locale))
            {
                target.font = original;
                return;
            }

            var systems = this.GetSystem<LanguageFontSystem>();
            // The replacement font keeps the original font's weight; a null result leaves the
            // current font in place.
            var font = systems.GetFont(LanguageCodeMapper.FromContentLocale(locale),
                LanguageFontConfig.GetWeight(original), target.font, null);
            if (font != null) target.font = font;
        }

        private void ClearDetail()
        {
            // Clearing marks the selection as not loaded, so SelectLetter will not treat the blank
            // view as done.
            mSelectedDetailLoaded = false;
            SetText(TmpCityNameEn, string.Empty);
            SetText(TmpDate, string.Empty);
            SetText(TmpLetterInfo, string.Empty);
            SetText(TmpPosName, string.Empty);
            SetText(TmpSealDate, string.Empty);
            mThumbnailBinder?.Clear();
        }

        private bool EnsureListInitialized()
        {
            if (mListInitialized)
                return true;

            // Returns false without marking itself initialized, so a later call can try again once
            // the references are bound.
            if (LetterLoopView == null || ItemLetter == null)
            {
                Debug.LogWarning("[UIPanelLetter] LetterLoopView or ItemLetter is not bound.", this);
                return false;
            }

            // Items are later created by this name in OnGetItemByIndex, so it must match the
            // registered prefab.
            mItemPrefabName = ItemLetter.gameObject.name;
            LetterLoopView.SupportScrollBar = true;
            EnsureItemPrefabRegistered();
            LetterLoopView.InitListView(0, OnGetItemByIndex);
            mListInitialized = true;
            return true;
        }

        private void EnsureItemPrefabRegistered()
        {
            var configs = LetterLoopView.ItemPrefabDataList;
            ItemPrefabConfData target = null;
            // Looks for an existing config for the same prefab object so it is not registered
            // twice.
            for (int i = 0; i < configs.Count; i++)
            {
                var config = configs[i];
                if (config != null && config.mItemPrefab == ItemLetter.gameObject)
                {
                    target = config;
                    break;
                }
            }

            if (target == null)
            {
                // A missing config is added with 6 pixels of padding and 6 pooled items created up
                // front.
                target = new ItemPrefabConfData
                {
                    mItemPrefab = ItemLetter.gameObject,
                    mPadding = 6f,
                    mInitCreateCount = 6
                };
                configs.Add(target);
            }
            else if (target.mInitCreateCount <= 0)
            {
                // An existing config with no initial pool gets the same count of 6.
                target.mInitCreateCount = 6;
            }

            if (ItemLetter.GetComponent<LoopListViewItem2>() == null)
                ItemLetter.gameObject.AddComponent<LoopListViewItem2>();

            // The template stays hidden so only pooled copies show in the list.
            ItemLetter.gameObject.SetActive(false);
        }

        private LoopListViewItem2 OnGetItemByIndex(LoopListView2 listView, int index)
        {
            // Out-of-range indices return null; the list count is kept equal to mLetters.Count by
            // RefreshList.
            if (index < 0 || index >= mLetters.Count)
                return null;

            var item = listView.NewListViewItem(mItemPrefabName);
            if (item == null)
                return null;

            var itemScript = item.GetComponent<UIPanelLetter_ItemLetter>();
            if (itemScript == null)
                itemScript = item.GetComponentInChildren<UIPanelLetter_ItemLetter>(true);

            var data = mLetters[index];
            // Each item learns whether it is the selected letter and gets SelectLetter as its
            // click callback.
            itemScript?.Bind(data, string.Equals(data.LetterId, mSelectedLetterId, StringComparison.Ordinal), SelectLetter);
            return item;
        }

        private void RefreshList(bool resetPosition)
        {
            if (!EnsureListInitialized())
                return;

            // Resizes the list to the cached letters before redrawing the visible items.
            LetterLoopView.SetListItemCount(mLetters.Count, resetPosition);
            LetterLoopView.RefreshAllShownItem();
        }

        private void RefreshShownItems()
        {
            if (mListInitialized && LetterLoopView != null)
                LetterLoopView.RefreshAllShownItem();
        }

        private void OnLetterReadStateChanged(TravelLetterReadStateChangedEvent e)
        {
            if (string.IsNullOrWhiteSpace(e.LetterId))
                return;

            for (int index = 0; index < mLetters.Count; index++)
            {
                var letter = mLetters[index];
                if (letter == null || !string.Equals(letter.LetterId, e.LetterId, StringComparison.Ordinal))
                    continue;

                // Changes the cached summary in place; only the first matching letter is updated.
                letter.IsRead = e.IsRead;
                RefreshShownItems();
                return;
            }
        }

        private void InitializeThumbnailBinder()
        {
            if (ImgIcon == null)
                return;

            // The sprite in the scene is kept as the placeholder shown while no remote image is
            // loaded.
            var placeholder = ImgIcon.sprite;
            mThumbnailBinder = ImgIcon.GetComponent<RemoteImageBinder>();
            if (mThumbnailBinder == null)
                mThumbnailBinder = ImgIcon.gameObject.AddComponent<RemoteImageBinder>();

            mThumbnailBinder.SetTargetImage(ImgIcon);
            mThumbnailBinder.SetPlaceholderSprites(placeholder);
        }

        private void PlayDetailMotion()
        {
            if (!mDetailMotion.isActiveAndEnabled)
                return;

            // The reset to hidden is skipped while a motion is still running, so a running
            // transition is not snapped back.
            if (!mDetailMotion.IsTransitioning)
                mDetailMotion.HideImmediate();
            mDetailMotion.Show();
        }

        private void BindTopRightWidget()
        {
            // The widget is bound to the host window resolved from the previous panel.
            TopRightWidget?.Bind(this, TransPanel, UIMainNew.ResolveWindowHost(mData?.PreviousPanel));
        }

        private void OnBackClicked()
        {
            // Captured up front so the exit callback does not depend on mData after CloseSelf
            // runs.
            var previousPanel = mData?.PreviousPanel;
            ObviTroExitMotion.Play(this,
                () =>
                {
                    CloseSelf();
                    previousPanel?.Show();
                });
        }

        private bool IsCurrentListRequest(int requestVersion)
        {
            // A reply counts only while the panel is open and its version is still the newest.
            return !mIsClosed && requestVersion == mListRequestVersion;
        }

        private bool IsCurrentDetailRequest(int requestVersion, string letterId)
        {
            // The letter id must also match the selection, so a reply for an older selection is
            // dropped even if the version matches.
            return !mIsClosed && requestVersion == mDetailRequestVersion &&
                   string.Equals(letterId, mSelectedLetterId, StringComparison.Ordinal);
        }

        private void ShowLoadError(string title, string error)
        {
            if (string.IsNullOrWhiteSpace(error))
                error = LanKit.GetLan("common.unknownError");

            this.GetSystem<HintTopToastSystem>()?.Show(title +LanKit.GetLan("common.retryLaterSuffix"));
        }

        private static void SetText(TMP_Text target, string value)
        {
            if (target != null)
                target.text = value ?? string.Empty;
        }

        public IArchitecture GetArchitecture()
        {
            return GameApp.Interface;
        }

        protected override void ClearUIComponents()
        {    
            TransPanel = null;
            BtnBack = null;
            TopRightWidget = null;
            LetterLoopView = null;
            ItemLetter = null;
            TmpCityNameEn = null;
            TmpDate = null;
            TransLetterContent = null;
            TmpLetterInfo = null;
            TmpPosName = null;
            ImgIcon = null;
            TmpSealDate = null;
            mData = null;
        }

        /// <summary>
        /// Keyed by text component; filled lazily by ApplyContentFont.
        /// </summary>
        private readonly Dictionary<TMP_Text, TMP_FontAsset> mOriginalContentFonts = new Dictionary<TMP_Text, TMP_FontAsset>();
        private UIPanelLetterData mPrivateData;
        private UIPanelLetterData mData
        {
            // Never returns null: the first read creates and keeps empty data.
            get { return mPrivateData ?? (mPrivateData = new UIPanelLetterData()); }
            set
            {
                // The setter also writes the base mUIData so both references stay in step.
                mUIData = value;
                mPrivateData = value;
            }
        }
        public UIPanelLetterData Data => mData;
    }
}
