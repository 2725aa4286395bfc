/*
 * Runs a pet chat panel in Unity with a scrolling message list, a text input, voice input, four
 * mode tabs and a small realtime call view. While a call is not idle, the call view replaces the
 * ordinary chat area. Message list and input work goes to a ChatPageController, and voice
 * recording goes to a ChatVoiceInputController; this component serves as host and view for both.
 * Awake builds the controllers, OnEnable wires the input and events, and OnDisable unhooks them
 * again. Mode switches run asynchronously through the skill chat system, guarded by a pending flag
 * and a version counter that drops stale completions. Avoidance changes go out as events, and
 * LateUpdate keeps the panel scaled and clamped inside the viewport.
 */
#define OBVITRO_DIAGNOSTIC_LOG

using QFramework;
using SuperScrollView;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Miss;

namespace QFramework.Example
{
	/// <summary>
	/// The voice view members (ApplyVoiceUi, IsTextInputFocusedAndSelected,
	/// IsPointerReleasedOverSpeakButton) are public. The page host members are implemented
	/// explicitly near the end, so callers only reach them through the interface.
	/// </summary>
	public class UIChatPanel : ViewController, IController, IChatVoiceInputView, IChatPageControllerHost
	{
		public const string Name = "UIChatPanel";
        /// <summary>
        /// Awake sets this cached instance only for the first panel to wake, so later panels do not
        /// replace it. Default fills it lazily with FindObjectOfType, and OnDestroy clears it only
        /// while it still points at this panel.
        /// </summary>
        private static UIChatPanel mDefault;

        private AIChatSystem mChatSystem;
        private SkillChatSystem mSkillChatSystem;
        private AITextChatStoreModel mChatStore;
        private ChatToolEntrySystem mChatToolEntrySystem;
        private ChatPageController mChatPageController;
        private ChatVoiceInputController mVoiceInputController;

        [SerializeField] private UISlideFadeEffect mVisibilityEffect;
        [SerializeField] private ObviTroVisibilityMotion mMemoHintMotion;
        [SerializeField, Min(0f)] private float mMemoHintSpacing = 12f;

        /// <summary>
        /// Attached in Awake with a factor of 0.648. LateUpdate retargets its FitBounds between
        /// Context and RealtimeCallRoot every frame, and ShowChatPanel sets it to Context before
        /// the panel becomes active.
        /// </summary>
        private DesktopUiScaleBinding mDesktopScale;
        /// <summary>
        /// A single four-corner buffer shared by both avoidance queries, so GetWorldCorners does
        /// not allocate a new array on every call. Unity fills it in the order bottom-left,
        /// top-left, top-right, bottom-right.
        /// </summary>
        private readonly Vector3[] mAvoidanceWorldCorners = new Vector3[4];
        private IUnRegister mSkillEquipChangedUnregister;
        private IUnRegister mSkillModeChangedUnregister;
        /// <summary>
        /// SelectMode sets this flag, and only the matching FinishModeSwitch or OnDisable clears
        /// it. While it is set, the send, speak and tab buttons, the call entry and the per-frame
        /// voice update are all blocked.
        /// </summary>
        private bool mSkillModeSwitchPending;
        /// <summary>
        /// Each mode request and each OnDisable increments this counter. A completion callback
        /// carries the value from when it was issued and is ignored if the counter has moved on
        /// since.
        /// </summary>
        private int mModeSwitchVersion;
        private bool mPanelInitialized;
        /// <summary>
        /// Holds the last avoidance value that was published. It starts false, so the first true is
        /// always sent. PublishAvoidanceState drops repeats, which means listeners only hear about
        /// real changes.
        /// </summary>
        private bool mLastAvoidanceActive;
        /// <summary>
        /// Records whether the voice UI is currently showing recording. It keeps the input field
        /// locked during RefreshSkillSwitchUi and lets the looping animation start or stop only
        /// when the state flips.
        /// </summary>
        private bool mRecordingVisual;
        /// <summary>
        /// Copied into the voice controller's initializer once in Awake. Changing it afterwards
        /// does not reach the controller.
        /// </summary>
        [SerializeField] private bool mEnableHoldToTalk = true;
        private SkillChatMode mDisplayedMode;
        /// <summary>
        /// The sign of x is ignored, because InitPanelPosition forces x toward the screen centre
        /// based on which side the pet is on. With a camera, the offset is multiplied by 108 times
        /// the desktop DPI scale in screen pixels; without one, it is added as raw local units.
        /// </summary>
        [SerializeField] private Vector2 OffsetToChatIcon;
        /// <summary>
        /// Each of the three colour arrays is indexed by ModeIndex: 0 is Normal, 1 is Skill1, 2 is
        /// Skill2 and 3 is Memo. Every array must keep at least four entries, because
        /// RefreshSkillSwitchUi and ApplyBubbleStyle index them directly.
        /// </summary>
        [SerializeField] private Color[] mModeColors = new Color[4];
        [SerializeField] private Color[] mModeTextColors = new Color[4];
        [SerializeField] private Color[] mModeInputColors = new Color[4];
        [SerializeField] private Sprite mMemoSelectedIcon;
        [SerializeField] private Sprite mMemoUnselectedIcon;

        public static UIChatPanel Default
        {
            get
            {
                if (mDefault == null)
                {
                    mDefault = FindObjectOfType<UIChatPanel>();
                }

                return mDefault;
            }
        }

		/// <summary>
		/// ShowChatPanel replaces this on each call. InitPanelPosition treats a zero ShowPosition
		/// as "no position given" and anchors to the pet node instead.
		/// </summary>
		private UIChatPanelData mData = new UIChatPanelData(default(Vector3));
		
		public RectTransform Context;
		public LoopListView2 ChatScrollerView;
		public Image ImgChatArea;
		public RectTransform VoicingInfoMask;
		public RectTransform VoiceAnimationItemL;
		public TextMeshProUGUI TmpVoicingTime;
		public Button BtnSpeak;
		public Image ImgSpeakOff;
		public Image ImgSpeakOn;
		public Button BtnSend;
		public TMP_InputField InputField;
        public Button BtnChat;
        public Button BtnPlanning;
        public Button BtnMemo;
        public Image IconMemo;
        public Button BtnFortune;
        public Button BtnClearVoice;
        public Image IconChat;
        public Image IconPlanning;
        public Image IconFortune;
        public Image ImgSkillBar;
        public Image ImgInputBackground;
        public Button BtnRealtimeCall, BtnCallMicrophone, BtnEndCall;
        public Image ImgCallMicOn, ImgCallMicOff;
        public RectTransform CallOrbRoot, RealtimeCallRoot, OrdinaryHistoryRoot;
        public TextMeshProUGUI TmpCallStatus;
        private AIRealtimeVoiceSystem mRealtimeCall;
        private VoiceCloudOrb mCallOrb;
        private bool mCallViewOpen, mCallSubscribed;

