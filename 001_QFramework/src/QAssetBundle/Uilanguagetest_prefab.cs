/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uilanguagetest_prefab
    {
        public const string BundleName = "uilanguagetest_prefab";
        public const string UILANGUAGETEST = "UILanguageTest";
    }
}
