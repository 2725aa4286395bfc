/*
 * Holds the player's usable owned items and a slot-to-item map that is updated optimistically for
 * the travel equipment UI. EquipItem and UnequipItem change the map at once, record a pending
 * change keyed by slot key, and send a command. Events raised by TravelEquipmentSocketSystem then
 * either resync the map from its authoritative slots or roll the slot back to the item it held
 * before the change. After inventory updates and full status messages, pending changes are laid
 * back on top so unconfirmed edits stay visible. Every change ends with a
 * TravelEquipmentStateChangedEvent whose Source names the cause.
 */
using System;
using System.Collections.Generic;
using QFramework;

/// <summary>
/// 装卸状态本地立即生效，装卸命令发给服务器，由服务器回执确认或回滚。
/// </summary>
public class TravelEquipmentSystem : AbstractSystem
{
    /// <summary>
    /// One unconfirmed change. SlotType and TargetItem let it be reapplied after a resync, and
    /// PreviousItem lets it be rolled back on failure.
    /// </summary>
    private sealed class PendingEquipChange
    {
        public TravelEquipSlotType SlotType;
        public string SlotKey;
        public string ItemId;
        public string Action;
        public InventoryItemDto PreviousItem;
        public InventoryItemDto TargetItem;
    }

    // 玩家当前真实由服务器确认的已装备状态。
    private readonly Dictionary<TravelEquipSlotType, InventoryItemDto> mEquippedTravelItems =
        new Dictionary<TravelEquipSlotType, InventoryItemDto>();

    // 客户端本地先发起但服务器还没确认的改动，即使服务端还没发新的装备回执，也要先显示。
    private readonly Dictionary<string, PendingEquipChange> mPendingEquipChanges =
        new Dictionary<string, PendingEquipChange>();

    // 玩家当前真实拥有的可用装备道具列表。
    private readonly List<InventoryItemDto> mOwnedInventoryItems = new List<InventoryItemDto>();

    private IUnRegister mItemChangeResponseUnregister;
    private IUnRegister mItemChangeSubmitFailedUnregister;
    private IUnRegister mItemChangeEntitlementRefreshUnregister;
    private IUnRegister mEquipmentStatusUnregister;

    protected override void OnInit()
    {
        // The status handler discards the event payload because it rereads the socket system's map
        // directly.
        var architecture = ((IBelongToArchitecture)this).GetArchitecture();
        mItemChangeResponseUnregister = architecture.RegisterEvent<TravelItemChangeResponseReceivedEvent>(OnTravelItemChangeResponse);
        mItemChangeSubmitFailedUnregister = architecture.RegisterEvent<TravelItemChangeSubmitFailedEvent>(OnTravelItemChangeSubmitFailed);
        mItemChangeEntitlementRefreshUnregister = architecture.RegisterEvent<TravelItemChangeEntitlementRefreshReceivedEvent>(OnTravelItemChangeEntitlementRefresh);
        mEquipmentStatusUnregister = architecture.RegisterEvent<TravelEquipmentStatusReceivedEvent>(_ => OnTravelEquipmentStatusReceived());
    }

    protected override void OnDeinit()
    {
        mItemChangeResponseUnregister?.UnRegister();
        mItemChangeSubmitFailedUnregister?.UnRegister();
        mItemChangeEntitlementRefreshUnregister?.UnRegister();
        mEquipmentStatusUnregister?.UnRegister();
        // Nulling the handles turns a second OnDeinit call into a no-op through the
        // null-conditional calls above.
        mItemChangeResponseUnregister = null;
        mItemChangeSubmitFailedUnregister = null;
        mItemChangeEntitlementRefreshUnregister = null;
        mEquipmentStatusUnregister = null;
    }

    public void ResetSession()
    {
        // ResetSession and ClearOwnedInventory clear the same three collections; they differ only
        // in the Source they report.
        mEquippedTravelItems.Clear();
        mPendingEquipChanges.Clear();
        mOwnedInventoryItems.Clear();
        NotifyStateChanged("reset_session");
    }