		/// <summary>
		/// The order of steps matters here. The page controller must exist before the voice
		/// controller, which receives its ShowConnectionPendingHint. Both must exist before
		/// EnsurePanelInitialized calls the voice controller's Initialize. OnEnable, which runs
		/// after Awake, uses both controllers without null checks.
		/// </summary>
		private void Awake()
		{   
            mDesktopScale = DesktopUiScaleBinding.Attach(this, 0.648f);
            if (mDefault == null)
            {
                mDefault = this;
            }

            mChatSystem = this.GetSystem<AIChatSystem>();
            mSkillChatSystem = this.GetSystem<SkillChatSystem>();
            mChatStore = this.GetModel<AITextChatStoreModel>();
            mChatToolEntrySystem = this.GetSystem<ChatToolEntrySystem>();
            // The controller looks the tool entry system up itself. This panel only uses the
            // tool entry system to decide avoidance.
            mChatPageController = new ChatPageController(
                this,
                mChatSystem,
                mChatStore,
                InputField,
                ChatScrollerView);
            // Routes bubble colouring back to this panel, so each bubble takes the colours of the
            // mode that is current when it is bound.
            mChatPageController.BindBubbleStyle = ApplyBubbleStyle;
            mChatPageController.UseStablePresentation = true;
            mChatPageController.Initialize();
            mChatPageController.ConfigureHint(mMemoHintMotion, mMemoHintSpacing);
            mVoiceInputController = new ChatVoiceInputController(
                mChatSystem,
                this,
                mChatPageController.ShowConnectionPendingHint)
            {
                EnableHoldToTalk = mEnableHoldToTalk
            };
            // ShowChatPanel calls this as well. The mPanelInitialized guard makes sure the button
            // listeners and the realtime call setup are added only once.
            EnsurePanelInitialized();
		}

		/// <summary>
		/// Reverses EnsurePanelInitialized. DisposeRealtimeCall drops the call subscription and the
		/// three call button listeners, and the remaining lines remove the mode and voice button
		/// listeners.
		/// </summary>
		private void OnDestroy()
		{
            DisposeRealtimeCall();
            mChatPageController?.Dispose();
            BtnSend?.onClick.RemoveListener(OnClickSendButton);
            BtnSpeak?.onClick.RemoveListener(OnClickSpeakButton);
            BtnChat?.onClick.RemoveListener(OnSelectChat);
            BtnPlanning?.onClick.RemoveListener(OnSelectPlanning);
            BtnFortune?.onClick.RemoveListener(OnSelectFortune);
            BtnMemo?.onClick.RemoveListener(OnSelectMemo);
            BtnClearVoice?.onClick.RemoveListener(OnCancelVoice);
            UnregisterSkillSwitchEvents();

            if (mDefault == this)
            {
                mDefault = null;
            }
        }

        /// <summary>
        /// Registration order has a reason. The submit listener is added before EnableRealtimeCall,
        /// so that if a call is already running, ApplyRealtimeCallView can remove it again. The tab
        /// UI is refreshed before ApplySkillChatDisplayFromContext chooses which conversation the
        /// list shows.
        /// </summary>
        private void OnEnable()
        {
            GameApp.Interface.SendEvent<PetChatPanelVisibleChangedEvent>(new PetChatPanelVisibleChangedEvent
            {
                IsVisible = true
            });
            mChatPageController.OnPageEnabled(string.Empty);
            // onValidateInput is a plain delegate field, so this subscription must be matched by
            // the subtraction in OnDisable. Otherwise every re-enable would add another validator.
            InputField.onValidateInput += mChatPageController.ValidateChatInput;
            InputField.onSubmit.AddListener(mChatPageController.OnChatInputSubmit);
            this.RegisterEvent<AIChatMessageAddedEvent>(OnChatMessageAdded);
            this.RegisterEvent<AIChatMessageUpdatedEvent>(OnChatMessageUpdated);
            this.RegisterEvent<AIChatSessionResetEvent>(OnChatSessionReset);
            this.RegisterEvent<ChatToolEntryAddedEvent>(OnChatToolEntryChanged);
            this.RegisterEvent<ChatToolEntryUpdatedEvent>(OnChatToolEntryChanged);
            this.RegisterEvent<ChatToolEntryRemovedEvent>(OnChatToolEntryChanged);
            this.RegisterEvent<ChatToolEntriesResetEvent>(OnChatToolEntriesReset);
            // All three voice events go straight to the voice controller. OnDisable unregisters
            // them with the same method groups.
            this.RegisterEvent<AIVoiceInputStateChangedEvent>(mVoiceInputController.OnVoiceInputStateChanged);
            this.RegisterEvent<AIMicrophoneSnapshotChangedEvent>(mVoiceInputController.OnMicrophoneSnapshotChanged);
            this.RegisterEvent<AILocalVoiceReadyStateChangedEvent>(mVoiceInputController.OnLocalVoiceReadyStateChanged);
            RegisterSkillSwitchEvents();
            mVoiceInputController?.OnPanelEnabled();
            RefreshSkillSwitchUi();
            ApplySkillChatDisplayFromContext();
            RefreshAvoidanceState();
            EnableRealtimeCall();
        }

