/*
 * Holds one bundle name and its single shader asset name as constants.
 */
namespace QAssetBundle
{
    public class Uibackdropblit_shader
    {
        public const string BundleName = "uibackdropblit_shader";
        public const string UIBACKDROPBLIT = "UIBackdropBlit";
    }
}
