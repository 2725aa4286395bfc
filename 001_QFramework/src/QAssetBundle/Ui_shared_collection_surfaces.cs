/*
 * Holds one bundle name and its single asset name as string constants.
 */
namespace QAssetBundle
{
    public class Ui_shared_collection_surfaces
    {
        public const string BundleName = "ui_shared_collection_surfaces";
        public const string COLLECTIONSURFACE = "CollectionSurface";
    }
}
