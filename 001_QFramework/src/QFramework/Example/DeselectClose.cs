/*
 * Closes the pet menu when it loses UI selection or the application loses focus. On deselect it
 * waits one frame so the EventSystem has settled on the new selection. If focus moved to one of
 * its own children, or to nothing while the pointer is still over its rectangle, it takes the
 * selection back. Any other case hides the menu through PetUIMenuController.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QFramework.Example
{
    /// <summary>
    /// 当 UI 面板失去选中时执践行为
    /// </summary>
    public class DeselectClose : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus && gameObject.activeInHierarchy)
            {
                PetUIMenuController.Default.HideUIPetMenu();
                return;
            }
        }
        public void OnSelect(BaseEventData eventData)
        {
        }

        public void OnDeselect(BaseEventData eventData)
        {
            StartCoroutine(CheckCloseNextFrame());
        }

        private IEnumerator CheckCloseNextFrame()
        {
            yield return null;
            // The object may have been hidden during the wait frame, so nothing is checked or
            // reselected then.
            if (!gameObject.activeInHierarchy)
                yield break;

            GameObject current = EventSystem.current.currentSelectedGameObject;

            if (current != null && current.transform.IsChildOf(transform))
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
            else
            {
                if (current == null)
                {
                    // Clicking empty space inside the panel clears the selection; a pointer still
                    // inside the panel counts as staying in the menu.
                    if (RectTransformUtility.RectangleContainsScreenPoint(
                            transform as RectTransform,
                            Input.mousePosition,
                            GetComponentInParent<Canvas>()?.worldCamera))
                    {
                        EventSystem.current.SetSelectedGameObject(gameObject);
                        yield break;
                    }
                }

                PetUIMenuController.Default.HideUIPetMenu();
            }
        }
    }
}
