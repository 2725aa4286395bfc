// Stand-in for UnityEngine.UI.GraphicRaycaster: hits the raycast-target Graphics of its Canvas whose
// rect contains the pointer and whose raycast filters accept it, topmost (last drawn) first.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }

        public bool ignoreReversedGraphics { get; set; } = true;
        /// <summary>
        /// Kept but never applied; Unity's also hits 2D or 3D colliders in front of the canvas when
        /// set.
        /// </summary>
        public BlockingObjects blockingObjects { get; set; } = BlockingObjects.None;
        public LayerMask blockingMask { get; set; } = -1;

        Canvas canvas => GetComponent<Canvas>();

        public override Camera eventCamera
        {
            get
            {
                var c = canvas;
                if (c == null) return null;
                if (c.renderMode == RenderMode.ScreenSpaceOverlay || (c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera == null)) return null;
                // A world-space canvas without worldCamera gives null here; Unity's falls back to
                // Camera.main.
                return c.worldCamera;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var c = canvas;
            if (c == null) return;
            var cam = eventCamera;
            var position = eventData.position;
            var hits = new List<(Graphic graphic, int depth)>();
            int depth = 0;
            Collect(c.transform, true, position, cam, hits, ref depth);
            hits.Sort((a, b) => b.depth.CompareTo(a.depth));

            var root = c.rootCanvas;
            int sortingOrder = c.overrideSorting || root == c ? c.sortingOrder : root.sortingOrder;
            foreach (var hit in hits)
            {
                var t = hit.graphic.transform;
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = hit.graphic.gameObject,
                    module = this,
                    distance = 0f,
                    index = resultAppendList.Count,
                    depth = hit.depth,
                    sortingOrder = sortingOrder,
                    screenPosition = position,
                    worldPosition = new Vector3(position.x, position.y, t.position.z)
                });
            }
        }

        // Walks the canvas's own hierarchy in draw order; nested canvases raycast on their own.
        void Collect(Transform t, bool isRoot, Vector2 position, Camera cam, List<(Graphic, int)> hits, ref int depth)
        {
            if (!t.gameObject.activeInHierarchy) return;
            if (!isRoot)
            {
                var nested = t.GetComponent<Canvas>();
                if (nested != null && nested.enabled) return;
            }

            var graphic = t.GetComponent<Graphic>();
            if (graphic != null)
            {
                depth++;
                if (graphic.isActiveAndEnabled && graphic.raycastTarget && !graphic.canvasRenderer.cull
                    && FacesCamera(graphic)
                    && RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, position, cam)
                    && graphic.Raycast(position, cam))
                {
                    hits.Add((graphic, depth));
                }
            }

            for (int i = 0; i < t.childCount; i++)
                Collect(t.GetChild(i), false, position, cam, hits, ref depth);
        }

        bool FacesCamera(Graphic graphic)
        {
            if (!ignoreReversedGraphics) return true;
            return Vector3.Dot(Vector3.forward, graphic.transform.rotation * Vector3.forward) > 0f;
        }
    }
}
