/*
 * Holds the feed's news items and one optional stock notice, and turns them into a sorted, copied
 * list for display. Each news batch replaces the whole news list, while the stock notice is
 * replaced or cleared on its own. The notice's visibility depends on the clock, so it is checked
 * again on every read. Readers get clones, so changing a returned item never alters the stored
 * data.
 */
using System;
using System.Collections.Generic;
using QFramework;

/// <summary>
/// 右侧动态信息区数据模型。
/// 它只负责存储“早报 / 今日关注”的显示数据，不参与登录、网络或界面切换逻辑。
/// </summary>
public class NewsFeedModel : AbstractModel
{
    private const string StockTitle = "今日关注";
    /// <summary>
    /// Null when no notice is held. After its display time passes the notice is still kept here; it
    /// just stops being visible.
    /// </summary>
    private NewsFeedItemData mStockItem;

    protected override void OnInit()
    {
    }

    /// <summary>
    /// 覆盖当前会话内的全部新闻。
    /// 这里遵循“新批次覆盖旧批次”的约定，不再保留历史累计列表。
    /// </summary>
    public void ApplyNewsBatch(NewsSocketNewsData data)
    {
        // A null payload or a null items list is ignored and keeps the previous batch. ApplyStock,
        // by contrast, clears its notice on null.
        if (data == null || data.items == null)
        {
            return;
        }

        mNewsItems.Clear();
        var batchId = ResolveString(data.batchId, data.batch_id);
        for (var i = 0; i < data.items.Length; i++)
        {
            var item = data.items[i];
            // Entries without a title are dropped, but SortIndex keeps the original array
            // position. For example, titles A, blank, C store indexes 0 and 2.
            if (item == null || string.IsNullOrWhiteSpace(item.title))
            {
                continue;
            }

            mNewsItems.Add(new NewsFeedItemData
            {
                ItemType = NewsFeedItemType.News,
                ItemKey = ResolveString(item.newsKey, item.news_key, item.title),
                Title = item.title.Trim(),
                Body = ResolveString(item.summary),
                BatchId = ResolveString(item.batchId, item.batch_id, batchId),
                Warning = string.Empty,
                SortIndex = i
            });
        }
    }

    /// <summary>
    /// 记录“今日关注”，仅保留最近的一条今日数据。
    /// </summary>
    public void ApplyStock(NewsSocketStockData data)
    {
        // Null data or blank text clears the notice instead of leaving the old one in place.
        if (data == null || string.IsNullOrWhiteSpace(data.text))
        {
            mStockItem = null;
            return;
        }

        var pushDate = ResolveString(data.pushDate, data.push_date);
        var pushTime = ResolveString(data.pushTime, data.push_time);
        var displayUntil = ResolveString(data.displayUntil, data.display_until);
        // A missing or unparseable display-until value yields DateTime.MinValue, which leaves
        // HasDisplayUntil false and keeps the notice hidden.
        var parsedDisplayUntil = ResolveDisplayUntil(pushDate, displayUntil);

        mStockItem = new NewsFeedItemData
        {
            ItemType = NewsFeedItemType.Stock,
            ItemKey = "stock_" + pushDate + "_" + pushTime,
            Title = StockTitle,
            Body = data.text.Trim(),
            BatchId = BuildStockBatchId(pushDate, pushTime),
            Warning = ResolveString(data.riskNotice, data.risk_notice),
            SortIndex = -1,
            DisplayUntilLocal = parsedDisplayUntil,
            HasDisplayUntil = parsedDisplayUntil != DateTime.MinValue
        };
    }

    /// <summary>
    /// 角色切换或重新登录后，新会话不能继续展示上一轮 WebSocket 累积的新闻。
    /// </summary>
    public void ResetSession()
    {
        mNewsItems.Clear();
        mStockItem = null;
    }

    public bool HasVisibleItems()
    {
        if (IsStockVisible(mStockItem))
        {
            return true;
        }

        return mNewsItems.Count > 0;
    }

    public NewsFeedItemData[] GetVisibleItemsSnapshot()
    {
        var result = new List<NewsFeedItemData>(mNewsItems.Count + 1);
        if (IsStockVisible(mStockItem))
        {
            result.Add(CloneItem(mStockItem));
        }

        for (var i = 0; i < mNewsItems.Count; i++)
        {
            result.Add(CloneItem(mNewsItems[i]));
        }

        result.Sort(CompareItems);
        return result.ToArray();
    }

