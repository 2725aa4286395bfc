/*
 * Runs the main tabbed window. It builds the left tab column from TabDataList and swaps pages
 * through RequestSwitchPanel, which plays the current page's exit motion before SwitchPanel
 * toggles the page objects. It slides the left sidebar in and out while tweening each page's left
 * inset. It also tracks the panels sharing its desktop window in mWindowPages and
 * mActiveWindowPage, routing minimize, restore and close through callbacks handed to
 * PetWindowSystem on the first ActivateWindowPage. Guide and reward popups are deferred by one
 * frame and rechecked before they open.
 */
using UnityEngine;
using DG.Tweening;
using System.Collections;
using UnityEngine.UI;
using QFramework;
using TDPet;

namespace QFramework.Example
{
    public class UIMainNew : UIPanel, ITopRightWidgetHost
    {
        /// <summary>
        /// Length of every part of the sidebar sequence: the slide, the sidebar fade, the page
        /// inset tweens and the backdrop offset all use it.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float mLeftTabAnimationDuration = 0.25f;

        /// <summary>
        /// Cross-fade time for the shrink and unfold icons. AnimateLeftTab caps it at
        /// mLeftTabAnimationDuration, so 0.05 against a 0.25 slide stays 0.05, while 0.5 would be
        /// cut to 0.25.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float mLeftTabIconFadeDuration = 0.05f;

        /// <summary>
        /// Cooldown passed to both click guards in InitializeLeftTabAnimation.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        private float mLeftTabClickCooldown = 0.25f;

        [SerializeField]
        private CanvasGroup mShrinkIconGroup;

        [SerializeField]
        private CanvasGroup mUnfoldIconGroup;

        /// <summary>
        /// Both guards are configured with the same group string, built from this panel's instance
        /// id. Their guarded clicks drive ShrinkLeftTab and UnfoldLeftTab.
        /// </summary>
        [SerializeField]
        private ButtonClickGuard mShrinkClickGuard;

        [SerializeField]
        private ButtonClickGuard mUnfoldClickGuard;

        /// <summary>
        /// The motion of the button being revealed continues the pointer feedback of the one being
        /// hidden, as AnimateLeftTab sets up.
        /// </summary>
        [SerializeField]
        private ObviTroInteractionMotion mShrinkMotion;

        [SerializeField]
        private ObviTroInteractionMotion mUnfoldMotion;

        /// <summary>
        /// This is the child named ImgLeftTab under BtnShrink's parent. While it is null, every
        /// sidebar animation path does nothing.
        /// </summary>
        private RectTransform mLeftTabRect;
        private CanvasGroup mLeftTabCanvasGroup;
        /// <summary>
        /// Anchored position captured at init. The collapsed position is recomputed from it before
        /// each animation, so expanding always returns to this spot.
        /// </summary>
        private Vector2 mLeftTabExpandedPosition;
        private Vector2 mLeftTabCollapsedPosition;
        /// <summary>
        /// Non-null only while a sidebar animation runs. AnimateLeftTab refuses to start another
        /// until OnComplete or OnDisable clears it.
        /// </summary>
        private Sequence mLeftTabTween;
        /// <summary>
        /// Set to the target state at the start of an animation, not at its end, so a tween killed
        /// in OnDisable still settles on the target through ApplyLeftTabState.
        /// </summary>
        private bool mLeftTabExpanded = true;
        /// <summary>
        /// Part of the sidebar width that is not handed to the chat and travel content when
        /// collapsed; see GetBackdropContentReleasedWidth.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float mBackdropContentCollapsedInset = 24f;
        /// <summary>
        /// Current released width, which is 0 when expanded. The tween reads it and writes it
        /// through SetBackdropContentOffset.
        /// </summary>
        private float mBackdropContentOffset;
        private IUnRegister mCollectionRedDotRegistration;

        [SerializeField]
        private MiniGameLibraryPage mGameLibraryPage;

        [SerializeField]
        private UIMainNew_RechargePanel mRechargePage;

        /// <summary>
        /// Recharge page rect and its left offset, captured at init. Collapsing tweens the offset
        /// to 0 and expanding tweens it back to this value. The game library, memo and collection
        /// fields below follow the same rule.
        /// </summary>
        private RectTransform mRechargeRect;
        private float mRechargeExpandedLeft;

        [SerializeField]
        private RectTransform mEmptyPage;

        private RectTransform mGameLibraryRect;
        private float mGameLibraryExpandedLeft;

        [SerializeField]
        private UIMemoPanel mMemoPage;

        private RectTransform mMemoPageRect;
        private float mMemoExpandedLeft;
        private RectTransform mCollectionRect;
        private float mCollectionExpandedLeft;
        /// <summary>
        /// The memo page's left offset as captured at init, whatever state the sidebar is in now.
        /// </summary>
        public float MemoExpandedLeftInset => mMemoExpandedLeft;

        /// <summary>
        /// Holds None until OnOpen switches to a page. SwitchPanel treats a request for the current
        /// value as a no-op.
        /// </summary>
        private UIMainNewPanelType mCurrentPanel = UIMainNewPanelType.None;

        public UIMainNewPanelType CurrentPanel => mCurrentPanel;
        /// <summary>
        /// True only when a TopRightWidget is bound and reports itself maximized.
        /// </summary>
        public bool IsPanelEnlarged => TopRightWidget != null && TopRightWidget.IsMaximized;
        internal const float SidebarToggleCooldown = 0.35f;

        public const string Name = "UIMainNew";

        [SerializeField]
        public RectTransform TransPanel;

        [SerializeField]
        public TopRightWidget TopRightWidget;

        [SerializeField]
        public UIMainNew_ChatPanel ChatPanel;

        [SerializeField]
        public UIMainNew_TravelPanel TravelPanel;

        [SerializeField]
        public UIMainNew_CollectionPanel CollectionPanel;

        [SerializeField]
        public RectTransform TransTabVer;

        [SerializeField]
        public UIMainNew_ItemLeftTab ItemLeftTab;

        [SerializeField]
        public Button BtnVip;

        [SerializeField]
        public Button BtnMail;

        [SerializeField]
        public Image ImgMailRedDot;

        [SerializeField]
        public Button BtnSetting;

        [SerializeField]
        public Button BtnPower;

        [SerializeField]
        public Button BtnUnfold;

        [SerializeField]
        public Button BtnShrink;

        [SerializeField]
        public Button BtnMode;

        [SerializeField]
        public Button BtnRelax;

        [SerializeField]
        public Button BtnWork;

        [SerializeField]
        public Button BtnModeDismiss;

        [SerializeField]
        public Button BtnPomodoro;

        [SerializeField]
        public RectTransform ModeMenuOverlay;

        [SerializeField]
        public RectTransform ModeArrowCollapsed;

        [SerializeField]
        public RectTransform ModeArrowExpanded;

