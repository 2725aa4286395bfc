/*
 * Holds one bundle name and the names of its three assets as string constants.
 */
namespace QAssetBundle
{
    public class Ui_shared_phone_panel
    {
        public const string BundleName = "ui_shared_phone_panel";
        public const string BD_BHTB = "bd_bhtb";
        public const string BD_D = "bd_d";
        public const string PHONESLIDERBACKGROUND = "PhoneSliderBackground";
    }
}
