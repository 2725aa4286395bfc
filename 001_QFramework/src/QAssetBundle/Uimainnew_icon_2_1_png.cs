/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Uimainnew_icon_2_1_png
    {
        public const string BundleName = "uimainnew_icon_2_1_png";
        public const string UIMAINNEW_ICON_2_1 = "UIMainNew_icon_2_1";
    }
}
