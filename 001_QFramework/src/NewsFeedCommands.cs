/*
 * Commands that forward a realtime news or stock notification unchanged to the matching
 * NewsFeedSystem method.
 */
using QFramework;

public class NewsFeedCommand_ApplySocketNews : AbstractCommand
{
    public NewsFeedNewsNotification Notification;

    protected override void OnExecute()
    {
        this.GetSystem<NewsFeedSystem>().ApplySocketNews(Notification);
    }
}

public class NewsFeedCommand_ApplySocketStock : AbstractCommand
{
    public NewsFeedStockNotification Notification;

    protected override void OnExecute()
    {
        this.GetSystem<NewsFeedSystem>().ApplySocketStock(Notification);
    }
}
