/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipopupmemochange_prefab
    {
        public const string BundleName = "uipopupmemochange_prefab";
        public const string UIPOPUPMEMOCHANGE = "UIPopupMemoChange";
    }
}