        /// <summary>
        /// The call view is closed first so the ordinary view is restored before the handlers are
        /// detached. Publishing false here also resets mLastAvoidanceActive, so the next enable can
        /// publish true again.
        /// </summary>
        private void OnDisable()
        {
            DisableRealtimeCall();
            GameApp.Interface.SendEvent<PetChatPanelVisibleChangedEvent>(new PetChatPanelVisibleChangedEvent
            {
                IsVisible = false
            });
            PublishAvoidanceState(false);
            // 2026-05-16: 旋转/显隐中断模式请求时取消旧请求，避免重新显示后继续切换已经不可见的模式。
            mModeSwitchVersion++;
            mSkillModeSwitchPending = false;
            mChatPageController.OnPageDisabled();
            // The null check guards against a missing input field during teardown, even though
            // OnEnable subscribes without one.
            if (InputField != null)
            {
                InputField.onValidateInput -= mChatPageController.ValidateChatInput;
                InputField.onSubmit.RemoveListener(mChatPageController.OnChatInputSubmit);
            }
            this.UnRegisterEvent<AIChatMessageAddedEvent>(OnChatMessageAdded);
            this.UnRegisterEvent<AIChatMessageUpdatedEvent>(OnChatMessageUpdated);
            this.UnRegisterEvent<AIChatSessionResetEvent>(OnChatSessionReset);
            this.UnRegisterEvent<ChatToolEntryAddedEvent>(OnChatToolEntryChanged);
            this.UnRegisterEvent<ChatToolEntryUpdatedEvent>(OnChatToolEntryChanged);
            this.UnRegisterEvent<ChatToolEntryRemovedEvent>(OnChatToolEntryChanged);
            this.UnRegisterEvent<ChatToolEntriesResetEvent>(OnChatToolEntriesReset);
            this.UnRegisterEvent<AIVoiceInputStateChangedEvent>(mVoiceInputController.OnVoiceInputStateChanged);
            this.UnRegisterEvent<AIMicrophoneSnapshotChangedEvent>(mVoiceInputController.OnMicrophoneSnapshotChanged);
            this.UnRegisterEvent<AILocalVoiceReadyStateChangedEvent>(mVoiceInputController.OnLocalVoiceReadyStateChanged);
            UnregisterSkillSwitchEvents();
            mVoiceInputController?.OnPanelDisabled();
        }

        /// <summary>
        /// The voice controller only ticks when no mode switch is pending and no call view is open,
        /// so recording cannot move forward under those screens. The call orb and status still
        /// update every frame.
        /// </summary>
        private void Update()
        {
            mChatPageController.Update();

            if (!mSkillModeSwitchPending && !mCallViewOpen)
            {
                mVoiceInputController?.Update();
            }
            UpdateRealtimeCall();
        }

        private void LateUpdate()
        {
            // Clamps whichever area is on screen: the call root while the call view is open and
            // present, otherwise Context.
            RectTransform fitBounds = mCallViewOpen && RealtimeCallRoot != null ? RealtimeCallRoot : Context;
            if (mDesktopScale != null)
            {
                mDesktopScale.FitBounds = fitBounds;
                mDesktopScale.Refresh();
            }
            // The edge margin is 8 pixels times the desktop DPI scale; for example, a scale of 1.5
            // gives a 12-pixel margin.
            PetUiScreenUtility.ClampToViewport(
                fitBounds,
                transform,
                PetUiScreenUtility.ResolveCanvasCameraOrMain(fitBounds),
                8f * ObviTro.NativeWindows.WindowDisplayMetrics.DesktopDpiScale);
        }

        /// <summary>
        /// The send button is shared with voice input. If the voice controller takes the press
        /// (TrySendVoiceFromSendButton returns true), no text is sent.
        /// </summary>
        private void OnClickSendButton()
        {
            if (mCallViewOpen || mSkillModeSwitchPending) return;
            if (mVoiceInputController != null && mVoiceInputController.TrySendVoiceFromSendButton())
            {
                return;
            }

            mChatPageController.SendCurrentInput();
        }

        private void OnClickSpeakButton()
        {
            if (!mCallViewOpen && !mSkillModeSwitchPending) mVoiceInputController?.OnVoiceButtonClicked();
        }

        /// <summary>
        /// Reuses the controller's disable path to stop any voice input, then SyncFromSystem
        /// redraws the voice UI from the chat system's current state.
        /// </summary>
        private void OnCancelVoice()
        {
            mVoiceInputController?.OnPanelDisabled();
            mVoiceInputController?.SyncFromSystem();
        }

        /// <summary>
        /// The tabs map as follows: Chat to Normal, Planning to Skill1, Fortune to Skill2 and Memo
        /// to Memo.
        /// </summary>
        private void OnSelectChat() => SelectMode(SkillChatMode.Normal);

        private void OnSelectPlanning() => SelectMode(SkillChatMode.Skill1);

        private void OnSelectFortune() => SelectMode(SkillChatMode.Skill2);

        private void OnSelectMemo() => SelectMode(SkillChatMode.Memo);

        private void OnApplicationFocus(bool focused)
        {
            mVoiceInputController?.OnApplicationFocusChanged(focused);
        }
		
		/// <summary>
		/// A null argument falls back to a zero position, which anchors the panel at the pet.
		/// PrepareForReposition runs before SetActive (which triggers OnEnable) and before
		/// InitPanelPosition moves the rect; only after that does the show effect play.
		/// </summary>
		public void ShowChatPanel(UIChatPanelData uiData = null)
		{
			mData = uiData ?? new UIChatPanelData(default(Vector3));
			EnsurePanelInitialized();
			if (mDesktopScale != null)
			{
				mDesktopScale.FitBounds = Context;
				mDesktopScale.Refresh();
			}
			mVisibilityEffect.PrepareForReposition();
			gameObject.SetActive(true);
			InitPanelPosition();
			mChatPageController.RefreshList(true);
			mVisibilityEffect.PlayShow();
		}

		/// <summary>
		/// With immediate set, the hide always runs. The animated hide only plays if the object is
		/// still active.
		/// </summary>
		public void HideChatPanel(bool immediate = false)
		{
			if (immediate)
			{
				mVisibilityEffect.HideImmediate();
				return;
			}

			if (gameObject.activeSelf)
			{
				mVisibilityEffect.PlayHide();
			}
		}

		/// <summary>
		/// Rebuilds the layout first so the rect matches content added this frame. The top is the
		/// larger y of corners 1 and 2 (top-left and top-right), which also holds if the rect is
		/// rotated.
		/// </summary>
		public bool TryGetTopWorldY(out float topWorldY)
		{
			topWorldY = 0f;
			if (!TryGetAvoidancePanelRectTransform(out RectTransform panelRectTransform))
			{
				return false;
			}

			if (Context != null)
			{
				LayoutRebuilder.ForceRebuildLayoutImmediate(Context);
			}
			panelRectTransform.ForceUpdateRectTransforms();
			panelRectTransform.GetWorldCorners(mAvoidanceWorldCorners);
			topWorldY = Mathf.Max(mAvoidanceWorldCorners[1].y, mAvoidanceWorldCorners[2].y);
			return true;
		}

