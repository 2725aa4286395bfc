/*
 * Runs a frame-stepped jump on a pet view through five stages: rise, loop the fall, land, loop
 * dizzy, recover. After recovery it ends as Completed. Enter claims playback on the view. The
 * owner then calls Tick each frame and forwards clicks to Click, which can relaunch the jump in
 * mid-air. Height is added to the target as the change from the last offset applied, and Exit
 * subtracts the total, so only the jump's own displacement is undone. A version counter makes
 * callbacks from clips that have been replaced return early.
 */
using System;
using UnityEngine;

public sealed class PetJumpEasterEggState
{
    public enum Outcome { Running, Completed, Cancelled }
    public enum Stage { Rising, Falling, Landing, Dizzy, Recovering }

    // jump 片段只播到 0.35 秒，并按 65% 速度播放。
    private const float AscentClipEnd = 0.35f;
    private const float AscentPlaybackSpeed = 0.65f;

    // 空中重跳从 jump 片段 0.06 秒处开始播放。
    private const float AirborneClipStart = 0.06f;

    // 上升进度达到该比例后允许缓冲的重跳生效。
    private const float RejumpProgress = 0.95f;

    /// <summary>
    /// Set by a click during the rise, and used once rise progress reaches RejumpProgress.
    /// </summary>
    private bool jumpBuffered;
    private readonly PetView view;
    private readonly Transform target;
    private readonly float riseSpeed;
    private readonly float maxHeight;
    private readonly float fallSpeed;
    private readonly Action<string> reportClip;
    private readonly Action<string> onClipStarted;
    private readonly Action<float> onFallStarted;
    private Vector3 appliedOffset;
    private float height;
    private float startHeight;
    private float targetHeight;
    private float elapsed;
    private float duration;
    private int playbackVersion;
    public Stage Phase { get; private set; }
    public Outcome Result { get; private set; }
    public PetView View => view;

    public PetJumpEasterEggState(
        PetView view,
        Transform target,
        float bodyHeight,
        float maxHeight,
        Action<string> reportClip,
        Action<string> onClipStarted = null,
        Action<float> onFallStarted = null)
    {
        this.view = view;
        this.target = target;
        this.reportClip = reportClip;
        this.onClipStarted = onClipStarted;
        this.onFallStarted = onFallStarted;
        this.maxHeight = maxHeight;

        // 上升与下落速度按身体高度的比例计算。
        riseSpeed = bodyHeight * 0.44f;
        fallSpeed = bodyHeight * 1.6f;
    }

    public void Enter()
    {
        // If the view does not grant playback to this state, the state ends as Cancelled before
        // any clip plays.
        if (!view.TryAcquirePlayback(this, true))
        {
            Result = Outcome.Cancelled;
            return;
        }

        Launch();
    }

    public void Click()
    {
        if (Result != Outcome.Running)
        {
            return;
        }

        // During the rise, a click is buffered. It fires at once only if 95% of the rise time has
        // passed; otherwise Tick fires it when progress reaches 95%. While falling, a click
        // relaunches at once. Clicks during landing, dizzy or recovery are ignored.
        if (Phase == Stage.Rising)
        {
            jumpBuffered = true;
            if (elapsed >= duration * RejumpProgress)
            {
                Launch(true);
            }
        }
        else if (Phase == Stage.Falling)
        {
            Launch(true);
        }
    }

    private void Launch(bool airborne = false)
    {
        jumpBuffered = false;
        var clipStart = airborne ? AirborneClipStart : 0f;
        // A ground launch lasts 0.35 / 0.65 ≈ 0.538 s, and an airborne one (0.35 − 0.06) / 0.65 ≈
        // 0.446 s.
        var localSeconds = (AscentClipEnd - clipStart) / AscentPlaybackSpeed;
        startHeight = height;

        // Each launch adds riseSpeed × time to the current height, capped at maxHeight. With
        // riseSpeed 0.88, a ground launch gains about 0.47, and relaunches stack from the current
        // height.
        targetHeight = Mathf.Min(maxHeight, height + riseSpeed * localSeconds);
        Play(Stage.Rising, "jump", localSeconds, false, AscentClipEnd, AscentPlaybackSpeed, clipStart);
    }

