/*
 * A Unity panel that shows the wallpaper library in a recycling grid and lets the user select,
 * download, apply or cancel a desktop wallpaper through one action button. OnInit gets its systems
 * and models from the architecture that GetArchitecture returns. It sets up the grid with zero
 * items and subscribes to events and bindable values, and each of these leads to RefreshView,
 * RefreshShownItems or OnWallpaperDataChanged. OnOpen and OnShow rebind the window frame, choose a
 * default selection and request the overview, forcing a reload on each show. Busy state combines
 * the local mIsApplyingRequest flag with the runtime model's IsApplying.
 */
using QFramework;
using SuperScrollView;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TDPet;

namespace QFramework.Example
{
    public class UIPanelWallpaper : UIPanel, IController
    {
        /// <summary>
        /// Exists only between OnEnable and OnDisable, so language changes refresh the panel while
        /// it is enabled and the subscription is made again on each enable.
        /// </summary>
        private IUnRegister mLanguageRegistration;

        [SerializeField] private ObviTroVisibilityMotion mContentMotion;
        [SerializeField] private ButtonClickGuard mApplyGuard;
        private readonly UIBackNavigation mBackNavigation = new UIBackNavigation();

        private WallpaperApplySystem mApplySystem;
        private WallpaperDownloadSystem mDownloadSystem;
        private WallpaperLibraryModel mLibraryModel;
        private WallpaperLibrarySystem mLibrarySystem;
        private WallpaperRuntimeModel mRuntimeModel;
        private MainPanelWindowFrameModel mWindowFrameModel;
        private LoopGridView mGridView;
        /// <summary>
        /// Becomes true only after InitGridView runs on a found LoopGridView; RefreshGrid and
        /// RefreshShownItems skip every grid call until then.
        /// </summary>
        private bool mGridViewInitialized;
        /// <summary>
        /// True while this panel's own LoadOverview request is outstanding; it blocks duplicate
        /// requests and disables the set button.
        /// </summary>
        private bool mIsLoadingOverview;
        /// <summary>
        /// Local busy flag. Apply and cancel set it before calling the apply system, and their
        /// callbacks or the apply events registered in OnInit clear it. It is always read together
        /// with the runtime model's IsApplying.
        /// </summary>
        private bool mIsApplyingRequest;

        public const string Name = "UIPanelWallpaper";

        [SerializeField] public Image TransPanel;
        [SerializeField] public Button BtnBack;
        [SerializeField] public TopRightWidget TopRightWidget;
        [SerializeField] public Button BtnSetWallpaper;
        [SerializeField] public TextMeshProUGUI TmpSetWallpaper;
        [SerializeField] public ScrollRect WallpaperLoopView;
        [SerializeField] public UIPanelWallpaper_ItemWallpaper ItemWallpaper;

        /// <summary>
        /// Backing store for the mData property, whose getter creates an empty data object when
        /// this is null.
        /// </summary>
        private UIPanelWallpaperData mPrivateData = null;

        private void OnEnable()
        {
            mLanguageRegistration = this.RegisterEvent<LanguageDisplayChangedEvent>(_ => RefreshView());
        }

        private void OnDisable()
        {
            mLanguageRegistration?.UnRegister();
            mLanguageRegistration = null;
        }

        /// <summary>
        /// Each message property calls LanKit.GetLan on every read, so the text follows the
        /// language active at the time of use.
        /// </summary>
        private static string LockedWallpaperMessage => LanKit.GetLan("wallpaper.locked");

        private static string WallpaperNotDownloadedMessage => LanKit.GetLan("wallpaper.notDownloaded");
        private static string WallpaperDownloadingMessage => LanKit.GetLan("wallpaper.downloading");

        private static string NoWallpaperSelectedMessage => LanKit.GetLan("wallpaper.selectFirst");

        private static string DownloadSucceededMessage => LanKit.GetLan("wallpaper.downloaded");

        private static string ApplySucceededMessage => LanKit.GetLan("wallpaper.applied");

        private static string CancelSucceededMessage => LanKit.GetLan("wallpaper.cancelled");

        private static string SetWallpaperButtonText => LanKit.GetLan("wallpaper.apply");

