using QFramework;
using UnityEngine;

/// <summary>
/// The one way the app ends itself. RequestExit (tray or menu Quit) only records the request; the
/// next GameEntry.Update calls Tick, which quits from the frame loop rather than from inside the
/// click or shell callback that asked. Application.Quit then runs the shutdown in the engine's
/// order: OnApplicationQuit, the Application.quitting handlers, OnDestroy.
/// </summary>
public sealed class ProcessLifetimeSystem : AbstractSystem
{
    private bool mExitRequested;
    private bool mQuitStarted;

    protected override void OnInit()
    {
    }

    /// <summary>
    /// Repeated requests before the quit runs count as one.
    /// </summary>
    public void RequestExit()
    {
        if (mExitRequested)
        {
            return;
        }
        mExitRequested = true;
        ProcessExitDiagnostic.Begin("exit_requested");
    }

    public void Tick()
    {
        if (!mExitRequested || mQuitStarted)
        {
            return;
        }
        mQuitStarted = true;
        ProcessExitDiagnostic.Stage("application_quit");
        Application.Quit();
    }
}
