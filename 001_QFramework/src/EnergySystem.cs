/*
 * Keeps the energy state in EnergyModel in step with server data and publishes EnergyChangedEvent
 * and EnergyLowReminderEvent after updates. The data arrives from snapshots, client bootstrap,
 * socket notifications and wallet events. OnInit fetches the energy and wallet models and
 * subscribes to wallet and account events, and OnDeinit removes those subscriptions. The Apply
 * methods pass data to the model and broadcast only when the model reports that it accepted the
 * update; wallet-driven updates broadcast only when raw energy actually changed. Backend requests
 * build a fresh EnergyApi each time and report back through optional success and error callbacks.
 */
using System;
using QFramework;

public class EnergySystem : AbstractSystem
{
    private const int BatteryExchangeEnergyPerBattery = 10;

    private EnergyModel mEnergyModel;
    private WalletModel mWalletModel;
    private EnergyApi mEnergyApi;
    private IUnRegister mWalletSnapshotUpdatedUnregister;
    private IUnRegister mWalletChangedUnregister;
    private IUnRegister mAccountSessionUnregister;
    private IUnRegister mTokenExpiredUnregister;

    /// <summary>
    /// Every public method checks mEnergyModel or mWalletModel for null and falls back to zero,
    /// false or a silent return until this has run.
    /// </summary>
    protected override void OnInit()
    {
        AIRuntimeDriver.CreateIfNeeded();
        mEnergyModel = this.GetModel<EnergyModel>();
        mWalletModel = this.GetModel<WalletModel>();
        mEnergyApi = CreateApiWithCurrentConfig();

        IArchitecture architecture = GetArchitecture();
        mWalletSnapshotUpdatedUnregister = architecture.RegisterEvent<WalletSnapshotUpdatedEvent>(OnWalletSnapshotUpdated);
        mWalletChangedUnregister = architecture.RegisterEvent<WalletChangedEvent>(OnWalletChanged);
        // Only a logout clears the stamina snapshot; login events leave it as it is.
        mAccountSessionUnregister = architecture.RegisterEvent<AccountSessionChangedEvent>(e =>
        {
            if (!e.IsLoggedIn)
            {
                mEnergyModel.ResetStaminaSnapshot();
            }
        });
        // Token expiry clears the snapshot whatever the current login state is.
        mTokenExpiredUnregister = architecture.RegisterEvent<AccountTokenExpiredEvent>(_ =>
        {
            mEnergyModel.ResetStaminaSnapshot();
        });
    }

    /// <summary>
    /// The null-conditional calls plus nulling the handles make a second OnDeinit harmless.
    /// </summary>
    protected override void OnDeinit()
    {
        mWalletSnapshotUpdatedUnregister?.UnRegister();
        mWalletChangedUnregister?.UnRegister();
        mAccountSessionUnregister?.UnRegister();
        mTokenExpiredUnregister?.UnRegister();
        mWalletSnapshotUpdatedUnregister = null;
        mWalletChangedUnregister = null;
        mAccountSessionUnregister = null;
        mTokenExpiredUnregister = null;
    }

    public long GetEnergyRaw()
    {
        return mEnergyModel == null ? 0L : mEnergyModel.EnergyRaw.Value;
    }

    public float GetEnergyValue()
    {
        return mEnergyModel == null ? 0f : mEnergyModel.EnergyValue;
    }

    public bool ShouldShowLowEnergyReminder()
    {
        return mEnergyModel != null && mEnergyModel.ShouldShowLowEnergyReminder();
    }

    public bool HasEnoughEnergyRaw(long requiredRaw)
    {
        return mEnergyModel != null && mEnergyModel.HasEnoughEnergyRaw(requiredRaw);
    }

    /// <summary>
    /// The maximum is the wallet's battery balance clamped to zero or more; a missing wallet model
    /// gives 0.
    /// </summary>
    public long GetMaxBatteryExchangeAmount()
    {
        long batteryAmount = mWalletModel != null ? mWalletModel.GetAmount("battery") : 0L;
        return CalculateMaxBatteryExchangeAmount(batteryAmount);
    }