    public void SetOwnedInventoryItems(InventoryItemDto[] items)
    {
        mOwnedInventoryItems.Clear();

        if (items != null)
        {
            for (int i = 0; i < items.Length; i++)
            {
                var itemData = items[i];
                // Drops null items, items with a blank id, and items whose quantity is not
                // positive.
                if (!IsTravelEquipmentItemUsable(itemData))
                {
                    continue;
                }
                mOwnedInventoryItems.Add(itemData);
            }
        }

        // Order matters. The owned list must be filled first, because the sync keeps only ids it
        // can find there. The reapply must come after the sync, which would otherwise overwrite
        // pending edits. Example: with an equip of X pending on food_1 while the server still
        // reports Y, the sync puts Y back and the reapply restores X.
        SyncEquippedSlotsFromSocketSystem();
        ReapplyPendingEquipChanges();

        NotifyStateChanged("inventory_changed");
    }

    public void ClearOwnedInventory()
    {
        mOwnedInventoryItems.Clear();
        mEquippedTravelItems.Clear();
        mPendingEquipChanges.Clear();
        NotifyStateChanged("inventory_cleared");
    }

    public InventoryItemDto GetEquippedItem(TravelEquipSlotType slotType)
    {
        // Returns null when the slot is empty.
        mEquippedTravelItems.TryGetValue(slotType, out var itemData);
        return itemData;
    }

    public bool HasAnyEquippedItem()
    {
        foreach (var equippedItemPair in mEquippedTravelItems)
        {
            var itemData = equippedItemPair.Value;
            if (itemData != null && !string.IsNullOrWhiteSpace(itemData.itemId))
            {
                return true;
            }
        }

        return false;
    }

    public List<InventoryItemDto> GetSelectableItemsForSlot(TravelEquipSlotType slotType)
    {
        // Slot types with no required item type get an empty list.
        if (string.IsNullOrWhiteSpace(GetRequiredItemTypeForSlot(slotType)))
        {
            return new List<InventoryItemDto>();
        }

        var selectableItems = new List<InventoryItemDto>();
        var seenItemIds = new HashSet<string>();
        for (int i = 0; i < mOwnedInventoryItems.Count; i++)
        {
            var itemData = mOwnedInventoryItems[i];
            // The first usable entry for each itemId wins; later duplicates are skipped even if
            // they would match the slot.
            if (!IsTravelEquipmentItemUsable(itemData) || !seenItemIds.Add(itemData.itemId))
            {
                continue;
            }
            // An item already shown in this same slot stays selectable. An item equipped in
            // another slot is hidden, so this list never offers one item for two slots.
            if (!DoesInventoryItemMatchSlot(itemData, slotType) ||
                IsItemEquippedInAnotherSlot(itemData.itemId, slotType))
            {
                continue;
            }
            selectableItems.Add(itemData);
        }

        // Sorted by trimmed display name, ignoring case.
        selectableItems.Sort(CompareInventoryItemsByDisplayName);
        return selectableItems;
    }

    /// <summary>
    /// 装备某个道具：本地立即刷新 slot 状态，装备命令发给服务器供下一轮真实回传。
    /// </summary>
    public bool EquipItem(TravelEquipSlotType slotType, InventoryItemDto itemData)
    {
        if (itemData == null || string.IsNullOrWhiteSpace(itemData.itemId))
        {
            return false;
        }

        string slotKey = ResolveEquipmentSlotKey(slotType);
        // A slot with an unconfirmed change stays locked until a response or a submit failure
        // removes its pending entry.
        if (string.IsNullOrWhiteSpace(slotKey) || HasPendingEquipChange(slotKey))
        {
            return false;
        }

        mEquippedTravelItems.TryGetValue(slotType, out var previousItem);
        // Re-equipping the item already in the slot changes nothing and sends no command. The
        // itemId comparison is case-sensitive.
        if (previousItem != null && string.Equals(previousItem.itemId, itemData.itemId,
                StringComparison.Ordinal))
        {
            return false;
        }

        // Registered before the slot is overwritten, so the previous item is captured for
        // rollback. It is also registered before the command goes out, so responses and submit
        // failures for this slot can find it.
        RegisterPendingEquipChange(slotType, slotKey, itemData.itemId, "equipped", previousItem, itemData);
        ApplyLocalEquipSlotState(slotType, itemData);
        NotifyStateChanged("local_equipped");

        ((IBelongToArchitecture)this).GetArchitecture().SendCommand(new TravelEquipmentCommand_NotifyItemChange
        {
            ItemId = itemData.itemId,
            Action = "equipped",
            Slot = slotKey
        });

        return true;
    }

