// Stand-in for UnityEngine's UI module: Canvas, RenderMode, CanvasGroup, CanvasRenderer and
// ICanvasRaycastFilter. Nothing is drawn; settings are kept and the will-render events fire once a
// frame (after LateUpdate) and on ForceUpdateCanvases.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases preWillRenderCanvases;
        public static event WillRenderCanvases willRenderCanvases;

        static Canvas()
        {
            EngineLoop.LateTick += SendWillRenderCanvases;
        }

        static void SendWillRenderCanvases()
        {
            preWillRenderCanvases?.Invoke();
            willRenderCanvases?.Invoke();
        }

        public static void ForceUpdateCanvases() => SendWillRenderCanvases();

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public float scaleFactor { get; set; } = 1f;

        // The topmost Canvas above (or at) this one.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var canvas = t.GetComponent<Canvas>();
                    if (canvas != null && canvas.enabled) root = canvas;
                }
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        float m_Alpha = 1f;

        public float alpha
        {
            get => m_Alpha;
            set => m_Alpha = Mathf.Clamp01(value);
        }

        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
    }

    public sealed class CanvasRenderer : Component
    {
        float m_Alpha = 1f;

        public bool cull { get; set; }

        public void SetAlpha(float alpha) => m_Alpha = alpha;
        public float GetAlpha() => m_Alpha;

        // Drops the mesh and materials; there is nothing drawn here.
        public void Clear() { }
    }
}