        private static string CancelWallpaperButtonText => LanKit.GetLan("wallpaper.cancelDesktop");

        private void Update()
        {
            // Called every frame, so back input is handled whenever this component is enabled.
            mBackNavigation.Handle(this, BtnBack, true);
        }

        protected override void OnInit(IUIData uiData = null)
        {
            // Any uiData that is not a UIPanelWallpaperData, including null, is replaced with a
            // default instance; the mData setter also copies it into mUIData.
            mData = uiData as UIPanelWallpaperData ?? new UIPanelWallpaperData();
            mApplySystem = this.GetSystem<WallpaperApplySystem>();
            mDownloadSystem = this.GetSystem<WallpaperDownloadSystem>();
            mLibraryModel = this.GetModel<WallpaperLibraryModel>();
            mLibrarySystem = this.GetSystem<WallpaperLibrarySystem>();
            mRuntimeModel = this.GetModel<WallpaperRuntimeModel>();
            mWindowFrameModel = this.GetModel<MainPanelWindowFrameModel>();
            // The LoopGridView must sit on the same GameObject as the ScrollRect; if either is
            // missing, mGridView stays null and only the button is refreshed later.
            mGridView = WallpaperLoopView != null ? WallpaperLoopView.GetComponent<LoopGridView>() : null;

            if (mGridView != null)
            {
                // Starts with zero items; RefreshGrid sets the real count once library data is
                // available, and the callback builds each visible cell.
                mGridView.InitGridView(0, OnGetWallpaperItemByRowColumn);
                mGridViewInitialized = true;
            }
            else
            {
                Debug.LogError("[UIPanelWallpaper] WallpaperLoopView 上未找到 LoopGridView 组件。", this);
            }

            BtnBack?.onClick.AddListener(OnBackClicked);
            // Apply clicks arrive through the guard's event rather than BtnSetWallpaper.onClick;
            // OnShow and OnHide release the guard.
            mApplyGuard.OnGuardedClick.AddListener(OnSetWallpaperClicked);
            BindTopRightWidget();

            // These registrations last for the GameObject's lifetime. Handlers that go through
            // RefreshView or OnWallpaperDataChanged do nothing while the panel is inactive. The
            // download-state handler calls RefreshShownItems, which has no such check.
            this.RegisterEvent<WallpaperOverviewUpdatedEvent>(_ => OnWallpaperDataChanged())
                .UnRegisterWhenGameObjectDestroyed(gameObject);
            this.RegisterEvent<WallpaperDownloadStateChangedEvent>(_ => RefreshShownItems())
                .UnRegisterWhenGameObjectDestroyed(gameObject);
            // Keeps the local busy flag in step with apply operations reported by the apply
            // system, including ones this panel did not start.
            this.RegisterEvent<WallpaperApplyStartedEvent>(_ =>
            {
                mIsApplyingRequest = true;
                RefreshView();
            }).UnRegisterWhenGameObjectDestroyed(gameObject);
            this.RegisterEvent<WallpaperAppliedEvent>(_ =>
            {
                mIsApplyingRequest = false;
                RefreshView();
            }).UnRegisterWhenGameObjectDestroyed(gameObject);
            this.RegisterEvent<WallpaperApplyFailedEvent>(_ =>
            {
                mIsApplyingRequest = false;
                RefreshView();
            }).UnRegisterWhenGameObjectDestroyed(gameObject);

            // RegisterWithInitValue calls the handler at once with the current value, so each of
            // these three bindings also refreshes the view during init.
            mLibraryModel?.SelectedWallpaperId
                .RegisterWithInitValue(_ => RefreshView())
                .UnRegisterWhenGameObjectDestroyed(this);
            mLibraryModel?.CurrentWallpaperId
                .RegisterWithInitValue(_ => RefreshView())
                .UnRegisterWhenGameObjectDestroyed(this);
            mRuntimeModel?.IsApplying
                .RegisterWithInitValue(_ => RefreshView())
                .UnRegisterWhenGameObjectDestroyed(this);
        }