		/// <summary>
		/// Uses the same rect choice and forced layout as TryGetTopWorldY, then projects it to
		/// screen space through the canvas camera, falling back to the main camera.
		/// </summary>
		public bool TryGetAvoidanceScreenBounds(out Rect screenBounds)
		{
			screenBounds = default;
			if (!TryGetAvoidancePanelRectTransform(out RectTransform panelRectTransform)) return false;
			if (Context != null) LayoutRebuilder.ForceRebuildLayoutImmediate(Context);
			panelRectTransform.ForceUpdateRectTransforms();
			return PetUiScreenUtility.TryGetScreenBoundsAsRect(
				panelRectTransform, PetUiScreenUtility.ResolveCanvasCameraOrMain(panelRectTransform), mAvoidanceWorldCorners, out screenBounds);
		}

		/// <summary>
		/// Reports nothing while the panel should not affect avoidance or is inactive. Otherwise it
		/// picks the call root when the call view is open, then Context, then the panel's own
		/// RectTransform.
		/// </summary>
		private bool TryGetAvoidancePanelRectTransform(out RectTransform panelRectTransform)
		{
			panelRectTransform = null;
			if (!ShouldAffectPetUiAvoidance() || !gameObject.activeInHierarchy)
			{
				return false;
			}

			panelRectTransform = mCallViewOpen && RealtimeCallRoot != null
				? RealtimeCallRoot
				: Context != null ? Context : transform as RectTransform;
			return panelRectTransform != null;
		}

		/// <summary>
		/// A worked case: with the pet drawn at screen x 1200 on a 1920-wide screen, isRightSide is
		/// true and the pivot becomes bottom-right. With OffsetToChatIcon (0.5, 0.2) and a DPI
		/// scale of 1, the anchor shifts by (-54, 21.6) pixels, so the panel opens up and to the
		/// left of the pet.
		/// </summary>
		private void InitPanelPosition()
		{
			RectTransform panelRect = transform as RectTransform;
			if (panelRect == null)
			{
				return;
			}

			Vector3 showPos = mData.ShowPosition;
			// Zero stands for an unset position, so a panel requested exactly at the world origin
			// is also moved to the pet.
			if (showPos == Vector3.zero && SceneController.Default != null && SceneController.Default.PetNode != null)
			{
				showPos = SceneController.Default.PetNode.position;
			}

			Vector3 petWorldPos = SceneController.Default != null && SceneController.Default.PetNode != null
				? SceneController.Default.PetNode.position
				: showPos;
			bool isRightSide = false;
            if (Camera.main != null)
            {
                Vector3 petScreenPos = Camera.main.WorldToScreenPoint(petWorldPos);
                // The side decision always uses the main camera and the pet position, even when
                // showPos came from the caller.
                isRightSide = petScreenPos.x > Screen.width * 0.5f;
            }

			Vector2 offsetToChatIcon = OffsetToChatIcon;

            if (isRightSide)
            {
                panelRect.pivot = new Vector2(1, 0);
                offsetToChatIcon.x = -Mathf.Abs(offsetToChatIcon.x);
            }
            else
            {
                panelRect.pivot = new Vector2(0, 0);
                offsetToChatIcon.x = Mathf.Abs(offsetToChatIcon.x);
            }

			// Three placement paths follow: through the canvas camera's screen space, through the
			// parent's local space with an unscaled offset, or by moving the transform itself.
			Camera canvasCamera = PetUiScreenUtility.ResolveCanvasCameraOrMain(panelRect);
			if (canvasCamera != null)
			{
				Vector3 anchorScreenPos = canvasCamera.WorldToScreenPoint(showPos);
				anchorScreenPos += (Vector3)(offsetToChatIcon * (108f * ObviTro.NativeWindows.WindowDisplayMetrics.DesktopDpiScale));
				panelRect.position = canvasCamera.ScreenToWorldPoint(anchorScreenPos);
			}
			else if (panelRect.parent is RectTransform parentRect)
			{
				Vector3 localPoint = parentRect.InverseTransformPoint(showPos);
				panelRect.anchoredPosition = new Vector2(localPoint.x, localPoint.y) + offsetToChatIcon;
			}
			else
			{
				transform.position = showPos;
				panelRect.anchoredPosition = offsetToChatIcon;
			}
		}

        /// <summary>
        /// Called from both Awake and ShowChatPanel. Unlike the other buttons, BtnMemo is used
        /// without a null check.
        /// </summary>
        private void EnsurePanelInitialized()
        {
            if (mPanelInitialized)
            {
                return;
            }

            BtnSend?.onClick.AddListener(OnClickSendButton);
            BtnSpeak?.onClick.AddListener(OnClickSpeakButton);
            BtnChat?.onClick.AddListener(OnSelectChat);
            BtnPlanning?.onClick.AddListener(OnSelectPlanning);
            BtnFortune?.onClick.AddListener(OnSelectFortune);
            BtnMemo.onClick.AddListener(OnSelectMemo);
            BtnClearVoice?.onClick.AddListener(OnCancelVoice);
            mVoiceInputController?.Initialize();
            InitializeRealtimeCall();
            mPanelInitialized = true;
        }

        /// <summary>
        /// Called after every chat or tool entry change, because the first message or entry can
        /// switch avoidance on.
        /// </summary>
        private void RefreshAvoidanceState()
        {
            PublishAvoidanceState(ShouldAffectPetUiAvoidance());
        }

        private void PublishAvoidanceState(bool isAvoidanceActive)
        {
            if (mLastAvoidanceActive == isAvoidanceActive)
            {
                return;
            }

            mLastAvoidanceActive = isAvoidanceActive;
            GameApp.Interface.SendEvent<PetChatPanelAvoidanceChangedEvent>(new PetChatPanelAvoidanceChangedEvent
            {
                IsAvoidanceActive = isAvoidanceActive
            });
        }

