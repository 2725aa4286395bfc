/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipopupsinglebtn_prefab
    {
        public const string BundleName = "uipopupsinglebtn_prefab";
        public const string UIPOPUPSINGLEBTN = "UIPopUpSingleBtn";
    }
}
