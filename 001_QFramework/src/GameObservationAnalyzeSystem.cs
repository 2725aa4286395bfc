using System;
using System.Threading.Tasks;
using QFramework;
using UnityEngine;

/// <summary>
/// Hands observation snapshots to the server for analysis over the realtime chat socket, giving
/// up after Observation.AnalyzeTimeoutSeconds.
/// </summary>
public class GameObservationAnalyzeSystem : AbstractSystem
{
    private AIBackendConfigModel mConfig;
    private GameObservationAnalyzeApi mApi;

    protected override void OnInit()
    {
        // Makes sure the driver exists, because it is passed as the request host.
        AIRuntimeDriver.CreateIfNeeded();
        mConfig = this.GetModel<AIBackendConfigModel>();
        mApi = new GameObservationAnalyzeApi(new GameObservationAnalyzeSocketClient(this.GetSystem<AIChatSystem>()));
    }

    public async Task<GameObservationSendResult> SendAsync(GameObservationAnalyzeRequest request)
    {
        GameObservationSendResult result;
        try
        {
            Task<GameObservationSendResult> sendTask = mApi.SendAsync(AIRuntimeDriver.Instance, request);
            Task timeoutTask = Task.Delay(TimeSpan.FromSeconds(mConfig.Observation.AnalyzeTimeoutSeconds));
            result = await Task.WhenAny(sendTask, timeoutTask) == sendTask
                ? await sendTask
                : GameObservationSendResult.Fail("timeout");
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[Observation] Sending the snapshot failed: " + exception.Message);
            result = GameObservationSendResult.Fail("exception");
        }

        if (mConfig.Observation.EnableObservationDebugLog)
        {
            Debug.Log("[Observation] snapshot request_id=" + (request?.request_id ?? string.Empty)
                      + " success=" + result.Success + " reason=" + result.Reason);
        }

        return result;
    }
}
