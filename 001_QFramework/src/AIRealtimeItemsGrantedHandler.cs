/*
 * Converts an "asset.items_granted" message into an AIRealtimeItemsGrantedEvent by reading fields
 * straight from the message's JObject rather than a typed object. Each string field goes through
 * ResolveString, which returns trimmed text or an empty string, and items falls back to an empty
 * JArray, so the event gets non-null strings and items.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

public class AIRealtimeItemsGrantedHandler : IRealtimeMessageHandler
{
    static readonly string[] sMessageTypes = new string[]
    {
        "asset.items_granted"
    };

    readonly QFramework.IArchitecture mArchitecture;

    public IReadOnlyList<string> MessageTypes
    {
        get { return sMessageTypes; }
    }

    public AIRealtimeItemsGrantedHandler(QFramework.IArchitecture architecture)
    {
        mArchitecture = architecture;
    }

    public void Handle(AIRealtimeMessage message)
    {
        JObject data = message != null ? message.data : null;
        string reason = ResolveString(data, "reason");
        string source = ResolveString(data, "source");
        // Keys are tried in order, so "sourceId" wins over "source_id" when both hold text.
        string sourceId = ResolveString(data, "sourceId", "source_id");
        // A non-array "items" value, such as an object or a string, is replaced by an empty array.
        JArray items = data != null && data["items"] is JArray itemArray
            ? itemArray
            : new JArray();

        mArchitecture.SendEvent(new AIRealtimeItemsGrantedEvent
        {
            MsgId = message?.msgid ?? string.Empty,
            Reason = reason,
            Source = source,
            SourceId = sourceId,
            Items = items,
            Message = message
        });
    }

    /// <summary>
    /// Returns the first key whose value is non-null and not blank, trimmed; non-string tokens use
    /// their JSON text. For example, {"source_id": 42} gives "42", and {"reason": "  "} is skipped.
    /// </summary>
    static string ResolveString(JObject data, params string[] keys)
    {
        if (data == null || keys == null)
        {
            return string.Empty;
        }

        for (int index = 0; index < keys.Length; index++)
        {
            string key = keys[index];
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }
            JToken token = data[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                continue;
            }
            string text = token.Type == JTokenType.String
                ? token.Value<string>()
                : token.ToString();
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text.Trim();
            }
        }
        return string.Empty;
    }
}