    /// <summary>
    /// 卸下某个 slot：本地立即清掉，同时把卸装命令发给服务器。
    /// </summary>
    public bool UnequipItem(TravelEquipSlotType slotType)
    {
        // Only a slot holding an item with an id can be unequipped.
        if (!mEquippedTravelItems.TryGetValue(slotType, out var itemData) ||
            itemData == null ||
            string.IsNullOrWhiteSpace(itemData.itemId))
        {
            return false;
        }

        string slotKey = ResolveEquipmentSlotKey(slotType);
        if (string.IsNullOrWhiteSpace(slotKey) || HasPendingEquipChange(slotKey))
        {
            return false;
        }

        var itemId = itemData.itemId;
        // The removed item becomes PreviousItem and TargetItem is null. A reapply therefore keeps
        // the slot empty, and a rollback puts the item back.
        RegisterPendingEquipChange(slotType, slotKey, itemId, "unequipped", itemData, null);
        ApplyLocalEquipSlotState(slotType, null);
        NotifyStateChanged("local_unequipped");

        ((IBelongToArchitecture)this).GetArchitecture().SendCommand(new TravelEquipmentCommand_NotifyItemChange
        {
            ItemId = itemId,
            Action = "unequipped",
            Slot = slotKey
        });
        return true;
    }

    /// <summary>
    /// slot 枚举 -> 槽位 key。
    /// </summary>
    public static string ResolveEquipmentSlotKey(TravelEquipSlotType slotType)
    {
        // Must stay the exact inverse of TryResolveEquipSlotType; for example, Item1 maps to
        // "tool_1" and back. Unknown values give an empty key, which EquipItem and UnequipItem
        // reject.
        switch (slotType)
        {
            case TravelEquipSlotType.Food:
                return "food_1";
            case TravelEquipSlotType.Food2:
                return "food_2";
            case TravelEquipSlotType.Item1:
                return "tool_1";
            case TravelEquipSlotType.Item2:
                return "tool_2";
            case TravelEquipSlotType.Charm:
                return "charm_1";
            default:
                return string.Empty;
        }
    }

