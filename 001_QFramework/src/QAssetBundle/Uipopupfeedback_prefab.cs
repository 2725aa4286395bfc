/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipopupfeedback_prefab
    {
        public const string BundleName = "uipopupfeedback_prefab";
        public const string UIPOPUPFEEDBACK = "UIPopUpFeedback";
    }
}
