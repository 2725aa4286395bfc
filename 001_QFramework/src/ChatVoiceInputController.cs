/*
 * Turns a voice button, the V key and per-frame polling into start, stop and cancel calls on
 * AIChatSystem, and pushes a fresh ChatVoiceInputUiState to the view after each change. There are
 * three ways to record. A short tap starts a toggle session, and a second tap cancels it. A press
 * held past the threshold records until release: letting go over the speak button sends, and
 * letting go anywhere else cancels. Holding V records until the key is released. Whether recording
 * is active comes only from the system, through OnVoiceInputStateChanged or SyncFromSystem; the
 * local flags only mark which input owns the session. Update must run every frame because the hold
 * threshold and the countdown are polled there.
 */
using UnityEngine;

/// <summary>
/// 左下角聊天语音输入控制器
/// </summary>
public sealed class ChatVoiceInputController
{
    /// <summary>
    /// Measured in unscaled time. A press shorter than this is a tap; a longer one becomes
    /// hold-to-record when EnableHoldToTalk is on.
    /// </summary>
    private const float HoldToRecordThresholdSeconds = 0.25f;

    /// <summary>
    /// 左下角语音按钮手势状态
    /// </summary>
    private enum VoiceButtonGestureState
    {
        /// <summary>
        /// 当前没有语音按钮按压
        /// </summary>
        Idle,
        /// <summary>
        /// 当前正在按压，尚未超过长按阈值
        /// </summary>
        Pressing,
        /// <summary>
        /// 当前已经进入长按录音
        /// </summary>
        Holding
    }

    private readonly AIChatSystem mChatSystem;
    private readonly IChatVoiceInputView mView;
    private readonly System.Action mShowConnectionPendingHint;

    /// <summary>
    /// BeginVoiceInput never writes this, so IsVoiceRecording stays false after a start request
    /// until the system reports Recording back.
    /// </summary>
    private VoiceInputState mCurrentVoiceInputState = VoiceInputState.Idle;
    private AILocalVoiceReadyState mCurrentLocalVoiceReadyState;
    private VoiceButtonGestureState mVoiceButtonGestureState = VoiceButtonGestureState.Idle;
    /// <summary>
    /// -1 means no press is being timed.
    /// </summary>
    private float mVoicePointerDownTime = -1f;
    /// <summary>
    /// These two flags record which input started the current session; they are cleared whenever
    /// the system reports Idle.
    /// </summary>
    private bool mIsVoiceHotkeyRecording;
    private bool mIsToggleButtonRecording;

    /// <summary>
    /// 是否允许按住说话
    /// </summary>
    public bool EnableHoldToTalk { get; set; } = true;

    /// <summary>
    /// 当前语音状态
    /// </summary>
    public VoiceInputState CurrentVoiceInputState => mCurrentVoiceInputState;

    /// <summary>
    /// 当前是否处于录音中
    /// </summary>
    private bool IsVoiceRecording => mCurrentVoiceInputState == VoiceInputState.Recording;

    /// <summary>
    /// 当前本地语音可用性是否满足开始录音条件
    /// </summary>
    private bool IsLocalVoiceReady => mCurrentLocalVoiceReadyState == AILocalVoiceReadyState.Ready;

    /// <summary>
    /// 当前是否存在可用麦克风
    /// </summary>
    private bool HasAvailableMicrophone => mChatSystem != null && mChatSystem.GetMicrophoneSnapshot().HasAvailableDevices;

    /// <summary>
    /// 当前语音按钮是否允许被点击
    /// </summary>
    private bool CanInteractWithVoiceButton => mChatSystem != null && (IsVoiceRecording || !IsLocalVoiceReady || HasAvailableMicrophone);

    /// <summary>
    /// 当前是否存在需要被取消的追踪中录音会话
    /// </summary>
    private bool HasTrackedVoiceSession => mVoiceButtonGestureState == VoiceButtonGestureState.Holding || mIsVoiceHotkeyRecording || mIsToggleButtonRecording;