        protected override void OnOpen(IUIData uiData = null)
        {
            mData = uiData as UIPanelWallpaperData ?? new UIPanelWallpaperData();
            BindTopRightWidget();
            // The selection is settled before the grid count is set, so the first bind of each
            // cell already sees it. RefreshGrid(true) also scrolls back to the first item.
            SelectInitialWallpaper();
            RefreshGrid(true);
            // Without force, overview data that is already loaded is reused through
            // OnWallpaperDataChanged instead of being fetched again.
            RequestWallpaperOverviewIfNeeded();
        }

        protected override void OnShow()
        {
            mApplyGuard.Release();
            // Hiding immediately and then showing restarts the content animation from its hidden
            // state on every show.
            mContentMotion.HideImmediate();
            mContentMotion.Show();
            UIMainNew.NotifyWindowPageShown(this, mData?.PreviousPanel);
            ApplySharedWindowFrame();
            RefreshView();
            // Forces a reload each time the panel is shown, unless a load is already running.
            RequestWallpaperOverviewIfNeeded(true);
        }

        private void LateUpdate()
        {
            // Reapplies the shared frame only when the panel's scale differs from the shared
            // model's scale, so frame changes made elsewhere reach this panel without redoing the
            // layout every frame.
            if (TransPanel != null
                && mWindowFrameModel != null
                && mWindowFrameModel.HasState
                && TransPanel.rectTransform.localScale != mWindowFrameModel.CurrentScale)
            {
                ApplySharedWindowFrame();
            }
        }

        private void ApplySharedWindowFrame()
        {
            // When TopRightWidget exists it applies the window state itself, and the direct
            // ApplySharedFrame path is skipped.
            if (TopRightWidget != null)
            {
                TopRightWidget.ApplyWindowState();
                return;
            }

            if (TransPanel != null)
            {
                WindowFrameLayoutUtility.ApplySharedFrame(mWindowFrameModel, TransPanel.rectTransform);
            }
        }

        protected override void OnHide()
        {
            // Cancelling the motion and releasing the guard here lets the next OnShow start from a
            // clean state.
            mContentMotion.CancelAndRestore();
            mApplyGuard.Release();
        }

        protected override void OnClose()
        {
            UIMainNew.NotifyWindowPageClosed(this);
        }

        protected override void OnBeforeDestroy()
        {
            // Removes only the listeners added directly in OnInit; event and bindable
            // registrations end through UnRegisterWhenGameObjectDestroyed.
            BtnBack?.onClick.RemoveListener(OnBackClicked);
            mApplyGuard.OnGuardedClick.RemoveListener(OnSetWallpaperClicked);
            TopRightWidget?.Unbind(this);
            base.OnBeforeDestroy();
        }

        private void BindTopRightWidget()
        {
            // Runs on init and again on every open, because the window host comes from
            // PreviousPanel, which each open can change.
            TopRightWidget?.Bind(this, TransPanel != null ? TransPanel.rectTransform : null,
                UIMainNew.ResolveWindowHost(mData?.PreviousPanel));
            ApplySharedWindowFrame();
        }

        private void RequestWallpaperOverviewIfNeeded(bool force = false)
        {
            if (mLibraryModel == null || mLibrarySystem == null)
            {
                Debug.LogWarning("[UIPanelWallpaper] 壁纸库模型或系统未初始化。", this);
                return;
            }

            if (!force && mLibraryModel.HasOverviewData)
            {
                OnWallpaperDataChanged();
                return;
            }

            // The model's IsLoading covers loads started anywhere, while mIsLoadingOverview covers
            // this panel's request; either one skips a new request.
            if (mLibraryModel.IsLoading.Value || mIsLoadingOverview)
            {
                return;
            }

            mIsLoadingOverview = true;
            // Refreshing now disables the set button while the load is in flight.
            RefreshSetWallpaperButton();
            mLibrarySystem.LoadOverview(_ =>
            {
                // Unity's overloaded equality makes this true once the component is destroyed, so
                // a late callback does not touch a destroyed panel.
                if (this == null)
                {
                    return;
                }

                mIsLoadingOverview = false;
                OnWallpaperDataChanged();
            }, error =>
            {
                if (this == null)
                {
                    return;
                }

                mIsLoadingOverview = false;
                RefreshView();
                // The failure toast joins a localized prefix with the error text, or with a
                // generic message when the error is blank.
                ShowMessage(LanKit.GetLan("wallpaper.listFailedPrefix") + FormatError(error));
            });
        }

