/*
 * Loads the PetModelCfg table through the ConfigSystem obtained at init; IsLoadFinish reports that
 * the load call has run.
 */
using QFramework;

public class PetModelCfgSystem : AbstractSystem, ILoadCfg
{
    private ConfigSystem mConfig;
    private bool mIsLoadFinish;

    public bool IsLoadFinish => mIsLoadFinish;

    protected override void OnInit()
    {
        mConfig = this.GetSystem<ConfigSystem>();
    }

    public void LoadTab()
    {
        mIsLoadFinish = false;
        mIsLoadFinish = mConfig.LoadTab<PetModelConfigRow>("PetModelCfg");
        mIsLoadFinish = true;
    }
}
