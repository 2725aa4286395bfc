/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipopupconfirmcancel_prefab
    {
        public const string BundleName = "uipopupconfirmcancel_prefab";
        public const string UIPOPUPCONFIRMCANCEL = "UIPopUpConfirmCancel";
    }
}
