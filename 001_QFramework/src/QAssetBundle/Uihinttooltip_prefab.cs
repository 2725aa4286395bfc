/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uihinttooltip_prefab
    {
        public const string BundleName = "uihinttooltip_prefab";
        public const string UIHINTTOOLTIP = "UIHintTooltip";
    }
}
