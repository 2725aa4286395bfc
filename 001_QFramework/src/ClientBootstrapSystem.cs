/*
 * Fetches a client bootstrap snapshot from the backend and passes its sections to the account,
 * voice preference, wallet, benefit, stamina, monthly card, pet, travel and news systems.
 * RequestBootstrap keeps one request in flight at a time. Calls made during a request are folded
 * into a single follow-up. A revision counter and the access token captured at send time make
 * callbacks from an older request or session do nothing. A wallet asset-refresh event forces a new
 * request, and ResetSession clears all request state so the next plain call fetches again.
 */
using Newtonsoft.Json;
using QFramework;
using Miss;

public class ClientBootstrapSystem : AbstractSystem
{
    /// <summary>
    /// Held so OnDeinit can detach the asset-refresh listener.
    /// </summary>
    private IUnRegister mAssetRefreshSubscription;
    /// <summary>
    /// Bumped by each send, by ResetSession and by OnDeinit; a callback whose captured revision no
    /// longer matches is ignored.
    /// </summary>
    private int mRequestRevision;
    /// <summary>
    /// Set when a forced call arrives during a request. Several such calls collapse into one
    /// follow-up, so three wallet events during one request lead to exactly one more fetch.
    /// </summary>
    private bool mRepeatRequested;
    private bool mIsRequesting;
    /// <summary>
    /// Set only after a business-successful response, so a failed bootstrap lets the next
    /// non-repeat call try again.
    /// </summary>
    private bool mHasRequestedInCurrentSession;

    protected override void OnInit()
    {
        AIRuntimeDriver.CreateIfNeeded();
        mAssetRefreshSubscription = this.GetArchitecture()
            .RegisterEvent<AccountAssetsRefreshRequestedEvent>(e =>
            {
                // Only wallet refreshes force a bootstrap here; other refresh kinds are ignored.
                if (e.Wallet) RequestBootstrap(true);
            });
    }

    protected override void OnDeinit()
    {
        mAssetRefreshSubscription?.UnRegister();
        mRequestRevision++;
    }

    public void RequestBootstrap(bool allowRepeat = false)
    {
        // While a request is in flight nothing is sent; a forced call only marks that one more
        // fetch should follow.
        if (mIsRequesting)
        {
            mRepeatRequested |= allowRepeat;
            return;
        }

        // Without allowRepeat, one successful bootstrap per session is enough.
        if (!allowRepeat && mHasRequestedInCurrentSession) return;

        mIsRequesting = true;
        ClientBootstrapApi api = CreateApiWithCurrentConfig();
        // Revision and token are captured so the callbacks can tell whether the request or the
        // session has been superseded in the meantime.
        int revision = ++mRequestRevision;
        string token = this.GetModel<AccountSessionModel>().AccessToken;
        api.GetBootstrap(AIRuntimeDriver.Instance,
            response =>
            {
                // Stale responses are dropped without applying data or running the queued repeat.
                if (revision != mRequestRevision || token != this.GetModel<AccountSessionModel>().AccessToken)
                    return;
                HandleBootstrapSuccess(response);
                // HandleBootstrapSuccess has already cleared mIsRequesting, so this recursive call
                // is not swallowed by the in-flight guard.
                if (mRepeatRequested)
                {
                    mRepeatRequested = false;
                    RequestBootstrap(true);
                }
            },
            error =>
            {
                if (revision != mRequestRevision || token != this.GetModel<AccountSessionModel>().AccessToken)
                    return;
                HandleBootstrapError(error);
                if (mRepeatRequested)
                {
                    mRepeatRequested = false;
                    RequestBootstrap(true);
                }
            });
    }

    public void ResetSession()
    {
        // Bumping the revision makes any response still in flight be ignored, and clearing
        // mIsRequesting lets the next call send immediately.
        mRequestRevision++;
        mRepeatRequested = false;
        mIsRequesting = false;
        mHasRequestedInCurrentSession = false;
        this.GetSystem<AIVoicePreferenceSystem>()?.ResetSession();
    }

    private void HandleBootstrapSuccess(ClientBootstrapResponse response)
    {
        mIsRequesting = false;
        // A null body or a non-200 code goes to the error path, leaving
        // mHasRequestedInCurrentSession unset.
        if (!IsBusinessSuccess(response, out string error))
        {
            HandleBootstrapError(error);
            return;
        }

        mHasRequestedInCurrentSession = true;
        // A missing data section becomes an empty snapshot. Phone binding, wallet, benefits and
        // pet character are still passed on as empty or null, while the other steps return early
        // on null.
        ClientBootstrapData snapshot = response.data ?? new ClientBootstrapData();
        ApplyPhoneBindingSnapshot(snapshot.phoneBinding);
        ApplyVoiceOutputPreferenceSnapshot(snapshot.ttsEnabled);
        ApplyWalletSnapshot(snapshot.wallet, snapshot.serverTime);
        ApplyBenefitSnapshot(snapshot.activeBenefits, snapshot.serverTime);
        ApplyStaminaSnapshot(snapshot.stamina, snapshot.serverTime);
        ApplyMonthlyCardSnapshot(snapshot.monthlyCard);
        ApplyPetBehaviorSnapshot(snapshot.petBehavior);
        ApplyTravelRewardNoticeSnapshot(snapshot.travelRewardNotices);
        ApplyTravelEquipmentStatusSnapshot(snapshot.travelEquipmentStatus);
        ApplyTravelPendingEventsSnapshot(snapshot.travelPendingEvents);
        ApplyNewsFeedSnapshot(snapshot.news, snapshot.stock);
    }

