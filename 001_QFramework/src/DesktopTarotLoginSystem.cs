/*
 * Connects the login flow to the app. OnInit builds the flow with the real-time clock, a session
 * key, the URL opener, a background toggle and a change event. It also builds an open gate that
 * asks whether an existing login page may be reused, and a coroutine that ticks both every frame.
 * Start lets the gate try first and only runs StartNewAuthorization as the fallback. Each attempt
 * gets its own auth provider and channels, bound to the account epoch at creation. Session changes
 * bump a revision counter so the flow sees a new owner and stops.
 */
#nullable enable
using System.Collections;
using QFramework;
using UnityEngine;

public sealed class DesktopTarotLoginSystem : AbstractSystem
{
    /// <summary>
    /// Cancel requests go to the cleanup channel without an epoch check, so a ticket can be
    /// cancelled even after the account changes. Other requests fail once the epoch has moved, and
    /// only status requests are marked RetryAfterRefresh.
    /// </summary>
    private sealed class AttemptChannel : IRequestChannel
    {
        private readonly IRequestChannel mCleanup, mRenewable;
        private readonly AccountSessionModel mSession;
        private readonly long mEpoch;
        public AttemptChannel(IRequestChannel cleanup, IRequestChannel renewable, AccountSessionModel session)
        { mCleanup = cleanup; mRenewable = renewable; mSession = session; mEpoch = session.AccountEpoch; }
        public void Send(AIRuntimeDriver runner, ChannelRequest request, System.Action<ChannelResponse>? success, System.Action<ChannelResponse>? failure)
        {
            if (request.Path.EndsWith("/cancel", System.StringComparison.Ordinal))
            { mCleanup.Send(runner, request, success, failure); return; }
            if (mEpoch != mSession.AccountEpoch) { failure?.Invoke(AccountRefreshCoordinator.Failure(
                LanKit.GetLan("tarot.accountChanged", "账号已变化，请重新打开塔罗。"), 0)); return; }
            request.RetryAfterRefresh = request.Path.EndsWith("/status", System.StringComparison.Ordinal);
            mRenewable.Send(runner, request, success, failure);
        }
    }

    /// <summary>
    /// While the epoch is unchanged, this reports the session's current token, including refreshed
    /// ones. After the epoch changes it returns the token captured at creation.
    /// </summary>
    private sealed class AttemptAuth : IHttpAuthProvider
    {
        private readonly AccountSessionModel mSession;
        private readonly long mEpoch; private readonly string mOriginalToken;
        public AttemptAuth(AccountSessionModel session) { mSession = session; mEpoch = session.AccountEpoch; mOriginalToken = session.AccessToken; }
        public string AccessToken => mSession.AccountEpoch == mEpoch ? mSession.AccessToken : mOriginalToken;
        public bool HasAccessToken => !string.IsNullOrEmpty(AccessToken);
    }
    private AccountSessionModel mSession = null!;
    private DesktopTarotLoginFlow mFlow = null!;
    private DesktopTarotOpenGate mOpenGate = null!;
    private IUnRegister? mSessionChanged;
    private IUnRegister? mTokenExpired;
    private int mSessionRevision;
    private bool mDisposed;
    /// <summary>
    /// Fixed to "official", one of the two channels the flow accepts.
    /// </summary>
    private static string LaunchChannel
    {
        get => "official";
    }
    /// <summary>
    /// The held flag makes repeated calls idempotent, and the runInBackground value saved at the
    /// first hold is restored on release.
    /// </summary>
    private bool mBackgroundHeld, mPreviousBackground;

    protected override void OnInit()
    {
        mSession = this.GetModel<AccountSessionModel>();
        // The key is empty when logged out, which the flow treats as not logged in. For example,
        // revision 2 and epoch 7 give "2:7".
        mFlow = new DesktopTarotLoginFlow(this.GetModel<DesktopTarotLoginModel>(), () => Time.realtimeSinceStartupAsDouble,
            () => mSession.IsLoggedIn ? mSessionRevision + ":" + mSession.AccountEpoch : string.Empty,
            Application.OpenURL, SetBackground, OnAuthenticationRejected, () => this.SendEvent<DesktopTarotLoginChangedEvent>());
        // An existing page is worth reusing only when more than 0.1 seconds of the attempt remain.
        mOpenGate = DesktopTarotOpenGate.Create(() => mFlow.LoginPageReuseSecondsRemaining > .1);
        mSessionChanged = this.RegisterEvent<AccountSessionChangedEvent>(_ => SessionEnded());
        mTokenExpired = this.RegisterEvent<AccountTokenExpiredEvent>(_ => SessionEnded());
        Application.quitting += OnQuitting;
        AIRuntimeDriver.Instance.Run(Tick());
    }