    /// <summary>
    /// 构造聊天语音输入控制器
    /// </summary>
    public ChatVoiceInputController(AIChatSystem chatSystem, IChatVoiceInputView view, System.Action showConnectionPendingHint = null)
    {
        mChatSystem = chatSystem;
        mView = view;
        mShowConnectionPendingHint = showConnectionPendingHint;
    }

    /// <summary>
    /// 初始化并应用默认 UI 状态
    /// </summary>
    public void Initialize()
    {
        RefreshVoiceUi();
    }

    /// <summary>
    /// 聊天页激活后主动刷新一次系统状态
    /// </summary>
    public void OnPanelEnabled()
    {
        SyncFromSystem();
    }

    /// <summary>
    /// 聊天页关闭时主动清理本地语音交互残留状态
    /// </summary>
    public void OnPanelDisabled()
    {
        ResetVoicePressTracking(cancelOngoingRecording: true);
    }

    /// <summary>
    /// 应用焦点切换时清理本地语音交互残留状态
    /// </summary>
    /// <param name="hasFocus">当前是否重新获得输入焦点</param>
    public void OnApplicationFocusChanged(bool hasFocus)
    {
        if (!hasFocus)
        {
            ResetVoicePressTracking(cancelOngoingRecording: true);
        }
    }

    /// <summary>
    /// 每帧轮询语音输入热键和长按录音状态
    /// </summary>
    public void Update()
    {
        // Runs first so that a lost ready state clears any pending press before the hotkey and
        // hold checks read it.
        SyncLocalVoiceReadyState();

        HandleVoiceHotkey();
        HandleHoldToRecord();
        UpdateSpeakCountdown();
    }

    /// <summary>
    /// 语音按钮按下
    /// </summary>
    public void OnVoiceButtonPointerDown(UnityEngine.EventSystems.BaseEventData eventData)
    {
        // Presses are refused only when there is no chat system, or when voice is ready, not
        // recording and no microphone is found. A press while voice is not ready is still tracked,
        // though BeginVoiceInput will then refuse to start.
        if (!CanInteractWithVoiceButton)
        {
            return;
        }

        mVoiceButtonGestureState = VoiceButtonGestureState.Pressing;
        mVoicePointerDownTime = Time.unscaledTime;
        RefreshVoiceUi();
    }

    /// <summary>
    /// 语音按钮抬起
    /// </summary>
    public void OnVoiceButtonPointerUp(UnityEngine.EventSystems.BaseEventData eventData)
    {
        if (mVoiceButtonGestureState == VoiceButtonGestureState.Idle)
        {
            return;
        }

        VoiceButtonGestureState previousGestureState = mVoiceButtonGestureState;
        // Falls back to 0 when no press time was stored, so that case is handled as a tap.
        float pressDuration = mVoicePointerDownTime >= 0f ? Time.unscaledTime - mVoicePointerDownTime : 0f;

        mVoiceButtonGestureState = VoiceButtonGestureState.Idle;
        mVoicePointerDownTime = -1f;

        // Holding is set only by HandleHoldToRecord, so the release ends a hold recording instead
        // of acting as a tap.
        if (previousGestureState == VoiceButtonGestureState.Holding)
        {
            HandleHoldRelease(eventData);
            return;
        }

        // With hold-to-talk off, a long press is swallowed. For example, a 0.4 s press only
        // refreshes the UI and does not toggle recording.
        if (!EnableHoldToTalk && pressDuration >= HoldToRecordThresholdSeconds)
        {
            RefreshVoiceUi();
            return;
        }

        HandleVoiceButtonTap();
    }

    /// <summary>
    /// 语音按钮点击
    /// </summary>
    public void OnVoiceButtonClicked()
    {
        if (!CanInteractWithVoiceButton)
        {
            return;
        }

        // Clears any press in progress so that a click and a pointer gesture cannot both leave
        // tracking state behind.
        mVoiceButtonGestureState = VoiceButtonGestureState.Idle;
        mVoicePointerDownTime = -1f;
        HandleVoiceButtonTap();
    }

