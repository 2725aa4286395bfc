/*
 * Holds the latest red dot summary as a map from category name to its entry; each SetSummary
 * replaces the whole map and Clear empties it.
 */
using System;
using System.Collections.Generic;
using QFramework;

public sealed class CollectionRedDotModel : AbstractModel
{
    /// <summary>
    /// Ordinal keys, so category names match case-sensitively.
    /// </summary>
    private readonly Dictionary<string, CollectionRedDotCategory> mCategories =
        new Dictionary<string, CollectionRedDotCategory>(StringComparer.Ordinal);
    public bool HasSummary { get; private set; }
    protected override void OnInit() { }
    /// <summary>
    /// Unknown or null categories read as 0, and negative counts are clamped, so -3 reads as 0.
    /// </summary>
    public int GetUnreadCount(string category) => category != null && mCategories.TryGetValue(category, out CollectionRedDotCategory item) ? Math.Max(0, item.unreadCount) : 0;
    public void SetSummary(CollectionRedDotSummaryData data)
    {
        mCategories.Clear();
        // Null entries and blank category names are skipped, and a repeated category keeps its
        // last entry. HasSummary becomes true even for null data.
        foreach (CollectionRedDotCategory item in data?.categories ?? new List<CollectionRedDotCategory>())
            if (item != null && !string.IsNullOrWhiteSpace(item.category)) mCategories[item.category] = item;
        HasSummary = true;
    }
    public void Clear() { mCategories.Clear(); HasSummary = false; }
}
