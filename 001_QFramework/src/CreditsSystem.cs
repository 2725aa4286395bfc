/*
 * Keeps a logged-in player's credits wallet, subscription, product catalog and payment orders in
 * step with a backend over HTTP, and runs the purchase flow: quote, order creation, Steam overlay
 * authorization, cancellation and polling. Every request goes through Send, which fails locally
 * when logged out, when config is not loaded or while a 429 backoff is active, and drops responses
 * once the generation or account epoch has moved on; ResetSession bumps the generation and clears
 * all in-memory state. The unconfirmed create request, per-order recovery records and early Steam
 * callbacks are persisted under a hashed per-backend key, so a restart can retry with the same
 * client request id. A coroutine wakes once per second while focused and fires wallet,
 * subscription and order work whose Uptime deadlines have passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using QFramework;
using UnityEngine;
using ObviTro.NativeWindows;
using IUnRegister = QFramework.IUnRegister;

public sealed class CreditsSystem : AbstractSystem
{
    CreditsModel model;
    AccountSessionModel session;
    ISettingStorage storage;
    /// <summary>
    /// Kept so OnDeinit can unregister every event handler added in OnInit.
    /// </summary>
    readonly List<IUnRegister> registrations = new();
    /// <summary>
    /// In-flight request keys such as "wallet", "subscription", "create", "cancel:&lt;id&gt;" and
    /// "authorize:&lt;id&gt;"; a failed HashSet.Add means a request of that kind is already
    /// outstanding.
    /// </summary>
    readonly HashSet<string> requests = new();
    /// <summary>
    /// Per-order callback lists, so concurrent QueryOrder calls for one id share a single HTTP
    /// request.
    /// </summary>
    readonly Dictionary<string, OrderQueryCallbacks> orderQueries = new();
    /// <summary>
    /// Uptime at which Tick next polls each order; PositiveInfinity means no poll is scheduled.
    /// </summary>
    readonly Dictionary<string, double> orderRefresh = new();
    /// <summary>
    /// Authorize body still to be sent for each order, rebuilt from recovery records by
    /// ScheduleAuthorization.
    /// </summary>
    readonly Dictionary<string, CreditsAuthorizeRequest> authorizations = new();
    /// <summary>
    /// Cancel client request id per order, reused across retries so repeated cancels carry the same
    /// key.
    /// </summary>
    readonly Dictionary<string, string> cancelKeys = new();
    /// <summary>
    /// Steam authorization callbacks that matched no recovery record yet; they are retried after
    /// each ApplyOrder and persisted with the recovery records.
    /// </summary>
    readonly List<SteamPaymentAuthorizationReceivedEvent> earlySteamCallbacks = new();
    CreditsCreateOrderRequest pendingCreate;
    bool pendingNeedsSteamOverlay = true;
    /// <summary>
    /// Incremented by ResetSession and OnDeinit; async callbacks compare against a captured copy
    /// and ignore results from an older generation.
    /// </summary>
    int generation;
    /// <summary>
    /// Sequence number so that only the newest catalog response is applied.
    /// </summary>
    int catalogRequest;
    bool running;
    bool observing;
    bool wasFocused;
    /// <summary>
    /// Global backoff set from 429 errors; until this Uptime, Send fails locally and Tick skips
    /// scheduled work.
    /// </summary>
    double retryNotBefore;
    /// <summary>
    /// Refresh deadlines in Uptime seconds; PositiveInfinity means not scheduled.
    /// </summary>
    double walletRefresh = double.PositiveInfinity;
    double subscriptionRefresh = double.PositiveInfinity;
    /// <summary>
    /// Seconds the server clock is ahead of the local UTC clock, set by SyncClock.
    /// </summary>
    double serverOffset;
    /// <summary>
    /// Queued marks a refresh asked for while one was in flight; Required lets Tick refresh even
    /// when the UI is not observing.
    /// </summary>
    bool walletRefreshQueued;
    bool walletRefreshRequired;
    bool subscriptionRefreshQueued;
    bool subscriptionRefreshRequired;
    /// <summary>
    /// Lowest versions the client expects, raised by realtime events and completed orders; a
    /// response below them triggers another fetch.
    /// </summary>
    long wantedCreditsVersion;
    long wantedSubscriptionVersion;
    readonly Dictionary<string, OrderRecovery> recovery = new();
    /// <summary>
    /// Consecutive query failures per order for QueryRetryAt backoff; cleared when ApplyOrder
    /// accepts that order.
    /// </summary>
    readonly Dictionary<string, int> queryFailures = new();
    /// <summary>
    /// Automatic cancel retries per order, capped at 5 by TryRecoverCancellation.
    /// </summary>
    readonly Dictionary<string, int> cancelRecoveryAttempts = new();
    bool recoveryLoaded;
    /// <summary>
    /// Last JSON written by SaveRecovery, used to skip identical writes.
    /// </summary>
    string lastRecoveryJson, lastCallbacksJson;

    public bool HasPendingCreate => pendingCreate != null;
    public bool IsCreating => requests.Contains("create");
    /// <summary>
    /// Local UTC shifted by the offset measured at the last SyncClock, used for quote and order
    /// expiry checks.
    /// </summary>
    public DateTimeOffset ServerNow => DateTimeOffset.UtcNow.AddSeconds(serverOffset);
    /// <summary>
    /// Realtime since startup, not affected by time scale; every deadline in this class is measured
    /// on it.
    /// </summary>
    double Uptime => Time.realtimeSinceStartupAsDouble;

    protected override void OnInit()
    {
        model = this.GetModel<CreditsModel>();
        session = this.GetModel<AccountSessionModel>();
        storage = this.GetUtility<ISettingStorage>();
        registrations.Add(this.RegisterEvent<AccountSessionChangedEvent>(_ => ResetSession()));
        registrations.Add(this.RegisterEvent<AccountTokenExpiredEvent>(_ => ResetSession()));
        registrations.Add(this.RegisterEvent<CreditsBillingErrorEvent>(e =>
        {
            // An insufficient-points billing error means the shown balance is stale, so the wallet
            // is refetched.
            if (e.ErrorCode == "POINTS_INSUFFICIENT") RefreshWallet();
        }));
        registrations.Add(this.RegisterEvent<AIRealtimeSocketStateChangedEvent>(e =>
        {
            // A realtime reconnect may have missed change events, so everything is reloaded if the
            // UI is watching.
            if (e.IsConnected && observing) RefreshAll();
        }));
        // Set before starting Tick, because the coroutine loop exits as soon as running is false.
        running = true;
        AIRuntimeDriver.Instance.Run(Tick());
    }

    protected override void OnDeinit()
    {
        running = false;
        // Bumping the generation makes every in-flight Send report its response as stale.
        generation++;
        foreach (var binding in registrations) binding.UnRegister();
        registrations.Clear();
    }

    void ResetSession()
    {
        // Drops all per-session state first, then reloads persisted state for the new session;
        // recoveryLoaded is reset so RestoreRecovery reads storage again.
        generation++;
        requests.Clear();
        orderQueries.Clear();
        orderRefresh.Clear();
        authorizations.Clear();
        cancelKeys.Clear();
        cancelRecoveryAttempts.Clear();
        earlySteamCallbacks.Clear();
        recovery.Clear();
        queryFailures.Clear();
        recoveryLoaded = false;
        lastRecoveryJson = lastCallbacksJson = null;
        pendingCreate = null;
        pendingNeedsSteamOverlay = true;
        wantedCreditsVersion = wantedSubscriptionVersion = 0;
        walletRefresh = subscriptionRefresh = double.PositiveInfinity;
        retryNotBefore = 0;
        serverOffset = 0;
        walletRefreshQueued = walletRefreshRequired = subscriptionRefreshQueued = subscriptionRefreshRequired = false;
        model.Clear();
        this.SendEvent(new CreditsUpdatedEvent { Resource = "session" });
        if (session.IsLoggedIn)
        {
            RestorePendingCreate();
            RestoreRecovery();
            if (observing) RefreshAll();
        }
    }

    /// <summary>
    /// Only records visibility and loads persisted state; refreshing is left to Tick and to callers
    /// such as RefreshAll.
    /// </summary>
    public void Observe(bool visible)
    {
        observing = visible;
        if (visible)
        {
            RestorePendingCreate();
            RestoreRecovery();
        }
    }

    public void RefreshAll()
    {
        RefreshCatalog();
        RefreshWallet();
        RefreshSubscription();
        foreach (var id in model.Orders.Keys.ToArray())
            QueryOrder(id);
    }

    public void RefreshCatalog(Action<CreditsError> failure = null, Action success = null)
    {
        // No in-flight guard here: each call takes a new sequence number and a response is applied
        // only if no later call has started since.
        var sequence = ++catalogRequest;
        Send<CreditsCatalog>("/payment/v2/catalog", AIHttpMethod.Get, null, value =>
        {
            if (sequence != catalogRequest) return;
            model.Catalog = value;
            SyncClock(value.serverTime);
            this.SendEvent(new CreditsUpdatedEvent { Resource = "catalog" });
            success?.Invoke();
        }, failure);
    }

    public void RefreshWallet(Action<CreditsError> failure = null)
    {
        // Only one wallet request at a time; a second call sets the queued flag so
        // ApplyWalletResponse schedules a follow-up fetch.
        if (!requests.Add("wallet"))
        {
            walletRefreshQueued = true;
            return;
        }
        walletRefreshQueued = false;
        // Required stays true until a response settles it, so Tick keeps retrying after failures
        // even when not observing.
        walletRefreshRequired = true;
        walletRefresh = double.PositiveInfinity;
        Send<CreditsWallet>("/game/credits", AIHttpMethod.Get, null, ApplyWalletResponse, error =>
        {
            requests.Remove("wallet");
            // On failure the next attempt waits RetryDelay, e.g. retryAfterSeconds 2 gives Uptime
            // + 5.
            walletRefresh = Uptime + RetryDelay(error);
            failure?.Invoke(error);
        });
    }

    /// <summary>
    /// The clock is synced only when the model reports a change. Example: wantedCreditsVersion 7
    /// and a response at version 6 keep walletRefreshRequired true and pull the next fetch to at
    /// most 3 seconds away.
    /// </summary>
    void ApplyWalletResponse(CreditsWallet value)
    {
        requests.Remove("wallet");
        bool changed = model.Apply(value);
        if (changed) SyncClock(value.serverTime);
        // The next refresh follows the server's nextRefreshAt, measured relative to its own
        // serverTime.
        walletRefresh = NextRefresh(model.Wallet.nextRefreshAt, model.Wallet.serverTime);
        walletRefreshRequired = walletRefreshQueued || model.Wallet.version < wantedCreditsVersion;
        walletRefreshQueued = false;
        if (walletRefreshRequired) walletRefresh = Math.Min(walletRefresh, Uptime + 3);
        if (changed) this.SendEvent(new CreditsUpdatedEvent { Resource = "credits" });
    }

    /// <summary>
    /// Same single-flight and queued/required scheme as RefreshWallet, applied to the subscription.
    /// </summary>
    public void RefreshSubscription(Action<CreditsError> failure = null)
    {
        if (!requests.Add("subscription"))
        {
            subscriptionRefreshQueued = true;
            return;
        }
        subscriptionRefreshQueued = false;
        subscriptionRefreshRequired = true;
        subscriptionRefresh = double.PositiveInfinity;
        Send<CreditsSubscription>("/game/subscription", AIHttpMethod.Get, null, ApplySubscriptionResponse, error =>
        {
            requests.Remove("subscription");
            subscriptionRefresh = Uptime + RetryDelay(error);
            failure?.Invoke(error);
        });
    }

    void ApplySubscriptionResponse(CreditsSubscription value)
    {
        requests.Remove("subscription");
        bool changed = model.Apply(value);
        if (changed) SyncClock(value.serverTime);
        subscriptionRefresh = NextRefresh(model.Subscription.nextRefreshAt, model.Subscription.serverTime);
        subscriptionRefreshRequired = subscriptionRefreshQueued || model.Subscription.version < wantedSubscriptionVersion;
        subscriptionRefreshQueued = false;
        if (subscriptionRefreshRequired) subscriptionRefresh = Math.Min(subscriptionRefresh, Uptime + 3);
        if (changed)
        {
            this.SendEvent(new CreditsUpdatedEvent { Resource = "subscription" });
            // A changed subscription that names an active order also fetches that order so its
            // state is current.
            if (!string.IsNullOrEmpty(value.activeOrderId)) QueryOrder(value.activeOrderId);
        }
    }

    /// <summary>
    /// Local checks run in order (membership downgrade, product availability, payment policy)
    /// before any request; the returned quote is then rejected unless its channel, method and
    /// product match what was asked for.
    /// </summary>
    public void Quote(CreditsProduct product, CreditsPaymentOption option, Action<CreditsQuote> success, Action<CreditsError> failure)
    {
        if (CreditsPaymentPolicy.IsMembershipDowngrade(product, model.Catalog, model.Subscription, ServerNow))
        {
            failure?.Invoke(new CreditsError { errorCode = "MEMBERSHIP_DOWNGRADE_NOT_ALLOWED" });
            return;
        }
        if (product == null || option == null || !product.purchasable)
        {
            failure?.Invoke(new CreditsError
            {
                errorCode = product?.disabledReasonCode,
                message = LanKit.GetLan("payment.productUnavailable", "此商品暂不可购买")
            });
            return;
        }
        if (!CreditsPaymentPolicy.Allows(option))
        {
            failure?.Invoke(new CreditsError { message = LanKit.GetLan("payment.wrongMethodClient", "该支付方式不适用于当前客户端") });
            return;
        }
        Send<CreditsQuote>("/payment/v2/quotes", AIHttpMethod.Post,
            new CreditsQuoteRequest { productId = product.productId, channel = option.channel, method = option.method }, value =>
        {
            if (!CreditsPaymentPolicy.Allows(value.channel, value.method) || value.channel != option.channel || value.method != option.method || value.productId != product.productId)
            {
                failure?.Invoke(new CreditsError { message = LanKit.GetLan("payment.wrongQuoteChannel", "报价支付渠道与当前客户端不匹配") });
                return;
            }
            SyncClock(value.serverTime);
            success?.Invoke(value);
        }, failure);
    }

    /// <summary>
    /// Refuses while an earlier create is still unconfirmed, so one purchase cannot be sent twice
    /// under different request ids. A quote whose expiresAt does not parse is treated as not
    /// expired.
    /// </summary>
    public void CreateOrder(CreditsQuote quote, Action<CreditsOrder> success, Action<CreditsError> failure)
    {
        RestorePendingCreate();
        RestoreRecovery();
        if (pendingCreate != null)
        {
            failure?.Invoke(new CreditsError { message = LanKit.GetLan("payment.previousRetryFirst", "上次下单结果尚未确认，请先重试原请求") });
            return;
        }
        if (quote == null || CreditsDisplay.Time(quote.expiresAt) is { } expiry && expiry <= ServerNow)
        {
            failure?.Invoke(new CreditsError { errorCode = "QUOTE_EXPIRED" });
            return;
        }
        if (!CreditsPaymentPolicy.Allows(quote.channel, quote.method))
        {
            failure?.Invoke(new CreditsError { message = LanKit.GetLan("payment.wrongQuoteChannel", "报价支付渠道与当前客户端不匹配") });
            return;
        }
        CreditsCreateOrderExtra extra = null;
        if (quote.channel == "steam")
        {
            var steam = this.GetSystem<SteamFacadeSystem>();
            if (!steam.RefreshLocalPlayerInfo() || !steam.TryGetCachedLocalPlayerInfo(out var info))
            {
                failure?.Invoke(new CreditsError { message = LanKit.GetLan("payment.steamUserUnavailable", "未读取到有效 Steam 用户信息，无法发起 Steam 支付。") });
                return;
            }
            // The Steam id is stored in the request so RetryCreate can insist on the same Steam
            // account later.
            extra = new CreditsCreateOrderExtra { steamId = info.SteamId.ToString(CultureInfo.InvariantCulture) };
        }
        pendingCreate = new CreditsCreateOrderRequest
        {
            quoteId = quote.quoteId,
            clientRequestId = Guid.NewGuid().ToString(),
            extra = extra,
        };
        // Zero-amount orders skip the Steam overlay step in SubmitPendingCreate.
        pendingNeedsSteamOverlay = quote.payableAmountCents > 0;
        RetryCreate(success, failure);
    }

    /// <summary>
    /// The "create" key stays held through the whole async chain and is released on every exit
    /// path. The request is persisted before sending, so a crash leaves a retry that reuses the
    /// same clientRequestId.
    /// </summary>
    public void RetryCreate(Action<CreditsOrder> success, Action<CreditsError> failure)
    {
        if (pendingCreate == null || !requests.Add("create")) return;
        if (!SavePendingCreate())
        {
            requests.Remove("create");
            failure?.Invoke(new CreditsError { errorCode = "LOCAL_STORAGE_FAILED", message = "无法保存支付恢复信息，请检查磁盘后重试。" });
            return;
        }
        if (pendingCreate.extra != null)
        {
            var steam = this.GetSystem<SteamFacadeSystem>();
            if (!steam.RefreshLocalPlayerInfo() || !steam.TryGetCachedLocalPlayerInfo(out var info) || info.SteamId.ToString(CultureInfo.InvariantCulture) != pendingCreate.extra.steamId)
            {
                requests.Remove("create");
                failure?.Invoke(new CreditsError { errorCode = "STEAM_CLIENT_NOT_READY", message = LanKit.GetLan("payment.restoreSteamUser", "请恢复原付款 Steam 账号后查询原请求，勿重复下单。") });
                return;
            }
        }
        // If an order was already recorded for this clientRequestId, that order is queried, and
        // the create is resubmitted only when the order is still payable and unexpired; otherwise
        // the existing order is returned.
        var saved = recovery.Values.FirstOrDefault(entry => entry.create?.clientRequestId == pendingCreate.clientRequestId);
        if (saved != null)
        {
            QueryOrder(saved.orderId, order =>
            {
                if (pendingCreate != null && CreditsOrderState.CanPay(order, IsCancellationUnconfirmed(order.orderId)) &&
                    (CreditsDisplay.Time(order.expiresAt) is not { } orderExpiry || orderExpiry > ServerNow))
                {
                    SubmitPendingCreate(success, failure);
                    return;
                }
                requests.Remove("create");
                success?.Invoke(order);
            }, error =>
            {
                requests.Remove("create");
                failure?.Invoke(error);
            });
            return;
        }
        SubmitPendingCreate(success, failure);
    }

    /// <summary>
    /// Steam requests with a payable amount first obtain an overlay ticket. A ticket that arrives
    /// after a reset or a change of pending request is completed with false and not used.
    /// </summary>
    void SubmitPendingCreate(Action<CreditsOrder> success, Action<CreditsError> failure)
    {
        if (pendingCreate.extra == null || !pendingNeedsSteamOverlay)
        {
            SendPendingCreate(0, success, failure);
            return;
        }
        var requestGeneration = generation;
        var request = pendingCreate;
        var steam = this.GetSystem<SteamFacadeSystem>();
        steam.PreparePaymentOverlay(ticket =>
        {
            if (generation != requestGeneration || pendingCreate != request)
            {
                steam.CompletePaymentOverlayRequest(ticket, false);
                return;
            }
            SendPendingCreate(ticket, success, failure);
        }, message =>
        {
            if (generation != requestGeneration || pendingCreate != request) return;
            requests.Remove("create");
            failure?.Invoke(new CreditsError { errorCode = "STEAM_OVERLAY_UNAVAILABLE", message = message });
        });
    }

    /// <summary>
    /// A non-zero ticket is always completed, reporting true only when the order came back
    /// pending_payment with a steam_overlay action.
    /// </summary>
    void SendPendingCreate(int overlayTicket, Action<CreditsOrder> success, Action<CreditsError> failure)
    {
        Send<CreditsOrder>("/payment/v2/orders", AIHttpMethod.Post, pendingCreate, value =>
        {
            if (overlayTicket != 0)
                this.GetSystem<SteamFacadeSystem>().CompletePaymentOverlayRequest(overlayTicket, value.status == "pending_payment" && value.action?.type == "steam_overlay");
            requests.Remove("create");
            // The create request is linked to the order and saved before pendingCreate is cleared,
            // so a failed save leaves the request retryable.
            if (!string.IsNullOrEmpty(value.orderId)) Recovery(value.orderId).create = pendingCreate;
            if (SaveRecovery()) ClearPendingCreate();
            ApplyOrder(value);
            // Callers get the model's merged copy when it has one, otherwise the raw response.
            success?.Invoke(model.Orders.TryGetValue(value.orderId, out var order) ? order : value);
        }, error =>
        {
            if (overlayTicket != 0)
                this.GetSystem<SteamFacadeSystem>().CompletePaymentOverlayRequest(overlayTicket, false);
            requests.Remove("create");
            // The server names an existing order here, so linking it lets a later retry query that
            // order instead of creating another.
            if (error.errorCode == "STEAM_CLIENT_NOT_READY" && !string.IsNullOrEmpty(error.activeOrderId))
            {
                Recovery(error.activeOrderId).create = pendingCreate;
                SaveRecovery();
            }
            if (!error.KeepCreateRequest) ClearPendingCreate();
            failure?.Invoke(error);
        });
    }

    /// <summary>
    /// SHA-256 of backend URL and namespace id as hex, so different backends or namespaces never
    /// share persisted payment state; the suffixes ".overlay", ".orders" and ".callbacks" hang off
    /// this base key.
    /// </summary>
    string PendingKey()
    {
        string value = session.BackendBaseUrl + "|" + session.MemoryNamespaceId;
        using var sha = SHA256.Create();
        return "obvitro.credits.pending." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
    }

    void RestorePendingCreate()
    {
        if (pendingCreate != null || !session.IsLoggedIn) return;
        // The overlay flag defaults to 1 when nothing is stored; a stored "null" deserializes to
        // no pending request.
        pendingNeedsSteamOverlay = LegacyPlayerPrefsMigration.LoadInt(storage, PendingKey() + ".overlay", 1) != 0;
        try { pendingCreate = JsonConvert.DeserializeObject<CreditsCreateOrderRequest>(LegacyPlayerPrefsMigration.LoadString(storage, PendingKey(), "null")); }
        catch (JsonException) { }
    }

    /// <summary>
    /// Writes the overlay flag first, and the request only if that write succeeded.
    /// </summary>
    bool SavePendingCreate() =>
        LegacyPlayerPrefsMigration.TrySave(storage, PendingKey() + ".overlay", pendingNeedsSteamOverlay ? 1 : 0) &&
        LegacyPlayerPrefsMigration.TrySave(storage, PendingKey(), JsonConvert.SerializeObject(pendingCreate));

    /// <summary>
    /// The in-memory request is dropped only after storage is cleared, so memory never forgets a
    /// request that storage would restore.
    /// </summary>
    void ClearPendingCreate()
    {
        if (!LegacyPlayerPrefsMigration.TrySave(storage, PendingKey(), "null")) return;
        pendingCreate = null;
        LegacyPlayerPrefsMigration.TrySave(storage, PendingKey() + ".overlay", 1);
    }

    /// <summary>
    /// Concurrent queries for one id are merged and each caller's callbacks run once with the
    /// result. Exceptions from a callback are logged so the remaining callbacks still run.
    /// </summary>
    public void QueryOrder(string id, Action<CreditsOrder> success = null, Action<CreditsError> failure = null)
    {
        if (string.IsNullOrEmpty(id)) return;
        if (orderQueries.TryGetValue(id, out var callbacks))
        {
            if (success != null) callbacks.Success.Add(success);
            if (failure != null) callbacks.Failure.Add(failure);
            return;
        }
        callbacks = new OrderQueryCallbacks();
        if (success != null) callbacks.Success.Add(success);
        if (failure != null) callbacks.Failure.Add(failure);
        orderQueries.Add(id, callbacks);
        Send<CreditsOrder>(OrderPath(id), AIHttpMethod.Get, null, value =>
        {
            orderQueries.Remove(id);
            ApplyOrder(value);
            var final = model.Orders.TryGetValue(id, out var order) ? order : value;
            foreach (var callback in callbacks.Success)
            {
                try { callback(final); }
                catch (Exception exception) { Debug.LogException(exception); }
            }
        }, error =>
        {
            orderQueries.Remove(id);
            // A 404 stops polling this order; any other error reschedules it with QueryRetryAt
            // backoff.
            if (error.code == 404) orderRefresh.Remove(id);
            else orderRefresh[id] = QueryRetryAt(id, error);
            foreach (var callback in callbacks.Failure)
            {
                try { callback(error); }
                catch (Exception exception) { Debug.LogException(exception); }
            }
        });
    }

    /// <summary>
    /// One cancel per order at a time. The cancel key and an unconfirmed flag are saved before
    /// sending, so after a crash or failure the same cancel can be resent with the same key.
    /// </summary>
    public void CancelOrder(string id, Action<CreditsOrder> success, Action<CreditsError> failure)
    {
        if (string.IsNullOrEmpty(id) || !requests.Add("cancel:" + id)) return;
        if (!cancelKeys.TryGetValue(id, out var key)) cancelKeys[id] = key = Guid.NewGuid().ToString();
        var state = Recovery(id);
        state.cancelKey = key;
        state.cancellationUnconfirmed = true;
        SaveRecovery();
        Send<CreditsOrder>(OrderPath(id) + "/cancel", AIHttpMethod.Post, new CreditsCancelRequest { clientRequestId = key }, value =>
        {
            requests.Remove("cancel:" + id);
            ApplyOrder(value);
            success?.Invoke(model.Orders.TryGetValue(id, out var order) ? order : value);
        }, error =>
        {
            requests.Remove("cancel:" + id);
            // After a failed cancel the order is queried to learn its real state.
            QueryOrder(id);
            failure?.Invoke(error);
        });
    }

    /// <summary>
    /// Fetches one page of 20 orders; the result is passed straight to the caller and not stored in
    /// the model.
    /// </summary>
    public void History(string cursor, Action<CreditsOrderPage> success, Action<CreditsError> failure)
    {
        var path = "/payment/v2/orders?limit=20";
        if (!string.IsNullOrEmpty(cursor)) path += "&cursor=" + Uri.EscapeDataString(cursor);
        Send(path, AIHttpMethod.Get, null, success, failure);
    }

    /// <summary>
    /// Returns true when the callback matched a recovered Steam order or was buffered. It is
    /// buffered only while a create is pending, deduplicated by order id, app id and authorized
    /// flag, and persisted.
    /// </summary>
    public bool TryHandleSteamAuthorization(SteamPaymentAuthorizationReceivedEvent callback)
    {
        if (!PaymentChannelRuntime.IsSteam || !session.IsLoggedIn) return false;
        RestorePendingCreate();
        RestoreRecovery();
        if (MatchSteamAuthorization(callback)) return true;
        if (pendingCreate == null) return false;
        if (!earlySteamCallbacks.Any(value => value.OrderId == callback.OrderId && value.AppId == callback.AppId && value.Authorized == callback.Authorized))
            earlySteamCallbacks.Add(callback);
        SaveRecovery();
        return true;
    }

    bool MatchSteamAuthorization(SteamPaymentAuthorizationReceivedEvent callback)
    {
        return MatchRecoveredAuthorization(callback);
    }

    /// <summary>
    /// Sends the scheduled authorize body for an order, at most one at a time per order.
    /// </summary>
    void Authorize(string id)
    {
        if (!authorizations.TryGetValue(id, out var body) || !requests.Add("authorize:" + id)) return;
        Send<CreditsOrder>(OrderPath(id) + "/authorize", AIHttpMethod.Post, body, value =>
        {
            requests.Remove("authorize:" + id);
            AcknowledgeAuthorization(id, body);
            ApplyOrder(value);
            // If another body is still scheduled after acknowledging this one, the order is polled
            // again in one second.
            if (authorizations.ContainsKey(id)) orderRefresh[id] = Uptime + 1;
        }, error =>
        {
            requests.Remove("authorize:" + id);
            // Uncertain and 429 failures are left unacknowledged, so Tick resends the same body
            // when the retry time passes.
            if (!error.IsUncertain && error.code != 429) AcknowledgeAuthorization(id, body);
            orderRefresh[id] = QueryRetryAt(id, error);
            if (!body.authorized)
                this.SendEvent(new CreditsSteamCancellationFailedEvent { OrderId = id, Error = error });
        });
    }

    /// <summary>
    /// wasTerminal is true when the order is new to the model, has a higher version, or changed
    /// status; nothing happens when the model rejects the update.
    /// </summary>
    void ApplyOrder(CreditsOrder value)
    {
        bool wasTerminal = !model.Orders.TryGetValue(value.orderId ?? "", out var previous)
            || value.version > previous.version || value.status != previous.status;
        if (string.IsNullOrEmpty(value.orderId) || !model.Apply(value)) return;
        RememberOrder(value);
        queryFailures.Remove(value.orderId);
        SyncClock(value.serverTime);
        // Polling follows the server's pollAfterSeconds with a floor of 1, so 0 gives Uptime + 1;
        // without it the order is not polled.
        orderRefresh[value.orderId] = value.pollAfterSeconds.HasValue
            ? Uptime + Math.Max(1, value.pollAfterSeconds.Value)
            : double.PositiveInfinity;
        // An unconfirmed official Alipay cancel or a pending authorization keeps polling at most
        // 10 seconds apart.
        if (CreditsOrderState.IsOfficialAlipay(value) && IsCancellationUnconfirmed(value.orderId))
            orderRefresh[value.orderId] = Uptime + 10;
        if (authorizations.ContainsKey(value.orderId))
            orderRefresh[value.orderId] = Math.Min(orderRefresh[value.orderId], Uptime + 10);
        // Settled money states raise the wanted versions so stale wallet or subscription responses
        // trigger a refetch.
        if (wasTerminal && value.status is "completed" or "refunded" or "partially_refunded")
        {
            wantedCreditsVersion = Math.Max(wantedCreditsVersion, value.creditsVersion ?? 0);
            wantedSubscriptionVersion = Math.Max(wantedSubscriptionVersion, value.subscriptionVersion ?? 0);
            RefreshWallet();
            RefreshSubscription();
            RefreshCatalog();
        }
        this.SendEvent(new CreditsOrderUpdatedEvent { Order = value });
        // Each buffered Steam callback is retried now that an order may carry the matching
        // provider id; unmatched ones are put back.
        foreach (var callback in earlySteamCallbacks.ToArray())
        {
            earlySteamCallbacks.Remove(callback);
            if (!MatchSteamAuthorization(callback)) earlySteamCallbacks.Add(callback);
        }
        SaveRecovery();
    }

    /// <summary>
    /// Realtime version hints: a version of zero or less always forces a refresh, otherwise only a
    /// version newer than the model's does. Order events are ignored unless newer than the stored
    /// order.
    /// </summary>
    public void HandleRealtime(string type, string resourceId, long version)
    {
        if (type == "asset.credits_changed")
        {
            wantedCreditsVersion = Math.Max(wantedCreditsVersion, version);
            if (model.Wallet == null || version <= 0 || version > model.Wallet.version) RefreshWallet();
        }
        else if (type == "asset.subscription_changed")
        {
            wantedSubscriptionVersion = Math.Max(wantedSubscriptionVersion, version);
            if (model.Subscription == null || version <= 0 || version > model.Subscription.version)
            {
                RefreshSubscription();
                RefreshCatalog();
            }
        }
        else if (type == "payment.order_changed" && !string.IsNullOrEmpty(resourceId) &&
                 (!model.Orders.TryGetValue(resourceId, out var order) || version > order.version))
            QueryOrder(resourceId);
    }

    /// <summary>
    /// Runs once per realtime second. Nothing fires while logged out or unfocused, where a
    /// foreground native camera window also counts as focused.
    /// </summary>
    IEnumerator Tick()
    {
        while (running)
        {
            yield return new WaitForSecondsRealtime(1f);
            bool focused = Application.isFocused ||
                UnityEngine.Object.FindObjectsOfType<NativeCameraWindow>()
                    .Any(window => window.IsForeground);
            if (!session.IsLoggedIn || !focused)
            {
                wasFocused = focused;
                continue;
            }
            // On regaining focus, everything is reloaded when observed, otherwise only orders with
            // a poll schedule are queried.
            if (!wasFocused)
            {
                if (observing) RefreshAll();
                else foreach (var id in orderRefresh.Keys.ToArray()) QueryOrder(id);
            }
            wasFocused = true;
            if (Uptime < retryNotBefore) continue;
            if ((observing || walletRefreshRequired) && Uptime >= walletRefresh) RefreshWallet();
            if ((observing || subscriptionRefreshRequired) && Uptime >= subscriptionRefresh) RefreshSubscription();
            foreach (var id in orderRefresh.Keys.ToArray())
            {
                if (Uptime < orderRefresh[id]) continue;
                // Pushing the deadline 10 seconds ahead before acting keeps the same order from
                // being reissued every tick while its request is in flight.
                orderRefresh[id] = Uptime + 10;
                // Due work per order, in priority order: a scheduled authorization, then an
                // automatic cancel retry, then a plain query.
                if (authorizations.ContainsKey(id)) Authorize(id);
                else if (!TryRecoverCancellation(id)) QueryOrder(id);
            }
        }
    }

    void SyncClock(string time)
    {
        if (CreditsDisplay.Time(time) is { } value)
            serverOffset = (value - DateTimeOffset.UtcNow).TotalSeconds;
    }

    /// <summary>
    /// Uses the server's own difference between the two times, so local clock skew has no effect;
    /// e.g. nextRefreshAt 30 seconds after serverTime gives Uptime + 30, with a floor of 1 second.
    /// </summary>
    double NextRefresh(string next, string serverTime)
    {
        var nextValue = CreditsDisplay.Time(next);
        var serverValue = CreditsDisplay.Time(serverTime);
        if (nextValue == null || serverValue == null) return double.PositiveInfinity;
        return Uptime + Math.Max(1, (nextValue.Value - serverValue.Value).TotalSeconds);
    }

    /// <summary>
    /// At least 5 seconds, defaulting to 10 when the server gives no retryAfterSeconds.
    /// </summary>
    static int RetryDelay(CreditsError error) => Math.Max(5, error.retryAfterSeconds ?? 10);
    static string OrderPath(string id) => "/payment/v2/orders/" + Uri.EscapeDataString(id);

    void Send<T>(string path, AIHttpMethod method, object body, Action<T> success, Action<CreditsError> failure) where T : class
    {
        var config = this.GetModel<AIBackendConfigModel>();
        // Local failures: a logged-out session reports UNAUTHENTICATED, while a logged-in session
        // with config still loading reports no error code.
        if (!session.IsLoggedIn || config == null || !config.IsLoadFinish)
        {
            failure?.Invoke(new CreditsError { errorCode = session.IsLoggedIn ? null : "UNAUTHENTICATED",
                message = LanKit.GetLan("payment.configLoading", "配置尚未加载完成") });
            return;
        }
        if (Uptime < retryNotBefore)
        {
            // The reported retryAfterSeconds is the remaining backoff rounded up.
            failure?.Invoke(new CreditsError { code = 429, errorCode = "RATE_LIMITED",
                retryAfterSeconds = (int)Math.Ceiling(retryNotBefore - Uptime) });
            return;
        }
        var expected = generation;
        var account = session.AccountEpoch;
        var api = new CreditsApi(AIChannelFactory.CreateBackendHttpChannel(), config.Http.RequestTimeoutSeconds);
        api.Send(AIRuntimeDriver.Instance, path, method, body,
            () => !running || generation != expected || session.AccountEpoch != account || !session.IsLoggedIn,
            success,
            error =>
            {
                // A 429 from any endpoint pauses all requests and all Tick work for RetryDelay
                // seconds.
                if (error.code == 429)
                    retryNotBefore = Uptime + RetryDelay(error);
                failure?.Invoke(error);
                // Any error naming an active order also fetches that order, after the caller's
                // failure callback.
                if (!string.IsNullOrEmpty(error.activeOrderId))
                    QueryOrder(error.activeOrderId);
            });
    }

    /// <summary>
    /// Resends a cancel only for an official Alipay order whose cancel is unconfirmed, still
    /// pending_payment and cancellable, with no pending work and no exit path. At most 5 attempts,
    /// counted until the next session reset.
    /// </summary>
    bool TryRecoverCancellation(string id)
    {
        if (!IsCancellationUnconfirmed(id) || !model.Orders.TryGetValue(id, out var order) ||
            !CreditsOrderState.IsOfficialAlipay(order) || order.status != "pending_payment" || !order.canCancel ||
            CreditsOrderState.HasPendingWork(order) || CreditsOrderState.CanExitPayment(order))
            return false;
        cancelRecoveryAttempts.TryGetValue(id, out int attempts);
        if (attempts >= 5)
            return false;
        cancelRecoveryAttempts[id] = attempts + 1;
        CancelOrder(id, null, null);
        return true;
    }

    public bool IsCancellationUnconfirmed(string id) =>
        id != null && recovery.TryGetValue(id, out var state) && state.cancellationUnconfirmed;

    /// <summary>
    /// Returns the subscription's active order when the model lacks it or it is neither
    /// repurchasable nor completed; otherwise the first Steam membership order that still has
    /// pending work, an unconfirmed cancel, or a pending, unfulfilled or exception status.
    /// </summary>
    public string FindPendingMembershipOrder()
    {
        string activeId = model.Subscription?.activeOrderId;
        if (!string.IsNullOrEmpty(activeId) && (!model.Orders.TryGetValue(activeId, out var active) ||
            !CreditsOrderState.CanRepurchase(active) && active.status != "completed"))
            return activeId;
        return model.Orders.Values.FirstOrDefault(value => value.channel == "steam" &&
            (model.Catalog?.products ?? Array.Empty<CreditsProduct>()).Any(product => product.productId == value.productId && product.kind == "membership") &&
            (CreditsOrderState.HasPendingWork(value) || IsCancellationUnconfirmed(value.orderId) ||
             value.status == "pending_payment" || value.status == "paid_pending_fulfillment" ||
             value.status == "processing_exception"))?.orderId;
    }

    sealed class OrderQueryCallbacks
    {
        public readonly List<Action<CreditsOrder>> Success = new();
        public readonly List<Action<CreditsError>> Failure = new();
    }

    /// <summary>
    /// Persisted under the ".orders" key; approval and rejection keep their bodies along with sent
    /// flags so an authorization survives restarts and is sent once.
    /// </summary>
    [Serializable]
    sealed class OrderRecovery
    {
        public string orderId;
        public CreditsCreateOrderRequest create;
        public CreditsSteamAction steam;
        public CreditsAuthorizeRequest approval;
        public CreditsAuthorizeRequest rejection;
        public bool approvalSent, rejectionSent;
        public string cancelKey;
        public bool cancellationUnconfirmed;
    }

    /// <summary>
    /// Get-or-create; new entries only exist in memory until SaveRecovery runs.
    /// </summary>
    OrderRecovery Recovery(string id)
    {
        if (!recovery.TryGetValue(id, out var entry)) recovery[id] = entry = new OrderRecovery { orderId = id };
        return entry;
    }

    bool SaveRecovery()
    {
        // Returns false while logged out, so callers such as SendPendingCreate keep the pending
        // request.
        if (!session.IsLoggedIn) return false;
        var recoveryJson = JsonConvert.SerializeObject(recovery.Values);
        var callbacksJson = JsonConvert.SerializeObject(earlySteamCallbacks);
        if (recoveryJson == lastRecoveryJson && callbacksJson == lastCallbacksJson)
            return true;
        if (!LegacyPlayerPrefsMigration.TrySave(storage, PendingKey() + ".orders", recoveryJson) ||
            !LegacyPlayerPrefsMigration.TrySave(storage, PendingKey() + ".callbacks", callbacksJson))
            return false;
        // The cached JSON is updated only after both writes succeed, so a failed write is
        // attempted again on the next call.
        lastRecoveryJson = recoveryJson;
        lastCallbacksJson = callbacksJson;
        return true;
    }

    void RestoreRecovery()
    {
        // Loads once per session. Each restored order is scheduled for an immediate poll, with its
        // authorization and cancel key rebuilt; a parse error is logged and leaves whatever was
        // read before it.
        if (recoveryLoaded || !session.IsLoggedIn) return;
        recoveryLoaded = true;
        try
        {
            var callbacks = JsonConvert.DeserializeObject<List<SteamPaymentAuthorizationReceivedEvent>>(LegacyPlayerPrefsMigration.LoadString(storage, PendingKey() + ".callbacks", "[]"));
            if (callbacks != null) earlySteamCallbacks.AddRange(callbacks);
            foreach (var entry in JsonConvert.DeserializeObject<List<OrderRecovery>>(LegacyPlayerPrefsMigration.LoadString(storage, PendingKey() + ".orders", "[]")) ?? new List<OrderRecovery>())
            {
                if (entry == null || string.IsNullOrEmpty(entry.orderId)) continue;
                recovery[entry.orderId] = entry;
                if (!string.IsNullOrEmpty(entry.cancelKey)) cancelKeys[entry.orderId] = entry.cancelKey;
                ScheduleAuthorization(entry);
                orderRefresh[entry.orderId] = Uptime;
            }
        }
        catch (JsonException exception) { Debug.LogWarning("[Credits] 订单恢复记录无法解析：" + exception.GetType().Name); }
    }

    /// <summary>
    /// Tracks only Steam orders, orders that can exit payment, and orders already tracked. It
    /// stores the Steam overlay payload and clears the unconfirmed-cancel flag once the order left
    /// pending_payment, has a cancel pending, or can exit payment.
    /// </summary>
    void RememberOrder(CreditsOrder order, CreditsCreateOrderRequest create = null)
    {
        if (order.channel != "steam" && !CreditsOrderState.CanExitPayment(order) && !recovery.ContainsKey(order.orderId)) return;
        var state = Recovery(order.orderId);
        if (create != null) state.create = create;
        if (order.action?.type == "steam_overlay")
        {
            try
            {
                var steam = JsonConvert.DeserializeObject<CreditsSteamAction>(order.action.payload);
                if (steam != null && !string.IsNullOrEmpty(steam.providerOrderId)) state.steam = steam;
            }
            catch (JsonException) { }
        }
        if (order.status != "pending_payment" || order.cancelPending == true || CreditsOrderState.CanExitPayment(order))
            state.cancellationUnconfirmed = false;
        // When the order created from the pending request reaches a repurchasable, completed or
        // paid state, the request is cleared after a successful save.
        if (pendingCreate != null && state.create?.clientRequestId == pendingCreate.clientRequestId)
        {
            if (CreditsOrderState.CanRepurchase(order) || order.status == "completed" || order.status == "paid_pending_fulfillment")
                if (SaveRecovery()) ClearPendingCreate();
        }
        SaveRecovery();
    }

    /// <summary>
    /// An unsent rejection takes precedence over an unsent approval; with neither left, the order
    /// drops out of authorizations.
    /// </summary>
    void ScheduleAuthorization(OrderRecovery entry)
    {
        CreditsAuthorizeRequest body = entry.rejection != null && !entry.rejectionSent
            ? entry.rejection
            : (entry.approval != null && !entry.approvalSent ? entry.approval : null);
        if (body == null) { authorizations.Remove(entry.orderId); return; }
        authorizations[entry.orderId] = body;
    }

    /// <summary>
    /// Matches on provider order id and app id as an invariant string. The ??= keeps the first
    /// clientRequestId, so resending after a crash repeats the same request.
    /// </summary>
    bool MatchRecoveredAuthorization(SteamPaymentAuthorizationReceivedEvent callback)
    {
        foreach (var state in recovery.Values.ToArray())
        {
            if (state.steam == null || state.steam.providerOrderId != callback.OrderId ||
                state.steam.appId.ToString(CultureInfo.InvariantCulture) != callback.AppId) continue;
            if (callback.Authorized) state.approval ??= new CreditsAuthorizeRequest
            {
                providerOrderId = callback.OrderId, authorized = true, clientRequestId = Guid.NewGuid().ToString()
            };
            else
            {
                state.rejection ??= new CreditsAuthorizeRequest
                {
                    providerOrderId = callback.OrderId, authorized = false, clientRequestId = Guid.NewGuid().ToString()
                };
                // A rejection is handled as a cancel until the server confirms it.
                if (!state.rejectionSent) state.cancellationUnconfirmed = true;
            }
            ScheduleAuthorization(state);
            SaveRecovery();
            Authorize(state.orderId);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Marks the sent body and reschedules, which may move on to the other body or clear the
    /// order's authorization.
    /// </summary>
    void AcknowledgeAuthorization(string id, CreditsAuthorizeRequest body)
    {
        var state = Recovery(id);
        if (body.authorized) state.approvalSent = true;
        else state.rejectionSent = true;
        ScheduleAuthorization(state);
        SaveRecovery();
    }

    /// <summary>
    /// Exponential backoff by consecutive failures: with the default delay, failures 1 to 4 wait
    /// 10, 20, 40 and 60 seconds, and the fifth stops polling until ApplyOrder resets the count.
    /// </summary>
    double QueryRetryAt(string id, CreditsError error)
    {
        queryFailures.TryGetValue(id, out int count);
        queryFailures[id] = ++count;
        return count < 5 ? Uptime + Math.Max(RetryDelay(error), Math.Min(60, 5 * (1 << count))) : double.PositiveInfinity;
    }
}
