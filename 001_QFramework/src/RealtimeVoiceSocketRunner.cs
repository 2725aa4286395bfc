/*
 * Creates and hosts a realtime voice session that survives scene loads. Create sets up the object,
 * wires a WsEventChannel into a RealtimeVoiceSocketClient, adds the capture and player components,
 * and binds the player to the client. Each frame the client is ticked before Updated is raised.
 * Pausing the app clears InitialMicrophoneAllowed, and Close stops capture, disposes the client
 * and destroys the object.
 */
#define OBVITRO_DIAGNOSTIC_LOG
using System;
using UnityEngine;
using ObviTro.RealtimeVoice;

public sealed class RealtimeVoiceSocketRunner : MonoBehaviour
{
    public RealtimeVoiceSocketClient Client { get; private set; }
    public RealtimeVoiceCapture Capture { get; private set; }
    public RealtimeVoicePlayer Player { get; private set; }
    public event Action Updated;

    public bool InitialMicrophoneAllowed { get; private set; }


    public static RealtimeVoiceSocketRunner Create()
    {
        AIRuntimeDriver.CreateIfNeeded();
        var go = new GameObject("RealtimeVoiceSocket");
        UnityEngine.Object.DontDestroyOnLoad(go);
        var runner = go.AddComponent<RealtimeVoiceSocketRunner>();
        runner.InitialMicrophoneAllowed = true;
        var channel = new WsEventChannel(true);
        runner.Client = new RealtimeVoiceSocketClient(
            channel, null,
            () => channel.IsSendBacklogged,
            channel.DisconnectAfterPendingSends,
            () => channel.DisconnectAfterPendingSends(1f));
        // Only messages with these stage markers reach the log here. Other client diagnostics are
        // dropped by this handler.
        runner.Client.Diagnostic += message =>
        {
            if (message.Contains("stage=ready ") ||
                message.Contains("stage=server_error ") ||
                message.Contains("stage=parse_invalid") ||
                message.Contains("stage=network_paused"))
                Miss.LogUtilits.LogDiagnostic(
                    "[RealtimeVoiceLifecycle] " + message);
        };
        // Channel diagnostics pass through the client's Trace and so reach the same Diagnostic
        // handler.
        channel.Diagnostic = runner.Client.Trace;
        runner.Capture = go.AddComponent<RealtimeVoiceCapture>();
        runner.Player = go.AddComponent<RealtimeVoicePlayer>();
        runner.Player.Bind(runner.Client);
        return runner;
    }

    private void Update()
    {
        // Tick runs first so Updated listeners see the state from this frame.
        Client?.Tick();
        Updated?.Invoke();
    }

    private void OnApplicationPause(bool paused)
    {
        // Nothing in this class sets the flag back to true after a pause.
        if (paused) InitialMicrophoneAllowed = false;
    }

    private void OnDestroy()
    {
        Client?.Dispose();
    }

    private void OnApplicationQuit()
    {
        Client?.Dispose();
    }

    public void Close()
    {
        Capture?.StopCapture();
        Client?.Dispose();
        UnityEngine.Object.Destroy(gameObject);
    }
}
