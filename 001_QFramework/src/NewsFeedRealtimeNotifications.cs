/// <summary>
/// Envelopes pairing a realtime message's id and type with its typed news or stock data and the raw
/// JSON text.
/// </summary>
public class NewsFeedNewsNotification
{
    public string MessageId;
    public string MessageType;
    public NewsSocketNewsData Data;
    public string RawDataJson;
}

public class NewsFeedStockNotification
{
    public string MessageId;
    public string MessageType;
    public NewsSocketStockData Data;
    public string RawDataJson;
}
