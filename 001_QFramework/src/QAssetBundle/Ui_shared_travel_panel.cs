/*
 * Holds one bundle name and its single asset name as string constants.
 */
namespace QAssetBundle
{
    public class Ui_shared_travel_panel
    {
        public const string BundleName = "ui_shared_travel_panel";
        public const string LAIX_D = "laix_d";
    }
}
