/*
 * Holds one bundle name and the names of its seven assets as string constants. Values mix
 * lower-case and PascalCase spellings, so each must be used exactly as written.
 */
namespace QAssetBundle
{
    public class Ui_shared_popup_controls
    {
        public const string BundleName = "ui_shared_popup_controls";
        public const string BD_HQYZMD = "bd_hqyzmd";
        public const string PAYMENTENERGYSURFACE = "PaymentEnergySurface";
        public const string SZ_TC_QXD = "sz_tc_qxd";
        public const string TS_QR_QRD = "ts_qr_qrd";
        public const string TS_XQQR1_BD = "ts_xqqr1_bd";
        public const string TS_XQQR1_TSTB = "ts_xqqr1_tstb";
        public const string YJ_QXD = "yj_qxd";
        public const string YJ_TJD = "yj_tjd";
    }
}
