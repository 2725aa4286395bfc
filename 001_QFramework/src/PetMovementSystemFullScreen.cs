/*
 * Moves the pet's anchor node in world space through the main camera for dragging, snapping to the
 * left or right screen edge, and saving and restoring its viewport position. BeginDragWindow
 * stores the pointer offset, DrawPetToPointer_Position follows the mouse, and EndDragWindow snaps
 * and writes edge data into PetRuntimeModel. mIsDragging gates the last two, which do nothing
 * unless a begin or RestoreDisplayViewport set it. Visibility and clamping use orthographicSize,
 * so they assume an orthographic camera.
 */
using QFramework;
using QFramework.Example;
using UnityEngine;

public class PetMovementSystemFullScreen : AbstractSystem
{
    /// <summary>
    /// Viewport fractions: within 0.025 of the screen width counts as near an edge, within 0.005 as
    /// touching.
    /// </summary>
    private const float EdgeEnterThreshold = 0.025f;
    private const float EdgeTouchThreshold = 0.005f;

    private PetRuntimeModel mRuntime;
    private PetAssetModel mPetAssetModel;
    private bool mIsDragging;
    private Vector3 mDragOffset;

    private Camera mPetCamera;
    private Transform mPetNodeTransform;

    protected override void OnInit()
    {
        mRuntime = this.GetModel<PetRuntimeModel>();
        mPetAssetModel = this.GetModel<PetAssetModel>();
        // Camera and node are cached once, so SceneController.Default must exist when the system
        // initializes.
        mPetCamera = Camera.main;
        mPetNodeTransform = SceneController.Default.PetNode;
    }

    /// <summary>
    /// Returns the node's viewport position clamped to 0..1, or false with (0.5, 0.5) when the
    /// camera or node is missing.
    /// </summary>
    public bool TryGetDisplayViewport(out Vector2 viewport)
    {
        viewport = new Vector2(0.5f, 0.5f);
        if (mPetCamera == null || mPetNodeTransform == null)
            return false;

        var vp = mPetCamera.WorldToViewportPoint(mPetNodeTransform.position);
        viewport = new Vector2(
            Mathf.Clamp01(vp.x),
            Mathf.Clamp01(vp.y));
        return true;
    }

    public void RestoreDisplayViewport(Vector2 viewport)
    {
        if (mPetCamera == null || mPetNodeTransform == null)
            return;

        // Drops any running drag before moving the node; the flag is raised again before
        // EndDragWindow so that method does not exit early.
        mIsDragging = false;

        float anchorDepth = mPetCamera
            .WorldToViewportPoint(mPetNodeTransform.position).z;
        var restored = mPetCamera.ViewportToWorldPoint(new Vector3(
            Mathf.Clamp01(viewport.x),
            Mathf.Clamp01(viewport.y),
            anchorDepth));
        // Only x and y are restored; the node keeps its depth.
        restored.z = mPetNodeTransform.position.z;
        mPetNodeTransform.position = restored;

        // Second pass: pulls the visible bounds' center into the viewport. A center at viewport x
        // 1.1 clamps to 1.0, so the node shifts left by that difference, z untouched.
        if (mPetAssetModel.CurrentPetInstance != null &&
            TryGetPetWorldBounds(
                mPetAssetModel.CurrentPetInstance.transform,
                out var visibleBounds))
        {
            var boundsViewport = mPetCamera.WorldToViewportPoint(
                visibleBounds.center);
            var boundsRestored = mPetCamera.ViewportToWorldPoint(new Vector3(
                Mathf.Clamp01(boundsViewport.x),
                Mathf.Clamp01(boundsViewport.y),
                boundsViewport.z));
            var correction = boundsRestored - visibleBounds.center;
            correction.z = 0f;
            mPetNodeTransform.position += correction;
        }

        // Forces the usual end-of-drag snap and edge detection to run on the restored position.
        mIsDragging = true;
        EndDragWindow();
    }

