/*
 * Holds the client-side data for chat skills. SkillChatItemData carries one owned item with an
 * optional expiry string. The extension methods pull expiry and icon values out of inventory and
 * shop DTOs. SkillChatModel keeps the sorted list of owned, unexpired skills and the item id
 * placed in each of the two slots. Callers refresh it through SetOwnedSkills with a UTC time,
 * which filters, sorts and then unequips any slot whose item vanished or expired. Slots store only
 * ids, resolved against the owned list on each lookup, so an id no longer owned reads as an empty
 * slot.
 */
using System;
using System.Collections.Generic;
using QFramework;

/// <summary>
/// 聊天技能物品的最小数据载体。
/// Skill 只关心可展示、可比较的数据，不引入旧作用域或装备物品结构。
/// </summary>
[Serializable]
public class SkillChatItemData
{
    public string ItemId;
    public string DisplayName;
    public string Description;
    public RemoteImageAsset Icon;
    /// <summary>
    /// Must be above zero for SetOwnedSkills to keep the item.
    /// </summary>
    public int Quantity;
    /// <summary>
    /// Free-form expiry text read by TryGetExpiresAtUtc; blank or unparsable text means the item
    /// never expires.
    /// </summary>
    public string ExpiresAt;
    public InventoryItemDto SourceInventoryItem;

    /// <summary>
    /// The item counts as expired from the exact expiry instant onward, since the check is &lt;=,
    /// so an expiry equal to nowUtc already returns true. DateTime comparison ignores Kind, so
    /// nowUtc must really be UTC to line up with the parsed value.
    /// </summary>
    public bool IsExpired(DateTime nowUtc)
    {
        DateTime expiresAtUtc;
        if (!TryGetExpiresAtUtc(out expiresAtUtc))
            return false;

        return expiresAtUtc <= nowUtc;
    }

    /// <summary>
    /// Parses with the current culture. Text without an offset is read as UTC, and text with an
    /// offset is converted to UTC. Null, blank or unparsable text returns false and leaves
    /// default(DateTime).
    /// </summary>
    public bool TryGetExpiresAtUtc(out DateTime expiresAtUtc)
    {
        expiresAtUtc = default(DateTime);
        if (string.IsNullOrWhiteSpace(ExpiresAt))
            return false;

        return DateTime.TryParse(
            ExpiresAt,
            null,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out expiresAtUtc);
    }
}

public struct SkillChatContext
{
    public SkillChatMode Mode;
    public SkillChatSlotType Slot;
    public SkillChatItemData Item;

    public bool HasSkill
    {
        // Requires all three: a non-Normal mode, an attached item, and a non-blank item id. A
        // context with a mode but no item still reports false.
        get { return Mode != SkillChatMode.Normal && Item != null && !string.IsNullOrWhiteSpace(Item.ItemId); }
    }
}

public static class SkillChatDtoExtensions
{
    /// <summary>
    /// Same result as GetEffectiveExpireAt, giving inventory DTOs the same method name that shop
    /// goods DTOs have.
    /// </summary>
    public static string GetSkillExpiresAt(this InventoryItemDto item)
    {
        return GetEffectiveExpireAt(item);
    }

    public static string GetEffectiveExpireAt(this InventoryItemDto item)
    {
        if (item == null)
            return string.Empty;

        // Direct fields are tried before metadata keys. The first non-blank value is returned as
        // is, without parsing. For example, if expireAt is blank and expiresAt holds a value,
        // expiresAt wins even when metadata also has expire_at. The result is an empty string when
        // nothing is set.
        return FirstNonEmpty(
            item.expireAt,
            item.expiresAt,
            item.validUntil,
            item.expireAtSnake,
            item.expiresAtSnake,
            item.validUntilSnake,
            GetMetadataValue(item.metadata, "expireAt"),
            GetMetadataValue(item.metadata, "expiresAt"),
            GetMetadataValue(item.metadata, "validUntil"),
            GetMetadataValue(item.metadata, "expire_at"),
            GetMetadataValue(item.metadata, "expires_at"),
            GetMetadataValue(item.metadata, "valid_until"));
    }

    public static string GetSkillExpiresAt(this ShopCatalogGoodsDto goods)
    {
        if (goods == null)
            return string.Empty;

        // Same search as the inventory version, but expiresAt is tried before expireAt, both among
        // the fields and among the metadata keys. When both are set, the two methods can therefore
        // return different values.
        return FirstNonEmpty(
            goods.expiresAt,
            goods.expireAt,
            goods.validUntil,
            goods.expiresAtSnake,
            goods.expireAtSnake,
            goods.validUntilSnake,
            GetMetadataValue(goods.metadata, "expiresAt"),
            GetMetadataValue(goods.metadata, "expireAt"),
            GetMetadataValue(goods.metadata, "validUntil"),
            GetMetadataValue(goods.metadata, "expires_at"),
            GetMetadataValue(goods.metadata, "expire_at"),
            GetMetadataValue(goods.metadata, "valid_until"));
    }

