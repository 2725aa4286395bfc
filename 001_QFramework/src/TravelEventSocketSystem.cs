/****************************************************************************
 * Script intent:
 *   Temporary WebSocket event receiver. travel.triggered only caches pending
 *   events and never opens UI or Agent interaction by itself.
 *   The local travel equip entry receives diary messages without an id.
 ****************************************************************************/
using System.Collections.Generic;
using QFramework;

/// <summary>
/// Keeps one front-ordered list of pending travel rows: socket events in mPendingEvents plus at
/// most one local prepare entry. Both draw their Sequence from the same counter, so arrival order
/// decides which row comes first. Every change ends with NotifyPendingEventsChanged broadcasting a
/// full snapshot rather than a delta.
/// </summary>
public class TravelEventSocketSystem : AbstractSystem
{
    /// <summary>
    /// This list is not kept sorted. The front row is the entry with the lowest Sequence, found by
    /// a linear scan, and removals leave gaps in the sequence numbers.
    /// </summary>
    private readonly List<TravelPendingEventEntry> mPendingEvents = new List<TravelPendingEventEntry>();

    private TravelPhaseNotification mLatestPhase;
    private TravelEventTriggeredNotification mLatestTriggered;
    private TravelNoticeNotification mLatestNotice;
    /// <summary>
    /// Set by ApplyTriggered only when the payload carries a non-blank run id, or by bootstrap. It
    /// is emptied by ResetSession, bootstrap and the completed notice.
    /// </summary>
    private string mCurrentRunId = string.Empty;
    /// <summary>
    /// The prepare entry is only a flag plus a sequence number, not a list item; the sequence is -1
    /// while the flag is false.
    /// </summary>
    private bool mHasPendingPrepareTravelEquipEntry;
    private int mPendingPrepareTravelEquipSequence = -1;
    /// <summary>
    /// Shared counter that only grows until ResetSession, bootstrap or a completed notice sets it
    /// back to 0. Example: event A gets 0, prepare gets 1, event B gets 2, so rows show as A,
    /// prepare, B.
    /// </summary>
    private int mNextPendingEntrySequence;

    /// <summary>Latest received travel.phase payload.</summary>
    public TravelPhaseNotification LatestPhase => mLatestPhase;

    /// <summary>Latest received travel.triggered payload.</summary>
    public TravelEventTriggeredNotification LatestTriggered => mLatestTriggered;

    /// <summary>Latest received travel.notice payload.</summary>
    public TravelNoticeNotification LatestNotice => mLatestNotice;

    /// <summary>True when at least one travel.event has been cached.</summary>
    public bool HasPendingEvents => mPendingEvents.Count > 0;

    /// <summary>True when first travel or resume preparation has diary messages.</summary>
    public bool HasPendingPrepareTravelEquipEntry => mHasPendingPrepareTravelEquipEntry;

    /// <summary>True when either WebSocket events or the local diary entry is displayable.</summary>
    public bool HasPendingTravelEntry => HasPendingEvents || HasPendingPrepareTravelEquipEntry;

    /// <summary>Kind for the row that should be shown first.</summary>
    public TravelPendingEntryKind FrontPendingEntryKind => ResolveFrontPendingEntryKind();

    /// <summary>Run id associated with the currently cached events.</summary>
    public string CurrentRunId => mCurrentRunId;

    /// <summary>
    /// No setup is needed; every field starts from its initializer.
    /// </summary>
    protected override void OnInit()
    {
    }

    /// <summary>
    /// Clears cached travel socket state after logout or account switch.
    /// </summary>
    public void ResetSession()
    {
        mPendingEvents.Clear();
        mCurrentRunId = string.Empty;
        mHasPendingPrepareTravelEquipEntry = false;
        mPendingPrepareTravelEquipSequence = -1;
        mNextPendingEntrySequence = 0;
        mLatestPhase = null;
        mLatestTriggered = null;
        mLatestNotice = null;
        // The force-close event goes out before the snapshot, so listeners close the panel first
        // and then see the empty state.
        this.SendEvent<TravelEventForceCloseEvent>(new TravelEventForceCloseEvent());
        NotifyPendingEventsChanged();
    }

