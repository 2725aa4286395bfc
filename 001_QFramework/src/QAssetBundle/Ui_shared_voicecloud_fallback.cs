/*
 * Holds one bundle name and its single asset name as string constants.
 */
namespace QAssetBundle
{
    public class Ui_shared_voicecloud_fallback
    {
        public const string BundleName = "ui_shared_voicecloud_fallback";
        public const string VOICECLOUDORBFALLBACK = "VoiceCloudOrbFallback";
    }
}
