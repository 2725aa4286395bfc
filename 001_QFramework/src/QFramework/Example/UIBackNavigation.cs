using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QFramework.Example
{
    /*
     * Back navigation for panels: Escape, or Backspace while no text input is focused,
     * triggers the back action of the frontmost visible panel, at most once per frame.
     */
    internal sealed class UIBackNavigation
    {
        private int mLastFrame = -1;
        private bool mWasAvailable;

        public void Handle(UIPanel panel, Button backButton, bool available = true)
        {
            // The button's click handler is only invoked while the button is active, enabled and
            // interactable.
            if (TryHandle(panel, available && backButton != null &&
                backButton.isActiveAndEnabled && backButton.IsInteractable()))
            {
                backButton.onClick.Invoke();
            }
        }

        // Back navigation for panels without a back button. Shares the same
        // frontmost check and per-frame input claim.
        public bool TryHandle(UIPanel panel, bool available = true)
        {
            int frame = Time.frameCount;
            // The panel must already have been available on the previous frame.
            bool pressed = mLastFrame == frame - 1 && mWasAvailable;
            bool current = available && panel != null && panel.gameObject.activeInHierarchy &&
                IsFrontmost(panel.transform);
            // Frame and availability are saved before the early returns, so every call sets up the
            // state for the next frame.
            mLastFrame = frame;
            mWasAvailable = current;
            // The static consumed frame is shared by all instances, so one key press closes at
            // most one panel.
            if (!pressed || !current || sConsumedFrame == frame)
            {
                return false;
            }

            bool keyboard = NativeUIInput.For(panel).GetKeyDown(KeyCode.Escape);
            bool controllerKeyboard = NativeUIInput.For(panel).GetKeyDown(KeyCode.Backspace) &&
                !IsEditingText();
            if (!keyboard && !controllerKeyboard)
            {
                return false;
            }

            sConsumedFrame = frame;
            return true;
        }

        private static bool IsFrontmost(Transform panel)
        {
            // Walks up to the nearest Canvas; any later active sibling containing a UIPanel along
            // the way is drawn on top and blocks the back action.
            for (Transform t = panel; t.parent != null; t = t.parent)
            {
                Transform parent = t.parent;
                for (int i = t.GetSiblingIndex() + 1; i < parent.childCount; i++)
                {
                    Transform sibling = parent.GetChild(i);
                    if (sibling.gameObject.activeInHierarchy &&
                        sibling.GetComponentInChildren<UIPanel>() != null)
                    {
                        return false;
                    }
                }
                if (parent.GetComponent<Canvas>() != null)
                {
                    break;
                }
            }
            return true;
        }

        private static bool IsEditingText()
        {
            // Backspace only counts as back when the selected object is not a focused
            // TMP_InputField or legacy InputField.
            GameObject selected = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject
                : null;
            if (selected == null)
            {
                return false;
            }
            TMP_InputField tmpInput = selected.GetComponentInParent<TMP_InputField>();
            if (tmpInput != null && tmpInput.isFocused)
            {
                return true;
            }
            InputField legacyInput = selected.GetComponentInParent<InputField>();
            return legacyInput != null && legacyInput.isFocused;
        }

        /// <summary>
        /// Static on purpose: the per-frame claim has to hold across every panel's navigation
        /// instance.
        /// </summary>
        private static int sConsumedFrame = -1;
    }
}
