/*
 * Turns an asset.wallet_changed realtime message into a WalletChangedNotification and sends it
 * through the architecture as a WalletCommand_ApplySocketWalletChanged. Fields are read leniently
 * from the message's data object: each value tries several alternative keys, camelCase and
 * snake_case, and takes the first non-blank one. Missing or unparsable numbers become 0, and
 * balance items without a currency type are dropped.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using QFramework;

/// <summary>
/// 钱包 Socket 推送处理器。Gateway 只做协议解析和命令派发，真正的状态更新与广播交给 WalletSystem。
/// </summary>
public class WalletRealtimeHandler : IRealtimeMessageHandler
{
    private static readonly string[] sMessageTypes = { "asset.wallet_changed" };
    private readonly IArchitecture mArchitecture;

    public IReadOnlyList<string> MessageTypes => sMessageTypes;

    public WalletRealtimeHandler(IArchitecture architecture)
    {
        mArchitecture = architecture;
    }

    /// <summary>
    /// A null message is ignored. A null data object still produces a notification, with empty
    /// balances, seq 0 and raw JSON "{}", which WalletSystem then rejects for having no balances.
    /// </summary>
    public void Handle(AIRealtimeMessage message)
    {
        if (message == null)
        {
            return;
        }

        var data = message.data;
        var notification = new WalletChangedNotification
        {
            MessageId = message.msgid ?? string.Empty,
            MessageType = message.type ?? string.Empty,
            Seq = ResolveLong(data, "seq", "version"),
            Balances = ResolveBalances(data),
            ServerTime = ResolveTime(data, "changedAt", "changed_at", "serverTime", "server_time", "noticeTime", "notice_time"),
            RawDataJson = data == null ? "{}" : data.ToString(Newtonsoft.Json.Formatting.None)
        };

        mArchitecture.SendCommand(new WalletCommand_ApplySocketWalletChanged
        {
            Notification = notification
        });
    }

    private static string ResolveString(JObject data, params string[] keys)
    {
        if (data == null || keys == null)
        {
            return string.Empty;
        }

        for (var index = 0; index < keys.Length; index++)
        {
            var key = keys[index];
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            var token = data[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                continue;
            }

            // Non-string tokens such as numbers are converted with ToString, so a numeric seq or
            // amount parses the same as a quoted one.
            var value = token.Type == JTokenType.String ? token.Value<string>() : token.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Any text that is not a whole number, including a decimal such as "1.5", yields 0.
    /// </summary>
    private static long ResolveLong(JObject data, params string[] keys)
    {
        return long.TryParse(ResolveString(data, keys), out var value) ? value : 0;
    }

    /// <summary>
    /// Accepts an integer or a date string. A date such as an ISO 8601 timestamp becomes Unix
    /// seconds, while an integer is returned unchanged, so its unit depends on the sender.
    /// </summary>
    private static long ResolveTime(JObject data, params string[] keys)
    {
        var value = ResolveString(data, keys);
        if (long.TryParse(value, out var numeric))
        {
            return numeric;
        }

        if (DateTimeOffset.TryParse(value, out var dateTimeOffset))
        {
            return dateTimeOffset.ToUnixTimeSeconds();
        }

        return 0;
    }

    private static WalletCurrencyBalanceDto[] ResolveBalances(JObject data)
    {
        // Missing data, or a balances field that is not an array, gives an empty array rather than
        // null.
        var arrayToken = data?["balances"] as JArray;
        if (arrayToken == null)
        {
            return Array.Empty<WalletCurrencyBalanceDto>();
        }

        var list = new List<WalletCurrencyBalanceDto>();
        for (var i = 0; i < arrayToken.Count; i++)
        {
            if (!(arrayToken[i] is JObject itemObj))
            {
                continue;
            }

            var currencyType = ResolveString(itemObj, "currencyType", "currency_type", "type");
            if (string.IsNullOrWhiteSpace(currencyType))
            {
                continue;
            }

            list.Add(new WalletCurrencyBalanceDto
            {
                currencyType = currencyType,
                amount = ResolveLong(itemObj, "amount", "balance")
            });
        }

        return list.ToArray();
    }
}
