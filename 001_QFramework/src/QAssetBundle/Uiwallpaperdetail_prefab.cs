/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uiwallpaperdetail_prefab
    {
        public const string BundleName = "uiwallpaperdetail_prefab";
        public const string UIWALLPAPERDETAIL = "UIWallpaperDetail";
    }
}
