/*
 * Keeps a slot-key to slot-data map that mirrors server equipment messages and turns incoming
 * notifications into framework events. Full status messages and client bootstrap data each replace
 * the whole map, item-change responses patch one slot, and entitlement refreshes are only
 * forwarded. Outgoing item changes go through NotifyItemChange, which hands them to AIChatSystem
 * and then raises either a submitted or a submit-failed event. The map is written before the
 * matching event is sent, so a listener that reads EquippedSlots while handling the event already
 * sees the new state.
 */
using System;
using System.Collections.Generic;
using QFramework;

public class TravelEquipmentSocketSystem : AbstractSystem
{
    /// <summary>
    /// Keyed by the server's slot key, such as "food_1". Status messages can store null values
    /// here, so every reader has to check for null.
    /// </summary>
    private readonly Dictionary<string, TravelEquipmentSlotDto> mEquippedSlots =
        new Dictionary<string, TravelEquipmentSlotDto>();

    public IReadOnlyDictionary<string, TravelEquipmentSlotDto> EquippedSlots => mEquippedSlots;

    protected override void OnInit()
    {
    }

    /// <summary>
    /// 收到权威旅行装备同步，统一更新 slot -> itemId 映射。
    /// </summary>
    public void ApplyEquipmentStatus(TravelEquipmentStatusNotification notification)
    {
        // A null notification leaves the map untouched and sends no event. A notification whose
        // Slots is null instead empties the map and still notifies.
        if (notification == null)
        {
            return;
        }

        // Clearing first makes any slot that is missing from the message count as unequipped, so
        // no stale entry survives.
        mEquippedSlots.Clear();
        if (notification.Slots != null)
        {
            foreach (var slotPair in notification.Slots)
            {
                mEquippedSlots[slotPair.Key] = slotPair.Value;
            }
        }

        NotifyEquipmentStatusChanged(notification.MessageId ?? string.Empty);
    }

    /// <summary>
    /// 客户端 bootstrap 只携带 slot + itemId。
    /// </summary>
    public void ApplyBootstrapEquipmentStatus(ClientBootstrapTravelEquipmentStatusData equipmentStatusData)
    {
        // Unlike the server path, null bootstrap data still clears every slot and raises the event
        // with the fixed id "client_bootstrap".
        mEquippedSlots.Clear();

        if (equipmentStatusData?.slots != null)
        {
            for (int i = 0; i < equipmentStatusData.slots.Length; i++)
            {
                var slotData = equipmentStatusData.slots[i];
                // Entries without a slot name are dropped. If a slot name repeats, the last entry
                // in the array wins.
                if (slotData == null || string.IsNullOrWhiteSpace(slotData.slot))
                {
                    continue;
                }

                var itemId = slotData.itemId ?? string.Empty;
                // A blank or null itemId becomes an explicit empty slot, so TryGetEquippedItemId
                // returns false for that slot.
                mEquippedSlots[slotData.slot] = string.IsNullOrWhiteSpace(itemId)
                    ? new TravelEquipmentSlotDto
                    {
                        IsEmpty = true
                    }
                    : new TravelEquipmentSlotDto
                    {
                        ItemId = itemId,
                        IsEmpty = false
                    };
            }
        }

        NotifyEquipmentStatusChanged("client_bootstrap");
    }

    private void NotifyEquipmentStatusChanged(string messageId)
    {
        this.SendEvent<TravelEquipmentStatusReceivedEvent>(new TravelEquipmentStatusReceivedEvent
        {
            MessageId = messageId ?? string.Empty
        });
    }

