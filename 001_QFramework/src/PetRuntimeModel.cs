/*
 * QFramework model for the pet's shared runtime state. It holds the overlay window's position and
 * size, drag flags, the current state and screen edge, and the playing animation with its layer,
 * priority, group and interruptibility. It also tracks interaction events. OnInit resets all of
 * it: the window to 1920 by 1080, the state to Idle, and interruptible to true.
 */
using QFramework;
using UnityEngine;

public class PetRuntimeModel : AbstractModel
{
    // ==================== 宿主 ====================

    public Vector2 WindowPosition;          // 透明覆盖窗口在屏幕上的坐标
    public Vector2 WindowSize;              // 透明覆盖窗口大小

    // ==================== 拖拽交互 ====================

    public bool IsDragging;
    public bool IsDragAngry;

    // ==================== 运行时状态 ====================

    public PetState State;
    public ScreenEdge CurrentEdge;
    public EdgeInfo CurrentEdgeInfo;
    public string CurrentAnimationKey;
    public string CurrentAnimationLogicKey;
    public string LastPlayedAnimationId;
    public PetAnimationLayer CurrentAnimationLayer;
    public int CurrentAnimationPriority;
    public string CurrentAnimationGroup;
    public bool CurrentAnimationInterruptible;
    public bool IsInteractionBlockingBehaviorAnimation;
    public string CurrentInteractionEventKey;
    public string CurrentInteractionPolicyId;

    /// <summary>
    /// Bindable, so listeners hear about changes; starts as true and is reset to true.
    /// </summary>
    public BindableProperty<bool> IsTopmost = new BindableProperty<bool>(true);

    /// <summary>
    /// The field initializer starts it at 1, but OnInit sets it to 0.5.
    /// </summary>
    public BindableProperty<float> PetScale = new BindableProperty<float>(1f);

    protected override void OnInit()
    {
        WindowPosition = Vector2.zero;
        WindowSize = new Vector2(1920f, 1080f);
        IsDragging = false;
        IsDragAngry = false;
        State = PetState.Idle;
        CurrentEdge = ScreenEdge.None;
        CurrentEdgeInfo = default;
        CurrentAnimationKey = string.Empty;
        CurrentAnimationLogicKey = string.Empty;
        LastPlayedAnimationId = string.Empty;
        CurrentAnimationLayer = PetAnimationLayer.Base;
        CurrentAnimationPriority = 0;
        CurrentAnimationGroup = string.Empty;
        CurrentAnimationInterruptible = true;
        IsInteractionBlockingBehaviorAnimation = false;
        CurrentInteractionEventKey = string.Empty;
        CurrentInteractionPolicyId = string.Empty;
        IsTopmost.Value = true;
        PetScale.Value = 0.5f;
    }
}
