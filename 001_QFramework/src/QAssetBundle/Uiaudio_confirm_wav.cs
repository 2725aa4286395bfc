/*
 * Holds one bundle name and its single audio asset name as constants.
 */
namespace QAssetBundle
{
    public class Uiaudio_confirm_wav
    {
        public const string BundleName = "uiaudio_confirm_wav";
        public const string UIAUDIO_CONFIRM = "uiaudio_confirm";
    }
}
