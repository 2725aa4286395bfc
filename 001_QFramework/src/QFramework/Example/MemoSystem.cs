/*
 * Keeps the memo store in MemoModel in step with a remote memo HTTP API for the logged-in account,
 * while also holding locally created drafts that are not yet saved. Public calls resolve an API
 * client and send a request, and their callbacks merge the server's memo into the store through
 * UpsertRemoteMemo or RemoveRemoteMemo, which raise item and list change events. Three id sets
 * track drafts, drafts being saved and memos known to be deleted. A session generation counter
 * lets every callback drop results that arrive after a session change or deinit, and list
 * refreshes are merged so at most one is in flight.
 */
using System;
using System.Collections.Generic;
using QFramework;

namespace QFramework.Example
{
    public sealed class MemoSystem : AbstractSystem
    {
        private MemoModel mModel;
        private AccountSessionModel mSessionModel;
        private IUnRegister mSessionChangedUnregister;
        /// <summary>
        /// Ids of memos created with AddMemo that the server has not yet returned; they are kept
        /// across list refreshes and skip the version check in UpsertRemoteMemo.
        /// </summary>
        private readonly HashSet<string> mLocalDraftIds = new HashSet<string>();
        /// <summary>
        /// Drafts with a create request in flight; while an id is here it cannot be created again
        /// or deleted.
        /// </summary>
        private readonly HashSet<string> mSavingDraftIds = new HashSet<string>();
        /// <summary>
        /// Ids removed remotely; later upserts and list entries with these ids are ignored until
        /// the session changes and the set is cleared.
        /// </summary>
        private readonly HashSet<string> mDeletedMemoIds = new HashSet<string>();
        private bool mIsRefreshingRemoteList;
        /// <summary>
        /// Every request callback captures this value and does nothing if it has changed by the
        /// time the response arrives.
        /// </summary>
        private int mSessionGeneration;
        /// <summary>
        /// Callers waiting on the in-flight list request; further callers are appended here and all
        /// of them are invoked once when it finishes.
        /// </summary>
        private Action<MemoListResponseData> mListSuccess;
        private Action<MemoApiError> mListError;

        protected override void OnInit()
        {
            // Requests below are run on AIRuntimeDriver.Instance, so the driver is created before
            // any refresh is sent.
            AIRuntimeDriver.CreateIfNeeded();
            mModel = this.GetModel<MemoModel>();
            mSessionModel = this.GetModel<AccountSessionModel>();
            mSessionChangedUnregister = this.GetArchitecture().RegisterEvent<AccountSessionChangedEvent>(OnAccountSessionChanged);
            if (mSessionModel != null && mSessionModel.IsLoggedIn)
            {
                RefreshRemoteList();
            }
        }

        protected override void OnDeinit()
        {
            // Bumping the generation makes callbacks of requests still in flight return without
            // touching the store; pending list callbacks are dropped without being invoked.
            mSessionGeneration++;
            ClearListRequest();
            mSessionChangedUnregister?.UnRegister();
            mSessionChangedUnregister = null;
        }

        public int Count
        {
            get { return mModel?.Store.Count ?? 0; }
        }

        public bool IsLocalDraft(string memoId)
        {
            return memoId != null && mLocalDraftIds.Contains(memoId);
        }

        public bool IsSavingDraft(string memoId)
        {
            return memoId != null && mSavingDraftIds.Contains(memoId);
        }

        public bool IsDeletedMemo(string memoId)
        {
            return memoId != null && mDeletedMemoIds.Contains(memoId);
        }

        public void RefreshRemoteList(Action<MemoListResponseData> onSuccess = null, Action<MemoApiError> onError = null)
        {
            // A refresh is already running, so the new callbacks join it instead of sending a
            // second request.
            if (mIsRefreshingRemoteList)
            {
                mListSuccess += onSuccess;
                mListError += onError;
                return;
            }

            // When not logged in, only this caller's onError is invoked and nothing is queued.
            var apiClient = ResolveRemoteApi(onError);
            if (apiClient == null)
                return;

            mListSuccess += onSuccess;
            mListError += onError;
            SendRemoteList(apiClient);
        }

