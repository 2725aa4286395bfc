/*
 * Holds one bundle name and its single prefab asset name as string constants.
 */
namespace QAssetBundle
{
    public class Uipopupofficialpayment_prefab
    {
        public const string BundleName = "uipopupofficialpayment_prefab";
        public const string UIPOPUPOFFICIALPAYMENT = "UIPopUpOfficialPayment";
    }
}