    /// <summary>
    /// 收到装卸回执，成功时同步更新本地槽位映射。
    /// </summary>
    public void ApplyItemChangeResponse(TravelItemChangeResponseNotification notification)
    {
        if (notification == null)
        {
            return;
        }

        // Only a successful response that names a slot changes the map. "unequipped" empties the
        // slot. Any other action stores the item only when ItemId is not blank; otherwise the slot
        // is left as it was.
        if (notification.Success && !string.IsNullOrWhiteSpace(notification.Slot))
        {
            if (notification.Action == "unequipped")
            {
                mEquippedSlots[notification.Slot] = new TravelEquipmentSlotDto { IsEmpty = true };
            }
            else if (!string.IsNullOrWhiteSpace(notification.ItemId))
            {
                mEquippedSlots[notification.Slot] = new TravelEquipmentSlotDto
                {
                    ItemId = notification.ItemId,
                    IsEmpty = false
                };
            }
        }

        // Sent for failures and blank slots too, with every null turned into an empty string, so
        // listeners see each response and can settle or roll back their pending changes.
        this.SendEvent<TravelItemChangeResponseReceivedEvent>(new TravelItemChangeResponseReceivedEvent
        {
            MessageId = notification.MessageId ?? string.Empty,
            Success = notification.Success,
            ItemId = notification.ItemId ?? string.Empty,
            Action = notification.Action ?? string.Empty,
            Slot = notification.Slot ?? string.Empty
        });
    }

    public void ApplyItemChangeEntitlementRefresh(TravelItemChangeEntitlementNotification notification)
    {
        if (notification == null)
        {
            return;
        }

        // The map is not touched here. Null id lists are replaced by empty arrays, so handlers can
        // iterate without null checks.
        this.SendEvent<TravelItemChangeEntitlementRefreshReceivedEvent>(new TravelItemChangeEntitlementRefreshReceivedEvent
        {
            MessageId = notification.MessageId ?? string.Empty,
            Reason = notification.Reason ?? string.Empty,
            RemovedItemIds = notification.RemovedItemIds ?? Array.Empty<string>(),
            CurrentItemIds = notification.CurrentItemIds ?? Array.Empty<string>(),
            ChangedAt = notification.ChangedAt
        });
    }

    public void NotifyItemChange(string itemId, string action, string slot)
    {
        // A blank item or action returns silently with no event at all. An unknown action or a
        // failed send raises a submit-failed event instead.
        if (string.IsNullOrWhiteSpace(itemId) || string.IsNullOrWhiteSpace(action))
        {
            return;
        }

        if (action != "equipped" && action != "unequipped")
        {
            NotifyItemChangeSubmitFailed(itemId, action, slot);
            return;
        }

        var chatSystem = this.GetSystem<AIChatSystem>();
        // A missing AIChatSystem, or SendTravelItemChange returning false, counts as a failed
        // submission. The slot value is not validated on this path.
        if (chatSystem == null || !chatSystem.SendTravelItemChange(itemId, action, slot))
        {
            NotifyItemChangeSubmitFailed(itemId, action, slot);
            return;
        }

        this.SendEvent<TravelItemChangeSubmittedEvent>(new TravelItemChangeSubmittedEvent
        {
            ItemId = itemId,
            Action = action,
            Slot = slot ?? string.Empty
        });
    }

    private void NotifyItemChangeSubmitFailed(string itemId, string action, string slot)
    {
        this.SendEvent<TravelItemChangeSubmitFailedEvent>(new TravelItemChangeSubmitFailedEvent
        {
            ItemId = itemId ?? string.Empty,
            Action = action ?? string.Empty,
            Slot = slot ?? string.Empty
        });
    }

    /// <summary>
    /// 从 mEquippedSlots 里取某个 slot 当前实际装备的 itemId，只能从服务器权威状态取值。
    /// </summary>
    public bool TryGetEquippedItemId(string slotKey, out string itemId)
    {
        // Set before any early return, so callers always receive a non-null string. The method
        // returns true only when the slot holds a non-blank id.
        itemId = string.Empty;
        if (string.IsNullOrWhiteSpace(slotKey))
        {
            return false;
        }

        if (!mEquippedSlots.TryGetValue(slotKey, out var slotData) || slotData == null || slotData.IsEmpty)
        {
            return false;
        }

        itemId = slotData.ItemId ?? string.Empty;
        return !string.IsNullOrWhiteSpace(itemId);
    }
}