        private void SendRemoteList(MemoHttpApiClient apiClient)
        {
            mIsRefreshingRemoteList = true;
            var session = mSessionGeneration;
            // The model version is captured so that a local change made while the request is in
            // flight can be detected in the callback.
            var version = mModel.Version;
            apiClient.List(
                AIRuntimeDriver.Instance,
                response =>
                {
                    if (session != mSessionGeneration)
                        return;
                    if (!IsValidRemoteList(response))
                    {
                        // An incomplete response fails every queued caller and leaves the store
                        // unchanged.
                        CompleteListError(MemoApiError.LocalError("memo 列表响应不完整"));
                        return;
                    }
                    // The store changed locally since the request was sent, so the response may be
                    // stale; the request is resent with the flag and queued callbacks kept, and
                    // only a response that arrives with no change in between is applied.
                    if (version != mModel.Version)
                    {
                        SendRemoteList(apiClient);
                        return;
                    }
                    // The callbacks are copied and cleared before the store is replaced, so a
                    // callback that starts a new refresh gets a fresh request instead of being
                    // appended to this finished one.
                    var success = mListSuccess;
                    ClearListRequest();
                    ApplyRemoteList(response);
                    success?.Invoke(response);
                },
                error =>
                {
                    if (session != mSessionGeneration)
                        return;
                    CompleteListError(error);
                }
            );
        }

        private void CompleteListError(MemoApiError error)
        {
            // Copied before clearing for the same reason as on success: a callback may start the
            // next refresh.
            var error2 = mListError;
            ClearListRequest();
            error2?.Invoke(error);
        }

        private void ClearListRequest()
        {
            mIsRefreshingRemoteList = false;
            mListSuccess = null;
            mListError = null;
        }

        public void CreateRemoteMemo(
            MemoCreateRequest request,
            Action<MemoItemData> onSuccess = null,
            Action<MemoApiError> onError = null,
            string localDraftId = null)
        {
            var apiClient = ResolveRemoteApi(onError);
            if (apiClient == null)
                return;

            SendCreate(apiClient, request, localDraftId, onSuccess, onError);
        }

        private void SendCreate(
            MemoHttpApiClient apiClient,
            MemoCreateRequest request,
            string localDraftId,
            Action<MemoItemData> onSuccess,
            Action<MemoApiError> onError)
        {
            var hasDraft = !string.IsNullOrWhiteSpace(localDraftId);
            if (hasDraft)
            {
                // A draft id must still be a local draft and not already saving; HashSet.Add
                // returning false rejects a second create of the same draft.
                if (!IsLocalDraft(localDraftId) || !mSavingDraftIds.Add(localDraftId))
                {
                    onError?.Invoke(MemoApiError.LocalError(
                        LanKit.GetLan("memo.draftBusy", "备忘录草稿不存在或正在保存，请稍候")));
                    return;
                }
            }

            var session = mSessionGeneration;

            apiClient.Create(
                AIRuntimeDriver.Instance,
                request,
                response =>
                {
                    if (session != mSessionGeneration)
                        return;
                    // The saving flag is cleared before DeleteMemo below, which refuses to remove
                    // a draft that is still saving.
                    if (hasDraft)
                        mSavingDraftIds.Remove(localDraftId);
                    if (string.IsNullOrWhiteSpace(response?.memo?.memoId))
                    {
                        onError?.Invoke(MemoApiError.LocalError("memo 新增响应缺少正式 ID"));
                        return;
                    }
                    // UpsertRemoteMemo also removes the server id from the draft set, so a memo
                    // whose server id equals the draft id becomes a normal remote memo in place.
                    var saved = UpsertRemoteMemo(MemoDtoMapper.ToData(response?.memo), "create");
                    // When the server assigned a different id, the draft entry is removed so the
                    // memo does not appear twice.
                    if (hasDraft && localDraftId != response.memo.memoId)
                        DeleteMemo(localDraftId);
                    onSuccess?.Invoke(saved);
                },
                error =>
                {
                    if (session != mSessionGeneration)
                        return;
                    if (hasDraft)
                        mSavingDraftIds.Remove(localDraftId);
                    onError?.Invoke(error);
                });
        }

