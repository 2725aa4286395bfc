/*
 * Stores the latest skill list and slot snapshot from the server, plus a local record of the
 * active skill session and the selected chat mode. Expiry is computed locally: each skill carries
 * a remaining-seconds count captured at fetch time, and the client Unix time of that fetch is kept
 * so later reads subtract the elapsed time. A full refresh replaces both lists, while a slot
 * update merges by slot index. Both then ensure slots 0 and 1 exist and drop the active session if
 * its skill is gone or expired. IsLoading and CurrentMode are bindable so observers see changes.
 */
using System;
using System.Collections.Generic;
using QFramework;

/// <summary>
/// 技能库和技能槽位运行时模型。
/// 该模型只保存服务端权威数据，不做技能效果处理。
/// </summary>
public class SkillLibraryModel : AbstractModel
{
    /// <summary>
    /// 技能加载中状态。
    /// True 表示当前正在请求技能库接口。
    /// </summary>
    public BindableProperty<bool> IsLoading { get; } = new BindableProperty<bool>(false);

    /// <summary>
    /// 当前服务端返回的技能列表快照。
    /// </summary>
    public IReadOnlyList<SkillLibraryItem> Skills
    {
        get { return mSkills; }
    }

    /// <summary>
    /// 当前服务端返回的技能槽位快照。
    /// </summary>
    public IReadOnlyList<SkillSlotState> Slots
    {
        get { return mSlots; }
    }

    /// <summary>
    /// 当前记录激活的技能 ID。
    /// 只作为本地会话状态，不影响服务端数据。
    /// </summary>
    public string ActiveSessionSkillId { get; private set; } = string.Empty;

    /// <summary>
    /// 当前技能会话剩余秒数。
    /// </summary>
    public long ActiveSessionExpiresInSeconds { get; private set; }

    /// <summary>
    /// 当前输入模式。
    /// </summary>
    public BindableProperty<SkillChatMode> CurrentMode { get; } = new BindableProperty<SkillChatMode>(SkillChatMode.Normal);

    /// <summary>
    /// 服务端时间戳。
    /// </summary>
    public long ServerTime { get; private set; }

    /// <summary>
    /// 技能数据版本。
    /// </summary>
    public long Version { get; private set; }

    /// <summary>
    /// 服务端快照写入本地时的客户端时间。
    /// </summary>
    public long SnapshotClientUnixSeconds { get; private set; }

    /// <summary>
    /// Server order is preserved; entries the DTO conversion rejects are left out.
    /// </summary>
    private readonly List<SkillLibraryItem> mSkills = new List<SkillLibraryItem>();
    /// <summary>
    /// Not sorted; slots merged in later are appended at the end.
    /// </summary>
    private readonly List<SkillSlotState> mSlots = new List<SkillSlotState>();

    public bool HasSkillData
    {
        get { return mSkills.Count > 0 || mSlots.Count > 0; }
    }

    protected override void OnInit()
    {
        // 当前模型无需初始化额外状态。
    }

    public void SetLoading(bool value)
    {
        IsLoading.Value = value;
    }

    public void UpdateFromServerData(SkillListResponseData data)
    {
        // Taken once so every item's snapshot and SnapshotClientUnixSeconds share the same base
        // time.
        long clientUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (data == null)
        {
            // A null payload wipes skills, slots and the active session instead of keeping the
            // previous snapshot.
            ClearAll(clientUnixSeconds);
            return;
        }

        ServerTime = data.ServerTime;
        Version = data.Version;
        SnapshotClientUnixSeconds = clientUnixSeconds;

        mSkills.Clear();
        if (data.Skills != null)
        {
            for (int i = 0; i < data.Skills.Count; i++)
            {
                // DTOs that are null or have a blank skill id come back null and are dropped.
                SkillLibraryItem item = SkillLibraryItem.FromDto(data.Skills[i], clientUnixSeconds);
                if (item != null)
                    mSkills.Add(item);
            }
        }

        mSlots.Clear();
        if (data.Slots != null)
        {
            for (int i = 0; i < data.Slots.Count; i++)
            {
                SkillSlotState slot = SkillSlotState.FromDto(data.Slots[i]);
                if (slot != null)
                    mSlots.Add(slot);
            }
        }

        // Slots 0 and 1 are added empty if the server omitted them, so GetSlot(0) and GetSlot(1)
        // are non-null after a refresh.
        EnsureDefaultSlots();
        // Runs last because it checks the active skill against the freshly replaced list. A
        // session whose skill vanished also resets CurrentMode to Normal.
        PruneActiveSessionIfNeeded();
    }

