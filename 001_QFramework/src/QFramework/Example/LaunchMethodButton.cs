namespace QFramework.Example
{
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.EventSystems;

    /// <summary>
    ///     Drop-down trigger whose visual state is owned by its explicit
    ///     expanded/collapsed state while retaining normal hover behavior.
    /// </summary>
    public sealed class LaunchMethodButton : Button
    {
        /// <summary>
        ///     Whether the pointer is over the button.
        /// </summary>
        private bool mPointerInside;

        /// <summary>
        ///     Explicit menu state; while expanded every non-disabled state
        ///     is shown as normal.
        /// </summary>
        private bool mExpanded;

        protected override void OnDisable()
        {
            // Both flags reset because pointer-exit and collapse are not delivered to a disabled
            // button.
            mPointerInside = false;
            mExpanded = false;
            base.OnDisable();
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            mPointerInside = true;
            base.OnPointerEnter(eventData);
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            mPointerInside = false;
            base.OnPointerExit(eventData);
        }

        /// <summary>
        ///     Updates the UI state owned by the form's explicit parent menu.
        /// </summary>
        /// <param name="expanded">Whether the options menu is open.</param>
        public void SetExpanded(bool expanded)
        {
            mExpanded = expanded;
            // Forced instantly so the new expanded state shows without waiting for the next
            // selection event.
            DoStateTransition(currentSelectionState, true);
        }

        protected override void DoStateTransition(SelectionState state,
            bool instant)
        {
            // Disabled passes through. An expanded menu stays normal; a
            // selected button shows highlighted only while hovered.
            if (state != SelectionState.Disabled)
            {
                if (mExpanded)
                {
                    // While expanded, hover, press and selected all render as normal so the
                    // trigger does not look active over its own menu.
                    state = SelectionState.Normal;
                }
                else if (state == SelectionState.Selected)
                {
                    // Unity keeps a clicked button Selected after the pointer leaves; mapping it
                    // back to normal unless hovered stops it looking stuck.
                    state = mPointerInside ? SelectionState.Highlighted : SelectionState.Normal;
                }
            }

            base.DoStateTransition(state, instant);
        }
    }
}