        private void OnWallpaperDataChanged()
        {
            // An inactive panel ignores data changes; OnShow requests the overview again, so the
            // data is picked up when the panel reappears.
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            SelectInitialWallpaper();
            RefreshGrid(false);
        }

        /// <summary>
        /// Keeps a selection that is unlocked and downloaded. Otherwise it falls back to the
        /// current wallpaper, then to the first unlocked downloaded entry in list order, and
        /// finally clears the selection with an empty id. For example, if the selection is locked
        /// and the current wallpaper is unlocked and downloaded, the current one is selected.
        /// </summary>
        private void SelectInitialWallpaper()
        {
            if (mLibraryModel == null || mLibrarySystem == null || mLibraryModel.Wallpapers == null)
            {
                return;
            }

            string selectedId = mLibraryModel.SelectedWallpaperId.Value;
            if (TryGetUnlockedWallpaper(selectedId, out WallpaperLibraryItem selectedWallpaper)
                && IsWallpaperDownloaded(selectedWallpaper))
            {
                return;
            }

            string currentId = mLibraryModel.CurrentWallpaperId.Value;
            if (TryGetUnlockedWallpaper(currentId, out WallpaperLibraryItem currentWallpaper)
                && IsWallpaperDownloaded(currentWallpaper))
            {
                mLibrarySystem.SelectWallpaper(currentId);
                return;
            }

            for (int i = 0; i < mLibraryModel.Wallpapers.Count; i++)
            {
                WallpaperLibraryItem wallpaper = mLibraryModel.Wallpapers[i];
                if (wallpaper != null && wallpaper.IsUnlocked && IsWallpaperDownloaded(wallpaper))
                {
                    mLibrarySystem.SelectWallpaper(wallpaper.WallpaperId);
                    return;
                }
            }

            mLibrarySystem.SelectWallpaper(string.Empty);
        }

        /// <summary>
        /// The grid calls this for each visible cell. It returns null for an index out of range or
        /// a missing prefab name. Cell objects are recycled, so Initialize runs once per instance,
        /// guarded by IsInitHandlerCalled, while Bind runs on every call.
        /// </summary>
        private LoopGridViewItem OnGetWallpaperItemByRowColumn(LoopGridView gridView, int index, int row, int column)
        {
            if (mLibraryModel?.Wallpapers == null || index < 0 || index >= mLibraryModel.Wallpapers.Count)
            {
                return null;
            }

            string prefabName = InventoryPageUtility.GetGridItemPrefabName(gridView);
            if (string.IsNullOrWhiteSpace(prefabName))
            {
                Debug.LogWarning("[UIPanelWallpaper] LoopGridView 未配置壁纸列表项预制体。", this);
                return null;
            }

            LoopGridViewItem item = gridView.NewListViewItem(prefabName);
            if (item == null)
            {
                return null;
            }

            UIPanelWallpaper_ItemWallpaper itemView = item.GetComponent<UIPanelWallpaper_ItemWallpaper>();
            if (itemView == null)
            {
                itemView = item.GetComponentInChildren<UIPanelWallpaper_ItemWallpaper>(true);
            }

            // An item without the wallpaper view component is returned unbound.
            if (itemView == null)
            {
                return item;
            }

            if (!item.IsInitHandlerCalled)
            {
                item.IsInitHandlerCalled = true;
                itemView.Initialize(OnWallpaperSelected, OnWallpaperDownloadClicked);
            }

            WallpaperLibraryItem wallpaper = mLibraryModel.Wallpapers[index];
            WallpaperDownloadStatus status = mDownloadSystem != null
                ? mDownloadSystem.GetDownloadStatus(wallpaper)
                : WallpaperDownloadStatus.None;
            // Queued and Downloading are both shown to the user as downloading.
            bool isDownloading = status == WallpaperDownloadStatus.Queued
                                 || status == WallpaperDownloadStatus.Downloading;
            bool isBusy = mIsApplyingRequest || (mRuntimeModel != null && mRuntimeModel.IsApplying.Value);

            // IsSelected needs Downloaded status as well as a matching id, so a selected wallpaper
            // that is not downloaded appears unselected. The thumbnail falls back to the media
            // asset when no thumbnail asset exists.
            itemView.Bind(index, wallpaper, ResolveThumbnail(wallpaper), new UIPanelWallpaper_ItemWallpaper.ViewState
            {
                IsUnlocked = wallpaper != null && wallpaper.IsUnlocked,
                IsSelected = status == WallpaperDownloadStatus.Downloaded
                             && wallpaper != null
                             && string.Equals(mLibraryModel.SelectedWallpaperId.Value, wallpaper.WallpaperId,
                                 System.StringComparison.Ordinal),
                IsCurrent = wallpaper != null && IsCurrentWallpaper(wallpaper.WallpaperId),
                IsDownloaded = status == WallpaperDownloadStatus.Downloaded,
                IsDownloading = isDownloading,
                DownloadHandle = mDownloadSystem?.GetDownloadHandle(wallpaper),
                IsBusy = isBusy
            });

            return item;
        }

