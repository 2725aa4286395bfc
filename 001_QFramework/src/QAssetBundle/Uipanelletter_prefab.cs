/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipanelletter_prefab
    {
        public const string BundleName = "uipanelletter_prefab";
        public const string UIPANELLETTER = "UIPanelLetter";
    }
}
