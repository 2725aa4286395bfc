/*
 * Keeps the pet window on the chosen monitor. A coroutine on AIRuntimeDriver enumerates displays
 * at most once per second and picks a target: the preferred display, then the current one, then
 * the primary, then the first. It moves the window to that display's bounds through the window
 * service. After the screen size matches, it restores the pet's saved normalized position.
 * SelectDisplay saves the preference and forces a fresh poll. An exception in Tick forces a
 * reapply after one second and is logged only once until a Tick succeeds again.
 */
using QFramework;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Owns display preference, physical placement and the camera viewport. It
/// asks the window service to apply the bounds of the chosen display.
/// </summary>
public sealed class PetDisplaySystem : AbstractSystem
{
    const string PreferenceKey = "Pet_PreferredDisplay_v1";
    PetDisplayModel mModel;
    ISettingStorage mStorage;
    IPetDisplayWindowService mWindow;
    IPlatformWindowService mPlatformWindow;
    PetMovementSystemFullScreen mMovement;
    Coroutine mWatch;
    /// <summary>
    /// The last display whose bounds were applied successfully; null until the first successful
    /// apply.
    /// </summary>
    WindowsDesktopDisplays.DisplayInfo mApplied;
    /// <summary>
    /// The pet's normalized position, captured before a move so it can be restored on the new
    /// display.
    /// </summary>
    Vector2 mPetViewport;
    bool mHasPetViewport;
    /// <summary>
    /// True from a successful apply until the screen size first matches the applied display.
    /// </summary>
    bool mAwaitingViewport;
    /// <summary>
    /// Starts true so that the first poll always applies a display.
    /// </summary>
    bool mNeedsApply = true;
    /// <summary>
    /// Real-time timestamp of the next poll. Setting it to 0 makes the next Tick poll immediately.
    /// </summary>
    float mNextPoll;
    bool mFailedLogged;

    protected override void OnInit()
    {
        mModel = this.GetModel<PetDisplayModel>();
        mStorage = this.GetUtility<ISettingStorage>();
        var platform = this.GetUtility<IPlatformWindowService>();
        mPlatformWindow = platform;
        mWindow = platform as IPetDisplayWindowService;
        // Supported only in a Windows player whose platform service reports support and also
        // implements IPetDisplayWindowService.
        mModel.IsSupported = Application.platform == RuntimePlatform.WindowsPlayer
                             && platform.IsSupported && mWindow != null;

        // A failed load must not stop display watching.
        try { mModel.PreferredId = mStorage.Load(PreferenceKey, string.Empty) ?? string.Empty; }
        catch (Exception error) { Debug.LogWarning("[PetDisplay] Could not load preference: " + error.Message); }
        // On unsupported platforms the preference is still loaded, but no watcher is started.
        if (!mModel.IsSupported) { return; }
        mMovement = this.GetSystem<PetMovementSystemFullScreen>();
        mWatch = AIRuntimeDriver.Instance.StartCoroutine(WatchDisplays());
    }

    protected override void OnDeinit()
    {
        // The coroutine is stopped only if the driver instance can still be obtained.
        if (mWatch != null && AIRuntimeDriver.TryGetInstance(out var runtime))
        {
            runtime.StopCoroutine(mWatch);
        }
        mWatch = null;
    }

    public void SelectDisplay(string id)
    {
        if (!mModel.IsSupported) { return; }
        id = id ?? string.Empty;
        // An empty id clears the preference. A non-empty id that matches no known display is
        // ignored.
        if (id.Length > 0 && FindDisplay(mModel.Displays, id) == null) { return; }
        mModel.PreferredId = id;
        try { mStorage.Save(PreferenceKey, id); }
        catch (Exception error) { Debug.LogWarning("[PetDisplay] Could not save preference: " + error.Message); }
        mNeedsApply = true;
        mNextPoll = 0f;
        mModel.NotifyChanged();
    }

    IEnumerator WatchDisplays()
    {
        // The first Tick is delayed by one frame.
        yield return null;
        while (!AIRuntimeDriver.IsShuttingDown)
        {
            try { Tick(); mFailedLogged = false; }
            catch (Exception error)
            {
                mNeedsApply = true;
                // After a failure, the next poll waits one second and then reapplies.
                mNextPoll = Time.realtimeSinceStartup + 1f;
                if (!mFailedLogged) { Debug.LogException(error); }
                mFailedLogged = true;
            }
            yield return null;
        }
    }

