/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipopupenergydetail_prefab
    {
        public const string BundleName = "uipopupenergydetail_prefab";
        public const string UIPOPUPENERGYDETAIL = "UIPopUpEnergyDetail";
    }
}