        /// <summary>
        /// Avoidance applies only while the panel is active and enabled, and either the call view
        /// is open or there is something to show: stored messages, or tool entries for the current
        /// conversation key.
        /// </summary>
        private bool ShouldAffectPetUiAvoidance()
        {
            return isActiveAndEnabled &&
                   gameObject.activeInHierarchy &&
                   (mCallViewOpen ||
                   ((mChatStore != null && mChatStore.HasDisplayMessages()) ||
                    (mChatToolEntrySystem != null && mChatToolEntrySystem.HasDisplayEntries(mChatStore?.CurrentConversationKey))));
        }

        /// <summary>
        /// Unregistering first means repeated enables never leave two handlers on the same event. A
        /// mode change from elsewhere cancels voice input only when the new mode differs from the
        /// one last drawn.
        /// </summary>
        private void RegisterSkillSwitchEvents()
        {
            UnregisterSkillSwitchEvents();
            mSkillEquipChangedUnregister = this.RegisterEvent<SkillChatEquipChangedEvent>(_ => RefreshSkillSwitchUi());
            mSkillModeChangedUnregister = this.RegisterEvent<SkillChatModeChangedEvent>(_ => { if (mDisplayedMode != GetCurrentSkillChatMode()) OnCancelVoice(); ApplySkillChatDisplayFromContext(); RefreshSkillSwitchUi(); });
        }

        private void UnregisterSkillSwitchEvents()
        {
            mSkillEquipChangedUnregister?.UnRegister();
            mSkillModeChangedUnregister?.UnRegister();
            mSkillEquipChangedUnregister = null;
            mSkillModeChangedUnregister = null;
        }

        /// <summary>
        /// Rejects the request during a call, during another pending switch, or when the mode is
        /// already current. The pending flag and version are set before TryApplyChatMode, so even a
        /// callback that fires synchronously matches the captured version. RefreshSkillSwitchUi
        /// then disables the tabs while the switch is in flight.
        /// </summary>
        private void SelectMode(SkillChatMode mode)
        {   
            if (mCallViewOpen || mSkillModeSwitchPending || mSkillChatSystem == null) return;
            if (mode == GetCurrentSkillChatMode()) return;
            OnCancelVoice();
            mSkillModeSwitchPending = true;
            int version = ++mModeSwitchVersion;
            RefreshSkillSwitchUi();
            mSkillChatSystem.TryApplyChatMode(
                mode,
                () => FinishModeSwitch(version),
                error => FinishModeSwitch(version, error));
        }

        /// <summary>
        /// Does nothing if the panel is disabled or a newer request or OnDisable has moved the
        /// version on. The error path still redraws, so after a failed switch the tabs show
        /// whatever mode the system reports.
        /// </summary>
        private void FinishModeSwitch(int version, string error = null)
        {
            if (!isActiveAndEnabled || version != mModeSwitchVersion)
            {
                return;
            }

            mSkillModeSwitchPending = false;
            ApplySkillChatDisplayFromContext();
            RefreshSkillSwitchUi();
            if (!string.IsNullOrWhiteSpace(error))
            {
                // Only a non-blank error is shown, as a top toast with a duration argument of 2.
                this.GetSystem<HintTopToastSystem>()?.Show(error, 2f);
            }
        }

        private SkillChatMode GetCurrentSkillChatMode()
        {
            return mSkillChatSystem == null ? SkillChatMode.Normal : mSkillChatSystem.GetCurrentMode();
        }

        /// <summary>
        /// The hint only applies in Memo mode outside a call.
        /// </summary>
        public void ShowMemoHint()
        {
            if (!mCallViewOpen && GetCurrentSkillChatMode() == SkillChatMode.Memo)
            {
                mChatPageController.ShowHint();
            }
        }

        /// <summary>
        /// Any mode other than Memo, Skill2 or Skill1 maps to index 0, the Normal slot.
        /// </summary>
        private static int ModeIndex(SkillChatMode mode) => mode == SkillChatMode.Memo ? 3 : mode == SkillChatMode.Skill2 ? 2 : mode == SkillChatMode.Skill1 ? 1 : 0;

        /// <summary>
        /// mDisplayedMode is saved here so the mode-changed handler can tell whether the mode
        /// really moved. The refresh ends with SyncFromSystem, which may call back into
        /// ApplyVoiceUi and update the voice controls again.
        /// </summary>
        private void RefreshSkillSwitchUi()
        {
            mDisplayedMode = GetCurrentSkillChatMode();
            RefreshRealtimeCallEntry();
            int selectedIndex = ModeIndex(mDisplayedMode);
            Color accent = mModeColors[selectedIndex], ink = mModeTextColors[selectedIndex];
            ApplyTab(BtnChat, IconChat, selectedIndex == 0, accent, ink);
            ApplyTab(BtnPlanning, IconPlanning, selectedIndex == 1, accent, ink);
            ApplyTab(BtnFortune, IconFortune, selectedIndex == 2, accent, ink);
            ApplyTab(BtnMemo, IconMemo, selectedIndex == 3, accent, ink);
            // The memo tab shows selection by swapping its sprite and stays white, overriding the
            // icon tint that ApplyTab just set.
            IconMemo.sprite = selectedIndex == 3 ? mMemoSelectedIcon : mMemoUnselectedIcon;
            IconMemo.color = Color.white;
            if (ImgInputBackground != null) ImgInputBackground.color = mModeInputColors[selectedIndex];
            if (ImgSkillBar != null) ImgSkillBar.color = mModeInputColors[selectedIndex];
            // The send button is always tinted with the current mode's accent and is disabled
            // during a call or a pending switch.
            if (BtnSend != null) { BtnSend.targetGraphic.color = accent; BtnSend.interactable = !mCallViewOpen && !mSkillModeSwitchPending; }
            if (InputField != null) { InputField.textComponent.color = ink; InputField.interactable = !mCallViewOpen && !mSkillModeSwitchPending && !mRecordingVisual; }
            mVoiceInputController?.SyncFromSystem();
        }

        /// <summary>
        /// The selected tab gets the accent background and a white icon. Unselected tabs get a
        /// white background and an icon in the selected mode's ink colour.
        /// </summary>
        private void ApplyTab(Button button, Image icon, bool selected, Color accent, Color ink)
        {
            if (button != null) { button.interactable = !mCallViewOpen && !mSkillModeSwitchPending; button.targetGraphic.color = selected ? accent : Color.white; }
            if (icon != null) icon.color = selected ? Color.white : ink;
        }

