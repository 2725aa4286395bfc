/*
 * QFramework model that holds the pet currently loaded: its id, config row, resource key, spawned
 * GameObject and view, and a loaded flag. OnInit empties all of them. Both scale setters write the
 * instance's local X and Y scale and keep Z at 1.
 */
using QFramework;
using UnityEngine;

public class PetAssetModel : AbstractModel
{
    /// <summary>
    /// 兼容旧上层调用名，返回当前模型 id。
    /// </summary>
    public string CurrentModelId => CurrentPetId;

    // ==================== 当前宠物信息 ====================

    public string CurrentPetId;             // 当前模型 id
    public PetModelConfigRow CurrentPetModelConfig;  // 当前模型配置
    public string CurrentPetResKey;         // 实际资源 key（prewarm key 或 prefabName）
    public GameObject CurrentPetInstance;   // 当前模型实例
    public PetView CurrentPetView;          // 当前模型上的表现 View
    public bool IsLoaded;                   // 模型是否已加载完成

    protected override void OnInit()
    {
        CurrentPetId = string.Empty;
        CurrentPetModelConfig = null;
        CurrentPetResKey = string.Empty;
        CurrentPetInstance = null;
        CurrentPetView = null;
        IsLoaded = false;
    }

    /// <summary>
    /// 按配置上下限和归一化因子设置模型实例缩放。
    /// </summary>
    public void SetPetScaleNormalize(float normalizedScale)
    {
        // Clamps the factor to 0..1, then lerps between the config's scaleMin and scaleMax. With
        // the defaults 0.3 and 0.5, a factor of 0.5 gives 0.4. Expects both CurrentPetModelConfig
        // and CurrentPetInstance to be set.
        var finalScale = Mathf.Lerp(CurrentPetModelConfig.scaleMin, CurrentPetModelConfig.scaleMax, Mathf.Clamp01(normalizedScale));
        CurrentPetInstance.transform.localScale = new Vector3(finalScale, finalScale, 1f);
    }

    public void SetPetScale(float scale)
    {
        if (CurrentPetInstance == null)
        {
            return;
        }

        // Does nothing until both the instance and the config exist. The raw scale is applied as
        // given, outside the config's min/max range.
        if (CurrentPetModelConfig == null)
        {
            return;
        }

        CurrentPetInstance.transform.localScale = new Vector3(scale, scale, 1f);
    }
}