    /// <summary>
    /// Merges by slot index without touching skills or the snapshot time. A null list is ignored
    /// entirely, which also skips the default-slot and session checks.
    /// </summary>
    public void UpdateSlots(IReadOnlyList<SkillSlotDto> slots)
    {
        if (slots == null)
            return;

        for (int i = 0; i < slots.Count; i++)
            ApplySlotDto(slots[i]);

        EnsureDefaultSlots();
        PruneActiveSessionIfNeeded();
    }

    /// <summary>
    /// Negative durations are clamped to 0. The stored seconds are not counted down afterward.
    /// </summary>
    public void SetActiveSession(string skillId, long expiresInSeconds)
    {
        ActiveSessionSkillId = skillId ?? string.Empty;
        ActiveSessionExpiresInSeconds = Math.Max(0L, expiresInSeconds);
    }

    /// <summary>
    /// Also resets CurrentMode to Normal, so mode observers are notified through the bindable
    /// property.
    /// </summary>
    public void ClearActiveSession()
    {
        ActiveSessionSkillId = string.Empty;
        ActiveSessionExpiresInSeconds = 0L;
        CurrentMode.Value = SkillChatMode.Normal;
    }

    public SkillLibraryItem FindSkill(string skillId)
    {
        if (string.IsNullOrWhiteSpace(skillId))
            return null;

        for (int i = 0; i < mSkills.Count; i++)
        {
            SkillLibraryItem item = mSkills[i];
            if (item != null && string.Equals(item.SkillId, skillId, StringComparison.Ordinal))
                return item;
        }

        return null;
    }

    public SkillSlotState GetSlot(int slotIndex)
    {
        for (int i = 0; i < mSlots.Count; i++)
        {
            SkillSlotState slot = mSlots[i];
            if (slot != null && slot.SlotIndex == slotIndex)
                return slot;
        }

        return null;
    }

    /// <summary>
    /// A slot counts as expired when it is missing, flagged by the server, or empty. It also counts
    /// as expired when it points to a skill that is absent from the list or whose locally computed
    /// time has run out.
    /// </summary>
    public bool IsSlotExpired(SkillSlotState slot)
    {
        if (slot == null || slot.ServerExpiredFlag || string.IsNullOrWhiteSpace(slot.SkillId))
            return true;

        return IsSkillExpired(FindSkill(slot.SkillId));
    }

    /// <summary>
    /// 返回当前仍然有效的装备技能 ID。
    /// 即使服务端返回了槽位数据，只要技能库判定该技能已过期，也必须视为未装备。
    /// </summary>
    public string GetEquippedSkillId(int slotIndex)
    {
        SkillSlotState slot = GetSlot(slotIndex);
        if (slot == null || IsSlotExpired(slot) || string.IsNullOrWhiteSpace(slot.SkillId))
            return string.Empty;

        return slot.SkillId;
    }

    /// <summary>
    /// 基于 SkillList 本地拉取时间计算的剩余秒数。
    /// </summary>
    public long GetRemainingSeconds(SkillLibraryItem skill)
    {
        if (skill == null)
            return 0L;

        // Example: a snapshot of 300 seconds taken at client time 1000 and read at 1120 gives 300
        // - 120 = 180; read at 1400, it clamps to 0.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        long elapsed = now - SnapshotClientUnixSeconds;
        return Math.Max(0L, skill.RemainingSecondsSnapshot - elapsed);
    }

    public bool IsSkillExpired(SkillLibraryItem skill)
    {
        if (skill == null)
            return true;

        // A skill that arrived with zero remaining seconds is expired at once, without consulting
        // the clock.
        if (skill.RemainingSecondsSnapshot <= 0L)
            return true;

        return GetRemainingSeconds(skill) <= 0L;
    }

    /// <summary>
    /// Returns a new list on each call, in server order, holding only skills with time left at the
    /// moment of the call.
    /// </summary>
    public List<SkillLibraryItem> GetSelectableSkills()
    {
        List<SkillLibraryItem> result = new List<SkillLibraryItem>();
        for (int i = 0; i < mSkills.Count; i++)
        {
            SkillLibraryItem skill = mSkills[i];
            if (skill != null && !IsSkillExpired(skill))
                result.Add(skill);
        }

        return result;
    }

