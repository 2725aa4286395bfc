/*
 * Holds one bundle name and its single audio asset name as constants.
 */
namespace QAssetBundle
{
    public class Uiaudio_item_mp3
    {
        public const string BundleName = "uiaudio_item_mp3";
        public const string UIAUDIO_ITEM = "uiaudio_item";
    }
}
