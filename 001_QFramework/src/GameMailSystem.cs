/*
 * Keeps an in-game mailbox in step with a backend. A coroutine checks every quarter second for due
 * list loads, red-dot refreshes, read clears and pending writes, each stored as a realtime due
 * time where -1 means idle. Every request records the epoch, and callbacks are dropped once a
 * session reset or deinit has changed it. List and detail loads also record the revision, and
 * their results are thrown away and retried instead of applied if it has moved. A claim or delete
 * is saved to a request journal before it is sent, and it leaves the journal only after success or
 * certain rejections, so reconnects and restarts can resume it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QFramework;
using UnityEngine;
public sealed class GameMailSystem : AbstractSystem
{
    /// <summary>
    /// With no API factory, a new API is built from the backend config on every call; the runner
    /// defaults to the shared driver instance.
    /// </summary>
    readonly Func<GameMailApi> mApiFactory; readonly Func<AIRuntimeDriver> mRunner;
    AccountSessionModel mSession; GameMailModel mState; CollectionRedDotSystem mDots;
    GameMailRequestJournal mJournal; readonly List<IUnRegister> mSubscriptions = new();
    /// <summary>
    /// mSeenEvents drops repeated push events, mSeenMail holds every mail id listed this session,
    /// and mArrivals holds announced ids not yet seen in an applied list.
    /// </summary>
    readonly HashSet<string> mSeenEvents = new(StringComparer.Ordinal), mSeenMail = new(StringComparer.Ordinal), mArrivals = new(StringComparer.Ordinal);
    /// <summary>
    /// mDetailRequests stops duplicate detail loads while one is in flight; mReadQueue holds
    /// red-dot ids waiting to be cleared on the server.
    /// </summary>
    readonly HashSet<string> mDetailRequests = new(StringComparer.Ordinal), mReadQueue = new(StringComparer.Ordinal); readonly System.Random mRefreshRandom = new();
    /// <summary>
    /// When mUpdateVersion is ahead of the version the last applied list captured, every unseen
    /// mail in the next list counts as new; mSilentSync holds back arrival events until a
    /// non-silent list has been applied.
    /// </summary>
    long mUpdateVersion, mAppliedUpdateVersion; bool mSilentSync = true;
    /// <summary>
    /// The same cap limits list, read and write retries.
    /// </summary>
    const int MaxReadAttempts = 3;
    /// <summary>
    /// mEpoch changes only on reset or deinit; mRevision changes whenever the local mailbox is
    /// edited, which makes in-flight list and detail results stale.
    /// </summary>
    int mEpoch, mRevision, mWriteAttempt, mListAttempt, mReadAttempt;
    bool mDisposed, mListFlight, mRefreshAgain, mVisible, mReadFlight, mJournalBroken;
    double mServerAt, mWriteNotBefore; DateTimeOffset mServerTime;
    /// <summary>
    /// Due times in realtime seconds; -1 means nothing is scheduled.
    /// </summary>
    double mListAt=-1, mDotsAt=-1, mReadAt=-1, mWriteAt=-1;
    public GameMailSystem(Func<GameMailApi> apiFactory=null,Func<AIRuntimeDriver> runner=null){mApiFactory=apiFactory;mRunner=runner??(()=>AIRuntimeDriver.Instance);}
    public bool MailboxVisible => mVisible;
    /// <summary>
    /// The server time is moved forward by the realtime elapsed since capture: captured at 12:00:00
    /// at realtime 100, a read at realtime 130 gives 12:00:30. Before the first list it falls back
    /// to local UTC.
    /// </summary>
    public DateTimeOffset ServerNow => mServerTime == default ? DateTimeOffset.UtcNow : mServerTime.AddSeconds(Time.realtimeSinceStartupAsDouble - mServerAt);
    protected override void OnInit()
    {
        mSession=this.GetModel<AccountSessionModel>();mState=this.GetModel<GameMailModel>();mDots=this.GetSystem<CollectionRedDotSystem>();
        var a=GetArchitecture();
        mSubscriptions.Add(a.RegisterEvent<AccountSessionChangedEvent>(_=>ResetSession()));
        mSubscriptions.Add(a.RegisterEvent<AIWebSocketReconnectSucceededEvent>(_=>Recover()));
        mSubscriptions.Add(a.RegisterEvent<CollectionRedDotClearedEvent>(OnDotsCleared));
        // The polling coroutine always runs on the shared driver instance, even when a custom
        // runner factory was given.
        AIRuntimeDriver.CreateIfNeeded();AIRuntimeDriver.Instance.Run(Tick());
        ResetSession();
    }
    /// <summary>
    /// Raising the epoch makes every in-flight callback a no-op, and the Tick loop ends on its next
    /// pass.
    /// </summary>
    protected override void OnDeinit(){mDisposed=true;mEpoch++;foreach(var s in mSubscriptions)s.UnRegister();}
    bool Ready => !mDisposed && mSession.IsLoggedIn;
    bool Current(int epoch) => Ready && epoch == mEpoch;
    GameMailApi Api() => mApiFactory!=null ? mApiFactory() : new GameMailApi(AIChannelFactory.CreateBackendHttpChannel(),this.GetModel<AIBackendConfigModel>().Http.RequestTimeoutSeconds);
    void Changed()=>this.SendEvent<GameMailChangedEvent>();
    void ResetSession()
    {
        // The epoch bump cuts off callbacks from the previous session before its state is cleared.
        mEpoch++;mRevision++;mState.Reset();mSeenEvents.Clear();mSeenMail.Clear();mArrivals.Clear();mDetailRequests.Clear();mReadQueue.Clear();
        mListFlight=mReadFlight=mRefreshAgain=false;mSilentSync=true;mJournalBroken=false;mListAt=mReadAt=mWriteAt=mDotsAt=-1;mWriteAttempt=0;mWriteNotBefore=0;mServerTime=default;
        mJournal=null;mListAttempt=mReadAttempt=0;mUpdateVersion=mAppliedUpdateVersion=0;
        if(Ready)
        {
            try
            {
                // The journal is built from a folder under persistent data, the backend base URL
                // with its trailing slash trimmed, and the session namespace id.
                mJournal=new GameMailRequestJournal(System.IO.Path.Combine(Application.persistentDataPath,"GameMail"),
                    this.GetModel<AIBackendConfigModel>().Http.BackendBaseUrl.TrimEnd('/'),mSession.MemoryNamespaceId);
                mState.Pending=mJournal.Load();
            }
            catch(Exception e)
            {
                // If the journal cannot be opened, Begin and ResumePending stay blocked for the
                // rest of this session.
                mJournalBroken=true;mState.ErrorCode="RECOVERY_STORAGE_ERROR";
                Debug.LogError("[GameMail] Recovery storage: "+e.Message);
            }
            // The first load is silent, so mail already present at login raises no arrival event.
            Refresh(true);ResumePending();
        }
        Changed();
    }
    public void SetVisible(bool visible)
    {
        if(mVisible==visible)return;mVisible=visible;
        // Silent only when nothing has been loaded yet; otherwise any earlier silent flag is kept.
        if(visible){Refresh(!mState.HasSnapshot);ResumePending();}
    }
    /// <summary>
    /// Queued read clears restart with a fresh attempt count, because failures may have stopped
    /// their schedule.
    /// </summary>
    public void Recover(){if(!Ready)return;Refresh(true);ResumePending();if(mReadQueue.Count>0){mReadAttempt=0;mReadAt=Time.realtimeSinceStartupAsDouble;}}
    public void Refresh(bool silent=false)
    {
        // Silent is OR-ed in, so a pending silent request survives a later non-silent one and is
        // cleared only when a list is applied.
        if(!Ready)return;mSilentSync|=silent;mListAttempt=0;
        // A load already in flight is not overlapped; the flag schedules another load when it
        // finishes.
        if(mListFlight)mRefreshAgain=true;else mListAt=Time.realtimeSinceStartupAsDouble;
        mDotsAt=Time.realtimeSinceStartupAsDouble;
    }
    public void Receive(string eventId,string mailId)
    {
        if(!Ready||string.IsNullOrWhiteSpace(eventId)||string.IsNullOrWhiteSpace(mailId)||eventId.Length>128||mailId.Length>128)return;
        if(!mSeenEvents.Add(eventId))return;mArrivals.Add(mailId);mListAttempt=0;
        // The one-second delay lets several arrivals share one load, and an earlier schedule is
        // never pushed back.
        if(mListFlight)mRefreshAgain=true;else if(mListAt<0)mListAt=Time.realtimeSinceStartupAsDouble+1;
        if(mDotsAt<0)mDotsAt=Time.realtimeSinceStartupAsDouble+1;
    }
    public void ReceiveUpdated(string eventId,int refreshWindowMs)
    {
        if(!Ready||string.IsNullOrWhiteSpace(eventId)||eventId.Length>128||refreshWindowMs<0)return;
        if(!mSeenEvents.Add(eventId))return;
        mUpdateVersion++;mListAttempt=0;
        // Random jitter inside the server's window: a 2000 ms window gives a delay from 0 to 2 s.
        // Math.Min keeps any earlier schedule.
        double delay=mRefreshRandom.NextDouble()*refreshWindowMs/1000.0;
        double now=Time.realtimeSinceStartupAsDouble+delay;
        mListAt=mListAt<0?now:Math.Min(mListAt,now);
        mDotsAt=mDotsAt<0?now:Math.Min(mDotsAt,now);
    }
    IEnumerator Tick()
    {
        while(!mDisposed)
        {
            if(Ready)
            {
                double now=Time.realtimeSinceStartupAsDouble;
                // List and read steps wait for their own flight to end and writes wait while an
                // operation runs; dot refreshes never wait.
                if(mListAt>=0&&now>=mListAt&&!mListFlight){mListAt=-1;LoadList();}
                if(mDotsAt>=0&&now>=mDotsAt){mDotsAt=-1;RefreshDots();}
                if(mReadAt>=0&&now>=mReadAt&&!mReadFlight){mReadAt=-1;ClearQueuedDots();}
                if(mWriteAt>=0&&now>=mWriteAt&&!mState.Operating){mWriteAt=-1;SendPending();}
            }
            yield return new WaitForSecondsRealtime(.25f);
        }
    }
    void RefreshDots()=>mDots.RefreshSummary(null,null);
    void LoadList()
    {
        // Arrivals and the update version are taken before the request, so notices that come in
        // during the flight stay for the next load.
        int epoch=mEpoch,revision=mRevision;long updateVersion=mUpdateVersion;string[] arrivals=mArrivals.ToArray();
        mListAt=-1;mRefreshAgain=false;mListAttempt++;mListFlight=true;mState.Loading=true;Changed();
        Api().List(mRunner(),data=>{
            if(!Current(epoch))return;
            mListFlight=false;mState.Loading=false;
            // The mailbox was edited locally during the flight, so this data is discarded and
            // reloaded if asked for or if attempts remain.
            if(revision!=mRevision){if(mRefreshAgain||mListAttempt<MaxReadAttempts)mListAt=Time.realtimeSinceStartupAsDouble;Changed();return;}
            bool updated=mUpdateVersion>mAppliedUpdateVersion;
            // After an update notice, every unseen mail counts as new; otherwise only ids
            // announced through Receive do.
            string[] newMail=data.items.Where(m=>(updated||arrivals.Contains(m.mailId))&&!mSeenMail.Contains(m.mailId)).Select(m=>m.mailId).ToArray();
            // Arrival events need a non-silent sync and a snapshot that existed before this apply.
            bool notify=!mSilentSync&&mState.HasSnapshot;mState.Apply(data);mServerTime=DateTimeOffset.Parse(data.serverTime);mServerAt=Time.realtimeSinceStartupAsDouble;
            // Only the arrivals captured at request time are removed; later ones wait for the next
            // load.
            foreach(var item in data.items)mSeenMail.Add(item.mailId);foreach(string a in arrivals)mArrivals.Remove(a);
            mAppliedUpdateVersion=updateVersion;
            mSilentSync=false;
            // Pending-write and journal errors stay visible after a good list.
            if(mState.Pending==null&&!mJournalBroken)mState.ErrorCode=null;Changed();
            if(notify&&newMail.Length>0)this.SendEvent<GameMailArrivedEvent>(new(){MailIds=newMail,MailboxVisible=mVisible});
            if(mRefreshAgain){mRefreshAgain=false;if(mListAt<0)mListAt=Time.realtimeSinceStartupAsDouble;}
        },error=>{
            if(!Current(epoch))return;
            mListFlight=false;mState.Loading=false;mState.ErrorCode=error.Code;
            // Retry delay is the larger of 10 s per attempt and RetryAfter: attempt 2 with
            // RetryAfter 5 waits 20 s.
            if(error.CanRetry&&(mRefreshAgain||mListAttempt<MaxReadAttempts))mListAt=Time.realtimeSinceStartupAsDouble+Math.Max(10*mListAttempt,error.RetryAfter);
            Changed();
        });
    }
    public void LoadDetail(string id)
    {
        if(!Ready||mState.Find(id)==null)return;
        // A cached detail is only announced again.
        if(mState.Detail(id)!=null){this.SendEvent<GameMailDetailChangedEvent>(new(){MailId=id});return;}
        if(!mDetailRequests.Add(id))return;
        int epoch=mEpoch,revision=mRevision,snapshot=mState.SnapshotVersion;
        Api().Detail(mRunner(),id,data=>{
            if(!Current(epoch))return;mDetailRequests.Remove(id);
            // A stale result is refetched only while the mailbox is visible.
            if(revision!=mRevision||snapshot!=mState.SnapshotVersion){if(mVisible)LoadDetail(id);return;}
            mState.ApplyDetail(data.mail);this.SendEvent<GameMailDetailChangedEvent>(new(){MailId=id});
        },error=>{
            if(!Current(epoch))return;mDetailRequests.Remove(id);

            if(error.Code=="MAIL_NOT_FOUND"||error.Code=="MAIL_EXPIRED")
            {
                // Bumping the revision stops an in-flight list from bringing the removed mail
                // back.
                mRevision++;
                mState.Remove(id);
                Refresh();
            }

            mState.ErrorCode=error.Code;
            this.SendEvent<GameMailDetailChangedEvent>(new(){MailId=id});
        });
    }
    public void MarkDisplayed(string id){if(!Ready)return;QueueRead(mState.Detail(id)?.reddot?.id);}
    void QueueRead(string id)
    {
        if(string.IsNullOrEmpty(id))return;
        // The attempt count restarts when a new id is queued, or when nothing is scheduled or in
        // flight.
        if(mReadQueue.Add(id)||(!mReadFlight&&mReadAt<0)){mReadAttempt=0;mReadAt=Time.realtimeSinceStartupAsDouble;}
    }
    void ClearQueuedDots()
    {
        if(mReadQueue.Count==0)return;
        // At most 99 ids go per call; after a success, the rest are scheduled right away.
        int epoch=mEpoch;string[] ids=mReadQueue.Take(99).ToArray();
        // On failure the next try waits 10 s per attempt, and after three failures it stops until
        // a new id or Recover restarts it.
        mReadFlight=true;mReadAttempt++;
        mDots.ClearMany(ids,cleared=>{
            if(!Current(epoch))return;
            mReadFlight=false;mReadAttempt=0;foreach(string i in ids)mReadQueue.Remove(i);
            if(mReadQueue.Count>0)mReadAt=Time.realtimeSinceStartupAsDouble;
        },_=>{if(!Current(epoch))return;mReadFlight=false;mReadAt=mReadAttempt<MaxReadAttempts?Time.realtimeSinceStartupAsDouble+10*mReadAttempt:-1;mState.ErrorCode="MAIL_READ_FAILED";Changed();});
    }
    void OnDotsCleared(CollectionRedDotClearedEvent e)
    {
        // Events that touch no red dot of a listed mail are ignored.
        if(!Ready||!mState.Items.Any(m=>m.reddot!=null&&e.ClearedIds.Contains(m.reddot.id)))return;
        mRevision++;mState.ClearDots(e.ClearedIds);Changed();
        // An in-flight list predates this clear; the revision bump discards it, and the flag
        // reloads.
        if(mListFlight)mRefreshAgain=true;
    }
    public void Begin(string operation,string[] ids,bool onlyIfRead)
    {
        // Only one write may exist at a time, in flight or waiting in the journal.
        if(!Ready||mState.Operating||mState.Pending!=null||mJournalBroken)return;
        var unique=(ids??Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToArray();
        var request=new GameMailPendingRequest{Operation=operation,MailIds=unique,OnlyIfRead=onlyIfRead,RequestId=Guid.NewGuid().ToString()};
        if(!GameMailApi.ValidRequest(request)){mState.ErrorCode="INVALID_ARGUMENT";Changed();return;}
        // The request is journaled before sending; if saving fails, nothing is sent.
        try{mJournal.Save(request);}catch(Exception e){mState.ErrorCode="RECOVERY_STORAGE_ERROR";Debug.LogError("[GameMail] Save request: "+e.Message);Changed();return;}
        mState.Pending=request;mState.LastResult=null;mWriteAttempt=0;mWriteNotBefore=0;
        if(operation=="claim")
        {
            // Claiming also queues the claimed mail's red dots for clearing at once.
            foreach(string id in unique)QueueRead(mState.Find(id)?.reddot?.id);
            if(!mReadFlight)ClearQueuedDots();
        }
        SendPending();
    }
    public void ResumePending()
    {
        if(!Ready||mState.Pending==null||mState.Operating||mJournalBroken)return;
        mWriteAttempt=0;mWriteAt=Math.Max(Time.realtimeSinceStartupAsDouble,mWriteNotBefore);
    }
    void SendPending()
    {
        var request=mState.Pending;if(request==null||mState.Operating)return;
        // A RetryAfter window from the last failure postpones the send instead of dropping it.
        if(Time.realtimeSinceStartupAsDouble<mWriteNotBefore){mWriteAt=mWriteNotBefore;return;}
        // The revision bump makes lists and details started before the write stale.
        int epoch=mEpoch;mRevision++;mWriteAttempt++;mState.Operating=true;mState.ErrorCode=null;Changed();
        Api().Execute(mRunner(),request,result=>{
            if(!Current(epoch))return;
            mRevision++;mState.Operating=false;mWriteAt=-1;
            mState.LastResult=result;mState.LastOperation=request.Operation;mState.LastOnlyIfRead=request.OnlyIfRead;
            // Pending is cleared only if the journal clear succeeds; otherwise the request stays
            // pending.
            try{mJournal.Save(null);mState.Pending=null;}
            catch(Exception e){mState.ErrorCode="RECOVERY_STORAGE_ERROR";Debug.LogError("[GameMail] Complete request: "+e.Message);}
            foreach(var r in result.results)
            {
                // Fresh and already-processed outcomes are applied to the local rows alike.
                if(r.result=="deleted"||r.result=="alreadyDeleted")mState.Remove(r.mailId);
                else if(r.result=="claimed"||r.result=="alreadyClaimed")
                {
                    var row=mState.Find(r.mailId);
                    if(row!=null){row.attachmentStatus="claimed";row.claimedAt=r.claimedAt;row.canClaim=false;row.canDelete=true;}
                    var detail=mState.Detail(r.mailId);
                    if(detail!=null){detail.attachmentStatus="claimed";detail.claimedAt=r.claimedAt;detail.canClaim=false;detail.canDelete=true;}
                    mState.InvalidateDetail(r.mailId);
                }
            }
            Refresh(false);Changed();
            this.SendEvent<GameMailOperationCompletedEvent>(new(){Operation=request.Operation,Batch=result});
            // Claim events and an asset refresh fire if any item was claimed now or before.
            if(request.Operation=="claim"&&result.succeededCount+result.alreadyProcessedCount>0)
            {
                this.SendEvent<GameMailClaimCompletedEvent>(new(){Batch=result});
                this.SendEvent<AccountAssetsRefreshRequestedEvent>(new(){Wallet=true,Inventory=true});
            }
        },error=>{
            if(!Current(epoch))return;
            // mWriteNotBefore is set even when no retry follows, so a manual ResumePending also
            // waits out RetryAfter.
            mState.Operating=false;mState.ErrorCode=error.Code;mWriteNotBefore=Time.realtimeSinceStartupAsDouble+Math.Max(0,error.RetryAfter);
            // Backoff is 2 s after the first failure and 4 s after the second, or RetryAfter if
            // larger; after a third failure no retry is scheduled.
            if(error.CanRetry&&mWriteAttempt<MaxReadAttempts)mWriteAt=Time.realtimeSinceStartupAsDouble+Math.Max(Math.Pow(2,mWriteAttempt),error.RetryAfter);
            else if(error.Status==400||error.Status==413||error.Status==404)
            {
                try
                {
                    mJournal.Save(null);mState.Pending=null;
                }
                catch(Exception e)
                {
                    Debug.LogError("[GameMail] Failed to release rejected request: "+e.Message);
                }
            }
            Refresh(false);Changed();
        });
    }
}
