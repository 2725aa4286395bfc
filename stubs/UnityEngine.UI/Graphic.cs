// Stand-in for UnityEngine.UI.Graphic and MaskableGraphic: color, raycast target, material and the
// raycast filters of the hierarchy are real state; meshes are filled only when asked, never drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        static Material s_DefaultUI;

        protected Material m_Material;
        Color m_Color = Color.white;
        bool m_RaycastTarget = true;
        CanvasRenderer m_CanvasRenderer;

        // Unity's default UI material ("UI/Default" shader); it only carries settings here.
        public virtual Material defaultMaterial => s_DefaultUI ??= new Material(Shader.Find("UI/Default"));

        public virtual Color color
        {
            get => m_Color;
            set { if (m_Color != value) { m_Color = value; SetVerticesDirty(); } }
        }

        public virtual bool raycastTarget
        {
            get => m_RaycastTarget;
            set => m_RaycastTarget = value;
        }

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set { if (m_Material != value) { m_Material = value; SetMaterialDirty(); } }
        }

        /// <summary>
        /// Returns material as is; Unity's passes it through the object's IMaterialModifier
        /// components, such as Mask.
        /// </summary>
        public virtual Material materialForRendering => material;

        public RectTransform rectTransform => transform as RectTransform;

        // The nearest enabled Canvas at or above this object.
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                    if (m_CanvasRenderer == null) m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return m_CanvasRenderer;
            }
        }

        // Nothing is rebuilt or drawn here; subclasses may still hook these.
        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }

        /// <summary>
        /// No pixel snapping, unlike Unity's on a pixel-perfect screen-space canvas.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform.rect;

        // One quad over the rect, tinted with color, UVs 0..1.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin, 0f), c, new Vector4(0f, 0f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax, 0f), c, new Vector4(0f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax, 0f), c, new Vector4(1f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin, 0f), c, new Vector4(1f, 0f, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        // Asks the raycast filters (and canvas groups) on this object and its parents, as Unity does.
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            bool ignoreParentGroups = false;
            for (var t = transform; t != null; t = t.parent)
            {
                bool continueTraversal = true;
                foreach (var component in t.GetComponents<Component>())
                {
                    if (component is Canvas c && c.overrideSorting) continueTraversal = false;
                    if (!(component is ICanvasRaycastFilter filter)) continue;
                    if (component is Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;

                    bool valid = true;
                    if (component is CanvasGroup group)
                    {
                        if (!ignoreParentGroups && group.ignoreParentGroups)
                        {
                            ignoreParentGroups = true;
                            valid = filter.IsRaycastLocationValid(sp, eventCamera);
                        }
                        else if (!ignoreParentGroups)
                        {
                            valid = filter.IsRaycastLocationValid(sp, eventCamera);
                        }
                    }
                    else
                    {
                        valid = filter.IsRaycastLocationValid(sp, eventCamera);
                    }

                    if (!valid) return false;
                }
                if (!continueTraversal) break;
            }
            return true;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }
}
