/*
 * Start hooks the pet object's pointer events through QFramework transform helpers and looks up
 * the systems and display model from the GameApp architecture. A left drag begins only in
 * BeginDrag and only when no exclusive presentation is active. FinishDrag undoes the drag. It is
 * reached from left pointer up, LateUpdate polling, focus loss, pause, disable, or a display
 * placement change. Per-press flags stop the click that follows a drag from also counting as a
 * click.
 */
using QFramework;
using QFramework.Example;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// 宠物鼠标事件统一入口。
/// 负责把指针按下、点击、拖拽和左键按住状态分发到 MovementSystem、InteractionSystem 与 WindowSystem。
/// 这里只做交互入口整合，不直接推进动画或状态切换逻辑。
/// </summary>
public class PetPointerHandler : MonoBehaviour
{
    private PetMovementSystemFullScreen mMovementSystemFullScreen;
    private PetInteractionSystem mInteractionSystem;
    private PetWindowSystem mWindowSystem;
    private PetPresentationSystem mPresentationSystem;
    /// <summary>当前这次按下已经决定抑制拖拽，结束当前按压前一直有效。</summary>
    private bool mSuppressDragCurPress;
    /// <summary>按住任意鼠标按钮期间持续通知玩家活动。</summary>
    private bool mPlayerHolding;
    /// <summary>
    /// True from a real begin-drag until FinishDrag; HandlePointerDrag does nothing without it.
    /// </summary>
    private bool mDragging;
    /// <summary>
    /// When set, HandlePointerClick swallows the next click. Moving during a drag and FinishDrag
    /// set it. A press with no drag active, a drag start, disable, or the swallowed click clear it.
    /// </summary>
    private bool mDraggingCurPress;
    /// <summary>
    /// Lets FinishDrag run its cleanup at most once per drag.
    /// </summary>
    private bool mLeftDragActive;
    /// <summary>
    /// Captured at drag start, so EndDrag goes to the same UI controller even if Default changes.
    /// </summary>
    private PetUIController mDragEntries;
    private PetDisplayModel mDisplayModel;

    /// <summary>
    /// A placement change cancels any jump and ends the drag, notifying interaction and restoring
    /// chat.
    /// </summary>
    private void CancelDragForDisplayChange()
    {
        QFramework.Architecture<GameApp>.Interface?.GetSystem<PetPresentationSystem>()?.CancelJumpInteraction();
        FinishDrag(true, true);
    }

    private void OnDestroy()
    {
        if (mDisplayModel != null)
        {
            mDisplayModel.PlacementChanging -= CancelDragForDisplayChange;
        }
    }

    /// <summary>
    /// Ends the drag without notifying interaction or restoring chat. Clearing the swallow flag
    /// keeps a leftover click from being eaten after the handler is enabled again.
    /// </summary>
    private void OnDisable()
    {
        mPlayerHolding = false;
        QFramework.Architecture<GameApp>.Interface?.GetSystem<PetPresentationSystem>()?.CancelJumpInteraction();
        FinishDrag(false, false);
        mDraggingCurPress = false;
    }

    private void OnApplicationFocus(bool focused)
    {
        // Focus loss, and pause below, end the drag with interaction notified but chat not
        // restored.
        if (!focused)
        {
            FinishDrag(true, false);
        }
    }

    private void OnApplicationPause(bool paused)
    {
        if (paused)
        {
            FinishDrag(true, false);
        }
    }

    // 鼠标按钮状态在入口持续观察；直接按钮事件可能漏掉 UI 遮挡等边界情况。
    private void LateUpdate()
    {
        if (mPlayerHolding)
        {
            mPresentationSystem?.NotifyPlayerActivity();
            // Stays set only while a mouse button is held, so activity is reported every frame of
            // the hold, including the frame the release is first seen.
            mPlayerHolding = Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2);
        }

