/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uitipsbaywindow_prefab
    {
        public const string BundleName = "uitipsbaywindow_prefab";
        public const string UITIPSBAYWINDOW = "UITipsBayWindow";
    }
}