        private void OnWallpaperSelected(int index)
        {
            if (!TryGetWallpaperAt(index, out WallpaperLibraryItem wallpaper))
            {
                return;
            }

            // A locked wallpaper gets a message even while an apply is busy; a busy state returns
            // without any message.
            if (!wallpaper.IsUnlocked)
            {
                ShowMessage(LockedWallpaperMessage);
                return;
            }
            if (mIsApplyingRequest || (mRuntimeModel != null && mRuntimeModel.IsApplying.Value))
            {
                return;
            }

            WallpaperDownloadStatus status = mDownloadSystem != null
                ? mDownloadSystem.GetDownloadStatus(wallpaper)
                : WallpaperDownloadStatus.None;
            if (status == WallpaperDownloadStatus.Queued || status == WallpaperDownloadStatus.Downloading)
            {
                ShowMessage(WallpaperDownloadingMessage);
                return;
            }
            // Only a downloaded wallpaper can become the selection; any other status, including
            // None when there is no download system, shows the not-downloaded message.
            if (status != WallpaperDownloadStatus.Downloaded)
            {
                ShowMessage(WallpaperNotDownloadedMessage);
                return;
            }

            mLibrarySystem?.SelectWallpaper(wallpaper.WallpaperId);
        }

        /// <summary>
        /// Downloads have no busy check, so one can be queued while an apply is running. Both
        /// callbacks skip the refresh and toast if the panel has been destroyed or hidden.
        /// </summary>
        private void OnWallpaperDownloadClicked(int index)
        {
            if (!TryGetWallpaperAt(index, out WallpaperLibraryItem wallpaper)
                || mDownloadSystem == null)
            {
                return;
            }

            if (!wallpaper.IsUnlocked)
            {
                ShowMessage(LockedWallpaperMessage);
                return;
            }

            mDownloadSystem.EnqueueDownload(wallpaper, _ =>
            {
                if (this == null || !gameObject.activeInHierarchy)
                {
                    return;
                }

                RefreshView();
                ShowMessage(DownloadSucceededMessage);
            }, error =>
            {
                if (this == null || !gameObject.activeInHierarchy)
                {
                    return;
                }

                RefreshView();
                ShowMessage(LanKit.GetLan("wallpaper.downloadFailedPrefix") + FormatError(error));
            });
        }

        private void OnSetWallpaperClicked()
        {
            if (mApplySystem == null || mLibraryModel == null)
            {
                return;
            }

            if (mIsApplyingRequest || (mRuntimeModel != null && mRuntimeModel.IsApplying.Value))
            {
                return;
            }

            // The same button works as cancel: when ShouldCancelCurrentWallpaper is true, the
            // current wallpaper is closed instead of the selection being applied.
            if (ShouldCancelCurrentWallpaper())
            {
                CancelCurrentWallpaper();
                return;
            }

            string wallpaperId = mLibraryModel.SelectedWallpaperId.Value;
            if (!TryGetUnlockedWallpaper(wallpaperId, out WallpaperLibraryItem selectedWallpaper))
            {
                ShowMessage(NoWallpaperSelectedMessage);
                return;
            }
            if (!IsWallpaperDownloaded(selectedWallpaper))
            {
                ShowMessage(WallpaperNotDownloadedMessage);
                return;
            }

            // The flag is set and the view refreshed before the call so that the button is
            // disabled at once. Both callbacks clear it when the panel is still active.
            mIsApplyingRequest = true;
            RefreshView();
            mApplySystem.ApplyWallpaperById(wallpaperId, () =>
            {
                if (this == null || !gameObject.activeInHierarchy)
                {
                    return;
                }
                mIsApplyingRequest = false;
                RefreshView();
                ShowMessage(ApplySucceededMessage);
            }, error =>
            {
                if (this == null || !gameObject.activeInHierarchy)
                {
                    return;
                }
                mIsApplyingRequest = false;
                RefreshView();
                ShowMessage(LanKit.GetLan("wallpaper.applyFailedPrefix") + FormatError(error));
            });
        }