        // 左键已松开但拖拽仍未结束时在这里收尾，UI 遮挡或事件漏送时也不能保留半拖拽状态。
        if (mLeftDragActive && !Input.GetMouseButton(0))
        {
            FinishDrag(true, true);
        }
    }

    private void Start()
    {
        mMovementSystemFullScreen = QFramework.Architecture<GameApp>.Interface.GetSystem<PetMovementSystemFullScreen>();
        mInteractionSystem = QFramework.Architecture<GameApp>.Interface.GetSystem<PetInteractionSystem>();
        mWindowSystem = QFramework.Architecture<GameApp>.Interface.GetSystem<PetWindowSystem>();
        mPresentationSystem = QFramework.Architecture<GameApp>.Interface.GetSystem<PetPresentationSystem>();
        mDisplayModel = QFramework.Architecture<GameApp>.Interface.GetModel<PetDisplayModel>();
        mDisplayModel.PlacementChanging += CancelDragForDisplayChange;

        transform.OnPointerDownEvent(HandlePointerDown);
        transform.OnInitializePotentialDragEvent(HandleInitializePotentialDrag);
        transform.OnBeginDragEvent(HandleBeginDrag);
        transform.OnDragEvent(HandlePointerDrag);
        transform.OnPointerUpEvent(HandlePointerUp);
        transform.OnPointerClickEvent(HandlePointerClick);
    }

    // 只有左键按下开始时才决定这次是否为独占表现抑制拖拽；一次左键按压内保持同一判定。
    private void HandlePointerDown(PointerEventData data)
    {
        mPlayerHolding = true;
        mPresentationSystem?.NotifyPlayerActivity();
        // A press that comes during an active drag leaves the swallow flag alone, so the drag's
        // click is still swallowed.
        if (!mLeftDragActive)
        {
            mDraggingCurPress = false;
        }
        if (data.button == PointerEventData.InputButton.Left)
        {
            // Only a left press samples the exclusive-presentation flag. The value holds until the
            // next left press.
            mSuppressDragCurPress = mPresentationSystem.HasExclusivePresentation;
        }
    }

    // 从这里断开拖拽，拖拽事件就不会启动，本次按钮仍会按普通点击结束。
    private void HandleInitializePotentialDrag(PointerEventData data)
    {
        if (data.button == PointerEventData.InputButton.Left && mSuppressDragCurPress)
        {
            data.pointerDrag = null;
        }
    }

    // 只有真正发生 Unity EventSystem 的拖拽时，才切换 Movement 的拖拽控制权。
    private void HandleBeginDrag(PointerEventData data)
    {
        // Checks exclusive presentation again, since it may have become active after the press.
        if (data.button != PointerEventData.InputButton.Left || mLeftDragActive || mSuppressDragCurPress ||
            mPresentationSystem.HasExclusivePresentation)
        {
            return;
        }

        mDragging = true;
        mDraggingCurPress = false;
        mLeftDragActive = true;
        mWindowSystem.SetAutoHitTestEnabled(false);
        mWindowSystem.SetClickThrough(false);
        mMovementSystemFullScreen.BeginDragWindow();
        mDragEntries = PetUIController.Default;
        mDragEntries?.StartDrag();
        mInteractionSystem.HandleDragStart();
    }

    private void HandlePointerDrag(PointerEventData data)
    {
        if (!mDragging)
        {
            return;
        }

        mDraggingCurPress = true;
        mMovementSystemFullScreen.DrawPetToPointer_Position();
        mInteractionSystem.HandleDragMove();
    }

    private void HandlePointerUp(PointerEventData data)
    {
        // Only a left release ends the drag; right or middle releases during a drag are ignored.
        if (!mDragging || !mLeftDragActive || data.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        FinishDrag(true, true);
    }

    private void FinishDrag(bool notifyInteraction, bool restoreChat)
    {
        if (!mLeftDragActive)
        {
            return;
        }
        // The flags are cleared before the calls below, so a nested FinishDrag returns early.
        mLeftDragActive = false;
        mDragging = false;
        // Marks the press as dragged, so the click that follows the release is swallowed.
        mDraggingCurPress = true;
        try
        {
            mMovementSystemFullScreen?.EndDragWindow();
            if (notifyInteraction)
            {
                mInteractionSystem?.HandleDragEnd();
            }
        }
        finally
        {
            mWindowSystem?.SetAutoHitTestEnabled(true);
            var dragEntries = mDragEntries;
            mDragEntries = null;
            if (dragEntries != null)
            {
                dragEntries.EndDrag(restoreChat);
            }
        }
    }

    private void HandlePointerClick(PointerEventData data)
    {
        if (mDraggingCurPress)
        {
            mDraggingCurPress = false;
            return;
        }

        if (mDragging)
        {
            return;
        }

        // A right click toggles the menu when a default menu controller exists. A left click goes
        // to the interaction system. Middle clicks do nothing.
        if (data.button == PointerEventData.InputButton.Right)
        {
            if (PetUIMenuController.Default)
            {
                PetUIMenuController.Default.ToggleUIPetMenu();
            }

            return;
        }

        if (data.button == PointerEventData.InputButton.Left)
        {
            mInteractionSystem.HandleClick();
        }
    }
}
