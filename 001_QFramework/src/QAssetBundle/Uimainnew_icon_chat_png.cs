/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Uimainnew_icon_chat_png
    {
        public const string BundleName = "uimainnew_icon_chat_png";
        public const string UIMAINNEW_ICON_CHAT = "UIMainNew_icon_chat";
    }
}
