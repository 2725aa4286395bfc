/*
 * A component placed on a DebugLogManager's object that gives the console a Chinese font while the
 * console is enabled. It follows the manager's ConsoleEnabled and ConsoleDisabled events. It
 * acquires a FontLease from LanguageFontSystem asynchronously and applies the lease's Primary
 * font. On release it clears the font and disposes the lease. Every Acquire and Release increments
 * a request counter, so an acquisition whose number no longer matches when it finishes disposes
 * its lease instead of applying it.
 */
using IngameDebugConsole;
using TMPro;
using UnityEngine;

namespace Miss
{
    [DisallowMultipleComponent]
    public sealed class RuntimeDebugConsoleFont : MonoBehaviour
    {
        private DebugLogManager manager;
        private FontLease lease;
        private int request;
        private bool acquiring;

        /// <summary>
        /// Must be called after AddComponent, because OnEnable has already run without a manager.
        /// It subscribes at that point if the component is active.
        /// </summary>
        public void Initialize(DebugLogManager target)
        {
            manager = target;
            if (isActiveAndEnabled) Subscribe();
        }

        private void OnEnable()
        {
            if (manager != null) Subscribe();
        }

        private void Subscribe()
        {
            manager.ConsoleEnabled -= Acquire;
            manager.ConsoleDisabled -= Release;
            manager.ConsoleEnabled += Acquire;
            manager.ConsoleDisabled += Release;
            if (manager.isActiveAndEnabled) Acquire();
        }

        private async void Acquire()
        {
            // Prevents a second request running at the same time, and prevents holding two leases
            // at once.
            if (lease != null || acquiring || !isActiveAndEnabled) return;
            acquiring = true;
            int version = ++request;
            FontLease next = null;
            try
            {
                LanguageFontSystem fonts =
                    QFramework.Architecture<GameApp>.Interface.GetSystem<LanguageFontSystem>();
                next = await fonts.Acquire(
                    LanguageType.ChineseSimplified, FontUsage.BitmapStable,
                    LanguageFontWeight.Normal, string.Empty,
                    "DebugConsole:" + GetInstanceID());
                // After the await, the component or manager may be destroyed, a Release may have
                // moved request on, or the console may be disabled. In those cases next stays set
                // and the finally block disposes it.
                if (this == null || version != request || manager == null ||
                    !manager.isActiveAndEnabled)
                    return;
                manager.SetLogFont(next.Primary);
                lease = next;
                next = null;
            }
            catch (System.Exception exception)
            {
                // Only the current request reports the failure and clears the font, so a stale
                // failure cannot undo a newer state.
                if (this != null && version == request)
                {
                    if (manager != null) manager.SetLogFont((TMP_FontAsset)null);
                    Debug.LogError("[DebugConsole] Chinese font load failed: " +
                        exception.Message);
                }
            }
            finally
            {
                next?.Dispose();
                // Only the current request clears acquiring. A Release has already cleared it for
                // a stale one.
                if (version == request) acquiring = false;
            }
        }

        private void Release()
        {
            ++request;
            acquiring = false;
            if (manager != null) manager.SetLogFont((TMP_FontAsset)null);
            lease?.Dispose();
            lease = null;
        }

        private void OnDisable()
        {
            if (manager != null)
            {
                manager.ConsoleEnabled -= Acquire;
                manager.ConsoleDisabled -= Release;
            }
            Release();
        }
    }
}