    private void Play(
        Stage phase,
        string clip,
        float seconds,
        bool loop = false,
        float? animationEnd = null,
        float playbackSpeed = 1f,
        float animationStart = 0f)
    {
        Phase = phase;
        elapsed = 0f;
        duration = seconds;
        var token = ++playbackVersion;
        reportClip.Invoke(clip);

        // Crossfade time is 0.06 for landing. Falling uses 0.06 or a quarter of the fall time,
        // whichever is smaller, so a 0.2 s fall gets 0.05. Every other stage gets 0.1.
        var guard = phase switch
        {
            Stage.Landing => 0.06f,
            Stage.Falling => Mathf.Min(0.06f, seconds * 0.25f),
            _ => 0.1f
        };
        // onClipStarted fires only if TryPlay succeeds and the state is still Running after the
        // call.
        if (view.TryPlay(clip, loop, result =>
        {
            if (token != playbackVersion || Result != Outcome.Running)
            {
                return;
            }

            if (result != PetView.PlaybackResult.Completed)
            {
                Cancel();
            }
        }, mixDuration: guard, animationEnd: animationEnd, playbackOwner: this,
            playbackSpeed: playbackSpeed, animationStart: animationStart) && Result == Outcome.Running)
        {
            onClipStarted?.Invoke(clip);
        }
    }

    private float ClipDuration(string clip)
    {
        // A clip with unknown length gives 0. Because duration is floored at 1 ms below, that
        // stage ends on the first Tick that advances time.
        return view.TryGetAnimationDuration(clip, out var value) ? value : 0f;
    }

    public void Tick(float delta)
    {
        if (Result != Outcome.Running)
        {
            return;
        }
        if (target == null || view == null || !target.gameObject.activeInHierarchy || !view.IsPlaybackOwner(this))
        {
            Cancel();
            return;
        }

        elapsed += Mathf.Max(0f, delta);
        var progress = Mathf.Clamp01(elapsed / Mathf.Max(0.001f, duration));

        switch (Phase)
        {
            case Stage.Rising:
                // Ease-out: height covers 1 − (1 − p)² of the way, so at half the rise time it is
                // 75% up.
                height = Mathf.Lerp(startHeight, targetHeight, 1f - (1f - progress) * (1f - progress));
                if (jumpBuffered && progress >= RejumpProgress)
                {
                    Launch(true);
                }
                else if (progress >= 1f)
                {
                    startHeight = height;
                    // Fall time is height ÷ fallSpeed, e.g. 0.47 / 3.2 ≈ 0.15 s. The fall actually
                    // ends when MoveTowards brings height to zero, not when this timer runs out.
                    Play(Stage.Falling, "down", height / fallSpeed, true);
                    if (Result == Outcome.Running)
                    {
                        onFallStarted?.Invoke(height);
                    }
                }
                break;
            case Stage.Falling:
                height = Mathf.MoveTowards(height, 0f, fallSpeed * Mathf.Max(0f, delta));
                if (height <= 0f)
                {
                    jumpBuffered = false;
                    Play(Stage.Landing, "landing", ClipDuration("landing"));
                }
                break;
            case Stage.Landing:
                if (progress >= 1f)
                {
                    Play(Stage.Dizzy, "dizzy", ClipDuration("dizzy"), true);
                }
                break;
            case Stage.Dizzy:
                if (progress >= 1f)
                {
                    Play(Stage.Recovering, "dizzy_up", ClipDuration("dizzy_up"), false);
                }
                break;
            case Stage.Recovering:
                if (progress >= 1f)
                {
                    Exit(Outcome.Completed);
                    return;
                }
                break;
        }

        // Skipped after Exit, so an offset that has been removed is not applied again.
        if (Result != Outcome.Running || target == null)
        {
            return;
        }

        // 只叠加本帧高度与上次已应用偏移之间的差值。
        var nextOffset = Vector3.up * height;
        target.position += nextOffset - appliedOffset;
        appliedOffset = nextOffset;
    }

    public void Cancel()
    {
        Exit(Outcome.Cancelled);
    }

    private void Exit(Outcome outcome)
    {
        if (Result != Outcome.Running)
        {
            return;
        }

        Result = outcome;
        jumpBuffered = false;
        // Makes callbacks from the clip that is still playing return early.
        playbackVersion++;
        if (target != null)
        {
            target.position -= appliedOffset;
        }
        appliedOffset = Vector3.zero;
        view?.ReleasePlayback(this);
    }
}
