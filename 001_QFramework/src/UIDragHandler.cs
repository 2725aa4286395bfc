/*
 * Lets a pointer drag reposition a UI panel from a handle area while the grab point stays under
 * the pointer. OnBeginDrag checks that the press landed on the handle and records the offset
 * between the target and the pointer in the parent's plane. OnDrag reapplies that offset, and
 * OnEndDrag raises DragEnded. Inside a native UIKit window with MovesNativeWindow set, the begin
 * step hands the gesture to the window transport instead.
 */
using QFramework;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIDragHandler : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    [SerializeField]
    [Tooltip("允许触发拖拽的区域，留空则默认使用当前物体")]
    private RectTransform mDragHandle;

    [SerializeField]
    [Tooltip("要移动的目标面板，留空则默认使用父物体")]
    private RectTransform mDragTarget;

    private bool mIsDragging;
    /// <summary>
    /// Target position minus pointer world point at drag start. For example, a target at (100,50)
    /// grabbed at (120,60) gives (-20,-10), so a pointer at (200,80) puts the target at (180,70).
    /// </summary>
    private Vector3 mDragWorldOffset;

    public bool Locked { get; set; }
    public bool MovesNativeWindow { get; set; }
    public RectTransform DragTarget
    {
        get
        {
            // Fills in the defaults here as well, because this property may be read before Awake
            // has run.
            CacheDragContext();
            return GetDragTarget();
        }
    }

    public event System.Action<RectTransform> DragEnded;

    private void Awake()
    {
        CacheDragContext();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Cleared first so that any early return below leaves OnDrag and OnEndDrag inactive.
        mIsDragging = false;

        if (MovesNativeWindow && NativeUIKitWindow.Contains(this))
        {
            if (eventData.button == PointerEventData.InputButton.Left && CanStartDrag(eventData))
            {
                // Pressable widgets under the pointer keep the press; only empty areas move the native window.
                var selectable = ExecuteEvents.GetEventHandler<ISelectHandler>(
                    eventData.pointerPressRaycast.gameObject);
                if (selectable == null)
                    NativeUIKitWindow.Current.Transport.BeginMove();
            }

            // Returns even when no window move began, so a panel inside a native window is never
            // dragged within the canvas.
            return;
        }

        // Locked is checked only here; setting it during a drag does not stop a drag already under
        // way.
        if (Locked)
            return;

        if (!CanStartDrag(eventData))
            return;

        if (!TryGetDragWorldPoint(eventData, out var pointerWorldPoint))
            return;

        mDragWorldOffset = GetDragTarget().position - pointerWorldPoint;
        mIsDragging = true;
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!mIsDragging)
            return;

        if (!TryGetDragWorldPoint(eventData, out var pointerWorldPoint))
            return;

        GetDragTarget().position = pointerWorldPoint + mDragWorldOffset;
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        var wasDragging = mIsDragging;
        mIsDragging = false;

        // DragEnded fires only for drags that passed every check in OnBeginDrag.
        if (wasDragging)
            DragEnded?.Invoke(GetDragTarget());
    }

    private void CacheDragContext()
    {
        if (mDragHandle == null)
            mDragHandle = transform as RectTransform;

        if (mDragTarget == null)
        {
            mDragTarget = transform.parent as RectTransform;
            if (mDragTarget == null)
                mDragTarget = transform as RectTransform;
        }
    }

    private RectTransform GetDragHandle()
    {
        return mDragHandle != null ? mDragHandle : transform as RectTransform;
    }

    private RectTransform GetDragTarget()
    {
        return mDragTarget != null ? mDragTarget : transform as RectTransform;
    }

    private bool CanStartDrag(PointerEventData eventData)
    {
        var dragTarget = GetDragTarget();
        if (dragTarget == null)
            return false;

        var dragHandle = GetDragHandle();
        if (dragHandle == null)
            return true;

        if (!RectTransformUtility.RectangleContainsScreenPoint(dragHandle, eventData.pressPosition, eventData.pressEventCamera))
            return false;

        var hitObject = eventData.pointerPressRaycast.gameObject;
        if (hitObject == null)
            return false;

        var hitTransform = hitObject.transform;
        // The press position must lie inside the handle rect, and the pressed raycast object must
        // be the handle or one of its descendants, so an object drawn over the handle from another
        // hierarchy does not start a drag.
        return hitTransform == dragHandle || hitTransform.IsChildOf(dragHandle);
    }

    private bool TryGetDragWorldPoint(PointerEventData eventData, out Vector3 worldPoint)
    {
        var dragTarget = GetDragTarget();
        // Projects onto the parent's plane so the world point lies in the space the target moves
        // in; a root target uses its own rect.
        var parent = dragTarget != null ? dragTarget.parent as RectTransform : null;
        if (parent == null)
            parent = dragTarget;

        if (parent == null)
        {
            worldPoint = Vector3.zero;
            return false;
        }

        return RectTransformUtility.ScreenPointToWorldPointInRectangle(
            parent,
            eventData.position,
            eventData.pressEventCamera,
            out worldPoint);
    }
}