    public static string GetRequiredItemTypeForSlot(TravelEquipSlotType slotType)
    {
        // Each type fills two slots except charm. DoesInventoryItemMatchSlot compares items
        // against these values.
        switch (slotType)
        {
            case TravelEquipSlotType.Food:
            case TravelEquipSlotType.Food2:
                return "food";
            case TravelEquipSlotType.Item1:
            case TravelEquipSlotType.Item2:
                return "tool";
            case TravelEquipSlotType.Charm:
                return "charm";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// 服务器确认或拒绝了装卸命令后都要结束本地待确认状态。
    /// - 成功：服务器已经是真相了，推 status 消息会修正真实 slot。
    /// - 失败：把本地表现回滚到这个 slot 发生前的状态。
    /// </summary>
    private void OnTravelItemChangeResponse(TravelItemChangeResponseReceivedEvent e)
    {
        // A response without a slot cannot be matched to a pending change and is ignored.
        if (string.IsNullOrWhiteSpace(e.Slot))
        {
            return;
        }

        // The socket system updates its map before raising this event, so the resync below already
        // reads the new slot contents. A failed response with no pending change needs no action.
        if (!mPendingEquipChanges.TryGetValue(e.Slot, out var pendingChange))
        {
            // 没有本地待确认的改动，说明服务端主动送下来一条新装备回执。兜底刷新。
            if (e.Success)
            {
                SyncEquippedSlotsFromSocketSystem();
                NotifyStateChanged("remote_response");
            }
            return;
        }

        // Removing the entry first unlocks the slot for new edits, whatever the outcome.
        mPendingEquipChanges.Remove(e.Slot);

        if (e.Success)
        {
            // The confirmed slot takes whatever the socket map holds. If that item id is not in
            // the owned list, the slot ends up empty locally.
            SyncEquippedSlotsFromSocketSystem();
            NotifyStateChanged("remote_success");
        }
        else
        {
            // PreviousItem may be null, in which case the rollback leaves the slot empty.
            RollbackPendingEquipChange(pendingChange);
            NotifyStateChanged("remote_failed");
        }
    }

    private void OnTravelItemChangeSubmitFailed(TravelItemChangeSubmitFailedEvent e)
    {
        // These events carry the slot that was passed to NotifyItemChange. Without a slot or a
        // matching pending entry, nothing is rolled back.
        if (string.IsNullOrWhiteSpace(e.Slot))
        {
            return;
        }

        if (!mPendingEquipChanges.TryGetValue(e.Slot, out var pendingChange))
        {
            return;
        }

        mPendingEquipChanges.Remove(e.Slot);
        RollbackPendingEquipChange(pendingChange);
        NotifyStateChanged("submit_failed");
    }

    /// <summary>
    /// 收到权威装备状态消息后，本地缓存要无条件跟随。
    /// </summary>
    private void OnTravelEquipmentStatusReceived()
    {
        SyncEquippedSlotsFromSocketSystem();
        ReapplyPendingEquipChanges();
        NotifyStateChanged("remote_status");
    }

    private void OnTravelItemChangeEntitlementRefresh(TravelItemChangeEntitlementRefreshReceivedEvent e)
    {
        // Only forwards a state change. A Reason of "x" gives the Source "travel_item_change_x",
        // and a null Reason gives "travel_item_change_".
        NotifyStateChanged("travel_item_change_" + (e.Reason ?? string.Empty));
    }

    /// <summary>
    /// 从 TravelEquipmentSocketSystem 拿出最新的 slot -> itemId，重建本地装备对象。
    /// </summary>
    private void SyncEquippedSlotsFromSocketSystem()
    {
        var socketSystem = this.GetSystem<TravelEquipmentSocketSystem>();
        // Without the socket system, the local map is left exactly as it was rather than cleared.
        if (socketSystem == null)
        {
            return;
        }

        // Rebuilt from scratch, so local edits vanish here unless the caller reapplies the pending
        // changes afterwards.
        mEquippedTravelItems.Clear();

        foreach (var pair in socketSystem.EquippedSlots)
        {
            if (!TryResolveEquipSlotType(pair.Key, out var slotType))
            {
                continue;
            }

            var slotData = pair.Value;
            if (slotData == null || slotData.IsEmpty || string.IsNullOrWhiteSpace(slotData.ItemId))
            {
                continue;
            }

            // An item the server reports but the owned list lacks, for example one with zero
            // quantity, leaves the slot empty.
            var itemData = FindOwnedInventoryItem(slotData.ItemId);
            if (itemData != null)
            {
                mEquippedTravelItems[slotType] = itemData;
            }
        }
    }

    /// <summary>
    /// 当背包或者服务器回执刚覆盖掉本地状态后，把还没收到服务器确认的 pending 改动再盖上去。
    /// 保证玩家刚装卸完就能立刻看到，不会被中途的刷新回退。
    /// </summary>
    private void ReapplyPendingEquipChanges()
    {
        foreach (var pendingPair in mPendingEquipChanges)
        {
            var pendingChange = pendingPair.Value;
            if (pendingChange == null)
            {
                continue;
            }

            // A pending unequip has a null TargetItem, so applying it removes the slot's key.
            ApplyLocalEquipSlotState(pendingChange.SlotType, pendingChange.TargetItem);
        }
    }

    private bool HasPendingEquipChange(string slotKey)
    {
        return !string.IsNullOrWhiteSpace(slotKey) && mPendingEquipChanges.ContainsKey(slotKey);
    }

    private void RegisterPendingEquipChange(TravelEquipSlotType slotType, string slotKey, string itemId, string action,
        InventoryItemDto previousItem, InventoryItemDto targetItem)
    {
        if (string.IsNullOrWhiteSpace(slotKey))
        {
            return;
        }

        // The indexer replaces any existing entry for the same slot key.
        mPendingEquipChanges[slotKey] = new PendingEquipChange
        {
            SlotType = slotType,
            SlotKey = slotKey,
            ItemId = itemId,
            Action = action,
            PreviousItem = previousItem,
            TargetItem = targetItem
        };
    }

    private void RollbackPendingEquipChange(PendingEquipChange pendingChange)
    {
        if (pendingChange == null)
        {
            return;
        }

        ApplyLocalEquipSlotState(pendingChange.SlotType, pendingChange.PreviousItem);
    }

    /// <summary>
    /// 只改本地表现，不涉及 socket：真正装卸的持久化由服务器回传走。
    /// </summary>
    private void ApplyLocalEquipSlotState(TravelEquipSlotType slotType, InventoryItemDto itemData)
    {
        // A null or blank item removes the key instead of storing an empty entry, which keeps
        // GetEquippedItem and HasAnyEquippedItem consistent.
        if (itemData == null || string.IsNullOrWhiteSpace(itemData.itemId))
        {
            mEquippedTravelItems.Remove(slotType);
            return;
        }

        mEquippedTravelItems[slotType] = itemData;
    }

    private InventoryItemDto FindOwnedInventoryItem(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return null;
        }

        for (int i = 0; i < mOwnedInventoryItems.Count; i++)
        {
            var itemData = mOwnedInventoryItems[i];
            // Returns the first entry whose id matches, using a case-sensitive comparison.
            if (itemData != null && string.Equals(itemData.itemId, itemId, StringComparison.Ordinal))
            {
                return itemData;
            }
        }
        return null;
    }

    private bool IsItemEquippedInAnotherSlot(string itemId, TravelEquipSlotType currentSlot)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return false;
        }

