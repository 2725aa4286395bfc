/*
 * Holds one bundle name and the names of its three assets as string constants.
 */
namespace QAssetBundle
{
    public class Ui_shared_travel_controls
    {
        public const string BundleName = "ui_shared_travel_controls";
        public const string BZ_FH = "bz_fh";
        public const string BZ_XZ2 = "bz_xz2";
        public const string LAIX_XYC = "laix_xyc";
    }
}
