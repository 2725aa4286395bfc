/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipanelfootprint_prefab
    {
        public const string BundleName = "uipanelfootprint_prefab";
        public const string UIPANELFOOTPRINT = "UIPanelFootprint";
    }
}