        private void CancelCurrentWallpaper()
        {
            // Uses the same busy pattern as apply, with cancel-specific toasts.
            mIsApplyingRequest = true;
            RefreshView();
            mApplySystem.CloseCurrentWallpaper(() =>
            {
                if (this == null || !gameObject.activeInHierarchy)
                {
                    return;
                }
                mIsApplyingRequest = false;
                RefreshView();
                ShowMessage(CancelSucceededMessage);
            }, error =>
            {
                if (this == null || !gameObject.activeInHierarchy)
                {
                    return;
                }
                mIsApplyingRequest = false;
                RefreshView();
                ShowMessage(LanKit.GetLan("wallpaper.cancelFailedPrefix") + FormatError(error));
            });
        }

        private void OnBackClicked()
        {
            // PreviousPanel is read before the exit motion starts. The panel is closed inside the
            // motion callback, and only then is the previous panel shown.
            var previousPanel = mData?.PreviousPanel;
            ObviTroExitMotion.Play(this, () =>
            {
                CloseSelf();
                previousPanel?.Show();
            });
        }

        private void RefreshView()
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            RefreshShownItems();
            RefreshSetWallpaperButton();
        }

        /// <summary>
        /// SetListItemCount uses resetPosition to reset the scroll position.
        /// MovePanelToItemByIndex(0) runs only when resetting a non-empty list. RefreshAllShownItem
        /// then rebinds the cells that are already visible.
        /// </summary>
        private void RefreshGrid(bool resetPosition)
        {
            if (!mGridViewInitialized || mGridView == null)
            {
                RefreshSetWallpaperButton();
                return;
            }

            int count = mLibraryModel?.Wallpapers?.Count ?? 0;
            mGridView.SetListItemCount(count, resetPosition);
            if (resetPosition && count > 0)
            {
                mGridView.MovePanelToItemByIndex(0);
            }
            mGridView.RefreshAllShownItem();
            RefreshSetWallpaperButton();
        }

        private void RefreshShownItems()
        {
            if (mGridViewInitialized && mGridView != null)
            {
                mGridView.RefreshAllShownItem();
            }

            RefreshSetWallpaperButton();
        }

        private void RefreshSetWallpaperButton()
        {
            // The button shows cancel text when ShouldCancelCurrentWallpaper is true. It is
            // interactable when a current wallpaper exists or the selection is unlocked, and
            // nothing is busy or loading. For example, a current wallpaper with no selection shows
            // cancel and is enabled when idle.
            bool canCancelCurrent = HasCurrentWallpaper();

            if (TmpSetWallpaper != null)
            {
                TmpSetWallpaper.text = ShouldCancelCurrentWallpaper() ? CancelWallpaperButtonText : SetWallpaperButtonText;
            }

            if (BtnSetWallpaper == null)
            {
                return;
            }

            bool isBusy = mIsApplyingRequest || (mRuntimeModel != null && mRuntimeModel.IsApplying.Value);
            bool hasSelectedUnlocked = mLibraryModel != null
                                       && TryGetUnlockedWallpaper(mLibraryModel.SelectedWallpaperId.Value, out _);
            BtnSetWallpaper.interactable = (canCancelCurrent || hasSelectedUnlocked)
                                           && !isBusy
                                           && !mIsLoadingOverview;
        }

