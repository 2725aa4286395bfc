/*
 * Holds one bundle name and its single asset name as constants.
 */
namespace QAssetBundle
{
    public class Voicecloudorb
    {
        public const string BundleName = "voicecloudorb";
        public const string VOICECLOUDORB = "VoiceCloudOrb";
    }
}
