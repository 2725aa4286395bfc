/*
 * Holds one bundle name and its single audio asset name as constants.
 */
namespace QAssetBundle
{
    public class Uiaudio_click_mp3
    {
        public const string BundleName = "uiaudio_click_mp3";
        public const string UIAUDIO_CLICK = "uiaudio_click";
    }
}
