/*
 * Keeps a UI button from running its guarded action again while a lock is held. The lock belongs
 * either to one button or to every guard with the same trimmed group key. Button.onClick is routed
 * to HandleClick, which forwards to OnGuardedClick once TryBegin takes the lock, and otherwise
 * reports the block through OnBlockedClick and the static DefaultTipHandler. Group locks live in
 * static dictionaries shared by all instances, while ungrouped guards keep their own lock fields.
 * Locks expire lazily when a check sees the deadline has passed, and a realtime coroutine
 * re-checks at that deadline so a greyed-out button comes back without being clicked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// 按钮点击守卫组件。
/// <para>
/// 用于防止按钮短时间内被重复点击：可单独锁定当前按钮，也可通过 Group Key 将多个按钮绑定到同一把锁。
/// </para>
/// <para>
/// 使用时不要直接给业务逻辑绑定 Button.onClick，而是绑定到本组件暴露的 OnGuardedClick。
/// 同一个按钮只绑定一次 OnGuardedClick 即可，不需要对每个按钮单独处理冷却或倒计时。
/// </para>
/// </summary>
public class ButtonClickGuard : MonoBehaviour
{
    private const string DefaultBlockedMessageText = "操作太频繁，请稍后再试";

    /// <summary>
    /// Lock state per normalized group key, shared by every guard in the process. Entries are
    /// created on demand and never removed, so a group's lock outlives the guards that took it.
    /// </summary>
    private static readonly Dictionary<string, GroupState> sGroupStates = new Dictionary<string, GroupState>();
    /// <summary>
    /// Guards currently registered under each group key, used to push visual refreshes to every
    /// member. A key is dropped once its last guard leaves.
    /// </summary>
    private static readonly Dictionary<string, HashSet<ButtonClickGuard>> sGroups =
        new Dictionary<string, HashSet<ButtonClickGuard>>();

    /// <summary>
    /// Receives the text of the blocked-click tip. When it is null, no default tip is shown,
    /// although OnBlockedClick still fires.
    /// </summary>
    public static Action<string> DefaultTipHandler;

    [Header("按钮引用")]
    [Tooltip("需要被守卫的 Button。留空时会自动获取当前物体上的 Button。")]
    [SerializeField]
    private Button targetButton;

    [Header("点击策略")]
    [Tooltip("点击守卫模式：Cooldown 为固定冷却；UntilRelease 需要外部手动释放；UntilReleaseOrTimeout 为手动释放或超时自动释放。")]
    [SerializeField]
    private ButtonClickGuardMode mode = ButtonClickGuardMode.Cooldown;

    [Tooltip("Cooldown 模式下的固定冷却时间，单位秒。")]
    [SerializeField]
    private float cooldownSeconds = 0.5f;

    [Tooltip("UntilReleaseOrTimeout 模式下的超时自动释放时间，单位秒。")]
    [SerializeField]
    private float timeoutSeconds = 5f;

    [Header("分组锁")]
    [Tooltip("分组名。相同 Group Key 的按钮共享同一把锁，例如 companion_mode。留空表示只锁当前按钮。")]
    [SerializeField]
    private string groupKey;

    [Header("视觉状态")]
    [Tooltip("锁定期间是否将 Button.interactable 设为 false，用于让按钮显示为不可点状态。")]
    [SerializeField]
    private bool disableWhileLocked = true;

    [Header("拦截提示")]
    [Tooltip("被拦截时是否显示默认提示。关闭后仍会触发 OnBlockedClick。")]
    [SerializeField]
    private bool showDefaultBlockedTip = true;

    [Tooltip("被拦截时的默认提示文案。可在单个按钮上单独修改。")]
    [SerializeField]
    private string defaultBlockedMessage = DefaultBlockedMessageText;

    [Header("事件")]
    [Tooltip("通过守卫后触发的点击事件。业务逻辑应绑定到这里，而不是直接绑到 Button.onClick。")]
    public UnityEvent OnGuardedClick = new UnityEvent();

    [Tooltip("点击被冷却或锁定拦截时触发的事件，可用于自定义提示。")]
    public UnityEvent OnBlockedClick = new UnityEvent();

    /// <summary>
    /// Lock state used only when no group key is set. mLocalUnlockAt is a realtimeSinceStartup
    /// deadline, and 0 means the lock has no expiry.
    /// </summary>
    private bool mLocalLocked;
    private float mLocalUnlockAt;
    /// <summary>
    /// Remembers the button's own interactable value from before the first lock, so unlocking
    /// restores it rather than forcing true.
    /// </summary>
    private bool mHasStoredInteractable;
    private bool mStoredInteractable;
    private Coroutine mAutoRefreshCoroutine;

    /// <summary>
    /// 当前守卫使用的 Group Key，相同 GroupKey 的按钮共享锁状态。
    /// </summary>
    public string GroupKey => groupKey;

    /// <summary>
    /// 当前守卫所属分组是否正处于锁定状态。
    /// </summary>
    public bool IsLocked => IsLockedInternal();

    /// <summary>
    /// 上一次点击是否被旁路（<see cref="BypassGuardPredicate"/> 返回 true）而放行。
    /// 每次 HandleClick 都会重置为最新判定结果。
    /// </summary>
    public bool LastClickBypassed { get; private set; }

    /// <summary>
    /// 点击旁路谓词：HandleClick 时若返回 true，则跳过所有防抖/锁判定直接触发 OnGuardedClick。
    /// 旁路点击不会加锁，也不会触发 OnBlockedClick 提示。
    /// 默认 null，行为与未设置时一致。
    /// </summary>
    public Func<bool> BypassGuardPredicate { get; set; }

    /// <summary>
    /// Resolves the button before hooking its click, and joins the group before refreshing, so that
    /// the current group lock is shown as soon as the component is enabled.
    /// </summary>
    private void OnEnable()
    {
        ResolveButton();
        RegisterButtonClick();
        RegisterToGroup();
        RefreshInteractable();
    }

    /// <summary>
    /// Leaving the group stops group refreshes from reaching this inactive guard. Any lock it took
    /// stays in sGroupStates.
    /// </summary>
    private void OnDisable()
    {
        StopAutoRefresh();
        UnregisterButtonClick();
        UnregisterFromGroup();
    }

    private void OnDestroy()
    {
        StopAutoRefresh();
        UnregisterButtonClick();
        UnregisterFromGroup();
    }

    private void ResolveButton()
    {
        if (targetButton == null)
        {
            targetButton = GetComponent<Button>();
        }
    }

    private void RegisterButtonClick()
    {
        if (targetButton != null)
        {
            // 先移除再添加，避免对象重新启用时重复注册同一个点击回调。
            targetButton.onClick.RemoveListener(HandleClick);
            targetButton.onClick.AddListener(HandleClick);
        }
    }

    private void UnregisterButtonClick()
    {
        if (targetButton != null)
        {
            targetButton.onClick.RemoveListener(HandleClick);
        }
    }

    /// <summary>
    /// Whitespace-only keys mean no group, so such a guard is never added to sGroups.
    /// </summary>
    private void RegisterToGroup()
    {
        string key = NormalizeGroupKey(groupKey);
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        if (!sGroups.TryGetValue(key, out HashSet<ButtonClickGuard> list))
        {
            list = new HashSet<ButtonClickGuard>();
            sGroups[key] = list;
        }

        // The HashSet makes a repeated enable a no-op rather than a duplicate entry.
        list.Add(this);
    }

    private void UnregisterFromGroup()
    {
        string key = NormalizeGroupKey(groupKey);
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        if (!sGroups.TryGetValue(key, out HashSet<ButtonClickGuard> list))
        {
            return;
        }

        list.Remove(this);
        if (list.Count == 0)
        {
            sGroups.Remove(key);
        }
    }

    /// <summary>
    /// Bypassed clicks skip TryBegin entirely, so they neither take nor check the lock.
    /// </summary>
    private void HandleClick()
    {
        // 旁路谓词为 true 时直接放行，不吃锁、不显示提示。
        if (ShouldBypassGuard())
        {
            LastClickBypassed = true;
            OnGuardedClick?.Invoke();
            return;
        }

        LastClickBypassed = false;
        if (!TryBegin())
        {
            NotifyBlocked();
            return;
        }

        OnGuardedClick?.Invoke();
    }

    /// <summary>
    /// 评估点击旁路谓词；谓词为空时返回 false（与未设置时行为一致，所有防抖/锁判定照常生效）。
    /// </summary>
    private bool ShouldBypassGuard()
    {
        return BypassGuardPredicate != null && BypassGuardPredicate();
    }

    /// <summary>
    /// 尝试开始一次受保护的操作。
    /// 若当前分组或按钮已锁定，则返回 false；否则开始锁定并返回 true。
    /// 该方法会被 HandleClick 内部调用，也可供业务代码在易触发函数中复用同一套锁逻辑。
    /// </summary>
    public bool TryBegin()
    {
        // Checking the lock also expires it if its deadline has passed, so a stale lock never
        // blocks this click.
        if (IsLockedInternal())
        {
            return false;
        }

        Lock();
        return true;
    }

    /// <summary>
    /// 释放当前按钮或所在分组的锁。
    /// Cooldown 模式下仅刷新显示状态；其他模式会结束对应锁定。
    /// </summary>
    public void Release()
    {
        // Cooldown locks end only by time. Here a refresh just re-evaluates the deadline, which
        // may already have expired.
        if (mode == ButtonClickGuardMode.Cooldown)
        {
            RefreshInteractable();
            return;
        }

        string key = NormalizeGroupKey(groupKey);
        // A grouped guard releases the whole group, unlocking every member, not just this button.
        if (!string.IsNullOrEmpty(key))
        {
            ReleaseGroup(key);
            return;
        }

        mLocalLocked = false;
        mLocalUnlockAt = 0f;
        RefreshInteractable();
    }

    /// <summary>
    /// 立即释放某个 Group 下所有按钮。
    /// </summary>
    public static void ReleaseGroup(string key)
    {
        string normalizedKey = NormalizeGroupKey(key);
        if (string.IsNullOrEmpty(normalizedKey))
        {
            return;
        }

        // GetGroupState creates an unlocked entry if the key has never been locked, so releasing
        // an unknown group is harmless.
        GroupState state = GetGroupState(normalizedKey);
        state.Locked = false;
        state.UnlockAt = 0f;
        RefreshGroupInteractable(normalizedKey);
    }

    /// <summary>
    /// 外部成功结果返回后，延迟释放某个 Group 下所有按钮。
    /// coroutineOwner 可以传使用方自己的 MonoBehaviour，用于启动协程。
    /// </summary>
    public static Coroutine ReleaseGroupAfter(string key, float delaySeconds, MonoBehaviour coroutineOwner)
    {
        string normalizedKey = NormalizeGroupKey(key);
        // Returns null without scheduling anything when the key is blank or no owner is given. The
        // delay runs on the owner's coroutine, so it keeps going even if this guard is disabled,
        // and it stops if the owner is.
        if (string.IsNullOrEmpty(normalizedKey) || coroutineOwner == null)
        {
            return null;
        }

        return coroutineOwner.StartCoroutine(ReleaseGroupAfterRoutine(normalizedKey, delaySeconds));
    }

    /// <summary>
    /// 设置本组件被拦截时使用的默认提示文案。
    /// 如果只想临时改某一个按钮的提示，可以在运行时调用该方法。
    /// </summary>
    public void SetBlockedMessage(string message)
    {
        // Blank input falls back to the built-in text, which NotifyBlocked then replaces with the
        // localized string.
        defaultBlockedMessage = string.IsNullOrWhiteSpace(message) ? DefaultBlockedMessageText : message;
    }

    /// <summary>
    /// 运行时重新配置绑定按钮、守卫模式、Group Key 和时间参数。
    /// </summary>
    public void Configure(Button button, ButtonClickGuardMode guardMode, string key = null, float cooldown = 0.5f, float timeout = 5f)
    {
        // Both keys are compared in normalized form, so changing " a " to "a" does not count as
        // leaving the group.
        string previousKey = NormalizeGroupKey(groupKey);
        string nextKey = NormalizeGroupKey(key);
        bool keyChanged = !string.Equals(previousKey, nextKey, StringComparison.Ordinal);

        if (keyChanged)
        {
            // Must run before groupKey is overwritten, because UnregisterFromGroup reads the old
            // key from the field.
            UnregisterFromGroup();
        }

        // Swapping buttons detaches the old button's listener and restores its stored interactable
        // value. This keeps it from being left disabled and frees the stored value for the new
        // button.
        if (button != null && button != targetButton)
        {
            UnregisterButtonClick();
            SetVisualLocked(false);
        }

        targetButton = button != null ? button : targetButton;
        mode = guardMode;
        groupKey = nextKey;
        // Durations are floored at 0.01 seconds, so Configure(..., cooldown: 0) gives a 0.01
        // second cooldown rather than no lock at all.
        cooldownSeconds = Mathf.Max(0.01f, cooldown);
        timeoutSeconds = Mathf.Max(0.01f, timeout);

        ResolveButton();
        RegisterButtonClick();
        // An inactive guard joins its new group later in OnEnable. Registering now would leave it
        // in sGroups while it is disabled.
        if (keyChanged && isActiveAndEnabled)
        {
            RegisterToGroup();
        }
        RefreshInteractable();
    }

    /// <summary>
    /// 运行时修改超时时间。
    /// 新的持续时间在下一次锁定时生效。
    /// </summary>
    public void ConfigureTimeout(float seconds)
    {
        timeoutSeconds = Mathf.Max(0.01f, seconds);
    }

    /// <summary>
    /// 根据当前锁定状态刷新 Button.interactable。
    /// 该方法会在 Lock、Release 和组件启用时自动调用。
    /// </summary>
    public void RefreshInteractable()
    {
        // With disableWhileLocked off, the guard still blocks clicks but never greys out the
        // button or schedules an expiry re-check.
        if (!disableWhileLocked || targetButton == null)
        {
            return;
        }

        // While the bypass predicate returns true, the button is drawn as unlocked because its
        // clicks would go through anyway.
        bool locked = IsLockedInternal() && !ShouldBypassGuard();
        SetVisualLocked(locked);
        if (locked)
        {
            // An expiring lock needs a timed re-check. Nothing else would make the button
            // interactable again without a click.
            StartAutoRefreshIfNeeded();
            return;
        }

        StopAutoRefresh();
    }

    private void Lock()
    {
        // Uses the same whitespace test as NormalizeGroupKey, so this branch agrees with
        // IsLockedInternal about whether a group applies.
        if (!string.IsNullOrWhiteSpace(groupKey))
        {
            LockGroup(NormalizeGroupKey(groupKey), GetDurationSeconds());
            return;
        }

        mLocalLocked = true;
        // Example: in Cooldown mode with 0.5 seconds at realtime 10.0, the deadline is 10.5. In
        // UntilRelease mode it is 0, and only Release clears the lock.
        mLocalUnlockAt = ShouldAutoUnlock() ? Time.realtimeSinceStartup + GetDurationSeconds() : 0f;
        RefreshInteractable();
    }

    private static void LockGroup(string key, float durationSeconds)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        GroupState state = GetGroupState(key);
        state.Locked = true;
        // The lock timing comes from the mode and durations of the guard that was clicked. Other
        // members with different settings share that deadline until it passes or ReleaseGroup
        // runs.
        state.UnlockAt = durationSeconds > 0f ? Time.realtimeSinceStartup + durationSeconds : 0f;
        RefreshGroupInteractable(key);
    }

    private bool IsLockedInternal()
    {
        // A non-empty group key takes precedence, and the local lock fields are then ignored.
        string key = NormalizeGroupKey(groupKey);
        if (!string.IsNullOrEmpty(key))
        {
            return IsGroupLocked(key);
        }

        if (!mLocalLocked)
        {
            return false;
        }

        // This is a lazy expiry: the first check at or after the deadline clears the lock and
        // refreshes the button.
        if (mLocalUnlockAt > 0f && Time.realtimeSinceStartup >= mLocalUnlockAt)
        {
            mLocalLocked = false;
            mLocalUnlockAt = 0f;
            RefreshInteractable();
            return false;
        }

        return true;
    }

    private static bool IsGroupLocked(string key)
    {
        GroupState state = GetGroupState(key);
        if (!state.Locked)
        {
            return false;
        }

        // The cleared state is shared, so one member's check unlocks and refreshes the whole
        // group.
        if (state.UnlockAt > 0f && Time.realtimeSinceStartup >= state.UnlockAt)
        {
            state.Locked = false;
            state.UnlockAt = 0f;
            RefreshGroupInteractable(key);
            return false;
        }

        return true;
    }

    private bool ShouldAutoUnlock()
    {
        return mode == ButtonClickGuardMode.Cooldown || mode == ButtonClickGuardMode.UntilReleaseOrTimeout;
    }

    private float GetDurationSeconds()
    {
        // UntilRelease returns 0, which the lock methods treat as no deadline. Otherwise the
        // duration is floored at 0.01 seconds, even for values changed in the Inspector.
        float duration = mode == ButtonClickGuardMode.Cooldown ? cooldownSeconds : timeoutSeconds;
        if (!ShouldAutoUnlock())
        {
            return 0f;
        }

        return Mathf.Max(0.01f, duration);
    }

    private void SetVisualLocked(bool locked)
    {
        if (targetButton == null)
        {
            return;
        }

        if (locked)
        {
            // The first lock captures the original value. Later locks see interactable already
            // false and must not overwrite the saved value.
            if (!mHasStoredInteractable)
            {
                mStoredInteractable = targetButton.interactable;
                mHasStoredInteractable = true;
            }

            targetButton.interactable = false;
            return;
        }

        // When nothing was stored, the button was never greyed out by this guard, so its
        // interactable value is left as it is.
        if (mHasStoredInteractable)
        {
            targetButton.interactable = mStoredInteractable;
            mHasStoredInteractable = false;
        }
    }

    private void StartAutoRefreshIfNeeded()
    {
        // Coroutines cannot start on an inactive object. OnEnable refreshes again later and
        // reschedules then.
        if (!isActiveAndEnabled || !gameObject.activeInHierarchy)
        {
            mAutoRefreshCoroutine = null;
            return;
        }

        float unlockAt = GetCurrentUnlockAt();
        if (unlockAt <= 0f)
        {
            return;
        }

        // Stops any earlier re-check so each guard has at most one pending refresh.
        StopAutoRefresh();
        // Example: a deadline of 12.3 with realtime now 12.0 waits 0.3 seconds. A deadline already
        // passed still waits the 0.01 second minimum.
        float delay = Mathf.Max(0.01f, unlockAt - Time.realtimeSinceStartup);
        mAutoRefreshCoroutine = StartCoroutine(AutoRefreshAfter(delay));
    }

    private void StopAutoRefresh()
    {
        if (mAutoRefreshCoroutine == null)
        {
            return;
        }

        StopCoroutine(mAutoRefreshCoroutine);
        mAutoRefreshCoroutine = null;
    }

    private IEnumerator AutoRefreshAfter(float delay)
    {
        // Realtime waiting matches the realtimeSinceStartup deadlines and ignores Time.timeScale,
        // so a paused game still unlocks on time.
        yield return new WaitForSecondsRealtime(delay);
        // The handle is cleared before refreshing, so that a refresh which reschedules does not
        // stop this running coroutine through StopAutoRefresh.
        mAutoRefreshCoroutine = null;
        RefreshInteractable();
    }

    private static IEnumerator ReleaseGroupAfterRoutine(string key, float delaySeconds)
    {
        yield return new WaitForSecondsRealtime(Mathf.Max(0f, delaySeconds));
        ReleaseGroup(key);
    }

    private float GetCurrentUnlockAt()
    {
        string key = NormalizeGroupKey(groupKey);
        if (!string.IsNullOrEmpty(key))
        {
            return GetGroupState(key).UnlockAt;
        }

        return mLocalUnlockAt;
    }

    private void NotifyBlocked()
    {
        // The event fires even when the default tip is turned off, so custom feedback always runs.
        OnBlockedClick?.Invoke();

        if (!showDefaultBlockedTip)
        {
            return;
        }

        // An unset message, or one still equal to the built-in text, is replaced by the text
        // LanKit.GetLan returns for "common.tooFrequent". Custom text is passed on unchanged.
        string message = string.IsNullOrWhiteSpace(defaultBlockedMessage) || defaultBlockedMessage == DefaultBlockedMessageText ? LanKit.GetLan("common.tooFrequent") : defaultBlockedMessage;
        DefaultTipHandler?.Invoke(message);
    }

    private static void RefreshGroupInteractable(string key)
    {
        if (string.IsNullOrEmpty(key) || !sGroups.TryGetValue(key, out HashSet<ButtonClickGuard> list))
        {
            return;
        }

        foreach (ButtonClickGuard item in list)
        {
            // Inactive members are skipped, and they pick up the current state in their own
            // OnEnable.
            if (item != null && item.isActiveAndEnabled && item.gameObject.activeInHierarchy)
            {
                item.RefreshInteractable();
            }
        }
    }

    private static GroupState GetGroupState(string key)
    {
        if (!sGroupStates.TryGetValue(key, out GroupState state))
        {
            state = new GroupState();
            sGroupStates[key] = state;
        }

        return state;
    }

    /// <summary>
    /// Example: " mode " and "mode" map to the same group, while null or whitespace maps to the
    /// empty string, meaning no group.
    /// </summary>
    private static string NormalizeGroupKey(string key)
    {
        return string.IsNullOrWhiteSpace(key) ? string.Empty : key.Trim();
    }

    /// <summary>
    /// A reference type, so changes made through the instance returned by GetGroupState update the
    /// dictionary's entry in place.
    /// </summary>
    private class GroupState
    {
        public bool Locked;
        public float UnlockAt;
    }
}
