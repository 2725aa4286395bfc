/*
 * Plays a click sound for UI buttons from two sources: clicks reported by
 * NativeUIKitWindow.ButtonClicked, and raw mouse or touch input raycast through the current
 * EventSystem. For raw input, the button under the pointer is recorded on press and checked again
 * on release, and a sound plays only when both are the same button, still clickable. The last
 * played button and frame are remembered so a button reported by both sources plays once. The
 * sound and volume come from TryResolveSound and are played through UIAudioService.Play.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// 基于 NativeUIKitWindow.ButtonClicked 事件实现的全局按钮点击音效监听器。
/// <para>
/// 这是源头监听器：所有经过 <see cref="NativeUIKitWindow.ButtonClicked"/> 派发的按钮点击
/// 都会广播给本组件，由 <see cref="TryResolveSound"/> 解析音效类型后调用 <see cref="UIAudioService.Play"/>，
/// 最终音量还受用户设置 <see cref="SettingModel.ClickSoundVolume"/> 影响。
/// </para>
/// <para>
/// <b>音效查找优先级</b>（从最具体到最宽泛）：<br/>
/// 1. 按钮 GameObject 上的 <see cref="UISoundProfile"/> —— 单按钮级覆盖<br/>
/// 2. 最近父节点上的 <see cref="UISoundScope"/> —— 节点级默认音效<br/>
/// 3. 全局默认 <see cref="defaultSound"/> 字段 —— 兜底
/// </para>
/// <para><b>配置流程</b>：场景对象 -> 挂载本组件；如需单按钮专属音效，挂载 <see cref="UISoundProfile"/>。</para>
/// </summary>
[DefaultExecutionOrder(-10000)]
[DisallowMultipleComponent]
public class UIGlobalClickSoundListener : MonoBehaviour
{
    [Tooltip("普通按钮在没有 UISoundProfile / UISoundScope 覆盖时播放的默认音效。")]
    [SerializeField]
    private UIAudioEvent defaultSound = UIAudioEvent.Click;

    [Tooltip("默认点击音效的音量系数。")]
    [SerializeField, Range(0f, 1f)]
    private float defaultVolume = 1f;

    /// <summary>
    /// 全局点击音效总衰减。最终音量 = 按钮音效配置音量 x 用户设置音量 x 本常量。
    /// 衰减落在点击音源链路上，不影响 UI 语音播报和背景音乐音量。
    /// </summary>
    private const float ClickVolumeScale = 0.8f;

    /// <summary>
    /// Pointer id stored while the mouse is being tracked, so mouse and touch state share the same
    /// fields.
    /// </summary>
    private const int MousePointerId = PointerInputModule.kMouseLeftId;
    private PointerEventData mPointerEventData;
    private EventSystem mCachedEventSystem;
    private readonly List<RaycastResult> mRaycastResults = new List<RaycastResult>(16);
    /// <summary>
    /// Finger or pointer id of the press being tracked, or -1 when none is tracked.
    /// </summary>
    private int mPointerDownId = -1;
    private Button mPointerDownButton;
    private bool mPointerDownButtonClickable;
    /// <summary>
    /// Last button that played and the frame it played in, used to drop a second report of the same
    /// click in that frame.
    /// </summary>
    private Button mLastPlayedButton;
    private int mLastPlayedFrame = -1;

    /// <summary>
    /// Native window clicks play immediately; Update covers raw pointer input separately, and a
    /// button reported by both paths in the same frame plays only once.
    /// </summary>
    private void OnEnable()
    {
        NativeUIKitWindow.ButtonClicked += OnNativeClick;
    }

    private void OnDisable()
    {
        NativeUIKitWindow.ButtonClicked -= OnNativeClick;
    }

    private void OnNativeClick(Button button)
    {
        // Native clicks pass the same button as both press and release, so only clickability and
        // the same-frame check apply.
        TryPlayClickSound(button, button, IsButtonClickable(button));
    }

    private void Update()
    {
        // While any touch is present, the mouse path is skipped for that frame, so a touch is not
        // also handled as mouse input.
        if (Input.touchCount > 0)
        {
            HandleTouchInput();
            return;
        }

        HandleMouseInput();
    }

    private void HandleMouseInput()
    {
        if (Input.GetMouseButtonDown(0))
        {
            // 记录按下时的按钮，松开时再次射线检测，只有在同一个按钮上松开才播放点击音效。
            mPointerDownId = MousePointerId;
            // Clickability is captured at press time. A button that only becomes clickable during
            // the press still does not sound.
            mPointerDownButton = RaycastButton(Input.mousePosition);
            mPointerDownButtonClickable = IsButtonClickable(mPointerDownButton);
        }

        if (!Input.GetMouseButtonUp(0))
        {
            return;
        }

        Button upButton = RaycastButton(Input.mousePosition);
        TryPlayClickSound(mPointerDownButton, upButton, mPointerDownButtonClickable);
        mPointerDownButton = null;
        mPointerDownButtonClickable = false;
    }

    private void HandleTouchInput()
    {
        if (Input.touchCount <= 0)
        {
            return;
        }

        for (int i = 0; i < Input.touchCount; i++)
        {
            Touch touch = Input.GetTouch(i);
            // A touch that has just begun becomes the tracked press and ends this frame's scan, so
            // later touches in the same frame are not examined.
            if (touch.phase == TouchPhase.Began)
            {
                mPointerDownId = touch.fingerId;
                mPointerDownButton = RaycastButton(touch.position);
                mPointerDownButtonClickable = IsButtonClickable(mPointerDownButton);
                return;
            }

            if (touch.fingerId != mPointerDownId)
            {
                continue;
            }

            if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
            {
                // A cancelled touch gives a null release button, so no sound plays, but tracking
                // is still cleared.
                Button upButton = touch.phase == TouchPhase.Ended ? RaycastButton(touch.position) : null;
                TryPlayClickSound(mPointerDownButton, upButton, mPointerDownButtonClickable);
                mPointerDownButton = null;
                mPointerDownButtonClickable = false;
                mPointerDownId = -1;
                return;
            }
        }
    }

    private Button RaycastButton(Vector2 screenPosition)
    {
        EventSystem eventSystem = EventSystem.current;
        if (eventSystem == null)
        {
            return null;
        }

        // The PointerEventData is reused across raycasts and rebuilt only when EventSystem.current
        // changes, because it is bound to one EventSystem.
        if (mPointerEventData == null || mCachedEventSystem != eventSystem)
        {
            mCachedEventSystem = eventSystem;
            mPointerEventData = new PointerEventData(eventSystem);
        }

        mPointerEventData.Reset();
        mPointerEventData.position = screenPosition;
        mRaycastResults.Clear();
        eventSystem.RaycastAll(mPointerEventData, mRaycastResults);
        if (mRaycastResults.Count <= 0)
        {
            return null;
        }

        // Only the first hit is used. GetComponentInParent includes the hit object itself, so a
        // child graphic resolves to the button above it.
        GameObject hitObject = mRaycastResults[0].gameObject;
        return hitObject != null ? hitObject.GetComponentInParent<Button>() : null;
    }

    private void TryPlayClickSound(Button downButton, Button upButton, bool downButtonClickable)
    {
        // A sound needs a press and release on the same button that was clickable when pressed.
        if (!downButtonClickable || downButton == null || upButton == null || downButton != upButton)
        {
            return;
        }

        // Checked again at release, because the button may have been disabled or hidden during the
        // press.
        if (!IsButtonClickable(upButton))
        {
            return;
        }

        if (upButton == mLastPlayedButton && Time.frameCount == mLastPlayedFrame)
        {
            return;
        }

        // Recorded before the sound is resolved, so a muted button also counts as played for this
        // frame.
        mLastPlayedButton = upButton;
        mLastPlayedFrame = Time.frameCount;

        if (!TryResolveSound(upButton, out UIAudioEvent sound, out float volume))
        {
            return;
        }

        UIAudioService.Play(sound, volume);
    }

    private static bool IsButtonClickable(Button button)
    {
        return button != null
               && button.IsActive()
               && button.IsInteractable()
               && button.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// 计算点击音效最终音量：UI 音效配置音量 × 用户设置音量 × <see cref="ClickVolumeScale"/>。
    /// 衰减系数落在点击音源链路上，不影响 UI 语音播报和背景音乐音量。
    /// </summary>
    public static float CalculateEffectiveClickVolume(float buttonVolume, float userVolume)
    {
        // Example: button volume 1 and user volume 0.5 give 1 × 0.5 × 0.8 = 0.4. Inputs outside 0
        // to 1 are clamped first.
        return Mathf.Clamp01(buttonVolume) * Mathf.Clamp01(userVolume) * ClickVolumeScale;
    }

    /// <summary>
    /// The first match decides the result. A UISoundProfile set to None mutes the button even when
    /// a scope above it has a sound. The scope search also includes the button's own object.
    /// </summary>
    private bool TryResolveSound(Button button, out UIAudioEvent sound, out float volume)
    {
        sound = defaultSound;
        volume = defaultVolume;

        var profile = button.GetComponent<UISoundProfile>();
        if (profile != null)
        {
            sound = profile.Sound;
            volume = profile.Volume;
            return sound != UIAudioEvent.None;
        }

        var scope = button.GetComponentInParent<UISoundScope>();
        if (scope != null)
        {
            sound = scope.Sound;
            volume = scope.Volume;
            return sound != UIAudioEvent.None;
        }

        return sound != UIAudioEvent.None;
    }
}
