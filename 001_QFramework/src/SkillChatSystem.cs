/*
 * Exposes the chat-side view of the skill library: it lists the skills a slot may take, reports
 * equipped skills, and tracks which chat mode is active. Equip, unequip and reload requests are
 * forwarded to SkillLibrarySystem, while the mode itself lives in SkillLibraryModel.CurrentMode. A
 * temporary skill id, held only here, overrides that stored mode and is reported as Skill1.
 * Library and slot update events are re-sent as chat inventory and equip events after the stored
 * mode is normalized. Mode switches made through TryApplyChatMode share a one-second real-time
 * cooldown.
 */
using QFramework;
using UnityEngine;

/// <summary>
/// 聊天侧技能系统：负责聊天技能库存来源与聊天模式管理
/// </summary>
public class SkillChatSystem : AbstractSystem
{
    /// <summary>
    /// All three constants hold the same tag. IsSkillGoods and ResolveSkillItemId compare goods
    /// types and grant reward types against it without regard to case.
    /// </summary>
    public const string SkillItemType = "skill";
    public const string SkillGoodsType = "skill";
    public const string SkillRewardType = "skill";

    private SkillLibraryModel mLibraryModel;
    private SkillLibrarySystem mLibrarySystem;
    /// <summary>
    /// This is the real-time moment before which a new mode switch is refused. realtimeSinceStartup
    /// keeps counting regardless of time scale.
    /// </summary>
    private float mNextChatModeSwitchTime;
    /// <summary>
    /// This is non-blank only while a temporary skill is applied, and it then overrides the stored
    /// mode in GetCurrentMode and GetCurrentContext. Every switch TryApplyChatMode performs clears
    /// it.
    /// </summary>
    private string mTemporarySkillId = string.Empty;
    /// <summary>
    /// These are the unregister handles for the two architecture events; OnDeinit releases them and
    /// sets them to null.
    /// </summary>
    private IUnRegister mSkillLibraryUpdatedUnregister;
    private IUnRegister mSkillSlotUpdatedUnregister;

    public bool IsChatModeSwitchCoolingDown => Time.realtimeSinceStartup < mNextChatModeSwitchTime;

    protected override void OnInit()
    {
        // The model is fetched before the handlers are registered because both handlers read it.
        mLibraryModel = this.GetModel<SkillLibraryModel>();
        mLibrarySystem = this.GetSystem<SkillLibrarySystem>();
        var architecture = this.GetArchitecture();
        mSkillLibraryUpdatedUnregister = architecture.RegisterEvent<SkillLibraryUpdatedEvent>(OnSkillLibraryUpdated);
        mSkillSlotUpdatedUnregister = architecture.RegisterEvent<SkillSlotUpdatedEvent>(OnSkillSlotUpdated);
    }

    protected override void OnDeinit()
    {
        mSkillLibraryUpdatedUnregister?.UnRegister();
        mSkillSlotUpdatedUnregister?.UnRegister();
        mSkillSlotUpdatedUnregister = null;
        mSkillLibraryUpdatedUnregister = null;
    }

    public System.Collections.Generic.List<InventoryItemDto> GetSelectableSkillItems()
    {
        // Skill1 is the default slot, so a skill equipped in the other slot is left out of the
        // list.
        return GetSelectableSkillItemsForSlot(SkillChatSlotType.Skill1);
    }

    public System.Collections.Generic.List<InventoryItemDto> GetSelectableSkillItemsForSlot(SkillChatSlotType slot)
    {
        var result = new System.Collections.Generic.List<InventoryItemDto>();
        var slotIndex = SkillLibrarySystem.ToSlotIndex(slot);
        var skills = mLibraryModel.GetSelectableSkills();
        for (int i = 0; i < skills.Count; i++)
        {
            var skill = skills[i];
            // Null entries from the model are skipped rather than converted.
            if (skill == null)
            {
                continue;
            }

            // A skill equipped in the other slot is skipped, but one equipped in the requested
            // slot stays listed. Example: with A at slot index 0 and B at index 1, asking for
            // index 0 lists A and drops B.
            if (IsSkillEquippedInAnotherSlot(skill.SkillId, slotIndex))
            {
                continue;
            }

            result.Add(skill.ToInventoryItemDto());
        }

        return result;
    }

