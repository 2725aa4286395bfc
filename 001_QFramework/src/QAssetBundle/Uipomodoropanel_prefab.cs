/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipomodoropanel_prefab
    {
        public const string BundleName = "uipomodoropanel_prefab";
        public const string UIPOMODOROPANEL = "UIPomodoroPanel";
    }
}