        public void UpdateRemoteMemo(
            MemoItemData memo,
            int expectedVersion,
            Action<MemoItemData> onSuccess = null,
            Action<MemoApiError> onError = null)
        {
            // A draft has no server record yet, so it has to be created before it can be updated.
            if (IsLocalDraft(memo?.Id))
            {
                onError?.Invoke(MemoApiError.LocalError(
                    LanKit.GetLan("memo.saveFirst", "请先保存这条备忘录")));
                return;
            }

            MemoHttpApiClient apiClient = ResolveRemoteApi(onError);
            if (apiClient == null)
                return;

            var session = mSessionGeneration;
            apiClient.Update(
                AIRuntimeDriver.Instance,
                new MemoUpdateRequest
                {
                    memo = MemoDtoMapper.ToDto(memo),
                    expectedVersion = Math.Max(1, expectedVersion),
                },
                response =>
                {
                    if (session != mSessionGeneration)
                        return;
                    var saved = UpsertRemoteMemo(MemoDtoMapper.ToData(response?.memo), "update");
                    // Pending chat confirmations that refer to this memo are invalidated, as the
                    // memo has just changed.
                    InvalidatePendingMemoConfirmations(saved?.Id);
                    onSuccess?.Invoke(saved);
                },
                error =>
                {
                    if (session != mSessionGeneration)
                        return;
                    // If the error carries the server's current memo, as it may on a version
                    // conflict, the store is brought up to that copy before the caller sees the
                    // error.
                    ApplyErrorCurrentMemo(error);
                    onError?.Invoke(error);
                });
        }

        public void DeleteRemoteMemo(
            string memoId,
            int expectedVersion,
            Action onSuccess = null,
            Action<MemoApiError> onError = null)
        {
            if (IsSavingDraft(memoId))
            {
                onError?.Invoke(MemoApiError.LocalError(
                    LanKit.GetLan("memo.saveBeforeDelete", "备忘录正在保存，请稍候再删除")));
                return;
            }

            // A draft that is not being saved exists only locally and is removed without a network
            // call.
            if (IsLocalDraft(memoId))
            {
                DeleteMemo(memoId);
                onSuccess?.Invoke();
                return;
            }

            MemoHttpApiClient apiClient = ResolveRemoteApi(onError);
            if (apiClient == null)
                return;

            SendDelete(apiClient, memoId, expectedVersion, onSuccess, onError);
        }

