/*
 * Ties a single AILocalServiceManager to the loaded backend config and the account session, and
 * rebroadcasts the manager's state as events. OnInit subscribes to session and token events and to
 * Application.quitting. It then runs a coroutine that waits for the config to finish loading
 * before attempting a start. A manager is built only when the config has a LocalService section
 * and the session is logged in with a memory namespace id; otherwise Disabled is sent. Each
 * logged-in session change disposes the current manager before starting again.
 */
using QFramework;
using UnityEngine;

public class AILocalMemoryServiceSystem : AbstractSystem
{
    private AIBackendConfigModel mConfig;
    private AccountSessionModel mSessionModel;
    private AILocalServiceManager mManager;
    private IUnRegister mSessionChangedUnregister;
    private IUnRegister mTokenExpiredUnregister;

    /// <summary>
    /// Reports Disabled whenever no manager exists, so readers get a defined value between a
    /// dispose and the next start.
    /// </summary>
    public AILocalMemoryServiceState State
    {
        get
        {
            return mManager == null
                ? AILocalMemoryServiceState.Disabled
                : mManager.State;
        }
    }

    public bool IsReady
    {
        get { return mManager != null && mManager.IsReady; }
    }

    protected override void OnInit()
    {
        mConfig = this.GetModel<AIBackendConfigModel>();
        mSessionModel = this.GetModel<AccountSessionModel>();
        var architecture = this.GetArchitecture();
        mSessionChangedUnregister = architecture.RegisterEvent<AccountSessionChangedEvent>(OnAccountSessionChanged);
        mTokenExpiredUnregister = architecture.RegisterEvent<AccountTokenExpiredEvent>(OnAccountTokenExpired);
        // Removing before adding leaves exactly one quitting handler even if OnInit runs more than
        // once.
        Application.quitting -= OnApplicationQuitting;
        Application.quitting += OnApplicationQuitting;

        AIRuntimeDriver.CreateIfNeeded();
        AIRuntimeDriver.Instance.Run(StartWhenConfigReady());
    }

    protected override void OnDeinit()
    {
        Application.quitting -= OnApplicationQuitting;
        if (mSessionChangedUnregister != null)
        {
            mSessionChangedUnregister.UnRegister();
        }
        if (mTokenExpiredUnregister != null)
        {
            mTokenExpiredUnregister.UnRegister();
        }
        mSessionChangedUnregister = null;
        mTokenExpiredUnregister = null;
        DisposeManager();
    }

    /// <summary>
    /// Polls once per frame until loading finishes. The loop also ends when the config is null or
    /// the driver is shutting down, and StartLocalMemoryService then makes its own decision.
    /// </summary>
    private System.Collections.IEnumerator StartWhenConfigReady()
    {
        while (mConfig != null && !mConfig.IsLoadFinish && !AIRuntimeDriver.IsShuttingDown)
        {
            yield return null;
        }

        StartLocalMemoryService();
    }

    private void StartLocalMemoryService()
    {
        // Reached after a shutdown that came before loading finished: nothing starts and no state
        // is sent.
        if (mConfig != null && !mConfig.IsLoadFinish)
        {
            return;
        }

        if (mConfig == null || mConfig.LocalService == null)
        {
            SendState(AILocalMemoryServiceState.Disabled);
            return;
        }

        if (mSessionModel == null || !mSessionModel.IsLoggedIn || !mSessionModel.HasMemoryNamespaceId)
        {
            SendState(AILocalMemoryServiceState.Disabled);
            return;
        }

        // EnsureManager keeps an existing manager, and the manager's Start ignores calls while it
        // is already healthy or starting.
        EnsureManager();
        AIRuntimeDriver.CreateIfNeeded();
        AIRuntimeDriver.Instance.Run(mManager.Start());
    }

    private void EnsureManager()
    {
        if (mManager != null)
        {
            return;
        }

        var cloudWsUrl = mConfig != null && mConfig.RealtimeChat != null
            ? mConfig.RealtimeChat.XingHeguWSUrl
            : string.Empty;
        // The realtime chat WebSocket URL is handed to the manager for the service process, or is
        // empty when there is no realtime chat section.
        mManager = new AILocalServiceManager(mConfig.LocalService, mSessionModel, cloudWsUrl);
        mManager.StateChanged += OnManagerStateChanged;
        // Publishes the new manager's initial state at once, because StateChanged fires only on
        // later changes.
        SendState(mManager.State);
    }

    private void DisposeManager()
    {
        if (mManager == null)
        {
            return;
        }

        // Unsubscribing first means the Disabled state set inside Dispose is not forwarded from
        // here; callers send Disabled themselves where they need it.
        mManager.StateChanged -= OnManagerStateChanged;
        mManager.Dispose();
        mManager = null;
    }

    private void OnAccountSessionChanged(AccountSessionChangedEvent e)
    {
        if (!e.IsLoggedIn)
        {
            DisposeManager();
            SendState(AILocalMemoryServiceState.Disabled);
            return;
        }

        if (mSessionModel == null || !mSessionModel.HasMemoryNamespaceId)
        {
            DisposeManager();
            SendState(AILocalMemoryServiceState.Disabled);
            return;
        }

        // Any logged-in change with a namespace gets a fresh manager and lifecycle, even when a
        // manager was already running.
        DisposeManager();
        StartLocalMemoryService();
    }

    private void OnAccountTokenExpired(AccountTokenExpiredEvent e)
    {
        if (mManager != null)
        {
            // Only clears token acceptance. The service keeps running, and a healthy manager drops
            // back to WaitingToken until a new token is sent.
            mManager.ResetTokenState();
        }
    }

    private void OnApplicationQuitting()
    {
        DisposeManager();
    }

    private void OnManagerStateChanged(AILocalMemoryServiceState state)
    {
        SendState(state);
    }

    private void SendState(AILocalMemoryServiceState state)
    {
        this.SendEvent(new AILocalMemoryServiceStateChangedEvent
        {
            State = state
        });
    }
}
