/*
 * Serializable payload shapes for realtime news and stock pushes.
 */
using System;

[Serializable]
public class NewsSocketNewsData
{
    /// <summary>
    /// Each value has a camelCase and a snake_case field, so either key spelling in the payload
    /// deserializes; the unused one stays null or 0.
    /// </summary>
    public string batchId;
    public string batch_id;
    public NewsSocketNewsItemData[] items;
    public int totalCount;
    public int total_count;
    public string pushedAt;
    public string pushed_at;
}

[Serializable]
public class NewsSocketNewsItemData
{
    /// <summary>
    /// Items repeat the camelCase/snake_case pairing used by the batch.
    /// </summary>
    public string newsKey;
    public string news_key;
    public string title;
    public string summary;
    public string source;
    public string category;
    public string[] tags;
    public string fetchedAt;
    public string fetched_at;
    public string batchId;
    public string batch_id;
}

[Serializable]
public class NewsSocketStockData
{
    public string pushDate;
    public string push_date;
    public string pushTime;
    public string push_time;
    public string source;
    public string text;
    public string displayUntil;
    public string display_until;
    public string riskNotice;
    public string risk_notice;
}
