/*
 * Shows a popup with the details of one wallpaper item over an owner collection page, with
 * download and set/remove actions. OnInit runs once: it wires the close buttons and subscribes to
 * download-state events and current-wallpaper changes. OnOpen then rebinds the texts, preview,
 * button states and guarded click handlers for the item being opened. While the popup is open,
 * LateUpdate keeps it aligned to the owner frame, rescales the dialog, reports the first view to
 * the owner page, and closes the popup once the owner page or frame is gone. Dismissing fades out
 * before closing; subscriptions are released in OnBeforeDestroy, and the language listener in
 * OnDisable.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace QFramework.Example
{
    /// <summary>
    /// 可复用壁纸详情区域：由预览、名称、类型、分辨率和描述组成。
    /// </summary>
    public class UIWallpaperDetail : UIPanel
    {
        public const string Name = "UIWallpaperDetail";

        [SerializeField] public RectTransform TransDialog;
        [SerializeField] public Button BtnMask;
        [SerializeField] public Button BtnClose;
        [SerializeField] public Button BtnDownload;
        [SerializeField] public Button BtnSetWallpaper;
        [SerializeField] public TextMeshProUGUI TmpName;
        [SerializeField] public TextMeshProUGUI TmpType;
        [SerializeField] public TextMeshProUGUI TmpResolution;
        [SerializeField] public TextMeshProUGUI TmpDescription;
        [SerializeField] public TextMeshProUGUI TmpObtained;
        [SerializeField] Image mPreviewImage;
        [SerializeField] Image mDownloadIcon;
        [SerializeField] Sprite mDownloadSprite;
        [SerializeField] Sprite mDownloadingSprite;
        [SerializeField] GameObject mDownloadingGlyph;
        [SerializeField] ObviTroVisibilityMotion mDialogMotion;
        [SerializeField] ButtonClickGuard mDownloadGuard;
        [SerializeField] ButtonClickGuard mApplyGuard;
        [SerializeField] TextMeshProUGUI mApplyLabel;

        UIPopupFrameFollow mFrameFollow;
        RemoteImageBinder mPreviewBinder;
        IUnRegister mCurrentWallpaperRegistration;
        IUnRegister mDownloadRegistration;
        UIWallpaperDetailData mPrivateData;
        readonly BusinessTextBindings mBusinessTexts = new BusinessTextBindings();
        bool mReportedView;
        IUnRegister mLanguageRegistration;

        public UIWallpaperDetailData Data => mData;

        /// <summary>
        /// The setter writes both the private field and the base mUIData, so assigning null here
        /// clears both.
        /// </summary>
        UIWallpaperDetailData mData
        {
            get => mPrivateData;
            set
            {
                mPrivateData = value;
                mUIData = value;
            }
        }

        protected override void ClearUIComponents()
        {
            TransDialog = null;
            BtnMask = BtnClose = BtnDownload = BtnSetWallpaper = null;
            TmpName = TmpType = TmpResolution = TmpDescription = TmpObtained = null;
            mData = null;
        }

        void OnDisable()
        {
            mBusinessTexts.Disable();
            mLanguageRegistration?.UnRegister();
            mLanguageRegistration = null;
        }

        void OnEnable()
        {
            mBusinessTexts.Enable();
            // The apply label is read directly through LanKit rather than through the text
            // bindings, so a language change must refresh it by hand.
            mLanguageRegistration = GameApp.Interface.RegisterEvent<LanguageDisplayChangedEvent>(_ => RefreshApplyState());
        }

        protected override void OnInit(IUIData uiData = null)
        {
            mFrameFollow = new UIPopupFrameFollow(transform as RectTransform, null);
            BtnMask.onClick.AddListener(Dismiss);
            BtnClose.onClick.AddListener(Dismiss);
            // Registered once for the panel's lifetime and reused across openings; the handlers
            // read whatever mData is current.
            mDownloadRegistration = GameApp.Interface.RegisterEvent<WallpaperDownloadStateChangedEvent>(_ => RefreshDownloadState());
            mCurrentWallpaperRegistration = GameApp.Interface.GetModel<WallpaperLibraryModel>().CurrentWallpaperId
                .Register(_ => RefreshApplyState());
        }

        protected override void OnOpen(IUIData uiData = null)
        {
            // Falls back to empty data, so item may be null below and every use is null-guarded.
            mData = uiData as UIWallpaperDetailData ?? new UIWallpaperDetailData();
            // Reset on each opening, so each opening reports its view at most once.
            mReportedView = false;
            mDownloadGuard.Release();
            mApplyGuard.Release();
            mFrameFollow.Bind(mData.OwnerPanel, (mData.OwnerPanel as UIMainNew)?.TransPanel);
            CollectionPreviewItem item = mData.Item;
            mBusinessTexts.Bind(TmpName, item?.NameId, item?.Name);
            mBusinessTexts.BindComputed(TmpType, _ => LanKit.GetLan("nav.wallpaper"), false);
            // The resolution is shown only when both sides are positive, e.g. "1920 × 1080";
            // otherwise the text is empty.
            TmpResolution.text = item != null && item.Width > 0 && item.Height > 0
                ? $"{item.Width} × {item.Height}"
                : string.Empty;
            mBusinessTexts.Bind(TmpDescription, item?.DescriptionId, item?.Description);
            // The text is the date, or an unknown-date placeholder, then two spaces, then the
            // location. The unknown-location text is used only when both the location id and the
            // location text are empty.
            mBusinessTexts.BindComputed(TmpObtained, t => item == null ? string.Empty :
                $"{item.ObtainedDate ?? t.Local("common.unknownDate")}  " +
                (string.IsNullOrEmpty(item.ObtainedLocationId) && string.IsNullOrWhiteSpace(item.ObtainedLocation)
                    ? t.Local("common.unknownLocation")
                    : t.Text(item.ObtainedLocationId, item.ObtainedLocation)), false);
            // The binder is created once; the sprite set in the scene is captured first as the
            // placeholder shown before the remote image loads.
            if (mPreviewBinder == null)
            {
                Sprite placeholder = mPreviewImage.sprite;
                mPreviewBinder = mPreviewImage.GetComponent<RemoteImageBinder>()
                    ?? mPreviewImage.gameObject.AddComponent<RemoteImageBinder>();
                mPreviewBinder.SetPlaceholderSprites(placeholder);
                mPreviewBinder.SetTargetImage(mPreviewImage);
            }
            mPreviewBinder?.SetImage(item?.Preview);
            // This is only the initial state; RefreshDownloadState below overrides it when the
            // item has a wallpaper.
            BtnDownload.interactable = item?.Wallpaper != null;
            RefreshApplyState();
            // Removing before adding keeps reopenings from stacking duplicate handlers on the
            // guards.
            mDownloadGuard.OnGuardedClick.RemoveListener(Download);
            mApplyGuard.OnGuardedClick.RemoveListener(Apply);
            mDownloadGuard.OnGuardedClick.AddListener(Download);
            mApplyGuard.OnGuardedClick.AddListener(Apply);
            // Moving to last sibling draws the popup above its siblings, and Update's Escape check
            // relies on that order.
            transform.SetAsLastSibling();
            FitDialog();
            RefreshDownloadState();
        }

        protected override void OnShow()
        {
            mFrameFollow?.Sync();
            transform.SetAsLastSibling();
            ReportViewedIfVisible();
            mDialogMotion.HideImmediate();
            mDialogMotion.ShowWhenReady();
        }

        void ReportViewedIfVisible()
        {
            // The view is reported only once, and only while the frame is valid and the owner page
            // is active in the hierarchy.
            if (mReportedView || mFrameFollow == null || !mFrameFollow.IsValid
                || mData?.OwnerPage == null || !mData.OwnerPage.gameObject.activeInHierarchy)
            {
                return;
            }
            mReportedView = true;
            mData.OwnerPage.OnWallpaperDetailShown(mData.Item);
        }

        void RefreshDownloadState()
        {
            // Without a wallpaper, the button keeps the non-interactable state set in OnOpen.
            if (mData?.Item?.Wallpaper == null) return;
            WallpaperDownloadStatus status = GameApp.Interface.GetSystem<WallpaperDownloadSystem>()
                .GetDownloadStatus(mData.Item.Wallpaper);
            // Queued or Downloading shows the busy sprite and glyph and disables the button;
            // Downloaded hides the button entirely.
            bool active = status == WallpaperDownloadStatus.Queued || status == WallpaperDownloadStatus.Downloading;
            mDownloadIcon.sprite = active ? mDownloadingSprite : mDownloadSprite;
            mDownloadingGlyph.SetActive(active);
            BtnDownload.gameObject.SetActive(status != WallpaperDownloadStatus.Downloaded);
            BtnDownload.interactable = !active;
        }

        void Download()
        {
            if (mData?.Item?.Wallpaper == null) return;
            // The success and failure toasts each last 2 seconds; a failure appends the error to a
            // localised prefix.
            GameApp.Interface.GetSystem<WallpaperDownloadSystem>().EnqueueDownload(mData.Item.Wallpaper,
                _ => GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("wallpaper.downloaded"), 2f),
                error => GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("wallpaper.downloadFailedPrefix") + error, 2f));
        }

        bool IsCurrentWallpaper()
        {
            WallpaperLibraryItem wallpaper = mData?.Item?.Wallpaper;
            // An empty id never counts as current, and the comparison is ordinal, so case matters.
            return wallpaper != null && !string.IsNullOrEmpty(wallpaper.WallpaperId)
                && string.Equals(wallpaper.WallpaperId, GameApp.Interface.GetModel<WallpaperLibraryModel>().CurrentWallpaperId.Value,
                    System.StringComparison.Ordinal);
        }

        void RefreshApplyState()
        {
            bool active = IsCurrentWallpaper();
            // The button acts as a toggle: its label becomes the remove action when this wallpaper
            // is already the current one.
            mApplyLabel.text = active ? LanKit.GetLan("wallpaper.remove") : LanKit.GetLan("wallpaper.set");
            BtnSetWallpaper.interactable = mData?.Item?.Wallpaper != null;
        }

        void Apply()
        {
            if (mData?.Item?.Wallpaper == null) return;
            // If this wallpaper is already applied, the click sends a close command instead of
            // applying it again.
            if (IsCurrentWallpaper())
            {
                GameApp.Interface.SendCommand(new CloseCurrentWallpaperCommand
                {
                    OnSuccess = () => GameApp.Interface.GetSystem<HintTopToastSystem>()
                        ?.Show(LanKit.GetLan("wallpaper.cancelledAlternate"), 2f),
                    OnError = error => GameApp.Interface.GetSystem<HintTopToastSystem>()
                        ?.Show(LanKit.GetLan("wallpaper.cancelFailedAlternate") + error, 2f)
                });
                return;
            }
            GameApp.Interface.GetSystem<WallpaperApplySystem>().ApplyWallpaperById(mData.Item.Id,
                () => GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("wallpaper.appliedAlternate"), 2f),
                error => GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("wallpaper.applyFailedPrefix") + error, 2f));
        }

        void LateUpdate()
        {
            if (mFrameFollow == null) return;
            // The popup closes itself without the fade once the owner frame is invalid or the
            // owner page is missing or inactive.
            if (!mFrameFollow.IsValid || mData?.OwnerPage == null || !mData.OwnerPage.gameObject.activeInHierarchy)
            {
                CloseSelf();
                return;
            }
            mFrameFollow.Sync();
            FitDialog();
            ReportViewedIfVisible();
        }

        void FitDialog()
        {
            RectTransform self = transform as RectTransform;
            // The dialog scales down to fit the panel, less 48 units and twice the dialog's offset
            // on each axis, and never scales above 1. Example: a panel 800 wide with offset x = 20
            // leaves 800 - 48 - 40 = 712, so a dialog 1000 wide gets scale 0.712. Mathf.Max keeps
            // the available size at least 1.
            float availableWidth = Mathf.Max(1f, self.rect.width - 48f - 2f * Mathf.Abs(TransDialog.anchoredPosition.x));
            float availableHeight = Mathf.Max(1f, self.rect.height - 48f - 2f * Mathf.Abs(TransDialog.anchoredPosition.y));
            float scale = Mathf.Min(1f, availableWidth / TransDialog.rect.width, availableHeight / TransDialog.rect.height);
            TransDialog.localScale = Vector3.one * scale;
        }

        void Update()
        {
            // Escape dismisses the popup only when no later sibling is active, that is, when this
            // panel is the topmost of its siblings.
            if (!NativeUIInput.For(this).GetKeyDown(KeyCode.Escape)) return;

            Transform parent = transform.parent;
            for (int i = transform.GetSiblingIndex() + 1; parent != null && i < parent.childCount; i++)
            {
                if (parent.GetChild(i).gameObject.activeInHierarchy) return;
            }
            Dismiss();
        }

        void Dismiss()
        {
            // The panel closes only after the fade-out finishes.
            mDialogMotion.FadeOut(CloseSelf);
        }

        public void CloseForOwner(UIMainNew_CollectionPanel owner)
        {
            // Only closes when the given page is the one that opened this popup.
            if (mData?.OwnerPage == owner) CloseSelf();
        }

        protected override void OnClose() => mData = null;

        protected override void OnBeforeDestroy()
        {
            // These undo the subscriptions and listeners added in OnInit; base.OnBeforeDestroy
            // runs last.
            mDownloadRegistration?.UnRegister();
            mCurrentWallpaperRegistration?.UnRegister();
            mDownloadGuard.OnGuardedClick.RemoveListener(Download);
            mApplyGuard.OnGuardedClick.RemoveListener(Apply);
            BtnMask.onClick.RemoveListener(Dismiss);
            BtnClose.onClick.RemoveListener(Dismiss);
            base.OnBeforeDestroy();
        }
    }
}
