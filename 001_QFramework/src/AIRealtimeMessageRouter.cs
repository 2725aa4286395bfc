/*
 * Routes incoming realtime JSON text to handlers registered by message type. Dispatch parses the
 * text into an AIRealtimeMessage and drops it if its msgid is among the most recent 512 seen. It
 * then calls each handler registered for the type in registration order. Type lookups ignore case,
 * while msgid comparison is exact. Invalid messages and handler exceptions are only logged, and
 * the payload itself is never written to the log.
 */
using System;
using System.Collections.Generic;
using Miss;
using static Miss.LogUtilits;
using Newtonsoft.Json.Linq;

public class AIRealtimeMessageRouter
{
    /// <summary>
    /// Once more than 512 ids are stored the oldest is forgotten, so a replay older than that is
    /// dispatched again.
    /// </summary>
    const int MaxRememberedMessageIds = 512;

    readonly Dictionary<string, List<IRealtimeMessageHandler>> mHandlersByType = new Dictionary<string, List<IRealtimeMessageHandler>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The set gives fast duplicate checks and the queue records insertion order for eviction; both
    /// hold the same ids.
    /// </summary>
    readonly HashSet<string> mSeenMessageIds = new HashSet<string>(StringComparer.Ordinal);
    readonly Queue<string> mSeenMessageIdQueue = new Queue<string>();

    /// <summary>
    /// Adds the handler under each non-blank type it reports; a second registration of the same
    /// handler adds nothing. MessageTypes is read only now, so types it reports later are not
    /// picked up.
    /// </summary>
    public void RegisterHandler(IRealtimeMessageHandler handler)
    {
        if (handler == null || handler.MessageTypes == null)
        {
            return;
        }

        IReadOnlyList<string> messageTypes = handler.MessageTypes;
        for (int index = 0; index < messageTypes.Count; index++)
        {
            string messageType = messageTypes[index];
            if (string.IsNullOrWhiteSpace(messageType))
            {
                continue;
            }

            if (!mHandlersByType.TryGetValue(messageType, out List<IRealtimeMessageHandler> handlers))
            {
                handlers = new List<IRealtimeMessageHandler>();
                mHandlersByType.Add(messageType, handlers);
            }

            if (!handlers.Contains(handler))
            {
                handlers.Add(handler);
            }
        }
    }

    /// <summary>
    /// Removes the handler from each type it reports now and deletes a type's entry once its list
    /// empties.
    /// </summary>
    public void UnregisterHandler(IRealtimeMessageHandler handler)
    {
        if (handler == null || handler.MessageTypes == null)
        {
            return;
        }

        IReadOnlyList<string> messageTypes = handler.MessageTypes;
        for (int index = 0; index < messageTypes.Count; index++)
        {
            string messageType = messageTypes[index];
            if (string.IsNullOrWhiteSpace(messageType))
            {
                continue;
            }

            if (!mHandlersByType.TryGetValue(messageType, out List<IRealtimeMessageHandler> handlers))
            {
                continue;
            }

            handlers.Remove(handler);
            if (handlers.Count == 0)
            {
                mHandlersByType.Remove(messageType);
            }
        }
    }

    public void Dispatch(string transportType, string rawJson)
    {
        if (!TryParseMessage(transportType, rawJson, out AIRealtimeMessage message))
        {
            return;
        }

        if (ShouldDropDuplicatedMessage(message))
        {
            return;
        }

        // A type with no handlers ends here silently, after its msgid has already been recorded as
        // seen.
        if (!mHandlersByType.TryGetValue(message.type ?? string.Empty, out List<IRealtimeMessageHandler> handlers))
        {
            return;
        }

        for (int index = 0; index < handlers.Count; index++)
        {
            // Each handler runs in its own try block, so one failing handler does not stop the
            // rest; only the exception type name is logged.
            try
            {
                handlers[index].Handle(message);
            }
            catch (Exception exception)
            {
                LogError("[AI Realtime] 消息处理器执行失败。" + "exception=" + exception.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Requires a non-blank type, a non-blank msgid and a data value that is a JSON object.
    /// Anything else, including text that is not valid JSON, returns false with message set to
    /// null.
    /// </summary>
    bool TryParseMessage(string transportType, string rawJson, out AIRealtimeMessage message)
    {
        message = null;
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return false;
        }

        try
        {
            JObject root = JObject.Parse(rawJson);
            // The JSON's own type takes priority; transportType is used only when the JSON has no
            // type.
            string type = root.Value<string>("type") ?? transportType ?? string.Empty;
            // Both "msgid" and "msg_id" are accepted, with "msgid" checked first.
            string msgId = root.Value<string>("msgid") ?? root.Value<string>("msg_id") ?? string.Empty;
            JToken dataToken = root["data"];

            if (string.IsNullOrWhiteSpace(type))
            {
                LogError("[AI Realtime] Invalid socket message: missing type. payload=<hidden>");
                return false;
            }

            if (string.IsNullOrWhiteSpace(msgId))
            {
                LogError("[AI Realtime] Invalid socket message: missing msgid. payload=<hidden>");
                return false;
            }

            if (!(dataToken is JObject dataObject))
            {
                LogError("[AI Realtime] Invalid socket message: missing data object. payload=<hidden>");
                return false;
            }

            message = new AIRealtimeMessage
            {
                msgid = msgId,
                type = type,
                data = dataObject,
                RawJson = rawJson
            };
            return true;
        }
        catch (Exception exception)
        {
            LogError("[AI Realtime] Invalid socket message: parse failed. exception=" + exception.GetType().Name + " | payload=<hidden>");
            return false;
        }
    }

    /// <summary>
    /// Returns true only for a msgid already remembered; otherwise it records the id. Example: with
    /// 512 ids stored, a new id makes the queue 513 long, so the oldest id is dequeued and removed
    /// from the set.
    /// </summary>
    bool ShouldDropDuplicatedMessage(AIRealtimeMessage message)
    {
        if (message == null || string.IsNullOrWhiteSpace(message.msgid))
        {
            return false;
        }

        if (mSeenMessageIds.Contains(message.msgid))
        {
            return true;
        }

        mSeenMessageIds.Add(message.msgid);
        mSeenMessageIdQueue.Enqueue(message.msgid);
        while (mSeenMessageIdQueue.Count > MaxRememberedMessageIds)
        {
            string removedId = mSeenMessageIdQueue.Dequeue();
            mSeenMessageIds.Remove(removedId);
        }

        return false;
    }
}
