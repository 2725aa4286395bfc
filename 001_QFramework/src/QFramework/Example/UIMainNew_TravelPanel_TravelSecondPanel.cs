/*
 * Shows the traveling pet's current place, local time, date and weather, and hosts an AI chat in
 * normal mode that takes text or voice input. Detail loading runs from Open through
 * TravelPageSystem.LoadCurrentDetail to HandleDetailLoaded or HandleDetailLoadFailed. A request
 * counter, raised on every Open and on disable, makes stale replies do nothing. Chat work goes to
 * a ChatPageController built once in Awake; OnEnable and DisableChat add and remove its event and
 * input handlers in matching pairs, and a separate chat version counter guards the asynchronous
 * switch to normal mode. RefreshChatInput runs every frame and after each state change, and sets
 * interactivity, the text/recording swap and the countdown from the chat flags.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SuperScrollView;
using QFramework;

namespace QFramework.Example
{
	/// <summary>
	/// Serves as the ChatPageController's host through explicit interface members that expose the
	/// layout root, the enabled state and coroutine start/stop, and resolves systems and models
	/// through the GameApp architecture.
	/// </summary>
	public class UIMainNew_TravelPanel_TravelSecondPanel : UIElement, IChatPageControllerHost, IController
	{
		private ChatPageController mChatController;
		private AIChatSystem mChatSystem;
		/// <summary>
		/// Input text saved on disable and handed back to the controller on the next enable.
		/// </summary>
		private string mChatDraft = string.Empty;
		/// <summary>
		/// True while the recording presentation replaces the text field.
		/// </summary>
		private bool mVoiceMode;
		/// <summary>
		/// True only when this page started the current voice input; state events and cancels are
		/// ignored otherwise.
		/// </summary>
		private bool mOwnRecording;
		/// <summary>
		/// Raised on each enable and each disable; the mode-switch callbacks compare the value they
		/// captured, so a reply that belongs to an earlier enable is dropped.
		/// </summary>
		private int mChatVersion;
		private bool mNormalModeReady;
		/// <summary>
		/// Unscaled time of the first Recording state event, or -1; the countdown and the voice
		/// send button wait for it to be set.
		/// </summary>
		private float mRecordingStarted = -1f;
		[SerializeField] private RectTransform mChatLayoutRoot;
		[SerializeField, Min(0f)] private float mCollapsedChatInset = 100f;
		[SerializeField] private RectTransform[] mDetailMovingContent;
		[SerializeField] private ObviTroVisibilityMotion mTextInputMotion;
		[SerializeField] private ObviTroVisibilityMotion mRecordingMotion;
		[SerializeField] private RectTransform mRecordingStatus;
		[SerializeField] private ObviTroVisibilityMotion[] mCardEntranceMotions;
		[SerializeField, Min(0f)] private float mCardEntranceInterval = 0.04f;
		private MainPageSidebarLayout mDetailSidebarLayout;
		/// <summary>
		/// Left offset of the chat root captured on the first sidebar layout call, before any shift
		/// has been applied.
		/// </summary>
		private float mExpandedChatInset;
		private Coroutine mCardEntranceRoutine;
		private bool mInputPresentationInitialized;
		private bool mShowingTextInput;
		private bool mShowingRecording;

		/// <summary>
		/// Moves content by a share of the inset range. Example: expanded inset 300 and collapsed
		/// 100 give a range of 200; releasing 50 of 200 available gives progress 0.25 and an offset
		/// of 0.25 * min(200, 200) = 50. Zero available width gives no offset.
		/// </summary>
		public void ApplyChatSidebarOffset(float releasedWidth, float availableWidth)
		{
			if (mDetailSidebarLayout == null)
			{
				mExpandedChatInset = mChatLayoutRoot.offsetMin.x;
				mDetailSidebarLayout = new MainPageSidebarLayout(mDetailMovingContent, new[] { mChatLayoutRoot });
			}
			float progress = availableWidth > 0f ? Mathf.Clamp01(releasedWidth / availableWidth) : 0f;
			mDetailSidebarLayout.Apply(progress * Mathf.Min(availableWidth, Mathf.Max(0f, mExpandedChatInset - mCollapsedChatInset)));
		}

		/// <summary>
		/// Stops any running entrance first, so a repeat call restarts from hidden cards.
		/// </summary>
		public void PlayCardEntrance()
		{
			StopCardEntrance();
			foreach (var motion in mCardEntranceMotions)
			{
				motion.HideImmediate();
			}
			mCardEntranceRoutine = StartCoroutine(ShowCards());
		}

		/// <summary>
		/// The first card shows at once and each later card after the interval in real time, so the
		/// entrance ignores Time.timeScale; with three cards at 0.04 the last appears at 0.08s.
		/// </summary>
		private System.Collections.IEnumerator ShowCards()
		{
			for (var i = 0; i < mCardEntranceMotions.Length; i++)
			{
				if (i > 0)
				{
					yield return new WaitForSecondsRealtime(mCardEntranceInterval);
				}
				mCardEntranceMotions[i].Show();
			}
			mCardEntranceRoutine = null;
		}

		private void StopCardEntrance()
		{
			if (mCardEntranceRoutine != null)
			{
				StopCoroutine(mCardEntranceRoutine);
			}
			mCardEntranceRoutine = null;
			foreach (var motion in mCardEntranceMotions)
			{
				motion.CancelAndRestore();
			}
		}

		/// <summary>
		/// The send delegate checks CanSendNormalChat before sending, so text only goes out once
		/// normal mode is confirmed. UseStablePresentation is set before Initialize.
		/// </summary>
		private void InitializeChat()
		{
			mChatSystem = this.GetSystem<AIChatSystem>();
			mChatController = new ChatPageController(this, mChatSystem, this.GetModel<AITextChatStoreModel>(),
				InputChat, ChatScrollerView, (text, sticker) => CanSendNormalChat() && mChatSystem.SendTextChat(text, sticker),
				message => this.GetSystem<HintTopToastSystem>()?.Show(message));
			mChatController.UseStablePresentation = true;
			mChatController.Initialize();
			BtnSend?.onClick.AddListener(SendChat);
			BtnInputSwitch?.onClick.AddListener(SwitchChatInput);
			BtnClearVoice?.onClick.AddListener(CancelChatRecording);
		}

		/// <summary>
		/// Input stays disabled until TryApplyChatMode reports success. The success callback checks
		/// the captured version and the enabled state, so a reply after a disable or a re-enable
		/// has no effect.
		/// </summary>
		private void OnEnable()
		{
			RestoreBackground();
			mBusinessTexts.Enable();
			this.RegisterEvent<TravelPetLocationChangedEvent>(OnTravelLocationChanged);
			var version = ++mChatVersion;
			mNormalModeReady = false;
			mVoiceMode = false;
			mChatController.SetDisplayConversation("normal", ChatScope.Normal);
			mChatController.OnPageEnabled(mChatDraft);
			if (InputChat != null)
			{
				InputChat.onValidateInput += mChatController.ValidateChatInput;
				InputChat.onSubmit.AddListener(mChatController.OnChatInputSubmit);
			}
			this.RegisterEvent<AIChatMessageAddedEvent>(mChatController.OnChatMessageAdded);
			this.RegisterEvent<AIChatMessageUpdatedEvent>(mChatController.OnChatMessageUpdated);
			this.RegisterEvent<AIChatSessionResetEvent>(mChatController.OnChatSessionReset);
			this.RegisterEvent<AIVoiceInputStateChangedEvent>(OnChatVoiceState);
			this.GetSystem<SkillChatSystem>().TryApplyChatMode(SkillChatMode.Normal, () =>
			{
				if (version != mChatVersion || !isActiveAndEnabled)
				{
					return;
				}
				mNormalModeReady = true;
				mChatController.SetDisplayConversation("normal", ChatScope.Normal);
				RefreshChatInput();
			}, error =>
			{
				if (version == mChatVersion && isActiveAndEnabled)
				{
					this.GetSystem<HintTopToastSystem>()?.Show(error);
				}
			});
			// Refreshes at once so the input shows as not ready while the mode switch is pending.
			RefreshChatInput();
		}

		/// <summary>
		/// Apart from the check, also points the store model's current conversation at the normal
		/// key, so each send that passes targets that conversation.
		/// </summary>
		private bool CanSendNormalChat()
		{
			if (!mNormalModeReady || this.GetSystem<SkillChatSystem>().GetCurrentMode() != SkillChatMode.Normal)
			{
				return false;
			}
			this.GetModel<AITextChatStoreModel>().SetCurrentConversationKey("normal", ChatScope.Normal);
			return true;
		}

		/// <summary>
		/// Polled every frame because the countdown and the mode check change without any event
		/// here.
		/// </summary>
		private void Update()
		{
			mChatController?.Update();
			RefreshChatInput();
		}

		/// <summary>
		/// Reverses OnEnable. Raising the version drops pending mode callbacks. Clearing
		/// mInputPresentationInitialized makes the next refresh snap instead of animating.
		/// </summary>
		private void DisableChat()
		{
			StopCardEntrance();
			mChatVersion++;
			mNormalModeReady = false;
			mChatDraft = InputChat != null ? InputChat.text : string.Empty;
			if (InputChat != null)
			{
				InputChat.onValidateInput -= mChatController.ValidateChatInput;
				InputChat.onSubmit.RemoveListener(mChatController.OnChatInputSubmit);
			}
			this.UnRegisterEvent<AIChatMessageAddedEvent>(mChatController.OnChatMessageAdded);
			this.UnRegisterEvent<AIChatMessageUpdatedEvent>(mChatController.OnChatMessageUpdated);
			this.UnRegisterEvent<AIChatSessionResetEvent>(mChatController.OnChatSessionReset);
			this.UnRegisterEvent<AIVoiceInputStateChangedEvent>(OnChatVoiceState);
			// Cancels voice input only if this page owns it, then resets the flags.
			CancelChatRecording();
			mChatController.OnPageDisabled();
			mTextInputMotion.CancelAndRestore();
			mRecordingMotion.CancelAndRestore();
			mInputPresentationInitialized = false;
		}

		/// <summary>
		/// Runs once on destroy and removes the button listeners added in InitializeChat.
		/// </summary>
		private void DisposeChat()
		{
			mChatController?.Dispose();
			BtnSend?.onClick.RemoveListener(SendChat);
			BtnInputSwitch?.onClick.RemoveListener(SwitchChatInput);
			BtnClearVoice?.onClick.RemoveListener(CancelChatRecording);
		}

		/// <summary>
		/// In text mode this sends the field's content. In voice mode it only stops a recording
		/// this page owns and that is active; the flags are cleared first, so the Idle event that
		/// follows is ignored by OnChatVoiceState.
		/// </summary>
		private void SendChat()
		{
			if (!CanSendNormalChat())
			{
				return;
			}
			if (!mVoiceMode) { mChatController.SendCurrentInput(); return; }
			if (mOwnRecording && mChatSystem.GetVoiceInputState() == VoiceInputState.Recording)
			{ mOwnRecording = false; mVoiceMode = false; mRecordingStarted = -1f; mChatSystem.StopVoiceInput(); RefreshChatInput(); }
		}

		/// <summary>
		/// Acts as a toggle: while in voice mode or owning a recording it cancels; otherwise it
		/// starts recording.
		/// </summary>
		private void SwitchChatInput()
		{
			if (mVoiceMode || mOwnRecording) { CancelChatRecording(); return; }
			StartChatRecording();
		}

		/// <summary>
		/// Any failed precondition shows one toast and changes nothing. The flags are set before
		/// StartVoiceInput so a Recording event raised during the call is accepted. If the state is
		/// not Recording after the call, it rolls back through CancelChatRecording.
		/// </summary>
		private void StartChatRecording()
		{
			if (mOwnRecording || !CanSendNormalChat() || !mChatSystem.IsVoiceInputAvailable
				|| !mChatSystem.GetMicrophoneSnapshot().HasAvailableDevices || mChatSystem.GetVoiceInputState() != VoiceInputState.Idle)
			{ this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("chat.cannotRecord")); return; }
			mVoiceMode = true; mOwnRecording = true;
			mChatSystem.StartVoiceInput(true);
			if (mChatSystem.GetVoiceInputState() != VoiceInputState.Recording) { CancelChatRecording(); return; }
			RefreshChatInput();
		}

		/// <summary>
		/// Ownership is read before the flags are cleared, so the system cancel happens only for
		/// this page's own recording.
		/// </summary>
		private void CancelChatRecording()
		{
			var own = mOwnRecording;
			mOwnRecording = false; mVoiceMode = false; mRecordingStarted = -1f;
			if (own) { mChatSystem.CancelVoiceInput(); }
			RefreshChatInput();
		}

		/// <summary>
		/// Only the first Recording event sets the start time; Idle ends voice mode, for example
		/// when the system stops the recording by itself.
		/// </summary>
		private void OnChatVoiceState(AIVoiceInputStateChangedEvent e)
		{
			if (!mOwnRecording) { return; }
			if (e.State == VoiceInputState.Recording) { if (mRecordingStarted < 0f) { mRecordingStarted = Time.unscaledTime; } }
			else if (e.State == VoiceInputState.Idle) { mOwnRecording = false; mVoiceMode = false; mRecordingStarted = -1f; }
			RefreshChatInput();
		}

		/// <summary>
		/// Losing application focus cancels any recording this page owns.
		/// </summary>
		private void OnApplicationFocus(bool focused)
		{
			if (!focused)
			{
				CancelChatRecording();
			}
		}

		/// <summary>
		/// Recording counts only once the start was reported. Example: a voicing button 360 wide
		/// gives the wide layout with a status right offset of -230, otherwise -124. A remaining
		/// time of 4.2s shows "5s", and a negative one shows "0s". In voice mode, send is enabled
		/// only while recording.
		/// </summary>
		private void RefreshChatInput()
		{
			var recording = mOwnRecording && mRecordingStarted >= 0f;
			RefreshInputPresentation(!mVoiceMode, mVoiceMode);
			ImgSwitchVoice?.gameObject.SetActive(true);
			BtnClearVoice?.gameObject.SetActive(mVoiceMode && mOwnRecording);
			var wide = recording && ((RectTransform)BtnVoicing.transform).rect.width >= 340f;
			var bounds = mRecordingStatus.offsetMax; bounds.x = wide ? -230f : -124f; mRecordingStatus.offsetMax = bounds;
			SetChatVoiceAnimation(VoiceAnimationItemL, wide); SetChatVoiceAnimation(VoiceAnimationItemR, wide);
			SetText(TmpVoicingTime, recording ? Mathf.CeilToInt(Mathf.Max(0f, mChatSystem.GetVoiceInputRemainingSeconds())) + "s" : string.Empty);
			var ready = mNormalModeReady && this.GetSystem<SkillChatSystem>().GetCurrentMode() == SkillChatMode.Normal;
			InputChat.interactable = ready && !mVoiceMode;
			BtnInputSwitch.interactable = ready;
			if (BtnSend != null) { BtnSend.interactable = ready && (!mVoiceMode || recording); }
			if (BtnVoicing != null) { BtnVoicing.interactable = false; }
		}

		/// <summary>
		/// Safe to call every frame: it forces looping on the animation and its default clip state,
		/// and starts playback only when not already playing, so a running loop is not restarted.
		/// </summary>
		private static void SetChatVoiceAnimation(RectTransform item, bool active)
		{
			if (item == null)
			{
				return;
			}
			item.gameObject.SetActive(active);
			var animation = item.GetComponent<Animation>();
			if (animation == null)
			{
				return;
			}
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
			if (!animation.isPlaying)
			{
				animation.Play();
			}
		}

		/// <summary>
		/// Snaps on the first call after a reset or while inactive, where motions cannot run;
		/// otherwise it animates only the parts whose visibility changed.
		/// </summary>
		private void RefreshInputPresentation(bool textVisible, bool recordingVisible)
		{
			var immediate = !mInputPresentationInitialized || !isActiveAndEnabled;
			if (immediate || textVisible != mShowingTextInput) { SetInputPresentation(mTextInputMotion, textVisible, immediate); }
			if (immediate || recordingVisible != mShowingRecording) { SetInputPresentation(mRecordingMotion, recordingVisible, immediate); }
			mShowingTextInput = textVisible; mShowingRecording = recordingVisible; mInputPresentationInitialized = true;
		}

		/// <summary>
		/// To show from an inactive state it activates, hides immediately, then animates in from
		/// hidden. When hiding, it deactivates after the hide completes, and the CanvasGroup stops
		/// interaction at once so the fading element takes no input. A CanvasGroup is required on
		/// the motion.
		/// </summary>
		private static void SetInputPresentation(ObviTroVisibilityMotion motion, bool visible, bool immediate)
		{
			if (immediate) { motion.gameObject.SetActive(visible); if (visible) { motion.ShowImmediate(); } else { motion.HideImmediate(); } return; }
			if (visible) { if (!motion.gameObject.activeSelf) { motion.gameObject.SetActive(true); motion.HideImmediate(); } motion.Show(); return; }
			motion.Hide(() => motion.gameObject.SetActive(false));
			var group = motion.GetComponent<CanvasGroup>();
			group.interactable = group.blocksRaycasts = false;
		}

		RectTransform IChatPageControllerHost.ChatPageLayoutRoot => mChatLayoutRoot;
		bool IChatPageControllerHost.IsChatPageActiveAndEnabled => isActiveAndEnabled;
		Coroutine IChatPageControllerHost.StartChatPageCoroutine(System.Collections.IEnumerator routine) => StartCoroutine(routine);
		void IChatPageControllerHost.StopChatPageCoroutine(Coroutine routine) => StopCoroutine(routine);
		private readonly BusinessTextBindings mBusinessTexts = new BusinessTextBindings();
		private TravelPageSystem mTravelPageSystem;
		[SerializeField] private Image mLocationBackground;
		private RemoteImageBinder mBackgroundBinder;
		private RemoteImageAsset mBackgroundAsset;
		private AspectRatioFitter mBackgroundAspect;
		private Sprite mBackgroundDisplayedSprite;
		/// <summary>
		/// Raised by each Open and each disable; load callbacks carrying an older value are
		/// ignored.
		/// </summary>
		private int mLoadRequestVersion;
		[SerializeField] private UITravelLoadStatus mLoadStatus;
		/// <summary>
		/// True only while a loaded TravelDetail is on screen; it tells the load status whether
		/// content already exists.
		/// </summary>
		private bool mHasContent;
		/// <summary>
		/// Travel context key at the time of the last successful load.
		/// </summary>
		private string mContentContext;

		[SerializeField] public Button BtnBack;
		[SerializeField] public TextMeshProUGUI TmpNation;
		[SerializeField] public TextMeshProUGUI TmpCity;
		[SerializeField] public TextMeshProUGUI TmpSpot;
		[SerializeField] public TextMeshProUGUI TmpAddress;
		[SerializeField] public TextMeshProUGUI TmpCurDay;
		[SerializeField] public TextMeshProUGUI TmpTime;
		[SerializeField] public TextMeshProUGUI TmpDate;
		[SerializeField] public TextMeshProUGUI TmpWeek;
		[SerializeField] public TextMeshProUGUI TmpTemp;
		[SerializeField] public TextMeshProUGUI TmpWeather;
		[SerializeField] public Button BtnFootprint;
		[SerializeField] public Button BtnWallpapers;
		[SerializeField] public Button BtnLetters;
		[SerializeField] public TMP_InputField InputChat;
		[SerializeField] public Button BtnSend;
		[SerializeField] public Button BtnVoicing;
		[SerializeField] public RectTransform VoiceAnimationItemL;
		[SerializeField] public RectTransform VoiceAnimationItemR;
		[SerializeField] public TextMeshProUGUI TmpVoicingTime;
		[SerializeField] public Button BtnClearVoice;
		[SerializeField] public Button BtnInputSwitch;
		[SerializeField] public Image ImgSwitchVoice;
		[SerializeField] public LoopListView2 ChatScrollerView;
		[SerializeField] public UITravelRadio TravelRadio;

		/// <summary>
		/// Awake runs before OnEnable in Unity, so the chat controller exists before OnEnable uses
		/// it. Retry requests from the load status call Open. An existing RemoteImageBinder is
		/// reused and otherwise added.
		/// </summary>
		private void Awake()
		{
			InitializeChat();
			mLoadStatus.RetryRequested += Open;
			mTravelPageSystem = this.GetSystem<TravelPageSystem>();
			if (mLocationBackground == null)
			{
				Debug.LogError("[UIMainNew] 旅行二级页面缺少地点背景绑定。", this);
			}
			else
			{
				mBackgroundAspect = mLocationBackground.GetComponent<AspectRatioFitter>();
				mBackgroundBinder = mLocationBackground.GetComponent<RemoteImageBinder>() ?? mLocationBackground.gameObject.AddComponent<RemoteImageBinder>();
				mBackgroundBinder.SetPlaceholderSprites(null, null);
				mBackgroundBinder.SetTargetImage(mLocationBackground);
			}
			BtnWallpapers?.onClick.AddListener(OnWallpaperButtonClicked);
			BtnLetters?.onClick.AddListener(OnLetterButtonClicked);
			BtnFootprint?.onClick.AddListener(OnFootprintButtonClicked);
		}

		/// <summary>
		/// Reapplies the last loaded background asset on enable.
		/// </summary>
		private void RestoreBackground()
		{
			mBackgroundBinder?.SetImage(mBackgroundAsset);
		}

		/// <summary>
		/// Recomputes the aspect only when the sprite reference changes; a 1920x1080 sprite gives
		/// 1.777.
		/// </summary>
		private void LateUpdate()
		{
			mChatController?.CenterInputLine(false);
			NativeUIInput.For(InputChat).SyncImePosition(InputChat);
			var displayed = mLocationBackground != null ? mLocationBackground.sprite : null;
			if (displayed == mBackgroundDisplayedSprite)
			{
				return;
			}
			mBackgroundDisplayedSprite = displayed;
			if (displayed != null && mBackgroundAspect != null)
			{
				mBackgroundAspect.aspectRatio = displayed.rect.width / displayed.rect.height;
			}
		}

		/// <summary>
		/// Raising the load version here makes any in-flight detail request drop its result.
		/// </summary>
		private void OnDisable()
		{
			mBusinessTexts.Disable();
			this.UnRegisterEvent<TravelPetLocationChangedEvent>(OnTravelLocationChanged);
			DisableChat();
			mLoadRequestVersion++;
		}

		protected override void OnBeforeDestroy()
		{
			DisposeChat();
			mLoadStatus.RetryRequested -= Open;
			BtnWallpapers?.onClick.RemoveListener(OnWallpaperButtonClicked);
			BtnLetters?.onClick.RemoveListener(OnLetterButtonClicked);
			BtnFootprint?.onClick.RemoveListener(OnFootprintButtonClicked);
		}

		/// <summary>
		/// A changed travel context marks the content stale. When not traveling it clears the
		/// fields and shows a local status instead of loading. Stale content is cleared before
		/// loading. The third delegate lets the system ask whether this request is still current.
		/// </summary>
		public void Open()
		{
			var requestVersion = ++mLoadRequestVersion;
			if (mContentContext != GetTravelContext())
			{
				mHasContent = false;
			}
			if (!this.GetSystem<TravelPetLocationSystem>().IsTraveling)
			{
				mHasContent = false;
				ApplyDetailData(null);
				mLoadStatus.ShowLocal("travel.notTraveling", false);
				return;
			}
			if (!mHasContent)
			{
				ApplyDetailData(null);
			}
			mLoadStatus.Loading(mHasContent);
			if (mTravelPageSystem == null)
			{
				mTravelPageSystem = this.GetSystem<TravelPageSystem>();
			}
			if (mTravelPageSystem == null)
			{
				HandleDetailLoadFailed(requestVersion, LanKit.GetLan("travel.unavailable"));
				return;
			}
			mTravelPageSystem.LoadCurrentDetail(
				data => HandleDetailLoaded(requestVersion, data),
				error => HandleDetailLoadFailed(requestVersion, error),
				() => IsCurrentRequest(requestVersion));
		}

		/// <summary>
		/// Content counts as present only when TravelDetail is not null; the context is recorded so
		/// the next Open can tell whether the trip changed.
		/// </summary>
		private void HandleDetailLoaded(int requestVersion, TravelDetailResponseData data)
		{
			if (!IsCurrentRequest(requestVersion))
			{
				return;
			}
			mHasContent = data?.TravelDetail != null;
			mContentContext = GetTravelContext();
			ApplyDetailData(data);
			if (mHasContent)
			{
				mLoadStatus.Clear();
				return;
			}
			mLoadStatus.ShowLocal("travel.noInfo", true);
		}

		/// <summary>
		/// Passing null clears every field, since each access null-propagates to empty text.
		/// Temperature uses the invariant culture with trailing zeros dropped, so 21.50 shows as
		/// "21.5℃".
		/// </summary>
		private void ApplyDetailData(TravelDetailResponseData data)
		{
			var detail = data?.TravelDetail;
			var weather = detail?.Weather;
			mBackgroundAsset = detail?.Background?.Image;
			mBackgroundBinder?.SetImage(mBackgroundAsset);
			mBusinessTexts.Bind(TmpNation, data?.CountryNameId, data?.CountryName);
			mBusinessTexts.BindComputed(TmpCity, t => TravelCityNameFormatter.Format(t.Text(detail?.CityNameId, detail?.CityName), t.Text(detail?.ProvinceNameId, detail?.ProvinceName)));
			mBusinessTexts.Bind(TmpSpot, detail?.SpotNameId, detail?.SpotName);
			mBusinessTexts.BindComputed(TmpAddress, t => TravelCityNameFormatter.Format(t.Text(detail?.CityNameId, detail?.CityName), t.Text(detail?.ProvinceNameId, detail?.ProvinceName)));
			mBusinessTexts.BindComputed(TmpCurDay, _ => detail == null ? string.Empty : LanKit.Format("travel.currentDay", detail.CurrentDay));
			SetText(TmpTime, detail?.LocalTime);
			mBusinessTexts.BindComputed(TmpDate, _ => FormatLocalDate(detail?.LocalDate));
			mBusinessTexts.BindComputed(TmpWeek, _ => detail == null ? string.Empty : FormatWeekday(detail.LocalWeekday));
			SetText(TmpTemp, weather == null ? string.Empty : weather.TemperatureC.ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture) + "℃");
			SetText(TmpWeather, weather?.ConditionText);
		}

		/// <summary>
		/// Only the exact yyyy-MM-dd form parses; null or any other form yields empty. Output uses
		/// the "M" month-day pattern of LanKit.Culture.
		/// </summary>
		private static string FormatLocalDate(string localDate)
		{
			if (!DateTime.TryParseExact(localDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.None, out var date))
			{
				return string.Empty;
			}
			return date.ToString("M", LanKit.Culture);
		}

		/// <summary>
		/// Maps 1 to Monday through 7 to Sunday; 0 or any other value yields empty.
		/// </summary>
		private static string FormatWeekday(int weekday)
		{
			switch (weekday)
			{
				case 1: return LanKit.GetLan("travel.monday");
				case 2: return LanKit.GetLan("travel.tuesday");
				case 3: return LanKit.GetLan("travel.wednesday");
				case 4: return LanKit.GetLan("travel.thursday");
				case 5: return LanKit.GetLan("travel.friday");
				case 6: return LanKit.GetLan("travel.saturday");
				case 7: return LanKit.GetLan("travel.sunday");
				default: return string.Empty;
			}
		}

		/// <summary>
		/// Null targets are skipped, and null values become empty text.
		/// </summary>
		private static void SetText(TMP_Text target, string value)
		{
			if (target != null)
			{
				target.text = value ?? string.Empty;
			}
		}

		/// <summary>
		/// Stale failures are dropped; the status shows failure and is told whether older content
		/// is still displayed.
		/// </summary>
		private void HandleDetailLoadFailed(int requestVersion, string error)
		{
			if (!IsCurrentRequest(requestVersion))
			{
				return;
			}
			mLoadStatus.Failed(mHasContent);
			if (string.IsNullOrWhiteSpace(error))
			{
				LanKit.GetLan("common.unknownError");
			}
		}

		/// <summary>
		/// A location change discards the current content and reloads at once.
		/// </summary>
		private void OnTravelLocationChanged(TravelPetLocationChangedEvent e)
		{
			mHasContent = false;
			Open();
		}

		/// <summary>
		/// The main panel plays its exit motion and hides only if the new panel opened and a parent
		/// UIMainNew was found; the panel is passed as PreviousPanel.
		/// </summary>
		private void OnWallpaperButtonClicked()
		{
			var mainPanel = GetComponentInParent<UIMainNew>();
			var opened = UIKit.OpenPanel<UIPanelWallpaper>(new UIPanelWallpaperData { PreviousPanel = mainPanel });
			if (opened != null && mainPanel != null)
			{
				ObviTroExitMotion.Play(mainPanel, mainPanel.Hide);
			}
		}

		private void OnLetterButtonClicked()
		{
			var mainPanel = GetComponentInParent<UIMainNew>();
			var opened = UIKit.OpenPanel<UIPanelLetter>(new UIPanelLetterData { PreviousPanel = mainPanel });
			if (opened != null && mainPanel != null)
			{
				ObviTroExitMotion.Play(mainPanel, mainPanel.Hide);
			}
		}

		private void OnFootprintButtonClicked()
		{
			var mainPanel = GetComponentInParent<UIMainNew>();
			var opened = UIKit.OpenPanel<UIPanelFootprint>(new UIPanelFootprintData { PreviousPanel = mainPanel });
			if (opened != null && mainPanel != null)
			{
				ObviTroExitMotion.Play(mainPanel, mainPanel.Hide);
			}
		}

		/// <summary>
		/// Joins four model fields with '|'; a change in any of them makes the loaded content count
		/// as stale.
		/// </summary>
		private string GetTravelContext()
		{
			var model = this.GetModel<TravelPetLocationModel>();
			return model.IsTraveling + "|" + model.RunId + "|" + model.DisplaySpotId + "|" + model.Phase;
		}

		/// <summary>
		/// A request is current only if no newer Open or disable has happened and the page is still
		/// active.
		/// </summary>
		private bool IsCurrentRequest(int requestVersion)
		{
			return requestVersion == mLoadRequestVersion
				&& isActiveAndEnabled;
		}

		public IArchitecture GetArchitecture()
		{
			return Architecture<GameApp>.Interface;
		}

		/// <summary>
		/// Nulls every public serialized UI reference.
		/// </summary>
		public void Clear()
		{
			TravelRadio = null;
			BtnBack = null;
			TmpNation = null;
			TmpCity = null;
			TmpSpot = null;
			TmpAddress = null;
			TmpCurDay = null;
			TmpTime = null;
			TmpDate = null;
			TmpWeek = null;
			TmpTemp = null;
			TmpWeather = null;
			BtnFootprint = null;
			BtnWallpapers = null;
			BtnLetters = null;
			InputChat = null;
			BtnSend = null;
			BtnVoicing = null;
			VoiceAnimationItemL = null;
			VoiceAnimationItemR = null;
			TmpVoicingTime = null;
			BtnClearVoice = null;
			BtnInputSwitch = null;
			ImgSwitchVoice = null;
			ChatScrollerView = null;
		}

		public override string ComponentName { get; } = "UIMainNew_TravelPanel_TravelSecondPanel";
	}
}
