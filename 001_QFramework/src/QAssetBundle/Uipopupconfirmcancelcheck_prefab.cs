/*
 * Holds one bundle name and its single prefab asset name as string constants.
 */
namespace QAssetBundle
{
    public class Uipopupconfirmcancelcheck_prefab
    {
        public const string BundleName = "uipopupconfirmcancelcheck_prefab";
        public const string UIPOPUPCONFIRMCANCELCHECK = "UIPopUpConfirmCancelCheck";
    }
}