    /// <summary>
    /// 尝试通过发送按钮结束语音输入
    /// </summary>
    public bool TrySendVoiceFromSendButton()
    {
        // Returns true only when a recording was active and has now been asked to stop and send.
        if (mChatSystem == null || !IsVoiceRecording)
        {
            return false;
        }

        StopVoiceInput();
        return true;
    }

    /// <summary>
    /// 处理语音输入状态变化
    /// </summary>
    public void OnVoiceInputStateChanged(VoiceInputState state)
    {
        mCurrentVoiceInputState = state;
        // Clearing the ownership flags on Idle makes the next session start untagged, whichever
        // way the last one ended.
        if (mCurrentVoiceInputState == VoiceInputState.Idle)
        {
            mIsVoiceHotkeyRecording = false;
            mIsToggleButtonRecording = false;
        }

        RefreshVoiceUi();
    }

    /// <summary>
    /// 处理语音输入状态变化事件
    /// </summary>
    public void OnVoiceInputStateChanged(AIVoiceInputStateChangedEvent e)
    {
        OnVoiceInputStateChanged(e.State);
    }

    /// <summary>
    /// 处理麦克风快照变化
    /// </summary>
    public void OnMicrophoneSnapshotChanged()
    {
        RefreshVoiceUi();
    }

    /// <summary>
    /// 处理麦克风快照变化事件
    /// </summary>
    public void OnMicrophoneSnapshotChanged(AIMicrophoneSnapshotChangedEvent e)
    {
        OnMicrophoneSnapshotChanged();
    }

    /// <summary>
    /// 从聊天系统拉取当前语音输入状态
    /// </summary>
    public void SyncFromSystem()
    {
        if (mChatSystem == null)
        {
            return;
        }

        mCurrentVoiceInputState = mChatSystem.GetVoiceInputState();
        mCurrentLocalVoiceReadyState = mChatSystem.GetLocalVoiceReadyState();
        RefreshVoiceUi();
    }

    /// <summary>
    /// 同步本地语音就绪状态
    /// </summary>
    public void OnLocalVoiceReadyStateChanged(AILocalVoiceReadyState state)
    {
        mCurrentLocalVoiceReadyState = state;
        // When voice stops being ready and nothing is recording, a half-finished press is dropped
        // so that it cannot turn into a hold recording later.
        if (!IsLocalVoiceReady && !IsVoiceRecording)
        {
            mVoiceButtonGestureState = VoiceButtonGestureState.Idle;
            mVoicePointerDownTime = -1f;
            mIsVoiceHotkeyRecording = false;
            mIsToggleButtonRecording = false;
        }
        RefreshVoiceUi();
    }

    /// <summary>
    /// 同步本地语音就绪状态事件
    /// </summary>
    public void OnLocalVoiceReadyStateChanged(AILocalVoiceReadyStateChangedEvent e)
    {
        OnLocalVoiceReadyStateChanged(e.State);
    }

    /// <summary>
    /// 处理语音输入热键
    /// </summary>
    private void HandleVoiceHotkey()
    {
        if (Input.GetKeyDown(KeyCode.V))
        {
            // Skipped while the text field has focus, so typing the letter V does not start
            // recording.
            if (ShouldIgnoreVoiceHotkey())
            {
                return;
            }

            BeginVoiceInput(toggleSession: false, hotkeyRecording: true);
            return;
        }

        // Key release stops only a session that the hotkey itself started.
        if (Input.GetKeyUp(KeyCode.V) && mIsVoiceHotkeyRecording)
        {
            StopVoiceInput();
        }
    }

    /// <summary>
    /// 判断当前是否应忽略语音热键
    /// </summary>
    private bool ShouldIgnoreVoiceHotkey()
    {
        return mView != null && mView.IsTextInputFocusedAndSelected();
    }

