/*
 * Runs the main screen's chat panel. It handles four mode tabs, text or voice input, and a
 * realtime call view that takes over the same area. Awake gets the architecture systems and builds
 * a ChatPageController, which owns the message list and input handling; this widget acts as its
 * host by exposing a layout root and coroutine hooks. OnEnable and DisableChatController subscribe
 * and unsubscribe the same events and keep the draft text across a disable. Mode switches finish
 * asynchronously through SkillChatSystem, and a version counter drops stale completions. Opening
 * the call view saves and hides the history and skill CanvasGroups; closing it restores their
 * saved state.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using QFramework;
using DG.Tweening;
using SuperScrollView;

namespace QFramework.Example
{
	/// <summary>
	/// Implements IChatPageControllerHost explicitly near the end of the class, so the controller
	/// can read the layout root and active state and can start or stop coroutines on this
	/// component.
	/// </summary>
	public class UIMainNew_ChatPanel_ChatWidget : UIElement, IController, IChatPageControllerHost
	{
		/// <summary>
		/// Runs once, before the first OnEnable. The controller must exist before then, because
		/// OnEnable hooks its handlers.
		/// </summary>
		private void Awake()
		{
			mChatSystem = this.GetSystem<AIChatSystem>();
			mChatStore = this.GetModel<AITextChatStoreModel>();
			mSkillChatSystem = this.GetSystem<SkillChatSystem>();
			// When the serialized reference is empty, it searches the children, including inactive
			// ones, for a button named BtnSend.
			mBtnSend = BtnSend != null ? BtnSend : FindChildButton("BtnSend");
			// Throws if any of the three skill icon images or sprites is unbound, which stops the
			// rest of Awake from running.
			CacheSkillIcons();
			mChatController = new ChatPageController(this, mChatSystem, mChatStore, InputChat, ChatScrollerView, null,
				message => this.GetSystem<HintTopToastSystem>()?.Show(message, 2f));
			// Both settings are assigned before Initialize, so Initialize already sees them.
			mChatController.BindBubbleStyle = ApplyBubbleStyle;
			mChatController.UseStablePresentation = true;
			mChatController.Initialize();
			mChatController.ConfigureHint(mMemoHintMotion, mMemoHintSpacing);
			BtnChat?.onClick.AddListener(SelectChat);
			BtnPlanning?.onClick.AddListener(SelectPlanning);
			BtnFortune?.onClick.AddListener(SelectFortune);
			BtnMemo.onClick.AddListener(SelectMemo);
			BtnInputSwitch?.onClick.AddListener(SwitchChatInput);
			BtnClearVoice?.onClick.AddListener(CancelChatRecording);
			mBtnSend?.onClick.AddListener(SendChat);
			InitializeRealtimeCallUI();
		}

		/// <summary>
		/// Every subscription made here has a matching removal in DisableChatController. Keep the
		/// two in step, or a disable and enable cycle will leave handlers attached twice.
		/// </summary>
		private void OnEnable()
		{
			mChatPageEnabled = true;
			// Passes back the draft saved when the page was last disabled; the draft starts as an
			// empty string.
			mChatController?.OnPageEnabled(mChatDraft);
			if (InputChat != null && mChatController != null)
			{
				InputChat.onValidateInput += mChatController.ValidateChatInput;
				InputChat.onSubmit.AddListener(mChatController.OnChatInputSubmit);
			}
			if (mChatController != null)
			{
				this.RegisterEvent<AIChatMessageAddedEvent>(mChatController.OnChatMessageAdded);
				this.RegisterEvent<AIChatMessageUpdatedEvent>(mChatController.OnChatMessageUpdated);
				this.RegisterEvent<AIChatSessionResetEvent>(mChatController.OnChatSessionReset);
			}
			this.RegisterEvent<AIVoiceInputStateChangedEvent>(OnChatVoiceState);
			this.RegisterEvent<SkillChatModeChangedEvent>(OnChatModeChanged);
			// The conversation is picked for the current mode before RefreshSelection styles the
			// tabs, so the list and the tab colours agree.
			ApplyChatDisplayFromContext();
			RefreshSelection();
			RefreshChatInput();
			EnableRealtimeCallUI();
		}

		/// <summary>
		/// Polled every frame because the switch cooldown and the remaining recording seconds
		/// change over time without raising an event here.
		/// </summary>
		private void Update()
		{
			mChatController?.Update();
			RefreshSwitchButtons();
			RefreshChatInput();
			UpdateRealtimeCallUI();
		}

		/// <summary>
		/// Runs after Update, so tab sizing, input-line centring and the IME position use this
		/// frame's layout and text.
		/// </summary>
		private void LateUpdate()
		{
			RefreshChatTabWidth();
			mChatController?.CenterInputLine(true);
			NativeUIInput.For(InputChat).SyncImePosition(InputChat);
		}

		/// <summary>
		/// Widens the chat tab to fit its label and pushes the memo tab right by the same amount.
		/// Original sizes and positions are cached on the first run and every frame recomputes from
		/// them, so shifts never build up. Example: cached width 120, label x 10, label rect xMin
		/// -30 gives contentRight = 60 + 10 - 30 = 40. A preferred width of 90 needs 40 + 90 + 10 =
		/// 140, a delta of 20. The chat tab moves right 10, the label left 10 and the memo tab
		/// right 20.
		/// </summary>
		private void RefreshChatTabWidth()
		{
			if (mChatTabLabel == null || BtnChat == null || BtnMemo == null)
			{
				return;
			}
			var chatTab = (RectTransform)BtnChat.transform;
			var memoTab = (RectTransform)BtnMemo.transform;
			var label = mChatTabLabel.rectTransform;
			if (!mTabLayoutCached)
			{
				mChatTabWidth = chatTab.rect.width;
				mChatTabPosition = chatTab.anchoredPosition;
				mMemoTabPosition = memoTab.anchoredPosition;
				mChatLabelPosition = label.anchoredPosition;
				mTabLayoutCached = true;
			}
			var contentRight = mChatTabWidth * 0.5f + mChatLabelPosition.x + label.rect.xMin;
			// The width is never less than the cached original, so short labels leave the tab at
			// its designed size.
			var requiredWidth = Mathf.Max(mChatTabWidth, contentRight + mChatTabLabel.preferredWidth + 10f);
			var widthDelta = requiredWidth - mChatTabWidth;
			chatTab.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, requiredWidth);
			chatTab.anchoredPosition = mChatTabPosition + Vector2.right * widthDelta * 0.5f;
			label.anchoredPosition = mChatLabelPosition - Vector2.right * widthDelta * 0.5f;
			memoTab.anchoredPosition = mMemoTabPosition + Vector2.right * widthDelta;
		}

		/// <summary>
		/// The call view closes first, while the page still counts as enabled.
		/// DisableChatController then removes the submit listener that the restore re-added.
		/// </summary>
		private void OnDisable()
		{
			DisableRealtimeCallUI();
			DisableChatController();
			// The tween is completed before it is killed, so the colours and icons land on their
			// final values instead of freezing midway.
			mModeStyleTween?.Complete();
			mModeStyleTween?.Kill();
			mModeStyleTween = null;
			// Clearing these flags makes the next OnEnable apply the mode style and input
			// presentation at once, with no animation.
			mHasModeStyle = false;
			mInputPresentationInitialized = false;
		}

		/// <summary>
		/// Returns early once it has already run, so both OnDisable and OnBeforeDestroy can call
		/// it.
		/// </summary>
		private void DisableChatController()
		{
			if (!mChatPageEnabled)
			{
				return;
			}
			mChatPageEnabled = false;
			// Bumping the version makes a mode switch still in flight finish as a no-op in
			// FinishModeSwitch.
			mSwitchVersion++;
			mSwitchPending = false;
			mChatDraft = InputChat != null ? InputChat.text : string.Empty;
			if (InputChat != null && mChatController != null)
			{
				InputChat.onValidateInput -= mChatController.ValidateChatInput;
				InputChat.onSubmit.RemoveListener(mChatController.OnChatInputSubmit);
			}
			if (mChatController != null)
			{
				this.UnRegisterEvent<AIChatMessageAddedEvent>(mChatController.OnChatMessageAdded);
				this.UnRegisterEvent<AIChatMessageUpdatedEvent>(mChatController.OnChatMessageUpdated);
				this.UnRegisterEvent<AIChatSessionResetEvent>(mChatController.OnChatSessionReset);
			}
			this.UnRegisterEvent<AIVoiceInputStateChangedEvent>(OnChatVoiceState);
			this.UnRegisterEvent<SkillChatModeChangedEvent>(OnChatModeChanged);
			CancelChatRecording();
			mChatController?.OnPageDisabled();
		}

		private void SelectChat()
		{
			SelectMode(SkillChatMode.Normal);
		}
		private void SelectPlanning()
		{
			SelectMode(SkillChatMode.Skill1);
		}
		private void SelectFortune()
		{
			SelectMode(SkillChatMode.Skill2);
		}
		private void SelectMemo()
		{
			SelectMode(SkillChatMode.Memo);
		}

		/// <summary>
		/// Refuses to switch while the call view is open, while a switch is pending, or during the
		/// system's cooldown; the same conditions grey out the tab buttons. Picking the mode
		/// already active only refreshes the display.
		/// </summary>
		private void SelectMode(SkillChatMode mode)
		{
			if (mCallViewOpen || mSwitchPending || mSkillChatSystem == null || mSkillChatSystem.IsChatModeSwitchCoolingDown)
			{
				return;
			}
			if (mSkillChatSystem.GetCurrentMode() == mode)
			{
				ApplyChatDisplayFromContext();
				RefreshSelection();
				return;
			}
			CancelChatRecording();
			mSwitchPending = true;
			// The captured version ties both callbacks to this request. A later request or a
			// disable changes mSwitchVersion and orphans them.
			var version = ++mSwitchVersion;
			RefreshSelection();
			mSkillChatSystem.TryApplyChatMode(mode, () => FinishModeSwitch(version, null),
				error => FinishModeSwitch(version, error));
		}

		/// <summary>
		/// Ignores results for a page that is disabled or for an older request. Example: a switch
		/// starts with version 5, then the page is disabled and the version becomes 6; the callback
		/// carrying 5 returns at once.
		/// </summary>
		private void FinishModeSwitch(int version, string error)
		{
			if (!mChatPageEnabled || version != mSwitchVersion)
			{
				return;
			}
			mSwitchPending = false;
			ApplyChatDisplayFromContext();
			RefreshSelection();
			RefreshChatInput();
			// Only a non-blank error text is shown; a null error means success.
			if (!string.IsNullOrWhiteSpace(error))
			{
				this.GetSystem<HintTopToastSystem>()?.Show(error, 2f);
			}
		}

		/// <summary>
		/// Also clears the pending flag, so the event can end a switch before the callback arrives.
		/// A later callback with a matching version then just repeats the refresh.
		/// </summary>
		private void OnChatModeChanged(SkillChatModeChangedEvent e)
		{
			if (!mChatPageEnabled)
			{
				return;
			}
			mSwitchPending = false;
			ApplyChatDisplay(e.Context);
			RefreshSelection();
			RefreshChatInput();
		}

		private void ApplyChatDisplayFromContext()
		{
			// Without a skill chat system, the panel falls back to a normal-mode context.
			var context = mSkillChatSystem != null
				? mSkillChatSystem.GetCurrentContext()
				: new SkillChatContext { Mode = SkillChatMode.Normal };
			ApplyChatDisplay(context);
		}

		/// <summary>
		/// The displayed conversation is set on every call. The memo hint only shows when the mode
		/// changes into Memo. mLastHintMode starts null, so the first call always counts as a
		/// change. It is not reset on disable, so re-enabling in memo mode does not show the hint
		/// again.
		/// </summary>
		private void ApplyChatDisplay(SkillChatContext context)
		{
			mChatController?.SetDisplayConversation(ResolveConversationKey(context), ResolveChatScope(context.Mode));
			if (mLastHintMode == context.Mode)
			{
				return;
			}
			mLastHintMode = context.Mode;
			if (context.Mode == SkillChatMode.Memo)
			{
				ShowMemoHint();
			}
		}

		/// <summary>
		/// Public entry for the memo hint. It does nothing while the call view is open or outside
		/// memo mode.
		/// </summary>
		public void ShowMemoHint()
		{
			if (mCallViewOpen || mSkillChatSystem.GetCurrentMode() != SkillChatMode.Memo)
			{
				return;
			}
			mChatController.ShowHint();
		}

		/// <summary>
		/// Contexts without a skill or without an item all share the "normal" key; a skill context
		/// gets a key derived from its item id.
		/// </summary>
		private static string ResolveConversationKey(SkillChatContext context)
		{
			if (!context.HasSkill || context.Item == null)
			{
				return "normal";
			}
			return ChatConversationKeys.ForSkill(context.Item.ItemId);
		}

		/// <summary>
		/// Any mode not listed maps to ChatScope.Normal.
		/// </summary>
		private static ChatScope ResolveChatScope(SkillChatMode mode)
		{
			switch (mode)
			{
				case SkillChatMode.Skill1: return ChatScope.Skill1;
				case SkillChatMode.Skill2: return ChatScope.Skill2;
				case SkillChatMode.Memo: return ChatScope.Memo;
				default: return ChatScope.Normal;
			}
		}

		private void RefreshSelection()
		{
			var mode = mSkillChatSystem?.GetCurrentMode() ?? SkillChatMode.Normal;
			ApplyModeStyle(mode);
			RefreshSwitchButtons();
		}

		/// <summary>
		/// Skips work when the shown mode already matches. The first style after enable is applied
		/// at once; later changes build one sequence that runs all colour and icon changes in
		/// parallel. SetUpdate(true) makes that sequence independent of Time.timeScale.
		/// </summary>
		private void ApplyModeStyle(SkillChatMode mode)
		{
			if (mHasModeStyle && mDisplayedMode == mode)
			{
				return;
			}
			var animate = mHasModeStyle && isActiveAndEnabled;
			mModeStyleTween?.Kill();
			mModeStyleTween = animate ? DOTween.Sequence().SetUpdate(true) : null;
			mHasModeStyle = true;
			mDisplayedMode = mode;
			var index = ModeIndex(mode);
			// The four colour arrays are indexed by ModeIndex, so each must hold at least four
			// entries in Normal, Skill1, Skill2, Memo order.
			var accent = mModeColors[index];
			var ink = mModeTextColors[index];
			ApplyTab(ImgSelectChat, TmpSkillChat, mode == SkillChatMode.Normal, accent, ink);
			ApplyTab(ImgSelectPlanning, TmpSkillPlanning, mode == SkillChatMode.Skill1, accent, ink);
			ApplyTab(ImgSelectFortune, TmpSkillFortune, mode == SkillChatMode.Skill2, accent, ink);
			ApplyTab(ImgSelectMemo, TmpSkillMemo, mode == SkillChatMode.Memo, accent, ink);
			ChangeModeIcon(IconSkillMemo, mMemoIconPrevious,
				mode == SkillChatMode.Memo ? mMemoSelectedIcon : mMemoUnselectedIcon, false);
			SetIcon(IconSkillChat, mSkillIcons[0]);
			SetIcon(IconSkillPlanning, mSkillIcons[1]);
			SetIcon(IconSkillFortune, mSkillIcons[2]);
			// The active skill's icon turns white and the others take the mode's text colour. In
			// memo mode the index is 3, so all three are tinted.
			ChangeModeColor(IconSkillChat, index == 0 ? Color.white : ink);
			ChangeModeColor(IconSkillPlanning, index == 1 ? Color.white : ink);
			ChangeModeColor(IconSkillFortune, index == 2 ? Color.white : ink);
			ChangeModeIcon(ImgCurIcon, mCurrentIconPrevious,
				mode == SkillChatMode.Memo ? mMemoSelectedIcon : mSkillIcons[index], true);
			ChangeModeColor(mCurrentSkillBackground, accent);
			ChangeModeColor(mBtnSend.targetGraphic, accent);
			ChangeModeColor(InputChat.textComponent, ink);

			foreach (var background in mModeBackgrounds)
			{
				ChangeModeColor(background, mModeInputColors[index]);
			}
		}

		/// <summary>
		/// Gives the position in the colour arrays and the mSkillIcons order; any unlisted mode
		/// counts as 0.
		/// </summary>
		private static int ModeIndex(SkillChatMode mode)
		{
			switch (mode)
			{
				case SkillChatMode.Skill1: return 1;
				case SkillChatMode.Skill2: return 2;
				case SkillChatMode.Memo: return 3;
				default: return 0;
			}
		}

		/// <summary>
		/// Called by the controller when a bubble is bound. User bubbles get a white fill with the
		/// mode's text colour; all other roles get the accent fill with white text. Colours come
		/// from the mode current at bind time.
		/// </summary>
		private void ApplyBubbleStyle(ChatBubbleItem bubble, ChatMessageData message)
		{
			var index = ModeIndex(mSkillChatSystem?.GetCurrentMode() ?? SkillChatMode.Normal);
			var user = message.Role == ChatRole.User;
			bubble.SetColors(user ? Color.white : mModeColors[index], user ? mModeTextColors[index] : Color.white);
		}

		private void RefreshSwitchButtons()
		{
			// Mirrors the early-return checks in SelectMode.
			var interactable = !mCallViewOpen && !mSwitchPending && mSkillChatSystem != null && !mSkillChatSystem.IsChatModeSwitchCoolingDown;
			if (BtnChat != null)
			{
				BtnChat.interactable = interactable;
			}
			if (BtnPlanning != null)
			{
				BtnPlanning.interactable = interactable;
			}
			if (BtnFortune != null)
			{
				BtnFortune.interactable = interactable;
			}
			BtnMemo.interactable = interactable;
		}

		/// <summary>
		/// An inactive highlight is first made fully transparent and then activated, so an animated
		/// fade starts from invisible instead of popping in. Unselected highlights fade to alpha 0
		/// but stay active.
		/// </summary>
		private void ApplyTab(Image selectedImage, TMP_Text label, bool selected, Color accent, Color ink)
		{
			if (selectedImage != null)
			{
				if (!selectedImage.gameObject.activeSelf)
				{
					var transparent = selectedImage.color;
					transparent.a = 0f;
					selectedImage.color = transparent;
					selectedImage.gameObject.SetActive(true);
				}
				// Color is a struct, so changing accent's alpha here leaves the caller's value
				// untouched.
				accent.a = selected ? 1f : 0f;
				ChangeModeColor(selectedImage, accent);
			}
			if (label != null)
			{
				ChangeModeColor(label, selected ? Color.white : ink);
			}
		}

		/// <summary>
		/// Without an active sequence the colour is set directly; otherwise the tween is joined so
		/// it plays alongside the rest of the mode change.
		/// </summary>
		private void ChangeModeColor(Graphic graphic, Color color)
		{
			if (mModeStyleTween == null)
			{
				graphic.color = color;
				return;
			}
			mModeStyleTween.Join(graphic.DOColor(color, mModeColorDuration).SetEase(Ease.OutQuad));
		}

		/// <summary>
		/// Crossfades by using a second image placed behind the first. The outgoing sprite is
		/// copied to previous, the new sprite starts transparent, then image fades to 1 while
		/// previous fades to 0.
		/// </summary>
		private void ChangeModeIcon(Image image, Image previous, Sprite sprite, bool nativeSize)
		{
			if (mModeStyleTween == null)
			{
				image.sprite = sprite;
				image.color = Color.white;
				previous.color = new Color(1, 1, 1, 0);
				if (nativeSize)
				{
					image.SetNativeSize();
				}
				return;
			}
			// The target sprite is already fading out on previous, meaning the user switched back
			// mid-fade. The two images swap, so each fade continues from its current alpha instead
			// of restarting.
			if (previous.sprite == sprite && previous.color.a > 0)
			{
				var currentSprite = image.sprite;
				var currentColor = image.color;
				var currentSize = image.rectTransform.sizeDelta;
				image.sprite = previous.sprite;
				image.color = previous.color;
				previous.sprite = currentSprite;
				previous.color = currentColor;
				previous.rectTransform.sizeDelta = currentSize;
			}
			else if (image.sprite != sprite)
			{
				previous.sprite = image.sprite;
				previous.color = image.color;
				previous.rectTransform.sizeDelta = image.rectTransform.sizeDelta;
				image.sprite = sprite;
				image.color = new Color(1, 1, 1, 0);
			}
			if (nativeSize)
			{
				image.SetNativeSize();
			}
			mModeStyleTween.Join(image.DOFade(1, mModeIconDuration).SetEase(Ease.Linear));
			mModeStyleTween.Join(previous.DOFade(0, mModeIconDuration).SetEase(Ease.Linear));
		}

		private static void SetIcon(Image image, Sprite sprite)
		{
			if (image != null)
			{
				image.sprite = sprite;
			}
		}

		/// <summary>
		/// In voice mode the send button finishes the recording instead of sending text, and only
		/// when this widget owns a recording the system reports as active. Local flags are cleared
		/// before StopVoiceInput, so a later Idle event finds mOwnRecording false and is ignored.
		/// </summary>
		private void SendChat()
		{
			if (mCallViewOpen)
			{
				return;
			}
			if (mSwitchPending)
			{
				return;
			}
			if (mVoiceMode)
			{
				if (mOwnRecording && mChatSystem != null && mChatSystem.GetVoiceInputState() == VoiceInputState.Recording)
				{
					mOwnRecording = false;
					mVoiceMode = false;
					mRecordingStarted = -1;
					mChatSystem.StopVoiceInput();
					RefreshChatInput();
				}
			}
			else
			{
				mChatController?.SendCurrentInput();
			}
		}

		/// <summary>
		/// Checks run in order. Entering voice mode needs the text chat connection, and a blocked
		/// legacy voice handoff must be resumable first. After that, the same button leaves voice
		/// mode if it is on and starts recording if it is off.
		/// </summary>
		private void SwitchChatInput()
		{
			if (mCallViewOpen)
			{
				return;
			}
			if (!mVoiceMode && !mOwnRecording && !mChatSystem.IsTextChatConnected)
			{
				mChatController.ShowConnectionPendingHint();
				return;
			}
			if (!mVoiceMode && LegacyVoiceHandoff.Blocked && !mRealtimeCall.ResumeLegacyVoiceByUser())
			{
				this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("chat.voiceBusy"), 2f);
				return;
			}
			if (mVoiceMode || mOwnRecording)
			{
				CancelChatRecording();
				return;
			}
			StartChatRecording();
		}

		/// <summary>
		/// The flags are set before StartVoiceInput, so state events raised during the start pass
		/// the ownership check in OnChatVoiceState. If the state is not Recording right after the
		/// call, everything is rolled back.
		/// </summary>
		private void StartChatRecording()
		{
			if (mOwnRecording || mSwitchPending || mChatSystem == null || !mChatSystem.IsVoiceInputAvailable ||
				!mChatSystem.GetMicrophoneSnapshot().HasAvailableDevices || mChatSystem.GetVoiceInputState() != VoiceInputState.Idle)
			{
				this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("chat.cannotRecord"), 2f);
				return;
			}
			mVoiceMode = true;
			mOwnRecording = true;
			// Stays -1 until the Recording event arrives; the recording UI and the countdown wait
			// for it.
			mRecordingStarted = -1;
			mChatSystem.StartVoiceInput(true);
			if (mChatSystem.GetVoiceInputState() != VoiceInputState.Recording)
			{
				CancelChatRecording();
				return;
			}
			RefreshChatInput();
		}

		/// <summary>
		/// Can be called any number of times. The system's capture is cancelled only when this
		/// widget started it, so a recording owned elsewhere is left alone.
		/// </summary>
		private void CancelChatRecording()
		{
			var ownsCapture = mOwnRecording;
			mOwnRecording = false;
			mVoiceMode = false;
			mRecordingStarted = -1;
			if (ownsCapture && mChatSystem != null)
			{
				mChatSystem.CancelVoiceInput();
			}
			RefreshChatInput();
		}

		/// <summary>
		/// Events are ignored unless this widget owns the recording. The first Recording event
		/// stamps the start time in unscaled seconds; Idle ends voice mode.
		/// </summary>
		private void OnChatVoiceState(AIVoiceInputStateChangedEvent e)
		{
			if (!mOwnRecording)
			{
				return;
			}
			if (e.State == VoiceInputState.Recording)
			{
				if (mRecordingStarted < 0)
				{
					mRecordingStarted = Time.unscaledTime;
				}
			}
			else if (e.State == VoiceInputState.Idle)
			{
				mOwnRecording = false;
				mVoiceMode = false;
				mRecordingStarted = -1;
			}
			RefreshChatInput();
		}

		/// <summary>
		/// Rebuilds all input visibility and interactivity from the flags. It is called from Update
		/// and from every state change, so each setting here must depend only on current state.
		/// </summary>
		private void RefreshChatInput()
		{
			// Counts as recording only once the Recording event has set a start time.
			var recording = !mCallViewOpen && mOwnRecording && mRecordingStarted >= 0;
			SetActive(mOrdinaryInputArea, !mCallViewOpen);
			SetActive(CallInputArea, mCallViewOpen);
			// The realtime call button is hidden in memo mode and when the call feature is off.
			SetActive(BtnRealtimeCall, !mCallViewOpen &&
			                         mSkillChatSystem?.GetCurrentMode() != SkillChatMode.Memo &&
			                         mRealtimeCall != null && mRealtimeCall.IsFeatureEnabled);
			SetActive(BtnCallMicrophone, mCallViewOpen);
			SetActive(BtnEndCall, mCallViewOpen);
			SetActive(TmpCallStatus, mCallViewOpen);
			SetActive(CallOrbRoot, mCallViewOpen);
			RefreshInputPresentation(!mVoiceMode && !mCallViewOpen, recording);
			SetActive(mBtnSend, !mCallViewOpen);
			SetActive(BtnInputSwitch, !mCallViewOpen);
			if (BtnInputSwitch != null)
			{
				BtnInputSwitch.interactable = !mCallViewOpen && !mSwitchPending;
			}
			if (BtnRealtimeCall != null)
			{
				BtnRealtimeCall.interactable = !mSwitchPending;
			}
			SetActive(ImgSwitchVoice, true);
			// The clear button is only activated here; when not recording, only its interactable
			// flag is cleared.
			if (!mCallViewOpen && mVoiceMode && mOwnRecording)
			{
				SetActive(BtnClearVoice, true);
			}
			BtnClearVoice.interactable = !mCallViewOpen && mVoiceMode && mOwnRecording;
			SetVoiceAnimation(VoiceAnimationItemL, recording);
			SetVoiceAnimation(VoiceAnimationItemR, recording);
			if (TmpVoicingTime != null & recording)
			{
				// Rounds the remaining seconds up, clamped at 0. For example, 4.2 shows "5s".
				TmpVoicingTime.text = recording && mChatSystem != null
					? Mathf.CeilToInt(Mathf.Max(0, mChatSystem.GetVoiceInputRemainingSeconds()))
					+ "s"
					: string.Empty;
			}
			if (InputChat != null)
			{
				InputChat.interactable =!mCallViewOpen && !mSwitchPending && !mVoiceMode;
			}
			if (mBtnSend != null)
			{
				// In voice mode the send button is enabled only after recording has actually
				// started.
				mBtnSend.interactable = !mCallViewOpen && !mSwitchPending && (!mVoiceMode || recording);
			}
		}

		/// <summary>
		/// Accepts null components and only calls SetActive when the active state actually changes.
		/// </summary>
		private static void SetActive(UnityEngine.Component component, bool active)
		{
			if (component != null && component.gameObject.activeSelf != active)
			{
				component.gameObject.SetActive(active);
			}
		}

		/// <summary>
		/// Applies at once on the first call after enable, while the component is inactive, or
		/// while the call view is open. Otherwise it animates only the parts whose visibility
		/// changed since the last call.
		/// </summary>
		private void RefreshInputPresentation(bool textVisible, bool recordingVisible)
		{
			var immediate = !mInputPresentationInitialized || !isActiveAndEnabled || mCallViewOpen;
			if (immediate || textVisible != mShowingTextInput)
			{
				SetInputPresentation(mTextInputMotion, textVisible, immediate);
			}
			if (immediate || recordingVisible != mShowingRecording)
			{
				SetInputPresentation(mRecordingMotion, recordingVisible, immediate);
			}
			mShowingTextInput = textVisible;
			mShowingRecording = recordingVisible;
			mInputPresentationInitialized = true;
		}

		private static void SetInputPresentation(ObviTroVisibilityMotion motion, bool visible, bool immediate)
		{
			if (immediate)
			{
				SetActive(motion, visible);
				if (visible)
				{
					motion.ShowImmediate();
				}
				else
				{
					motion.HideImmediate();
				}
				return;
			}
			if (visible)
			{
				// An inactive motion object is activated and snapped to hidden first, so Show
				// animates in from hidden.
				if (!motion.gameObject.activeSelf)
				{
					SetActive(motion, true);
					motion.HideImmediate();
				}
				motion.Show();
				return;
			}
			// The object is deactivated only when the hide finishes. Its CanvasGroup, which must
			// be on the same object, stops taking input at once, so fading-out controls cannot be
			// clicked.
			motion.Hide(() => SetActive(motion, false));
			var group = motion.GetComponent<CanvasGroup>();
			group.interactable = group.blocksRaycasts = false;
		}

		private static void SetVoiceAnimation(RectTransform item, bool active)
		{
			if (item == null)
			{
				return;
			}
			// Stopping leaves the item active; only the animation halts.
			if (active)
			{
				SetActive(item, true);
			}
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
			// Forces looping on the component and on its default clip's state. It plays only when
			// not already playing, because this runs every frame while recording.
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
		/// Losing application focus abandons any owned recording.
		/// </summary>
		private void OnApplicationFocus(bool focused)
		{
			if (!focused)
			{
				CancelChatRecording();
			}
		}

		/// <summary>
		/// Returns the first child button with that exact name, including inactive ones, or null.
		/// </summary>
		private Button FindChildButton(string buttonName)
		{
			var buttons = GetComponentsInChildren<Button>(true);
			for (var index = 0; index < buttons.Length; index++)
			{
				if (buttons[index] != null && buttons[index].name == buttonName)
				{
					return buttons[index];
				}
			}
			return null;
		}

		/// <summary>
		/// Stores the sprites assigned in the scene for the three skill tabs. ApplyModeStyle
		/// reassigns them to the tab icons and uses them for the current-mode icon.
		/// </summary>
		private void CacheSkillIcons()
		{
			var iconImages = new Image[]
			{
				IconSkillChat,
				IconSkillPlanning,
				IconSkillFortune
			};
			for (var index = 0; index < iconImages.Length; index++)
			{
				if (iconImages[index] == null || iconImages[index].sprite == null)
				{
					throw new InvalidOperationException(
						$"[UIMainNew] 技能图标 {index} 缺少 Image 或 Sprite 绑定。");
				}
				mSkillIcons[index] = iconImages[index].sprite;
			}
		}

		/// <summary>
		/// The call UI is torn down first, then the page is disabled (a no-op if OnDisable already
		/// ran), and only then is the controller disposed.
		/// </summary>
		protected override void OnBeforeDestroy()
		{
			DisposeRealtimeCallUI();
			DisableChatController();
			mChatController?.Dispose();
			mChatController = null;
			BtnChat?.onClick.RemoveListener(SelectChat);
			BtnPlanning?.onClick.RemoveListener(SelectPlanning);
			BtnFortune?.onClick.RemoveListener(SelectFortune);
			BtnMemo?.onClick.RemoveListener(SelectMemo);
			BtnInputSwitch?.onClick.RemoveListener(SwitchChatInput);
			BtnClearVoice?.onClick.RemoveListener(CancelChatRecording);
			mBtnSend?.onClick.RemoveListener(SendChat);
			Array.Clear(mSkillIcons, 0, mSkillIcons.Length);
		}

		RectTransform IChatPageControllerHost.ChatPageLayoutRoot => transform as RectTransform;
		bool IChatPageControllerHost.IsChatPageActiveAndEnabled => isActiveAndEnabled;
		Coroutine IChatPageControllerHost.StartChatPageCoroutine(IEnumerator routine) => StartCoroutine(routine);
		void IChatPageControllerHost.StopChatPageCoroutine(Coroutine routine) => StopCoroutine(routine);
		[SerializeField]
		private Color[] mModeColors = new Color[4];
		[SerializeField]
		private Color[] mModeTextColors = new Color[4];
		[SerializeField]
		private Color[] mModeInputColors = new Color[4];
		[SerializeField]
		private TMP_Text mChatTabLabel;
		/// <summary>
		/// Set once the original tab layout has been captured by RefreshChatTabWidth.
		/// </summary>
		private bool mTabLayoutCached;
		private float mChatTabWidth;
		private Vector2 mChatTabPosition;
		private Vector2 mMemoTabPosition;
		private Vector2 mChatLabelPosition;
		[SerializeField]
		private Image[] mModeBackgrounds;
		[SerializeField]
		private Image mCurrentSkillBackground;
		[SerializeField]
		private RectTransform mOrdinaryInputArea;
		[SerializeField]
		private ObviTroVisibilityMotion mTextInputMotion;
		[SerializeField]
		private ObviTroVisibilityMotion mRecordingMotion;
		[SerializeField]
		private ObviTroVisibilityMotion mMemoHintMotion;
		[SerializeField]
		[Min(0)]
		private float mMemoHintSpacing = 12;
		[SerializeField]
		[Min(0)]
		private float mModeColorDuration = 0.15f;
		[SerializeField]
		[Min(0)]
		private float mModeIconDuration = 0.06f;
		/// <summary>
		/// The last mode ApplyChatDisplay saw. It is null until the first display, so the memo hint
		/// check always runs the first time.
		/// </summary>
		private SkillChatMode? mLastHintMode;
		[SerializeField]
		private Image mMemoIconPrevious;
		[SerializeField]
		private Image mCurrentIconPrevious;
		/// <summary>
		/// The sequence for the current mode change. When null, colour and icon changes apply
		/// immediately.
		/// </summary>
		private Sequence mModeStyleTween;
		private bool mHasModeStyle;
		private bool mInputPresentationInitialized;
		private bool mShowingTextInput;
		private bool mShowingRecording;
		private SkillChatMode mDisplayedMode;
		/// <summary>
		/// Holds the sprites for tabs 0 to 2, filled in Awake and cleared on destroy.
		/// </summary>
		private readonly Sprite[] mSkillIcons = new Sprite[3];
		[SerializeField]
		private Sprite mMemoSelectedIcon;
		[SerializeField]
		private Sprite mMemoUnselectedIcon;
		private AIChatSystem mChatSystem;
		private AITextChatStoreModel mChatStore;
		private SkillChatSystem mSkillChatSystem;
		private ChatPageController mChatController;
		private Button mBtnSend;
		private bool mChatPageEnabled;
		/// <summary>
		/// True from a mode request until its completion or a mode-changed event; it blocks
		/// sending, recording, calls and further switches.
		/// </summary>
		private bool mSwitchPending;
		/// <summary>
		/// Incremented on every switch request and every disable; completions carrying an older
		/// value are dropped.
		/// </summary>
		private int mSwitchVersion;
		private bool mVoiceMode;
		/// <summary>
		/// True only while a voice capture started by this widget is in progress.
		/// </summary>
		private bool mOwnRecording;
		/// <summary>
		/// Unscaled time of the first Recording event, or -1 while no owned recording has started.
		/// </summary>
		private float mRecordingStarted = -1;
		/// <summary>
		/// Input text saved on disable and handed back to the controller on enable.
		/// </summary>
		private string mChatDraft = string.Empty;
		[SerializeField]
		public LoopListView2 ChatScrollerView;
		[SerializeField]
		public Button BtnChat;
		[SerializeField]
		public Image ImgSelectChat;
		[SerializeField]
		public Image IconSkillChat;
		[SerializeField]
		public TextMeshProUGUI TmpSkillChat;
		[SerializeField]
		public Button BtnPlanning;
		[SerializeField]
		public Image ImgSelectPlanning;
		[SerializeField]
		public Image IconSkillPlanning;
		[SerializeField]
		public TextMeshProUGUI TmpSkillPlanning;
		[SerializeField]
		public Button BtnMemo;
		[SerializeField]
		public Image ImgSelectMemo;
		[SerializeField]
		public Image IconSkillMemo;
		[SerializeField]
		public TextMeshProUGUI TmpSkillMemo;
		[SerializeField]
		public Button BtnFortune;
		[SerializeField]
		public Image ImgSelectFortune;
		[SerializeField]
		public Image IconSkillFortune;
		[SerializeField]
		public TextMeshProUGUI TmpSkillFortune;
		[SerializeField]
		public Image ImgCurIcon;
		[SerializeField]
		public Button BtnInputSwitch;
		[SerializeField]
		public Image ImgSwitchVoice;
		[SerializeField]
		public TMP_InputField InputChat;
		[SerializeField]
		public Button BtnSend;
		[SerializeField]
		public Image TransVoicing;
		[SerializeField]
		public RectTransform VoiceAnimationItemL;
		[SerializeField]
		public RectTransform VoiceAnimationItemR;
		[SerializeField]
		public TextMeshProUGUI TmpVoicingTime;
		[SerializeField]
		public Button BtnClearVoice;
		[SerializeField]
		public Button BtnRealtimeCall;
		[SerializeField]
		public Button BtnCallMicrophone;
		[SerializeField]
		public Button BtnEndCall;
		[SerializeField]
		public Image ImgCallMicOn;
		[SerializeField]
		public Image ImgCallMicOff;
		[SerializeField]
		public TextMeshProUGUI TmpCallStatus;
		[SerializeField]
		public RectTransform CallOrbRoot;
		[SerializeField]
		public RectTransform CallInputArea;
		[SerializeField]
		public CanvasGroup ChatHistoryGroup;
		[SerializeField]
		public CanvasGroup ChatSkillGroup;
		private AIRealtimeVoiceSystem mRealtimeCall;
		private VoiceCloudOrb mCallOrb;
		private bool mCallViewOpen;
		private bool mCallSubscribed;
		/// <summary>
		/// CanvasGroup values captured when the call view opens and written back when it closes.
		/// </summary>
		private float mHistoryAlpha;
		private float mSkillAlpha;
		private bool mHistoryInteractable;
		private bool mHistoryRaycasts;
		private bool mSkillInteractable;
		private bool mSkillRaycasts;
		public IArchitecture GetArchitecture() => GameApp.Interface;
		/// <summary>
		/// Nulls the public references; the private serialized fields are left untouched.
		/// </summary>
		public void Clear() {
			BtnRealtimeCall = null; BtnCallMicrophone = null; BtnEndCall = null; ImgCallMicOn = null;
			ImgCallMicOff = null; TmpCallStatus = null; CallOrbRoot = null; CallInputArea = null;
			ChatHistoryGroup = null; ChatSkillGroup = null;
			ChatScrollerView = null;
			BtnChat = null;
			ImgSelectChat = null;
			IconSkillChat = null;
			TmpSkillChat = null;
			BtnPlanning = null;
			ImgSelectPlanning = null;
			IconSkillPlanning = null;
			TmpSkillPlanning = null;
			BtnMemo = null;
			ImgSelectMemo = null;
			IconSkillMemo = null;
			TmpSkillMemo = null;
			BtnFortune = null;
			ImgSelectFortune = null;
			IconSkillFortune = null;
			TmpSkillFortune = null;
			ImgCurIcon = null;
			BtnInputSwitch = null;
			ImgSwitchVoice = null;
			InputChat = null;
			BtnSend = null;
			TransVoicing = null;
			VoiceAnimationItemL = null;
			VoiceAnimationItemR = null;
			TmpVoicingTime = null;
			BtnClearVoice = null;
		}
		public override string ComponentName => "UIMainNew_ChatPanel_ChatWidget";
		public bool IsCallViewOpen => mCallViewOpen;
		/// <summary>
		/// Finds the orb component on CallOrbRoot and hooks the call buttons. The closing refresh
		/// leaves the view closed, because nothing is subscribed yet.
		/// </summary>
		private void InitializeRealtimeCallUI()
		{
			mRealtimeCall = this.GetSystem<AIRealtimeVoiceSystem>();
			mCallOrb = CallOrbRoot != null ? CallOrbRoot.GetComponent<VoiceCloudOrb>() : null;
			if (BtnRealtimeCall != null)
			{
				BtnRealtimeCall.onClick.AddListener(EnterCallMode);
			}
			if (BtnCallMicrophone != null)
			{
				BtnCallMicrophone.onClick.AddListener(ToggleCallMicrophone);
			}
			if (BtnEndCall != null)
			{
				BtnEndCall.onClick.AddListener(ExitCallMode);
			}
			RefreshRealtimeCallUI();
		}

		/// <summary>
		/// The guard stops a second subscription to Changed across repeated enables.
		/// </summary>
		private void EnableRealtimeCallUI()
		{
			if (mRealtimeCall == null || mCallSubscribed)
			{
				return;
			}
			mRealtimeCall.Changed += RefreshRealtimeCallUI;
			mCallSubscribed = true;
			RefreshRealtimeCallUI();
		}

		/// <summary>
		/// Unsubscribes and forces the call view shut, whatever the call's current status.
		/// </summary>
		private void DisableRealtimeCallUI()
		{
			if (mCallSubscribed)
			{
				mRealtimeCall.Changed -= RefreshRealtimeCallUI;
				mCallSubscribed = false;
			}
			ApplyCallView(false);
			RefreshChatInput();
		}

		private void DisposeRealtimeCallUI()
		{
			DisableRealtimeCallUI();
			if (BtnRealtimeCall != null)
			{
				BtnRealtimeCall.onClick.RemoveListener(EnterCallMode);
			}
			if (BtnCallMicrophone != null)
			{
				BtnCallMicrophone.onClick.RemoveListener(ToggleCallMicrophone);
			}
			if (BtnEndCall != null)
			{
				BtnEndCall.onClick.RemoveListener(ExitCallMode);
			}
		}

		/// <summary>
		/// Polled each frame while the call view is open, because the duration timer and the output
		/// level change continuously.
		/// </summary>
		private void UpdateRealtimeCallUI()
		{
			if (!mCallViewOpen || mRealtimeCall == null)
			{
				return;
			}
			RefreshRealtimeCallStatus();
			if (mCallOrb != null)
			{
				var speaking = mRealtimeCall.IsConnected &&
					mRealtimeCall.Activity == ObviTro.RealtimeVoice.Activity.Speaking;
				mCallOrb.SetSpeaking(speaking);
				mCallOrb.SetVoiceLevel(speaking ? mRealtimeCall.OutputLevel : 0f);
			}
		}

		/// <summary>
		/// The guards run in order: widget state, missing call UI, feature availability, then the
		/// text chat connection. When SetCallMode fails, a closing call gets its own message;
		/// otherwise the last error is shown, or a generic text if that is empty. The view itself
		/// opens only through RefreshRealtimeCallUI once the status leaves Idle.
		/// </summary>
		public void EnterCallMode()
		{
			Miss.LogUtilits.LogDiagnostic("[RealtimeVoice] stage=entry_clicked source=main_chat active=" + isActiveAndEnabled + " view_open=" + mCallViewOpen + " switching=" + mSwitchPending + " system_ready=" + (mRealtimeCall != null));
			if (!isActiveAndEnabled || mRealtimeCall == null || mCallViewOpen || mSwitchPending ||
				mSkillChatSystem?.GetCurrentMode() == SkillChatMode.Memo)
			{
				return;
			}
			if (BtnRealtimeCall == null || BtnCallMicrophone == null || BtnEndCall == null ||
				TmpCallStatus == null || mCallOrb == null || ChatHistoryGroup == null || ChatSkillGroup == null)
			{
				this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("chat.callPanelMissing"), 2f);
				return;
			}
			if (!mRealtimeCall.IsFeatureEnabled)
			{
				this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("chat.callUnavailable"), 2f);
				return;
			}
			if (!mChatSystem.IsTextChatConnected)
			{
				mChatController.ShowConnectionPendingHint();
				return;
			}
			if (!mRealtimeCall.SetCallMode(true))
			{
				var error = mRealtimeCall.Status == ObviTro.RealtimeVoice.Lifecycle.Closing
					? LanKit.GetLan("chat.callEnding")
					: mRealtimeCall.LastError;
				this.GetSystem<HintTopToastSystem>()?.Show(
					string.IsNullOrEmpty(error) ? LanKit.GetLan("chat.callStartFailed") : error, 2f);
			}
			RefreshRealtimeCallUI();
		}

		/// <summary>
		/// Cancels recording and removes the submit listener, so Enter cannot send text during a
		/// call. The group states are saved before hiding, so closing restores the exact values
		/// rather than defaults.
		/// </summary>
		private void ApplyCallView(bool open)
		{
			if (mCallViewOpen == open)
			{
				return;
			}
			if (!open)
			{
				RestoreOrdinaryChatView();
				return;
			}
			CancelChatRecording();
			if (InputChat != null && mChatController != null)
			{
				InputChat.onSubmit.RemoveListener(mChatController.OnChatInputSubmit);
			}
			InputChat?.DeactivateInputField();
			mHistoryAlpha = ChatHistoryGroup.alpha;
			mHistoryInteractable = ChatHistoryGroup.interactable;
			mHistoryRaycasts = ChatHistoryGroup.blocksRaycasts;
			mSkillAlpha = ChatSkillGroup.alpha;
			mSkillInteractable = ChatSkillGroup.interactable;
			mSkillRaycasts = ChatSkillGroup.blocksRaycasts;
			ChatHistoryGroup.alpha = ChatSkillGroup.alpha = 0;
			ChatHistoryGroup.interactable = ChatHistoryGroup.blocksRaycasts = false;
			ChatSkillGroup.interactable = ChatSkillGroup.blocksRaycasts = false;
			mCallViewOpen = true;
			RefreshChatInput();
			RefreshSwitchButtons();
		}

		/// <summary>
		/// Ends the call; the view closes when a later refresh finds the status back at Idle.
		/// </summary>
		public void ExitCallMode()
		{
			if (mRealtimeCall == null)
			{
				return;
			}
			mRealtimeCall.EndCallAndResumeLegacyVoiceByUser();
			RefreshRealtimeCallUI();
		}

		/// <summary>
		/// The submit listener is removed before it is added again, so restoring twice never leaves
		/// two listeners. It is re-added only while the page is enabled.
		/// </summary>
		private void RestoreOrdinaryChatView()
		{
			mCallViewOpen = false;
			mCallOrb?.SetVoiceLevel(0f);
			mCallOrb?.SetSpeaking(false);
			if (ChatHistoryGroup != null)
			{
				ChatHistoryGroup.alpha = mHistoryAlpha;
				ChatHistoryGroup.interactable = mHistoryInteractable;
				ChatHistoryGroup.blocksRaycasts = mHistoryRaycasts;
			}
			if (ChatSkillGroup != null)
			{
				ChatSkillGroup.alpha = mSkillAlpha;
				ChatSkillGroup.interactable = mSkillInteractable;
				ChatSkillGroup.blocksRaycasts = mSkillRaycasts;
			}
			if (mChatPageEnabled && InputChat != null && mChatController != null)
			{
				InputChat.onSubmit.RemoveListener(mChatController.OnChatInputSubmit);
				InputChat.onSubmit.AddListener(mChatController.OnChatInputSubmit);
			}
			RefreshChatInput();
			RefreshSwitchButtons();
		}

		public void ToggleCallMode()
		{
			if (mCallViewOpen)
			{
				ExitCallMode();
				return;
			}
			EnterCallMode();
		}

		/// <summary>
		/// When SetMicrophone fails, a toast appears; the refresh runs either way, so the icons
		/// match the system's reported state.
		/// </summary>
		private void ToggleCallMicrophone()
		{
			if (!mCallViewOpen || !mRealtimeCall.CanToggleMicrophone)
			{
				return;
			}
			if (!mRealtimeCall.SetMicrophone(!mRealtimeCall.MicrophoneEnabled))
			{
				this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("chat.microphoneSwitchFailed"), 2f);
			}
			RefreshRealtimeCallUI();
		}

		/// <summary>
		/// The view is open exactly when this widget is subscribed, active, has a call system and
		/// its status is not Idle. The mic button's target graphic follows whichever icon is
		/// visible, so press tints apply to the shown image.
		/// </summary>
		private void RefreshRealtimeCallUI()
		{
			ApplyCallView(mCallSubscribed && isActiveAndEnabled && mRealtimeCall != null
				&& mRealtimeCall.Status != ObviTro.RealtimeVoice.Lifecycle.Idle);
			RefreshChatInput();
			if (!mCallViewOpen || mRealtimeCall == null)
			{
				return;
			}

			var microphoneEnabled = mRealtimeCall.MicrophoneEnabled;
			BtnCallMicrophone.interactable = mRealtimeCall.CanToggleMicrophone;
			BtnCallMicrophone.targetGraphic = microphoneEnabled ? ImgCallMicOn : ImgCallMicOff;
			SetActive(ImgCallMicOn, microphoneEnabled);
			SetActive(ImgCallMicOff, !microphoneEnabled);
			RefreshRealtimeCallStatus();
		}

		/// <summary>
		/// The first matching condition wins. Failed shows a prefix followed by the last error, and
		/// an idle connected call shows listening or microphone off. The mm:ss suffix appears only
		/// while connected: for example, 125.7 seconds truncates to 125 and shows 02:05.
		/// </summary>
		private void RefreshRealtimeCallStatus()
		{
			var phase = mRealtimeCall.Status == ObviTro.RealtimeVoice.Lifecycle.Admitting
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
				: mRealtimeCall.MicrophoneEnabled ? LanKit.GetLan("chat.listening") : LanKit.GetLan("chat.microphoneOff");
			var elapsed = (long)mRealtimeCall.DurationSeconds;
			var text = phase + (mRealtimeCall.IsConnected
				? $"  {elapsed / 60L:00}:{elapsed % 60L:00}"
				: string.Empty);
			// The text is assigned only when it differs, since this runs every frame during a
			// call.
			if (TmpCallStatus != null && TmpCallStatus.text != text)
			{
				TmpCallStatus.text = text;
			}
		}
	}
}