        /// <summary>
        /// Throws before any other binding when TopRightWidget is missing. BuildLeftTabs must run
        /// before RefreshCollectionRedDot, which sets dots on the tab items already built.
        /// InitializeLeftTabAnimation captures each page's current left offset as its expanded
        /// value, so those offsets must still hold their layout values here.
        /// </summary>
        protected override void OnInit(IUIData uiData = null)
        {
            mData = uiData as UIMainNewData ?? new UIMainNewData();
            if (TopRightWidget == null)
            {
                throw new System.InvalidOperationException("[UIMainNew] 未绑定通用窗口控件 TopRightWidget。");
            }
            TopRightWidget.Bind(this, TransPanel, this);
            TopRightWidget.BindHelpButton(mGuideButton);

            // 创建菜单Item
            BuildLeftTabs();
            InitializeTarotLogin();
            // The handler is kept in mCollectionRedDotRegistration and removed in OnBeforeDestroy.
            // The direct call that follows sets the dots once without waiting for an event.
            mCollectionRedDotRegistration = GameApp.Interface.RegisterEvent<CollectionRedDotSummaryUpdatedEvent>(_ => RefreshCollectionRedDot());
            RefreshCollectionRedDot();
            InitializeLeftTabAnimation();
            BtnMail?.onClick.AddListener(OnMailButtonClicked);
            InitializeMailNotifications();
            BtnVip.onClick.AddListener(OnVipButtonClicked);
            BtnSetting?.onClick.AddListener(OnSettingButtonClicked);
            BtnPower?.onClick.AddListener(OnPowerButtonClicked);
            BtnMode?.onClick.AddListener(OnModeButtonClicked);
            BtnRelax?.onClick.AddListener(CloseModeMenu);
            // BtnWork is shown only when the deployment flag enables work, but its listener is
            // added either way.
            BtnWork?.gameObject.SetActive(ObviTro.HotUpdate.Bootstrap.ClawPackageDeployment.WorkEnabled);
            BtnWork?.onClick.AddListener(OnWorkButtonClicked);
            BtnModeDismiss?.onClick.AddListener(CloseModeMenu);
            BtnPomodoro?.onClick.AddListener(OnPomodoroButtonClicked);
            // mGuideButton has no null check here, so it must be bound in the prefab.
            mGuideButton.onClick.AddListener(OpenCurrentGuide);
            // Starts with the mode overlay hidden and the collapsed arrow showing.
            CloseModeMenu();
        }

        protected override void OnOpen(IUIData uiData = null)
        {
            // Data is replaced on every open. Null or foreign data gives a fresh object whose
            // InitialPanel is null, so Chat is chosen.
            mData = uiData as UIMainNewData ?? new UIMainNewData();
            TopRightWidget.ApplyWindowState();

            // 默认显示聊天面板，可以根据需要修改
            var targetPanel = mData.InitialPanel ?? UIMainNewPanelType.Chat;
            if (!IsSupportedTab(targetPanel))
            {
                targetPanel = UIMainNewPanelType.Chat;
            }
            // Reset to None so SwitchPanel never skips the target as already current.
            // PresentPageChange then sees no previous page and snaps the backdrops instead of
            // fading them.
            mCurrentPanel = UIMainNewPanelType.None;
            SwitchPanel(targetPanel);
        }

        protected override void OnShow()
        {
            // Showing the host makes it the active window page, which enters window mode the first
            // time. The guide and reward popups are requested only after that.
            ActivateWindowPage(this);
            RequestFirstGuide();
            RequestDeferredTravelRewardPopup();
            CloseModeMenu();
            TopRightWidget.ApplyWindowState();
        }

        protected override void OnHide()
        {
            // Pending one-frame coroutines are stopped here, so no guide or reward popup can open
            // for a hidden panel.
            CancelPendingGuide();
            UIKit.ClosePanel<UIPopUpGuide>();
            RestorePagePresentation();
            CancelDeferredWindowReward();
        }

        protected override void OnClose()
        {
            // Closes every other page that shared the window and leaves window mode.
            CloseWindowPages();
        }

        protected override void OnBeforeDestroy()
        {
            CancelPendingGuide();
            mGuideButton?.onClick.RemoveListener(OpenCurrentGuide);
            DisposeTarotLogin();
            ExitWindowMode();
            TopRightWidget?.Unbind(this);

            // Killed without completing, so its OnComplete does not run and ApplyLeftTabState is
            // not called here.
            mLeftTabTween?.Kill();
            mLeftTabTween = null;
            BtnMail?.onClick.RemoveListener(OnMailButtonClicked);
            DisposeMailNotifications();

            BtnVip.onClick.RemoveListener(OnVipButtonClicked);
            BtnSetting?.onClick.RemoveListener(OnSettingButtonClicked);
            BtnPower?.onClick.RemoveListener(OnPowerButtonClicked);
            BtnMode?.onClick.RemoveListener(OnModeButtonClicked);
            BtnRelax?.onClick.RemoveListener(CloseModeMenu);
            BtnWork?.onClick.RemoveListener(OnWorkButtonClicked);
            BtnModeDismiss?.onClick.RemoveListener(CloseModeMenu);
            BtnPomodoro?.onClick.RemoveListener(OnPomodoroButtonClicked);
            mShrinkClickGuard?.OnGuardedClick.RemoveListener(ShrinkLeftTab);
            mUnfoldClickGuard?.OnGuardedClick.RemoveListener(UnfoldLeftTab);
            mLeftTabItems.Clear();
            mCollectionRedDotRegistration?.UnRegister();

            base.OnBeforeDestroy();
        }

        /// <summary>
        /// Input is ignored while the host or the current page plays its exit motion. Escape first
        /// closes an open mode menu and returns, so the same press never also sends the memo page
        /// back. TryHandle only fires when it was reached on the previous frame too, so after an
        /// early-return frame, back navigation needs one more frame.
        /// </summary>
        private void Update()
        {
            if (GetComponent<ObviTroExitMotion>()?.IsExiting == true
                || GetPagePresentation(mCurrentPanel)?.GetComponent<ObviTroExitMotion>()?.IsExiting == true)
            {
                return;
            }

            if (ModeMenuOverlay != null && ModeMenuOverlay.gameObject.activeSelf
                && NativeUIInput.For(this).GetKeyDown(KeyCode.Escape))
            {
                CloseModeMenu();
                return;
            }

            // Memo back navigation is offered only while the memo page is current and the mode
            // menu is closed.
            if (mMemoBackNavigation.TryHandle(this, mCurrentPanel == UIMainNewPanelType.Memo
                && (ModeMenuOverlay == null || !ModeMenuOverlay.gameObject.activeSelf)))
            {
                mMemoPage?.HandleBack();
            }
        }

        #region 事件方法

        private void OnModeButtonClicked()
        {
            // Opens the menu when the overlay exists and is hidden. Otherwise, including when the
            // overlay is unbound, it closes the menu.
            SetModeMenuExpanded(ModeMenuOverlay != null && !ModeMenuOverlay.gameObject.activeSelf);
        }

        private void CloseModeMenu()
        {
            SetModeMenuExpanded(false);
        }

        private void SetModeMenuExpanded(bool expanded)
        {
            // The two arrows always show opposite states, and SetPanelActive skips any part that
            // is unbound.
            SetPanelActive(ModeMenuOverlay, expanded);
            SetPanelActive(ModeArrowCollapsed, !expanded);
            SetPanelActive(ModeArrowExpanded, expanded);
        }

        private void OnWorkButtonClicked()
        {
            // The menu closes before the controller check, so it closes even when only the
            // not-ready popup follows.
            CloseModeMenu();
            var controller = PetUIController.Default;
            if (controller == null)
            {
                UIPopUpSingleBtn.Open(LanKit.GetLan("chat.clawNotReady"), null, "", this);
                return;
            }
            controller.OpenClaw();
        }

        private void OnPomodoroButtonClicked()
        {
            CloseModeMenu();
            var controller = PetUIController.Default;
            if (controller == null)
            {
                UIPopUpSingleBtn.Open(LanKit.GetLan("chat.pomodoroNotReady"), null, "", this);
                return;
            }
            // The button's world position is passed along with the toggle request.
            controller.TogglePomodoroPanel(BtnPomodoro.transform.position);
        }

        private void OnPowerButtonClicked()
        {
            // Quitting happens only in the confirm callback, and the cancel action is null.
            UIPopUpConfirmCancel.Open(
                LanKit.GetLan("settings.quitConfirm"),
                () => Application.Quit(),
                null,
                "",
                "",
                "",
                this);
        }

