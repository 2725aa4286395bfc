/*
 * Holds one bundle name and its single image asset name as string constants.
 */
namespace QAssetBundle
{
    public class Uimainnew_icon_divination_png
    {
        public const string BundleName = "uimainnew_icon_divination_png";
        public const string UIMAINNEW_ICON_DIVINATION = "UIMainNew_icon_divination";
    }
}