    /// <summary>
    /// Only slot indices 0 and 1 are scanned. The requested id is trimmed, but the equipped id is
    /// compared as stored, ordinal and case-sensitive. A blank id is never treated as equipped.
    /// </summary>
    private bool IsSkillEquippedInAnotherSlot(string skillId, int exceptSlotIndex)
    {
        if (string.IsNullOrWhiteSpace(skillId))
        {
            return false;
        }

        for (int i = 0; i < 2; i++)
        {
            if (i == exceptSlotIndex)
            {
                continue;
            }

            var equippedId = mLibraryModel.GetEquippedSkillId(i);
            if (!string.IsNullOrWhiteSpace(equippedId) && string.Equals(equippedId, skillId.Trim(), System.StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns null both for an empty slot and for an id the library cannot find.
    /// </summary>
    public InventoryItemDto GetEquippedSkillInventoryItem(SkillChatSlotType slot)
    {
        var skillId = mLibraryModel.GetEquippedSkillId(SkillLibrarySystem.ToSlotIndex(slot));
        if (string.IsNullOrWhiteSpace(skillId))
        {
            return null;
        }

        return mLibraryModel.FindSkill(skillId)?.ToInventoryItemDto();
    }

    /// <summary>
    /// While a temporary skill is pending, this reports Skill1 even though
    /// TryApplyTemporarySkillMode leaves the stored mode at Normal.
    /// </summary>
    public SkillChatMode GetCurrentMode()
    {
        if (!string.IsNullOrWhiteSpace(mTemporarySkillId))
        {
            return SkillChatMode.Skill1;
        }

        return mLibraryModel.CurrentMode.Value;
    }

    public SkillChatContext GetCurrentContext()
    {
        if (!string.IsNullOrWhiteSpace(mTemporarySkillId))
        {
            // For a temporary skill, the trimmed id is used as both ItemId and DisplayName, with
            // quantity fixed at one.
            return new SkillChatContext
            {
                Mode = SkillChatMode.Skill1,
                Slot = SkillChatSlotType.Skill1,
                Item = new SkillChatItemData
                {
                    ItemId = mTemporarySkillId,
                    DisplayName = mTemporarySkillId,
                    Quantity = 1
                }
            };
        }

        var mode = mLibraryModel.CurrentMode.Value;
        // A mode that maps to no slot and is not Memo collapses to a Normal context with no Slot
        // or Item. Memo passes through with Slot set to whatever ModeToSlot wrote to its out
        // parameter.
        if (!SkillChatModel.ModeToSlot(mode, out var slot) && mode != SkillChatMode.Memo)
        {
            return new SkillChatContext
            {
                Mode = SkillChatMode.Normal
            };
        }

        // The item id comes from ChatSkillDefine for the mode. The display name uses the memo
        // label for Memo, the first label for Skill1, and the second label for any other
        // slot-mapped mode.
        return new SkillChatContext
        {
            Mode = mode,
            Slot = slot,
            Item = new SkillChatItemData
            {
                ItemId = ChatSkillDefine.GetSkillId(mode),
                DisplayName = mode == SkillChatMode.Memo ? "备忘录" : (mode == SkillChatMode.Skill1 ? "论筹" : "运势"),
                Quantity = 1
            }
        };
    }

    /// <summary>
    /// Validation order matters here. A no-op request succeeds before the cooldown check, so
    /// re-selecting the current mode is never throttled. While a temporary skill is active, even a
    /// request for Skill1 counts as a real switch and clears it.
    /// </summary>
    public void TryApplyChatMode(SkillChatMode mode, System.Action onSuccess, System.Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(mTemporarySkillId) && GetCurrentMode() == mode)
        {
            onSuccess?.Invoke();
            return;
        }

        // Example: a switch at 10.0 s sets the next allowed time to 11.0 s, so a request at 10.5 s
        // is rejected here.
        if (IsChatModeSwitchCoolingDown)
        {
            onError?.Invoke("技能切换冷却中，请稍后再试");
            return;
        }

        // Normal is applied here without going through the slot check below, but it still starts
        // the cooldown.
        if (mode == SkillChatMode.Normal)
        {
            mTemporarySkillId = string.Empty;
            mNextChatModeSwitchTime = Time.realtimeSinceStartup + 1f;
            ApplyLocalChatMode(SkillChatMode.Normal);
            onSuccess?.Invoke();
            return;
        }

        // An unknown mode fails without touching the cooldown or the temporary skill.
        if (!SkillChatModel.ModeToSlot(mode, out _) && mode != SkillChatMode.Memo)
        {
            onError?.Invoke("无效的技能模式");
            return;
        }

        // The temporary id must be cleared before ApplyLocalChatMode. Otherwise the mode-changed
        // event, which builds its context through GetCurrentContext, would still report the
        // temporary skill.
        mTemporarySkillId = string.Empty;
        mNextChatModeSwitchTime = Time.realtimeSinceStartup + 1f;
        ApplyLocalChatMode(mode);
        onSuccess?.Invoke();
    }

    /// <summary>
    /// This path ignores the cooldown and does not consult the slots; any non-blank id is accepted.
    /// </summary>
    public void TryApplyTemporarySkillMode(string skillId, System.Action onSuccess, System.Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(skillId))
        {
            onError?.Invoke("技能 ID 不能为空");
            return;
        }

        mTemporarySkillId = skillId.Trim();
        // The stored mode is reset to Normal while the event announces Skill1, and GetCurrentMode
        // reconciles the two through mTemporarySkillId. That id is set first, so the event context
        // carries the temporary item.
        mLibraryModel.CurrentMode.Value = SkillChatMode.Normal;
        NotifyModeChanged(SkillChatMode.Skill1);
        onSuccess?.Invoke();
    }

    /// <summary>
    /// Blank input never matches, even when no temporary skill is set.
    /// </summary>
    public bool IsTemporarySkillMode(string skillId)
    {
        return !string.IsNullOrWhiteSpace(skillId)
            && string.Equals(mTemporarySkillId, skillId.Trim(), System.StringComparison.Ordinal);
    }

    public void EquipSkillToSlot(
        SkillChatSlotType slot,
        string skillId,
        string source = null,
        System.Action onSuccess = null,
        System.Action<string> onError = null)
    {
        if (string.IsNullOrWhiteSpace(skillId))
        {
            onError?.Invoke("技能 ID 不能为空");
            return;
        }

        mLibrarySystem.SetSkillSlot(
            SkillLibrarySystem.ToSlotIndex(slot),
            skillId,
            "equip",
            _ =>
            {
                onSuccess?.Invoke();
            },
            error =>
            {
                // Every failure is reported as InvalidItem, whatever the error text, and the event
                // goes out before the caller's onError.
                SendEquipFailed(SkillChatEquipStatus.InvalidItem, skillId, source);
                onError?.Invoke(error);
            },
            source);
    }

    public void UnequipSkill(
        SkillChatSlotType slot,
        string source = null,
        System.Action onSuccess = null,
        System.Action<string> onError = null)
    {
        // The id currently in the slot is passed along with the unequip action. Unlike equipping,
        // a failure here sends no equip-failed event.
        var skillId = mLibraryModel.GetEquippedSkillId(SkillLibrarySystem.ToSlotIndex(slot));
        if (string.IsNullOrWhiteSpace(skillId))
        {
            onError?.Invoke("当前槽位未装载技能");
            return;
        }

        mLibrarySystem.SetSkillSlot(
            SkillLibrarySystem.ToSlotIndex(slot),
            skillId,
            "unequip",
            _ =>
            {
                onSuccess?.Invoke();
            },
            error =>
            {
                onError?.Invoke(error);
            },
            source);
    }

    /// <summary>
    /// The loader's result value is dropped, so onSuccess receives no data.
    /// </summary>
    public void RefreshSkills(System.Action onSuccess = null, System.Action<string> onError = null)
    {
        mLibrarySystem.LoadSkills(
            _ => onSuccess?.Invoke(),
            onError);
    }

    /// <summary>
    /// Goods count as a skill if their own type matches, or if any non-null grant carries the skill
    /// reward type.
    /// </summary>
    public static bool IsSkillGoods(ShopCatalogGoodsDto goods)
    {
        if (goods == null)
        {
            return false;
        }

        if (string.Equals(goods.goodsType, SkillGoodsType, System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (goods.grants != null)
        {
            for (int i = 0; i < goods.grants.Length; i++)
            {
                var grant = goods.grants[i];
                if (grant == null)
                {
                    continue;
                }

                if (string.Equals(grant.rewardType, SkillRewardType, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// This prefers the first skill grant with a non-blank refId, then falls back to goodsId, and
    /// finally to an empty string. Example: grants of a coin and a skill with refId "x" give "x";
    /// with no skill grant, goodsId is returned.
    /// </summary>
    public static string ResolveSkillItemId(ShopCatalogGoodsDto goods)
    {
        if (goods == null)
        {
            return string.Empty;
        }

        if (goods.grants != null)
        {
            for (int i = 0; i < goods.grants.Length; i++)
            {
                var grant = goods.grants[i];
                if (grant == null)
                {
                    continue;
                }

                if (string.Equals(grant.rewardType, SkillRewardType, System.StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(grant.refId))
                {
                    return grant.refId;
                }
            }
        }

        return goods.goodsId ?? string.Empty;
    }

    /// <summary>
    /// The stored mode is normalized before the inventory event is sent, and a null source is sent
    /// as an empty string.
    /// </summary>
    private void OnSkillLibraryUpdated(SkillLibraryUpdatedEvent e)
    {
        NormalizeCurrentModeToLibraryState();
        this.SendEvent(new SkillChatInventoryChangedEvent
        {
            Source = e.Source ?? string.Empty
        });
    }

    private void OnSkillSlotUpdated(SkillSlotUpdatedEvent e)
    {
        var slot = SkillLibrarySystem.FromSlotIndex(e.SlotIndex);
        var equippedSkillId = mLibraryModel.GetEquippedSkillId(e.SlotIndex);
        // When FindSkill yields null, ToSkillChatItemData passes null on, so the event's Item is
        // null.
        var item = mLibraryModel.FindSkill(equippedSkillId);

        NormalizeCurrentModeToLibraryState();

        this.SendEvent(new SkillChatEquipChangedEvent
        {
            Slot = slot,
            Item = ToSkillChatItemData(item),
            Source = e.Source ?? string.Empty
        });
    }

    /// <summary>
    /// The model is written before the event is sent, so the event context reads the new mode.
    /// </summary>
    private void ApplyLocalChatMode(SkillChatMode mode)
    {
        mLibraryModel.CurrentMode.Value = mode;
        NotifyModeChanged(mode);
    }

    /// <summary>
    /// Only a stored mode that maps to no slot and is neither Memo nor Normal is reset. The
    /// temporary skill id is left untouched.
    /// </summary>
    private void NormalizeCurrentModeToLibraryState()
    {
        var mode = mLibraryModel.CurrentMode.Value;
        if (mode == SkillChatMode.Normal)
        {
            return;
        }

        if (!SkillChatModel.ModeToSlot(mode, out _) && mode != SkillChatMode.Memo)
        {
            ApplyLocalChatMode(SkillChatMode.Normal);
            return;
        }
    }

    /// <summary>
    /// The context is rebuilt at send time, so it reflects mTemporarySkillId and the model as they
    /// stand at that moment.
    /// </summary>
    private void NotifyModeChanged(SkillChatMode mode)
    {
        this.SendEvent(new SkillChatModeChangedEvent
        {
            Mode = mode,
            Context = GetCurrentContext()
        });
    }

    /// <summary>
    /// ItemId comes from the library entry, while name, description and icon come from its
    /// inventory DTO; null text becomes an empty string.
    /// </summary>
    private SkillChatItemData ToSkillChatItemData(SkillLibraryItem skill)
    {
        if (skill == null)
        {
            return null;
        }

        var inventoryItem = skill.ToInventoryItemDto();
        return new SkillChatItemData
        {
            ItemId = skill.SkillId,
            DisplayName = inventoryItem.displayName ?? string.Empty,
            Description = inventoryItem.description ?? string.Empty,
            Icon = inventoryItem.itemIcon,
            ExpiresAt = skill.ExpiresAt,
            Quantity = 1,
            SourceInventoryItem = inventoryItem
        };
    }

    private void SendEquipFailed(SkillChatEquipStatus status, string itemId, string source)
    {
        this.SendEvent(new SkillChatEquipFailedEvent
        {
            Status = status,
            ItemId = itemId ?? string.Empty,
            Source = source ?? string.Empty
        });
    }
}
