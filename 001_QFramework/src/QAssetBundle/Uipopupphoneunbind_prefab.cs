/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipopupphoneunbind_prefab
    {
        public const string BundleName = "uipopupphoneunbind_prefab";
        public const string UIPOPUPPHONEUNBIND = "UIPopUpPhoneUnBind";
    }
}
