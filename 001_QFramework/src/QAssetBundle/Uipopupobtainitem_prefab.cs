/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipopupobtainitem_prefab
    {
        public const string BundleName = "uipopupobtainitem_prefab";
        public const string UIPOPUPOBTAINITEM = "UIPopUpObtainItem";
    }
}
