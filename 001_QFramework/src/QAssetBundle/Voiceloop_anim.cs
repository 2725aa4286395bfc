/*
 * Holds one bundle name and its single animation asset name as constants.
 */
namespace QAssetBundle
{
    public class Voiceloop_anim
    {
        public const string BundleName = "voiceloop_anim";
        public const string VOICELOOP = "VoiceLoop";
    }
}
