/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uiserverselection_prefab
    {
        public const string BundleName = "uiserverselection_prefab";
        public const string UISERVERSELECTION = "UIServerSelection";
    }
}