        private void OnVipButtonClicked()
        {
            // OpenMembership runs only after the recharge page is shown, and runs at once if that
            // page is already current.
            RequestSwitchPanel(UIMainNewPanelType.Recharge, mRechargePage.OpenMembership);
        }

        private void OnSettingButtonClicked()
        {
            // The host plays its exit motion and hides only when the settings panel actually
            // opened, so it stays visible if OpenPanel returns null.
            var panel = UIKit.OpenPanel<UIPanelSetting>(new UIPanelSettingData
            {
                PreviousPanel = this
            });
            if (panel != null)
            {
                ObviTroExitMotion.Play(this, Hide);
            }
        }

        private void OnMailButtonClicked()
        {
            // Same flow as settings: the host hides only after the mail panel opened.
            var panel = UIKit.OpenPanel<UIPanelGameMail>(new UIPanelGameMailData
            {
                PreviousPanel = this
            });
            if (panel != null)
            {
                ObviTroExitMotion.Play(this, Hide);
            }
        }

        /// <summary>
        /// Each page's current left offset is captured as its expanded inset, and collapsing tweens
        /// those offsets to 0. If any sidebar part is missing, an error is logged and the sidebar
        /// stays static, but the page rects captured above still receive insets.
        /// </summary>
        private void InitializeLeftTabAnimation()
        {
            mRechargeRect = mRechargePage != null ? mRechargePage.transform as RectTransform : null;
            if (mRechargeRect != null)
            {
                mRechargeExpandedLeft = mRechargeRect.offsetMin.x;
            }
            mCollectionRect = CollectionPanel != null ? CollectionPanel.transform as RectTransform : null;
            if (mCollectionRect != null)
            {
                mCollectionExpandedLeft = mCollectionRect.offsetMin.x;
            }
            mGameLibraryRect = mGameLibraryPage != null ? mGameLibraryPage.transform as RectTransform : null;
            if (mGameLibraryRect != null)
            {
                mGameLibraryExpandedLeft = mGameLibraryRect.offsetMin.x;
            }
            mMemoPageRect = mMemoPage != null ? mMemoPage.transform as RectTransform : null;
            if (mMemoPageRect != null)
            {
                mMemoExpandedLeft = mMemoPageRect.offsetMin.x;
            }
            RectTransform content = BtnShrink != null ? BtnShrink.transform.parent as RectTransform : null;
            mLeftTabRect = content != null ? content.Find("ImgLeftTab") as RectTransform : null;
            if (mLeftTabRect == null || BtnShrink == null || BtnUnfold == null || mShrinkIconGroup == null
                || mUnfoldIconGroup == null || mShrinkClickGuard == null || mUnfoldClickGuard == null
                || mShrinkMotion == null || mUnfoldMotion == null)
            {
                Debug.LogError("[UIMainNew] 侧栏、按钮、图标 CanvasGroup、点击守卫或交互动效未绑定。", this);
                return;
            }

            // A RectMask2D on the sidebar's parent clips the tab as it slides past the parent's
            // left edge.
            if (content.GetComponent<RectMask2D>() == null)
            {
                content.gameObject.AddComponent<RectMask2D>();
            }

            // A CanvasGroup is needed for the fade and for turning off input during the slide, so
            // one is added when absent.
            mLeftTabCanvasGroup = mLeftTabRect.GetComponent<CanvasGroup>();
            if (mLeftTabCanvasGroup == null)
            {
                mLeftTabCanvasGroup = mLeftTabRect.gameObject.AddComponent<CanvasGroup>();
            }

            mLeftTabExpandedPosition = mLeftTabRect.anchoredPosition;
            mLeftTabCollapsedPosition = CalculateLeftTabCollapsedPosition();
            // Snaps to the resting state for mLeftTabExpanded, which is true here, so the sidebar
            // starts open.
            ApplyLeftTabState();

            // The instance id keeps the group name distinct for each panel instance.
            var guardGroup = "main_left_sidebar_" + GetInstanceID();
            mShrinkClickGuard.Configure(BtnShrink, ButtonClickGuardMode.Cooldown, guardGroup,
                mLeftTabClickCooldown, 5);
            mUnfoldClickGuard.Configure(BtnUnfold, ButtonClickGuardMode.Cooldown, guardGroup,
                mLeftTabClickCooldown, 5);
            mShrinkClickGuard.OnGuardedClick.AddListener(ShrinkLeftTab);
            mUnfoldClickGuard.OnGuardedClick.AddListener(UnfoldLeftTab);
        }

        private void ShrinkLeftTab()
        {
            AnimateLeftTab(false);
        }

        private void UnfoldLeftTab()
        {
            AnimateLeftTab(true);
        }

        private void AnimateLeftTab(bool expanded)
        {
            // Ignored when sidebar parts are missing, while a tween runs, or when the sidebar is
            // already in the requested state, so a second click during the slide does nothing.
            if (mLeftTabRect == null || mLeftTabCanvasGroup == null || mLeftTabTween != null ||
                mLeftTabExpanded == expanded)
            {
                return;
            }

            mLeftTabExpanded = expanded;
            // The icons jump to the start of the cross-fade: when expanding, the shrink icon
            // starts hidden and the unfold icon visible, and the fades below swap them. Both
            // buttons stay active until the callback at iconFadeDuration.
            mShrinkIconGroup.alpha = expanded ? 0f : 1f;
            mUnfoldIconGroup.alpha = expanded ? 1f : 0f;
            mShrinkIconGroup.blocksRaycasts = expanded;
            mUnfoldIconGroup.blocksRaycasts = !expanded;
            SetPanelActive(BtnShrink, true);
            SetPanelActive(BtnUnfold, true);
            var target = expanded ? mShrinkMotion : mUnfoldMotion;
            target.ContinuePointerFeedbackFrom(expanded ? mUnfoldMotion : mShrinkMotion);
            SetPanelActive(mLeftTabRect, true);
            // Recomputed from the current rect each time, so a sidebar whose size changed still
            // slides fully out of view.
            mLeftTabCollapsedPosition = CalculateLeftTabCollapsedPosition();

            if (expanded)
            {
                // Expanding starts from the freshly computed collapsed spot.
                mLeftTabRect.anchoredPosition = mLeftTabCollapsedPosition;
            }

            // Sidebar input stays off for the whole slide; ApplyLeftTabState restores it on
            // completion.
            mLeftTabCanvasGroup.interactable = false;
            mLeftTabCanvasGroup.blocksRaycasts = false;

            // SetUpdate(true) runs the sequence on DOTween's independent update, so Time.timeScale
            // does not affect it.
            mLeftTabTween = DOTween.Sequence().SetUpdate(true);
            // The released width goes to 0 when expanding and to its full value when collapsing,
            // so the chat and travel content follows the sidebar.
            mLeftTabTween.Join(DOTween.To(() => mBackdropContentOffset, SetBackdropContentOffset,
                expanded ? 0f : GetBackdropContentReleasedWidth(), mLeftTabAnimationDuration)
                .SetEase(Ease.InOutSine));
            if (mRechargeRect != null)
            {
                mLeftTabTween.Join(DOTween.To(() => mRechargeRect.offsetMin.x, SetRechargeLeftInset,
                    expanded ? mRechargeExpandedLeft : 0f, mLeftTabAnimationDuration)
                    .SetEase(Ease.InOutSine));
            }
            if (mCollectionRect != null)
            {
                mLeftTabTween.Join(DOTween.To(() => mCollectionRect.offsetMin.x, SetCollectionLeftInset,
                    expanded ? mCollectionExpandedLeft : 0f, mLeftTabAnimationDuration)
                    .SetEase(Ease.InOutSine));
            }
            if (mGameLibraryRect != null)
            {
                mLeftTabTween.Join(DOTween.To(() => mGameLibraryRect.offsetMin.x, SetGameLibraryLeftInset,
                    expanded ? mGameLibraryExpandedLeft : 0f, mLeftTabAnimationDuration)
                    .SetEase(Ease.InOutSine));
            }
            if (mMemoPageRect != null)
            {
                mLeftTabTween.Join(DOTween.To(() => mMemoPageRect.offsetMin.x, SetMemoLeftInset,
                    expanded ? mMemoExpandedLeft : 0f, mLeftTabAnimationDuration)
                    .SetEase(Ease.InOutSine));
            }
            // The slide and the sidebar fade overlap. The fade eases out when showing and eases in
            // when hiding.
            mLeftTabTween.Join(mLeftTabRect
                .DOAnchorPos(expanded ? mLeftTabExpandedPosition : mLeftTabCollapsedPosition,
                    mLeftTabAnimationDuration)
                .SetEase(Ease.InOutSine));
            mLeftTabTween.Insert(0f, mLeftTabCanvasGroup
                .DOFade(expanded ? 1f : 0f, mLeftTabAnimationDuration)
                .SetEase(expanded ? Ease.OutSine : Ease.InSine));
            float iconFadeDuration = Mathf.Min(mLeftTabIconFadeDuration, mLeftTabAnimationDuration);
            mLeftTabTween.Insert(0f, mShrinkIconGroup
                .DOFade(expanded ? 1f : 0f, iconFadeDuration)
                .SetEase(Ease.Linear));
            mLeftTabTween.Insert(0f, mUnfoldIconGroup
                .DOFade(expanded ? 0f : 1f, iconFadeDuration)
                .SetEase(Ease.Linear));
            // Once the icons have crossed, only the button for the next action stays active:
            // expanding leaves BtnShrink and collapsing leaves BtnUnfold.
            mLeftTabTween.InsertCallback(iconFadeDuration, () =>
            {
                SetPanelActive(BtnShrink, expanded);
                SetPanelActive(BtnUnfold, !expanded);
            });
            // The tween is cleared first so the next click is accepted. ApplyLeftTabState then
            // snaps the final values and restores interaction.
            mLeftTabTween.OnComplete(() =>
            {
                mLeftTabTween = null;
                ApplyLeftTabState();
            });
        }

