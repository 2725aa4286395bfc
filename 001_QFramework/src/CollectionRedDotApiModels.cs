/*
 * Wire shapes for the red dot API, with JsonProperty names fixing the camelCase keys. The list
 * fields start as empty lists, so a response that omits the array leaves an empty list rather than
 * null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[Serializable] public sealed class CollectionRedDotSummaryData { [JsonProperty("categories")] public List<CollectionRedDotCategory> categories = new List<CollectionRedDotCategory>(); }
[Serializable] public sealed class CollectionRedDotCategory { [JsonProperty("category")] public string category; [JsonProperty("unreadCount")] public int unreadCount; [JsonProperty("time")] public string time; }
[Serializable] public sealed class CollectionRedDotReadRequest { [JsonProperty("notificationIds")] public IReadOnlyList<string> notificationIds; }
[Serializable] public sealed class CollectionRedDotReadData { [JsonProperty("clearedIds")] public List<string> clearedIds = new List<string>(); }