    /// <summary>
    /// 处理按住录音逻辑
    /// </summary>
    private void HandleHoldToRecord()
    {
        // While a recording is already running, a press stays in Pressing, and its release is then
        // handled as a tap that stops or cancels.
        if (!EnableHoldToTalk || mVoiceButtonGestureState != VoiceButtonGestureState.Pressing || IsVoiceRecording)
        {
            return;
        }

        // Example: a press at t=10.00 is promoted on the first frame where t≥10.25.
        if (Time.unscaledTime - mVoicePointerDownTime < HoldToRecordThresholdSeconds)
        {
            return;
        }

        // Set before BeginVoiceInput so the UI refresh inside it draws the pressed look; it is
        // reverted to Idle if the start is refused.
        mVoiceButtonGestureState = VoiceButtonGestureState.Holding;
        if (!BeginVoiceInput(toggleSession: false, showCancelArea: true))
        {
            mVoiceButtonGestureState = VoiceButtonGestureState.Idle;
            RefreshVoiceUi();
        }
    }

    /// <summary>
    /// 处理语音按钮短按
    /// </summary>
    private void HandleVoiceButtonTap()
    {
        // A second tap on a toggle session cancels it rather than sending; a session owned by the
        // hotkey is stopped and sent instead.
        if (mIsToggleButtonRecording && IsVoiceRecording)
        {
            CancelVoiceInput();
            return;
        }

        if (IsVoiceRecording)
        {
            StopVoiceInput();
            return;
        }

        BeginVoiceInput(toggleSession: true, hotkeyRecording: false, showCancelArea: false);
    }

    /// <summary>
    /// 处理按住录音抬起
    /// </summary>
    private void HandleHoldRelease(UnityEngine.EventSystems.BaseEventData eventData)
    {
        bool releasedInsideSpeakButton = mView != null && mView.IsPointerReleasedOverSpeakButton(eventData);
        if (releasedInsideSpeakButton)
        {
            StopVoiceInput();
        }
        else
        {
            CancelVoiceInput();
        }
    }

    /// <summary>
    /// 开始语音输入
    /// </summary>
    private bool BeginVoiceInput(bool toggleSession = false, bool hotkeyRecording = false, bool showCancelArea = false)
    {
        // Checked first, so an unconnected text chat shows the pending hint and never starts
        // recording, even when other conditions would pass.
        if (mChatSystem != null && !mChatSystem.IsTextChatConnected)
        {
            mShowConnectionPendingHint?.Invoke();
            return false;
        }

        if (mChatSystem == null || mCurrentVoiceInputState != VoiceInputState.Idle || !IsLocalVoiceReady || !HasAvailableMicrophone)
        {
            return false;
        }

        // Flags are set and the UI refreshed before StartVoiceInput. At this point
        // IsVoiceRecording is still false, so a hold start passes showCancelArea to force the
        // cancel area on right away.
        mIsToggleButtonRecording = toggleSession;
        mIsVoiceHotkeyRecording = hotkeyRecording;
        RefreshVoiceUi(showCancelArea);
        mChatSystem.StartVoiceInput(false);
        return true;
    }

    /// <summary>
    /// 结束语音输入并发送
    /// </summary>
    private void StopVoiceInput()
    {
        if (mChatSystem == null || !IsVoiceRecording)
        {
            return;
        }

        // Only the hotkey flag is cleared here; the toggle flag stays until the system reports
        // Idle.
        mIsVoiceHotkeyRecording = false;
        RefreshVoiceUi();
        mChatSystem.StopVoiceInput();
    }

    /// <summary>
    /// 取消语音输入
    /// </summary>
    private void CancelVoiceInput()
    {
        if (mChatSystem == null || (!IsVoiceRecording))
        {
            return;
        }

        mIsVoiceHotkeyRecording = false;
        mIsToggleButtonRecording = false;
        RefreshVoiceUi();
        mChatSystem.CancelVoiceInput();
    }

