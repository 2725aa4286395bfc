/*
 * Streams microphone audio from a looping Unity AudioClip to a RealtimeVoiceSocketClient.
 * StartCapture opens the device and builds an encoder whose callback sends PCM through the client.
 * Update then polls the microphone's write position each frame. It first waits until the client
 * accepts the microphone-on request, then copies new samples into the encoder in chunks of at most
 * 2048 frames. StopCapture releases the client, encoder, clip and device and reports the
 * microphone as off. Fail does the same and also raises CaptureFailed, and disabling, destroying,
 * quitting, pausing or a closed connection all end capture.
 */
using System;
using System.Linq;
using UnityEngine;
using ObviTro.RealtimeVoice;

public sealed class RealtimeVoiceCapture : MonoBehaviour
{
    /// <summary>
    /// The looping clip holds two seconds of audio, so Update must read it before the recording
    /// wraps and overwrites unread samples.
    /// </summary>
    private const int ClipSeconds = 2;
    private RealtimeVoiceSocketClient client;
    private RealtimeVoicePcmEncoder encoder;
    private AudioClip clip;
    private string device;
    private int position;
    private double lastPoll;
    private double lastMovement;
    private bool starting;
    private bool resumeRequested;
    public bool IsCapturing { get; private set; }
    public bool IsStarting => starting;
    public event Action<string> CaptureFailed;

    public bool StartCapture(RealtimeVoiceSocketClient socket, string deviceName)
    {
        // Refuses while a capture is already active or starting, or when the socket is not Ready.
        if (clip != null || client != null || !isActiveAndEnabled
            || socket == null || socket.State.Status != Lifecycle.Ready) return false;
        if (string.IsNullOrEmpty(deviceName)
            || Array.IndexOf(Microphone.devices, deviceName) < 0
            || Microphone.IsRecording(deviceName))
        {
            CaptureFailed?.Invoke("麦克风不可用或正在被占用");
            return false;
        }
        client = socket; device = deviceName;
        client.Closed += OnConnectionClosed;
        // The microphone is reported off first, and Update turns it on only once samples are
        // actually arriving.
        client.SetMicrophoneState(false);
        try
        {
            if (client == null) return false;
            Microphone.GetDeviceCaps(device, out int minimumRate, out int maximumRate);
            // Requests 48000 Hz clamped into the device's range, where a maximum of 0 means any
            // rate. For example, a range of 8000–16000 gives 16000.
            int requestedRate = maximumRate == 0
                ? 48000
                : Mathf.Clamp(48000,
                    Math.Max(8000, minimumRate), maximumRate);
            clip = Microphone.Start(device, loop: true, ClipSeconds, requestedRate);
            if (clip == null) { Fail("麦克风启动失败"); return false; }
            // The send callback returns false once client is cleared, so audio encoded after
            // StopCapture is dropped.
            encoder = new RealtimeVoicePcmEncoder(clip.frequency, clip.channels,
                pcm => client != null && client.SendAudio(pcm));
            position = 0; starting = true; resumeRequested = false;
            IsCapturing = false;
            lastPoll = lastMovement = Time.realtimeSinceStartupAsDouble;
            return true;
        }
        catch { Fail("麦克风启动失败"); return false; }
    }

    private void Update()
    {
        if (clip == null || client == null) return;
        try
        {
            if (client.State.Status != Lifecycle.Ready)
            {
                StopCapture();
                return;
            }
            if (client.InputBlocked || client.NetworkPaused)
            {
                StopCapture();
                return;
            }
            double now = Time.realtimeSinceStartupAsDouble;
            // A gap longer than the clip length means the ring buffer may have wrapped and lost
            // audio, so capture fails instead of sending a hole. With a 2 s clip, a 2.1 s stall
            // fails.
            if (now - lastPoll >= (double)clip.samples / clip.frequency)
            { Fail("声音传输中断，请重新开始通话"); return; }
            lastPoll = now;
            if (!Microphone.IsRecording(device)) { Fail("麦克风已停止录音"); return; }
            int latestPosition = Microphone.GetPosition(device);
            if (latestPosition < 0 || latestPosition >= clip.samples)
            { Fail("麦克风状态异常"); return; }

            // Counts unread frames around the ring buffer. For example, with 96000 samples,
            // position 95000 and latest position 1000, the result is 2000.
            int readable = (latestPosition - position + clip.samples) % clip.samples;
            if (readable == 0)
            {
                if (now - lastMovement >= 1.5) Fail("麦克风没有返回音频，请重新开启");
                return;
            }
            lastMovement = now;
            // While starting, position jumps forward so buffered audio is skipped. Upload begins
            // only after the microphone request has been sent and the client allows uploading.
            if (starting)
            {
                position = latestPosition;
                if (!resumeRequested)
                {
                    if (client.MicrophonePending) return;
                    resumeRequested = true;
                    client.SetMicrophoneState(true);
                    return;
                }
                if (!client.CanUploadAudio) return;
                starting = false;
                IsCapturing = true;
                return;
            }
            while (readable > 0 && clip != null && client != null)
            {
                // A chunk never crosses the end of the clip, because GetData reads from position;
                // the wrapped part is read on the next pass.
                int frames = Math.Min(2048,
                    Math.Min(readable, clip.samples - position));
                var samples = new float[frames * clip.channels];
                bool appended;
                try
                {
                    appended = clip.GetData(samples, position)
                        && encoder.Append(samples);
                }
                finally
                {
                    // PCM has already been copied into the encoder's bounded frame.
                    Array.Clear(samples, 0, samples.Length);
                }
                // A failed append during a network pause stops quietly; any other failure is
                // reported.
                if (!appended)
                {
                    if (client != null && client.NetworkPaused) StopCapture();
                    else Fail("麦克风连接异常，请重新开始通话");
                    return;
                }
                // Capture may have been stopped while appending, so the loop ends instead of
                // touching a null clip.
                if (clip == null) return;
                position = (position + frames) % clip.samples;
                readable -= frames;
            }
        }
        catch { Fail("音频采集失败"); }
    }

    public void StopCapture()
    {
        // Fields are cleared first, so a repeated call finds nothing left to stop.
        var socket = client;
        client = null;
        if (socket != null) socket.Closed -= OnConnectionClosed;
        IsCapturing = false;
        starting = false;
        encoder?.Reset();
        encoder = null;
        var currentClip = clip;
        clip = null;
        var currentDevice = device;
        device = null;
        try
        {
            if (currentClip != null && !string.IsNullOrEmpty(currentDevice))
                Microphone.End(currentDevice);
        }
        catch { }
        finally
        {
            if (currentClip != null) Destroy(currentClip);
            // Runs even if ending the device throws, so the client always hears that the
            // microphone is off.
            socket?.SetMicrophoneState(false);
        }
    }

    private void Fail(string message)
    { StopCapture(); CaptureFailed?.Invoke(message); }
    private void OnConnectionClosed(string ignored) => StopCapture();
    private void OnDisable() => StopCapture();
    private void OnDestroy() => StopCapture();
    private void OnApplicationQuit() => StopCapture();
    /// <summary>
    /// Resuming does not restart capture; StartCapture must be called again.
    /// </summary>
    private void OnApplicationPause(bool paused) { if (paused) StopCapture(); }
}