        /// <summary>
        /// Finds how far left the expanded sidebar must move for its right edge to reach the
        /// parent's left edge. The corners are converted to parent space, and the rightmost x is
        /// shifted by the tab's current distance from its expanded spot. Example: with the tab at
        /// its expanded spot, a rightmost corner at -100 and a parent xMin of -400, hiddenDistance
        /// is 300, so the collapsed x is the expanded x minus 300. A right edge already left of
        /// xMin gives 0.
        /// </summary>
        private Vector2 CalculateLeftTabCollapsedPosition()
        {
            RectTransform parent = (RectTransform)mLeftTabRect.parent;
            Vector3[] corners = new Vector3[4];
            mLeftTabRect.GetWorldCorners(corners);
            float maxCornerX = float.NegativeInfinity;
            for (int i = 0; i < corners.Length; i++)
            {
                maxCornerX = Mathf.Max(maxCornerX, parent.InverseTransformPoint(corners[i]).x);
            }

            maxCornerX += mLeftTabExpandedPosition.x - mLeftTabRect.anchoredPosition.x;
            float hiddenDistance = Mathf.Max(0f, maxCornerX - parent.rect.xMin);
            return mLeftTabExpandedPosition + Vector2.left * hiddenDistance;
        }

        private void ApplyLeftTabState()
        {
            if (mLeftTabRect != null)
            {
                // The backdrop offset needs mLeftTabRect for its width. The page insets do not,
                // because each setter checks its own rect.
                SetBackdropContentOffset(mLeftTabExpanded ? 0f : GetBackdropContentReleasedWidth());
            }
            SetRechargeLeftInset(mLeftTabExpanded ? mRechargeExpandedLeft : 0f);
            SetCollectionLeftInset(mLeftTabExpanded ? mCollectionExpandedLeft : 0f);
            SetMemoLeftInset(mLeftTabExpanded ? mMemoExpandedLeft : 0f);
            SetGameLibraryLeftInset(mLeftTabExpanded ? mGameLibraryExpandedLeft : 0f);
            if (mLeftTabRect == null || mLeftTabCanvasGroup == null)
            {
                return;
            }

            mLeftTabRect.anchoredPosition = mLeftTabExpanded
                ? mLeftTabExpandedPosition
                : mLeftTabCollapsedPosition;
            // The collapsed state is fully transparent, non-interactive and inactive, not merely
            // moved.
            mLeftTabCanvasGroup.alpha = mLeftTabExpanded ? 1f : 0f;
            mLeftTabCanvasGroup.interactable = mLeftTabExpanded;
            mLeftTabCanvasGroup.blocksRaycasts = mLeftTabExpanded;
            SetPanelActive(mLeftTabRect, mLeftTabExpanded);

            if (mShrinkIconGroup != null)
            {
                mShrinkIconGroup.alpha = mLeftTabExpanded ? 1f : 0f;
            }
            if (mUnfoldIconGroup != null)
            {
                mUnfoldIconGroup.alpha = mLeftTabExpanded ? 0f : 1f;
            }
            if (mShrinkIconGroup != null)
            {
                mShrinkIconGroup.blocksRaycasts = mLeftTabExpanded;
            }
            if (mUnfoldIconGroup != null)
            {
                mUnfoldIconGroup.blocksRaycasts = !mLeftTabExpanded;
            }
            // Only the button for the next action is left active.
            SetPanelActive(BtnShrink, mLeftTabExpanded);
            SetPanelActive(BtnUnfold, !mLeftTabExpanded);
        }

        /// <summary>
        /// Sidebar width minus the kept inset, never below 0: a 200-wide sidebar with the default
        /// 24 releases 176, and a 20-wide one releases 0.
        /// </summary>
        private float GetBackdropContentReleasedWidth()
        {
            return Mathf.Max(0f, mLeftTabRect.rect.width - mBackdropContentCollapsedInset);
        }

        private void SetBackdropContentOffset(float releasedWidth)
        {
            mBackdropContentOffset = releasedWidth;
            // Chat and travel each receive both the current value and the full width, and neither
            // panel is null-checked.
            ChatPanel.ApplySidebarContentOffset(releasedWidth, GetBackdropContentReleasedWidth());
            TravelPanel.ApplySidebarContentOffset(releasedWidth, GetBackdropContentReleasedWidth());
        }

        private void SetGameLibraryLeftInset(float left)
        {
            if (mGameLibraryRect == null)
            {
                return;
            }
            Vector2 offset = mGameLibraryRect.offsetMin;
            offset.x = left;
            mGameLibraryRect.offsetMin = offset;
            // The empty page used for Divination follows the game library's inset.
            if (mEmptyPage != null)
            {
                Vector2 emptyOffset = mEmptyPage.offsetMin;
                emptyOffset.x = left;
                mEmptyPage.offsetMin = emptyOffset;
            }
        }

        private void SetRechargeLeftInset(float left)
        {
            if (mRechargeRect == null)
            {
                return;
            }
            Vector2 offset = mRechargeRect.offsetMin;
            offset.x = left;
            mRechargeRect.offsetMin = offset;
        }

        private void SetCollectionLeftInset(float left)
        {
            if (mCollectionRect == null)
            {
                return;
            }
            Vector2 offset = mCollectionRect.offsetMin;
            offset.x = left;
            mCollectionRect.offsetMin = offset;
            // Runs on every tween step, so the collection layout tracks the inset during the
            // slide.
            CollectionPanel.RefreshContentLayout();
        }

