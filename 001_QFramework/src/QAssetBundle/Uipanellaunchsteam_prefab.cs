/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipanellaunchsteam_prefab
    {
        public const string BundleName = "uipanellaunchsteam_prefab";
        public const string UIPANELLAUNCHSTEAM = "UIPanelLaunchSteam";
    }
}
