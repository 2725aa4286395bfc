/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipanelremotewarmup_prefab
    {
        public const string BundleName = "uipanelremotewarmup_prefab";
        public const string UIPANELREMOTEWARMUP = "UIPanelRemoteWarmup";
    }
}
