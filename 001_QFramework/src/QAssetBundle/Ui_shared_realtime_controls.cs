/*
 * Holds one bundle name and the names of its five assets as string constants; the values are
 * lower-case, as the asset names are.
 */
namespace QAssetBundle
{
    public class Ui_shared_realtime_controls
    {
        public const string BundleName = "ui_shared_realtime_controls";
        public const string ZJM_GUANMAI = "zjm_guanmai";
        public const string ZJM_KAIMAI = "zjm_kaimai";
        public const string ZJM_YYRHGB = "zjm_yyrhgb";
        public const string ZJM_YYTHD = "zjm_yythd";
        public const string ZJM_YYTHTB = "zjm_yythtb";
    }
}
