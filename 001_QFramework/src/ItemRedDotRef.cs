/*
 * JSON reference to a red dot entry, read from its "id" key.
 */
using System;
using Newtonsoft.Json;

[Serializable]
public sealed class ItemRedDotRef
{
    [JsonProperty("id")] public string id;
}