    private void ApplyPhoneBindingSnapshot(string phoneBinding)
    {
        AccountSessionModel session = this.GetModel<AccountSessionModel>();
        session?.SetPhoneBinding(phoneBinding);
        // The change event is sent on every successful bootstrap, even when the binding is
        // unchanged. It carries the session's stored value, or an empty string when there is no
        // session.
        this.SendEvent(new AccountPhoneBindingChangedEvent
        {
            PhoneBinding = session != null ? session.PhoneBinding : string.Empty
        });
    }

    private void ApplyVoiceOutputPreferenceSnapshot(bool? ttsEnabled)
    {
        // A missing flag leaves the local voice preference as it is.
        if (!ttsEnabled.HasValue) return;
        this.GetSystem<AIVoicePreferenceSystem>()?.ApplyBootstrapPreference(ttsEnabled.Value);
    }

    private void HandleBootstrapError(string error)
    {
        mIsRequesting = false;
    }

    private void ApplyPetBehaviorSnapshot(ClientBootstrapPetBehaviorData petBehavior)
    {
        PetBehaviorRuntimeModel model = this.GetModel<PetBehaviorRuntimeModel>();
        // The character code is applied even when the section is absent, passing null in that
        // case.
        model.ApplyBootstrapCharacter(petBehavior != null ? petBehavior.characterCode : null);
        LogUtilits.LogDiagnostic(
            $"[RealtimeVoice] stage=bootstrap_character source=petBehavior snapshot_present={petBehavior != null} has_character={!string.IsNullOrWhiteSpace(model.CharacterCode)}");
        // Without a non-blank state id there is nothing to feed the behavior state system.
        if (petBehavior == null || string.IsNullOrWhiteSpace(petBehavior.state)) return;
        // The whole section is serialized back to JSON and wrapped with a fixed bootstrap id and
        // type and sequence 0. This lets it go through the same ApplySocketState path as live
        // socket messages.
        string rawDataJson = JsonConvert.SerializeObject(petBehavior);
        this.GetSystem<PetBehaviorStateSystem>()
            .ApplySocketState(new PetBehaviorStateSnapshot
            {
                MessageId = "client_bootstrap",
                MessageType = "client.bootstrap",
                Seq = 0,
                StateId = petBehavior.state,
                RawDataJson = rawDataJson
            });
    }

    private void ApplyWalletSnapshot(ClientBootstrapWalletData walletData, long serverTime)
    {
        this.GetSystem<WalletSystem>().ApplyBootstrapSnapshot(walletData, serverTime);
    }

    private void ApplyBenefitSnapshot(ActiveBenefitDto[] activeBenefits, long serverTime)
    {
        this.GetSystem<BenefitSystem>().ApplyBootstrapSnapshot(activeBenefits, serverTime);
    }

    private void ApplyStaminaSnapshot(ClientBootstrapStaminaData staminaData, long serverTime)
    {
        if (staminaData == null) return;
        this.GetSystem<EnergySystem>().ApplyBootstrapStamina(staminaData, serverTime, "client_bootstrap");
    }

    private void ApplyMonthlyCardSnapshot(ClientBootstrapMonthlyCardData monthlyCardData)
    {
        if (monthlyCardData == null) return;
        this.GetSystem<MonthlyCardSystem>().ApplyBootstrapSnapshot(monthlyCardData, "client_bootstrap");
    }

    private void ApplyTravelRewardNoticeSnapshot(ClientBootstrapTravelRewardNoticeData noticeData)
    {
        // Only a true hasUnshownRewards flag triggers a pull of pending travel rewards.
        if (noticeData == null || !noticeData.hasUnshownRewards) return;
        this.GetSystem<PetTravelRewardNoticeSystem>().RequestPullRewards("");
    }

    private void ApplyTravelEquipmentStatusSnapshot(ClientBootstrapTravelEquipmentStatusData equipmentStatusData)
    {
        if (equipmentStatusData == null) return;
        GameApp.Interface.GetSystem<TravelEquipmentSocketSystem>().ApplyBootstrapEquipmentStatus(equipmentStatusData);
    }

    private void ApplyTravelPendingEventsSnapshot(ClientBootstrapTravelPendingEventsData pendingEventsData)
    {
        if (pendingEventsData == null) return;
        GameApp.Interface.GetSystem<TravelEventSocketSystem>().ApplyBootstrapPendingEvents(pendingEventsData);
    }

    private void ApplyNewsFeedSnapshot(NewsSocketNewsData newsData, NewsSocketStockData stockData)
    {
        // Skipped only when both parts are null; if one is present, the other is passed on as
        // null.
        if (newsData == null && stockData == null) return;
        GameApp.Interface.GetSystem<NewsFeedSystem>().ApplyBootstrapSnapshot(newsData, stockData);
    }

    private ClientBootstrapApi CreateApiWithCurrentConfig()
    {
        AIBackendConfigModel backendConfigModel = this.GetModel<AIBackendConfigModel>();
        _ = backendConfigModel.IsLoadFinish;
        return new ClientBootstrapApi(AIChannelFactory.CreateBackendHttpChannel(), backendConfigModel.Http);
    }

    /// <summary>
    /// A null response fails with a fixed message. A code other than 200 fails with the server
    /// message, or with a fixed fallback when that is blank. Otherwise error is empty.
    /// </summary>
    private static bool IsBusinessSuccess(ClientBootstrapResponse response, out string error)
    {
        if (response == null)
        {
            error = "客户端启动快照响应为空";
            return false;
        }

        if (response.code != 200)
        {
            error = string.IsNullOrWhiteSpace(response.message) ? "客户端启动快照接口返回失败" : response.message;
            return false;
        }

        error = string.Empty;
        return true;
    }
}
