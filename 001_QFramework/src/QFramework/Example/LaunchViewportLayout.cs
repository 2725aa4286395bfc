namespace QFramework.Example
{
    using UnityEngine;

    /// <summary>
    ///     Fits the login design into its viewport. In play mode the content
    ///     follows the shared main-window frame; outside play mode the whole
    ///     subtree is scaled to the design resolution, preserving widget
    ///     centers, font proportions and spacing.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public sealed class LaunchViewportLayout : MonoBehaviour
    {
        /// <summary>
        ///     Design resolution the content is scaled from outside play mode.
        /// </summary>
        [SerializeField] public Vector2 ReferenceResolution = new Vector2(1920f, 1080f);
        /// <summary>
        ///     Child laid out each time the viewport changes.
        /// </summary>
        [SerializeField] public RectTransform Content;

        /// <summary>
        ///     The viewport this component inhabits (its own transform).
        /// </summary>
        private RectTransform mViewport;

        /// <summary>
        ///     Last applied viewport size; avoid re-running every canvas
        ///     pass.
        /// </summary>
        private Vector2 mLastSize = new Vector2(-1f, -1f);

        /// <summary>
        ///     Guards against dimension-change re-entrancy.
        /// </summary>
        private bool mApplying;

        private SharedWindowFrameBinder mWindowFrameBinder;

        /// <summary>
        ///     Subscribes to canvas rendering and applies the layout.
        /// </summary>
        private void OnEnable()
        {
            mViewport = (RectTransform)transform;
            // The sentinel -1,-1 never equals a real size, so the first refresh always applies.
            mLastSize = new Vector2(-1f, -1f);
            // Runs before every canvas render; the size check below keeps this cheap when nothing
            // changed.
            Canvas.willRenderCanvases += RefreshLayout;
            RefreshLayout();
        }

        /// <summary>
        ///     Removes the canvas subscription and releases the frame binder.
        /// </summary>
        private void OnDisable()
        {
            Canvas.willRenderCanvases -= RefreshLayout;
            // The binder is created lazily in refresh, so it is released and recreated across
            // enable cycles.
            mWindowFrameBinder?.Unbind();
            mWindowFrameBinder = null;
        }

        /// <summary>
        ///     Recomputes when this component's own viewport changes.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            RefreshLayout();
        }

        /// <summary>
        ///     Forces the next refresh to recompute (inspector edit of the
        ///     design reference).
        /// </summary>
        private void OnValidate()
        {
            // Only invalidates the cache; the recompute runs on the next canvas pass.
            mLastSize = new Vector2(-1f, -1f);
        }

        /// <summary>
        ///     Applies the shared window frame in play mode, or scales the
        ///     content to the design resolution otherwise.
        /// </summary>
        public void RefreshLayout()
        {
            // Applying layout can change child rects and re-raise dimension change; the flag stops
            // that recursion.
            if (mApplying || Content == null || !isActiveAndEnabled)
            {
                return;
            }

            if (mViewport == null)
            {
                mViewport = (RectTransform)transform;
            }

            Vector2 size = mViewport.rect.size;
            // Zero or negative sizes occur mid-layout; skipping them avoids a divide by zero in
            // the scale below.
            if (size.x <= 0f || size.y <= 0f || size == mLastSize)
            {
                return;
            }

            bool playerWindow = Application.isPlaying;
            // Edit mode needs a positive design resolution; play mode ignores it and uses the
            // shared frame.
            if (playerWindow || ReferenceResolution.x > 0f
                && ReferenceResolution.y > 0f)
            {
                mApplying = true;
                try
                {
                    // Recorded before applying so a re-entrant or failing apply is not retried
                    // every frame for the same size.
                    mLastSize = size;
                    if (playerWindow)
                    {
                        if (mWindowFrameBinder == null)
                        {
                            var frameModel = GameApp.Interface.GetModel<MainPanelWindowFrameModel>();
                            // The shared frame is initialized once, on first play-mode refresh,
                            // before the binder starts applying it.
                            WindowFrameLayoutUtility.InitializeSharedFrame(frameModel, Content);
                            mWindowFrameBinder = new SharedWindowFrameBinder(
                                frameModel, Content, null, null, null);
                        }
                        mWindowFrameBinder.Apply();
                    }
                    else
                    {
                        // Uniform fit: a 960x540 viewport with a 1920x1080 design gives scale 0.5;
                        // 960x1080 gives 0.5 too, the tighter axis.
                        float scale = Mathf.Min(
                            size.x / ReferenceResolution.x,
                            size.y / ReferenceResolution.y);
                        Content.localScale = new Vector3(scale, scale, 1f);
                        // Enlarges the content so that after scaling it fills the viewport: 960 /
                        // 0.5 - 960 = 960 extra width, unscaled 1920.
                        Content.sizeDelta = size / scale - size;
                    }
                }
                finally
                {
                    mApplying = false;
                }
            }
        }
    }
}
