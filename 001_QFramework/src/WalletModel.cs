/*
 * Holds the current balance for each currency type, plus the last accepted sequence number and
 * server time. ApplySnapshot replaces every balance, while ApplyBalancesChanged overwrites only
 * the listed currencies and keeps the rest. Both skip null or blank entries, and both keep LastSeq
 * when the incoming seq is zero or negative. Readers get an amount by key, or a copied array of
 * DTOs.
 */
using System;
using System.Collections.Generic;
using QFramework;

/// <summary>
/// 代币列表解析体，按 currencyType 直接挂载展示。
/// </summary>
[Serializable]
public class WalletCurrencyBalanceDto
{
    public string currencyType;
    public long amount;
}

/// <summary>
/// 钱包变更通知解析体，仅承载当前展示需要的基础字段。
/// </summary>
public class WalletChangedNotification
{
    public string MessageId;
    public string MessageType;
    public long Seq;
    public WalletCurrencyBalanceDto[] Balances;
    public long ServerTime;
    public string RawDataJson;
}

/// <summary>
/// 钱包 Model 层保存当前钱包状态；表现层通过事件订阅获取更新结果，避免直接依赖 Socket 通知体。
/// </summary>
public class WalletModel : AbstractModel
{
    /// <summary>
    /// Keys compare ignoring case, so "Gold" and "gold" share one entry. When a single batch
    /// repeats a currency, the last amount wins.
    /// </summary>
    private readonly Dictionary<string, long> mBalances = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

    public long LastSeq { get; private set; }

    public long ServerTime { get; private set; }

    protected override void OnInit()
    {
    }

    /// <summary>
    /// 用启动态写入钱包基础状态。当前先落钱包列表和 seq，后续 Socket 直接同步同一份状态。
    /// </summary>
    public void ApplySnapshot(long seq, long serverTime, WalletCurrencyBalanceDto[] balances)
    {
        mBalances.Clear();
        if (balances != null)
        {
            for (var index = 0; index < balances.Length; index++)
            {
                var balance = balances[index];
                if (balance == null || string.IsNullOrWhiteSpace(balance.currencyType))
                {
                    continue;
                }

                mBalances[balance.currencyType] = balance.amount;
            }
        }

        // A seq of 0 or less leaves the previous LastSeq in place, whereas ServerTime is always
        // overwritten.
        if (seq > 0)
        {
            LastSeq = seq;
        }

        ServerTime = serverTime;
    }

    /// <summary>
    /// 用 Socket 的钱包变化通知增量更新钱包状态。
    /// </summary>
    public void ApplyBalancesChanged(long seq, WalletCurrencyBalanceDto[] balances, long serverTime)
    {
        if (balances != null)
        {
            for (var index = 0; index < balances.Length; index++)
            {
                var balance = balances[index];
                if (balance == null || string.IsNullOrWhiteSpace(balance.currencyType))
                {
                    continue;
                }

                mBalances[balance.currencyType] = balance.amount;
            }
        }

        if (seq > 0)
        {
            LastSeq = seq;
        }

        ServerTime = serverTime;
    }

    public long GetAmount(string currencyType)
    {
        if (string.IsNullOrWhiteSpace(currencyType))
        {
            // Blank keys and unknown currencies both read as 0, so a missing balance looks the
            // same as a zero balance.
            return 0;
        }

        return mBalances.TryGetValue(currencyType, out var amount) ? amount : 0;
    }

    public WalletCurrencyBalanceDto[] GetBalancesSnapshot()
    {
        // Builds new DTO objects, so callers can change the array without touching the model. The
        // order follows dictionary enumeration.
        var snapshot = new WalletCurrencyBalanceDto[mBalances.Count];
        var index = 0;
        foreach (var pair in mBalances)
        {
            snapshot[index++] = new WalletCurrencyBalanceDto
            {
                currencyType = pair.Key,
                amount = pair.Value
            };
        }

        return snapshot;
    }
}
