/*
 * Holds one bundle name and its prefab asset name, which differs from it.
 */
namespace QAssetBundle
{
    public class Uiloadingpanel_prefab
    {
        public const string BundleName = "uiloadingpanel_prefab";
        public const string UIPOPUPLOADING = "UIPopUpLoading";
    }
}
