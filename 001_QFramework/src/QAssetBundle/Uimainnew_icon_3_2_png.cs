/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Uimainnew_icon_3_2_png
    {
        public const string BundleName = "uimainnew_icon_3_2_png";
        public const string UIMAINNEW_ICON_3_2 = "UIMainNew_icon_3_2";
    }
}
