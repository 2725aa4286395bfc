// Stand-in for the uGUI layout components (LayoutGroup and its kinds, LayoutElement,
// ContentSizeFitter, AspectRatioFitter), ILayoutElement, LayoutRebuilder and LayoutUtility.
// No layout engine: the components keep their settings and rebuilding moves nothing; LayoutUtility
// reads the ILayoutElement components as Unity does.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        RectOffset m_Padding = new RectOffset();

        public RectOffset padding
        {
            get => m_Padding;
            set => m_Padding = value;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        int m_ConstraintCount = 2;

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; } = Vector2.zero;

        public int constraintCount
        {
            get => m_ConstraintCount;
            set => m_ConstraintCount = Math.Max(1, value);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
        public virtual float flexibleHeight { get; set; } = -1f;
        public virtual int layoutPriority { get; set; } = 1;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }

        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;
        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public float aspectRatio { get; set; } = 1f;
    }

    public class LayoutRebuilder
    {
        // No layout engine: there is nothing to recompute.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }

        /// <summary>
        /// Empty, unlike Unity's, which queues the layout root for the next canvas update.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    public static class LayoutUtility
    {
        public static float GetPreferredHeight(RectTransform rect)
        {
            return Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0f),
                GetLayoutProperty(rect, e => Mathf.Max(e.minHeight, e.preferredHeight), 0f));
        }

        // The value from the highest-priority enabled ILayoutElement on the object; negative values are ignored.
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
        {
            if (rect == null) return 0f;
            float result = defaultValue;
            int maxPriority = int.MinValue;
            foreach (var component in rect.GetComponents<Component>())
            {
                if (!(component is ILayoutElement element)) continue;
                if (component is Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;
                int priority = element.layoutPriority;
                if (priority < maxPriority) continue;
                float value = property(element);
                if (value < 0f) continue;
                if (priority > maxPriority)
                {
                    result = value;
                    maxPriority = priority;
                }
                else if (value > result)
                {
                    result = value;
                }
            }
            return result;
        }
    }
}
