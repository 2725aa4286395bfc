using Newtonsoft.Json;

/// <summary>
/// /ws travelitem.change 请求体
/// </summary>
[System.Serializable]
public class WSTravelItemChangeData
{
    /// <summary>道具 ID</summary>
    [JsonProperty("item_id")]
    public string item_id;

    /// <summary>
    /// Sent to the server as the "action" key of the request body.
    /// </summary>
    [JsonProperty("action")]
    public string action;

    /// <summary>
    /// 穿戴槽位标识。
    /// </summary>
    [JsonProperty("slot")]
    public string slot;
}
