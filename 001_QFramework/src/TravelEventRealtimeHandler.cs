/*
 * Turns phase, triggered-event and notice realtime messages into notification objects and sends
 * each as a command through the architecture given to the constructor. Handle ignores messages
 * without data and dispatches on the type. TravelEventSocketDtoParser parses event bodies, and a
 * local ResolveString reads the other fields by trying camelCase then snake_case keys. Each
 * notification keeps the whole data object as compact JSON.
 */
using Newtonsoft.Json.Linq;
using QFramework;

public class TravelEventRealtimeHandler : IRealtimeMessageHandler
{
    private readonly IArchitecture mArchitecture;

    /// <summary>
    /// Handle's switch matches each of these types by the same literal strings.
    /// </summary>
    private static readonly string[] sMessageTypes =
    {
        "travel.phase",
        "travel.event.triggered",
        "travel.notice"
    };

    public System.Collections.Generic.IReadOnlyList<string> MessageTypes => sMessageTypes;

    public TravelEventRealtimeHandler(IArchitecture architecture)
    {
        mArchitecture = architecture;
    }

    public void Handle(AIRealtimeMessage message)
    {
        // A null message or one without data is dropped before its type is read; unknown types
        // fall through the switch and do nothing.
        if (message?.data == null)
        {
            return;
        }

        switch (message.type)
        {
            case "travel.phase":
                HandlePhase(message);
                break;
            case "travel.event.triggered":
                HandleEventTriggered(message);
                break;
            case "travel.notice":
                HandleNotice(message);
                break;
        }
    }

    private void HandlePhase(AIRealtimeMessage message)
    {
        var data = message.data;
        // Phase is kept as the trimmed received text, including values outside the four phase
        // constants.
        var notification = new TravelPhaseNotification
        {
            MessageId = message.msgid ?? string.Empty,
            RunId = ResolveString(data, "runId", "run_id"),
            Phase = ResolveString(data, "phase"),
            PreviousSpotId = ResolveString(data, "previousSpotId", "previous_spot_id"),
            CurrentSpotId = ResolveString(data, "currentSpotId", "current_spot_id"),
            NextSpotId = ResolveString(data, "nextSpotId", "next_spot_id"),
            Timestamp = ResolveString(data, "timestamp"),
            RawDataJson = data.ToString(Newtonsoft.Json.Formatting.None)
        };

        mArchitecture.SendCommand(new TravelEventCommand_ApplyPhase
        {
            Notification = notification
        });
    }

    private void HandleEventTriggered(AIRealtimeMessage message)
    {
        var data = message.data;
        // A missing or non-object event, or one whose parsed EventId is blank, drops the message
        // with no command sent.
        var eventObject = data["event"] as JObject;
        if (eventObject == null)
        {
            return;
        }

        var eventInfo = TravelEventSocketDtoParser.ParseEvent(eventObject);
        if (eventInfo == null || string.IsNullOrWhiteSpace(eventInfo.EventId))
        {
            return;
        }

        var notification = new TravelEventTriggeredNotification
        {
            MessageId = message.msgid ?? string.Empty,
            RunId = ResolveString(data, "runId", "run_id"),
            Event = eventInfo,
            RawDataJson = data.ToString(Newtonsoft.Json.Formatting.None)
        };

        mArchitecture.SendCommand(new TravelEventCommand_ApplyTriggered
        {
            Notification = notification
        });
    }

    private void HandleNotice(AIRealtimeMessage message)
    {
        var data = message.data;
        // A missing or JSON-null payload becomes {}; any other token, including a string or an
        // array, is stored as its compact JSON text.
        var payloadToken = data["payload"];
        var notification = new TravelNoticeNotification
        {
            MessageId = message.msgid ?? string.Empty,
            NoticeType = ResolveString(data, "noticeType", "notice_type"),
            RunId = ResolveString(data, "runId", "run_id"),
            Message = ResolveString(data, "message"),
            PayloadJson = payloadToken == null || payloadToken.Type == JTokenType.Null
                ? "{}"
                : payloadToken.ToString(Newtonsoft.Json.Formatting.None),
            RawDataJson = data.ToString(Newtonsoft.Json.Formatting.None)
        };

        mArchitecture.SendCommand(new TravelEventCommand_ApplyNotice
        {
            Notification = notification
        });
    }

    /// <summary>
    /// Returns the first non-blank value among the keys, trimmed, or empty if none. Numbers,
    /// objects, dates and other non-string tokens are turned into text with ToString.
    /// </summary>
    private static string ResolveString(JObject data, params string[] keys)
    {
        if (data == null || keys == null)
        {
            return string.Empty;
        }

        foreach (var key in keys)
        {
            var token = data[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                continue;
            }

            var value = token.Type == JTokenType.String ? token.Value<string>() : token.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Parses the resolved text as an int, giving 0 when it is blank or not integer text, for
    /// example 1.5.
    /// </summary>
    private static int ResolveInt(JObject data, params string[] keys)
    {
        return int.TryParse(ResolveString(data, keys), out var value)
            ? value
            : 0;
    }
}

public static class TravelItemChangeReasonValues
{
    public const string MonthlyCardExpired = "monthly_card_expired";
    public const string MonthlyCardEntitlementReplaced = "monthly_card_entitlement_replaced";
    public const string MonthlyCardEntitlementChanged = "monthly_card_entitlement_changed";

    /// <summary>
    /// Compares the reason with the three monthly-card values, ignoring case; null or any other
    /// text gives false.
    /// </summary>
    public static bool IsMonthlyCardEntitlementRefresh(string reason)
    {
        return string.Equals(reason, MonthlyCardExpired, System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(reason, MonthlyCardEntitlementReplaced, System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(reason, MonthlyCardEntitlementChanged, System.StringComparison.OrdinalIgnoreCase);
    }
}