        private void SetMemoLeftInset(float left)
        {
            if (mMemoPageRect == null)
            {
                return;
            }
            Vector2 offset = mMemoPageRect.offsetMin;
            offset.x = left;
            mMemoPageRect.offsetMin = offset;
        }

        private void OnDisable()
        {
            // A disable in mid-slide is settled at once. Killing the tween skips OnComplete, and
            // ApplyLeftTabState snaps to mLeftTabExpanded, which already holds the animation's
            // target.
            RestorePagePresentation();
            CancelDeferredWindowReward();
            CloseModeMenu();
            mLeftTabTween?.Kill();
            mLeftTabTween = null;
            ApplyLeftTabState();
        }

        public void TogglePanelSize()
        {
            SetPanelEnlarged(!IsPanelEnlarged);
        }

        public void SetPanelEnlarged(bool enlarged)
        {
            // TopRightWidget holds the size state, and IsPanelEnlarged reads it back.
            TopRightWidget.SetMaximized(enlarged);
        }

        public static UIMainNew OpenMemo(string memoId = null, bool create = false)
        {
            // Reuses the host when one exists. A new host opens on the memo page and gets focus
            // right after OpenPanel returns. An existing host is shown, and focus waits until the
            // switch to the memo page, including any exit motion, has finished.
            var host = UIKit.GetPanel<UIMainNew>();
            if (host == null)
            {
                host = UIKit.OpenPanel<UIMainNew>(new UIMainNewData
                {
                    InitialPanel = UIMainNewPanelType.Memo
                });
            }
            else
            {
                host.Show();
                host.RequestSwitchPanel(UIMainNewPanelType.Memo, () => host.FocusMemoContent(memoId, create));
                return host;
            }

            host?.FocusMemoContent(memoId, create);
            return host;
        }

        private void FocusMemoContent(string memoId, bool create)
        {
            if (mMemoPage == null)
            {
                return;
            }
            // create takes precedence over memoId. A blank memoId without create only shows the
            // page.
            if (create)
            {
                mMemoPage.BeginCreateMemo();
            }
            else if (!string.IsNullOrWhiteSpace(memoId))
            {
                mMemoPage.FocusMemo(memoId);
            }
        }

        public void RequestSwitchPanel(UIMainNewPanelType panelType, System.Action onShown = null)
        {
            // Unsupported types are dropped, and onShown never runs for them.
            if (!IsSupportedTab(panelType))
            {
                return;
            }

            Component currentPage = GetPagePresentation(mCurrentPanel);
            // Requesting the current page undoes any exit motion on it and runs onShown at once.
            if (panelType == mCurrentPanel)
            {
                ObviTroExitMotion.Restore(currentPage);
                onShown?.Invoke();
                return;
            }

            System.Action show = () =>
            {
                SwitchPanel(panelType);
                onShown?.Invoke();
            };
            // With no current page (None at first) or an inactive host, the motion is skipped and
            // the switch is immediate.
            if (currentPage == null || !isActiveAndEnabled)
            {
                show();
                return;
            }

            ObviTroExitMotion.Play(currentPage, show);
        }

        /// <summary>
        /// Maps a tab to the component whose object is toggled and animated. Divination uses the
        /// empty page, and None gives null.
        /// </summary>
        private Component GetPagePresentation(UIMainNewPanelType panelType)
        {
            switch (panelType)
            {
                case UIMainNewPanelType.Chat:
                    return ChatPanel;
                case UIMainNewPanelType.Travel:
                    return TravelPanel;
                case UIMainNewPanelType.Memo:
                    return mMemoPage;
                case UIMainNewPanelType.Games:
                    return mGameLibraryPage;
                case UIMainNewPanelType.Recharge:
                    return mRechargePage;
                case UIMainNewPanelType.Collection:
                    return CollectionPanel;
                case UIMainNewPanelType.Divination:
                    return mEmptyPage;
                default:
                    return null;
            }
        }

        public void SwitchPanel(UIMainNewPanelType panelType)
        {
            // Any exit motion on the current page is undone first, even when the request is then
            // rejected, so the page is not left half exited.
            ObviTroExitMotion.Restore(GetPagePresentation(mCurrentPanel));
            if (!IsSupportedTab(panelType) || panelType == mCurrentPanel)
            {
                return;
            }
            var previousPanel = mCurrentPanel;
            mCurrentPanel = panelType;
            CloseModeMenu();

            // 更新面板显示
            SetPanelActive(BtnPomodoro, panelType == UIMainNewPanelType.Chat);
            // The pomodoro button, like each page, is active only for its own type. Collection,
            // Memo and Travel get their open or reset call after activation.
            SetPanelActive(ChatPanel, panelType == UIMainNewPanelType.Chat);
            SetPanelActive(TravelPanel, panelType == UIMainNewPanelType.Travel);
            SetPanelActive(mMemoPage, panelType == UIMainNewPanelType.Memo);
            SetPanelActive(mGameLibraryPage, panelType == UIMainNewPanelType.Games);
            SetPanelActive(CollectionPanel, panelType == UIMainNewPanelType.Collection);
            SetPanelActive(mRechargePage, panelType == UIMainNewPanelType.Recharge);
            SetPanelActive(mEmptyPage, panelType == UIMainNewPanelType.Divination);
            if (panelType == UIMainNewPanelType.Collection)
            {
                CollectionPanel?.OpenPage();
            }
            if (panelType == UIMainNewPanelType.Memo)
            {
                mMemoPage?.OpenPage();
            }
            if (panelType == UIMainNewPanelType.Travel)
            {
                TravelPanel?.ResetView();
            }

            // EmptyPanel不需要特殊处理，默认显示即可
            PresentPageChange(previousPanel);
            // The tab highlight and the first-time guide read the new mCurrentPanel, so they must
            // follow its assignment.
            RefreshTabSelection();
            RequestFirstGuide();
        }

        /// <summary>
        /// Linear lookup in TabDataList. Types without a tab entry, such as Memo, Divination or
        /// None, return null.
        /// </summary>
        public static UIMainNewTabData GetTabData(UIMainNewPanelType panelType)
        {
            for (int i = 0; i < TabDataList.Length; i++)
            {
                if (TabDataList[i].PanelType == panelType)
                {
                    return TabDataList[i];
                }
            }

            return null;
        }

        #endregion

        #region 左侧页签管理

        /// <summary>
        /// The order here is the order of the tab column. Memo and Divination are supported pages
        /// but have no entry, so no tab is built for them.
        /// </summary>
        private static readonly UIMainNewTabData[] TabDataList =
        {
            new UIMainNewTabData(UIMainNewPanelType.Chat, "nav.chat", "Chat", "uimainnew_icon_chat_png", "UIMainNew_icon_chat"),
            new UIMainNewTabData(UIMainNewPanelType.Games, "nav.games", "Games", "uimainnew_icon_games_png", "UIMainNew_icon_games"),
            new UIMainNewTabData(UIMainNewPanelType.Travel, "nav.travel", "Travel", "uimainnew_icon_travel_png", "UIMainNew_icon_travel"),
            new UIMainNewTabData(UIMainNewPanelType.Collection, "nav.collection", "Trove", "uimainnew_icon_collect_png", "UIMainNew_icon_collect"),
            new UIMainNewTabData(UIMainNewPanelType.Recharge, "nav.recharge", "Top Up", "uimainnew_icon_recharge_png", "UIMainNew_icon_recharge")
        };