    /// <summary>
    /// Converts at 100 raw per battery, so 3 batteries give 300. Zero or negative input gives 0,
    /// and any amount above long.MaxValue / 100 returns long.MaxValue instead of overflowing.
    /// </summary>
    public long GetBatteryExchangeEnergyRaw(long batteryAmount)
    {
        if (batteryAmount <= 0L)
        {
            return 0L;
        }

        const long energyRawPerEnergyUnit = 100L;
        if (batteryAmount > long.MaxValue / energyRawPerEnergyUnit)
        {
            return long.MaxValue;
        }

        return batteryAmount * energyRawPerEnergyUnit;
    }

    /// <summary>
    /// Checks run in order and the first failure wins: no exchangeable batteries, then a
    /// non-positive request, then a request above the balance. Example: with a balance of 5, a
    /// request of 8 gives ExceedsBatteryBalance with MaxAmount 5 and Amount 5, while a request of 3
    /// gives IsValid with Amount 3.
    /// </summary>
    public BatteryExchangeValidationResult ValidateBatteryExchangeAmount(long requestedAmount)
    {
        long batteryAmount = mWalletModel != null ? mWalletModel.GetAmount("battery") : 0L;
        long maxAmount = GetMaxBatteryExchangeAmount();
        BatteryExchangeValidationResult result = new BatteryExchangeValidationResult
        {
            MaxAmount = maxAmount,
        };

        if (maxAmount <= 0L)
        {
            result.Reason = BatteryExchangeValidationReason.NoAvailableExchange;
            return result;
        }

        if (requestedAmount <= 0L)
        {
            result.Reason = BatteryExchangeValidationReason.EmptyOrZero;
            return result;
        }

        if (requestedAmount > Math.Max(0L, batteryAmount))
        {
            result.Reason = BatteryExchangeValidationReason.ExceedsBatteryBalance;
            result.Amount = maxAmount;
            return result;
        }

        result.IsValid = true;
        result.Reason = BatteryExchangeValidationReason.None;
        result.Amount = requestedAmount;
        return result;
    }

    /// <summary>
    /// Events fire only when the model accepts the snapshot. The low-energy reminder is sent after
    /// the changed event and carries the model's backend reason.
    /// </summary>
    public void ApplySnapshot(EnergySnapshotDto snapshot, string source = "energy_snapshot")
    {
        if (mEnergyModel == null || !mEnergyModel.ApplySnapshot(snapshot, source))
        {
            return;
        }

        SendEnergyChanged(source);
        if (mEnergyModel != null && mEnergyModel.ShouldShowLowEnergyReminder())
        {
            SendLowEnergyReminder(source, mEnergyModel.BackendLowEnergyReason);
        }
    }

    /// <summary>
    /// Same flow as ApplySnapshot, but for bootstrap stamina data, with serverTime passed to the
    /// model alongside it.
    /// </summary>
    public void ApplyBootstrapStamina(ClientBootstrapStaminaData stamina, long serverTime, string source = "client_bootstrap")
    {
        if (stamina == null)
        {
            return;
        }

        if (mEnergyModel == null || !mEnergyModel.ApplyBootstrapStamina(stamina, serverTime, source))
        {
            return;
        }

        SendEnergyChanged(source);
        if (mEnergyModel != null && mEnergyModel.ShouldShowLowEnergyReminder())
        {
            SendLowEnergyReminder(source, mEnergyModel.BackendLowEnergyReason);
        }
    }

    /// <summary>
    /// A notification is applied only on top of an existing snapshot and only with a non-negative
    /// version. Otherwise the notification is dropped and a bootstrap is requested from
    /// ClientBootstrapSystem. Valid notifications reuse ApplyBootstrapStamina with ChangedAt as the
    /// server time.
    /// </summary>
    public void ApplySocketStaminaChanged(StaminaChangedNotification notification, string source = "stamina_changed")
    {
        if (mEnergyModel == null ||
            !mEnergyModel.HasStaminaSnapshot ||
            notification?.Stamina == null ||
            notification.Stamina.version < 0L)
        {
            ClientBootstrapSystem bootstrapSystem = this.GetSystem<ClientBootstrapSystem>();
            if (bootstrapSystem == null)
            {
                return;
            }

            bootstrapSystem.RequestBootstrap(true);
            return;
        }

        ApplyBootstrapStamina(notification.Stamina, notification.ChangedAt, source);
    }

