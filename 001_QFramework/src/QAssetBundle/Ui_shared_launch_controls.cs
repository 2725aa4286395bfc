/*
 * Holds one bundle name and the names of its two assets as string constants.
 */
namespace QAssetBundle
{
    public class Ui_shared_launch_controls
    {
        public const string BundleName = "ui_shared_launch_controls";
        public const string SELECTORBACKGROUND = "SelectorBackground";
        public const string SELECTORSELECTED = "SelectorSelected";
    }
}
