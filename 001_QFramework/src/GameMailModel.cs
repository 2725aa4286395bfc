/*
 * Holds the client-side mail state: the list of entries from the latest list response, a cache of
 * loaded details keyed by ordinal mail id, the summary, and flags for loading, operating, errors,
 * a pending request and the last batch result. Apply replaces the list with a new snapshot and
 * decides, per cached detail, whether to keep it or drop it. ApplyDetail stores one detail and
 * puts it into the list in place of its plain entry. Red-dot references can be cleared by red-dot
 * id across both list and cache. SnapshotVersion increments on each Apply and Reset, so a stored
 * version differs after either call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QFramework;

public class GameMailEntry
{
    public string mailId;
    public string title;
    public string senderName;
    public string sentAt;
    public string receivedAt;
    public string expiresAt;
    public bool hasAttachments;
    public string attachmentStatus;
    public string claimedAt;
    public bool canClaim;
    public bool canDelete;
    public ItemRedDotRef reddot;
}

public sealed class GameMailDetail : GameMailEntry
{
    public string body;
    public string signature;
    public string contentLocale;
    public GameMailAttachment[] attachments;
}

public sealed class GameMailAttachment
{
    public string attachmentId;
    public string assetType;
    public string assetId;
    public string displayName;
    public int quantity;
    public GameMailIcon icon;
}

public sealed class GameMailIcon
{
    public string assetId;
    public string variant;
    public string url;
    public int version;
}
public sealed class GameMailSummary
{
    public int capacity;
    public int mailCount;
    public int claimableCount;
    public int pendingDeliveryCount;
}

public sealed class GameMailList
{
    public string serverTime;
    public GameMailSummary summary;
    public List<GameMailEntry> items;
}

public sealed class GameMailDetailResponse
{
    public string serverTime;
    public GameMailDetail mail;
}

public sealed class GameMailBatch
{
    public string requestId;
    public int requestedCount;
    public int succeededCount;
    public int alreadyProcessedCount;
    public int failedCount;
    public List<GameMailResult> results;
}

public sealed class GameMailResult
{
    public string mailId;
    public string result;
    public string claimId;
    public string claimedAt;
    public string deletedAt;
    public string errorCode;
    public GameMailAttachment[] rewards;
}

public sealed class GameMailPendingRequest
{
    public string RequestId;
    public string Operation;
    public string[] MailIds;
    public bool OnlyIfRead;
}

public sealed class GameMailError
{
    public long Status;
    public string Code;
    public double RetryAfter;
    /// <summary>
    /// Status 0, 429 or any 5xx, or either of the two named codes, counts as retryable; for example
    /// Status 404 with any other code gives false.
    /// </summary>
    public bool CanRetry => Status == 0 || Status == 429 || Status >= 500 ||
        Code == "REQUEST_IN_PROGRESS" || Code == "INVALID_RESPONSE";
}

public sealed class GameMailModel : AbstractModel
{
    private readonly List<GameMailEntry> mItems = new List<GameMailEntry>();
    private readonly Dictionary<string, GameMailDetail> mDetails = new Dictionary<string, GameMailDetail>(StringComparer.Ordinal);

    public IReadOnlyList<GameMailEntry> Items => mItems;
    /// <summary>
    /// The null check comes first because TryGetValue throws on a null key; a null or uncached id
    /// returns null.
    /// </summary>
    public GameMailDetail Detail(string id) => id != null && mDetails.TryGetValue(id, out var m) ? m : null;
    /// <summary>
    /// Linear search using ordinary string equality; returns null when no entry matches.
    /// </summary>
    public GameMailEntry Find(string id) => mItems.Find(m => m.mailId == id);
    public GameMailSummary Summary { get; internal set; }
    public int SnapshotVersion { get; private set; }
    public bool HasSnapshot { get; internal set; }
    public bool Loading { get; internal set; }
    public bool Operating { get; internal set; }
    public string ErrorCode { get; internal set; }
    public GameMailPendingRequest Pending { get; internal set; }
    public GameMailBatch LastResult { get; internal set; }
    public string LastOperation { get; internal set; }
    public bool LastOnlyIfRead { get; internal set; }

    protected override void OnInit()
    {
    }

    internal void Apply(GameMailList data)
    {
        SnapshotVersion++;
        // After this step the cache holds only ids that appear in the new list.
        var ids = new HashSet<string>(data.items.Select(mail => mail.mailId), StringComparer.Ordinal);
        // Keys are copied with ToArray so removing entries does not break the enumeration.
        foreach (var id in mDetails.Keys.ToArray()) if (!ids.Contains(id)) mDetails.Remove(id);
        foreach (var item in data.items)
            if (mDetails.TryGetValue(item.mailId, out var detail))
            {
                // A cached detail survives only if every field compared in SameBaseData is
                // unchanged, and then it takes the new red-dot reference; otherwise it is evicted.
                if (SameBaseData(detail, item)) detail.reddot = item.reddot;
                else mDetails.Remove(item.mailId);
            }
        // The list now holds the new plain entries, so any detail objects that ApplyDetail had
        // swapped into the old list are no longer in it.
        mItems.Clear();
        mItems.AddRange(data.items);
        // Newest receivedAt comes first, with ties broken by ordinal mail id; for example, ids
        // "a2" and "a10" received at the same instant sort as "a10" then "a2". Parse throws on a
        // null or malformed timestamp.
        mItems.Sort((a, b) =>
        {
            var c = DateTimeOffset.Parse(b.receivedAt).CompareTo(DateTimeOffset.Parse(a.receivedAt));
            return c != 0 ? c : StringComparer.Ordinal.Compare(a.mailId, b.mailId);
        });
        Summary = data.summary;
        HasSnapshot = true;
    }

    private static bool SameBaseData(GameMailEntry a, GameMailEntry b)
    {
        // Compares ten fields and leaves out mailId and reddot, so a change to the red dot alone
        // does not evict a cached detail.
        return a.title == b.title && a.senderName == b.senderName && a.sentAt == b.sentAt &&
            a.receivedAt == b.receivedAt && a.expiresAt == b.expiresAt && a.hasAttachments == b.hasAttachments &&
            a.attachmentStatus == b.attachmentStatus && a.claimedAt == b.claimedAt && a.canClaim == b.canClaim &&
            a.canDelete == b.canDelete;
    }
    internal void InvalidateDetail(string id) => mDetails.Remove(id);

    internal void ApplyDetail(GameMailDetail detail)
    {
        // Overwrites any cached detail for the id. If the id is in the list, the list entry
        // becomes this same instance, so later red-dot changes show in both places; otherwise only
        // the cache changes.
        mDetails[detail.mailId] = detail;
        var index = mItems.FindIndex(m => m.mailId == detail.mailId);
        if (index >= 0) mItems[index] = detail;
    }

    internal void ClearDots(IReadOnlyList<string> ids)
    {
        // The ids are red-dot ids matched against reddot.id, not mail ids; each match has its
        // reddot set to null in both the list and the cache.
        var remove = new HashSet<string>(ids, StringComparer.Ordinal);
        foreach (var mail in mItems) if (mail.reddot != null && remove.Contains(mail.reddot.id)) mail.reddot = null;
        foreach (var detail in mDetails.Values) if (detail.reddot != null && remove.Contains(detail.reddot.id)) detail.reddot = null;
    }

    internal void Remove(string id)
    {
        // Drops the mail from both the list and the detail cache; an unknown id changes nothing.
        mItems.RemoveAll(m => m.mailId == id);
        mDetails.Remove(id);
    }

    internal void Reset()
    {
        mItems.Clear();
        mDetails.Clear();
        Summary = null;
        // The version is incremented as well, so it differs from any value read before the reset.
        Loading = Operating = HasSnapshot = false;
        ErrorCode = null;
        Pending = null;
        LastResult = null;
        LastOperation = null;
        SnapshotVersion++;
    }

}