    /// <summary>
    /// Only one switch request may be in flight; a second call while IsUseBatteryEnergyRequesting
    /// is true fails at once through onError. The flag is set before sending and cleared first
    /// thing in both callbacks.
    /// </summary>
    public void RequestSetUseBatteryEnergy(bool useBatteryEnergy, Action onSuccess = null, Action<string> onError = null)
    {
        if (mEnergyModel == null)
        {
            onError?.Invoke("体力系统未初始化");
            return;
        }

        if (mEnergyModel.IsUseBatteryEnergyRequesting.Value)
        {
            onError?.Invoke("付费体力扣费开关设置中");
            return;
        }

        mEnergyModel.SetUseBatteryEnergyRequesting(true);
        // A new EnergyApi is built for each request so it uses the config model's current Http
        // settings.
        mEnergyApi = CreateApiWithCurrentConfig(); 
        mEnergyApi.SetUseBatteryEnergy(
            AIRuntimeDriver.Instance,
            useBatteryEnergy,
            response =>
            {
                mEnergyModel.SetUseBatteryEnergyRequesting(false);
                if (!IsBusinessSuccess(response, out string error))
                {
                    onError?.Invoke(error);
                    return;
                }

                // A successful business code can still carry success false. That counts as failure
                // only when no energy snapshot comes with it, and then the server message or a
                // fixed fallback text is reported.
                EnergyUseBatteryResponseData data = response.Data;
                if (data != null && !data.success && data.energy == null)
                {
                    onError?.Invoke(!string.IsNullOrWhiteSpace(response.Message) ? response.Message : "付费体力扣费开关设置失败");
                    return;
                }

                // A returned snapshot is applied in full. Without one, the requested value is set
                // locally and a changed event is sent so listeners still update.
                if (data?.energy != null)
                {
                    ApplySnapshot(data.energy, "paid_spend_switch");
                }
                else
                {
                    mEnergyModel.SetUseBatteryEnergyLocal(useBatteryEnergy, "paid_spend_switch");
                    SendEnergyChanged("paid_spend_switch");
                }

                onSuccess?.Invoke();
            },
            error =>
            {
                mEnergyModel.SetUseBatteryEnergyRequesting(false);
                onError?.Invoke(error);
            });
    }

    /// <summary>
    /// Each call sends a newly generated request id, so repeating the call never reuses an id.
    /// Success changes no local energy state here, and transport errors go straight to onError.
    /// </summary>
    public void ExchangeBatteryForEnergy(long batteryAmount, Action onSuccess = null, Action<string> onError = null)
    {
        string requestId = CreateBatteryExchangeRequestId();
        mEnergyApi = CreateApiWithCurrentConfig();

        mEnergyApi.ExchangeBatteryForEnergy(
            AIRuntimeDriver.Instance,
            batteryAmount,
            requestId,
            response =>
            {
                if (!IsBusinessSuccess(response, out string error))
                {
                    onError?.Invoke(error);
                    return;
                }

                onSuccess?.Invoke();
            },
            onError);
    }

    /// <summary>
    /// Pulls the full wallet state and always sends EnergyChangedEvent, unlike the wallet event
    /// handlers below, which send only when raw energy changed.
    /// </summary>
    public void SyncFromWalletSnapshot(string source = "wallet_snapshot")
    {
        if (mEnergyModel == null || mWalletModel == null)
        {
            return;
        }

        mEnergyModel.ApplyWalletBalances(
            mWalletModel.LastSeq,
            mWalletModel.ServerTime,
            mWalletModel.GetBalancesSnapshot(),
            source);
        SendEnergyChanged(source);
    }