    /// <summary>
    /// Applies phase data from the current travel triggered payload.
    /// </summary>
    public void ApplyPhase(TravelPhaseNotification notification)
    {
        if (notification == null)
        {
            return;
        }

        mLatestPhase = notification;
        // The location system takes the phase before the prepare entry is cleared and before
        // TravelPhaseReceivedEvent is raised.
        this.GetSystem<TravelPetLocationSystem>().ApplyPhase(notification);
        // A phase accepted by TravelPhaseValues.IsValid drops the prepare row. The clear call
        // notifies only if a prepare row actually existed.
        if (TravelPhaseValues.IsValid(notification.Phase))
        {
            ClearPendingPrepareTravelEquipEntry();
        }
        // Null fields become empty strings, so listeners never read null from this event.
        this.SendEvent(new TravelPhaseReceivedEvent
        {
            MessageId = notification.MessageId ?? string.Empty,
            RunId = notification.RunId ?? string.Empty,
            Phase = notification.Phase ?? string.Empty,
            PreviousSpotId = notification.PreviousSpotId ?? string.Empty,
            CurrentSpotId = notification.CurrentSpotId ?? string.Empty,
            NextSpotId = notification.NextSpotId ?? string.Empty,
            Timestamp = notification.Timestamp ?? string.Empty
        });
    }

    /// <summary>
    /// Caches the event carried by travel.triggered without opening UI.
    /// </summary>
    public void ApplyTriggered(TravelEventTriggeredNotification notification)
    {
        // A null notification or an invalid event is ignored entirely, so LatestTriggered keeps
        // the last valid payload.
        if (!TryExtractValidEvent(notification, out string runId, out TravelEventSocketEventDto travelEvent))
        {
            return;
        }

        mLatestTriggered = notification;
        // A blank run id keeps the previous run id instead of wiping it.
        if (!string.IsNullOrWhiteSpace(runId))
        {
            mCurrentRunId = runId;
        }

        // For a duplicate event id, LatestTriggered and the run id are already updated, but there
        // is no UI load and no snapshot.
        if (!TryEnqueueEvent(runId, travelEvent))
        {
            return;
        }

        // Only the pet UI is loaded here; the event itself waits until ShowFrontPendingEvent
        // presents it.
        EnsureAuthenticatedPetUi();
        NotifyPendingEventsChanged();
    }

    /// <summary>
    /// Applies pending events returned by client.bootstrap.
    /// </summary>
    public void ApplyBootstrapPendingEvents(ClientBootstrapTravelPendingEventsData pendingEventsData)
    {
        // Bootstrap replaces all cached rows, like ResetSession, but keeps the latest phase,
        // triggered and notice payloads.
        mPendingEvents.Clear();
        mCurrentRunId = string.Empty;
        mHasPendingPrepareTravelEquipEntry = false;
        mPendingPrepareTravelEquipSequence = -1;
        mNextPendingEntrySequence = 0;
        this.SendEvent<TravelEventForceCloseEvent>(new TravelEventForceCloseEvent());

        // A missing payload or hasPendingEvents false still sends an empty snapshot.
        if (pendingEventsData == null || !pendingEventsData.hasPendingEvents)
        {
            NotifyPendingEventsChanged();
            return;
        }

        // Every bootstrap event is tagged with this one run id. Sequences follow array order, so
        // the first valid element becomes the front row.
        mCurrentRunId = pendingEventsData.runId ?? string.Empty;
        TravelEventSocketEventDto[] events = pendingEventsData.events;
        if (events != null)
        {
            for (int i = 0; i < events.Length; i++)
            {
                TravelEventSocketEventDto travelEvent = events[i];
                // Invalid events are skipped silently. Repeated ids within the array are dropped
                // by TryEnqueueEvent, so the first copy wins.
                if (!IsValidTravelEvent(travelEvent))
                {
                    continue;
                }

                TryEnqueueEvent(mCurrentRunId, travelEvent);
            }
        }

        // The UI is loaded only when at least one event survived validation.
        if (HasPendingEvents)
        {
            EnsureAuthenticatedPetUi();
        }

        NotifyPendingEventsChanged();
    }

