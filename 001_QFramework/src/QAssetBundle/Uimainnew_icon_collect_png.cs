/*
 * Holds one bundle name and its single image asset name as string constants.
 */
namespace QAssetBundle
{
    public class Uimainnew_icon_collect_png
    {
        public const string BundleName = "uimainnew_icon_collect_png";
        public const string UIMAINNEW_ICON_COLLECT = "UIMainNew_icon_collect";
    }
}