        private readonly System.Collections.Generic.List<UIMainNew_ItemLeftTab> mLeftTabItems = new System.Collections.Generic.List<UIMainNew_ItemLeftTab>();

        private void BuildLeftTabs()
        {
            mLeftTabItems.Clear();
            if (TransTabVer == null || ItemLeftTab == null)
            {
                Debug.LogError("[UIMainNew] TransTabVer 或 ItemLeftTab 未绑定，无法生成左侧页签。", this);
                return;
            }

            // The template is hidden and cloned once per entry under TransTabVer. The clones are
            // kept in mLeftTabItems for selection and red dots.
            ItemLeftTab.gameObject.SetActive(false);
            for (int i = 0; i < TabDataList.Length; i++)
            {
                var data = TabDataList[i];
                var item = Instantiate(ItemLeftTab, TransTabVer, false);
                item.name = $"ItemLeftTab_{data.PanelType}";
                item.gameObject.SetActive(true);
                // Each tab reports clicks to OnLeftTabClicked with its panel type.
                item.Initialize(data, OnLeftTabClicked);
                mLeftTabItems.Add(item);
            }
        }

        private void RefreshCollectionRedDot()
        {
            var model = GameApp.Interface.GetModel<CollectionRedDotModel>();
            if (ImgMailRedDot != null)
            {
                // The mail dot uses the system_mail unread count. The collection tab's dot is on
                // when inventory or wallpaper has unread items. A missing model turns both dots
                // off.
                ImgMailRedDot.gameObject.SetActive(model != null && model.GetUnreadCount("system_mail") > 0);
            }
            bool unread = model != null && (model.GetUnreadCount("inventory") > 0 || model.GetUnreadCount("wallpaper") > 0);
            foreach (var item in mLeftTabItems)
            {
                if (item != null && item.PanelType == UIMainNewPanelType.Collection)
                {
                    item.SetRedDot(unread);
                }
            }
        }

        private void OnLeftTabClicked(UIMainNewPanelType panelType)
        {
            // Divination does not switch pages here; it sends the tarot login command instead.
            if (panelType == UIMainNewPanelType.Divination)
            {
                OpenTarotLogin();
                return;
            }
            RequestSwitchPanel(panelType);
        }

        /// <summary>
        /// The checks run in order: an open call view is exited first, then an active call is
        /// ended, and only otherwise does it switch to chat and enter call mode. A toast reports a
        /// missing chat widget, or a call view that did not open.
        /// </summary>
        public void ToggleRealtimeCallForTesting()
        {
            if (!isActiveAndEnabled)
            {
                return;
            }
            var realtime = GameApp.Interface.GetSystem<AIRealtimeVoiceSystem>();
            var chat = ChatPanel != null
                ? ChatPanel.GetComponentInChildren<UIMainNew_ChatPanel_ChatWidget>(true)
                : null;
            if (chat != null && chat.IsCallViewOpen)
            {
                chat.ExitCallMode();
                return;
            }
            if (realtime.IsCallActive)
            {
                realtime.EndCallAndResumeLegacyVoiceByUser();
                return;
            }
            if (chat == null)
            {
                GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(
                    LanKit.GetLan("chat.callPanelMissing"), 2f);
                return;
            }
            SwitchPanel(UIMainNewPanelType.Chat);
            chat.EnterCallMode();
            if (!chat.IsCallViewOpen)
            {
                GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(
                    LanKit.GetLan("chat.panelNotReady"), 2f);
            }
        }

        private void RefreshTabSelection()
        {
            for (int i = 0; i < mLeftTabItems.Count; i++)
            {
                var item = mLeftTabItems[i];
                if (item != null)
                {
                    // Only the tab whose type matches mCurrentPanel is selected, so with Memo
                    // current no tab is selected.
                    item.SetSelected(item.PanelType == mCurrentPanel);
                }
            }
        }

        private static bool IsSupportedTab(UIMainNewPanelType panelType)
        {
            // None and any unlisted type are rejected, which is what makes OnOpen fall back to
            // Chat.
            return panelType == UIMainNewPanelType.Chat
                || panelType == UIMainNewPanelType.Travel
                || panelType == UIMainNewPanelType.Collection
                || panelType == UIMainNewPanelType.Divination
                || panelType == UIMainNewPanelType.Memo
                || panelType == UIMainNewPanelType.Games
                || panelType == UIMainNewPanelType.Recharge;
        }

        private static void SetPanelActive(Component panel, bool active)
        {
            // Null components are ignored, and SetActive is called only when the state actually
            // changes.
            if (panel != null && panel.gameObject.activeSelf != active)
            {
                panel.gameObject.SetActive(active);
            }
        }

        protected override void ClearUIComponents()
        {
            // Only the public bound references and the data are cleared; the private serialized
            // fields keep their values.
            TransPanel = null;
            TopRightWidget = null;
            ChatPanel = null;
            TravelPanel = null;
            CollectionPanel = null;
            TransTabVer = null;
            ItemLeftTab = null;
            BtnVip = null;
            BtnMail = null;
            ImgMailRedDot = null;
            BtnSetting = null;
            BtnPower = null;
            BtnUnfold = null;
            BtnShrink = null;
            BtnMode = null;
            BtnRelax = null;
            BtnWork = null;
            BtnModeDismiss = null;
            BtnPomodoro = null;
            ModeMenuOverlay = null;
            ModeArrowCollapsed = null;
            ModeArrowExpanded = null;
            mData = null;
        }

        #endregion

        public UIMainNewData Data => mData;

        private UIMainNewData mPrivateData = null;

        private UIMainNewData mData
        {
            get
            {
                // Never returns null, because setting mData to null makes the next read create
                // fresh empty data.
                return mPrivateData ?? (mPrivateData = new UIMainNewData());
            }
            set
            {
                mUIData = value;
                mPrivateData = value;
            }
        }

        private IUnRegister mMailArrivalRegistration;

        private void InitializeMailNotifications()
        {
            // Arrival toasts show only while the mailbox is not visible, and the count passed is
            // the number of arrived mail ids.
            mMailArrivalRegistration = GameApp.Interface.RegisterEvent<GameMailArrivedEvent>(evt =>
            {
                if (!evt.MailboxVisible)
                {
                    GameApp.Interface.GetSystem<HintTopToastSystem>().Show(
                        GameMailText.Local("arrived", evt.MailIds.Length), 2f);
                }
            });
        }

        private void DisposeMailNotifications()
        {
            mMailArrivalRegistration?.UnRegister();
            mMailArrivalRegistration = null;
        }

        [SerializeField]
        private UnityEngine.UI.Button mGuideButton;
        private Coroutine mPendingGuide;
        private readonly UIBackNavigation mMemoBackNavigation = new UIBackNavigation();

        [SerializeField]
        private CanvasGroup mChatBackdrop;

        [SerializeField]
        private CanvasGroup mTravelBackdrop;

        [SerializeField]
        [Min(0f)]
        private float mPageBackdropDuration = 0.16f;

        [SerializeField]
        private ObviTroVisibilityMotion mChatPageEntrance;

        private Sequence mPageBackdropTween;

        /// <summary>
        /// Travel and Memo have their own guide topics; every other page uses the main topic.
        /// </summary>
        private GuideTopic CurrentGuideTopic => mCurrentPanel switch
        {
            UIMainNewPanelType.Travel => GuideTopic.Travel,
            UIMainNewPanelType.Memo => GuideTopic.Memo,
            _ => GuideTopic.Main,
        };

        private void OpenCurrentGuide()
        {
            CancelPendingGuide();
            UIPopUpGuide.Open(CurrentGuideTopic, this);
        }