    /// <summary>
    /// Stock comes before news whatever the other fields hold. Between news items the larger
    /// BatchId comes first, so b2 is placed before b1. Within one batch the lower SortIndex comes
    /// first. Null BatchIds compare as empty and so sort last.
    /// </summary>
    private static int CompareItems(NewsFeedItemData a, NewsFeedItemData b)
    {
        if (a.ItemType != b.ItemType)
        {
            return a.ItemType == NewsFeedItemType.Stock ? -1 : 1;
        }

        var batchCompare = string.CompareOrdinal(b.BatchId ?? string.Empty, a.BatchId ?? string.Empty);
        if (batchCompare != 0)
        {
            return batchCompare;
        }

        return a.SortIndex.CompareTo(b.SortIndex);
    }

    private static NewsFeedItemData CloneItem(NewsFeedItemData item)
    {
        if (item == null)
        {
            return null;
        }

        return new NewsFeedItemData
        {
            ItemType = item.ItemType,
            ItemKey = item.ItemKey,
            Title = item.Title,
            Body = item.Body,
            BatchId = item.BatchId,
            Warning = item.Warning,
            SortIndex = item.SortIndex,
            DisplayUntilLocal = item.DisplayUntilLocal,
            HasDisplayUntil = item.HasDisplayUntil
        };
    }

    private static bool IsStockVisible(NewsFeedItemData item)
    {
        if (item == null || item.ItemType != NewsFeedItemType.Stock)
        {
            return false;
        }

        if (!item.HasDisplayUntil)
        {
            return false;
        }

        var now = DateTime.Now;
        // The notice is visible only on the same local day as its display-until time, and only
        // until that time. With 18:00 today it shows at 09:00 and is hidden at 18:01. A later day
        // keeps it hidden until that day.
        return now.Date == item.DisplayUntilLocal.Date && now <= item.DisplayUntilLocal;
    }

    private static DateTime ResolveDisplayUntil(string pushDate, string displayUntil)
    {
        if (string.IsNullOrWhiteSpace(displayUntil))
        {
            return DateTime.MinValue;
        }

        var rawValue = displayUntil.Trim();
        // Values containing a dash or a T are first tried as a full date-time. If that parse
        // fails, they fall through to the time-only path below.
        if (rawValue.Contains("-") || rawValue.Contains("T"))
        {
            if (DateTime.TryParse(rawValue, out var directParsed))
            {
                return directParsed;
            }
        }

        // A bare time such as 18:30 is joined to the push date, or to today's local date when none
        // was sent, then parsed with the current culture.
        var datePart = string.IsNullOrWhiteSpace(pushDate) ? DateTime.Now.ToString("yyyy-MM-dd") : pushDate.Trim();
        if (!DateTime.TryParse(datePart + " " + rawValue, out var parsedValue))
        {
            return DateTime.MinValue;
        }

        return parsedValue;
    }

    private static string BuildStockBatchId(string pushDate, string pushTime)
    {
        // Example: a blank date with push time 08:30 gives today's date in yyyy-MM-dd form
        // followed by -0830. A blank time becomes 0000.
        var safeDate = string.IsNullOrWhiteSpace(pushDate) ? DateTime.Now.ToString("yyyy-MM-dd") : pushDate.Trim();
        var safeTime = string.IsNullOrWhiteSpace(pushTime) ? "00:00" : pushTime.Trim();
        return safeDate + "-" + safeTime.Replace(":", string.Empty);
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed, so camelCase, snake_case
    /// and fallback values can be passed in order of preference. Returns empty when none qualifies.
    /// </summary>
    private static string ResolveString(params string[] values)
    {
        if (values == null)
        {
            return string.Empty;
        }

        for (var i = 0; i < values.Length; i++)
        {
            var value = values[i];
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Holds the current batch only; every ApplyNewsBatch that has an items array clears it first.
    /// </summary>
    private readonly List<NewsFeedItemData> mNewsItems = new List<NewsFeedItemData>();
}
