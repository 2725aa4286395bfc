// Stand-in for the parts of UnityEngine.Rendering (core render pipeline) and
// UnityEngine.Rendering.Universal (URP) that the program touches. Nothing renders here: the camera
// callbacks never fire, command buffers and passes record nothing; camera data keeps its settings.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) { }

        public void Submit() { }
    }

    public struct RenderTargetIdentifier
    {
        readonly Texture mTexture;

        public RenderTargetIdentifier(Texture tex) { mTexture = tex; }

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = string.Empty;

        public void Blit(Texture source, RenderTargetIdentifier dest) { }

        public void Clear() { }

        public void Release() { }

        public void Dispose() { }
    }

    public static class CommandBufferPool
    {
        public static CommandBuffer Get(string name) => new CommandBuffer { name = name };

        public static void Release(CommandBuffer buffer) => buffer?.Clear();
    }

    public class RTHandle
    {
        internal RTHandle(Texture texture) { rt = texture as RenderTexture; }

        public RenderTexture rt { get; private set; }

        /// <summary>Frees the handle only; a wrapped texture stays with its owner.</summary>
        public void Release() => rt = null;
    }

    public static class RTHandles
    {
        public static RTHandle Alloc(Texture texture) => new RTHandle(texture);
    }

    public static class Blitter
    {
        public static void BlitCameraTexture(CommandBuffer cmd, RTHandle source, RTHandle destination) { }
    }

    public static class RenderPipelineManager
    {
        // Raised by a render loop; nothing renders here, so they never fire.
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType
    {
        Base = 0,
        Overlay = 1,
    }

    public enum RenderPassEvent
    {
        BeforeRendering = 0,
        BeforeRenderingOpaques = 250,
        AfterRenderingOpaques = 300,
        BeforeRenderingTransparents = 450,
        AfterRenderingTransparents = 500,
        BeforeRenderingPostProcessing = 550,
        AfterRenderingPostProcessing = 600,
        AfterRendering = 1000,
    }

    [Flags]
    public enum ScriptableRenderPassInput
    {
        None = 0,
        Depth = 1,
        Normal = 2,
        Color = 4,
        Motion = 8,
    }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; }

        internal ScriptableRenderPassInput Input { get; private set; }

        public void ConfigureInput(ScriptableRenderPassInput passInput) => Input = passInput;

        public abstract void Execute(ScriptableRenderContext context, ref RenderingData renderingData);
    }

    public class ScriptableRenderer
    {
        /// <summary>No camera color target exists without rendering.</summary>
        public RTHandle cameraColorTargetHandle => null;

        /// <summary>A pass would run during the camera's next render; nothing renders here.</summary>
        public void EnqueuePass(ScriptableRenderPass pass) { }
    }

    public struct CameraData
    {
        public Camera camera;
        public ScriptableRenderer renderer;
    }

    public struct RenderingData
    {
        public CameraData cameraData;
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        readonly List<Camera> mCameraStack = new List<Camera>();
        ScriptableRenderer mRenderer;

        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;
        public List<Camera> cameraStack => mCameraStack;
        public bool renderPostProcessing { get; set; }
        public ScriptableRenderer scriptableRenderer => mRenderer ??= new ScriptableRenderer();
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data component, added on first use as in URP.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.gameObject.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
