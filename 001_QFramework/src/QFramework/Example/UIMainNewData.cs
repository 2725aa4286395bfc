/*
 * Holds the fixed description of each left tab, plus the open-time data that picks the main
 * panel's first page. Null short names, bundle names and asset names become empty strings, and a
 * null InitialPanel lets the panel pick its default page.
 */
namespace QFramework.Example
{
    public sealed class UIMainNewTabData
    {
        private readonly string mDisplayNameId;

        public UIMainNewTabData(
            UIMainNewPanelType panelType,
            string displayName,
            string smallName,
            string iconBundleName,
            string iconAssetName)
        {
            PanelType = panelType;
            mDisplayNameId = displayName;
            SmallName = smallName ?? string.Empty;
            IconBundleName = iconBundleName ?? string.Empty;
            IconAssetName = iconAssetName ?? string.Empty;
        }

        public UIMainNewPanelType PanelType { get; }
        /// <summary>
        /// Localized on every read, so the tab follows the current language; the key is stored
        /// exactly as given.
        /// </summary>
        public string DisplayName => mDisplayNameId.GetLan();
        public string SmallName { get; }
        public string IconBundleName { get; }
        public string IconAssetName { get; }
        /// <summary>
        /// False for null, empty or whitespace-only asset names.
        /// </summary>
        public bool HasIconAsset => !string.IsNullOrWhiteSpace(IconAssetName);
    }

    public class UIMainNewData : UIPanelData
    {
        public UIMainNewPanelType? InitialPanel;
    }
}
