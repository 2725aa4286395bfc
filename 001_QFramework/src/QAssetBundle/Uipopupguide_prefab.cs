/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipopupguide_prefab
    {
        public const string BundleName = "uipopupguide_prefab";
        public const string UIPOPUPGUIDE = "UIPopUpGuide";
    }
}
