/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipanelsetting_prefab
    {
        public const string BundleName = "uipanelsetting_prefab";
        public const string UIPANELSETTING = "UIPanelSetting";
    }
}
