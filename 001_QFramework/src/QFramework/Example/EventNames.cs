/*
 * Declares the shared vocabulary that other parts of the program exchange. It holds enums for
 * states and option sets, plain structs that carry event payloads, static classes of string
 * constants for message types, keys and values, and three small interfaces. Nothing here holds
 * state or runs logic. Each struct is only public fields, so a default instance has null strings
 * and references, zero numbers, and enum value 0. Const strings are copied into callers at compile
 * time, and explicit enum numbers matter wherever a value is cast or stored as an integer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 桌宠状态枚举
/// 包含所有互相独立的一级状态
/// </summary>
public enum PetState
{
    /// <summary>
    /// Only Dragging is numbered. Idle takes 0 and the rest count on from 2, so DragEnd is 3,
    /// EdgeCling 4 and Click 5, and the value 1 names no state.
    /// </summary>
    Idle,       // 待机/休息状态
    Dragging = 2,   // 拖拽中
    DragEnd,    // 拖拽结束
    EdgeCling,  // 边缘贴附中
    Click,       // 被点击
}

/// <summary>
/// 正在执行的桌宠服务端行为动作事件。
/// </summary>
public struct PetBehaviorActionChangedEvent
{
    /// <summary>
    /// RawDataJson is kept as a string next to the parsed fields. In a default instance every
    /// string is null, Seq is 0 and IsActive is false.
    /// </summary>
    public string MessageId;
    public long Seq;
    public string StateId;
    public string ActionId;
    public string ActionType;
    public string ActionState;
    public bool IsActive;
    public string RequestId;
    public string RawDataJson;
}

/// <summary>
/// 桌宠服务端行为动作生命周期结束事件。
/// </summary>
public struct PetBehaviorActionCompletedEvent
{
    /// <summary>
    /// Unlike the changed event, this one has no MessageId or Seq, so it can only be matched to an
    /// action by StateId, ActionId and ActionType.
    /// </summary>
    public string StateId;
    public string ActionId;
    public string ActionType;
    public string Reason;
}

/// <summary>
/// 桌宠行为 Socket 消息已解析并忽略时派发的事件。
/// </summary>
public struct PetBehaviorSocketMessageIgnoredEvent
{
    public string MessageId;
    public string MessageType;
    public string Reason;
    public string RawDataJson;
}

/// <summary>
/// 桌宠服务端状态切换事件。
/// </summary>
public struct PetBehaviorStateChangedEvent
{
    /// <summary>
    /// The previous and current state ids travel in one event, so a handler does not need to
    /// remember the last state to know which one was left.
    /// </summary>
    public string MessageId;
    public long Seq;
    public string PreviousStateId;
    public string CurrentStateId;
    public string RawDataJson;
}

/// <summary>
/// 悬浮球/全局气泡点击发包状态变更事件
/// </summary>
public struct PetBubbleClickSendStateEvent
{
    public bool Sent;
    public string Reason;
}

/// <summary>
/// 服务端动态气泡音频已备好，可由桌宠语音总队列继续播放。
/// </summary>
public struct PetBubbleDynamicReadyEvent
{
    public string BubbleId;
    public string Source;
    public string RequestId;
    public string StreamId;
    public string Text;
    /// <summary>
    /// PcmBytes is an array, so every copy of this struct shares the same bytes. SampleRate and
    /// Channels describe those bytes and are 0 in a default instance.
    /// </summary>
    public byte[] PcmBytes;
    public int SampleRate;
    public int Channels;
}

/// <summary>
/// 桌宠气泡 WebSocket 消息类型常量。
/// </summary>
public static class PetBubbleSocketMessageTypes
{
    /// <summary>
    /// The constants fall into three groups: message types, scene names and source names. No value
    /// repeats within the class.
    /// </summary>
    public const string PetClick = "pet_click";
    public const string PetBubbleMessage = "pet_bubble_message";
    public const string PetBubblePrepare = "pet_bubble_prepare";

    public const string SceneChat = "chat";
    /// <summary>
    /// "pet_bubble" is a prefix of both pet_bubble_ message types, so these strings must be
    /// compared whole rather than with StartsWith.
    /// </summary>
    public const string ScenePetBubble = "pet_bubble";

    public const string SourceClickResponse = "click_response";
    public const string SourceDailyState = "daily_state";
    public const string SourceScreenshotAnalysis = "screenshot_analysis";
    public const string SourceProactiveDialogue = "proactive_dialogue";
}

/// <summary>
/// 气泡或气泡对话框收到固定台词时通知当前目标。
/// </summary>
public struct PetBubbleFixedLineReceivedEvent
{
    public string MessageId;
    public string Source;
    public string LineId;
}

/// <summary>
/// 桌宠动画槽位。
/// </summary>
public enum PetAnimationSlot
{
    /// <summary>
    /// Values are spaced into bands: 0 to 1 idle, 10 to 11 Afk, 40 and 60 edges, 80 to 82 speaking,
    /// 100 to 121 dragging and 140 click. The gaps leave room for new members, but code that stores
    /// or compares slots as integers depends on these exact numbers.
    /// </summary>
    Idle = 0,
    Idle_2 = 1,

    AfkHide = 10,
    AfkShow = 11,

    EdgeLeft = 40,
    EdgeRight = 60,
    Speaking = 80,
    /// <summary>
    /// The speaking variants of both edges are 81 and 82, next to Speaking at 80, rather than next
    /// to EdgeLeft at 40 or EdgeRight at 60.
    /// </summary>
    EdgeLeftSpeaking = 81,
    EdgeRightSpeaking = 82,

    Dragging = 100,
    /// <summary>
    /// Each angry slot sits just after its plain counterpart's base value: DraggingAngryTransition
    /// 110 and DraggingAngry 111 follow Dragging 100, and DragEndAngry 121 follows DragEnd 120.
    /// </summary>
    DraggingAngryTransition = 110,
    DraggingAngry = 111,
    DragEnd = 120,
    DragEndAngry = 121,

    Click = 140
}

/// <summary>
/// 同优先级重复请求动画轨道时的切换策略。
/// </summary>
public enum PetAnimationSamePriorityPolicy
{
    /// <summary>
    /// Ignore is 0, so a policy field left at its default resolves to Ignore.
    /// </summary>
    Ignore = 0,
    RestartIfSameKey = 1,
    ReplaceIfSameGroup = 2,
    Replace = 3 
}
/// <summary>
/// 聊天框避让状态变更事件
/// </summary>
public struct PetChatPanelAvoidanceChangedEvent
{
    public bool IsAvoidanceActive;
}

/// <summary>
/// 聊天框显隐状态变更事件
/// </summary>
public struct PetChatPanelVisibleChangedEvent
{
    public bool IsVisible;
}

/// <summary>
/// 表情气泡播放请求。
/// </summary>
public struct PetEmotionBubblePlayRequestEvent
{
    public string MessageId;
    public string RequestId;
    public string StickerId;
    public string ExpressionId;
    public string BubbleId;
    public RemoteImageAsset BubbleAsset;
    public RemoteImageAsset EmojiAsset;
    public float DurationSeconds;
}

/// <summary>
/// 表情气泡显示状态变更事件。
/// </summary>
public struct PetEmotionBubbleStateChangedEvent
{
    /// <summary>
    /// The same IsVisible and int Version pair appears in the floating bubble and tooltip state
    /// events. A default instance has Version 0.
    /// </summary>
    public bool IsVisible;
    public int Version;
}

/// <summary>
/// 普通文本气泡播放请求。
/// </summary>
public struct PetFloatingBubblePlayRequestEvent
{
    public string Text;
    public float DurationSeconds;
}

/// <summary>
/// 普通文本气泡显示状态变更事件。
/// </summary>
public struct PetFloatingBubbleStateChangedEvent
{
    public bool IsVisible;
    public int Version;
}

/// <summary>
/// 桌宠交互事件 key 常量。
/// </summary>
public static class PetInteractionEventKeys
{
    /// <summary>
    /// These are strings, unlike PetState.Click and PetAnimationSlot.Click, which are enum values.
    /// Going between them needs a mapping, not a cast.
    /// </summary>
    public const string Click = "click";
    public const string DragStart = "drag_start";
    public const string DragEnd = "drag_end";
    public const string EdgeEnter = "edge_enter";
    public const string EdgeExit = "edge_exit";
}

/// <summary>
/// 桌宠交互 spine 任务结束后的恢复模式。
/// </summary>
public static class PetInteractionRestoreModes
{
    /// <summary>
    /// None is the literal string "none", not null, so a mode that arrives as null or empty matches
    /// none of the three.
    /// </summary>
    public const string None = "none";
    public const string Environment = "environment";
    public const string BehaviorLoop = "behavior_loop";
}

/// <summary>
/// 通知行为/动画系统一个抽象 PetView 已经构建成功，可以开始订阅连接事件了
/// </summary>
public struct PetViewLoadedEvent
{
    public string PetId;
    public PetView PetView;
}

/// <summary>
/// 装备生效后旅行资料直接变更时的统一位置刷新标记。
/// </summary>
public struct TravelPetLocationChangedEvent
{
    public bool IsTraveling;
    public string DisplaySpotId;
    public string Phase;
    public string RunId;
    public string PreviousSpotId;
    public string CurrentSpotId;
    public string NextSpotId;
}

/// <summary>
/// The progress type is written with its full namespace because the file has no using directive for
/// it.
/// </summary>
public struct ZhaozhaoDeploymentChangedEvent
{
    public ObviTro.HotUpdate.Bootstrap.ClawDeploymentProgress Progress;
}

/// <summary>
/// SignedOut is 0, so an unset auth state reads as signed out.
/// </summary>
public enum ZhaozhaoDesktopAuthState
{
    SignedOut = 0,
    Authorizing = 1,
    SignedIn = 2,
    AuthFailed = 3
}

/// <summary>
/// Members run 0 to 12 with no gaps. Success is 0, so a default result kind reads as success and
/// every other kind is non-zero.
/// </summary>
public enum ZhaozhaoDesktopResultKind
{
    Success = 0,
    AlreadyOpening = 1,
    ComponentDamaged = 2,
    Incompatible = 3,
    LoginFailed = 4,
    StartupTimeout = 5,
    UnsupportedPlatform = 6,
    DeploymentFailed = 7,
    DeploymentCancelled = 8,
    ProcessStartFailed = 9,
    HandshakeFailed = 10,
    ConnectionFailed = 11,
    TemporarilyUnavailable = 12
}

public enum RewardClaimState
{
    Locked = 0,
    Claimable = 1,
    Claimed = 2
}

/// <summary>
/// Numbering starts at 1, so default(RewardClaimMode) is 0, a value no member names. A switch over
/// the members falls through for an unset field.
/// </summary>
public enum RewardClaimMode
{
    Auto = 1,
    Manual = 2,
    PreviewOnly = 3
}

public enum RewardItemType
{
    None = 0,
    Currency = 1,
    Item = 2,
    Unlock = 3,
    Bundle = 4
}

public enum RewardRepeatPolicy
{
    /// <summary>
    /// Once is 1 here but 0 in MemoRepeatType, so the two enums cannot be cast into each other.
    /// default(RewardRepeatPolicy) is also an unnamed 0.
    /// </summary>
    Once = 1,
    Daily = 2,
    Weekly = 3,
    Unlimited = 4
}

public enum RewardSourceType
{
    None = 0,
    Shop = 1,
    Intimacy = 2,
    Achievement = 3,
    Travel = 4,
    Daily = 5,
    /// <summary>
    /// Debug is 99, set apart from the contiguous 0 to 5 range.
    /// </summary>
    Debug = 99
}

public static class ResCfgDefine
{
    /// <summary>
    /// Each value is the member name without its AB_ prefix, except AB_BackendCfg, whose value is
    /// AIBackendConfig. Only the value string matters for a lookup.
    /// </summary>
    public const string AB_LanguageCfg = "LanguageCfg";
    public const string AB_PetModelCfg = "PetModelCfg";
    public const string AB_PetAnimationCfg = "PetAnimationCfg";
    public const string AB_PetTravelAnimationCfg = "PetTravelAnimationCfg";
    public const string AB_PetInteractionPolicyCfg = "PetInteractionPolicyCfg";
    public const string AB_PetBubbleLineCfg = "PetBubbleLineCfg";
    public const string AB_BackendCfg = "AIBackendConfig";
    public const string AB_UIAudioConfig = "UIAudioConfig";
}

public enum UIAudioEvent
{
    None = 0,
    /// <summary>
    /// Only None is numbered, so Click is 1 and the rest count up to PageTurn at 10. Inserting a
    /// member in the middle shifts every later value.
    /// </summary>
    Click,
    Item,
    Confirm,
    Cancel,
    Hover,
    WarningDialog,
    Toast,
    MemoReminder,
    Close,
    PageTurn
}

public enum RadioPlaybackStatus
{
    Stopped = 0,
    Loading = 1,
    Playing = 2,
    Paused = 3,
    Error = 4
}

public enum RadioSourceType
{
    None = 0,
    Exclusive = 1,
    Country = 2
}

public enum TravelRadioAction
{
    /// <summary>
    /// Exclusive and Country are 0 and 1 here, while RadioSourceType uses the same names for 1 and
    /// 2 with None at 0. Casting between the two enums is off by one.
    /// </summary>
    Exclusive = 0,
    Country = 1,
    Play = 2,
    Pause = 3,
    Previous = 4,
    Next = 5,
    /// <summary>
    /// CountryAndPlay is its own member, 6. The enum has no Flags attribute, and Country | Play
    /// gives 1 | 2 = 3, which is Pause.
    /// </summary>
    CountryAndPlay = 6
}

public struct RadioPlaybackStateChangedEvent
{
    public RadioPlaybackState State;
}

public struct RadioSwitchFailedEvent
{
    public string Message;
}

public static class WSListenMode
{
    public const string Auto = "auto";
    public const string Realtime = "realtime";
    public const string Manual = "manual";
}

public static class WSListenState
{
    /// <summary>
    /// Start and Stop share their spellings with WSTtsState, so "start" or "stop" only has a
    /// meaning together with the message type it came with.
    /// </summary>
    public const string Detect = "detect";
    public const string Start = "start";
    public const string Stop = "stop";
    public const string End = "end";
}

public static class WSMessageType
{
    public const string Listen = "listen";
    public const string UserInfo = "user_info";
    public const string STT = "stt";
    public const string TTS = "tts";
    public const string OCR = "ocr";
    public const string LLMPartial = "llm_partial";
    public const string LLMResponse = "llm_response";
    public const string ReminderOperation = "reminder_operation";
}

public static class WSTtsState
{
    public const string Start = "start";
    public const string SentenceStart = "sentence_start";
    public const string Stop = "stop";
    public const string AudioChunk = "audio_chunk";
}

public static class SaveFileDefine
{
    /// <summary>
    /// Names the settings save file only. Nothing here ties any SaveKeyDefine key to this file.
    /// </summary>
    public const string SettingSaveFileName = "SettingData.es3";
}

public static class SaveKeyDefine
{
    /// <summary>
    /// Every value equals its member name, and the prefixes Setting_, Device_ and Account_ group
    /// the keys. Changing a value changes the key itself, so data stored under the old string is
    /// not found through the new one.
    /// </summary>
    public const string Setting_EnableInteractionSound = "Setting_EnableInteractionSound";
    public const string Setting_PetLanguage = "Setting_PetLanguage";
    public const string Setting_CurrentLanguage = "Setting_CurrentLanguage";
    public const string Setting_EnablePetVoiceOutput = "Setting_EnablePetVoiceOutput";
    public const string Setting_EnableVoiceWakeWord = "Setting_EnableVoiceWakeWord";
    public const string Setting_PetVoiceVolume = "Setting_PetVoiceVolume";
    public const string Setting_ClickSoundVolume = "Setting_ClickSoundVolume";
    public const string Setting_RadioEnabled = "Setting_RadioEnabled";
    public const string Setting_RadioVolume = "Setting_RadioVolume";
    public const string Setting_CurrentWallpaperId = "Setting_CurrentWallpaperId";
    public const string Setting_VideoWallpaperMuted = "Setting_VideoWallpaperMuted";
    public const string Setting_VideoWallpaperVolume = "Setting_VideoWallpaperVolume";
    public const string Device_StableDeviceId = "Device_StableDeviceId";
    public const string Account_CredentialsInvalidated = "Account_CredentialsInvalidated";
    public const string Account_AccessToken = "Account_AccessToken";
    public const string Account_RefreshToken = "Account_RefreshToken";
    public const string Account_UserId = "Account_UserId";
    public const string Account_MemoryNamespaceId = "Account_MemoryNamespaceId";
    public const string Account_AutoLoginEnabled = "Account_AutoLoginEnabled";
    public const string Account_RememberPasswordEnabled = "Account_RememberPasswordEnabled";
    public const string Account_LoginMode = "Account_LoginMode";
    public const string Account_LoginProtocolAccepted = "Account_LoginProtocolAccepted";
    public const string Account_SavedUserName = "Account_SavedUserName";
    public const string Account_SavedPassword = "Account_SavedPassword";
    public const string Account_SelectedServerId = "Account_SelectedServerId";
}

public enum VoiceInputState
{
    Idle,
    Recording
}

/// <summary>
/// 从 Steam 启动链接提取的认证协议结果。
/// </summary>
public enum SteamLaunchAuthAction
{
    Login = 0,
    Register = 1,
    ResetPassword = 2,
    SendRegisterCode = 3,
    SendResetCode = 4
}

public struct SteamLaunchAuthResult
{
    /// <summary>
    /// A default instance has Action Login, since Login is 0, with Success and SignedIn both false.
    /// The two flags are separate fields, so Success can be true while SignedIn is false.
    /// </summary>
    public string RequestId;
    public SteamLaunchAuthAction Action;
    public bool Success;
    public bool SignedIn;
    public string Message;
}

public struct SteamOverlayChangedEvent
{
    public bool Active;
}

public struct SteamPaymentAuthorizationReceivedEvent
{
    public string AppId;
    public string OrderId;
    public bool Authorized;
}

public enum ScreenEdge
{
    /// <summary>
    /// None is 0, so a default edge is None.
    /// </summary>
    None,
    Left,
    Right,
    Top,
    Bottom
}

public static class WallpaperMediaType
{
    public const string Image = "image";
    public const string Video = "video";
}

public enum WallpaperFitMode
{
    /// <summary>
    /// Fill is 0, so an unset fit mode is Fill.
    /// </summary>
    Fill = 0,
    Fit = 1,
    Stretch = 2,
    Center = 3,
    Tile = 4,
    Span = 5
}

public static class WallpaperSourceType
{
    public const string Default = "default";
    public const string Shop = "shop";
    public const string TravelPhoto = "travel_photo";
    public const string AffinityReward = "affinity_reward";
    public const string EventReward = "event_reward";
    public const string SystemGrant = "system_grant";
}

public static class WallpaperRarity
{
    /// <summary>
    /// Rarities are strings, so the order from Common to Legendary is not numeric and cannot be
    /// compared with &lt; or &gt;. Any ranking needs its own mapping.
    /// </summary>
    public const string Common = "common";
    public const string Uncommon = "uncommon";
    public const string Rare = "rare";
    public const string Epic = "epic";
    public const string Legendary = "legendary";
}

public enum WallpaperDownloadStatus
{
    /// <summary>
    /// None is 0 here ahead of Queued, while RemoteAudioDownloadStatus puts Queued at 0. A default
    /// wallpaper event reads as None, but a default audio event reads as Queued.
    /// </summary>
    None = 0,
    Queued = 1,
    Downloading = 2,
    Downloaded = 3,
    Failed = 4
}

public struct WallpaperDownloadStateChangedEvent
{
    public string WallpaperId;
    public string CacheKey;
    public WallpaperDownloadStatus Status;
    public string LocalFilePath;
    public string ErrorMessage;
}

public struct WallpaperOverviewUpdatedEvent
{
    public WallpaperLibraryStateSnapshot State;
    /// <summary>
    /// Wallpapers is a List reference, so copies of this struct share one list, and a change made
    /// through any copy shows in all of them.
    /// </summary>
    public List<WallpaperLibraryItem> Wallpapers;
}

public struct WallpaperApplyStartedEvent
{
    public string WallpaperId;
}

public struct WallpaperAppliedEvent
{
    public string WallpaperId;
    public string WallpaperPath;
    public RemoteImageAsset ThumbnailAsset;
    public RemoteImageAsset MediaAsset;
}

public struct WallpaperApplyFailedEvent
{
    public string WallpaperId;
    public string ErrorMessage;
}

namespace QFramework.Example
{
    /// <summary>
    /// None is 0, so an unset panel type reads as None. Recharge is the last member at 7.
    /// </summary>
    public enum UIMainNewPanelType
    {
        None = 0,
        Chat = 1,
        Travel = 2,
        Collection = 3,
        Divination = 4,
        Memo = 5,
        Games = 6,
        Recharge = 7
    }
    /// <summary>
    /// 正式站点账号确认方式。
    /// </summary>
    public enum OfficialVerificationMethod
    {
        /// <summary>
        /// 使用已绑定手机号。
        /// </summary>
        Phone = 0,

        /// <summary>
        /// 使用已绑定邮箱。
        /// </summary>
        Email = 1
    }

    /// <summary>
    /// 手机号页面模式。
    /// </summary>
    public enum UIPopUpPhoneBindMode
    {
        /// <summary>
        /// 绑定或更换手机号。
        /// </summary>
        Bind = 0,

        /// <summary>
        /// 解绑已绑定手机号。
        /// </summary>
        Unbind = 1
    }

    /// <summary>
    /// 启动音频预设事件类型。
    /// </summary>
    public enum PomodoroAudioPresetMode
    {
        /// <summary>
        /// 番茄钟工作阶段开始或结束。
        /// </summary>
        Pomodoro = 0,

        /// <summary>
        /// 计时器开始或完成。
        /// </summary>
        Timer = 1,

        /// <summary>
        /// 正计时开始或停止。
        /// </summary>
        Stopwatch = 2
    }

    /// <summary>
    /// 启动音频预设的开始或结束时机。
    /// </summary>
    public enum PomodoroAudioPresetTiming
    {
        /// <summary>
        /// 当前事件开始时。
        /// </summary>
        Start = 0,

        /// <summary>
        /// 当前事件结束时。
        /// </summary>
        End = 1
    }

    public enum ChatListItemKind
    {
        Text = 0,
        Confirm = 1
    }
}

namespace QFramework.Example.Calendar
{
    /// <summary>
    /// 日历单个日期格展示的标记数量。
    /// 可供任意 UI 工具包中继承实现。
    /// </summary>
    public interface ICalendarMarkerProvider
    {
        /// <summary>
        /// DateTime carries a time of day and a Kind along with the date. An implementation that
        /// counts by day has to compare only the date parts.
        /// </summary>
        int GetMarkerCount(DateTime date);
    }

    /// <summary>
    /// 日历日期下方的额外单行文本。
    /// 可供任意 UI 工具包中继承实现。
    /// </summary>
    public interface ICalendarSecondaryTextProvider
    {
        string GetSecondaryText(DateTime date);
    }
}

namespace QFramework.Example
{
    /// <summary>
    /// 备忘列表过滤维度。
    /// </summary>
    public enum MemoListFilter
    {
        /// <summary>
        /// All is 0, so a default filter is All, not Today.
        /// </summary>
        All = 0,
        Today = 1,
        Week = 2
    }

    /// <summary>
    /// 备忘提醒频率。
    /// </summary>
    public enum MemoRepeatType
    {
        Once = 0,
        Daily = 1,
        Weekly = 2
    }
}

public enum TooltipState
{
    /// <summary>
    /// Idle, Pending and Showing are 0 to 2 in that order, so a default tooltip state is Idle.
    /// </summary>
    Idle = 0,
    Pending = 1,
    Showing = 2
}

public enum TooltipVerticalPlacement
{
    Above = 0,
    Below = 1
}

public struct TooltipStateChangedEvent
{
    public bool IsVisible;
    public int Version;
}

namespace QFramework.Example
{
    /// <summary>
    /// Added and Updated carry only the entry id. Removed also carries ConversationKey, and
    /// OpenRequested also carries ToolType and ReferenceId.
    /// </summary>
    public struct ChatToolEntryAddedEvent
    {
        public string EntryId;
    }

    public struct ChatToolEntryOpenRequestedEvent
    {
        public string EntryId;
        public string ToolType;
        public string ReferenceId;
    }

    public struct ChatToolEntryUpdatedEvent
    {
        public string EntryId;
    }

    public struct ChatToolEntryRemovedEvent
    {
        public string EntryId;
        public string ConversationKey;
    }

    public static class ChatToolEntryTypes
    {
        /// <summary>
        /// The value is a dotted name, unlike most snake_case strings in this file.
        /// </summary>
        public const string MemoChangeConfirmation = "memo.change_confirmation";
    }

    public interface IChatPageControllerHost
    {
        RectTransform ChatPageLayoutRoot { get; }
        bool IsChatPageActiveAndEnabled { get; }
        /// <summary>
        /// The Coroutine handle returned here is what StopChatPageCoroutine takes, so a caller that
        /// may cancel a routine must keep that handle.
        /// </summary>
        Coroutine StartChatPageCoroutine(IEnumerator routine);
        void StopChatPageCoroutine(Coroutine coroutine);
    }

    public struct MemoReminderNotificationReceivedEvent
    {
        public MemoReminderNotificationData Notification;
    }

    public static class MemoChangeTypes
    {
        /// <summary>
        /// MemoItemChangedEvent.ChangeType is a plain string field, so the compiler does not limit
        /// it to these three values.
        /// </summary>
        public const string Create = "create";
        public const string Update = "update";
        public const string Delete = "delete";
    }

    public static class MemoConfirmationDecision
    {
        /// <summary>
        /// Confirm and Confirmed are different strings, as are Cancel and Cancelled, so an equality
        /// check for one form does not match the other.
        /// </summary>
        public const string Confirm = "confirm";
        public const string Cancel = "cancel";
        public const string Confirmed = "confirmed";
        public const string Cancelled = "cancelled";
    }

    /// <summary>
    /// 备忘条目变更事件。
    /// </summary>
    public struct MemoItemChangedEvent
    {
        public string MemoId;
        public string ChangeType;
        public int Version;
    }

    /// <summary>
    /// 备忘列表变更事件。
    /// </summary>
    public struct MemoListChangedEvent
    {
        public int Version;
    }
}

namespace Miss
{
    /// <summary>新对话颜色选项（与服务端 ChatColor 对齐）</summary>
    public enum ColorType
    {
        /// <summary>
        /// None is 0 and the four colours run from 1 to 4. Matching the server's values depends on
        /// keeping these numbers.
        /// </summary>
        None = 0,
        LanSe = 1,
        HongSe = 2,
        HuangSe = 3,
        ShenLv = 4
    }

    public enum LogEnum
    {
        /// <summary>
        /// None is 1, not 0, so default(LogEnum) is 0, a value no member names. All, Log and
        /// LogError follow as 2, 3 and 4.
        /// </summary>
        None = 1,
        All = 2,
        Log = 3,
        LogError = 4,
    }
}

public enum SteamReleaseChannel
{
    /// <summary>
    /// None is 0, so an unset release channel is None.
    /// </summary>
    None = 0,
    Main = 1,
    Playtest = 2
}

public enum RemoteImageLoadMode
{
    Sprite = 0,
    Texture = 1,
    File = 2
}

public enum RemoteImageVariant
{
    /// <summary>
    /// Unknown is 0, so an unset image variant reads as Unknown.
    /// </summary>
    Unknown = 0,
    IconSmall = 1,
    IconLarge = 2,
    Thumbnail = 3,
    Preview = 4,
    Full = 5,
    Banner = 6,
    Avatar = 7,
    Background = 8
}

public enum RemoteImageError
{
    /// <summary>
    /// None is 0, so a default-initialized error field reads as None. DownloadFailed is the last
    /// member at 10.
    /// </summary>
    None = 0,
    InvalidAsset = 1,
    InvalidUrl = 2,
    NetworkError = 3,
    HttpError = 4,
    Timeout = 5,
    Canceled = 6,
    DiskReadError = 7,
    DiskWriteError = 8,
    DecodeError = 9,
    DownloadFailed = 10
}

public enum TravelEquipSlotType
{
    /// <summary>
    /// The enum uses Item1 and Item2 where TravelEquipmentSlotKeys uses tool_1 and tool_2, and Food
    /// pairs with food_1. Converting between them needs an explicit table, not name matching.
    /// </summary>
    Food = 0,
    Food2 = 1,
    Item1 = 2,
    Item2 = 3,
    Charm = 4
}

public static class TravelEquipmentSocketMessageTypes
{
    public const string TravelItemChange = "travel.travelitem.change";
    public const string EquipmentStatus = "travel.equipment.status";
}

public static class TravelItemChangeActionValues
{
    public const string Equipped = "equipped";
    public const string Unequipped = "unequipped";
}

public struct TravelEquipmentStateChangedEvent
{
    public string Source;
}

public struct TravelItemChangeSubmittedEvent
{
    /// <summary>
    /// ItemId, Action and Slot are plain strings, so the compiler does not tie them to
    /// TravelItemChangeActionValues or TravelEquipmentSlotKeys.
    /// </summary>
    public string ItemId;
    public string Action;
    public string Slot;
}

public struct TravelItemChangeSubmitFailedEvent
{
    public string ItemId;
    public string Action;
    public string Slot;
}

public struct TravelItemChangeResponseReceivedEvent
{
    public string MessageId;
    public bool Success;
    public string ItemId;
    public string Action;
    public string Slot;
}

public struct TravelItemChangeEntitlementRefreshReceivedEvent
{
    public string MessageId;
    public string Reason;
    /// <summary>
    /// Both id arrays are references shared by every copy of the event. ChangedAt is a long, while
    /// TravelPhaseReceivedEvent keeps its Timestamp as a string.
    /// </summary>
    public string[] RemovedItemIds;
    public string[] CurrentItemIds;
    public long ChangedAt;
}

public struct TravelEquipmentStatusReceivedEvent
{
    public string MessageId;
}

public static class TravelEquipmentSlotKeys
{
    public const string Food1 = "food_1";
    public const string Food2 = "food_2";
    public const string Tool1 = "tool_1";
    public const string Tool2 = "tool_2";
    public const string Charm1 = "charm_1";
}

public static class TravelNoticeTypeValues
{
    public const string Prepare = "prepare";
    public const string Departed = "departed";
    public const string Completed = "completed";
    public const string EventTimeout = "event_timeout";
}

public struct TravelNoticeReceivedEvent
{
    public string MessageId;
    public string NoticeType;
    public string RunId;
    public string Message;
    public string PayloadJson;
}

public struct RemoteAudioDownloadStateChangedEvent
{
    public string ResourceId;
    public int Version;
    public RemoteAudioDownloadStatus Status;
    public string LocalFilePath;
    public string ErrorMessage;
}

public enum RemoteAudioDownloadStatus
{
    Queued = 0,
    Downloading = 1,
    Downloaded = 2,
    Failed = 3
}

public static class SkillSlotSetActions
{
    public const string Equip = "equip";
    public const string Unequip = "unequip";
}

public enum SkillChatSlotType
{
    /// <summary>
    /// Skill1 and Skill2 are 0 and 1 here but 1 and 2 in SkillChatMode. So
    /// (SkillChatMode)SkillChatSlotType.Skill1 gives Normal, and Skill2 gives Skill1.
    /// </summary>
    Skill1 = 0,
    Skill2 = 1
}

public enum SkillChatMode
{
    Normal = 0,
    Skill1 = 1,
    Skill2 = 2,
    Memo = 3
}

public enum SkillChatEquipStatus
{
    /// <summary>
    /// InvalidItem is 0, so a default SkillChatEquipResult reports InvalidItem with Slot Skill1.
    /// </summary>
    InvalidItem = 0,
    Expired = 1,
    AlreadyEquipped = 2,
    Equipped = 3,
    NeedSelectReplacement = 4
}

public struct SkillLibraryUpdatedEvent
{
    public string Source;
}

public struct SkillSlotUpdatedEvent
{
    /// <summary>
    /// SlotIndex is an int, not a SkillChatSlotType, so any integer can be set here.
    /// </summary>
    public int SlotIndex;
    public string SkillId;
    public string Source;
}

public struct SkillChatModeChangedEvent
{
    public SkillChatMode Mode;
    public SkillChatContext Context;
}

public struct SkillSessionChangedEvent
{
    public string SkillId;
    public bool IsActive;
    public string Source;
}

public struct SkillChatInventoryChangedEvent
{
    public string Source;
}

public struct SkillChatReplacementRequiredEvent
{
    public SkillChatItemData Item;
    public SkillChatSlotType SuggestedSlot;
    public string Source;
}

public struct SkillChatEquipResult
{
    public SkillChatEquipStatus Status;
    public SkillChatSlotType Slot;
    public SkillChatItemData Item;
}

public struct SkillChatEquipChangedEvent
{
    public SkillChatSlotType Slot;
    public SkillChatItemData Item;
    public string Source;
}

public struct SkillChatEquipFailedEvent
{
    public SkillChatEquipStatus Status;
    public string ItemId;
    public string Source;
}

public static class TravelEventSocketMessageTypes
{
    /// <summary>
    /// These share the travel. prefix with the equipment message types, so routing on the prefix
    /// alone does not separate events from equipment.
    /// </summary>
    public const string ChooseOption = "travel.event.choose_option";
    public const string Phase = "travel.phase";
    public const string EventTriggered = "travel.event.triggered";
    public const string Notice = "travel.notice";
}

public struct TravelPhaseReceivedEvent
{
    public string MessageId;
    public string RunId;
    public string Phase;
    public string PreviousSpotId;
    public string CurrentSpotId;
    public string NextSpotId;
    public string Timestamp;
}

public struct TravelEventPresentEvent
{
    public string RunId;
    public TravelEventSocketEventDto Event;
}

public struct TravelEventChooseOptionSubmittedEvent
{
    public string EventId;
    public string OptionId;
}

public struct TravelEventChooseOptionFailedEvent
{
    public string EventId;
    public string OptionId;
}

public enum TravelPendingEntryKind
{
    /// <summary>
    /// None is 0, so a default TravelPendingEventsChangedEvent has FrontEntryKind None, all three
    /// flags false and a null RunId.
    /// </summary>
    None = 0,
    Event = 1,
    PrepareTravelEquip = 2
}

public struct TravelPendingEventEntry
{
    public string RunId;
    public TravelEventSocketEventDto Event;
    public int Sequence;
}

public struct TravelPendingEventsChangedEvent
{
    public bool HasPendingEvents;
    public bool HasPendingPrepareTravelEquipEntry;
    public bool HasPendingTravelEntry;
    public TravelPendingEntryKind FrontEntryKind;
    public string RunId;
}

public struct TravelLetterReadStateChangedEvent
{
    public string LetterId;
    public bool IsRead;
    public bool ReadChanged;
}

public struct PetTravelRewardNoticeReceivedEvent
{
    public string MessageId;
    public string TravelId;
    public long NoticeTime;
    public string RawDataJson;
}

public struct PetTravelRewardPullFailedEvent
{
    public string TravelId;
    public string Error;
}

/// <summary>
/// 钱包金额变更事件
/// </summary>
public struct WalletChangedEvent
{
    public string MessageId;
    public long Seq;
    public long ServerTime;
    /// <summary>
    /// ChangedBalances and Balances are two separate arrays, each shared by reference across copies
    /// of the event.
    /// </summary>
    public WalletCurrencyBalanceDto[] ChangedBalances;
    public WalletCurrencyBalanceDto[] Balances;
    public string RawDataJson;
}

/// <summary>
/// 钱包最新快照已更新事件。服务端完整快照也会使用该事件同步到本地缓存。
/// </summary>
public struct WalletSnapshotUpdatedEvent
{
    public long Seq;
    public long ServerTime;
    public WalletCurrencyBalanceDto[] Balances;
    public string Source;
}

/// <summary>
/// 支付开始事件
/// </summary>
public struct RechargeStartedEvent
{
    public string SkuId;
    public int Quantity;
    public PaymentOrderDto Order;
}

/// <summary>
/// 支付成功事件
/// </summary>
public struct RechargeSucceededEvent
{
    public PaymentOrderDto Order;
}

/// <summary>
/// 支付失败事件
/// </summary>
public struct RechargeFailedEvent
{
    public PaymentOrderDto Order;
    public string Error;
}

/// <summary>
/// 支付订单状态变更事件
/// </summary>
public struct RechargeOrderChangedEvent
{
    public PaymentOrderDto Order;
    public string Source;
}

/// <summary>
/// 充值目录刷新事件
/// </summary>
public struct RechargeCatalogUpdatedEvent
{
    public RechargeCatalogData Data;
}

public struct ShopCatalogUpdatedEvent
{
    public ShopCatalogData Data;
}

public struct ShopGoodsPurchasedEvent
{
    public ShopPurchaseData Data;
}

public struct ShopPurchaseStateChangedEvent
{
    public bool IsPurchasing;
}

namespace ObviTro.RealtimeVoice
{
    public enum Lifecycle
    {
        /// <summary>
        /// Idle is 0, so an unset Lifecycle is Idle. Failed is the last member at 5.
        /// </summary>
        Idle,
        Admitting,
        Connecting,
        Ready,
        Closing,
        Failed
    }

    public enum Activity
    {
        /// <summary>
        /// None is 0, so an unset Activity is None. Queued is 4 and comes after Speaking.
        /// </summary>
        None,
        Listening,
        Thinking,
        Speaking,
        Queued
    }

    public enum ParseResult
    {
        /// <summary>
        /// Known is 0, so an unassigned ParseResult reads as Known.
        /// </summary>
        Known,
        Unknown,
        Invalid
    }

    public enum ApplyResult
    {
        /// <summary>
        /// Applied is 0, so an unassigned ApplyResult reads as Applied.
        /// </summary>
        Applied,
        Ignored,
        ProtocolError
    }
}
