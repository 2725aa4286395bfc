/*
 * Holds the client's stamina balances as bindable raw-unit values, fed by wallet balances, backend
 * snapshots, bootstrap data and local toggles. Natural, monthly and paid balances are stored
 * separately, while EnergyRaw carries the total that reminders and affordability checks read.
 * LastSeq and HasStaminaSnapshot together decide which updates may overwrite the balances. Once a
 * bootstrap has been applied, versions that are older or equal, and plain wallet balances, are
 * ignored until ResetStaminaSnapshot clears the flag.
 */
using System;
using QFramework;
using UnityEngine;

/// <summary>
/// 电池本地数据模型，接收 HTTP 快照和 Socket 推送后维护本地展示状态。
/// </summary>
public class EnergyModel : AbstractModel
{
    /// <summary>电池总额，原当前电池余额。</summary>
    public BindableProperty<long> EnergyRaw { get; } = new BindableProperty<long>(0);
    /// <summary>自然电池余额，原 natural energy。</summary>
    public BindableProperty<long> NaturalEnergyRaw { get; } = new BindableProperty<long>(0);
    /// <summary>月度电池余额，原 monthly energy。</summary>
    public BindableProperty<long> MonthlyEnergyRaw { get; } = new BindableProperty<long>(0);
    /// <summary>充值电池余额，原 battery energy。</summary>
    public BindableProperty<long> BatteryEnergyRaw { get; } = new BindableProperty<long>(0);
    /// <summary>付费电池优先扣费开关，原 useBatteryEnergy。默认开启，自然/月度仍优先消耗。</summary>
    public BindableProperty<bool> UseBatteryEnergy { get; } = new BindableProperty<bool>(true);
    /// <summary>
    /// Changed only through SetUseBatteryEnergyRequesting; nothing else in the model writes it.
    /// </summary>
    public BindableProperty<bool> IsUseBatteryEnergyRequesting { get; } = new BindableProperty<bool>(false);
    public string LastSource { get; private set; } = string.Empty;
    public long LastSeq { get; private set; }
    public bool HasStaminaSnapshot { get; private set; }
    public long ServerTime { get; private set; }
    public bool BackendLowEnergyFlag { get; private set; }
    public string BackendLowEnergyReason { get; private set; } = string.Empty;

    /// <summary>
    /// 当前电池总额，原当前电池余额。
    /// </summary>
    public float EnergyValue => EnergyRaw.Value / (float)EnergyCurrencyDefine.RawUnitsPerEnergy;
    /// <summary>
    /// Sums the three components with saturation: a negative part counts as zero, and the total
    /// stops at long.MaxValue instead of wrapping.
    /// </summary>
    public long TotalOwnedEnergyRaw =>
        AddEnergyRawSafe(AddEnergyRawSafe(NaturalEnergyRaw.Value, MonthlyEnergyRaw.Value), BatteryEnergyRaw.Value);

    protected override void OnInit()
    {
    }

    /// <summary>
    /// HTTP 登录握手回包可能只携带钱包余额。
    /// </summary>
    public void ApplyWalletBalances(long seq, long serverTime, WalletCurrencyBalanceDto[] balances, string source)
    {
        // Wallet balances carry only a total, so they never replace data from a full stamina
        // snapshot.
        if (HasStaminaSnapshot)
            return;
        if (balances == null || balances.Length == 0)
            return;

        for (int i = 0; i < balances.Length; i++)
        {
            WalletCurrencyBalanceDto balance = balances[i];
            if (balance == null || string.IsNullOrWhiteSpace(balance.currencyType))
                continue;
            if (!string.Equals(balance.currencyType.Trim(), EnergyCurrencyDefine.Energy, StringComparison.OrdinalIgnoreCase))
                continue;
            // Only the first entry whose trimmed currency type matches "energy" case-insensitively
            // is applied; later matches are ignored.
            SetEnergyRaw(balance.amount, seq, serverTime, source);
            break;
        }
    }

    public void SetEnergyRaw(long energyRaw, long seq, long serverTime, string source)
    {
        EnergyRaw.Value = ClampEnergyRaw(energyRaw);
        // A seq of zero or less keeps the previous LastSeq, so updates without a sequence number
        // do not reset ordering.
        if (seq > 0)
            LastSeq = seq;
        ServerTime = serverTime;
        LastSource = source ?? string.Empty;
    }

