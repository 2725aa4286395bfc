/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipopupphonebind_prefab
    {
        public const string BundleName = "uipopupphonebind_prefab";
        public const string UIPOPUPPHONEBIND = "UIPopUpPhoneBind";
    }
}
