/*
 * Loads the LanguageCfg table through ConfigSystem and tells LanguageSystem whether the load
 * succeeded. The flag is reset first, so a load that throws leaves IsLoadFinish false.
 */
using QFramework;

public class LanguageCfgSystem:AbstractSystem,ILoadCfg
{
    ConfigSystem mConfig;
    bool mIsLoadFinish;
    public bool IsLoadFinish=>mIsLoadFinish;

    protected override void OnInit()
    {
        mConfig = this.GetSystem<ConfigSystem>();
    }

    public void LoadTab()
    {
        mIsLoadFinish = false;
        mIsLoadFinish = mConfig.LoadTab<LanguageInfoItem>("LanguageCfg");
        this.GetSystem<LanguageSystem>().NotifyLocalReady(mIsLoadFinish);
    }

}
