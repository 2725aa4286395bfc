/*
 * Keeps the red dot summary in sync with the server and clears individual red dots. The summary is
 * refetched on login, inventory changes, item grants, travel reward notices and socket reconnects,
 * and is emptied at once on any session change. Callbacks are checked against the captured access
 * token and a revision counter. Responses from a logged-out or replaced session never touch the
 * model or reach caller callbacks.
 */
using System;
using System.Collections.Generic;
using QFramework;

public sealed class CollectionRedDotSystem : AbstractSystem
{
    private AccountSessionModel mSession; private CollectionRedDotModel mModel;
    private IUnRegister mSessionChanged, mInventoryDirty, mItemsGranted, mTravelReward, mReconnected;
    /// <summary>
    /// mSummaryRevision changes with each refresh, so only the newest summary response applies: if
    /// refreshes 5 and 6 overlap, response 5 is dropped. mSessionRevision changes only on session
    /// change, so overlapping clear requests all complete unless the session switches.
    /// </summary>
    private int mSummaryRevision, mSessionRevision;
    protected override void OnInit()
    {
        mSession = this.GetModel<AccountSessionModel>(); mModel = this.GetModel<CollectionRedDotModel>(); AIRuntimeDriver.CreateIfNeeded();
        var arch = this.GetArchitecture();
        mSessionChanged = arch.RegisterEvent<AccountSessionChangedEvent>(OnSessionChanged);
        mInventoryDirty = arch.RegisterEvent<AIRealtimeInventoryDirtyEvent>(_ => RefreshSummary());
        mItemsGranted = arch.RegisterEvent<AIRealtimeItemsGrantedEvent>(_ => RefreshSummary());
        mTravelReward = arch.RegisterEvent<PetTravelRewardNoticeReceivedEvent>(_ => RefreshSummary());
        mReconnected = arch.RegisterEvent<AIWebSocketReconnectSucceededEvent>(_ => RefreshSummary());
        // Fetches at once when a session is already active at init.
        if (mSession != null && mSession.IsLoggedIn) RefreshSummary();
    }
    protected override void OnDeinit() { mSessionChanged?.UnRegister(); mInventoryDirty?.UnRegister(); mItemsGranted?.UnRegister(); mTravelReward?.UnRegister(); mReconnected?.UnRegister(); }
    private void OnSessionChanged(AccountSessionChangedEvent e)
    {
        // Both revisions advance first so any in-flight summary or clear response is discarded.
        // Listeners are told the summary is empty before a new fetch starts.
        mSummaryRevision++; mSessionRevision++; mModel?.Clear(); this.SendEvent(new CollectionRedDotSummaryUpdatedEvent());
        if (e.IsLoggedIn) RefreshSummary();
    }
    public void RefreshSummary(Action onSuccess = null, Action<string> onError = null)
    {
        // The not-logged-in error is raised synchronously, before any request.
        if (mSession == null || !mSession.IsLoggedIn) { onError?.Invoke("当前未登录"); return; }
        // A response counts only if it is successful and has data; otherwise onError gets the
        // server message or a fixed fallback. Stale responses and errors are dropped without any
        // callback.
        string token = mSession.AccessToken; int revision = ++mSummaryRevision; CreateApi().GetSummary(AIRuntimeDriver.Instance, response =>
        { if (revision != mSummaryRevision || !IsCurrentSession(token)) return; if (response == null || !response.IsSuccess || response.Data == null) { onError?.Invoke(response?.Message ?? "红点概览返回异常"); return; } mModel.SetSummary(response.Data); this.SendEvent(new CollectionRedDotSummaryUpdatedEvent()); onSuccess?.Invoke(); }, error => { if (revision == mSummaryRevision && IsCurrentSession(token)) onError?.Invoke(error); });
    }
    public void Clear(string id, Action<IReadOnlyList<string>> onSuccess, Action<string> onError) => ClearMany(new[] { id }, onSuccess, onError);
    public void ClearMany(IReadOnlyList<string> ids, Action<IReadOnlyList<string>> onSuccess, Action<string> onError)
    {
        // Validation runs before the login check and requires 1 to 99 ids, each non-blank and at
        // most 128 characters. Any failure calls onError synchronously and sends nothing.
        if (ids == null || ids.Count == 0 || ids.Count > 99) { onError?.Invoke("红点 ID 数量无效"); return; }
        foreach (string id in ids) if (string.IsNullOrWhiteSpace(id) || id.Length > 128) { onError?.Invoke("红点 ID 无效"); return; }
        if (mSession == null || !mSession.IsLoggedIn) { onError?.Invoke("当前未登录"); return; }
        // On success the cleared ids are announced first, then a summary refresh starts so counts
        // follow the server. onSuccess then receives the server's clearedIds list rather than the
        // requested ids.
        string token = mSession.AccessToken; int sessionRevision = mSessionRevision; CreateApi().Read(AIRuntimeDriver.Instance, ids, response =>
        { if (sessionRevision != mSessionRevision || !IsCurrentSession(token)) return; if (response == null || !response.IsSuccess || response.Data?.clearedIds == null) { onError?.Invoke(response?.Message ?? "红点清除返回异常"); return; } IReadOnlyList<string> cleared = response.Data.clearedIds; this.SendEvent(new CollectionRedDotClearedEvent { ClearedIds = cleared }); RefreshSummary(); onSuccess?.Invoke(cleared); }, error => { if (sessionRevision == mSessionRevision && IsCurrentSession(token)) onError?.Invoke(error); });
    }
    /// <summary>
    /// A session counts as current only while logged in with the same token, compared ordinally.
    /// </summary>
    private bool IsCurrentSession(string token) => mSession != null && mSession.IsLoggedIn && string.Equals(mSession.AccessToken, token, StringComparison.Ordinal);
    /// <summary>
    /// A new API and channel are built per call, so config changes apply from the next request.
    /// </summary>
    private CollectionRedDotApi CreateApi() { AIBackendConfigModel cfg = this.GetModel<AIBackendConfigModel>(); return new CollectionRedDotApi(AIChannelFactory.CreateBackendHttpChannel(), cfg.Http); }
}
