using System.Threading.Tasks;
using QFramework;

/// <summary>
/// The text chat: owns the realtime chat socket (AIRealtimeSocketService), the voice input sent
/// over it (AIVoiceInputService) and the microphone watch (SystemMicrophoneService).
///
/// The socket is persistent: it is created at login when RealtimeChat.EnableTextChat is on,
/// reconnects by itself after an unexpected drop (the service's reconnect loop) and is shut down
/// when the game entry is destroyed. Logout only disconnects it.
///
/// It also passes the local memory service state on as the local voice ready state (the two enums
/// share their values) and microphone changes on to the voice input and the chat pages.
/// </summary>
public class AIChatSystem : AbstractSystem
{
    private AIRealtimeSocketService mSocketService;
    private AIVoiceInputService mVoiceInputService;
    private SystemMicrophoneService mMicrophoneService;
    private IUnRegister mLocalMemoryStateUnregister;

    public bool IsTextChatConnected => mSocketService != null && mSocketService.IsConnected;

    /// <summary>
    /// Voice input can be used: the chat socket exists, the local voice is ready and the voice is
    /// not handed to a realtime call. The socket connection and the microphone are checked by the
    /// callers themselves.
    /// </summary>
    public bool IsVoiceInputAvailable => mVoiceInputService != null
        && GetLocalVoiceReadyState() == AILocalVoiceReadyState.Ready
        && !LegacyVoiceHandoff.Blocked;

    protected override void OnInit()
    {
        mLocalMemoryStateUnregister = this.RegisterEvent<AILocalMemoryServiceStateChangedEvent>(OnLocalMemoryServiceStateChanged);
        mMicrophoneService = new SystemMicrophoneService(OnMicrophoneSnapshotChanged);
        mMicrophoneService.StartMonitoring();
    }

    protected override void OnDeinit()
    {
        ShutdownPersistentTextChat();
        mMicrophoneService?.Dispose();
        mMicrophoneService = null;
        mLocalMemoryStateUnregister?.UnRegister();
        mLocalMemoryStateUnregister = null;
    }

    /// <summary>
    /// Called at login. Creates the socket on first use and connects it; from then on the service
    /// reconnects on its own until DisconnectTextChat or ShutdownPersistentTextChat.
    /// </summary>
    public void InitializePersistentTextChat()
    {
        var config = this.GetModel<AIBackendConfigModel>();
        if (config.RealtimeChat == null || !config.RealtimeChat.EnableTextChat)
        {
            return;
        }

        if (mSocketService == null)
        {
            mSocketService = new AIRealtimeSocketService(config, this.GetArchitecture());
            mVoiceInputService = new AIVoiceInputService(this.GetArchitecture(), mSocketService);
            mVoiceInputService.HandleMicrophoneSnapshotChanged(mMicrophoneService.GetSnapshot());
        }

        mSocketService.Connect();
    }

    /// <summary>
    /// Called when the game entry is destroyed: the socket is closed for good.
    /// </summary>
    public void ShutdownPersistentTextChat()
    {
        if (mSocketService == null)
        {
            return;
        }

        mVoiceInputService?.Dispose();
        mVoiceInputService = null;
        mSocketService.Disconnect();
        mSocketService = null;
    }

    public void ConnectTextChat()
    {
        mSocketService?.Connect();
    }

    /// <summary>
    /// A deliberate disconnect: no reconnect follows until the next connect.
    /// </summary>
    public void DisconnectTextChat()
    {
        mSocketService?.Disconnect();
    }

    /// <summary>
    /// Text and sticker both empty send nothing (the service refuses it).
    /// </summary>
    public bool SendTextChat(string text, string sticker)
    {
        return mSocketService != null && mSocketService.SendText(text, sticker);
    }

    public bool SendPetClick()
    {
        return mSocketService != null && mSocketService.SendPetClick();
    }

    public bool SendCompanionModeSwitch(string mode)
    {
        return mSocketService != null && mSocketService.SendCompanionModeSwitch(mode);
    }

    public bool SendTravelEventChooseOption(string eventId, string optionId)
    {
        return mSocketService != null && mSocketService.SendTravelEventChooseOption(eventId, optionId);
    }

