/*
 * Holds one bundle name and its single audio asset name as constants.
 */
namespace QAssetBundle
{
    public class Uiaudio_cancel_wav
    {
        public const string BundleName = "uiaudio_cancel_wav";
        public const string UIAUDIO_CANCEL = "uiaudio_cancel";
    }
}
