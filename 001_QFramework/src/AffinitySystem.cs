using QFramework;
using UnityEngine;

/// <summary>
/// 亲密度系统：登录后拉取总览快照，实时推送 profile.affinity_changed 增量更新 AffinityModel，
/// 并在亲密度增加时显示顶部提示。
/// </summary>
public class AffinitySystem : AbstractSystem
{
    private const string OverviewSource = "overview";

    private AffinityModel mModel;
    private IUnRegister mAccountSessionUnregister;
    private IUnRegister mTokenExpiredUnregister;
    /// <summary>
    /// Bumped by every pull and every logout, so a reply that arrives after either is dropped.
    /// </summary>
    private int mPullVersion;

    protected override void OnInit()
    {
        AIRuntimeDriver.CreateIfNeeded();
        mModel = this.GetModel<AffinityModel>();

        IArchitecture architecture = GetArchitecture();
        mAccountSessionUnregister = architecture.RegisterEvent<AccountSessionChangedEvent>(e =>
        {
            if (e.IsLoggedIn)
            {
                PullOverview();
                return;
            }
            ResetSnapshot();
        });
        // A dead session's affinity is not shown; the next login pulls it again.
        mTokenExpiredUnregister = architecture.RegisterEvent<AccountTokenExpiredEvent>(_ => ResetSnapshot());
    }

    protected override void OnDeinit()
    {
        mAccountSessionUnregister?.UnRegister();
        mTokenExpiredUnregister?.UnRegister();
        mAccountSessionUnregister = null;
        mTokenExpiredUnregister = null;
        mPullVersion++;
    }

    /// <summary>
    /// Applies a realtime push. The model drops pushes for another character or with a sequence it
    /// has already seen; only an applied push is announced and may show the toast.
    /// </summary>
    public void ApplyAffinityChanged(AffinityChangedData data)
    {
        if (mModel == null || !mModel.ApplyAffinityChanged(data, AIRealtimeMessageType.ProfileAffinityChanged))
        {
            return;
        }

        this.SendEvent(new AffinitySnapshotChangedEvent
        {
            Snapshot = mModel.Current.Clone(),
            Source = mModel.LastSource,
            DeltaExp = data.deltaExp,
            LevelChanged = data.levelChanged
        });
        this.GetSystem<HintTopToastSystem>()?.ShowAffinityIncrease(data.deltaExp);
    }

    private void PullOverview()
    {
        int version = ++mPullVersion;
        CreateApiWithCurrentConfig().GetOverview(
            AIRuntimeDriver.Instance,
            response =>
            {
                if (version != mPullVersion)
                {
                    return;
                }

                if (response == null || !BackendResponseCode.IsSuccess(response.code) || response.data == null)
                {
                    SendPullFailed(string.IsNullOrWhiteSpace(response?.message)
                        ? "亲密度总览响应无效"
                        : response.message);
                    return;
                }

                // An overview older than what a push already delivered is ignored by the model.
                if (!mModel.ApplyServerSnapshot(response.data, OverviewSource))
                {
                    return;
                }

                this.SendEvent(new AffinitySnapshotChangedEvent
                {
                    Snapshot = mModel.Current.Clone(),
                    Source = mModel.LastSource
                });
            },
            error =>
            {
                if (version != mPullVersion)
                {
                    return;
                }

                SendPullFailed(error);
            });
    }

    private void ResetSnapshot()
    {
        mPullVersion++;
        mModel.Clear();
    }

    private void SendPullFailed(string error)
    {
        Debug.LogWarning("[Affinity] Overview pull failed: " + error);
        this.SendEvent(new AffinitySnapshotPullFailedEvent
        {
            Error = error ?? string.Empty
        });
    }

    private AffinityApi CreateApiWithCurrentConfig()
    {
        var configModel = this.GetModel<AIBackendConfigModel>();
        return new AffinityApi(AIChannelFactory.CreateBackendHttpChannel(), configModel.Http);
    }
}