    public void Start()
    {
        if (mDisposed) return;
        // A second click during the short preparation window is deliberately a no-op.
        if (mOpenGate.Pending) return;
        if (!mSession.IsLoggedIn || string.IsNullOrEmpty(mSession.AccessToken))
        {
            Error(LanKit.GetLan("tarot.loginFirst", "请先登录朝朝，再打开塔罗。"));
            return;
        }
        if (LaunchChannel == null) { Error(LanKit.GetLan("tarot.channelError", "客户端发行渠道配置错误，无法打开塔罗。")); return; }
        // The gate calls the fallback at once if it cannot begin, or later on any poll result
        // other than 2.
        mOpenGate.Start(StartNewAuthorization);
    }
    private void Error(string message)
    { var model = this.GetModel<DesktopTarotLoginModel>(); model.Message = message; model.Status = "error"; this.SendEvent<DesktopTarotLoginChangedEvent>(); }
    private void StartNewAuthorization()
    {
        if (mDisposed) return;
        // The attempt's auth is created first, and its token is the one the flow checks before it
        // sends start.
        var attempt = new AttemptAuth(mSession);
        var cleanup = AIChannelFactory.CreateDesktopWebLoginChannel(attempt);
        var renewable = new AccountRequestChannel(cleanup, mSession, this.GetSystem<AccountSessionSystem>().Refresh,
            this.GetModel<AIBackendConfigModel>().Http.BackendBaseUrl);
        mFlow.Start(new AttemptChannel(cleanup, renewable, mSession), AIRuntimeDriver.Instance, attempt.AccessToken, LaunchChannel);
    }
    public void Cancel() { mOpenGate.Cancel(); mFlow.Cancel(); }
    /// <summary>
    /// Runs once per frame until disposal, ticking the gate before the flow.
    /// </summary>
    private IEnumerator Tick() { while (!mDisposed) { mOpenGate.Tick(); mFlow.Tick(); yield return null; } }
    /// <summary>
    /// The revision bump changes the session key even when the epoch does not, so the flow's owner
    /// check fails.
    /// </summary>
    private void SessionEnded()
    { mSessionRevision++; mOpenGate.Cancel(); mFlow.Cancel(LanKit.GetLan("tarot.accountChanged", "账号已变化，请重新打开塔罗。")); }
    /// <summary>
    /// Called by the flow after an auth failure has finished the attempt. It replaces the message
    /// depending on whether the session is still logged in.
    /// </summary>
    private void OnAuthenticationRejected()
    { this.GetModel<DesktopTarotLoginModel>().Message = mSession.IsLoggedIn ?
        LanKit.GetLan("tarot.notAuthorized", "塔罗认证未通过，请重新打开。") :
        LanKit.GetLan("tarot.sessionExpired", "登录已失效，请重新登录朝朝。"); this.SendEvent<DesktopTarotLoginChangedEvent>(); }
    private void SetBackground(bool active)
    {
        if (active && !mBackgroundHeld) { mPreviousBackground = Application.runInBackground; mBackgroundHeld = true; Application.runInBackground = true; }
        else if (!active && mBackgroundHeld) { Application.runInBackground = mPreviousBackground; mBackgroundHeld = false; }
    }
    private void OnQuitting() { mDisposed = true; Cancel(); }
    /// <summary>
    /// Releases everything in the same way as quitting, and also unregisters events and restores
    /// the background setting.
    /// </summary>
    protected override void OnDeinit()
    { mDisposed = true; mOpenGate.Cancel(); mFlow.Cancel(); mSessionChanged?.UnRegister(); mTokenExpired?.UnRegister(); Application.quitting -= OnQuitting; SetBackground(false); }
}
/// <summary>
/// Thin commands that forward to the system's Start and Cancel.
/// </summary>
public sealed class StartDesktopTarotLoginCommand : AbstractCommand { protected override void OnExecute()
{ this.GetSystem<DesktopTarotLoginSystem>().Start(); } }
public sealed class CancelDesktopTarotLoginCommand : AbstractCommand { protected override void OnExecute()
{ this.GetSystem<DesktopTarotLoginSystem>().Cancel(); } }
