namespace QFramework.Example
{
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.EventSystems;

    /// <summary>
    ///     Underlines the login/register tab that is currently selected.
    /// </summary>
    public sealed class LaunchLoginTabButton : Button
    {
        /// <summary>
        ///     Non-interactive marker displayed for the selected or hovered tab.
        /// </summary>
        [SerializeField]
        public RectTransform Underline;

        /// <summary>
        ///     Whether this button represents the current form mode.
        /// </summary>
        [SerializeField]
        private bool mTabSelected;

        /// <summary>
        ///     Whether the pointer is over the button.
        /// </summary>
        private bool mHovered;

        protected override void OnEnable()
        {
            base.OnEnable();
            // Re-evaluates on enable so a tab selected while disabled shows its underline
            // immediately.
            RefreshUnderline();
        }

        protected override void OnDisable()
        {
            // Hover is cleared before refreshing because no pointer-exit arrives for a disabled
            // object.
            mHovered = false;
            base.OnDisable();
            RefreshUnderline();
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            mHovered = true;
            base.OnPointerEnter(eventData);
            // Hover only underlines when interactable; the selected tab is underlined regardless.
            RefreshUnderline();
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            mHovered = false;
            base.OnPointerExit(eventData);
            RefreshUnderline();
        }

        public void SetTabSelected(bool selected)
        {
            // Stores state even when Underline is unassigned, so later refreshes stay consistent.
            mTabSelected = selected;
            RefreshUnderline();
        }

        private void RefreshUnderline()
        {
            if (Underline != null)
            {
                Underline.gameObject.SetActive(
                    mTabSelected || (mHovered && IsInteractable()));
            }
        }
    }
}
