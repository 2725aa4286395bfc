using System;
using Newtonsoft.Json;
using QFramework;
using UnityEngine;
using static Miss.LogUtilits;

/// <summary>
/// Backend settings loaded from the AIBackendConfig text asset. The base URL and the realtime chat
/// URL are not in the file: they come from one record of LaunchEnvironment.Servers, applied either
/// here (the configured start server) or by UIServerSelection in builds that ask for a server.
/// </summary>
public class AIBackendConfigModel : AbstractModel, ILoadCfg
{
    private AIBackendConfigData mConfig = new AIBackendConfigData();

    public bool IsLoadFinish { get; private set; }

    /// <summary>
    /// Set when the server list is unusable; the launch flow stops on it with a popup.
    /// </summary>
    public string EndpointConfigurationError { get; private set; } = string.Empty;

    /// <summary>
    /// True once a server record has been applied to Http and RealtimeChat.
    /// </summary>
    public bool HasActiveServer { get; private set; }

    public AILaunchEnvironmentConfig LaunchEnvironment => mConfig.LaunchEnvironment;
    public AIBackendHttpConfig Http => mConfig.Http;
    public AIRealtimeChatConfig RealtimeChat => mConfig.RealtimeChat;
    public AIRealtimeVoiceConfig RealtimeVoice => mConfig.RealtimeVoice;
    public AILocalServiceConfig LocalService => mConfig.LocalService;
    public AIWakeWordConfig WakeWord => mConfig.WakeWord;
    public AICompanionBehaviorConfig Behavior => mConfig.Behavior;
    public AIGameObservationConfig Observation => mConfig.Observation;

    protected override void OnInit()
    {
    }

    /// <summary>
    /// A missing asset throws, like the other config tables, so ConfigLoad reports a load failure.
    /// A bad server list does not throw: its error is kept for AccountCheck to show.
    /// </summary>
    public void LoadTab()
    {
        IsLoadFinish = false;
        HasActiveServer = false;
        EndpointConfigurationError = string.Empty;

        var loader = ResLoader.Allocate();
        try
        {
            var asset = loader.LoadSync<TextAsset>(ResCfgDefine.AB_BackendCfg);
            if (asset == null)
            {
                throw new InvalidOperationException("Missing config " + ResCfgDefine.AB_BackendCfg);
            }

            var data = JsonConvert.DeserializeObject<AIBackendConfigData>(asset.text);
            if (data == null)
            {
                throw new InvalidOperationException("配置数据转换失败：" + ResCfgDefine.AB_BackendCfg);
            }

            // Clone moves the legacy flat keys into their sections.
            mConfig = data.Clone();
        }
        finally
        {
            loader.Recycle2Cache();
        }

        ApplyStartServer();
        IsLoadFinish = true;
    }

    /// <summary>
    /// HTTP and WebSocket addresses are both taken from the one record. The WebSocket address is
    /// only required when text chat is on, as in the resolver.
    /// </summary>
    public bool TryApplyServerEndpoint(AIServerEndpointConfig server, out string errorMessage)
    {
        if (!AIBackendServerResolver.TryValidateEndpoint(server, RealtimeChat.EnableTextChat, out errorMessage))
        {
            return false;
        }

        Http.BackendBaseUrl = server.BackendBaseUrl.Trim();
        RealtimeChat.XingHeguWSUrl = server.RealtimeChatWsUrl?.Trim() ?? string.Empty;
        HasActiveServer = true;
        LogDiagnostic("[AIBackendConfig] server=" + server.Id?.Trim());
        return true;
    }

    /// <summary>
    /// The whole list is checked first. In builds that ask for a server the choice is left to
    /// UIServerSelection; otherwise the configured default server is applied now.
    /// </summary>
    private void ApplyStartServer()
    {
        bool requireRealtimeUrl = RealtimeChat.EnableTextChat;
        if (!AIBackendServerResolver.TryValidateEnvironment(LaunchEnvironment, requireRealtimeUrl, out string error))
        {
            EndpointConfigurationError = error;
            LogError("[AIBackendConfig] " + error);
            return;
        }

        if (LaunchEnvironment.RequiresServerSelection)
        {
            return;
        }

        if (!AIBackendServerResolver.TryResolve(
                LaunchEnvironment,
                LaunchEnvironment.DefaultServerId,
                requireRealtimeUrl,
                out AIServerEndpointConfig server,
                out error)
            || !TryApplyServerEndpoint(server, out error))
        {
            // No active server: AccountCheck reports that the start server could not be applied.
            LogError("[AIBackendConfig] " + error);
        }
    }
}
