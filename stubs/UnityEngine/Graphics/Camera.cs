// Stand-in for UnityEngine.Camera: plain camera state (nothing is drawn) and the screen, viewport and
// world conversions worked out from the camera's transform, projection and pixel size.
using System;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active GameObject tagged "MainCamera", as in Unity; null if none.</summary>
        public static Camera main
        {
            get
            {
                foreach (var camera in FindObjectsOfType<Camera>())
                    if (camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        /// <summary>Pixel size of the target texture, or of the screen when there is none (the camera covers all of it).</summary>
        public int pixelWidth => Math.Max(1, targetTexture != null ? targetTexture.width : Screen.width);
        public int pixelHeight => Math.Max(1, targetTexture != null ? targetTexture.height : Screen.height);
        public float aspect => (float)pixelWidth / pixelHeight;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var r = transform.rotation;
            var local = new Quaternion(-r.x, -r.y, -r.z, r.w) * (position - transform.position);
            float halfHeight = HalfHeightAt(local.z);
            float halfWidth = halfHeight * aspect;
            return new Vector3(
                halfWidth != 0f ? local.x / halfWidth * 0.5f + 0.5f : 0.5f,
                halfHeight != 0f ? local.y / halfHeight * 0.5f + 0.5f : 0.5f,
                local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfHeight = HalfHeightAt(position.z);
            float halfWidth = halfHeight * aspect;
            var local = new Vector3((position.x - 0.5f) * 2f * halfWidth, (position.y - 0.5f) * 2f * halfHeight, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var viewport = WorldToViewportPoint(position);
            return ViewportToScreenPoint(viewport);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        Vector3 ViewportToScreenPoint(Vector3 position)
            => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);

        Vector3 ScreenToViewportPoint(Vector3 position)
            => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);

        // Half the visible height at a distance along the view direction.
        float HalfHeightAt(float distance) => orthographic
            ? orthographicSize
            : distance * (float)Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0);
    }
}
