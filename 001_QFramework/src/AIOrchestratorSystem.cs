using QFramework;

/// <summary>
/// Runs the AI background workers of a logged-in session. It is started after login and stopped
/// on logout or token expiry by the launch flow, and ticked every frame by GameEntry. Today its
/// one worker is game observation, which runs only while Behavior.EnableGameDetect is on.
/// </summary>
public class AIOrchestratorSystem : AbstractSystem
{
    private AIBackendConfigModel mConfig;
    private GameObservationSystem mObservationSystem;
    private bool mIsWorking;

    protected override void OnInit()
    {
        mConfig = this.GetModel<AIBackendConfigModel>();
        mObservationSystem = this.GetSystem<GameObservationSystem>();
    }

    public void StartWork()
    {
        if (mIsWorking)
        {
            return;
        }

        mIsWorking = true;
        if (IsGameDetectEnabled())
        {
            mObservationSystem.StartWork();
        }
    }

    public void StopWork()
    {
        if (!mIsWorking)
        {
            return;
        }

        mIsWorking = false;
        mObservationSystem.StopWork();
    }

    /// <summary>
    /// Called every frame, also before login; does nothing until StartWork.
    /// </summary>
    public void Tick(float deltaTime)
    {
        if (!mIsWorking || !IsGameDetectEnabled())
        {
            return;
        }

        mObservationSystem.Tick(deltaTime);
    }

    private bool IsGameDetectEnabled()
    {
        return mConfig.Behavior != null && mConfig.Behavior.EnableGameDetect;
    }
}
