/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipanelwallpaper_prefab
    {
        public const string BundleName = "uipanelwallpaper_prefab";
        public const string UIPANELWALLPAPER = "UIPanelWallpaper";
    }
}