        private void RequestFirstGuide()
        {
            // Any older pending guide is cancelled, so only the latest request can open a popup.
            CancelPendingGuide();
            if (!isActiveAndEnabled)
            {
                return;
            }
            var topic = CurrentGuideTopic;
            if (GameApp.Interface.GetSystem<LocalGuideSystem>().HasSeen(topic))
            {
                return;
            }
            mPendingGuide = StartCoroutine(ShowFirstGuide(topic));
        }

        private IEnumerator ShowFirstGuide(GuideTopic topic)
        {
            // Waits one frame, then checks again that the host is active, the page still maps to
            // the same topic and the guide is still unseen.
            yield return null;
            if (isActiveAndEnabled && topic == CurrentGuideTopic
                && !GameApp.Interface.GetSystem<LocalGuideSystem>().HasSeen(topic))
            {
                UIPopUpGuide.Open(topic, this);
            }
            mPendingGuide = null;
        }

        private void CancelPendingGuide()
        {
            if (mPendingGuide != null)
            {
                StopCoroutine(mPendingGuide);
            }
            mPendingGuide = null;
        }

        /// <summary>
        /// Fades the chat and travel backdrops toward the new page. Chat to travel, or back, is a
        /// cross-fade that keeps both backdrops active; the first switch after open, or any switch
        /// while inactive, snaps instead. If either backdrop is fully opaque during a cross-fade,
        /// chat is pinned at 1 and only travel fades. For example, going from chat at 1 to travel
        /// fades travel to 1, then RestoreBackdropVisibility drops chat to 0 and hides it.
        /// </summary>
        private void PresentPageChange(UIMainNewPanelType previous)
        {
            bool crossFade = previous == UIMainNewPanelType.Chat && mCurrentPanel == UIMainNewPanelType.Travel
                || previous == UIMainNewPanelType.Travel && mCurrentPanel == UIMainNewPanelType.Chat;
            if (previous == UIMainNewPanelType.None || !isActiveAndEnabled)
            {
                RestorePagePresentation();
                return;
            }

            mPageBackdropTween?.Kill();
            bool chatVisible = mCurrentPanel == UIMainNewPanelType.Chat;
            bool travelVisible = mCurrentPanel == UIMainNewPanelType.Travel;
            // A backdrop is activated when it will be visible, or when it is still partly shown
            // from an earlier fade.
            if (crossFade || chatVisible || mChatBackdrop.alpha > 0f)
            {
                mChatBackdrop.gameObject.SetActive(true);
            }
            if (crossFade || travelVisible || mTravelBackdrop.alpha > 0f)
            {
                mTravelBackdrop.gameObject.SetActive(true);
            }
            bool preserveSharedBackdrop = crossFade
                && (mChatBackdrop.alpha >= 1f || mTravelBackdrop.alpha >= 1f);
            if (preserveSharedBackdrop)
            {
                // Keep the current content-attached background visible after moving it between pages.
                mChatBackdrop.alpha = 1f;
            }
            mPageBackdropTween = DOTween.Sequence().SetUpdate(true);
            if (!preserveSharedBackdrop)
            {
                mPageBackdropTween.Join(mChatBackdrop.DOFade(chatVisible || crossFade ? 1f : 0f,
                    mPageBackdropDuration).SetEase(Ease.OutCubic));
            }
            mPageBackdropTween.Join(mTravelBackdrop.DOFade(travelVisible ? 1f : 0f,
                mPageBackdropDuration).SetEase(Ease.OutCubic));
            // On completion, alpha and active state are snapped to the current page, which ends
            // any cross-fade with a single backdrop.
            mPageBackdropTween.OnComplete(() =>
            {
                mPageBackdropTween = null;
                RestoreBackdropVisibility();
            });
        }

        private void RestorePagePresentation()
        {
            // Used on hide and disable: it stops the backdrop fade, cancels the chat page entrance
            // and snaps both backdrops.
            mPageBackdropTween?.Kill();
            mPageBackdropTween = null;
            mChatPageEntrance.CancelAndRestore();
            RestoreBackdropVisibility();
        }

        private void RestoreBackdropVisibility()
        {
            bool chatVisible = mCurrentPanel == UIMainNewPanelType.Chat;
            bool travelVisible = mCurrentPanel == UIMainNewPanelType.Travel;
            mChatBackdrop.alpha = chatVisible ? 1f : 0f;
            mTravelBackdrop.alpha = travelVisible ? 1f : 0f;
            mChatBackdrop.gameObject.SetActive(chatVisible);
            mTravelBackdrop.gameObject.SetActive(travelVisible);
        }

        private IUnRegister mTarotChanged;

        private void InitializeTarotLogin()
        {
            mTarotChanged = GameApp.Interface.RegisterEvent<DesktopTarotLoginChangedEvent>(
                _ => RefreshTarotLogin());
        }

        private void OpenTarotLogin()
        {
            GameApp.Interface.SendCommand(new StartDesktopTarotLoginCommand());
        }

        private void RefreshTarotLogin()
        {
            var model = GameApp.Interface.GetModel<DesktopTarotLoginModel>();
            // A toast appears only once login is no longer active, a message exists and the host
            // is active.
            if (!model.Active && isActiveAndEnabled && !string.IsNullOrEmpty(model.Message))
            {
                GameApp.Interface.GetSystem<HintTopToastSystem>().Show(model.Message, 4f);
            }
        }

        private void DisposeTarotLogin()
        {
            mTarotChanged?.UnRegister();
            mTarotChanged = null;
        }

        /// <summary>
        /// Panels that share the desktop window with this host. GetWindowHost recognizes a page
        /// only through this set or the host itself.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<UIPanel> mWindowPages
            = new System.Collections.Generic.HashSet<UIPanel>();
        private UIPanel mActiveWindowPage;
        private bool mWindowMinimized;
        private bool mWindowModeEntered;
        /// <summary>
        /// mClosingWindow blocks activation, restore, minimize and repeated closing once
        /// CloseWindowPages has started. mWindowCloseRequested covers the exit motion before that
        /// point.
        /// </summary>
        private bool mClosingWindow;
        private bool mWindowCloseRequested;

        public UIPanel ActiveWindowPage => mActiveWindowPage;
        /// <summary>
        /// With a native window present, its transport's minimized flag wins over the local flag.
        /// </summary>
        public bool IsWindowMinimized => NativeUIKitWindow.Current != null
            ? NativeUIKitWindow.Current.Transport.IsMinimized
            : mWindowMinimized;

        public static UIMainNew GetWindowHost(UIPanel page)
        {
            var host = UIKit.GetPanel<UIMainNew>();
            // Returns null when the page is null or not part of the current host's window.
            return host != null && page != null && (page == host || host.mWindowPages.Contains(page)) ? host : null;
        }

        public static UIPanel ResolveWindowHost(UIPanel previousPanel)
        {
            // Falls back to the given panel itself when it is not part of the host's window.
            return GetWindowHost(previousPanel) ?? previousPanel;
        }

        public static void NotifyWindowPageShown(UIPanel page, UIPanel previousPanel)
        {
            // The previous panel is checked first, so a page opened from a window page joins that
            // window before it is registered.
            var host = GetWindowHost(previousPanel) ?? GetWindowHost(page);
            host?.ActivateWindowPage(page);
        }

        public static void NotifyWindowPageClosed(UIPanel page)
        {
            var host = GetWindowHost(page);
            if (host == null)
            {
                return;
            }
            // Removal does not choose a new active page; the slot is simply emptied.
            host.mWindowPages.Remove(page);
            if (host.mActiveWindowPage == page)
            {
                host.mActiveWindowPage = null;
            }
        }

