/*
 * Holds one bundle name and its single shader asset name as constants.
 */
namespace QAssetBundle
{
    public class Uibackdropgatherblur_shader
    {
        public const string BundleName = "uibackdropgatherblur_shader";
        public const string UIBACKDROPGATHERBLUR = "UIBackdropGatherBlur";
    }
}
