/*
 * Holds one bundle name and the names of its two assets as string constants.
 */
namespace QAssetBundle
{
    public class Ui_shared_common_button
    {
        public const string BundleName = "ui_shared_common_button";
        public const string BUTTON_SQUARE = "button_square";
        public const string ZHDL_SJZC_DI = "zhdl_sjzc_di";
    }
}
