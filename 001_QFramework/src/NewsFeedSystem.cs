/*
 * Sits between incoming feed data and the model. Bootstrap and socket paths each write into
 * NewsFeedModel, then broadcast a NewsFeedUpdatedEvent carrying a fresh sorted snapshot. It also
 * watches the confirmed content locale. After a real locale change while a user is logged in, it
 * empties the feed and asks the bootstrap system to load it again.
 */
using QFramework;

/// <summary>
/// 右侧动态信息区业务系统。
/// 负责处理 WebSocket 推送和 bootstrap 数据进入界面前的整理逻辑。
/// </summary>
public class NewsFeedSystem : AbstractSystem
{
    private NewsFeedModel mModel;
    private IUnRegister mLocaleSubscription;
    /// <summary>
    /// The last confirmed locale seen. It is null until one is initialized, and goes back to null
    /// whenever the locale becomes uninitialized.
    /// </summary>
    private string mContentLocale;

    protected override void OnInit()
    {
        mModel = this.GetModel<NewsFeedModel>();
        mLocaleSubscription = this.RegisterEvent<ContentLocaleChangedEvent>(_ =>
        {
            var confirmedLocale = this.GetModel<ContentLocaleModel>().Confirmed;
            if (confirmedLocale == null || !confirmedLocale.Initialized)
            {
                mContentLocale = null;
                return;
            }

            if (mContentLocale == confirmedLocale.ContentLocale)
            {
                return;
            }

            // The first initialized locale is only recorded. A refresh happens only on a switch
            // from one known locale to another while a user is logged in.
            var shouldRefresh = mContentLocale != null;
            mContentLocale = confirmedLocale.ContentLocale;
            if (shouldRefresh && this.GetModel<AccountSessionModel>().IsLoggedIn)
            {
                ResetSession();
                this.GetSystem<ClientBootstrapSystem>().RequestBootstrap(true);
            }
        });
    }

    protected override void OnDeinit()
    {
        mLocaleSubscription?.UnRegister();
    }

    public void ApplyBootstrapNews(NewsSocketNewsData data)
    {
        ApplyNews(data, "client_bootstrap", "client.bootstrap");
    }

    public void ApplyBootstrapStock(NewsSocketStockData data)
    {
        ApplyStock(data, "client_bootstrap", "client.bootstrap");
    }

    /// <summary>
    /// Applies whichever parts are non-null and sends one combined update event. With both null
    /// nothing changes and no event is sent.
    /// </summary>
    public void ApplyBootstrapSnapshot(NewsSocketNewsData newsData, NewsSocketStockData stockData)
    {
        var changed = false;
        if (newsData != null)
        {
            mModel.ApplyNewsBatch(newsData);
            changed = true;
        }

        if (stockData != null)
        {
            mModel.ApplyStock(stockData);
            changed = true;
        }

        if (!changed)
        {
            return;
        }

        SendUpdatedEvent("client_bootstrap");
    }

    public void ApplySocketNews(NewsFeedNewsNotification notification)
    {
        if (notification == null || notification.Data == null || notification.Data.items == null)
        {
            return;
        }

        ApplyNews(notification.Data, "socket_news", notification.MessageId);
    }

    public void ApplySocketStock(NewsFeedStockNotification notification)
    {
        if (notification == null)
        {
            return;
        }

        // A null Data still reaches the model, which then clears the stock notice.
        ApplyStock(notification.Data, "socket_stock", notification.MessageId);
    }

    public void ResetSession()
    {
        mModel.ResetSession();
        SendUpdatedEvent("reset_session");
    }

    public bool HasVisibleItems()
    {
        return mModel.HasVisibleItems();
    }

    public NewsFeedItemData[] GetVisibleItemsSnapshot()
    {
        return mModel.GetVisibleItemsSnapshot();
    }

    private void ApplyNews(NewsSocketNewsData data, string source, string traceId)
    {
        mModel.ApplyNewsBatch(data);
        SendUpdatedEvent(source);
    }

    private void ApplyStock(NewsSocketStockData data, string source, string traceId)
    {
        mModel.ApplyStock(data);
        SendUpdatedEvent(source);
    }

    /// <summary>
    /// The event is sent even when the model ignored the input, so listeners always receive the
    /// current snapshot.
    /// </summary>
    private NewsFeedItemData[] SendUpdatedEvent(string source)
    {
        var items = mModel.GetVisibleItemsSnapshot();
        this.SendEvent(new NewsFeedUpdatedEvent
        {
            Source = source,
            Items = items
        });
        return items;
    }
}
