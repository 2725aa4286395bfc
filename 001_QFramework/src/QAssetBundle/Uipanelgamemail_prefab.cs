/*
 * Holds one bundle name and its single prefab asset name as constants.
 */
namespace QAssetBundle
{
    public class Uipanelgamemail_prefab
    {
        public const string BundleName = "uipanelgamemail_prefab";
        public const string UIPANELGAMEMAIL = "UIPanelGameMail";
    }
}
