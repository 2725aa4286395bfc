/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uitipsautologging_prefab
    {
        public const string BundleName = "uitipsautologging_prefab";
        public const string UITIPSAUTOLOGGING = "UITipsAutoLogging";
    }
}
