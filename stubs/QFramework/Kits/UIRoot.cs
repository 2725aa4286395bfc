// Stand-in for QFramework's UIRoot: built in code as the UIRoot prefab is laid out (UI camera,
// a screen-space-camera Canvas with CanvasScaler and GraphicRaycaster, one layer per UILevel,
// an EventSystem when the scene has none). All on the "UI" layer (5); kept across scenes.
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QFramework
{
    public class UIRoot : MonoBehaviour
    {
        const int UILayer = 5;

        public Camera UICamera;
        public Canvas Canvas;
        public CanvasScaler CanvasScaler;
        public GraphicRaycaster GraphicRaycaster;

        RectTransform[] mLevels;
        static UIRoot sInstance;

        public static UIRoot Instance
        {
            get
            {
                if (sInstance == null) sInstance = FindObjectOfType<UIRoot>(true);
                if (sInstance == null) sInstance = Create();
                return sInstance;
            }
        }

        public void ScreenSpaceCameraRenderMode()
        {
            Canvas.renderMode = RenderMode.ScreenSpaceCamera;
            Canvas.worldCamera = UICamera;
        }

        // Puts a panel's GameObject under the layer of the level, stretched over it.
        internal void SetLevelOfPanel(UILevel level, Transform panel)
        {
            int index = Array.IndexOf(Enum.GetValues(typeof(UILevel)), level);
            panel.SetParent(mLevels[Math.Max(0, index)], false);
            if (panel is RectTransform rect) Stretch(rect);
        }

        static UIRoot Create()
        {
            var go = new GameObject("UIRoot") { layer = UILayer };
            DontDestroyOnLoad(go);
            var root = go.AddComponent<UIRoot>();

            var cameraObject = Child("UICamera", go.transform);
            root.UICamera = cameraObject.AddComponent<Camera>();
            root.UICamera.clearFlags = CameraClearFlags.Depth;
            root.UICamera.cullingMask = 1 << UILayer;

            var canvasObject = Child("Canvas", go.transform);
            root.Canvas = canvasObject.AddComponent<Canvas>();
            root.CanvasScaler = canvasObject.AddComponent<CanvasScaler>();
            root.CanvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            root.CanvasScaler.referenceResolution = new Vector2(1280, 720);
            root.GraphicRaycaster = canvasObject.AddComponent<GraphicRaycaster>();
            root.ScreenSpaceCameraRenderMode();

            var levels = (UILevel[])Enum.GetValues(typeof(UILevel));
            root.mLevels = new RectTransform[levels.Length];
            for (int i = 0; i < levels.Length; i++)
            {
                var rect = (RectTransform)Child(levels[i].ToString(), canvasObject.transform).transform;
                Stretch(rect);
                root.mLevels[i] = rect;
            }

            if (FindObjectOfType<EventSystem>(true) == null) Child("EventSystem", go.transform).AddComponent<EventSystem>();
            return root;
        }

        static GameObject Child(string name, Transform parent)
        {
            var child = new GameObject(name) { layer = UILayer };
            child.transform.SetParent(parent, false);
            return child;
        }

        static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
        }
    }
}
