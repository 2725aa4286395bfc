/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uichatpanel_prefab
    {
        public const string BundleName = "uichatpanel_prefab";
        public const string UICHATPANEL = "UIChatPanel";
    }
}