        /// <summary>
        /// User bubbles are white with the mode's text colour. Bubbles of every other role use the
        /// mode colour with white text. The mode is read when the bubble is bound, so older bubbles
        /// keep their colours until they are rebound.
        /// </summary>
        private void ApplyBubbleStyle(ChatBubbleItem bubble, ChatMessageData message)
        {
            int i = ModeIndex(GetCurrentSkillChatMode());
            bool user = message.Role == ChatRole.User;
            bubble.SetColors(user ? Color.white : mModeColors[i], user ? mModeTextColors[i] : Color.white);
        }

        /// <summary>
        /// Without a skill system, the panel behaves as Normal mode. A context with a skill and an
        /// item displays that item's conversation key, otherwise "normal". The scope follows the
        /// mode, and the list is then refreshed.
        /// </summary>
        private void ApplySkillChatDisplayFromContext()
        {
            SkillChatContext context = mSkillChatSystem != null
                ? mSkillChatSystem.GetCurrentContext()
                : new SkillChatContext
                {
                    Mode = SkillChatMode.Normal
                };
            string conversationKey = context.HasSkill && context.Item != null
                ? ChatConversationKeys.ForSkill(context.Item.ItemId)
                : "normal";
            ChatScope scope = context.Mode == SkillChatMode.Skill1
                ? ChatScope.Skill1
                : context.Mode == SkillChatMode.Skill2
                    ? ChatScope.Skill2
                    : context.Mode == SkillChatMode.Memo ? ChatScope.Memo : ChatScope.Normal;
            mChatPageController?.SetDisplayConversation(conversationKey, scope);
            mChatPageController?.RefreshList(false);
        }

        public bool IsTextInputFocusedAndSelected() => InputField != null && InputField.isFocused && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == InputField.gameObject;
        /// <summary>
        /// Tests the release position against the speak button rect using the camera that received
        /// the press, so releasing outside the button counts as a miss.
        /// </summary>
        public bool IsPointerReleasedOverSpeakButton(BaseEventData eventData)
        {
            return BtnSpeak != null && eventData is PointerEventData pointerEventData &&
                   RectTransformUtility.RectangleContainsScreenPoint(
                       BtnSpeak.transform as RectTransform, pointerEventData.position, pointerEventData.pressEventCamera);
        }

        /// <summary>
        /// Recording is shown only when the send button's visual state is Voice and no call is
        /// open. The timer floors the elapsed seconds and clamps them at zero: 7.9 seconds gives
        /// "07 s" and 125.2 seconds gives "125 s".
        /// </summary>
        public void ApplyVoiceUi(ChatVoiceInputUiState state)
        {
            bool recording = !mCallViewOpen && state.SendButtonVisualState == ChatSendButtonVisualState.Voice;
            if (BtnSpeak != null) BtnSpeak.interactable = !mCallViewOpen && state.CanInteractWithVoiceButton && !mSkillModeSwitchPending;
            if (InputField != null) InputField.interactable = !mCallViewOpen && !recording && !mSkillModeSwitchPending;
            if (TmpVoicingTime != null) TmpVoicingTime.text = recording ? Mathf.Max(0, Mathf.FloorToInt(mChatSystem.GetVoiceInputElapsedSeconds())).ToString("00") + " s" : string.Empty;
            SetVisible(VoicingInfoMask, recording); SetVisible(ImgSpeakOff, !recording); SetVisible(ImgSpeakOn, recording);
            // The animation is started or stopped only when the recording state flips, which lets
            // it loop instead of restarting every frame.
            if (recording != mRecordingVisual) { mRecordingVisual = recording; SetVoiceAnimationActive(VoiceAnimationItemL, recording); }
        }

        /// <summary>
        /// Skips SetActive when the object is already in the requested state, avoiding redundant
        /// activation calls from code that runs every frame.
        /// </summary>
        private static void SetVisible(Component component, bool visible) { if (component != null && component.gameObject.activeSelf != visible) component.gameObject.SetActive(visible); }

        /// <summary>
        /// 录音点开始后不再每帧重复 Play，否则所有 Animation 会被强制倒回起点，
        /// 进而表现为动效不会间隔播放。
        /// </summary>
        private static void SetVoiceAnimationActive(RectTransform item, bool active)
        {
            if (item == null)
            {
                return;
            }

            item.gameObject.SetActive(active);
            Animation animation = item.GetComponent<Animation>();
            if (animation == null)
            {
                return;
            }

            // 重新进入录音态时 active 会从 false -> true，下面的 Play() 就是那次新起点。
            // 不要用每帧 Play()，否则会不断把当前循环重置到起点。
            if (!active)
            {
                animation.Stop();
                return;
            }

            animation.wrapMode = WrapMode.Loop;
            if (animation.clip != null && animation[animation.clip.name] != null)
            {
                animation[animation.clip.name].wrapMode = WrapMode.Loop;
            }

            // 只有从“结束态”切回“录音态”时才播放；正在录音时 isPlaying 为 true，
            // 会直接跳过，保持动画自然循环。
            if (!animation.isPlaying)
            {
                animation.Play();
            }
        }

        /// <summary>
        /// The panel supplies no separate layout root to the page controller.
        /// </summary>
        RectTransform IChatPageControllerHost.ChatPageLayoutRoot => null;
        bool IChatPageControllerHost.IsChatPageActiveAndEnabled => isActiveAndEnabled;

        /// <summary>
        /// Coroutines run on this MonoBehaviour, so they stop when the panel object is deactivated.
        /// </summary>
        Coroutine IChatPageControllerHost.StartChatPageCoroutine(System.Collections.IEnumerator routine)
        {
            return StartCoroutine(routine);
        }

        void IChatPageControllerHost.StopChatPageCoroutine(Coroutine coroutine)
        {
            StopCoroutine(coroutine);
        }

        /// <summary>
        /// Forwards the change to the page controller first, then re-checks avoidance because the
        /// message count may have changed.
        /// </summary>
        private void OnChatMessageAdded(AIChatMessageAddedEvent e)
        {
            mChatPageController.OnChatMessageAdded(e);
            RefreshAvoidanceState();
        }

        private void OnChatMessageUpdated(AIChatMessageUpdatedEvent e)
        {
            mChatPageController.OnChatMessageUpdated(e);
            RefreshAvoidanceState();
        }

