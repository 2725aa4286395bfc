namespace QFramework.Example
{
    using System;

    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    ///     Email/phone method selector: only the current method's header is
    ///     visible, and expanding the menu shows the option for the
    ///     alternative method.
    /// </summary>
    public sealed class OfficialLaunchMethodSelector : UnityEngine.MonoBehaviour
    {
        /// <summary>
        ///     Visibility-only GameObject shown only when email is selected.
        /// </summary>
        [SerializeField] public GameObject EmailHeader;
        /// <summary>
        ///     Visibility-only GameObject shown only when phone is selected.
        /// </summary>
        [SerializeField] public GameObject PhoneHeader;
        /// <summary>
        ///     The drop-down region, active only while expanded.
        /// </summary>
        [SerializeField] public RectTransform Menu;
        /// <summary>
        ///     Toggle button that opens/closes the menu.
        /// </summary>
        [SerializeField] public LaunchMethodButton BtnToggle;
        /// <summary>
        ///     Selects email. Visible only while phone is the selected method.
        /// </summary>
        [SerializeField] public Button BtnEmail;
        /// <summary>
        ///     Selects phone. Visible only while email is the selected method.
        /// </summary>
        [SerializeField] public Button BtnPhone;
        /// <summary>
        ///     Collapses the menu without changing the current method.
        /// </summary>
        [SerializeField] public Button BtnDismiss;
        /// <summary>
        ///     Active while the menu is collapsed.
        /// </summary>
        [SerializeField] public GameObject ArrowCollapsed;
        /// <summary>
        ///     Active while the menu is expanded.
        /// </summary>
        [SerializeField] public GameObject ArrowExpanded;
        /// <summary>
        ///     Subscribes button click handlers exactly once.
        /// </summary>
        private bool mInitialized;

        /// <summary>
        ///     Raised after a method is selected.
        /// </summary>
        public event Action<OfficialVerificationMethod> Changed;

        /// <summary>
        ///     Active verification route.
        /// </summary>
        public OfficialVerificationMethod CurrentMethod { get; private set; }

        /// <summary>
        ///     Whether the drop-down region is visible.
        /// </summary>
        public bool IsExpanded => Menu.gameObject.activeSelf;

        /// <summary>
        ///     Wires all method-selector button handlers.
        /// </summary>
        public void Initialize()
        {
            // Guards double wiring; a second call would add duplicate listeners and reset the
            // method.
            if (mInitialized)
            {
                return;
            }
            mInitialized = true;

            BtnToggle.onClick.AddListener(OnToggle);
            BtnEmail.onClick.AddListener(OnEmail);
            BtnPhone.onClick.AddListener(OnPhone);
            BtnDismiss.onClick.AddListener(Collapse);
            // Phone is the default login method.
            Select(OfficialVerificationMethod.Phone);
        }

        private void OnDisable()
        {
            if (mInitialized)
            {
                // Collapsing on disable means the menu is closed when the panel reappears; before
                // Initialize the references may be unwired.
                Collapse();
            }
        }

        private void OnDestroy()
        {
            if (!mInitialized)
            {
                return;
            }

            BtnToggle.onClick.RemoveListener(OnToggle);
            BtnEmail.onClick.RemoveListener(OnEmail);
            BtnPhone.onClick.RemoveListener(OnPhone);
            BtnDismiss.onClick.RemoveListener(Collapse);
            // Drops subscribers so a destroyed selector keeps no form alive through its event.
            Changed = null;
        }

        /// <summary>
        ///     Opens/closes the menu when the toggle button is pressed.
        /// </summary>
        private void OnToggle()
        {
            var expanded = !IsExpanded;
            // Reads the live menu state, so a menu closed by other code toggles back open
            // correctly.
            SetExpanded(expanded);
        }

        /// <summary>
        ///     Selects the email route from its menu option.
        /// </summary>
        private void OnEmail()
        {
            Select(OfficialVerificationMethod.Email);
        }

        /// <summary>
        ///     Selects the phone route from its menu option.
        /// </summary>
        private void OnPhone()
        {
            Select(OfficialVerificationMethod.Phone);
        }

        /// <summary>
        ///     Selects a method and collapses the menu.
        /// </summary>
        /// <param name="method">Requested route.</param>
        public void Select(OfficialVerificationMethod method)
        {
            // Set before the event fires so handlers reading CurrentMethod see the new value.
            CurrentMethod = method;
            // Only the current method's header is shown.
            EmailHeader.SetActive(method == OfficialVerificationMethod.Email);
            PhoneHeader.SetActive(method == OfficialVerificationMethod.Phone);
            // Only the alternative method's option button is shown.
            BtnEmail.gameObject.SetActive(method != OfficialVerificationMethod.Email);
            BtnPhone.gameObject.SetActive(method != OfficialVerificationMethod.Phone);
            // Collapses before raising Changed, so handlers see a closed menu; reselecting the
            // current method still raises the event.
            Collapse();
            Changed?.Invoke(method);
        }

        /// <summary>
        ///     Hides the menu without changing the selected method.
        /// </summary>
        public void Collapse()
        {
            SetExpanded(false);
        }

        /// <summary>
        ///     Shows/hides the drop-down menu region and swaps the toggle
        ///     button's arrows.
        /// </summary>
        /// <param name="expanded">Whether the menu and its dismiss button should be visible.</param>
        private void SetExpanded(bool expanded)
        {
            // The trigger is updated first so its visual state matches the menu in the same frame.
            BtnToggle.SetExpanded(expanded);
            Menu.gameObject.SetActive(expanded);
            BtnDismiss.gameObject.SetActive(expanded);
            ArrowCollapsed.SetActive(!expanded);
            ArrowExpanded.SetActive(expanded);
        }
    }
}
