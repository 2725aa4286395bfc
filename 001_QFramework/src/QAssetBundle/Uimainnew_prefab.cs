/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uimainnew_prefab
    {
        public const string BundleName = "uimainnew_prefab";
        public const string UIMAINNEW = "UIMainNew";
    }
}
