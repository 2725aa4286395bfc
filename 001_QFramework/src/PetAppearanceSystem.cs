/*
 * Forwards changes of the runtime PetScale value to the asset model. The normalized scale is
 * applied only when a pet instance and its model config both exist; earlier changes are dropped,
 * not queued.
 */
using QFramework;
using UnityEngine;

public class PetAppearanceSystem : AbstractSystem
{
    private PetAssetModel mAssetModel;
    private PetRuntimeModel mRuntimeModel;

    protected override void OnInit()
    {
        mAssetModel = this.GetModel<PetAssetModel>();
        mRuntimeModel = this.GetModel<PetRuntimeModel>();
        mRuntimeModel.PetScale.Register(OnPetScaleChanged);
    }
    private void OnPetScaleChanged(float normalizedScale)
    {
        if (mAssetModel.CurrentPetInstance == null) return;
        
        var modelConfig = mAssetModel.CurrentPetModelConfig;
        if (modelConfig == null) return;

        mAssetModel.SetPetScaleNormalize(normalizedScale);
    }
}
