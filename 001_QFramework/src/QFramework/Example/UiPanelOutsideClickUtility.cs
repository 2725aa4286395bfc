/*
 * Decides whether a screen point lands on a panel or on its toggle button, so that an outside
 * click can be told apart from an inside one. It first raycasts through every EventSystem
 * raycaster and accepts any hit inside the panel or toggle hierarchy. It then falls back to
 * rectangle tests on the panel and toggle rects, which also catch points over areas that are not
 * raycast targets. A panel that is not a RectTransform gets only the raycast test.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using QFramework;

namespace QFramework.Example
{
    internal static class UIPanelOutsideClickUtility
    {
        /// <summary>
        /// A shared buffer, cleared before and after each raycast so that no hits remain between
        /// calls.
        /// </summary>
        private static readonly List<RaycastResult> sRaycastResults = new List<RaycastResult>(16);

        public static bool IsScreenPointInsidePanelOrToggle(
            Transform panelTransform,
            RectTransform toggleButtonRect,
            Vector2 screenPosition)
        {
            if (IsRaycastHitChild(panelTransform, screenPosition))
            {
                return true;
            }

            if (toggleButtonRect != null && IsRaycastHitChild(toggleButtonRect, screenPosition))
            {
                return true;
            }

            if (IsScreenPointInside(panelTransform as RectTransform, screenPosition))
            {
                return true;
            }

            return IsScreenPointInside(toggleButtonRect, screenPosition);
        }

        private static bool IsRaycastHitChild(Transform root, Vector2 screenPosition)
        {
            if (root == null || EventSystem.current == null)
            {
                return false;
            }

            var eventData = new PointerEventData(EventSystem.current)
            {
                position = screenPosition
            };

            sRaycastResults.Clear();
            EventSystem.current.RaycastAll(eventData, sRaycastResults);
            for (int i = 0; i < sRaycastResults.Count; i++)
            {
                GameObject hitObject = sRaycastResults[i].gameObject;
                // IsChildOf is also true for the root itself, so a hit on the panel or toggle
                // object counts.
                if (hitObject != null && hitObject.transform.IsChildOf(root))
                {
                    sRaycastResults.Clear();
                    return true;
                }
            }

            sRaycastResults.Clear();
            return false;
        }

        private static bool IsScreenPointInside(RectTransform rectTransform, Vector2 screenPosition)
        {
            if (rectTransform == null)
            {
                return false;
            }

            Canvas canvas = rectTransform.GetComponentInParent<Canvas>();
            // Overlay canvases pass a null camera to RectangleContainsScreenPoint. Other modes use
            // the canvas's world camera, falling back to Camera.main when none is set. With no
            // parent canvas the camera stays null.
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            if (camera == null && canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                camera = Camera.main;
            }

            return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, screenPosition, camera);
        }
    }
}
