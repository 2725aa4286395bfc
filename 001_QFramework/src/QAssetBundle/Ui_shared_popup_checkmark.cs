/*
 * Holds one bundle name and its single asset name as string constants.
 */
namespace QAssetBundle
{
    public class Ui_shared_popup_checkmark
    {
        public const string BundleName = "ui_shared_popup_checkmark";
        public const string TS_XQQR2_DG = "ts_xqqr2_dg";
    }
}
