/*
 * Turns realtime socket messages about pet behavior into model updates and animation playback.
 * PetBehaviorRealtimeHandler reads the four pet.behavior_* message types from their JSON data into
 * a snapshot or a notification, trying several alternative key names. It then sends a command that
 * hands the result to PetBehaviorStateSystem. That system rejects messages that lack a state or
 * action or carry an older sequence number, records accepted ones in PetBehaviorRuntimeModel, and
 * raises state-changed or action-changed events. PetBehaviorAnimationStateMachine answers state
 * changes and view loads by refreshing the presentation system, PetAnimationCoordinator tracks
 * when local interaction blocks behavior animation, and PetBehaviorAnimationPlayer plays a named
 * animation on the pet view.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QFramework;

/// <summary>
/// Carries one parsed state snapshot from PetBehaviorRealtimeHandler to
/// PetBehaviorStateSystem.ApplySocketState; the boolean result of that call is discarded.
/// </summary>
public class PetBehaviorCommand_ApplySocketState : AbstractCommand
{
    public PetBehaviorStateSnapshot Snapshot;

    protected override void OnExecute()
    {
        this.GetSystem<PetBehaviorStateSystem>().ApplySocketState(Snapshot);
    }
}

/// <summary>
/// Carries one parsed action notification from PetBehaviorRealtimeHandler to
/// PetBehaviorStateSystem.ApplySocketAction; the boolean result of that call is discarded.
/// </summary>
public class PetBehaviorCommand_ApplySocketAction : AbstractCommand
{
    public PetBehaviorActionNotification Notification;

    protected override void OnExecute()
    {
        this.GetSystem<PetBehaviorStateSystem>().ApplySocketAction(Notification);
    }
}

[Serializable]
public class PetTravelAnimationCfgRow : IConfigRow
{
    [JsonIgnore]
    public string Id => id;

    public string id;
    public string loopAnim;
    public string clickAnim;
    /// <summary>
    /// Initializers supply these values unless deserialization overwrites them, e.g. a row with no
    /// duration fields keeps the 8 to 15 second range, a weight of 100 and enabled set to true.
    /// </summary>
    public float minDurationSec = 8f;
    public float maxDurationSec = 15f;
    public int weight = 100;
    public bool enabled = true;
    public string comment;
}

/// <summary>
/// Session state for the current pet's behavior as reported by the socket: the current and previous
/// state, the current action, the last accepted sequence number and message id (kept separately for
/// states and for actions), and the chosen travel animation. String properties are kept non-null,
/// and null input is stored as an empty string.
/// </summary>
public class PetBehaviorRuntimeModel : AbstractModel
{
    public string CharacterCode { get; private set; }
    public string CurrentStateId { get; private set; }
    public string PreviousStateId { get; private set; }
    public string CurrentActionId { get; private set; }
    public string CurrentActionType { get; private set; }
    public bool IsActionActive { get; private set; }
    public bool IsBehaviorSuspendedByInteraction { get; private set; }
    public bool IsStateTransitioning { get; private set; }
    public long LastStateSeq { get; private set; }
    public long LastActionSeq { get; private set; }
    public string LastStateMessageId { get; private set; }
    public string LastActionMessageId { get; private set; }
    public string CurrentTravelAnimationId { get; private set; }
    public string CurrentTravelLoopAnim { get; private set; }
    public string CurrentTravelClickAnim { get; private set; }

    /// <summary>
    /// Starting from ResetSession leaves both sequence counters at 0, which IsStaleSeq in
    /// PetBehaviorStateSystem treats as no history, so the first state and the first action are
    /// never rejected as stale.
    /// </summary>
    protected override void OnInit()
    {
        ResetSession();
    }

    public void ApplyBootstrapCharacter(string characterCode)
    {
        // Blank or whitespace-only codes are stored as empty rather than as given.
        CharacterCode = string.IsNullOrWhiteSpace(characterCode) ? string.Empty : characterCode;
    }

    public void ResetSession()
    {
        CharacterCode = string.Empty;
        CurrentStateId = string.Empty;
        PreviousStateId = string.Empty;
        CurrentActionId = string.Empty;
        CurrentActionType = string.Empty;
        IsActionActive = false;
        IsBehaviorSuspendedByInteraction = false;
        IsStateTransitioning = false;
        LastStateSeq = 0L;
        LastActionSeq = 0L;
        LastStateMessageId = string.Empty;
        LastActionMessageId = string.Empty;
        ClearCurrentTravelAnimation();
    }

    /// <summary>
    /// Moves the current state into PreviousStateId before overwriting it. A state change also
    /// drops the current action, so an action never outlives the state it was reported in.
    /// </summary>
    public void ApplyState(string stateId, long seq, string messageId)
    {
        PreviousStateId = CurrentStateId;
        CurrentStateId = stateId ?? string.Empty;
        LastStateSeq = seq;
        LastStateMessageId = messageId ?? string.Empty;
        ClearAction();
    }

    /// <summary>
    /// Used when the same state is reported again: the sequence advances so that older messages
    /// become stale, but the state ids and the current action are left untouched.
    /// </summary>
    public void RefreshStateSequence(long seq, string messageId)
    {
        LastStateSeq = seq;
        LastStateMessageId = messageId ?? string.Empty;
    }

    /// <summary>
    /// The action sequence is recorded even for an inactive report. When active is false, the id,
    /// type and flag are then cleared, so a stop message leaves no current action.
    /// </summary>
    public void ApplyAction(string actionId, string actionType, bool active, long seq, string messageId)
    {
        CurrentActionId = actionId ?? string.Empty;
        CurrentActionType = actionType ?? string.Empty;
        IsActionActive = active;
        LastActionSeq = seq;
        LastActionMessageId = messageId ?? string.Empty;
        if (!active)
        {
            ClearAction();
        }
    }

    public void MarkInteractionSuspended(bool suspended)
    {
        IsBehaviorSuspendedByInteraction = suspended;
    }

    public void MarkStateTransitioning(bool transitioning)
    {
        IsStateTransitioning = transitioning;
    }

    public void SetCurrentAction(string actionId, string actionType)
    {
        CurrentActionId = actionId ?? string.Empty;
        CurrentActionType = actionType ?? string.Empty;
        // The action counts as active whenever either the id or the type is non-blank; passing two
        // blanks behaves like ClearCurrentAction.
        IsActionActive = !string.IsNullOrWhiteSpace(CurrentActionId) || !string.IsNullOrWhiteSpace(CurrentActionType);
    }

    public void ClearCurrentAction()
    {
        ClearAction();
    }

    public void SetCurrentTravelAnimation(string animationId, string loopAnim, string clickAnim)
    {
        CurrentTravelAnimationId = animationId ?? string.Empty;
        CurrentTravelLoopAnim = loopAnim ?? string.Empty;
        CurrentTravelClickAnim = clickAnim ?? string.Empty;
    }

    public void ClearCurrentTravelAnimation()
    {
        CurrentTravelAnimationId = string.Empty;
        CurrentTravelLoopAnim = string.Empty;
        CurrentTravelClickAnim = string.Empty;
    }

    private void ClearAction()
    {
        CurrentActionId = string.Empty;
        CurrentActionType = string.Empty;
        IsActionActive = false;
    }
}

/// <summary>
/// Receives realtime messages of the types listed in MessageTypes and converts their JSON data into
/// plain objects before handing them to the architecture as commands. Apart from the architecture
/// reference, it holds no state.
/// </summary>
public class PetBehaviorRealtimeHandler : IRealtimeMessageHandler
{
    private static readonly string[] sMessageTypes =
    {
        "pet.behavior_state",
        "pet.behavior_action",
        "pet.behavior_action_start",
        "pet.behavior_action_stop"
    };

    private readonly IArchitecture mArchitecture;

    public IReadOnlyList<string> MessageTypes => sMessageTypes;

    public PetBehaviorRealtimeHandler(IArchitecture architecture)
    {
        mArchitecture = architecture;
    }

    public void Handle(AIRealtimeMessage message)
    {
        if (message == null)
        {
            return;
        }

        // Any other type is ignored without notice.
        switch (message.type)
        {
            case "pet.behavior_state":
                HandleState(message);
                break;
            case "pet.behavior_action":
            case "pet.behavior_action_start":
            case "pet.behavior_action_stop":
                HandleAction(message);
                break;
        }
    }

    private void HandleState(AIRealtimeMessage message)
    {
        var data = message.data;
        // A missing or unparsable seq or version yields 0, which PetBehaviorStateSystem never
        // treats as stale.
        var snapshot = new PetBehaviorStateSnapshot
        {
            MessageId = message.msgid ?? string.Empty,
            MessageType = message.type ?? string.Empty,
            Seq = ResolveLong(data, "seq", "version"),
            StateId = ResolveStateId(data),
            RawDataJson = ToCompactJson(data)
        };
        mArchitecture.SendCommand(new PetBehaviorCommand_ApplySocketState
        {
            Snapshot = snapshot
        });
    }

    private void HandleAction(AIRealtimeMessage message)
    {
        var data = message.data;
        // Each field takes the first non-blank value among its listed keys, in the order given;
        // for example, data {"action_id":"wave","id":"7"} yields ActionId "wave" because action_id
        // is checked before id.
        var notification = new PetBehaviorActionNotification
        {
            MessageId = message.msgid ?? string.Empty,
            MessageType = message.type ?? string.Empty,
            Seq = ResolveLong(data, "seq", "version"),
            StateId = ResolveString(data, "stateId", "state_id", "stateMode", "state_mode", "currentState", "current_state"),
            ActionId = ResolveString(data, "actionId", "action_id", "id"),
            ActionType = ResolveString(data, "actionType", "action_type", "type"),
            ActionState = ResolveActionState(message.type, data),
            RequestId = ResolveString(data, "requestId", "request_id"),
            RawDataJson = ToCompactJson(data)
        };
        mArchitecture.SendCommand(new PetBehaviorCommand_ApplySocketAction
        {
            Notification = notification
        });
    }

    /// <summary>
    /// Looks for the state at the top level first. Only if none of those keys has a non-blank value
    /// does it look inside a nested status object; a status that is a string or a number is not
    /// read here.
    /// </summary>
    private static string ResolveStateId(JObject data)
    {
        if (data == null)
        {
            return string.Empty;
        }

        var direct = ResolveString(data, "state", "stateId", "state_id", "stateMode", "state_mode");
        if (!string.IsNullOrWhiteSpace(direct))
        {
            return direct;
        }

        if (data["status"] is JObject status)
        {
            return ResolveString(status, "state", "stateId", "state_id", "stateMode", "state_mode");
        }

        return string.Empty;
    }

    /// <summary>
    /// The start and stop message types fix the phase regardless of the data. For
    /// pet.behavior_action, the explicit keys win, and a plain state value is used only when it is
    /// a recognised phase word; e.g. {"state":"sleeping"} yields "trigger", while {"state":"End"}
    /// yields "End" with its case kept.
    /// </summary>
    private static string ResolveActionState(string messageType, JObject data)
    {
        if (messageType == "pet.behavior_action_start")
        {
            return "start";
        }

        if (messageType == "pet.behavior_action_stop")
        {
            return "stop";
        }

        var explicitState = ResolveString(data, "actionState", "action_state", "phase", "status");
        if (!string.IsNullOrWhiteSpace(explicitState))
        {
            return explicitState;
        }

        var fallbackState = ResolveString(data, "state");
        return IsKnownActionState(fallbackState) ? fallbackState : "trigger";
    }

    private static bool IsKnownActionState(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Matching is case-insensitive through ToLowerInvariant, but callers receive the original
        // spelling.
        switch (value.ToLowerInvariant())
        {
            case "start":
            case "begin":
            case "trigger":
            case "play":
            case "stop":
            case "end":
            case "ended":
            case "complete":
            case "completed":
            case "cancel":
            case "cancelled":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns the value of the first key whose token is present, is not JSON null and is non-blank
    /// once converted. String tokens are taken as their value; other tokens use JToken.ToString, so
    /// the number 12 becomes "12" and an object becomes its JSON text. Blank keys are skipped, and
    /// no match gives an empty string.
    /// </summary>
    private static string ResolveString(JObject data, params string[] keys)
    {
        if (data == null || keys == null)
        {
            return string.Empty;
        }

        foreach (var key in keys)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            var token = data[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                continue;
            }

            var value = token.Type == JTokenType.String ? token.Value<string>() : token.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    private static long ResolveLong(JObject data, params string[] keys)
    {
        var value = ResolveString(data, keys);
        // Parses whatever ResolveString picked, so {"seq":"abc","version":5} returns 0, not 5: seq
        // is the first non-blank key, and its value then fails to parse.
        return long.TryParse(value, out var result) ? result : 0L;
    }

    private static string ToCompactJson(JObject data)
    {
        // Null data is stored as an empty JSON object, so events always carry parseable text.
        return data != null ? data.ToString(Formatting.None) : "{}";
    }
}

/// <summary>
/// Watches whether PetInteractionSystem currently blocks behavior animation and reports changes
/// into PetBehaviorRuntimeModel. Tick acts only when the blocking flag differs from the last seen
/// value.
/// </summary>
public class PetAnimationCoordinator : AbstractSystem
{
    private PetRuntimeModel mPetRuntime;
    private PetBehaviorRuntimeModel mBehaviorRuntime;
    private PetInteractionSystem mInteractionSystem;
    private bool mLastInteractionBlocking;

    protected override void OnInit()
    {
        mPetRuntime = this.GetModel<PetRuntimeModel>();
        mBehaviorRuntime = this.GetModel<PetBehaviorRuntimeModel>();
        mInteractionSystem = this.GetSystem<PetInteractionSystem>();
        // Seeding with the current value means the first Tick does not report a block that already
        // existed at initialization.
        mLastInteractionBlocking = IsLocalInteractionBlocking();
    }

    public bool CanPlayBehaviorAnimation()
    {
        return !IsLocalInteractionBlocking();
    }

    public bool IsLocalInteractionBlocking()
    {
        // Without an interaction system, nothing counts as blocking.
        return mInteractionSystem != null && mInteractionSystem.IsBehaviorAnimationBlocked();
    }

    public void Tick()
    {
        var isBlocking = IsLocalInteractionBlocking();
        if (isBlocking == mLastInteractionBlocking)
        {
            return;
        }

        mLastInteractionBlocking = isBlocking;
        mBehaviorRuntime.MarkInteractionSuspended(isBlocking);
        // Entering a block only marks the model; leaving it asks the state machine to refresh,
        // which resumes the current state's presentation.
        if (isBlocking)
        {
            return;
        }

        var stateMachine = this.GetSystem<PetBehaviorAnimationStateMachine>();
        stateMachine.ResumeCurrentStateLoop("local_interaction_finished");
    }
}

/// <summary>
/// Plays a behavior animation by key, either through a named PetAnimationSlot or directly on the
/// loaded pet view. For direct playback, it records the animation in PetRuntimeModel as an
/// interruptible base-layer Behavior animation with priority 50.
/// </summary>
public class PetBehaviorAnimationPlayer : AbstractSystem
{
    private PetRuntimeModel mPetRuntime;
    private PetAssetModel mAssetModel;
    private PetAnimationSystem mPetAnimationSystem;

    protected override void OnInit()
    {
        mPetRuntime = this.GetModel<PetRuntimeModel>();
        mAssetModel = this.GetModel<PetAssetModel>();
        mPetAnimationSystem = this.GetSystem<PetAnimationSystem>();
    }

    public bool PlayLoop(string animKey)
    {
        return Play(animKey, true, null);
    }

    public bool PlayOnce(string animKey, Action onComplete)
    {
        return Play(animKey, false, onComplete);
    }

    public bool Play(string animKey, bool loop, Action onComplete)
    {
        // While the presentation system is active, nothing is played and onComplete is not
        // invoked.
        if (this.GetSystem<PetPresentationSystem>().IsActive)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(animKey))
        {
            onComplete?.Invoke();
            return false;
        }

        // Keys that Enum.TryParse accepts (case-sensitive names, or numeric strings) go through
        // PetAnimationSystem and skip the view and the runtime context below. A one-shot slot that
        // cannot play completes at once, so the caller still gets its callback.
        if (Enum.TryParse<PetAnimationSlot>(animKey, out var slot))
        {
            var usedSlot = loop
                ? mPetAnimationSystem.TryPlaySlot(slot, true)
                : mPetAnimationSystem.PlayTemporary(slot, onComplete);
            if (!usedSlot && !loop)
            {
                onComplete?.Invoke();
            }
            return usedSlot;
        }

        var view = mAssetModel.CurrentPetView;
        if (!mAssetModel.IsLoaded || view == null)
        {
            CompleteMissingAnimation(loop, onComplete);
            return false;
        }

        if (!view.HasAnimation(animKey))
        {
            CompleteMissingAnimation(loop, onComplete);
            return false;
        }

        // The prefixed logic key lets the completion callback check whether this animation is
        // still the one recorded in PetRuntimeModel. If another animation has replaced it, the
        // context is left alone and only onComplete runs.
        var logicKey = "Behavior:" + animKey;
        Action completeCallback = null;
        if (!loop)
        {
            completeCallback = () =>
            {
                if (mPetRuntime.CurrentAnimationLogicKey == logicKey)
                {
                    ClearBehaviorAnimationContext();
                }
                onComplete?.Invoke();
            };
        }

        view.PlayAnimation(animKey, loop, completeCallback);
        // Looping animations get no completion callback, so their context stays until something
        // else overwrites it.
        ApplyBehaviorAnimationContext(animKey, logicKey, loop);
        return true;
    }

    /// <summary>
    /// A missing animation completes a one-shot request immediately; a loop has no callback to
    /// report.
    /// </summary>
    private void CompleteMissingAnimation(bool loop, Action onComplete)
    {
        if (loop)
        {
            return;
        }

        onComplete?.Invoke();
    }

    private void ApplyBehaviorAnimationContext(string animKey, string logicKey, bool loop)
    {
        mPetRuntime.CurrentAnimationKey = animKey;
        mPetRuntime.CurrentAnimationLogicKey = logicKey;
        mPetRuntime.CurrentAnimationLayer = PetAnimationLayer.Base;
        mPetRuntime.CurrentAnimationPriority = 50;
        mPetRuntime.CurrentAnimationGroup = "Behavior";
        mPetRuntime.CurrentAnimationInterruptible = true;
    }

    private void ClearBehaviorAnimationContext()
    {
        mPetRuntime.CurrentAnimationKey = string.Empty;
        mPetRuntime.CurrentAnimationLogicKey = string.Empty;
        mPetRuntime.CurrentAnimationLayer = PetAnimationLayer.Base;
        mPetRuntime.CurrentAnimationPriority = 0;
        mPetRuntime.CurrentAnimationGroup = string.Empty;
        mPetRuntime.CurrentAnimationInterruptible = true;
    }
}

/// <summary>
/// Refreshes the presentation when the behavior state changes or a pet view finishes loading, and
/// does nothing while the presentation system is inactive.
/// </summary>
public class PetBehaviorAnimationStateMachine : AbstractSystem
{
    private IUnRegister stateChanged;
    private IUnRegister viewLoaded;

    protected override void OnInit()
    {
        var architecture = ((IBelongToArchitecture)this).GetArchitecture();
        stateChanged = architecture.RegisterEvent<PetBehaviorStateChangedEvent>(_ => Refresh());
        viewLoaded = architecture.RegisterEvent<PetViewLoadedEvent>(_ => Refresh());
    }

    /// <summary>
    /// Unregisters both handlers so that Refresh is not called after the system is torn down.
    /// </summary>
    protected override void OnDeinit()
    {
        stateChanged?.UnRegister();
        viewLoaded?.UnRegister();
        stateChanged = null;
        viewLoaded = null;
    }

    public void ResumeCurrentStateLoop(string reason)
    {
        Refresh();
    }

    private void Refresh()
    {
        var presentation = this.GetSystem<PetPresentationSystem>();
        if (presentation.IsActive)
        {
            presentation.Refresh();
        }
    }
}

/// <summary>
/// Checks parsed socket state and action messages against PetBehaviorRuntimeModel, records the
/// accepted ones and broadcasts them as events. Rejected messages raise
/// PetBehaviorSocketMessageIgnoredEvent with a reason instead.
/// </summary>
public class PetBehaviorStateSystem : AbstractSystem
{
    private PetBehaviorRuntimeModel mRuntime;

    protected override void OnInit()
    {
        mRuntime = this.GetModel<PetBehaviorRuntimeModel>();
    }

    public bool ApplySocketState(PetBehaviorStateSnapshot snapshot)
    {
        if (snapshot == null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(snapshot.StateId))
        {
            SendIgnored(snapshot.MessageId, snapshot.MessageType, "missing_state", snapshot.RawDataJson);
            return false;
        }

        // State and action messages are sequenced separately, so a late action does not cause a
        // newer state to be rejected, and the reverse also holds.
        if (IsStaleSeq(snapshot.Seq, mRuntime.LastStateSeq))
        {
            SendIgnored(snapshot.MessageId, snapshot.MessageType, "stale_state_seq", snapshot.RawDataJson);
            return false;
        }

        // The travel location update runs for every accepted snapshot, including a repeat of the
        // current state. Its flag is true only when the state id equals traveling, ignoring case.
        this.GetSystem<TravelPetLocationSystem>().UpdateTravelState(
            string.Equals(snapshot.StateId, "traveling", StringComparison.OrdinalIgnoreCase),
            $"{snapshot.MessageType} | msgid={snapshot.MessageId} | state={snapshot.StateId}",
            true);

        // A repeated state, compared case-insensitively, only advances the sequence and sends no
        // change event, so listeners refresh only on real transitions.
        if (string.Equals(mRuntime.CurrentStateId, snapshot.StateId, StringComparison.OrdinalIgnoreCase))
        {
            mRuntime.RefreshStateSequence(snapshot.Seq, snapshot.MessageId);
            return true;
        }

        // Read before ApplyState, because ApplyState overwrites it.
        var previousStateId = mRuntime.CurrentStateId;
        mRuntime.ApplyState(snapshot.StateId, snapshot.Seq, snapshot.MessageId);
        this.SendEvent(new PetBehaviorStateChangedEvent
        {
            MessageId = snapshot.MessageId,
            Seq = snapshot.Seq,
            PreviousStateId = previousStateId,
            CurrentStateId = mRuntime.CurrentStateId,
            RawDataJson = snapshot.RawDataJson
        });
        return true;
    }

    public bool ApplySocketAction(PetBehaviorActionNotification notification)
    {
        if (notification == null)
        {
            return false;
        }

        // An action needs at least a type or an id; a state id is optional.
        if (string.IsNullOrWhiteSpace(notification.ActionType) && string.IsNullOrWhiteSpace(notification.ActionId))
        {
            SendIgnored(notification.MessageId, notification.MessageType, "missing_action", notification.RawDataJson);
            return false;
        }

        if (IsStaleSeq(notification.Seq, mRuntime.LastActionSeq))
        {
            SendIgnored(notification.MessageId, notification.MessageType, "stale_action_seq", notification.RawDataJson);
            return false;
        }

        var isActive = ResolveActionActive(notification.ActionState);
        // The event falls back to the current state when the message names none. This value only
        // goes into the event and does not change the model's state.
        var stateId = string.IsNullOrWhiteSpace(notification.StateId) ? mRuntime.CurrentStateId : notification.StateId;
        mRuntime.ApplyAction(notification.ActionId, notification.ActionType, isActive, notification.Seq, notification.MessageId);
        // The event carries the ids from the notification even when isActive is false, although by
        // then the model has already cleared its current action.
        this.SendEvent(new PetBehaviorActionChangedEvent
        {
            MessageId = notification.MessageId,
            Seq = notification.Seq,
            StateId = stateId,
            ActionId = notification.ActionId,
            ActionType = notification.ActionType,
            ActionState = notification.ActionState,
            IsActive = isActive,
            RequestId = notification.RequestId,
            RawDataJson = notification.RawDataJson
        });
        return true;
    }

    private bool IsStaleSeq(long incomingSeq, long lastSeq)
    {
        // A sequence of 0 on either side disables the check; otherwise an equal or lower number is
        // stale. E.g. with last 10, incoming 10 and 9 are rejected and 11 is accepted; 0 is
        // accepted and stored, after which any positive sequence is accepted.
        return incomingSeq > 0L && lastSeq > 0L && incomingSeq <= lastSeq;
    }

    private bool ResolveActionActive(string actionState)
    {
        // Only the stop, end, complete and cancel family of words makes an action inactive; a
        // missing phase and any other word, including trigger, start or unknown text, counts as
        // active.
        if (string.IsNullOrWhiteSpace(actionState))
        {
            return true;
        }

        switch (actionState.ToLowerInvariant())
        {
            case "stop":
            case "end":
            case "ended":
            case "complete":
            case "completed":
            case "cancel":
            case "cancelled":
                return false;
            default:
                return true;
        }
    }

    private void SendIgnored(string messageId, string messageType, string reason, string rawDataJson)
    {
        this.SendEvent(new PetBehaviorSocketMessageIgnoredEvent
        {
            MessageId = messageId ?? string.Empty,
            MessageType = messageType ?? string.Empty,
            Reason = reason ?? string.Empty,
            RawDataJson = rawDataJson ?? string.Empty
        });
    }
}

public class PetBehaviorStateSnapshot
{
    public string MessageId;
    public string MessageType;
    public long Seq;
    public string StateId;
    public string RawDataJson;
}

public class PetBehaviorActionNotification
{
    public string MessageId;
    public string MessageType;
    public long Seq;
    public string StateId;
    public string ActionId;
    public string ActionType;
    public string ActionState;
    public string RequestId;
    public string RawDataJson;
}
