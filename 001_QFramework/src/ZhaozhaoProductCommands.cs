/*
 * Runs the desktop package deployment in the background and turns its progress into events.
 * PrepareAsync starts or reuses the deployment task, PublishProgress is called repeatedly and
 * sends a change event only when the visible progress differs, and the cancel command or deinit
 * cancels the token.
 */
using System.Threading.Tasks;
using QFramework;
using ObviTro.HotUpdate.Bootstrap;

public sealed class CancelZhaozhaoDeploymentCommand : AbstractCommand
{
    protected override void OnExecute()
    {
        this.GetSystem<ZhaozhaoDesktopDeploymentSystem>().Cancel();
    }
}

public sealed class ZhaozhaoDesktopDeploymentSystem : AbstractSystem
{
    private System.Threading.CancellationTokenSource mCancellation;
    private Task<ClawDeploymentResult> mPending;
    /// <summary>
    /// Written by the deployment's progress callback and read by PublishProgress, hence volatile.
    /// </summary>
    private volatile ClawDeploymentProgress mProgress;
    private ClawDeploymentProgress mPublished;

    public bool IsRunning => mPending != null && !mPending.IsCompleted;

    protected override void OnInit()
    {
    }

    public Task<ClawDeploymentResult> PrepareAsync(string sourceDirectory)
    {
        // A call while running returns the same task without restarting or resetting progress.
        if (IsRunning) return mPending;
        mCancellation?.Dispose();
        mCancellation = new System.Threading.CancellationTokenSource();
        mProgress = new ClawDeploymentProgress("正在启动朝朝", true);
        // Clearing mPublished makes the following PublishProgress send the starting message.
        mPublished = null;
        mPending = ClawPackageDeployment.PrepareAsync(sourceDirectory, mCancellation.Token, state => mProgress = state);
        PublishProgress();
        return mPending;
    }

    public void PublishProgress()
    {
        // Null is published once the task completes, telling listeners that deployment is no
        // longer running.
        var progress = IsRunning ? mProgress : null;
        if (progress != null && mCancellation.IsCancellationRequested) progress = new ClawDeploymentProgress("正在取消并清理安装文件，请稍候", false, phase: ClawDeploymentPhase.CancellationCleanup);
        // Compares by value, so a callback that repeats the same message, percent, phase and
        // cancel flag sends no new event.
        if (progress == mPublished || (progress != null && mPublished != null && progress.Message == mPublished.Message && progress.CanCancel == mPublished.CanCancel && progress.Percent == mPublished.Percent && progress.Phase == mPublished.Phase)) return;
        mPublished = progress;
        this.SendEvent(new ZhaozhaoDeploymentChangedEvent { Progress = progress });
    }

    public void Cancel()
    {
        // Does nothing when no deployment is running, so the token of a finished run is left
        // alone.
        if (IsRunning) mCancellation.Cancel();
    }

    protected override void OnDeinit()
    {
        Cancel();
    }
}