    /// <summary>
    /// Same effect as UpdateFromServerData(null): both lists are cleared, ServerTime and Version
    /// are zeroed, and the session and mode are reset.
    /// </summary>
    public void ResetSession()
    {
        ClearAll(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    private void ApplySlotDto(SkillSlotDto dto)
    {
        if (dto == null) return;

        // An unseen index creates a new slot appended to the list. An existing slot has its skill
        // id and expired flag overwritten, with a null id stored as empty.
        SkillSlotState slot = GetSlot(dto.SlotIndex);
        if (slot == null)
        {
            slot = new SkillSlotState
            {
                SlotIndex = dto.SlotIndex
            };
            mSlots.Add(slot);
        }

        slot.SkillId = dto.SkillId ?? string.Empty;
        slot.ServerExpiredFlag = dto.Expired;
    }

    private void EnsureDefaultSlots()
    {
        EnsureSlotExists(0);
        EnsureSlotExists(1);
    }

    private void EnsureSlotExists(int slotIndex)
    {
        if (GetSlot(slotIndex) != null)
            return;

        mSlots.Add(new SkillSlotState
        {
            SlotIndex = slotIndex
        });
    }

    private void PruneActiveSessionIfNeeded()
    {
        if (string.IsNullOrWhiteSpace(ActiveSessionSkillId))
            return;

        SkillLibraryItem session = FindSkill(ActiveSessionSkillId);
        if (session == null || IsSkillExpired(session))
            ClearActiveSession();
    }

    /// <summary>
    /// IsLoading is not changed here.
    /// </summary>
    private void ClearAll(long clientUnix)
    {
        mSkills.Clear();
        mSlots.Clear();
        ServerTime = 0L;
        Version = 0L;
        SnapshotClientUnixSeconds = clientUnix;
        ClearActiveSession();
    }
}

[Serializable]
public class SkillLibraryItem
{
    public string SkillId = string.Empty;
    public string Name = string.Empty;
    public string Description = string.Empty;
    public RemoteImageAsset Image;
    public string ExpiresAt = string.Empty;
    public string ActivatedAt = string.Empty;
    public long RemainingSecondsSnapshot;
    public int EquippedSlot = -1;

    /// <summary>
    /// Null DTOs and blank ids yield null. Id, name and description are trimmed, remaining seconds
    /// are clamped to at least 0, and a missing equipped slot becomes -1.
    /// </summary>
    public static SkillLibraryItem FromDto(SkillDto dto, long snapshotClientUnixSeconds)
    {
        if (dto == null || string.IsNullOrWhiteSpace(dto.SkillId))
            return null;

        SkillLibraryItem item = new SkillLibraryItem
        {
            SkillId = dto.SkillId.Trim(),
            Name = string.IsNullOrWhiteSpace(dto.Name) ? string.Empty : dto.Name.Trim(),
            Description = string.IsNullOrWhiteSpace(dto.Description) ? string.Empty : dto.Description.Trim(),
            Image = dto.Image,
            ExpiresAt = dto.ExpiresAt ?? string.Empty,
            ActivatedAt = dto.ActivatedAt ?? string.Empty,
            RemainingSecondsSnapshot = Math.Max(0L, dto.RemainingSeconds),
            EquippedSlot = dto.EquippedSlot ?? -1
        };

        return item;
    }

    /// <summary>
    /// Builds an inventory-shaped view with item type skill and quantity 1. It copies the expiry
    /// string rather than the remaining-seconds snapshot, and the description fills both
    /// description fields.
    /// </summary>
    public InventoryItemDto ToInventoryItemDto()
    {
        return new InventoryItemDto
        {
            itemId = SkillId,
            itemType = "skill",
            displayName = Name,
            description = Description,
            displayDescription = Description,
            itemIcon = Image,
            expiresAt = ExpiresAt,
            quantity = 1
        };
    }
}

[Serializable]
public class SkillSlotState
{
    public int SlotIndex;
    public string SkillId = string.Empty;
    public bool ServerExpiredFlag;

    /// <summary>
    /// Returns null for a null DTO; a null skill id is stored as empty.
    /// </summary>
    public static SkillSlotState FromDto(SkillSlotDto dto)
    {
        if (dto == null)
            return null;

        return new SkillSlotState
        {
            SlotIndex = dto.SlotIndex,
            SkillId = dto.SkillId ?? string.Empty,
            ServerExpiredFlag = dto.Expired
        };
    }
}
