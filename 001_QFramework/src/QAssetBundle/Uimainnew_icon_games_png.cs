/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Uimainnew_icon_games_png
    {
        public const string BundleName = "uimainnew_icon_games_png";
        public const string UIMAINNEW_ICON_GAMES = "UIMainNew_icon_games";
    }
}
