/*
 * Flat news-feed item. DateTime cannot be null, so HasDisplayUntil tells whether DisplayUntilLocal
 * holds a value.
 */
using System;

public class NewsFeedItemData
{
    public NewsFeedItemType ItemType;
    public string ItemKey;
    public string Title;
    public string Body;
    public string BatchId;
    public string Warning;
    public int SortIndex;
    public DateTime DisplayUntilLocal;
    public bool HasDisplayUntil;
}
