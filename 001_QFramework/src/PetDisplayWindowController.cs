/*
 * Declares shared data contracts: value-type event payloads, enums that give each member an
 * explicit number, static classes of string and float constants, and service interfaces. None of
 * the types here has a method body, so behavior lives in whatever implements the interfaces or
 * creates and reads the payloads. Several interfaces extend QFramework.IUtility, which marks an
 * implementation as a utility in a QFramework architecture. Because the payloads are structs,
 * assigning or passing one copies its fields, but array, list and object fields in the copy still
 * point at the same instances.
 */
using UnityEngine;

/// <summary>
/// Carries only the local id and no message text or state. The updated event below has the same
/// single field, so the two differ by type alone.
/// </summary>
public struct AIChatMessageAddedEvent
{
    public string LocalId;
}
public struct AIChatMessageUpdatedEvent
{
    public string LocalId;
}
public struct AIChatSessionResetEvent
{
    public string SessionId;
}
/// <summary>
/// The numbers are explicit, so a cast from int maps 0 to Get through 4 to Patch. Any other int
/// yields an unnamed value rather than an error.
/// </summary>
public enum AIHttpMethod
{
    Get = 0,
    Post = 1,
    Put = 2,
    Delete = 3,
    Patch = 4
}
/// <summary>
/// Has the same member names and numbers as AILocalVoiceReadyState but is a separate type. Moving a
/// value between the two needs an explicit cast, which keeps the number.
/// </summary>
public enum AILocalMemoryServiceState
{
    Disabled = 0,
    Starting = 1,
    WaitingToken = 2,
    Ready = 3,
    Failed = 4
}
public struct AILocalMemoryServiceStateChangedEvent
{
    public AILocalMemoryServiceState State;
}
public enum AILocalVoiceReadyState
{
    Disabled = 0,
    Starting = 1,
    WaitingToken = 2,
    Ready = 3,
    Failed = 4
}
public struct AILocalVoiceReadyStateChangedEvent
{
    public AILocalVoiceReadyState State;
}
public struct AIMicrophoneSnapshotChangedEvent
{
    public AIMicrophoneState Snapshot;
}
/// <summary>
/// In a default instance, Count is 0 and RefreshRequired is false, so a payload built without
/// setting them asks for no refresh.
/// </summary>
public struct AIRealtimeInventoryDirtyEvent
{
    public string MsgId;
    public string Reason;
    public string ItemId;
    public int Count;
    public bool RefreshRequired;
    public AIRealtimeMessage Message;
}
/// <summary>
/// Items is a JArray reference. Copying this struct copies only the reference, so every copy sees
/// changes made to that array.
/// </summary>
public struct AIRealtimeItemsGrantedEvent
{
    public string MsgId;
    public string Reason;
    public string Source;
    public string SourceId;
    public Newtonsoft.Json.Linq.JArray Items;
    public AIRealtimeMessage Message;
}
/// <summary>
/// Const strings are inlined into the code that uses them, so a changed value reaches other
/// assemblies only after they are rebuilt. News and Stock have no dot, and the two bubble types use
/// underscores, so splitting type strings at a dot does not group these four with the rest.
/// </summary>
public static class AIRealtimeMessageType
{
    public const string ChatSTT = "chat.stt";
    public const string ChatTTS = "chat.tts";
    public const string ChatLLMPartial = "chat.llm_partial";
    public const string ChatLLMResponse = "chat.llm_response";
    public const string ObservationCaptureRequest = "observation.capture_request";
    public const string ReminderOperation = "reminder.operation";
    public const string SystemNotice = "system.notice";
    public const string SystemNotification = "system.notification";
    public const string MemoChangeConfirmation = "memo.change_confirmation";
    public const string InventoryChanged = "inventory.changed";
    public const string InventoryItemAdded = "inventory.item_added";
    public const string ItemsGranted = "asset.items_granted";
    public const string ProfileAffinityChanged = "profile.affinity_changed";
    public const string WalletChanged = "asset.wallet_changed";
    public const string StaminaChanged = "asset.stamina_changed";
    public const string MonthlyCardChanged = "asset.monthly_card_changed";
    public const string BenefitChanged = "asset.benefit_changed";
    public const string News = "news";
    public const string Stock = "stock";
    public const string PetBehaviorState = "pet.behavior_state";
    public const string PetBehaviorAction = "pet.behavior_action";
    public const string PetBehaviorActionStart = "pet.behavior_action_start";
    public const string PetBehaviorActionStop = "pet.behavior_action_stop";
    public const string PetTravelRewardNotice = "pet.travel_reward_notice";
    public const string PetStickers = "pet.stickers";
    public const string PetBubbleMessage = "pet_bubble_message";
    public const string PetBubblePrepare = "pet_bubble_prepare";
}
/// <summary>
/// Has the same fields as AIWebSocketStateChangedEvent but is a distinct type, so one cannot be
/// assigned to the other.
/// </summary>
public struct AIRealtimeSocketStateChangedEvent
{
    public bool IsConnected;
    public string Message;
}
public struct AIRealtimeSystemNoticeEvent
{
    public string MsgId;
    public string Level;
    public string Title;
    public string Content;
    public AIRealtimeMessage Message;
}
/// <summary>
/// Content comes with RequestId and SegmentIndex, the same pair the TTS sentence event carries, so
/// both kinds can be keyed alike.
/// </summary>
public struct AITextChatLLMPartialEvent
{
    public string Content;
    public string RequestId;
    public int SegmentIndex;
}
public struct AITextChatSTTEvent
{
    public string Text;
    public string SessionId;
    public string RequestId;
}
public struct AITextChatSentEvent
{
    public string Text;
    public string Sticker;
}
public struct AITextChatStickerEvent
{
    public string Sticker;
}
public struct AITextChatTTSSentenceEvent
{
    public string Text;
    public string Emotion;
    public string SessionId;
    public string RequestId;
    public int SegmentIndex;
}
public struct AITextChatTTSStartEvent
{
    public string SessionId;
    public string RequestId;
}
public struct AITextChatTTSStopEvent
{
    public string SessionId;
    public string RequestId;
}
public struct AIVoiceInputStateChangedEvent
{
    public VoiceInputState State;
    public string DeviceName;
}
public struct AIWakeWordDetectedEvent
{
    public string Keyword;
    public float Time;
}
public enum AIWakeWordProvider
{
    SherpaOnnx = 0
}
/// <summary>
/// Holds an RSA public key in the XML element layout that .NET's RSA.FromXmlString reads. It has
/// only Modulus and Exponent and no private parameters, so it can check signatures but cannot make
/// them.
/// </summary>
public static class AIWakeWordSignaturePublicKey
{
    public const string PublicKeyXml = "<RSAKeyValue><Modulus>nqSPgDPiNugYmDnN2Z+s9PKCdf1w5dPyUqbluhMbBKL0WVxaWOqMs+sehUy4GWEKjN+mYZPuXZb9CbR8fSiML7NkWqQSrfotUzqU+mXmjPoi1SVTv+R9j6k0Fso8zbpfTpgmKeXFQAYFX6j/+E/o9HMNUE0/St60dflq2keDXU4gwht5BU7BbhQyfnktOHSfgZ/U8ue6FP/fl3Tm1OaiRWitYIiJ8gZPfzoWIAPOZyXaGRKKNbTaV76j9QwFz2cToeuapQwrPxiNlZoVR1ilSPTmwHOGwGXe2MlwvJEZ6CsRjILN/4637ujshDYY2RcR0J+t37UsfeV+iHUjJbodXw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
/// <summary>
/// Disabled is 0 and is therefore what default gives; the detection and capture states sit between
/// Listening and Cooldown.
/// </summary>
public enum AIWakeWordState
{
    Disabled = 0,
    Listening = 1,
    WakeDetected = 2,
    CapturingCommand = 3,
    Cooldown = 4
}
public struct AIWakeWordStateChangedEvent
{
    public AIWakeWordState State;
    public string Reason;
}
public struct AIWakeWordToggleRequestResultEvent
{
    public bool RequestedEnabled;
    public bool Success;
    public string Reason;
}
public struct AIWebSocketReconnectAttemptEvent
{
    public int Attempt;
    public float DelaySeconds;
    public string Reason;
}
public struct AIWebSocketReconnectStartedEvent
{
    public string Reason;
}
public struct AIWebSocketReconnectSucceededEvent
{
    public int TotalAttempts;
}
public struct AIWebSocketStateChangedEvent
{
    public bool IsConnected;
    public string Message;
}
public struct AccountAssetsRefreshRequestedEvent
{
    public bool Wallet;
    public bool Inventory;
}
/// <summary>
/// MailPassword is 0, so an unset mode is the mail-and-password one.
/// </summary>
public enum AccountLoginMode
{
    MailPassword = 0,
    PhonePassword = 1,
    PhoneCode = 2
}
public struct AccountPhoneBindingChangedEvent
{
    public string PhoneBinding;
}
public struct AccountSessionChangedEvent
{
    public bool IsLoggedIn;
    public string MemoryNamespaceId;
}
/// <summary>
/// StatusCode is stored as a long, and the raw ResponseText travels with the reason.
/// </summary>
public struct AccountTokenExpiredEvent
{
    public long StatusCode;
    public string Reason;
    public string ResponseText;
}
public struct AffinitySnapshotChangedEvent
{
    public AffinitySnapshot Snapshot;
    public string Source;
    public int DeltaExp;
    public bool LevelChanged;
}
public struct AffinitySnapshotPullFailedEvent
{
    public string Error;
}
/// <summary>
/// None is 0, so a default-initialized reason is None rather than one of the four failure members.
/// </summary>
public enum BatteryExchangeValidationReason
{
    None = 0,
    EmptyOrZero = 1,
    NoAvailableExchange = 2,
    ExceedsBatteryBalance = 3,
    ExceedsEnergyCapacity = 4
}
/// <summary>
/// Carries both the ActiveBenefits array and the raw JSON text; Seq and ChangedAt are longs.
/// </summary>
public struct BenefitChangedEvent
{
    public string MessageId;
    public long Seq;
    public string Reason;
    public long ChangedAt;
    public ActiveBenefitDto[] ActiveBenefits;
    public string RawDataJson;
}
/// <summary>
/// Has the same Seq, ChangedAt and ActiveBenefits as BenefitChangedEvent plus a Source, without the
/// message id, reason or raw JSON.
/// </summary>
public struct BenefitSnapshotUpdatedEvent
{
    public long Seq;
    public long ChangedAt;
    public ActiveBenefitDto[] ActiveBenefits;
    public string Source;
}
public static class BenefitTypes
{
    public const string SmallMonthlyCardBenefit = "monthly_card_small";
    public const string LargeMonthlyCardBenefit = "monthly_card_large";
}
/// <summary>
/// Cooldown is 0 and so is the default mode.
/// </summary>
public enum ButtonClickGuardMode
{
    Cooldown = 0,
    UntilRelease = 1,
    UntilReleaseOrTimeout = 2
}
/// <summary>
/// Sending is 0, so an unset state reads as Sending, not Failed or Completed.
/// </summary>
public enum ChatMessageState
{
    Sending = 0,
    Sent = 1,
    Streaming = 2,
    Completed = 3,
    Failed = 4
}
public enum ChatRole
{
    User = 0,
    Assistant = 1,
    System = 2
}
public enum ChatScope
{
    Normal = 0,
    Skill1 = 1,
    Skill2 = 2,
    Memo = 3
}
public enum ChatSendButtonVisualState
{
    Text = 0,
    Voice = 1
}
public enum ChatVoiceButtonVisualState
{
    Normal = 0,
    Pressing = 1,
    Cancel = 2
}
/// <summary>
/// A default instance hides the voice button, blocks interaction, hides the cancel area, uses the
/// Text and Normal visuals and leaves CountdownText null.
/// </summary>
public struct ChatVoiceInputUiState
{
    public bool ShowVoiceButton;
    public bool CanInteractWithVoiceButton;
    public bool ShowCancelArea;
    public ChatVoiceButtonVisualState VoiceButtonVisualState;
    public ChatSendButtonVisualState SendButtonVisualState;
    public string CountdownText;
}
public struct CollectionRedDotClearedEvent
{
    /// <summary>
    /// Exposed as IReadOnlyList, so receivers can read the ids but this type offers no way to add
    /// or remove them; the list behind it may still change.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> ClearedIds;
}
public static class CompanionModeSocketMessageTypes
{
    public const string Switch = "companion.mode.switch";
    public const string State = "companion.mode.state";
}
public struct CompanionModeStateChangedEvent
{
    public string MessageId;
    public string RequestMessageId;
    public string PreviousMode;
    public string CurrentMode;
    public bool Changed;
}
/// <summary>
/// Plain float constants. StationSeconds, BgmSeconds and StallSeconds all hold 5f but stay separate
/// names, so one can change without the others.
/// </summary>
public static class CountryRadioPolicy
{
    public const float StationSeconds = 5f;
    public const float BgmSeconds = 5f;
    public const float BgmChainSeconds = 10f;
    public const float StallSeconds = 5f;
    public const float CooldownSeconds = 60f;
    public const float PrebufferSeconds = 2f;
    public const float ApiSeconds = 10f;
}
public struct CreditsBillingErrorEvent
{
    public string ErrorCode;
}
public struct CreditsBudgetNoticeEvent
{
    public string RequestId;
    public string NoticeCode;
    public string Message;
    public int MaxOutputTokens;
}
public struct CreditsOrderUpdatedEvent
{
    public CreditsOrder Order;
}
public struct CreditsSteamCancellationFailedEvent
{
    public string OrderId;
    public CreditsError Error;
}
public struct CreditsUpdatedEvent
{
    public string Resource;
}
public static class CurrencyDefine
{
    public const string Gold = "gold";
    public const string Battery = "battery";
}
/// <summary>
/// Distance is a float next to two flags; the struct itself does not enforce that IsTouching
/// implies IsNear.
/// </summary>
public struct EdgeInfo
{
    public ScreenEdge Edge;
    public float Distance;
    public bool IsNear;
    public bool IsTouching;
}
/// <summary>
/// Energy comes both as a raw long and as a float EnergyValue, with the raw natural, monthly and
/// battery parts beside them. The struct does not check that the parts add up.
/// </summary>
public struct EnergyChangedEvent
{
    public long EnergyRaw;
    public float EnergyValue;
    public long NaturalEnergyRaw;
    public long MonthlyEnergyRaw;
    public long BatteryEnergyRaw;
    public bool UseBatteryEnergy;
    public long Seq;
    public long ServerTime;
    public string Source;
}
public struct EnergyLowReminderEvent
{
    public long EnergyRaw;
    public float EnergyValue;
    public string Reason;
    public string Source;
}
public enum FontUsage
{
    UI = 0,
    Chat = 1,
    BitmapStable = 2
}
public enum GameClientType
{
    Unknown = 0,
    Launcher = 1,
    GameMain = 2
}
public struct GameMailArrivedEvent
{
    public string[] MailIds;
    public bool MailboxVisible;
}
public struct GameMailClaimCompletedEvent
{
    public GameMailBatch Batch;
}
public struct GameMailDetailChangedEvent
{
    public string MailId;
}
public struct GameMailOperationCompletedEvent
{
    public string Operation;
    public GameMailBatch Batch;
}
public enum GuideTopic
{
    Main = 0,
    Travel = 1,
    Memo = 2
}
/// <summary>
/// Extending QFramework.IUtility lets an implementation be registered and obtained as a utility.
/// Load, Save and Clear all act on a single credential snapshot.
/// </summary>
public interface IAccountCredentialStorage : QFramework.IUtility
{
    AccountCredentialSnapshot Load();
    void Save(AccountCredentialSnapshot credentials);
    void Clear();
}
/// <summary>
/// Also IDisposable, so it can be used in a using block. SetActiveAccount selects an account key,
/// while LoadMessages takes its key explicitly. CleanupExpired takes the current time in Unix-epoch
/// milliseconds.
/// </summary>
public interface IChatHistoryRepository : QFramework.IUtility, System.IDisposable
{
    bool IsInitialized { get; }
    string DatabasePath { get; }
    string ActiveAccountKey { get; }
    void Initialize(ChatHistoryDatabaseOptions options);
    void Shutdown();
    void SetActiveAccount(string accountKey);
    void ClearActiveAccount();
    void SaveMessage(ChatHistoryMessageRecord record);
    System.Collections.Generic.IReadOnlyList<ChatHistoryMessageRecord> LoadMessages(string accountKey);
    void ClearAllDataFiles();
    void CleanupExpired(long nowUnixMilliseconds);
}
/// <summary>
/// Takes UnityEngine.EventSystems.BaseEventData for the release check and receives whole
/// ChatVoiceInputUiState values rather than separate flags.
/// </summary>
public interface IChatVoiceInputView
{
    bool IsTextInputFocusedAndSelected();
    bool IsPointerReleasedOverSpeakButton(UnityEngine.EventSystems.BaseEventData eventData);
    void ApplyVoiceUi(ChatVoiceInputUiState uiState);
}
public interface IConfigRow
{
    string Id { get; }
}
/// <summary>
/// Adds a bool-returning TrySave on top of ISettingStorage.Save. QFramework.IUtility is listed
/// again even though ISettingStorage already brings it in, which C# permits.
/// </summary>
public interface IDurableSettingStorage : ISettingStorage, QFramework.IUtility
{
    bool TrySave<T>(string key, T value);
}
/// <summary>
/// Text and binary frames arrive through separate events. OnStateChanged passes a bool with a
/// string, the same pair the socket state events above carry.
/// </summary>
public interface IEventChannel
{
    bool IsConnected { get; }
    void Connect(string baseUrl);
    void Disconnect();
    void SendText(string json);
    void SendBinary(byte[] data);
    event System.Action<string, string> OnTextMessage;
    event System.Action<byte[]> OnBinaryMessage;
    event System.Action<bool, string> OnStateChanged;
}
public interface IForegroundObservationProvider
{
    ForegroundWindowSnapshot Capture();
}
/// <summary>
/// SendAsync takes an AIRuntimeDriver and returns a Task to await, whereas IRequestChannel reports
/// through success and error callbacks.
/// </summary>
public interface IGameObservationAnalyzeClient
{
    System.Threading.Tasks.Task<GameObservationSendResult> SendAsync(AIRuntimeDriver runner, GameObservationAnalyzeRequest request);
}
public interface IHttpAuthProvider
{
    bool HasAccessToken { get; }
    string AccessToken { get; }
}
public interface ILoadCfg
{
    bool IsLoadFinish { get; }
    void LoadTab();
}
/// <summary>
/// BeginPayment, QueryPayment and CancelPayment report through an onSuccess and an onError
/// callback, with the error given as a string; Supports and HandleCallback do not.
/// </summary>
public interface IPaymentProvider
{
    string Channel { get; }
    bool Supports(string method);
    void BeginPayment(PaymentCreateContext context, System.Action<PaymentBeginResult> onSuccess, System.Action<string> onError);
    void HandleCallback(PaymentProviderCallback callback);
    void QueryPayment(string orderId, System.Action<PaymentOrderDto> onSuccess, System.Action<string> onError);
    void CancelPayment(string orderId, System.Action onSuccess, System.Action<string> onError);
}
public interface IPetDisplayWindowService
{
    bool ApplyDisplayBounds(Rect bounds);
}
/// <summary>
/// Initialize takes the Camera to work with. Positions and sizes are Vector2 values, and the work
/// area is a Rect. Five events report window and tray actions.
/// </summary>
public interface IPlatformWindowService : QFramework.IUtility
{
    event System.Action CloseRequested;
    event System.Action Activated;
    event System.Action TaskbarButtonClicked;
    event System.Action DesktopShown;
    event System.Action TrayIconRightClicked;
    bool IsSupported { get; }
    void Initialize(Camera targetCamera);
    void ApplyStartupOptions();
    void SetTopmost(bool value);
    void SetTaskbarVisible(bool value);
    void ActivateWindow();
    void SendWindowToBackground();
    void BeginTrayMenuPopup();
    void EndTrayMenuPopup();
    void SetCloseRequestInterceptionEnabled(bool value);
    void SetClickThrough(bool value);
    void SetAutoHitTestEnabled(bool value);
    void SetSteamOverlayActive(bool active);
    Vector2 GetWindowPosition();
    void SetWindowPosition(Vector2 position);
    Vector2 GetWindowSize();
    void SetWindowSize(Vector2 size);
    Vector2 GetCursorPosition();
    bool TryGetTrayOverflowRect(out Rect rect);
    Rect GetWorkArea();
}
/// <summary>
/// MessageTypes lists the type strings a handler accepts, and Handle takes the whole message.
/// </summary>
public interface IRealtimeMessageHandler
{
    System.Collections.Generic.IReadOnlyList<string> MessageTypes { get; }
    void Handle(AIRealtimeMessage message);
}
public interface IRequestChannel
{
    void Send(AIRuntimeDriver runner, ChannelRequest request, System.Action<ChannelResponse> onSuccess, System.Action<ChannelResponse> onError);
}
public interface ISettingStorage : QFramework.IUtility
{
    bool HasKey(string key);
    T Load<T>(string key, T defaultValue = default);
    void Save<T>(string key, T value);
    void DeleteKey(string key);
}
/// <summary>
/// TryInitialize and TryGetLocalPlayerInfo report failure through their bool result and an out
/// errorMessage.
/// </summary>
public interface ISteamPlatformService : QFramework.IUtility
{
    event System.Action<SteamPaymentAuthorizationResult> PaymentAuthorizationReceived;
    event System.Action<bool> OverlayActiveChanged;
    bool IsPlatformSupported { get; }
    bool IsInitialized { get; }
    bool IsOverlayEnabled { get; }
    bool RequireSteam { get; }
    bool TryInitialize(out string errorMessage);
    void TickCallbacks();
    void Shutdown();
    bool TryGetLocalPlayerInfo(out SteamPlayerInfo playerInfo, out string errorMessage);
}
public interface ITopRightWidgetHost
{
    void MinimizeWidgetPanel(QFramework.UIPanel controlledPanel);
    void CloseWidgetPanel(QFramework.UIPanel controlledPanel);
}
/// <summary>
/// Process returns a bool and sets keyword through an out parameter, while IsReady and LastError
/// expose status. The engine is IDisposable.
/// </summary>
public interface IWakeWordEngine : System.IDisposable
{
    bool IsReady { get; }
    string LastError { get; }
    bool Initialize(AIWakeWordConfig config);
    void Reset();
    bool Process(float[] samples, int sampleRate, out string keyword);
}
/// <summary>
/// Prepare, Apply and Restore complete through callbacks with a WallpaperServiceResult. The mute
/// and volume setters return bool, and TryCaptureSnapshot yields the snapshot type that
/// RestoreAsync takes.
/// </summary>
public interface IWallpaperService : QFramework.IUtility
{
    bool IsSupported { get; }
    bool TryCaptureSnapshot(out WallpaperServiceSnapshot snapshot);
    void PrepareAsync(WallpaperApplyRequest request, System.Action<WallpaperServiceResult> onCompleted);
    void ApplyAsync(WallpaperApplyRequest request, System.Action<WallpaperServiceResult> onCompleted);
    bool SetVideoWallpaperMuted(bool muted);
    bool SetVideoWallpaperVolume(int volume);
    void RestoreAsync(WallpaperServiceSnapshot snapshot, System.Action<WallpaperServiceResult> onCompleted);
}
public interface IWindowCaptureProvider
{
    bool TryCapture(GameCaptureRequest request, out GameCaptureResult result);
}
public static class InventoryCategories
{
    public const string TravelItem = "travel_item";
}
public static class InventoryItemSources
{
    public const string Inventory = "inventory";
    public const string MonthlyCard = "monthly_card";
}
/// <summary>
/// A default badge is not visible and has null value and unit text.
/// </summary>
public struct InventoryItemTimeBadge
{
    public bool Visible;
    public string ValueText;
    public string UnitText;
}
public struct InventoryItemUsedEvent
{
    public InventoryUseData Data;
}
public struct InventoryListUpdatedEvent
{
    public InventoryListData Data;
}
public struct LanguageDisplayChangedEvent
{
    public LanguageDisplayPreparation Preparation;
}
public enum LanguageFontWeight
{
    Light = 0,
    Normal = 1,
    Medium = 2,
    Bold = 3
}
/// <summary>
/// Chinese and ChineseSimplified share the value 1, so they compare equal, and Enum.ToString on 1
/// returns one of the two names without a fixed choice. No member is 0 or 5, so
/// default(LanguageType) and a cast of 5 are unnamed values.
/// </summary>
public enum LanguageType
{
    Chinese = 1,
    ChineseSimplified = 1,
    English = 2,
    Japanese = 3,
    Korean = 4,
    German = 6,
    French = 7,
    Spanish = 8,
    PortugueseBrazil = 9,
    Russian = 10
}
/// <summary>
/// Idle is 0 and the default; Completed and Failed follow the two working stages.
/// </summary>
public enum LaunchRemoteWarmupStage
{
    Idle = 0,
    LoadingManifest = 1,
    Preloading = 2,
    Completed = 3,
    Failed = 4
}
/// <summary>
/// Progress is a float next to the completed and total counts, and GeneratedAtUtc is kept as a
/// string.
/// </summary>
public struct LaunchRemoteWarmupViewState
{
    public LaunchRemoteWarmupStage Stage;
    public float Progress;
    public int CompletedCount;
    public int TotalCount;
    public int GroupCount;
    public string GeneratedAtUtc;
    public string ErrorMessage;
}
/// <summary>
/// Failed is 99, apart from the stage numbers 1 to 8, so among named members a comparison such as
/// state &gt; EnterGame is true only for Failed.
/// </summary>
public enum LaunchState
{
    None = 0,
    Boot = 1,
    EnvCheck = 2,
    ConfigLoad = 3,
    ServerConnect = 4,
    CodeHotUpdatePrepare = 5,
    HotUpdatePrepare = 6,
    AccountCheck = 7,
    EnterGame = 8,
    Failed = 99
}
public struct MonthlyCardClaimNoticeChangedEvent
{
    public MonthlyCardClaimNotice Notice;
    public bool ShouldShowPopup;
    public string Source;
}
public static class MonthlyCardReasonValues
{
    public const string Purchased = "monthly_card_purchased";
    public const string Renewed = "monthly_card_renewed";
    public const string Upgraded = "monthly_card_upgraded";
}
public struct MonthlyCardStateChangedEvent
{
    public bool Active;
    public bool ClaimableToday;
    public bool ClaimedToday;
    public int RemainingDays;
    public string PlanId;
    public string DisplayName;
    public long DailyStaminaRaw;
    public long DailyGold;
    public RemoteImageAsset Icon;
    public long Seq;
    public long ChangedAt;
    public string Reason;
    public string Source;
}
public enum NewsFeedItemType
{
    News = 0,
    Stock = 1
}
public struct NewsFeedUpdatedEvent
{
    public string Source;
    public NewsFeedItemData[] Items;
}
/// <summary>
/// Login, registration and reset actions take 0 to 4, and the four send-code actions take 5 to 8.
/// </summary>
public enum OfficialLaunchAuthAction
{
    PasswordLogin = 0,
    PhoneCodeLogin = 1,
    Register = 2,
    ResetEmail = 3,
    ResetPhone = 4,
    SendRegisterCode = 5,
    SendResetEmailCode = 6,
    SendResetPhoneCode = 7,
    SendLoginPhoneCode = 8
}
/// <summary>
/// Success and SignedIn are separate flags, and CooldownSeconds is an int.
/// </summary>
public struct OfficialLaunchAuthResult
{
    public string RequestId;
    public OfficialLaunchAuthAction Action;
    public bool Success;
    public bool SignedIn;
    public string Message;
    public int CooldownSeconds;
}
/// <summary>
/// None is the literal "none", not null or empty, so a missing action type and None are different
/// values.
/// </summary>
public static class PaymentActionTypeDefine
{
    public const string None = "none";
    public const string SteamOverlay = "steam_overlay";
    public const string QrCode = "qr_code";
    public const string IframeUrl = "iframe_url";
    public const string BrowserUrl = "browser_url";
}
public struct PaymentCancelledEvent
{
    public PaymentOrderDto Order;
    public string Reason;
}
public static class PaymentChannelDefine
{
    public const string Steam = "steam";
    public const string OfficialWeb = "official";
}
public struct PaymentFailedEvent
{
    public PaymentOrderDto Order;
    public string Error;
}
public static class PaymentMethodDefine
{
    public const string SteamWallet = "steam_wallet";
    public const string WechatPay = "wechat_pay";
    public const string Alipay = "alipay";
}
public struct PaymentMethodsUpdatedEvent
{
    public string Channel;
    public PaymentMethodDto[] Methods;
}
public struct PaymentOrderChangedEvent
{
    public PaymentOrderDto Order;
    public string Source;
}
public struct PaymentOrderPollingTimedOutEvent
{
    public string OrderId;
    public PaymentOrderDto LastOrder;
}
public struct PaymentPendingOrdersRecoveredEvent
{
    public PaymentOrderDto[] Orders;
}
public struct PaymentSucceededEvent
{
    public PaymentOrderDto Order;
}
public struct PaymentWaitingUserActionEvent
{
    public PaymentOrderDto Order;
    public string ActionType;
    public string ActionPayload;
}
/// <summary>
/// Three layers numbered 0 to 2; default(PetAnimationLayer) is Base.
/// </summary>
public enum PetAnimationLayer
{
    Base = 0,
    Overlay = 1,
    Action = 2
}
/// <summary>
/// None is 0, so an unset policy is None rather than RefreshState or ResumePrevious.
/// </summary>
public enum PetAnimationResumePolicy
{
    None = 0,
    RefreshState = 1,
    ResumePrevious = 2
}