    /// <summary>
    /// Applies notice data without requiring the event UI to be open.
    /// </summary>
    public void ApplyNotice(TravelNoticeNotification notification)
    {
        if (notification == null)
        {
            return;
        }

        mLatestNotice = notification;
        string noticeType = notification.NoticeType ?? string.Empty;
        // Notice types are matched case-insensitively. Any other type only updates LatestNotice
        // and is forwarded unchanged.
        if (string.Equals("prepare", noticeType, System.StringComparison.OrdinalIgnoreCase))
        {
            AddPendingPrepareTravelEquipEntry();
        }
        else if (string.Equals("departed", noticeType, System.StringComparison.OrdinalIgnoreCase))
        {
            // forceNotify sends a snapshot even when no prepare row existed. The row is cleared
            // before the location system is marked as traveling.
            ClearPendingPrepareTravelEquipEntry(true);
            this.GetSystem<TravelPetLocationSystem>().UpdateTravelState(true, "WS travel.notice departed | msgid=" + notification.MessageId, true);
        }
        else if (string.Equals("completed", noticeType, System.StringComparison.OrdinalIgnoreCase))
        {
            // The location system is updated before every pending row, the run id and the counter
            // are wiped, and the panel is force-closed.
            this.GetSystem<TravelPetLocationSystem>().UpdateTravelState(false, "WS travel.notice completed | msgid=" + notification.MessageId, true);
            ClearAllPendingEventsBecauseTravelEnded();
        }
        // PayloadJson falls back to "{}" rather than an empty string, so listeners can still parse
        // it as an empty JSON object.
        this.SendEvent(new TravelNoticeReceivedEvent
        {
            MessageId = notification.MessageId ?? string.Empty,
            NoticeType = notification.NoticeType ?? string.Empty,
            RunId = notification.RunId ?? string.Empty,
            Message = notification.Message ?? string.Empty,
            PayloadJson = notification.PayloadJson ?? "{}"
        });
    }

    /// <summary>
    /// Consumes the prepare entry after prepare diaries are shown.
    /// </summary>
    public bool ConsumePendingPrepareTravelEquipEntry()
    {
        if (!mHasPendingPrepareTravelEquipEntry)
        {
            // Returns false with no snapshot when no prepare row is pending.
            return false;
        }

        mHasPendingPrepareTravelEquipEntry = false;
        mPendingPrepareTravelEquipSequence = -1;
        NotifyPendingEventsChanged();
        return true;
    }

    /// <summary>
    /// Consumes the prepare entry only when it is still row zero.
    /// </summary>
    public bool ConsumeFrontPendingPrepareTravelEquipEntry()
    {
        // If an older event still ranks ahead of the prepare row, nothing is consumed and false is
        // returned.
        if (FrontPendingEntryKind != TravelPendingEntryKind.PrepareTravelEquip)
        {
            return false;
        }

        return ConsumePendingPrepareTravelEquipEntry();
    }

    /// <summary>
    /// Shows the cached event at the front of the travel diary.
    /// </summary>
    public void ShowFrontPendingEvent()
    {
        // The front is the lowest Sequence, not list index 0.
        int index = GetFrontPendingEventIndex();
        if (index < 0)
        {
            return;
        }

        TravelPendingEventEntry entry = mPendingEvents[index];
        // An entry without an event is removed and a snapshot is sent, with nothing presented.
        if (entry.Event == null)
        {
            mPendingEvents.RemoveAt(index);
            NotifyPendingEventsChanged();
            return;
        }

        EnsureAuthenticatedPetUi();
        // Presenting does not remove the entry. It stays queued until SubmitChooseOption succeeds
        // or state is cleared, so showing again presents the same event.
        this.SendEvent(new TravelEventPresentEvent
        {
            RunId = entry.RunId ?? string.Empty,
            Event = entry.Event
        });
        NotifyPendingEventsChanged();
    }

