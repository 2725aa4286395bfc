/*
 * Holds one bundle name and its single asset name as string constants.
 */
namespace QAssetBundle
{
    public class Ui_shared_popup_dialog_background
    {
        public const string BundleName = "ui_shared_popup_dialog_background";
        public const string BD_ZZ = "bd_zz";
    }
}