    void Tick()
    {
        if (mApplied != null && MatchesViewport(mApplied) &&
            mModel.Displays.Count > 0)
        {
            // Once the screen matches the applied display, restore the pet's
            // normalized position saved before the move.
            if (mAwaitingViewport)
            {
                if (mHasPetViewport)
                {
                    mMovement.RestoreDisplayViewport(mPetViewport);
                    this.GetSystem<PetPresentationSystem>().Refresh();
                }
                mAwaitingViewport = false;
            }
            // While the placement is stable, the pet's position is re-captured every frame, so the
            // latest one is available before the next move.
            if (!mNeedsApply)
            {
                mHasPetViewport = mMovement.TryGetDisplayViewport(out mPetViewport);
            }
        }
        // Everything below runs at most once per second of real time.
        if (Time.realtimeSinceStartup < mNextPoll) { return; }
        mNextPoll = Time.realtimeSinceStartup + 1f;

        // If enumeration fails, the state is left as it was until the next poll.
        if (!WindowsDesktopDisplays.TryEnumerate(out var enumerated)) { return; }

        bool changed = !SameDisplays(mModel.Displays, enumerated);
        if (changed) { mModel.Displays = enumerated; }
        // With no displays, the current id is cleared and a reapply is forced for when displays
        // return.
        if (enumerated.Count == 0)
        {
            mNeedsApply = true;
            if (changed) { mModel.NotifyPlacementChanging(); }
            mModel.CurrentId = string.Empty;
            if (changed) { mModel.NotifyChanged(); }
            return;
        }

        var target = FindDisplay(enumerated, mModel.PreferredId);
        if (target == null)
        {
            // Example: if the preferred display is unplugged but the current one is still present,
            // the window stays where it is. An empty preference skips this step and goes straight
            // to the primary display.
            if (mModel.PreferredId.Length > 0)
            {
                target = FindDisplay(enumerated, mModel.CurrentId);
            }
            target = target ??
                     enumerated.Find(display => display.IsPrimary) ??
                     enumerated[0];
        }

        bool targetChanged = mApplied == null ||
                             mApplied.Id != target.Id ||
                             mApplied.Bounds != target.Bounds;
        // Moving the window more than 2 pixels from the target's origin also triggers a reapply.
        bool windowMoved = Vector2.Distance(mPlatformWindow.GetWindowPosition(),
            target.Bounds.position) > 2f;
        if (mNeedsApply || targetChanged || mAwaitingViewport ||
            !MatchesViewport(target) || windowMoved)
        {
            // The pet's position is captured only if none is held yet, so a capture taken before
            // an earlier, unfinished move is kept.
            if (!mHasPetViewport)
            {
                mHasPetViewport = mMovement.TryGetDisplayViewport(out mPetViewport);
            }
            mModel.NotifyPlacementChanging();
            // State is updated only when the bounds are applied. If applying fails, mNeedsApply
            // stays set and the next poll tries again.
            if (mWindow.ApplyDisplayBounds(target.Bounds))
            {
                mApplied = target;
                mNeedsApply = false;
                mAwaitingViewport = true;
                if (mModel.CurrentId != target.Id) { changed = true; }
                mModel.CurrentId = target.Id;
                var runtime = this.GetModel<PetRuntimeModel>();
                runtime.WindowPosition = target.Bounds.position;
                // The window is one pixel taller than the monitor.
                runtime.WindowSize = new Vector2(
                    target.Bounds.width, target.Bounds.height + 1f);
            }
        }
        if (changed) { mModel.NotifyChanged(); }
    }

    static bool MatchesViewport(WindowsDesktopDisplays.DisplayInfo display)
    {
        // Allows 1 pixel of tolerance against the window height, which is one pixel taller than
        // the display. Example: a 1920x1080 display matches a screen of 1920x1081, and also
        // 1920x1080.
        return Mathf.Abs(Screen.width - display.Bounds.width) <= 1f &&
               Mathf.Abs(Screen.height - display.Bounds.height - 1f) <= 1f;
    }

    static WindowsDesktopDisplays.DisplayInfo FindDisplay(
        IReadOnlyList<WindowsDesktopDisplays.DisplayInfo> displays, string id)
    {
        for (int index = 0; index < displays.Count; index++)
        {
            if (displays[index].Id == id) { return displays[index]; }
        }
        return null;
    }

    static bool SameDisplays(
        IReadOnlyList<WindowsDesktopDisplays.DisplayInfo> a,
        IReadOnlyList<WindowsDesktopDisplays.DisplayInfo> b)
    {
        // The comparison depends on order. The same displays enumerated in a different order count
        // as changed.
        if (a.Count != b.Count) { return false; }
        for (int index = 0; index < a.Count; index++)
        {
            if (a[index].Id != b[index].Id || a[index].Bounds != b[index].Bounds ||
                a[index].IsPrimary != b[index].IsPrimary || a[index].Name != b[index].Name)
            {
                return false;
            }
        }
        return true;
    }
}
