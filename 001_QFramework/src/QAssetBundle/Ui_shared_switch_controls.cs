/*
 * Holds one bundle name and its single asset name as string constants.
 */
namespace QAssetBundle
{
    public class Ui_shared_switch_controls
    {
        public const string BundleName = "ui_shared_switch_controls";
        public const string SZ_DHKGT = "sz_dhkgt";
    }
}
