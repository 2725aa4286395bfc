/*
 * Holds one bundle name and its single prefab asset name as string constants.
 */
namespace QAssetBundle
{
    public class Uipanellaunchofficial_prefab
    {
        public const string BundleName = "uipanellaunchofficial_prefab";
        public const string UIPANELLAUNCHOFFICIAL = "UIPanelLaunchOfficial";
    }
}