    /// <summary>
    /// Does nothing while an exclusive presentation runs; the offset keeps the grab point under the
    /// cursor during the drag.
    /// </summary>
    public void BeginDragWindow()
    {
        if (this.GetSystem<PetPresentationSystem>()
            .HasExclusivePresentation)
            return;
        mIsDragging = true;

        Vector3 mousePos = Input.mousePosition;
        // Input.mousePosition has z 0, so this conversion relies on the orthographic camera.
        Vector3 petWorld = mPetCamera.ScreenToWorldPoint(mousePos);
        mDragOffset = mPetNodeTransform.position - petWorld;
    }

    public void DrawPetToPointer_Position()
    {
        if (!mIsDragging) return;

        Vector3 mousePos = Input.mousePosition;
        Vector3 worldPos =
            mPetCamera.ScreenToWorldPoint(mousePos) + mDragOffset;
        // Depth is preserved and only x is clamped; y is left free.
        worldPos.z = mPetNodeTransform.position.z;

        Vector3 restrictedPos = ClampToViewport(worldPos);
        mPetNodeTransform.position = restrictedPos;
    }

    /// <summary>
    /// Example: a node at viewport x 0.02 has left distance 0.02, within 0.025, so with half the
    /// body visible it snaps to x 0 and CurrentEdge becomes Left. At x 0.5 CurrentEdge is None and
    /// the info falls to top or bottom.
    /// </summary>
    public void EndDragWindow()
    {
        if (!mIsDragging) return;
        mIsDragging = false;

        float horizontalDistance;
        ScreenEdge candidate;

        Vector3 pos = mPetNodeTransform.position;
        Vector3 vp = mPetCamera.WorldToViewportPoint(pos);

        float left = vp.x;
        float right = 1f - vp.x;
        horizontalDistance = Mathf.Min(left, right);
        candidate = left <= right ? ScreenEdge.Left : ScreenEdge.Right;

        // 切换状态机/动画前直接判定以及左右贴边
        bool atLeastHalfBodyVisible =
            IsAtLeastHalfPetBodyVisibleVertically();
        if (atLeastHalfBodyVisible &&
            horizontalDistance <= EdgeEnterThreshold)
        {
            var snapped = SnapToHorizontalEdge(
                mPetNodeTransform.position,
                candidate);
            mPetNodeTransform.position = snapped;
            vp = mPetCamera.WorldToViewportPoint(snapped);
        }

        // With less than half the body visible, edge info is reset to its default and the edge is
        // None.
        var info = atLeastHalfBodyVisible
            ? DetectEdgeFromViewport(vp, EdgeEnterThreshold)
            : default(EdgeInfo);
        mRuntime.CurrentEdgeInfo = info;
        mRuntime.CurrentEdge = atLeastHalfBodyVisible &&
            horizontalDistance <= EdgeEnterThreshold
                ? candidate
                : ScreenEdge.None;
    }

    /// <summary>
    /// Re-fetches the node if it was missing at init and lets SceneController move it; false only
    /// when no node is available.
    /// </summary>
    public bool MovePetNodeToFixedPosition(
        SceneController.EPetNodePosition position)
    {
        if (mPetNodeTransform == null && SceneController.Default != null)
            mPetNodeTransform = SceneController.Default.PetNode;
        if (mPetNodeTransform == null)
            return false;

        SceneController.Default.SwitchPetNodeFixedPosition(position);
        return true;
    }

    /// <summary>
    /// Keeps x within the camera's visible width: camera x 0, size 5 and aspect 16/9 give a range
    /// of about -8.89 to 8.89.
    /// </summary>
    private Vector3 ClampToViewport(Vector3 worldPos)
    {
        float camHalfHeight = mPetCamera.orthographicSize;
        float camHalfWidth = camHalfHeight * mPetCamera.aspect;
        Vector3 camPos = mPetCamera.transform.position;

        float minX = camPos.x - camHalfWidth;
        float maxX = camPos.x + camHalfWidth;
        float x = Mathf.Clamp(worldPos.x, minX, maxX);

        float y = worldPos.y;

        return new Vector3(x, y, worldPos.z);
    }

