namespace QFramework.Example
{
    using UnityEngine;

    /// <summary>
    ///     Single owner of the UIKit login panel lifecycle. Steam and the
    ///     official channel are mutually exclusive; window visibility is
    ///     owned by <see cref="LaunchLoginWindow" />.
    /// </summary>
    public static class LaunchLoginEntry
    {
        /// <summary>
        ///     The currently opened launch panel, or <c>null</c> when the
        ///     launch entry is closed.
        /// </summary>
        public static UIPanel ActivePanel
        {
            get
            {
                // Steam is checked first; the two panels are expected never to be open together,
                // so at most one is non-null.
                return (UIPanel)UIKit.GetPanel<UIPanelLaunchSteam>() ??
                       UIKit.GetPanel<UIPanelLaunchOfficial>();
            }
        }

        /// <summary>
        ///     Opens the launch panel appropriate for the current channel
        ///     unless it is already open.
        /// </summary>
        public static void Open()
        {
            // Only the official web channel uses the official panel; every other channel falls
            // through to the Steam panel.
            if (AppChannelRuntime.IsOfficialWeb)
            {
                // Skipping an already open panel keeps repeated Open calls from stacking
                // duplicates.
                if (UIKit.GetPanel<UIPanelLaunchOfficial>() == null)
                {
                    UIKit.OpenPanel<UIPanelLaunchOfficial>();
                }
            }
            else if (UIKit.GetPanel<UIPanelLaunchSteam>() == null)
            {
                UIKit.OpenPanel<UIPanelLaunchSteam>();
            }
        }

        /// <summary>
        ///     Tears down both launch panels. Harmless when neither is open.
        /// </summary>
        public static void Close()
        {
            // Closing both regardless of channel keeps Close correct even if the channel flag
            // changed after Open.
            UIKit.ClosePanel<UIPanelLaunchSteam>();
            UIKit.ClosePanel<UIPanelLaunchOfficial>();
        }

        /// <summary>
        ///     The active panel's root transform, or <c>null</c> when closed
        ///     or inactive.
        /// </summary>
        public static RectTransform Frame
        {
            get
            {
                var panel = ActivePanel;
                // An open but inactive panel reports null, so callers never position against a
                // hidden frame.
                return panel != null && panel.gameObject.activeInHierarchy
                    ? (RectTransform)panel.transform
                    : null;
            }
        }
    }
}
