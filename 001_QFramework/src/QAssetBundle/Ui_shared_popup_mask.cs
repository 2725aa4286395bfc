/*
 * Holds one bundle name and its single asset name as string constants.
 */
namespace QAssetBundle
{
    public class Ui_shared_popup_mask
    {
        public const string BundleName = "ui_shared_popup_mask";
        public const string SZ_TC_ZZ = "sz_tc_zz";
    }
}