        foreach (var equippedPair in mEquippedTravelItems)
        {
            // The slot being edited is skipped, so its own item never counts as equipped
            // elsewhere.
            if (equippedPair.Key == currentSlot)
            {
                continue;
            }

            var itemData = equippedPair.Value;
            if (itemData != null && string.Equals(itemData.itemId, itemId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryResolveEquipSlotType(string slotKey, out TravelEquipSlotType slotType)
    {
        // Also set when the method returns false, so callers must check the return value before
        // using slotType.
        slotType = TravelEquipSlotType.Food;
        if (string.IsNullOrWhiteSpace(slotKey))
        {
            return false;
        }

        if (slotKey == "food_1") { slotType = TravelEquipSlotType.Food; return true; }
        if (slotKey == "food_2") { slotType = TravelEquipSlotType.Food2; return true; }
        if (slotKey == "tool_1") { slotType = TravelEquipSlotType.Item1; return true; }
        if (slotKey == "tool_2") { slotType = TravelEquipSlotType.Item2; return true; }
        if (slotKey == "charm_1") { slotType = TravelEquipSlotType.Charm; return true; }
        return false;
    }

    private static int CompareInventoryItemsByDisplayName(InventoryItemDto left, InventoryItemDto right)
    {
        // Null items and blank names compare as empty strings and sort first. For example, "
        // apple" and "Banana" order as apple, then Banana.
        string leftName = left != null && !string.IsNullOrWhiteSpace(left.displayName)
            ? left.displayName.Trim()
            : string.Empty;
        string rightName = right != null && !string.IsNullOrWhiteSpace(right.displayName)
            ? right.displayName.Trim()
            : string.Empty;
        return string.Compare(leftName, rightName, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsTravelEquipmentItemUsable(InventoryItemDto itemData)
    {
        return itemData != null &&
               !string.IsNullOrWhiteSpace(itemData.itemId) &&
               itemData.quantity > 0;
    }

    private static bool DoesInventoryItemMatchSlot(InventoryItemDto itemData, TravelEquipSlotType slotType)
    {
        if (itemData == null || string.IsNullOrWhiteSpace(itemData.itemType))
        {
            return false;
        }

        string requiredItemType = GetRequiredItemTypeForSlot(slotType);
        // The comparison trims and ignores case, so an itemType of " Food " fits both food slots.
        return !string.IsNullOrWhiteSpace(requiredItemType) &&
               string.Equals(itemData.itemType.Trim(), requiredItemType, StringComparison.OrdinalIgnoreCase);
    }

    private void NotifyStateChanged(string source)
    {
        // A null source becomes an empty string.
        this.SendEvent<TravelEquipmentStateChangedEvent>(new TravelEquipmentStateChangedEvent
        {
            Source = source ?? string.Empty
        });
    }
}
