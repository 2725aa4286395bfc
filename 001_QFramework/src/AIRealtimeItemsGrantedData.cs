/*
 * Serializable shape for an items-granted payload, with items kept as an untyped JSON array.
 */
using System;
using Newtonsoft.Json.Linq;

[Serializable]
public class AIRealtimeItemsGrantedData
{
    public string reason;
    public string source;
    public string sourceId;
    public JArray items;
}
