/*
 * Holds one bundle name and its single config asset name as constants.
 */
namespace QAssetBundle
{
    public class Uiaudioconfig_asset
    {
        public const string BundleName = "uiaudioconfig_asset";
        public const string UIAUDIOCONFIG = "UIAudioConfig";
    }
}
