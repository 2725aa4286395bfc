// Stand-in for UnityEngine.UI.CanvasScaler: keeps its settings; in ConstantPixelSize mode its
// scaleFactor is applied to the Canvas on the same object.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

        ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        float m_ScaleFactor = 1f;

        public ScaleMode uiScaleMode
        {
            get => m_UiScaleMode;
            set { m_UiScaleMode = value; Apply(); }
        }

        public float scaleFactor
        {
            get => m_ScaleFactor;
            set { m_ScaleFactor = Mathf.Max(0.01f, value); Apply(); }
        }

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        protected override void OnEnable()
        {
            base.OnEnable();
            Apply();
        }

        void Apply()
        {
            // Other modes set nothing here; Unity's scale by screen size or DPI.
            if (m_UiScaleMode != ScaleMode.ConstantPixelSize) return;
            var canvas = GetComponent<Canvas>();
            if (canvas != null) canvas.scaleFactor = m_ScaleFactor;
        }
    }
}
