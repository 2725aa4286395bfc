/*
 * Holds one bundle name and its single audio asset name as constants.
 */
namespace QAssetBundle
{
    public class Wakegreeting_mp3
    {
        public const string BundleName = "wakegreeting_mp3";
        public const string WAKEGREETING = "WakeGreeting";
    }
}
