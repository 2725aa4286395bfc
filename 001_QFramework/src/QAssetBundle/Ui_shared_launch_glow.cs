/*
 * Holds one bundle name and the names of its three assets as string constants.
 */
namespace QAssetBundle
{
    public class Ui_shared_launch_glow
    {
        public const string BundleName = "ui_shared_launch_glow";
        public const string LOGOCLOCK = "LogoClock";
        public const string LOGOGLOW = "LogoGlow";
        public const string LOGOTITLE = "LogoTitle";
    }
}