    /// <summary>
    /// Prefers the dedicated icon field, then the images entries icon, icon_small and thumbnail in
    /// that order. Keys whose value is null are skipped, and the result is null when none is
    /// present.
    /// </summary>
    public static RemoteImageAsset GetPreferredIconAsset(this ShopCatalogGoodsDto goods)
    {
        if (goods == null)
            return null;

        if (goods.icon != null)
            return goods.icon;

        if (goods.images != null)
        {
            RemoteImageAsset icon;
            if (goods.images.TryGetValue("icon", out icon) && icon != null)
                return icon;

            RemoteImageAsset iconSmall;
            if (goods.images.TryGetValue("icon_small", out iconSmall) && iconSmall != null)
                return iconSmall;

            RemoteImageAsset thumbnail;
            if (goods.images.TryGetValue("thumbnail", out thumbnail) && thumbnail != null)
                return thumbnail;
        }

        return null;
    }

    /// <summary>
    /// Whitespace-only strings count as empty and are skipped. The returned value itself is not
    /// trimmed.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        if (values == null)
            return string.Empty;

        for (int i = 0; i < values.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(values[i]))
                return values[i];
        }

        return string.Empty;
    }

    /// <summary>
    /// A missing dictionary, blank key or absent entry yields an empty string. A stored null value
    /// comes back as null, which FirstNonEmpty then skips.
    /// </summary>
    private static string GetMetadataValue(Dictionary<string, string> metadata, string key)
    {
        if (metadata == null || string.IsNullOrWhiteSpace(key))
            return string.Empty;

        string value;
        return metadata.TryGetValue(key, out value) ? value : string.Empty;
    }
}

/// <summary>
/// 技能列表业务模型。
/// 只保存当前业务会话内可用技能，具体贴图与消息展示由聊天层处理。
/// </summary>
public class SkillChatModel : AbstractModel
{
    /// <summary>
    /// Filtered owned skills, kept sorted by CompareSkill and exposed read-only through
    /// OwnedSkills.
    /// </summary>
    private readonly List<SkillChatItemData> mOwnedSkills = new List<SkillChatItemData>();
    /// <summary>
    /// Maps each slot to the item id placed in it. An entry may point at an id no longer in
    /// mOwnedSkills, and the lookups treat that as an empty slot.
    /// </summary>
    private readonly Dictionary<SkillChatSlotType, string> mEquippedSkillIds =
        new Dictionary<SkillChatSlotType, string>();

    protected override void OnInit()
    {
    }

    public IReadOnlyList<SkillChatItemData> OwnedSkills
    {
        get { return mOwnedSkills; }
    }

    /// <summary>
    /// Replaces the whole list rather than merging. With a null input the list ends empty, and the
    /// prune step then unequips every slot.
    /// </summary>
    public void SetOwnedSkills(IEnumerable<SkillChatItemData> skills, DateTime nowUtc)
    {
        mOwnedSkills.Clear();
        if (skills != null)
        {
            foreach (SkillChatItemData skill in skills)
            {
                if (IsValidOwnedSkill(skill, nowUtc))
                    mOwnedSkills.Add(skill);
            }
        }

        // Order matters for display and for duplicate ids: FindOwnedSkill returns whichever
        // duplicate sorts first.
        mOwnedSkills.Sort(CompareSkill);
        // Must run after the list is rebuilt. After this call, no slot keeps an id that is missing
        // from the new list or expired at nowUtc.
        PruneInvalidEquippedSkills(nowUtc);
    }

    /// <summary>
    /// Linear, case-sensitive ordinal search that returns the first match. A blank id returns null.
    /// </summary>
    public SkillChatItemData FindOwnedSkill(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
            return null;

        for (int i = 0; i < mOwnedSkills.Count; i++)
        {
            SkillChatItemData skill = mOwnedSkills[i];
            if (skill != null && string.Equals(skill.ItemId, itemId, StringComparison.Ordinal))
                return skill;
        }

        return null;
    }

    public SkillChatItemData GetEquippedSkill(SkillChatSlotType slot)
    {
        string itemId;
        if (!mEquippedSkillIds.TryGetValue(slot, out itemId))
            return null;

        // A stored id that is no longer owned yields null, so the slot reads as empty while its
        // entry stays in the dictionary until pruned or replaced.
        return FindOwnedSkill(itemId);
    }

    public bool IsSlotEmpty(SkillChatSlotType slot)
    {
        return GetEquippedSkill(slot) == null;
    }

    /// <summary>
    /// Skill1 is checked before Skill2, so when both are empty Skill1 is chosen. When both hold
    /// owned skills it returns false, and the out value is just Skill1 as a placeholder.
    /// </summary>
    public bool TryGetFirstEmptySlot(out SkillChatSlotType slot)
    {
        if (IsSlotEmpty(SkillChatSlotType.Skill1))
        {
            slot = SkillChatSlotType.Skill1;
            return true;
        }

        if (IsSlotEmpty(SkillChatSlotType.Skill2))
        {
            slot = SkillChatSlotType.Skill2;
            return true;
        }

        slot = SkillChatSlotType.Skill1;
        return false;
    }