    /// <summary>
    /// Called after the travel event panel is closed by the current UI flow.
    /// </summary>
    public void OnPanelClosed()
    {
        // No state changes here; the current snapshot is resent so listeners can refresh after the
        // panel closes.
        NotifyPendingEventsChanged();
    }

    /// <summary>
    /// Requests local Agent interaction for a visible event option.
    /// </summary>
    public void SubmitChooseOption(string eventId, string optionId)
    {
        // Blank ids return without raising a failure event.
        if (string.IsNullOrWhiteSpace(eventId) || string.IsNullOrWhiteSpace(optionId))
        {
            return;
        }

        // An id that is no longer queued, for example already submitted or cleared, is ignored
        // silently.
        if (!ContainsPendingEvent(eventId))
        {
            return;
        }

        AIChatSystem chatSystem = this.GetSystem<AIChatSystem>();
        // A missing chat system or a rejected send raises the failed event and leaves the event
        // queued, so the choice can be retried.
        if (chatSystem == null || !chatSystem.SendTravelEventChooseOption(eventId, optionId))
        {
            this.SendEvent(new TravelEventChooseOptionFailedEvent
            {
                EventId = eventId,
                OptionId = optionId
            });
            return;
        }

        // The event is removed only after the send is accepted. The submitted event goes out
        // before the snapshot.
        RemovePendingEvent(eventId);
        this.SendEvent(new TravelEventChooseOptionSubmittedEvent
        {
            EventId = eventId,
            OptionId = optionId
        });
        NotifyPendingEventsChanged();
    }

    /// <summary>
    /// Same wipe as ResetSession except the latest payloads are kept.
    /// </summary>
    private void ClearAllPendingEventsBecauseTravelEnded()
    {
        mPendingEvents.Clear();
        mCurrentRunId = string.Empty;
        mHasPendingPrepareTravelEquipEntry = false;
        mPendingPrepareTravelEquipSequence = -1;
        mNextPendingEntrySequence = 0;
        this.SendEvent<TravelEventForceCloseEvent>(new TravelEventForceCloseEvent());
        NotifyPendingEventsChanged();
    }

    private void AddPendingPrepareTravelEquipEntry()
    {
        TravelPetLocationSystem locationSystem = this.GetSystem<TravelPetLocationSystem>();
        // A prepare notice that arrives while already traveling drops any existing prepare row
        // instead of adding one.
        if (locationSystem != null && locationSystem.IsTraveling)
        {
            ClearPendingPrepareTravelEquipEntry();
            return;
        }

        // Only one prepare row exists. A repeated prepare notice keeps its original sequence and
        // position and sends no snapshot.
        if (mHasPendingPrepareTravelEquipEntry)
        {
            return;
        }

        mHasPendingPrepareTravelEquipEntry = true;
        // Taking the next sequence ranks the prepare row after every event already queued.
        mPendingPrepareTravelEquipSequence = mNextPendingEntrySequence++;
        EnsureAuthenticatedPetUi();
        NotifyPendingEventsChanged();
    }

    /// <summary>
    /// forceNotify lets a caller get a snapshot even when nothing changed.
    /// </summary>
    private void ClearPendingPrepareTravelEquipEntry(bool forceNotify = false)
    {
        if (!mHasPendingPrepareTravelEquipEntry)
        {
            if (forceNotify)
            {
                NotifyPendingEventsChanged();
            }

            return;
        }

        mHasPendingPrepareTravelEquipEntry = false;
        mPendingPrepareTravelEquipSequence = -1;
        NotifyPendingEventsChanged();
    }

