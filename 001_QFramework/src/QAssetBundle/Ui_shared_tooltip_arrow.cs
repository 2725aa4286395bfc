/*
 * Holds one bundle name and its single asset name as string constants.
 */
namespace QAssetBundle
{
    public class Ui_shared_tooltip_arrow
    {
        public const string BundleName = "ui_shared_tooltip_arrow";
        public const string TOOLTIPARROW = "TooltipArrow";
    }
}