    /// <summary>
    /// Checks the raw stored ids, not ownership. A slot holding an id that dropped out of the owned
    /// list still reports as equipped here, even though IsSlotEmpty calls that slot empty.
    /// </summary>
    public bool IsEquipped(string itemId, out SkillChatSlotType slot)
    {
        foreach (KeyValuePair<SkillChatSlotType, string> pair in mEquippedSkillIds)
        {
            if (string.Equals(pair.Value, itemId, StringComparison.Ordinal))
            {
                slot = pair.Key;
                return true;
            }
        }

        slot = SkillChatSlotType.Skill1;
        return false;
    }

    /// <summary>
    /// A blank id clears the slot. Otherwise the id is first removed from the other slot, so one
    /// item is never in both. For example, equipping item A into Skill2 while A is in Skill1 leaves
    /// Skill1 empty. The id is not checked against the owned list.
    /// </summary>
    public void Equip(SkillChatSlotType slot, string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            mEquippedSkillIds.Remove(slot);
            return;
        }

        UnequipItemFromOtherSlots(itemId, slot);
        mEquippedSkillIds[slot] = itemId;
    }

    public void Unequip(SkillChatSlotType slot)
    {
        mEquippedSkillIds.Remove(slot);
    }

    /// <summary>
    /// Any slot other than Skill1 maps to Skill2 mode.
    /// </summary>
    public static SkillChatMode SlotToMode(SkillChatSlotType slot)
    {
        return slot == SkillChatSlotType.Skill1 ? SkillChatMode.Skill1 : SkillChatMode.Skill2;
    }

    /// <summary>
    /// Only the Skill1 and Skill2 modes have slots. Normal and Memo return false with Skill1 as the
    /// out value.
    /// </summary>
    public static bool ModeToSlot(SkillChatMode mode, out SkillChatSlotType slot)
    {
        if (mode == SkillChatMode.Skill1)
        {
            slot = SkillChatSlotType.Skill1;
            return true;
        }

        if (mode == SkillChatMode.Skill2)
        {
            slot = SkillChatSlotType.Skill2;
            return true;
        }

        slot = SkillChatSlotType.Skill1;
        return false;
    }

    /// <summary>
    /// Removes the id, compared ordinally, from whichever slot besides currentSlot holds it. The
    /// current slot is left for the caller to overwrite.
    /// </summary>
    private void UnequipItemFromOtherSlots(string itemId, SkillChatSlotType currentSlot)
    {
        if (string.IsNullOrWhiteSpace(itemId))
            return;

        string skill1ItemId;
        if (currentSlot != SkillChatSlotType.Skill1 &&
            mEquippedSkillIds.TryGetValue(SkillChatSlotType.Skill1, out skill1ItemId) &&
            string.Equals(skill1ItemId, itemId, StringComparison.Ordinal))
        {
            mEquippedSkillIds.Remove(SkillChatSlotType.Skill1);
        }

        string skill2ItemId;
        if (currentSlot != SkillChatSlotType.Skill2 &&
            mEquippedSkillIds.TryGetValue(SkillChatSlotType.Skill2, out skill2ItemId) &&
            string.Equals(skill2ItemId, itemId, StringComparison.Ordinal))
        {
            mEquippedSkillIds.Remove(SkillChatSlotType.Skill2);
        }
    }

    private void PruneInvalidEquippedSkills(DateTime nowUtc)
    {
        PruneInvalidEquippedSkill(SkillChatSlotType.Skill1, nowUtc);
        PruneInvalidEquippedSkill(SkillChatSlotType.Skill2, nowUtc);
    }

    /// <summary>
    /// Unequips when the slot is empty, holds an id no longer owned, or holds an expired skill.
    /// Removing an absent key does nothing.
    /// </summary>
    private void PruneInvalidEquippedSkill(SkillChatSlotType slot, DateTime nowUtc)
    {
        SkillChatItemData equipped = GetEquippedSkill(slot);
        if (equipped == null || equipped.IsExpired(nowUtc))
            Unequip(slot);
    }

    /// <summary>
    /// Rejects null items, blank ids, zero or negative quantities and expired items. An item
    /// without a parsable expiry passes.
    /// </summary>
    private static bool IsValidOwnedSkill(SkillChatItemData skill, DateTime nowUtc)
    {
        if (skill == null || string.IsNullOrWhiteSpace(skill.ItemId) || skill.Quantity <= 0)
            return false;

        return !skill.IsExpired(nowUtc);
    }

    /// <summary>
    /// Orders by display name ignoring case, then by item id compared ordinally as a tiebreak. Null
    /// items, names or ids count as empty strings, so a missing name sorts before any non-empty
    /// one.
    /// </summary>
    private static int CompareSkill(SkillChatItemData left, SkillChatItemData right)
    {
        string leftName = left?.DisplayName ?? string.Empty;
        string rightName = right?.DisplayName ?? string.Empty;
        int comparison = string.Compare(leftName, rightName, StringComparison.OrdinalIgnoreCase);
        if (comparison != 0)
            return comparison;

        string leftId = left?.ItemId ?? string.Empty;
        string rightId = right?.ItemId ?? string.Empty;
        return string.Compare(leftId, rightId, StringComparison.Ordinal);
    }
}
