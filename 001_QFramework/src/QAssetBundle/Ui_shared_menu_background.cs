/*
 * Holds one bundle name and the names of its two assets as string constants.
 */
namespace QAssetBundle
{
    public class Ui_shared_menu_background
    {
        public const string BundleName = "ui_shared_menu_background";
        public const string ZMCD_D = "zmcd_d";
        public const string ZMCD_ZYD = "zmcd_zyd";
    }
}
