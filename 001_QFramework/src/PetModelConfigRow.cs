/*
 * Serializable model config row that holds resource keys, an animation id list, offsets, sorting
 * order and a scale range; Id exposes it to IConfigRow. Animation ids are resolved by asking an
 * animation config system for each row and keeping those whose slot matches. List order therefore
 * sets the order of candidates and which one comes first. A static helper builds dropdown options
 * from a JSON animation table under Application.dataPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Sirenix.OdinInspector;
using UnityEngine;

[Serializable]
public class PetModelConfigRow : IConfigRow
{
    [JsonIgnore]
    public string Id => id;
    public string id;                       // 模型 id，新动画配置应优先使用稳定 id。
    public string petName;                  // 模型名称
    public string modelResKey;              // 资源 key（prewarm key 或资源名）
    public string prefabName;               // 兼容字段：无预热时回退到 prefab 资源名
    public List<string> animationIds = new List<string>(); // 动画槽位通过 ID 引用动画配置表，支持同槽多候选。
    public float offsetX;                   // 包围盒偏移 X
    public float offsetY;                   // 包围盒偏移 Y
    public bool enabled = true;             // 是否启用
    public int sortingOrder;                // 渲染排序
    public float modelScale = 1f;           // 模型缩放基准，对应配置表 scale
    public float scaleMin = 0.3f;           // 缩放下限，归一化缩放会在这个区间内插值
    public float scaleMax = 0.5f;           // 缩放上限
    public string comment;                  // 备注

    /// <summary>
    /// 返回指定槽位下已解析的动画 ID；顺序由本模型的配置顺序决定。
    /// 这个覆盖单逻辑状态绑定多候选 clip 的场景。
    /// </summary>
    public List<string> GetAnimationIds(PetAnimationSlot slot, PetAnimationCfgSystem animationCfgSystem)
    {
        var result = new List<string>();
        if (animationIds == null || animationCfgSystem == null)
        {
            return result;
        }

        // Blank ids, and ids the config system has no row for, are skipped. An id listed twice is
        // returned twice.
        foreach (var animationId in animationIds)
        {
            if (string.IsNullOrWhiteSpace(animationId))
            {
                continue;
            }

            var cfg = animationCfgSystem.GetRow(animationId);
            if (cfg != null && cfg.slot == slot)
            {
                result.Add(animationId);
            }
        }

        return result;
    }

    /// <summary>
    /// 兼容旧调用：返回指定槽位的第一个已解析的动画 ID。
    /// </summary>
    public string GetAnimationId(PetAnimationSlot slot, PetAnimationCfgSystem animationCfgSystem)
    {
        var result = GetAnimationIds(slot, animationCfgSystem);
        // Returns an empty string, not null, when no id matches the slot.
        return result.Count > 0 ? result[0] : string.Empty;
    }

    private static IEnumerable<ValueDropdownItem<string>> GetAnimationIdOptions()
    {
        var options = new List<ValueDropdownItem<string>>
        {
            new ValueDropdownItem<string>("[None]", string.Empty)
        };

        // If the file is missing or blank, only the "[None]" entry remains; it maps to an empty
        // id.
        var configPath = Path.Combine(Application.dataPath, "Res/Config/PetAnimationCfg.json");
        if (!File.Exists(configPath))
        {
            return options;
        }

        var json = File.ReadAllText(configPath);
        if (string.IsNullOrWhiteSpace(json))
        {
            return options;
        }

        var rows = JsonConvert.DeserializeObject<List<PetAnimationConfigRow>>(json) ?? new List<PetAnimationConfigRow>();
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            // Disabled rows and rows with no id are left out. Each option shows the id and also
            // stores it as its value.
            if (row == null || !row.enabled || string.IsNullOrWhiteSpace(row.id))
            {
                continue;
            }

            options.Add(new ValueDropdownItem<string>(row.id, row.id));
        }

        return options;
    }
}
