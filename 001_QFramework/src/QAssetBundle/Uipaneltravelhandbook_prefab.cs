/*
 * Holds one bundle name and its single prefab asset name as string constants.
 */
namespace QAssetBundle
{
    public class Uipaneltravelhandbook_prefab
    {
        public const string BundleName = "uipaneltravelhandbook_prefab";
        public const string UIPANELTRAVELHANDBOOK = "UIPanelTravelHandbook";
    }
}