    public bool SendTravelItemChange(string itemId, string action, string slot)
    {
        return mSocketService != null && mSocketService.SendTravelItemChange(itemId, action, slot);
    }

    public Task<GameObservationSendResult> SendObservationSnapshotAsync(GameObservationAnalyzeRequest request)
    {
        if (mSocketService == null)
        {
            return Task.FromResult(GameObservationSendResult.Fail("socket_not_connected"));
        }

        return mSocketService.SendObservationSnapshotAsync(request);
    }

    /// <summary>
    /// A realtime call takes the voice: the recording and the chat voice stop.
    /// </summary>
    public void ClearLegacyVoiceForRealtime()
    {
        CancelVoiceInput();
        mSocketService?.ClearLegacyVoiceForRealtime();
    }

    /// <summary>
    /// Records from the system default microphone. With bufferUntilSubmit nothing is sent until
    /// the recording is stopped.
    /// </summary>
    public void StartVoiceInput(bool bufferUntilSubmit)
    {
        if (mVoiceInputService == null || LegacyVoiceHandoff.Blocked)
        {
            return;
        }

        mVoiceInputService.StartRecording(GetMicrophoneSnapshot().ActiveDeviceName, bufferUntilSubmit);
    }

    public void StopVoiceInput()
    {
        mVoiceInputService?.StopRecording();
    }

    public void CancelVoiceInput()
    {
        mVoiceInputService?.CancelRecording();
    }

    public VoiceInputState GetVoiceInputState()
    {
        return mVoiceInputService != null ? mVoiceInputService.State : VoiceInputState.Idle;
    }

    public float GetVoiceInputElapsedSeconds()
    {
        return mVoiceInputService != null ? mVoiceInputService.RecordingElapsedSeconds : 0f;
    }

    public float GetVoiceInputRemainingSeconds()
    {
        return mVoiceInputService != null ? mVoiceInputService.RemainingRecordingSeconds : 0f;
    }

    public int GetVoiceInputMaxDurationSeconds()
    {
        return mVoiceInputService != null
            ? mVoiceInputService.MaxRecordingDurationSeconds
            : AIVoiceInputService.DefaultMaxRecordingSeconds;
    }

    /// <summary>
    /// Audio captured elsewhere (the wake word's shared microphone) streamed as voice input.
    /// </summary>
    public bool BeginExternalVoiceInput(int sampleRate, int channels, string source)
    {
        return mVoiceInputService != null && mVoiceInputService.BeginExternalRecording(sampleRate, channels, source);
    }

    public bool AppendExternalVoiceInputSamples(float[] samples, int sampleRate, int channels)
    {
        return mVoiceInputService != null && mVoiceInputService.AppendExternalRecordingSamples(samples, sampleRate, channels);
    }

    public bool EndExternalVoiceInput()
    {
        return mVoiceInputService != null && mVoiceInputService.EndExternalRecording();
    }

    public bool CancelExternalVoiceInput()
    {
        return mVoiceInputService != null && mVoiceInputService.CancelExternalRecording();
    }

    public AIMicrophoneState GetMicrophoneSnapshot()
    {
        return mMicrophoneService != null ? mMicrophoneService.GetSnapshot() : new AIMicrophoneState(null);
    }

    public AILocalVoiceReadyState GetLocalVoiceReadyState()
    {
        var localMemory = this.GetSystem<AILocalMemoryServiceSystem>();
        return localMemory != null
            ? (AILocalVoiceReadyState)(int)localMemory.State
            : AILocalVoiceReadyState.Disabled;
    }

    private void OnLocalMemoryServiceStateChanged(AILocalMemoryServiceStateChangedEvent e)
    {
        this.SendEvent(new AILocalVoiceReadyStateChangedEvent
        {
            State = (AILocalVoiceReadyState)(int)e.State
        });
    }

    private void OnMicrophoneSnapshotChanged(AIMicrophoneState snapshot)
    {
        mVoiceInputService?.HandleMicrophoneSnapshotChanged(snapshot);
        this.SendEvent(new AIMicrophoneSnapshotChangedEvent
        {
            Snapshot = snapshot
        });
    }
}