        /// <summary>
        /// The library model's current id takes priority, and the runtime model's id is used when
        /// it is blank. A blank wallpaperId never counts as current.
        /// </summary>
        private bool IsCurrentWallpaper(string wallpaperId)
        {
            string currentId = mLibraryModel?.CurrentWallpaperId.Value;
            if (string.IsNullOrWhiteSpace(currentId))
            {
                currentId = mRuntimeModel?.CurrentWallpaperId.Value;
            }

            return !string.IsNullOrWhiteSpace(wallpaperId)
                   && string.Equals(currentId, wallpaperId, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Cancel mode applies when a current wallpaper exists and the selection is either not a
        /// known unlocked wallpaper or is the current one. With current "A": selection "A" gives
        /// cancel, and an unlocked "B" gives apply.
        /// </summary>
        private bool ShouldCancelCurrentWallpaper()
        {
            string selectedId = mLibraryModel?.SelectedWallpaperId.Value;
            return HasCurrentWallpaper()
                   && (!TryGetUnlockedWallpaper(selectedId, out _) || IsCurrentWallpaper(selectedId));
        }

        private bool HasCurrentWallpaper()
        {
            if (!string.IsNullOrWhiteSpace(mLibraryModel?.CurrentWallpaperId.Value))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(mRuntimeModel?.CurrentWallpaperId.Value))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Also returns false when the list holds null at a valid index.
        /// </summary>
        private bool TryGetWallpaperAt(int index, out WallpaperLibraryItem wallpaper)
        {
            wallpaper = null;
            if (mLibraryModel?.Wallpapers == null || index < 0 || index >= mLibraryModel.Wallpapers.Count)
            {
                return false;
            }

            wallpaper = mLibraryModel.Wallpapers[index];
            return wallpaper != null;
        }

        /// <summary>
        /// Returns false with a null out value when the model is missing, the id is unknown, or the
        /// entry is null or locked.
        /// </summary>
        private bool TryGetUnlockedWallpaper(string wallpaperId, out WallpaperLibraryItem wallpaper)
        {
            wallpaper = null;
            return mLibraryModel != null
                   && mLibraryModel.TryGetWallpaperById(wallpaperId, out wallpaper)
                   && wallpaper != null
                   && wallpaper.IsUnlocked;
        }

        /// <summary>
        /// With no download system, every wallpaper counts as not downloaded.
        /// </summary>
        private bool IsWallpaperDownloaded(WallpaperLibraryItem wallpaper)
        {
            return mDownloadSystem != null
                   && mDownloadSystem.GetDownloadStatus(wallpaper) == WallpaperDownloadStatus.Downloaded;
        }

        private static RemoteImageAsset ResolveThumbnail(WallpaperLibraryItem wallpaper)
        {
            return wallpaper?.ThumbnailAsset ?? wallpaper?.MediaAsset;
        }

        private void ShowMessage(string message)
        {
            // The toast system is looked up on each call, and the message is dropped if the system
            // is absent.
            this.GetSystem<HintTopToastSystem>()?.Show(message, 2f);
        }

        private static string FormatError(string error)
        {
            // Null, empty or whitespace errors are replaced with the localized unknown-error text.
            return string.IsNullOrWhiteSpace(error)
                ? LanKit.GetLan("common.unknownError")
                : error;
        }

        public IArchitecture GetArchitecture()
        {
            // Supplies the architecture that every GetSystem, GetModel and RegisterEvent call in
            // this panel uses.
            return GameApp.Interface;
        }

        /// <summary>
        /// Setting mData to null also clears mUIData; the next read of mData creates a fresh empty
        /// data object.
        /// </summary>
        protected override void ClearUIComponents()
        {
            TransPanel = null;
            BtnBack = null;
            TopRightWidget = null;
            BtnSetWallpaper = null;
            TmpSetWallpaper = null;
            WallpaperLoopView = null;
            ItemWallpaper = null;

            mData = null;
        }

        public UIPanelWallpaperData Data => mData;

        /// <summary>
        /// The getter never returns null because it creates the object lazily; the setter keeps the
        /// base class's mUIData in step with the private copy.
        /// </summary>
        private UIPanelWallpaperData mData
        {
            get => mPrivateData ??= new UIPanelWallpaperData();
            set
            {
                mUIData = value;
                mPrivateData = value;
            }
        }
    }
}
