/*
 * Holds one bundle name and its prefab asset name, which differs from it.
 */
namespace QAssetBundle
{
    public class Uitraveleventpanel_prefab
    {
        public const string BundleName = "uitraveleventpanel_prefab";
        public const string UIMEMONOTIFICATION = "UIMemoNotification";
    }
}
