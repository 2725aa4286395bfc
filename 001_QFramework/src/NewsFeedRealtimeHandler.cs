/*
 * Receives realtime messages of type news or stock and converts their payload into the matching
 * data object. It then forwards that object, with the message id and the compact raw JSON, as a
 * command through the architecture.
 */
using System.Collections.Generic;
using QFramework;

public class NewsFeedRealtimeHandler : IRealtimeMessageHandler
{
    /// <summary>
    /// Backs MessageTypes. The switch in Handle must cover the same strings, or messages of a
    /// listed type do nothing.
    /// </summary>
    private static readonly string[] sMessageTypes =
    {
        "news",
        "stock"
    };

    private readonly IArchitecture mArchitecture;

    public IReadOnlyList<string> MessageTypes => sMessageTypes;

    public NewsFeedRealtimeHandler(IArchitecture architecture)
    {
        mArchitecture = architecture;
    }

    public void Handle(AIRealtimeMessage message)
    {
        // Messages without a payload are skipped before any type check.
        if (message?.data == null) return;

        switch (message.type)
        {
            case "news":
                HandleNews(message);
                break;
            case "stock":
                HandleStock(message);
                break;
        }
    }

    private void HandleNews(AIRealtimeMessage message)
    {
        // The cast used for RawDataJson requires data to be a Newtonsoft JToken; any other object
        // type throws InvalidCastException.
        var data = message.ToDataObject<NewsSocketNewsData>();
        mArchitecture.SendCommand(new NewsFeedCommand_ApplySocketNews
        {
            Notification = new NewsFeedNewsNotification
            {
                MessageId = message.msgid ?? string.Empty,
                MessageType = message.type ?? string.Empty,
                Data = data,
                RawDataJson = ((Newtonsoft.Json.Linq.JToken)message.data).ToString(Newtonsoft.Json.Formatting.None)
            }
        });
    }

    private void HandleStock(AIRealtimeMessage message)
    {
        var data = message.ToDataObject<NewsSocketStockData>();
        mArchitecture.SendCommand(new NewsFeedCommand_ApplySocketStock
        {
            Notification = new NewsFeedStockNotification
            {
                MessageId = message.msgid ?? string.Empty,
                MessageType = message.type ?? string.Empty,
                Data = data,
                RawDataJson = ((Newtonsoft.Json.Linq.JToken)message.data).ToString(Newtonsoft.Json.Formatting.None)
            }
        });
    }
}