    private static bool TryExtractValidEvent(TravelEventTriggeredNotification notification, out string runId, out TravelEventSocketEventDto travelEvent)
    {
        // A null notification yields an empty run id and a null event, which then fails
        // validation.
        runId = notification?.RunId ?? string.Empty;
        travelEvent = notification?.Event;
        if (!IsValidTravelEvent(travelEvent))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// An event is valid only with a non-blank EventId and at least one option, so option-less
    /// events are never queued.
    /// </summary>
    private static bool IsValidTravelEvent(TravelEventSocketEventDto travelEvent)
    {
        return travelEvent != null
            && !string.IsNullOrWhiteSpace(travelEvent.EventId)
            && travelEvent.Options != null
            && travelEvent.Options.Length > 0;
    }

    private void EnsureAuthenticatedPetUi()
    {
        // This is a no-op when PetLoadSystem is unavailable.
        this.GetSystem<PetLoadSystem>()?.LoadAuthenticatedPetUI();
    }

    private bool TryEnqueueEvent(string runId, TravelEventSocketEventDto travelEvent)
    {
        if (!IsValidTravelEvent(travelEvent))
        {
            return false;
        }

        // Ids are compared with ordinal ==, so the first copy of an id is kept and later copies
        // are rejected.
        if (ContainsPendingEvent(travelEvent.EventId))
        {
            return false;
        }

        // The stored run id is never null, and each entry takes the next counter value.
        mPendingEvents.Add(new TravelPendingEventEntry
        {
            RunId = runId ?? string.Empty,
            Event = travelEvent,
            Sequence = mNextPendingEntrySequence++
        });
        return true;
    }

    /// <summary>
    /// Example: prepare 1 with front event 0 gives Event; prepare 0 with front event 2 gives
    /// PrepareTravelEquip. With no prepare row, the result is Event or None.
    /// </summary>
    private TravelPendingEntryKind ResolveFrontPendingEntryKind()
    {
        int eventIndex = GetFrontPendingEventIndex();
        bool hasEvent = eventIndex >= 0;
        if (!mHasPendingPrepareTravelEquipEntry)
        {
            return hasEvent ? TravelPendingEntryKind.Event : TravelPendingEntryKind.None;
        }

        if (!hasEvent)
        {
            return TravelPendingEntryKind.PrepareTravelEquip;
        }

        return mPendingPrepareTravelEquipSequence <= mPendingEvents[eventIndex].Sequence
            ? TravelPendingEntryKind.PrepareTravelEquip
            : TravelPendingEntryKind.Event;
    }

    /// <summary>
    /// Returns -1 when the list is empty. On equal sequences the earlier index wins because the
    /// comparison is strict.
    /// </summary>
    private int GetFrontPendingEventIndex()
    {
        if (mPendingEvents.Count == 0)
        {
            return -1;
        }

        int result = 0;
        int bestSequence = mPendingEvents[0].Sequence;
        for (int i = 1; i < mPendingEvents.Count; i++)
        {
            if (mPendingEvents[i].Sequence < bestSequence)
            {
                result = i;
                bestSequence = mPendingEvents[i].Sequence;
            }
        }

        return result;
    }

    /// <summary>
    /// Entries with a null event never match, and the comparison is case-sensitive.
    /// </summary>
    private bool ContainsPendingEvent(string eventId)
    {
        for (int i = 0; i < mPendingEvents.Count; i++)
        {
            TravelPendingEventEntry entry = mPendingEvents[i];
            if (entry.Event != null && entry.Event.EventId == eventId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Removes only the last matching entry, scanning backward so RemoveAt does not shift unvisited
    /// items.
    /// </summary>
    private void RemovePendingEvent(string eventId)
    {
        for (int i = mPendingEvents.Count - 1; i >= 0; i--)
        {
            TravelPendingEventEntry entry = mPendingEvents[i];
            if (entry.Event != null && entry.Event.EventId == eventId)
            {
                mPendingEvents.RemoveAt(i);
                return;
            }
        }
    }

    /// <summary>
    /// FrontEntryKind and the flags are computed when the snapshot is sent, so they reflect all
    /// changes made before this call.
    /// </summary>
    private void NotifyPendingEventsChanged()
    {
        this.SendEvent(new TravelPendingEventsChangedEvent
        {
            HasPendingEvents = HasPendingEvents,
            HasPendingPrepareTravelEquipEntry = HasPendingPrepareTravelEquipEntry,
            HasPendingTravelEntry = HasPendingTravelEntry,
            FrontEntryKind = FrontPendingEntryKind,
            RunId = mCurrentRunId ?? string.Empty
        });
    }
}