        private void OnChatSessionReset(AIChatSessionResetEvent e)
        {
            mChatPageController.OnChatSessionReset(e);
            RefreshAvoidanceState();
        }

        /// <summary>
        /// Tool entry changes do not touch the list here; they only affect whether avoidance is
        /// active.
        /// </summary>
        private void OnChatToolEntryChanged(ChatToolEntryAddedEvent e) => RefreshAvoidanceState();
        private void OnChatToolEntryChanged(ChatToolEntryUpdatedEvent e) => RefreshAvoidanceState();
        private void OnChatToolEntryChanged(ChatToolEntryRemovedEvent e) => RefreshAvoidanceState();
        private void OnChatToolEntriesReset(ChatToolEntriesResetEvent e) => RefreshAvoidanceState();

        /// <summary>
        /// Supplies the architecture that the GetSystem, GetModel, RegisterEvent and SendEvent
        /// extension calls in this class resolve against.
        /// </summary>
        public IArchitecture GetArchitecture()
        {
            return GameApp.Interface;
        }

        /// <summary>
        /// Runs once through EnsurePanelInitialized. Because mCallSubscribed is still false at that
        /// point, the refresh always leaves the call view closed and only sets initial visibility.
        /// </summary>
        private void InitializeRealtimeCall()
        {
            mRealtimeCall = this.GetSystem<AIRealtimeVoiceSystem>();
            mCallOrb = CallOrbRoot != null ? CallOrbRoot.GetComponent<VoiceCloudOrb>() : null;
            BtnRealtimeCall?.onClick.AddListener(EnterRealtimeCall);
            BtnCallMicrophone?.onClick.AddListener(ToggleRealtimeMicrophone);
            BtnEndCall?.onClick.AddListener(ExitRealtimeCall);
            RefreshRealtimeCall();
        }
        /// <summary>
        /// The mCallSubscribed flag keeps the Changed handler from being attached twice. The
        /// refresh right after subscribing opens the call view if a call is already running.
        /// </summary>
        private void EnableRealtimeCall()
        {
            if (mRealtimeCall == null || mCallSubscribed) return;
            mRealtimeCall.Changed += RefreshRealtimeCall;
            mCallSubscribed = true;
            RefreshRealtimeCall();
        }
        /// <summary>
        /// Closing the view goes through RestoreOrdinaryChatView, which re-adds the submit listener
        /// only while the panel is active and enabled.
        /// </summary>
        private void DisableRealtimeCall()
        {
            if (mCallSubscribed) { mRealtimeCall.Changed -= RefreshRealtimeCall; mCallSubscribed = false; }
            ApplyRealtimeCallView(false);
        }
        private void DisposeRealtimeCall()
        {
            DisableRealtimeCall();
            BtnRealtimeCall?.onClick.RemoveListener(EnterRealtimeCall);
            BtnCallMicrophone?.onClick.RemoveListener(ToggleRealtimeMicrophone);
            BtnEndCall?.onClick.RemoveListener(ExitRealtimeCall);
        }
        /// <summary>
        /// The call entry button is blocked while a mode switch is pending. The orb receives the
        /// output level only while the call is connected and speaking; otherwise its level is zero.
        /// </summary>
        private void UpdateRealtimeCall()
        {
            if (BtnRealtimeCall != null) BtnRealtimeCall.interactable = !mSkillModeSwitchPending;
            if (!mCallViewOpen || mRealtimeCall == null) return;
            RefreshRealtimeCallStatus();
            bool speaking = mRealtimeCall.IsConnected && mRealtimeCall.Activity == ObviTro.RealtimeVoice.Activity.Speaking;
            mCallOrb?.SetSpeaking(speaking);
            mCallOrb?.SetVoiceLevel(speaking ? mRealtimeCall.OutputLevel : 0f);
        }
        /// <summary>
        /// The diagnostic line is written before any check, so rejected clicks are logged too. The
        /// checks then run in order: panel state, system and Memo mode, call view parts, feature
        /// flag, text chat connection, then the call start itself.
        /// </summary>
        private void EnterRealtimeCall()
        {
            Miss.LogUtilits.LogDiagnostic(
                "[RealtimeVoice] stage=entry_clicked source=pet_chat " +
                "active=" + isActiveAndEnabled + " view_open=" + mCallViewOpen +
                " switching=" + mSkillModeSwitchPending +
                " system_ready=" + (mRealtimeCall != null));

            if (!isActiveAndEnabled || mCallViewOpen || mSkillModeSwitchPending)
            {
                return;
            }
            // Memo mode has no call entry, matching RefreshRealtimeCallEntry, which hides the
            // button in that mode.
            if (mRealtimeCall == null || GetCurrentSkillChatMode() == SkillChatMode.Memo) return;
            if (mCallOrb == null || BtnCallMicrophone == null || BtnEndCall == null || TmpCallStatus == null)
            {
                this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("chat.smallCallPanelMissing"), 2f);
                return;
            }
            if (!mRealtimeCall.IsFeatureEnabled)
            {
                this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("chat.callUnavailable"), 2f);
                return;
            }
            if (!mChatSystem.IsTextChatConnected)
            {
                mChatPageController.ShowConnectionPendingHint();
                return;
            }
            // On failure, a Closing status shows the call-ending text, otherwise the system's last
            // error, and an empty error falls back to the generic start failure text.
            if (!mRealtimeCall.SetCallMode(true))
            {
                string failure = mRealtimeCall.Status == ObviTro.RealtimeVoice.Lifecycle.Closing
                    ? LanKit.GetLan("chat.callEnding")
                    : mRealtimeCall.LastError;
                this.GetSystem<HintTopToastSystem>()?.Show(
                    string.IsNullOrEmpty(failure) ? LanKit.GetLan("chat.callStartFailed") : failure,
                    2f);
            }
            // Refreshes even after a failure. The view only opens once the system's status has
            // left Idle.
            RefreshRealtimeCall();
        }
        /// <summary>
        /// Opening the view cancels voice input, removes the submit listener so Enter cannot send
        /// text behind the call view, and drops input focus. The flag is set before
        /// RefreshSkillSwitchUi so the tabs and send button disable.
        /// </summary>
        private void ApplyRealtimeCallView(bool open)
        {
            if (mCallViewOpen == open) return;
            if (open)
            {
                OnCancelVoice();
                InputField.onSubmit.RemoveListener(mChatPageController.OnChatInputSubmit);
                InputField.DeactivateInputField();
                mCallViewOpen = true;
                RefreshSkillSwitchUi();
                RefreshAvoidanceState();
            }
            else RestoreOrdinaryChatView();
        }
        /// <summary>
        /// The view closes through RefreshRealtimeCall once the system reports Idle again.
        /// </summary>
        private void ExitRealtimeCall()
        {
            if (mRealtimeCall == null) return;
            if (!mRealtimeCall.EndCallAndResumeLegacyVoiceByUser())
            {
                _ = LegacyVoiceHandoff.Blocked;
            }
            RefreshRealtimeCall();
        }
        /// <summary>
        /// The listener is removed before it is added, so it is never attached twice even if the
        /// view was closed without ever removing it.
        /// </summary>
        private void RestoreOrdinaryChatView()
        {
            mCallViewOpen = false;
            mCallOrb?.SetSpeaking(false);
            mCallOrb?.SetVoiceLevel(0f);
            if (isActiveAndEnabled && InputField != null && mChatPageController != null)
            {
                InputField.onSubmit.RemoveListener(mChatPageController.OnChatInputSubmit);
                InputField.onSubmit.AddListener(mChatPageController.OnChatInputSubmit);
                mVoiceInputController?.OnPanelEnabled();
            }
            RefreshSkillSwitchUi();
            RefreshAvoidanceState();
        }
        /// <summary>
        /// This only works inside the call view and when the system allows toggling. A failed
        /// switch shows a toast, and the refresh redraws the microphone icons either way.
        /// </summary>
        private void ToggleRealtimeMicrophone()
        {
            if (!mCallViewOpen || !mRealtimeCall.CanToggleMicrophone) return;
            if (!mRealtimeCall.SetMicrophone(!mRealtimeCall.MicrophoneEnabled)) this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("chat.microphoneSwitchFailed"), 2f);
            RefreshRealtimeCall();
        }
        /// <summary>
        /// The call view is open exactly when the panel is subscribed, active and enabled, the
        /// system exists, and the status is not Idle. The ordinary chat parts and the call parts
        /// are then shown as opposites.
        /// </summary>
        private void RefreshRealtimeCall()
        {
            ApplyRealtimeCallView(mCallSubscribed && isActiveAndEnabled && mRealtimeCall != null && mRealtimeCall.Status != ObviTro.RealtimeVoice.Lifecycle.Idle);
            SetVisible(OrdinaryHistoryRoot, !mCallViewOpen); SetVisible(ImgSkillBar, !mCallViewOpen); SetVisible(ImgChatArea, !mCallViewOpen); SetVisible(RealtimeCallRoot, mCallViewOpen);
            SetVisible(BtnSend, !mCallViewOpen); SetVisible(BtnSpeak, !mCallViewOpen);
            RefreshRealtimeCallEntry();
            SetVisible(BtnCallMicrophone, mCallViewOpen); SetVisible(BtnEndCall, mCallViewOpen); SetVisible(CallOrbRoot, mCallViewOpen); SetVisible(TmpCallStatus, mCallViewOpen);
            if (!mCallViewOpen || mRealtimeCall == null) return;
            SetVisible(VoicingInfoMask, false);
            bool micOn = mRealtimeCall.MicrophoneEnabled;
            SetVisible(ImgCallMicOn, micOn);
            SetVisible(ImgCallMicOff, !micOn);
            // Retargets the button graphic to whichever microphone image is visible, so the
            // button's colour transitions tint the image that is actually showing.
            BtnCallMicrophone.targetGraphic = micOn ? ImgCallMicOn : (Graphic)ImgCallMicOff;
            BtnCallMicrophone.interactable = mRealtimeCall.CanToggleMicrophone;
            RefreshRealtimeCallStatus();
        }
        private void RefreshRealtimeCallEntry()
        {
            SetVisible(BtnRealtimeCall, !mCallViewOpen && GetCurrentSkillChatMode() != SkillChatMode.Memo && mRealtimeCall != null && mRealtimeCall.IsFeatureEnabled);
        }
        /// <summary>
        /// Status text is picked by priority: connecting states, then failure with the error,
        /// ended, network pause, input blocked, microphone switching, activity, and finally the
        /// microphone state. For a connected call, 125.7 seconds becomes 125 and is shown as
        /// "02:05". The text is assigned only when it changes.
        /// </summary>
        private void RefreshRealtimeCallStatus()
        {
            string local = mRealtimeCall.Status == ObviTro.RealtimeVoice.Lifecycle.Admitting
                ? LanKit.GetLan("chat.connecting")
                : mRealtimeCall.Status == ObviTro.RealtimeVoice.Lifecycle.Connecting
                    ? LanKit.GetLan("chat.connecting")
                    : mRealtimeCall.Status == ObviTro.RealtimeVoice.Lifecycle.Failed
                        ? LanKit.GetLan("chat.callFailedPrefix") + mRealtimeCall.LastError
                        : !mRealtimeCall.IsConnected
                            ? LanKit.GetLan("chat.callEnded")
                            : mRealtimeCall.NetworkPaused
                                ? LanKit.GetLan("chat.networkUnstable")
                                : mRealtimeCall.InputBlocked
                                    ? LanKit.GetLan("chat.cannotSpeak")
                                    : mRealtimeCall.MicrophonePending
                                        ? LanKit.GetLan("chat.switchingMicrophone")
                                        : mRealtimeCall.Activity == ObviTro.RealtimeVoice.Activity.Queued
                                            ? LanKit.GetLan("chat.thinking")
                                            : mRealtimeCall.Activity == ObviTro.RealtimeVoice.Activity.Speaking
                                                ? LanKit.GetLan("chat.speaking")
                                                : mRealtimeCall.Activity == ObviTro.RealtimeVoice.Activity.Thinking
                                                    ? LanKit.GetLan("chat.thinking")
                                                    : mRealtimeCall.MicrophoneEnabled
                                                        ? LanKit.GetLan("chat.listening")
                                                        : LanKit.GetLan("chat.microphoneOff");
            long seconds = (long)mRealtimeCall.DurationSeconds;
            string text = local + (mRealtimeCall.IsConnected ? $"  {seconds / 60:00}:{seconds % 60:00}" : "");
            if (TmpCallStatus != null && TmpCallStatus.text != text) TmpCallStatus.text = text;
        }
	}
}
