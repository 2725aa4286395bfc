namespace QFramework.Example
{
    using UnityEngine;
    using UnityEngine.UI;
    using TMPro;

    /// <summary>
    ///     One login/register input row: the field itself plus, for password
    ///     rows, an eye toggle that flips between masked and plain text.
    /// </summary>
    public sealed class SteamLaunchField : MonoBehaviour
    {
        /// <summary>
        ///     The actual text input component used for this login/register field.
        /// </summary>
        [SerializeField] public TMP_InputField Input;
        /// <summary>
        ///     Credential visibility toggle wired to the eye icon.
        /// </summary>
        [SerializeField] public Button BtnEye;
        /// <summary>
        ///     "Visible" state icon; used instead of the eye sprite when
        ///     both icons are present.
        /// </summary>
        [SerializeField] public Image IconOpen;
        /// <summary>
        ///     "Hidden" state icon; see <see cref="IconOpen" />.
        /// </summary>
        [SerializeField] public Image IconClose;
        /// <summary>
        ///     Optional image displaying the current masked/visible eye state.
        /// </summary>
        [SerializeField] public Image Eye;
        /// <summary>
        ///     Icon shown while the password is visible.
        /// </summary>
        [SerializeField] public Sprite OpenEye;
        /// <summary>
        ///     Icon shown while the password is masked.
        /// </summary>
        [SerializeField] public Sprite ClosedEye;
        /// <summary>
        ///     True only for the password rows.
        /// </summary>
        [SerializeField] public bool IsPassword;
        /// <summary>
        ///     Local visibility state; passwords always start masked.
        /// </summary>
        private bool mVisible;

        /// <summary>
        ///     Guards eye-button listener registration.
        /// </summary>
        private bool mBound;

        /// <summary>
        ///     Binds the eye button and starts masked when this is a password row.
        /// </summary>
        public void Initialize()
        {
            if (IsPassword)
            {
                // Rejected characters return '\0', which TMP treats as no input, so they never
                // reach the text; repeated Initialize calls just reassign the delegate.
                Input.onValidateInput = (_, _, character) =>
                    AccountCredentialRules.IsValidPasswordCharacter(character)
                        ? character : '\0';
            }

            // The mBound flag keeps repeated Initialize calls from adding the eye listener twice.
            if (IsPassword && !mBound && BtnEye != null)
            {
                BtnEye.onClick.AddListener(OnEyeClicked);
                mBound = true;
            }

            // Every Initialize re-masks, so a reopened form never starts with the password shown.
            HidePassword();
        }

        private void OnDestroy()
        {
            if (mBound && BtnEye != null)
            {
                BtnEye.onClick.RemoveListener(OnEyeClicked);
            }
        }

        /// <summary>
        ///     Toggles visibility from the eye button.
        /// </summary>
        private void OnEyeClicked()
        {
            mVisible = !mVisible;
            ApplyVisibility();
        }

        /// <summary>
        ///     Masks the password and updates the eye icon.
        /// </summary>
        public void HidePassword()
        {
            mVisible = false;
            ApplyVisibility();
        }

        /// <summary>
        ///     Resets the field to empty and masked.
        /// </summary>
        public void Clear()
        {
            // Without notify so clearing does not fire value-changed handlers as if the user
            // typed.
            Input.SetTextWithoutNotify(string.Empty);
            HidePassword();
        }

        /// <summary>
        ///     Applies the local visibility state to the password input and
        ///     eye icon: visible &lt;-&gt; plain text, masked &lt;-&gt; password input.
        /// </summary>
        private void ApplyVisibility()
        {
            // Non-password rows keep their input type; the eye state is tracked but has no effect.
            if (!IsPassword)
            {
                return;
            }

            Input.inputType = mVisible
                ? TMP_InputField.InputType.Standard
                : TMP_InputField.InputType.Password;
            // Changing inputType alone does not redraw existing text; this re-renders it masked or
            // plain.
            Input.ForceLabelUpdate();

            // Both icons must be assigned; with only one, the single-sprite path is used instead.
            if (IconOpen != null && IconClose != null)
            {
                // Two-icon art: show the icon for the applied visibility.
                IconOpen.gameObject.SetActive(mVisible);
                IconClose.gameObject.SetActive(!mVisible);
            }
            else if (Eye != null)
            {
                // Single image + two sprites fallback.
                Eye.sprite = mVisible ? OpenEye : ClosedEye;
            }
        }
    }
}