    /// <summary>
    /// Falls back to the node pivot lying inside the vertical viewport when there is no instance,
    /// no bounds, or zero height. Example: bounds y -6..-2 against camera -5..5 overlap by 3 of
    /// height 4, which passes the 2 needed.
    /// </summary>
    private bool IsAtLeastHalfPetBodyVisibleVertically()
    {
        if (mPetCamera == null)
            return false;

        if (mPetAssetModel == null ||
            mPetAssetModel.CurrentPetInstance == null)
        {
            var viewportPosition =
                mPetCamera.WorldToViewportPoint(mPetNodeTransform.position);
            return viewportPosition.y >= 0f && viewportPosition.y <= 1f;
        }

        if (!TryGetPetWorldBounds(
                mPetAssetModel.CurrentPetInstance.transform,
                out var bounds))
        {
            var viewportPosition =
                mPetCamera.WorldToViewportPoint(mPetNodeTransform.position);
            return viewportPosition.y >= 0f && viewportPosition.y <= 1f;
        }

        var cameraBottom = mPetCamera.transform.position.y -
            mPetCamera.orthographicSize;
        var cameraTop = mPetCamera.transform.position.y +
            mPetCamera.orthographicSize;
        var height = bounds.size.y;
        if (height <= Mathf.Epsilon)
        {
            var viewportPosition =
                mPetCamera.WorldToViewportPoint(mPetNodeTransform.position);
            return viewportPosition.y >= 0f && viewportPosition.y <= 1f;
        }

        var overlap = Mathf.Clamp(
            Mathf.Min(bounds.max.y, cameraTop) -
                Mathf.Max(bounds.min.y, cameraBottom),
            0f,
            height);
        return overlap >= height * 0.5f;
    }

    private bool TryGetPetWorldBounds(
        Transform root,
        out Bounds bounds)
    {
        bounds = default;
        if (root == null)
            return false;

        // An enabled Collider2D wins, even on an inactive child; otherwise enabled renderers on
        // active objects are merged into one box.
        var collider = root.GetComponentInChildren<Collider2D>(true);
        if (collider != null && collider.enabled)
        {
            bounds = collider.bounds;
            return true;
        }

        var renderers = root.GetComponentsInChildren<Renderer>();
        var hasBounds = false;
        for (var index = 0; index < renderers.Length; index++)
        {
            var candidate = renderers[index];
            if (candidate == null || !candidate.enabled)
                continue;
            if (!hasBounds)
            {
                bounds = candidate.bounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(candidate.bounds);
            }
        }
        return hasBounds;
    }

    /// <summary>
    /// Distances past an edge clamp to 0. The horizontal edge wins when near, otherwise the nearer
    /// of top and bottom: viewport (0.5, 0.01) gives Bottom, distance 0.01, near but not touching.
    /// Ties pick Left or Top.
    /// </summary>
    private EdgeInfo DetectEdgeFromViewport(Vector3 vpPos, float nearThreshold)
    {
        float left = Mathf.Max(vpPos.x, 0f);
        float right = Mathf.Max(1f - vpPos.x, 0f);
        float bottom = Mathf.Max(vpPos.y, 0f);
        float top = Mathf.Max(1f - vpPos.y, 0f);

        float horizontalDistance = Mathf.Min(left, right);
        float verticalDistance = Mathf.Min(top, bottom);

        ScreenEdge edge;
        float dist;
        if (horizontalDistance <= nearThreshold)
        {
            edge = left <= right ? ScreenEdge.Left : ScreenEdge.Right;
            dist = horizontalDistance;
        }
        else
        {
            edge = top <= bottom ? ScreenEdge.Top : ScreenEdge.Bottom;
            dist = verticalDistance;
        }

        return new EdgeInfo
        {
            Edge = edge,
            Distance = dist,
            IsNear = dist <= nearThreshold,
            IsTouching = dist <= EdgeTouchThreshold
        };
    }

    /// <summary>
    /// Keeps viewport y and depth, moves x to 0 or 1, and restores the node's z before clamping.
    /// </summary>
    private Vector3 SnapToHorizontalEdge(
        Vector3 worldPos,
        ScreenEdge edge)
    {
        var viewport = mPetCamera.WorldToViewportPoint(worldPos);
        viewport.x = edge == ScreenEdge.Left ? 0f : 1f;
        var snapped = mPetCamera.ViewportToWorldPoint(viewport);
        snapped.z = mPetNodeTransform.position.z;

        // 横向贴边时也限制在安全区域内，防止宠物被挤到屏幕外
        return ClampToViewport(snapped);
    }
}