    /// <summary>
    /// 应用后端完整余额快照。
    /// </summary>
    public bool ApplySnapshot(EnergySnapshotDto snapshot, string source)
    {
        if (snapshot == null)
            return false;

        // This method never sets HasStaminaSnapshot itself, so the stale-seq check only applies
        // after ApplyBootstrapStamina has run.
        if (HasStaminaSnapshot && snapshot.seq <= LastSeq)
        {
            return false;
        }

        // Natural energy is capped before summing; for example, a snapshot with 700 natural raw
        // contributes only 600 to the total.
        NaturalEnergyRaw.Value = ClampNaturalEnergyRaw(snapshot.naturalEnergy);
        MonthlyEnergyRaw.Value = ClampExtraEnergyRaw(snapshot.monthlyEnergy);
        BatteryEnergyRaw.Value = ClampExtraEnergyRaw(snapshot.batteryEnergy);
        UseBatteryEnergy.Value = snapshot.useBatteryEnergy;
        BackendLowEnergyFlag = snapshot.lowEnergy;
        BackendLowEnergyReason = snapshot.lowEnergyReason ?? string.Empty;
        // The total is rebuilt from the clamped components rather than read from the snapshot.
        SetEnergyRaw(TotalOwnedEnergyRaw, snapshot.seq, snapshot.serverTime, source);
        return true;
    }

    /// <summary>
    /// 应用登录/重连 bootstrap 返回的当前潮汐体力余额版本。
    /// version 即余额版本；相同或更小版本不覆盖本地余额。
    /// </summary>
    public bool ApplyBootstrapStamina(ClientBootstrapStaminaData stamina, long serverTime, string source)
    {
        if (stamina == null || stamina.version < 0L)
            return false;
        if (HasStaminaSnapshot && stamina.version <= LastSeq)
            return false;

        HasStaminaSnapshot = true;
        LastSeq = stamina.version;
        // Bootstrap amounts arrive in whole display units and are scaled by ToRaw; for example, 12
        // becomes 120 raw.
        NaturalEnergyRaw.Value = ClampNaturalEnergyRaw(ToRaw(stamina.naturalBalance));
        MonthlyEnergyRaw.Value = ClampExtraEnergyRaw(ToRaw(stamina.monthlyBalance));
        BatteryEnergyRaw.Value = ClampExtraEnergyRaw(ToRaw(stamina.paidBalance));
        UseBatteryEnergy.Value = stamina.paidSpendEnabled;
        BackendLowEnergyFlag = stamina.lowStamina;
        BackendLowEnergyReason = string.Empty;
        // Unlike ApplySnapshot, this takes the total from the server's totalBalance, not from the
        // sum of the components.
        SetEnergyRaw(ToRaw(stamina.totalBalance), stamina.version, serverTime, source);
        return true;
    }

    public void SetUseBatteryEnergyLocal(bool useBatteryEnergy, string source)
    {
        UseBatteryEnergy.Value = useBatteryEnergy;
        // Re-applies the current total so that LastSource records who changed the toggle, while
        // the balances and LastSeq stay as they are.
        SetEnergyRaw(EnergyRaw.Value, LastSeq, ServerTime, source);
    }

    public void SetUseBatteryEnergyRequesting(bool requesting)
    {
        IsUseBatteryEnergyRequesting.Value = requesting;
    }

    public void ResetStaminaSnapshot()
    {
        HasStaminaSnapshot = false;
        LastSeq = 0L;
    }

    public bool ShouldShowLowEnergyReminder()
    {
        // Either the backend flag or a total below 100 raw (under 10 displayed energy) triggers
        // the reminder; for example, 99 raw shows it.
        return BackendLowEnergyFlag || EnergyRaw.Value < EnergyCurrencyDefine.LowReminderThresholdRaw;
    }

    public bool HasEnoughEnergyRaw(long requiredRaw)
    {
        // A requirement of zero or less always passes, whatever the balance.
        return requiredRaw <= 0L || EnergyRaw.Value >= requiredRaw;
    }

    private static long ClampEnergyRaw(long energyRaw)
    {
        return Math.Max(0L, energyRaw);
    }

    private static long ToRaw(long displayEnergy)
    {
        if (displayEnergy <= 0L)
            return 0L;
        // Any value above long.MaxValue / 10 would overflow when multiplied, so such values
        // saturate to long.MaxValue.
        const long maxDisplayEnergy = long.MaxValue / EnergyCurrencyDefine.RawUnitsPerEnergy;
        return displayEnergy <= maxDisplayEnergy
            ? displayEnergy * EnergyCurrencyDefine.RawUnitsPerEnergy
            : long.MaxValue;
    }

    private static long ClampNaturalEnergyRaw(long energyRaw)
    {
        if (energyRaw <= 0L)
            return 0L;
        return energyRaw <= EnergyCurrencyDefine.NaturalEnergyCapRaw
            ? energyRaw
            : EnergyCurrencyDefine.NaturalEnergyCapRaw;
    }

    private static long ClampExtraEnergyRaw(long energyRaw)
    {
        return Math.Max(0L, energyRaw);
    }

    private static long AddEnergyRawSafe(long leftRaw, long rightRaw)
    {
        long left = Math.Max(0L, leftRaw);
        long right = Math.Max(0L, rightRaw);
        return left <= long.MaxValue - right ? left + right : long.MaxValue;
    }
}
