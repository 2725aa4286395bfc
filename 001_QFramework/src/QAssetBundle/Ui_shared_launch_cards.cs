/*
 * Holds one bundle name and the names of its five assets as string constants; each value keeps the
 * asset's own casing.
 */
namespace QAssetBundle
{
    public class Ui_shared_launch_cards
    {
        public const string BundleName = "ui_shared_launch_cards";
        public const string CARDLEAVES = "CardLeaves";
        public const string INPUTBACKGROUND = "InputBackground";
        public const string LOGINCARD = "LoginCard";
        public const string MODALLEAVES = "ModalLeaves";
        public const string SIGNATURE = "Signature";
    }
}