    private void OnWalletSnapshotUpdated(WalletSnapshotUpdatedEvent e)
    {
        ApplyWalletBalances(e.Seq, e.ServerTime, e.Balances, e.Source);
    }

    private void OnWalletChanged(WalletChangedEvent e)
    {
        ApplyWalletBalances(e.Seq, e.ServerTime, e.ChangedBalances, "wallet_changed");
    }

    /// <summary>
    /// Raw energy is read before and after the model update, and the changed event is sent only
    /// when the two differ, so wallet updates that leave raw energy unchanged produce no broadcast.
    /// </summary>
    private void ApplyWalletBalances(long seq, long serverTime, WalletCurrencyBalanceDto[] balances, string source)
    {
        long oldEnergyRaw = mEnergyModel != null ? mEnergyModel.EnergyRaw.Value : 0L;
        mEnergyModel?.ApplyWalletBalances(seq, serverTime, balances, source);
        if (mEnergyModel != null && mEnergyModel.EnergyRaw.Value != oldEnergyRaw)
        {
            SendEnergyChanged(source);
        }
    }

    /// <summary>
    /// Copies every energy component into one event so listeners need not query the model; a null
    /// source becomes an empty string.
    /// </summary>
    private void SendEnergyChanged(string source)
    {
        if (mEnergyModel == null)
        {
            return;
        }

        this.SendEvent(new EnergyChangedEvent
        {
            EnergyRaw = mEnergyModel.EnergyRaw.Value,
            EnergyValue = mEnergyModel.EnergyValue,
            NaturalEnergyRaw = mEnergyModel.NaturalEnergyRaw.Value,
            MonthlyEnergyRaw = mEnergyModel.MonthlyEnergyRaw.Value,
            BatteryEnergyRaw = mEnergyModel.BatteryEnergyRaw.Value,
            UseBatteryEnergy = mEnergyModel.UseBatteryEnergy.Value,
            Seq = mEnergyModel.LastSeq,
            ServerTime = mEnergyModel.ServerTime,
            Source = source ?? string.Empty,
        });
    }

    private void SendLowEnergyReminder(string source, string reason)
    {
        this.SendEvent(new EnergyLowReminderEvent
        {
            EnergyRaw = mEnergyModel != null ? mEnergyModel.EnergyRaw.Value : 0L,
            EnergyValue = mEnergyModel != null ? mEnergyModel.EnergyValue : 0f,
            Reason = reason ?? string.Empty,
            Source = source ?? string.Empty,
        });
    }

    /// <summary>
    /// Reads AIBackendConfigModel at call time and pairs its Http settings with a new backend HTTP
    /// channel.
    /// </summary>
    private EnergyApi CreateApiWithCurrentConfig()
    {
        AIBackendConfigModel backendConfigModel = this.GetModel<AIBackendConfigModel>();
        return new EnergyApi(
            AIChannelFactory.CreateBackendHttpChannel(),
            backendConfigModel.Http);
    }

    /// <summary>
    /// The id is req_battery_exchange_, then the Unix time in milliseconds, an underscore, and the
    /// first 8 hex characters of a new GUID.
    /// </summary>
    private static string CreateBatteryExchangeRequestId()
    {
        long timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string randomPart = Guid.NewGuid().ToString("N").Substring(0, 8);
        return "req_battery_exchange_" + timestampMs + "_" + randomPart;
    }

    private static long CalculateMaxBatteryExchangeAmount(long batteryAmount)
    {
        return Math.Max(0L, batteryAmount);
    }

    /// <summary>
    /// Success needs a non-null response whose business code ChannelResponse accepts. Otherwise
    /// error gets the response message, or a fixed fallback text when the response is null or its
    /// message is blank.
    /// </summary>
    private static bool IsBusinessSuccess<T>(ApiResponse<T> response, out string error)
    {
        if (response != null && ChannelResponse.IsSuccessfulBusinessCode(response.Code))
        {
            error = string.Empty;
            return true;
        }

        error = response != null && !string.IsNullOrWhiteSpace(response.Message)
            ? response.Message
            : "体力接口返回失败";
        return false;
    }
}
