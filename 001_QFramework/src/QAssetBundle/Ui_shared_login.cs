/*
 * Holds one bundle name and its single asset name as string constants.
 */
namespace QAssetBundle
{
    public class Ui_shared_login
    {
        public const string BundleName = "ui_shared_login";
        public const string BACKGROUND = "Background";
    }
}
