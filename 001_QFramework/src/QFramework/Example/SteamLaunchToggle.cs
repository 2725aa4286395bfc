namespace QFramework.Example
{
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    ///     Agreement toggle swapping its two-state background art, with
    ///     links to the user agreement and privacy policy.
    /// </summary>
    [RequireComponent(typeof(Toggle))]
    public sealed class SteamLaunchToggle : MonoBehaviour
    {
        /// <summary>
        ///     The wrapped <see cref="Toggle" /> component.
        /// </summary>
        [SerializeField] public Toggle Toggle;
        /// <summary>
        ///     Image scene object whose sprite follows toggle state.
        /// </summary>
        [SerializeField] public Image Background;
        /// <summary>
        ///     Background shown when the toggle is off.
        /// </summary>
        [SerializeField] public Sprite Normal;
        /// <summary>
        ///     Background shown when the toggle is on.
        /// </summary>
        [SerializeField] public Sprite Selected;

        /// <summary>
        ///     Agreement terms and privacy link buttons, found by name on enable.
        /// </summary>
        private Button mTermsButton;
        private Button mPrivacyButton;

        private void OnEnable()
        {
            // Applied once on enable so the background matches a toggle state set while disabled.
            Toggle.onValueChanged.AddListener(OnChanged);
            OnChanged(Toggle.isOn);
            // Child Button names are part of the asset contract.
            foreach (var button in GetComponentsInChildren<Button>(true))
            {
                // Suffix match on the name; if several children end the same way, the last one
                // found wins.
                if (button.name.EndsWith("ProtocolTerms",
                        System.StringComparison.Ordinal))
                {
                    mTermsButton = button;
                }
                else if (button.name.EndsWith("ProtocolPrivacy",
                             System.StringComparison.Ordinal))
                {
                    mPrivacyButton = button;
                }
            }

            // Listeners added on every enable are removed in OnDisable, keeping them to one each.
            if (mTermsButton != null)
            {
                mTermsButton.onClick.AddListener(OpenTerms);
            }
            if (mPrivacyButton != null)
            {
                mPrivacyButton.onClick.AddListener(OpenPrivacy);
            }
        }

        private void OnDisable()
        {
            Toggle.onValueChanged.RemoveListener(OnChanged);
            if (mTermsButton != null)
            {
                mTermsButton.onClick.RemoveListener(OpenTerms);
            }
            if (mPrivacyButton != null)
            {
                mPrivacyButton.onClick.RemoveListener(OpenPrivacy);
            }
        }

        /// <summary>
        ///     Updates the background image sprite for the new toggle state.
        /// </summary>
        /// <param name="selected">Whether the checkbox is checked.</param>
        private void OnChanged(bool selected)
        {
            Background.sprite = selected ? Selected : Normal;
        }

        /// <summary>
        ///     Opens the official user-agreement web page.
        /// </summary>
        private void OpenTerms()
        {
            Application.OpenURL(
                "https://www.vendor.example/user-agreement/");
        }

        /// <summary>
        ///     Opens the official privacy-policy web page.
        /// </summary>
        private void OpenPrivacy()
        {
            Application.OpenURL(
                "https://www.vendor.example/product-privacy/");
        }
    }
}
