/*
 * Typed data for notice and inventory messages; refresh_required starts true, so a payload that
 * omits it still asks for a refresh.
 */
using System;

[Serializable]
public class AIRealtimeSystemNoticeData
{
    public string level;
    public string title;
    public string content;
}

[Serializable]
public class AIRealtimeInventoryChangedData
{
    public string reason;
    public string item_id;
    public int count;
    public bool refresh_required = true;
}