        private void ActivateWindowPage(UIPanel page)
        {
            // Nothing is activated once closing has begun, and a new activation cancels a pending
            // close request.
            if (mClosingWindow || page == null)
            {
                return;
            }
            mWindowCloseRequested = false;
            ObviTroExitMotion.Restore(mActiveWindowPage);
            ObviTroExitMotion.Restore(page);

            UIPanel previousPage = mActiveWindowPage;
            mWindowPages.Add(page);
            mActiveWindowPage = page;
            mWindowMinimized = false;
            // A different previous page that is still active plays its exit motion and hides, so
            // only one page is shown at a time.
            if (previousPage != null && previousPage != page && previousPage.gameObject.activeSelf)
            {
                ObviTroExitMotion.Restore(GetPagePresentation(mCurrentPanel));
                ObviTroExitMotion.Play(previousPage, previousPage.Hide);
            }

            // Window mode is entered only once. The callbacks handed over are close, restore, the
            // minimize toggle and the desktop-shown handler.
            if (mWindowModeEntered)
            {
                return;
            }
            GameApp.Interface.GetSystem<PetWindowSystem>().EnterMainPanelWindowMode(
                CloseWindow, RestoreWindow, ToggleWindowMinimized, OnWindowDesktopShown);
            mWindowModeEntered = true;
        }

        public void MinimizeToTaskbar()
        {
            MinimizeWindow(sendToBackground: true);
        }

        private void MinimizeWindow(bool sendToBackground)
        {
            // A native window minimizes itself, and with sendToBackground false, as from
            // OnWindowDesktopShown, nothing happens.
            if (NativeUIKitWindow.Current != null)
            {
                if (sendToBackground)
                {
                    NativeUIKitWindow.Current.Minimize();
                }
                return;
            }
            // Ignored while closing, while a close is pending, when already minimized, or when no
            // page is active.
            if (mClosingWindow || mWindowCloseRequested || mWindowMinimized || mActiveWindowPage == null)
            {
                return;
            }
            mWindowMinimized = true;
            ObviTroExitMotion.Restore(GetPagePresentation(mCurrentPanel));
            UIPanel page = mActiveWindowPage;
            // The page hides only after its exit motion, and the background request comes after
            // the hide.
            ObviTroExitMotion.Play(page, () =>
            {
                page.Hide();
                if (sendToBackground)
                {
                    GameApp.Interface.GetSystem<PetWindowSystem>().SendWindowToBackground();
                }
            });
        }

        /// <summary>任务栏点击或顶栏模式切换使用的恢复通道。</summary>
        public void RestoreWindow()
        {
            // Shows the active page, or the host when none is set, brings it to the front and
            // activates the window.
            if (mClosingWindow)
            {
                return;
            }
            UIPanel page = mActiveWindowPage != null ? mActiveWindowPage : this;
            page.Show();
            page.transform.SetAsLastSibling();
            mWindowMinimized = false;
            GameApp.Interface.GetSystem<PetWindowSystem>().ActivateWindow();
        }

        private void ToggleWindowMinimized()
        {
            if (mWindowMinimized)
            {
                RestoreWindow();
            }
            else
            {
                MinimizeWindow(sendToBackground: true);
            }
        }

        private void OnWindowDesktopShown()
        {
            MinimizeWindow(sendToBackground: false);
        }

        public void HideWindow(System.Action onHidden = null)
        {
            // Unlike closing, hiding sets no flags, and after the exit motion it leaves window
            // mode, so the next activation enters it again.
            if (mClosingWindow || mWindowCloseRequested)
            {
                return;
            }
            ObviTroExitMotion.Restore(GetPagePresentation(mCurrentPanel));
            ObviTroExitMotion.Play(mActiveWindowPage, () =>
            {
                mActiveWindowPage?.Hide();
                mWindowMinimized = false;
                ExitWindowMode();
                onHidden?.Invoke();
            });
        }

        private void ExitWindowMode()
        {
            if (!mWindowModeEntered)
            {
                return;
            }
            mWindowModeEntered = false;
            GameApp.Interface.GetSystem<PetWindowSystem>().ExitMainPanelWindowMode();
        }

        public void CloseWindow()
        {
            if (mClosingWindow || mWindowCloseRequested)
            {
                return;
            }
            // The request flag blocks repeats during the exit motion, and CloseWindowImmediately
            // then does the real close.
            mWindowCloseRequested = true;
            ObviTroExitMotion.Restore(GetPagePresentation(mCurrentPanel));
            ObviTroExitMotion.Play(mActiveWindowPage, CloseWindowImmediately);
        }

        public void CloseWindowImmediately()
        {
            // Runs once, because CloseWindowPages sets mClosingWindow.
            if (mClosingWindow)
            {
                return;
            }
            CloseWindowPages();
            CloseSelf();
        }

        private void CloseWindowPages()
        {
            mClosingWindow = true;
            ExitWindowMode();
            // Iterates a copy so the set may change while pages close. The host itself is skipped,
            // because CloseSelf closes it afterwards.
            foreach (var page in new System.Collections.Generic.List<UIPanel>(mWindowPages))
            {
                if (page != null && page != this)
                {
                    UIKit.ClosePanel(page);
                }
            }
            mWindowPages.Clear();
            mActiveWindowPage = null;
            mWindowMinimized = false;
        }

        void ITopRightWidgetHost.MinimizeWidgetPanel(UIPanel controlledPanel)
        {
            // The controlled page becomes the active page first, so that page is the one
            // minimized.
            ActivateWindowPage(controlledPanel);
            MinimizeToTaskbar();
        }

        void ITopRightWidgetHost.CloseWidgetPanel(UIPanel controlledPanel)
        {
            CloseWindow();
        }

        /// <summary>唯一的主面板打开入口；以后再打开时恢复旧窗口并选中请求的页面。</summary>
        public static UIMainNew OpenMain(UIMainNewPanelType? page = null)
        {
            // When the panel already exists it is shown, and a null page keeps the current tab.
            var existing = UIKit.GetPanel<UIMainNew>();
            if (existing == null)
            {
                return UIKit.OpenPanel<UIMainNew>(new UIMainNewData { InitialPanel = page });
            }
            existing.Show();
            if (page.HasValue)
            {
                existing.RequestSwitchPanel(page.Value);
            }
            return existing;
        }

        private Coroutine mDeferredWindowReward;

        public void RequestDeferredTravelRewardPopup()
        {
            // Allows at most one pending request, and none while the host is inactive.
            if (!isActiveAndEnabled || mDeferredWindowReward != null)
            {
                return;
            }
            mDeferredWindowReward = StartCoroutine(ShowDeferredWindowReward());
        }

        private IEnumerator ShowDeferredWindowReward()
        {
            yield return null;
            mDeferredWindowReward = null;
            // If the guide popup is open, the request is made again when the guide closes.
            // Otherwise the reward popup shows only while the host itself is the active window
            // page.
            var guide = UIKit.GetPanel<UIPopUpGuide>();
            if (guide != null && guide.gameObject.activeInHierarchy)
            {
                guide.OnClosed(RequestDeferredTravelRewardPopup);
                yield break;
            }
            if (!isActiveAndEnabled || mActiveWindowPage != this)
            {
                yield break;
            }
            GameApp.Interface.GetSystem<PetTravelRewardNoticeSystem>()?.TryShowDeferredRewardPopup();
        }

        private void CancelDeferredWindowReward()
        {
            if (mDeferredWindowReward == null)
            {
                return;
            }
            StopCoroutine(mDeferredWindowReward);
            mDeferredWindowReward = null;
        }

        /// <summary>兼容旧边界调用，打开唯一主面板的设置页。</summary>
        public void OpenSettings()
        {
            // Same path as the settings button: open settings, then hide the host.
            OnSettingButtonClicked();
        }
    }
}
