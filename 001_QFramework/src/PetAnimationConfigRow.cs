/*
 * Serializable animation config row, read as JSON with Newtonsoft, that meets IConfigRow by
 * exposing its id field as Id. The computed members are marked JsonIgnore, so only the plain
 * fields go through JSON. ToString shows the clip name and falls back to the id.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
public class PetAnimationConfigRow : IConfigRow
{
    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            // Whitespace-only values count as unset. The clip name is tried first, then the id,
            // then a fixed placeholder text.
            if (!string.IsNullOrWhiteSpace(clipName))
            {
                return clipName;
            }

            if (!string.IsNullOrWhiteSpace(id))
            {
                return id;
            }

            return "[未配置]";
        }
    }

    public override string ToString()
    {
        return DisplayName;
    }

    [JsonIgnore]
    public string Id => id;
    public string id;                       // 状态键，也是模型配置和代码查找动画时使用的运行时 ID。
    public PetAnimationSlot slot;           // 动画槽位，用于区分 Idle/Walk/Drag 这类运行时入口。
    public string clipName;                 // 配表展示的动画名。
    public PetAnimationLayer layer;         // 动画播放层级。
    public int priority;                    // 动画播放优先级，数值越大越优先。
    public PetAnimationSamePriorityPolicy samePriorityPolicy; // 同优先级下的处理策略。
    public int weight = 100;                // 动画选择权重。
    public bool loop = true;                // 是否循环播放。
    public bool interruptible = true;       // 是否允许被后续动画请求打断。
    public PetAnimationResumePolicy resumePolicy = PetAnimationResumePolicy.RefreshState; // 中断恢复策略。
    public string group = string.Empty;     // 互斥组。
    public bool enabled = true;             // 是否启用。
    public string comment;                  // 备注。
}
