/*
 * Plain serializable DTOs for the stamina endpoints and snapshots; they carry no attributes, so
 * Newtonsoft maps each field name directly to the JSON key.
 */
using System;

/// <summary>
/// 电池余额快照 DTO。
/// 金额统一使用积分电池 raw 单位。
/// </summary>
[Serializable]
public class EnergySnapshotDto
{
    /// <summary>自然电池余额，原 naturalEnergy。</summary>
    public long naturalEnergy;
    /// <summary>月度电池余额，原 monthlyEnergy。</summary>
    public long monthlyEnergy;
    /// <summary>充值电池余额，原 batteryEnergy。</summary>
    public long batteryEnergy;
    public bool useBatteryEnergy;
    public bool lowEnergy;
    public string lowEnergyReason;
    /// <summary>
    /// Compared against EnergyModel.LastSeq so that stale snapshots are dropped once a bootstrap
    /// has been applied.
    /// </summary>
    public long seq;
    public long serverTime;
}

[Serializable]
public class EnergyUseBatteryRequest
{
    public bool enabled;
}

[Serializable]
public class EnergyUseBatteryResponseData
{
    public bool success;
    public string errorCode;
    public EnergySnapshotDto energy;
}

[Serializable]
public class BatteryExchangeEnergyRequest
{
    /// <summary>
    /// EnergyApi rejects zero or negative values before this is serialized.
    /// </summary>
    public long batteryCount;
    public string requestId;
}

[Serializable]
public class BatteryExchangeEnergyResponseData
{
    public long exchangedEnergy;
    public EnergySnapshotDto energy;
    public WalletCurrencyBalanceDto[] balances;
}
