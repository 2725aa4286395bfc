/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uimemopanel_prefab
    {
        public const string BundleName = "uimemopanel_prefab";
        public const string UIMEMOPANEL = "UIMemoPanel";
    }
}