    /// <summary>
    /// 倒计时展示
    /// </summary>
    private void UpdateSpeakCountdown()
    {
        if (!IsVoiceRecording)
        {
            return;
        }

        // Refreshing every frame while recording keeps the countdown text current.
        RefreshVoiceUi();
    }

    /// <summary>
    /// 清理按下与录音中的追踪状态
    /// </summary>
    /// <param name="cancelOngoingRecording">是否在输入停止时取消正在进行的录音会话</param>
    private void ResetVoicePressTracking(bool cancelOngoingRecording)
    {
        // Worked out before the flags are cleared, because HasTrackedVoiceSession reads them. A
        // recording that no local input started is left running.
        bool shouldCancelRecording = cancelOngoingRecording && IsVoiceRecording && HasTrackedVoiceSession;
        mVoiceButtonGestureState = VoiceButtonGestureState.Idle;
        mVoicePointerDownTime = -1f;
        mIsVoiceHotkeyRecording = false;
        mIsToggleButtonRecording = false;
        RefreshVoiceUi();

        if (!shouldCancelRecording || mChatSystem == null)
        {
            return;
        }

        mChatSystem.CancelVoiceInput();
    }

    /// <summary>
    /// 刷新 UI 状态
    /// </summary>
    /// <param name="showCancelAreaOverride">是否强制显示取消区域</param>
    private void RefreshVoiceUi(bool showCancelAreaOverride = false)
    {
        if (mView == null)
        {
            return;
        }

        ChatVoiceButtonVisualState voiceButtonVisualState = GetVoiceButtonVisualState();
        bool showVoiceButton = mChatSystem != null;

        ChatVoiceInputUiState uiState = new()
        {
            ShowVoiceButton = showVoiceButton,
            CanInteractWithVoiceButton = CanInteractWithVoiceButton,
            ShowCancelArea = showCancelAreaOverride || (mVoiceButtonGestureState == VoiceButtonGestureState.Holding && IsVoiceRecording),
            VoiceButtonVisualState = voiceButtonVisualState,
            SendButtonVisualState = IsVoiceRecording ? ChatSendButtonVisualState.Voice : ChatSendButtonVisualState.Text,
            CountdownText = GetCountdownText()
        };

        mView.ApplyVoiceUi(uiState);
    }

    /// <summary>
    /// 当系统本地语音状态没有正常上报时，主动拉取一次兜底
    /// </summary>
    private void SyncLocalVoiceReadyState()
    {
        if (mChatSystem == null)
        {
            return;
        }

        AILocalVoiceReadyState currentSystemState = mChatSystem.GetLocalVoiceReadyState();
        if (currentSystemState == mCurrentLocalVoiceReadyState)
        {
            return;
        }

        OnLocalVoiceReadyStateChanged(currentSystemState);
    }

    /// <summary>
    /// 获取语音按钮视觉状态
    /// </summary>
    private ChatVoiceButtonVisualState GetVoiceButtonVisualState()
    {
        if (mVoiceButtonGestureState == VoiceButtonGestureState.Pressing || mVoiceButtonGestureState == VoiceButtonGestureState.Holding)
        {
            return ChatVoiceButtonVisualState.Pressing;
        }

        if (mIsToggleButtonRecording && IsVoiceRecording)
        {
            return ChatVoiceButtonVisualState.Cancel;
        }

        return ChatVoiceButtonVisualState.Normal;
    }

    /// <summary>
    /// 获取倒计时文本
    /// </summary>
    private string GetCountdownText()
    {
        if (!IsVoiceRecording || mChatSystem == null)
        {
            return string.Empty;
        }

        // Rounds up, then clamps to the range 0 to the maximum duration. For example, 3.2 s left
        // shows "4s", and -0.5 shows "0s".
        int displaySeconds = Mathf.CeilToInt(mChatSystem.GetVoiceInputRemainingSeconds());
        displaySeconds = Mathf.Clamp(displaySeconds, 0, mChatSystem.GetVoiceInputMaxDurationSeconds());
        return $"{displaySeconds}s";
    }
}
