/*
 * Keeps the client's copy of the inventory list as private clones of the server items.
 * ReplaceItems loads a fresh list, and TryApplyRemainingQuantity patches one entry after an item
 * is used. Reads go through GetItemsSnapshot, which clones again, so no caller can change stored
 * items in place. HasData separates "loaded, possibly empty" from "never loaded or cleared".
 */
using System;
using System.Collections.Generic;
using QFramework;

public class InventoryModel : AbstractModel
{
    private readonly List<InventoryItemDto> mItems = new List<InventoryItemDto>();

    /// <summary>
    /// Builds a full new snapshot on every access, so store it in a local when reading it more than
    /// once.
    /// </summary>
    public IReadOnlyList<InventoryItemDto> Items => GetItemsSnapshot();
    public bool HasData { get; private set; }

    protected override void OnInit()
    {
    }

    /// <summary>
    /// Null entries and entries with a blank itemId are dropped. Duplicates are kept, but lookups
    /// only reach the first one. HasData becomes true even for a null or empty array.
    /// </summary>
    public void ReplaceItems(InventoryItemDto[] items)
    {
        mItems.Clear();
        if (items != null)
        {
            foreach (var item in items)
            {
                if (item != null && !string.IsNullOrWhiteSpace(item.itemId))
                {
                    mItems.Add(CloneItem(item));
                }
            }
        }

        HasData = true;
    }

    public void Clear()
    {
        mItems.Clear();
        HasData = false;
    }

    public bool TryApplyRemainingQuantity(string itemId, int remainingQuantity)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return false;
        }

        int index = FindItemIndexById(itemId);
        if (index < 0)
        {
            return false;
        }

        // Keeps the entry while anything remains. Remaining 0 with virtualQuantity 2 sets quantity
        // to 0 and keeps the entry; remaining 0 with virtualQuantity 0 removes it. Both paths
        // return true, so false only means a blank or unknown id.
        if (remainingQuantity > 0 || mItems[index].virtualQuantity > 0)
        {
            mItems[index].quantity = remainingQuantity;
            return true;
        }

        mItems.RemoveAt(index);
        return true;
    }

    public bool TryGetQuantity(string itemId, out int quantity)
    {
        quantity = 0;
        int index = FindItemIndexById(itemId);
        if (index < 0)
        {
            return false;
        }

        // Reports quantity only, without virtualQuantity.
        quantity = mItems[index].quantity;
        return true;
    }

    public InventoryItemDto[] GetItemsSnapshot()
    {
        var snapshot = new InventoryItemDto[mItems.Count];
        for (int index = 0; index < mItems.Count; ++index)
        {
            snapshot[index] = CloneItem(mItems[index]);
        }
        return snapshot;
    }

    private int FindItemIndexById(string itemId)
    {
        for (int index = 0; index < mItems.Count; ++index)
        {
            var item = mItems[index];
            // Ordinal, case-sensitive match; the first matching entry wins.
            if (item != null && string.Equals(item.itemId, itemId, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Any field added to InventoryItemDto must be copied here, or it is lost on both load and
    /// snapshot. reddot and metadata are rebuilt, with reddot keeping only its id; itemIcon and
    /// preview are assigned as they are.
    /// </summary>
    private static InventoryItemDto CloneItem(InventoryItemDto source)
    {
        if (source == null)
        {
            return null;
        }

        return new InventoryItemDto
        {
            itemId = source.itemId,
            displayName = source.displayName,
            nameId = source.nameId,
            descriptionId = source.descriptionId,
            obtainedLocationId = source.obtainedLocationId,
            description = source.description,
            displayDescription = source.displayDescription,
            itemIcon = source.itemIcon,
            itemType = source.itemType,
            category = source.category,
            preview = source.preview,
            obtainedAt = source.obtainedAt,
            obtainedLocation = source.obtainedLocation,
            reddot = source.reddot != null
                ? new ItemRedDotRef { id = source.reddot.id }
                : null,
            consumable = source.consumable,
            affinityExp = source.affinityExp,
            unlockAffinityLevel = source.unlockAffinityLevel,
            quantity = source.quantity,
            virtualQuantity = source.virtualQuantity,
            owned = source.owned,
            source = source.source,
            monthlyUnlocked = source.monthlyUnlocked,
            available = source.available,
            unavailableReason = source.unavailableReason,
            locked = source.locked,
            expiresAt = source.expiresAt,
            expiresAtSnake = source.expiresAtSnake,
            expireAt = source.expireAt,
            expireAtSnake = source.expireAtSnake,
            validUntil = source.validUntil,
            validUntilSnake = source.validUntilSnake,
            metadata = source.metadata != null ? new Dictionary<string, string>(source.metadata) : null
        };
    }
}
