/*
 * Represents one realtime envelope of msgid, type and a JSON data object. Create builds one from
 * any object, generating a "client_" id when none is given. ToDataObject and GetDataJson read the
 * data back, either typed or as compact text.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[Serializable]
public class AIRealtimeMessage
{
    public string msgid;
    public string type;
    public JObject data;
    /// <summary>
    /// Keeps the received text and is left out when the message is serialized.
    /// </summary>
    [JsonIgnore]
    public string RawJson;

    public static AIRealtimeMessage Create(string type, object data, string msgid = null)
    {
        return new AIRealtimeMessage
        {
            msgid = string.IsNullOrEmpty(msgid) ? NewClientMessageId() : msgid,
            type = type ?? string.Empty,
            data = data == null ? new JObject() : JObject.FromObject(data)
        };
    }

    public T ToDataObject<T>() where T : class
    {
        return data != null ? data.ToObject<T>() : null;
    }

    public string GetDataJson()
    {
        return data != null ? data.ToString(Formatting.None) : "{}";
    }

    static string NewClientMessageId()
    {
        return "client_" + Guid.NewGuid().ToString("N");
    }
}