        private void SendDelete(MemoHttpApiClient apiClient, string memoId, int expectedVersion,
            Action onSuccess, Action<MemoApiError> onError)
        {
            var session = mSessionGeneration;
            apiClient.Delete(
                AIRuntimeDriver.Instance,
                new MemoDeleteRequest
                {
                    memoId = memoId,
                    expectedVersion = Math.Max(1, expectedVersion),
                },
                response =>
                {
                    if (session != mSessionGeneration)
                        return;
                    // The response counts only if it says deleted and, when it names a memo id,
                    // names the requested one.
                    if (response == null || !response.deleted ||
                        (!string.IsNullOrWhiteSpace(response.memoId) &&
                         response.memoId != memoId))
                    {
                        onError?.Invoke(MemoApiError.LocalError(
                            "memo 删除响应未确认目标记录已删除"));
                        return;
                    }
                    var deletedMemoId = !string.IsNullOrWhiteSpace(response?.memoId)
                        ? response.memoId
                        : memoId;
                    RemoveRemoteMemo(deletedMemoId);
                    InvalidatePendingMemoConfirmations(deletedMemoId);
                    onSuccess?.Invoke();
                },
                error =>
                {
                    if (session != mSessionGeneration)
                        return;
                    // A not-found answer may mean the memo was already deleted, so it is checked
                    // against the server list before being reported.
                    if (error?.Code == 404 || string.Equals(
                            error?.Message, "memo not found", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(
                            error?.Message, "memo notfound", StringComparison.OrdinalIgnoreCase))
                    {
                        VerifyMissingMemo(
                            apiClient,
                            memoId,
                            error,
                            onSuccess,
                            onError);
                        return;
                    }
                    ApplyErrorCurrentMemo(error);
                    onError?.Invoke(error);
                }
            );
        }

        /// <summary>
        /// Fetches the full list to settle a not-found delete: if the memo is still listed, the
        /// store takes the server copy and the original error is reported; if it is absent, it is
        /// removed locally and the delete counts as a success. Any failure of the check reports the
        /// original delete error.
        /// </summary>
        private void VerifyMissingMemo(
            MemoHttpApiClient apiClient,
            string memoId,
            MemoApiError deleteError,
            Action onSuccess,
            Action<MemoApiError> onError)
        {
            var session = mSessionGeneration;
            apiClient.List(
                AIRuntimeDriver.Instance,
                response =>
                {
                    if (session != mSessionGeneration)
                        return;
                    if (!IsValidRemoteList(response))
                    {
                        onError?.Invoke(deleteError);
                        return;
                    }
                    foreach (var item in response.memos)
                    {
                        if (item?.memoId != memoId)
                            continue;
                        UpsertRemoteMemo(MemoDtoMapper.ToData(item), "update");
                        onError?.Invoke(deleteError);
                        return;
                    }
                    RemoveRemoteMemo(memoId);
                    InvalidatePendingMemoConfirmations(memoId);
                    onSuccess?.Invoke();
                },
                error =>
                {
                    if (session != mSessionGeneration)
                        return;
                    onError?.Invoke(deleteError);
                });
        }

        /// <summary>
        /// An empty list is valid; a null list or any entry with a blank id makes the whole
        /// response invalid.
        /// </summary>
        private static bool IsValidRemoteList(MemoListResponseData response)
        {
            if (response?.memos == null)
                return false;
            foreach (var memo in response.memos)
            {
                if (string.IsNullOrWhiteSpace(memo?.memoId))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Applies a confirmation result: unapplied results are ignored, delete results remove the
        /// memo, results carrying a memo upsert it with the action as change type, and anything
        /// else falls back to a full list refresh.
        /// </summary>
        public void ApplyConfirmationDecisionResponse(MemoConfirmationDecisionResponseData response)
        {
            if (response == null || !response.applied)
                return;
            if (response.deleted || string.Equals(response.action, "delete",
                    StringComparison.OrdinalIgnoreCase))
            {
                RemoveRemoteMemo(response.memoId);
                return;
            }
            if (response.memo != null)
            {
                UpsertRemoteMemo(MemoDtoMapper.ToData(response.memo),
                    response.action ?? "update");
                return;
            }
            RefreshRemoteList();
        }

        public void SubmitConfirmationDecision(
            MemoConfirmationDecisionRequest request,
            Action<MemoConfirmationDecisionResponseData> onSuccess = null,
            Action<MemoApiError> onError = null)
        {
            var apiClient = ResolveRemoteApi(onError);
            if (apiClient == null)
                return;
            var session = mSessionGeneration;
            apiClient.Confirm(
                AIRuntimeDriver.Instance,
                request,
                response =>
                {
                    if (session != mSessionGeneration)
                        return;
                    ApplyConfirmationDecisionResponse(response);
                    onSuccess?.Invoke(response);
                },
                error =>
                {
                    if (session != mSessionGeneration)
                        return;
                    onError?.Invoke(error);
                });
        }

        /// <summary>
        /// Returns null for a null memo, a blank id or a deleted id. A non-draft memo already
        /// stored with a higher version wins and is returned unchanged with no event; for example
        /// stored version 5 against incoming version 3 keeps version 5, while equal versions are
        /// replaced. Otherwise the memo is stored, stops being a draft, and item and list events
        /// are raised.
        /// </summary>
        public MemoItemData UpsertRemoteMemo(
            MemoItemData memo,
            string changeType = "update")
        {
            if (memo == null || string.IsNullOrWhiteSpace(memo.Id) || IsDeletedMemo(memo.Id))
                return null;

            var existing = GetMemoById(memo.Id);
            if (existing != null && !IsLocalDraft(memo.Id) && existing.Version > memo.Version)
                return existing;

            mLocalDraftIds.Remove(memo.Id);
            var saved = mModel.Store.UpsertMemo(memo);
            NotifyChanged(saved.Id, changeType, true);
            return saved;
        }

        public bool RemoveRemoteMemo(string memoId)
        {
            if (string.IsNullOrWhiteSpace(memoId))
                return false;
            // The id is recorded as deleted even when the store has no such memo, so a late list
            // or upsert cannot bring it back; in that case false is returned and no event is sent.
            mDeletedMemoIds.Add(memoId);
            mLocalDraftIds.Remove(memoId);
            if (!mModel.Store.DeleteMemo(memoId))
                return false;
            NotifyChanged(memoId, "delete", true);
            return true;
        }

        /// <summary>
        /// The stored memo's id is marked as a local draft, so it survives list refreshes until the
        /// server returns it or it is deleted.
        /// </summary>
        public MemoItemData AddMemo(MemoItemData item)
        {
            var saved = mModel.Store.AddMemo(item);
            mLocalDraftIds.Add(saved.Id);
            NotifyChanged(saved.Id, "create", true);
            return saved;
        }

        public bool DeleteMemo(string id)
        {
            // A draft whose create request is in flight cannot be deleted; false is returned.
            if (IsSavingDraft(id))
                return false;
            mLocalDraftIds.Remove(id);
            if (!mModel.Store.DeleteMemo(id))
                return false;
            NotifyChanged(id, "delete", true);
            return true;
        }

        public MemoItemData GetMemoAt(int index)
        {
            return mModel?.Store.GetMemoAt(index);
        }

        public MemoItemData GetMemoById(string id)
        {
            return mModel?.Store.GetMemoById(id);
        }

        public MemoItemData[] GetSnapshot()
        {
            return mModel?.Store.GetSnapshot() ?? Array.Empty<MemoItemData>();
        }

        private void OnAccountSessionChanged(AccountSessionChangedEvent e)
        {
            // Pending list callbacks are dropped without being invoked, all caches are cleared,
            // and a fresh list is loaded for the new account if one is logged in.
            mSessionGeneration++;
            ClearListRequest();
            ClearLocalCache();
            if (e.IsLoggedIn)
                RefreshRemoteList();
        }

        /// <summary>
        /// Rebuilds the store from the server list: entries with blank or deleted ids are skipped,
        /// local drafts the server did not return are kept ahead of the remote memos, and ids the
        /// server did return stop being drafts. For example drafts {d1} with remote {a, b} gives
        /// the store d1, a, b.
        /// </summary>
        private void ApplyRemoteList(MemoListResponseData response)
        {
            var memos = new List<MemoItemData>();
            if (response?.memos != null)
            {
                for (int i = 0; i < response.memos.Count; i++)
                {
                    var memo = MemoDtoMapper.ToData(response.memos[i]);
                    if (memo != null && !string.IsNullOrWhiteSpace(memo.Id) &&
                        !IsDeletedMemo(memo.Id))
                        memos.Add(memo);
                }
            }

            var remoteIds = new HashSet<string>();
            foreach (MemoItemData memo in memos)
                remoteIds.Add(memo.Id);
            var localDrafts = new List<MemoItemData>();
            foreach (var draft in mModel.Store.GetSnapshot())
            {
                if (mLocalDraftIds.Contains(draft.Id) && !remoteIds.Contains(draft.Id))
                    localDrafts.Add(draft);
            }

            mLocalDraftIds.ExceptWith(remoteIds);
            localDrafts.AddRange(memos);
            mModel.Store.ReplaceAll(localDrafts);
            NotifyListChanged();
        }

        private void ClearLocalCache()
        {
            mLocalDraftIds.Clear();
            mSavingDraftIds.Clear();
            mDeletedMemoIds.Clear();
            // The list event is only sent when the store actually had items to clear.
            if (mModel == null || mModel.Store.Count <= 0)
                return;
            mModel.Store.Clear();
            NotifyListChanged();
        }

        private MemoHttpApiClient ResolveRemoteApi(Action<MemoApiError> onError)
        {
            // Remote calls need a logged-in session with an access token; otherwise onError
            // receives a local error and null is returned.
            if (!CanCallRemoteMemoApi())
            {
                onError?.Invoke(MemoApiError.LocalError("account session is not logged in"));
                return null;
            }
            return CreateApiWithCurrentConfig();
        }

        private MemoHttpApiClient CreateApiWithCurrentConfig()
        {
            var httpConfigModel = this.GetModel<AIBackendConfigModel>();
            if (httpConfigModel != null)
            {
                _ = httpConfigModel.IsLoadFinish;
            }
            // A new client is built for each call, so it uses the HTTP config current at that
            // moment.
            return new MemoHttpApiClient(AIChannelFactory.CreateBackendHttpChannel(),
                httpConfigModel?.Http);
        }

        private bool CanCallRemoteMemoApi()
        {
            return mSessionModel != null && mSessionModel.IsLoggedIn && mSessionModel.HasAccessToken;
        }

        private void ApplyErrorCurrentMemo(MemoApiError error)
        {
            if (error?.CurrentMemo == null)
                return;
            UpsertRemoteMemo(MemoDtoMapper.ToData(error.CurrentMemo), "update");
        }

        private void NotifyListChanged()
        {
            // The model is marked changed first so the event carries the updated version.
            mModel.MarkChanged();
            this.SendEvent(new MemoListChangedEvent { Version = mModel.Version });
        }

        private void NotifyChanged(string memoId, string changeType, bool listChanged)
        {
            mModel.MarkChanged();

            // The item event is sent before the list event.
            NotifyItemChanged(memoId, changeType);
            if (listChanged)
                this.SendEvent(new MemoListChangedEvent { Version = mModel.Version });
        }

        private void NotifyItemChanged(string memoId, string changeType)
        {
            this.SendEvent(new MemoItemChangedEvent
            {
                MemoId = memoId ?? string.Empty,
                ChangeType = changeType ?? string.Empty,
                Version = mModel.Version,
            });
        }

        /// <summary>
        /// Asks ChatToolEntrySystem, when registered, to drop pending memo change confirmations for
        /// this id; blank ids are ignored.
        /// </summary>
        private void InvalidatePendingMemoConfirmations(string memoId)
        {
            if (string.IsNullOrWhiteSpace(memoId))
                return;
            this.GetSystem<ChatToolEntrySystem>()
                ?.InvalidateMemoChangeConfirmationsForMemoId(memoId);
        }

        /// <summary>
        /// Joins code and message with a space; for example code 404 with a null message gives "404
        /// ", and a null error gives an empty string.
        /// </summary>
        private static string FormatError(MemoApiError error)
        {
            if (error == null)
                return string.Empty;
            return error.Code + " " + (error.Message ?? string.Empty);
        }
    }
}
