using System;
using Newtonsoft.Json.Linq;

/// <summary>
/// The window in front, as GameDetectSystem saw it at CapturedAtUtc.
/// </summary>
public sealed class ForegroundWindowSnapshot
{
    public IntPtr WindowHandle { get; set; }
    public int ProcessId { get; set; }
    public string ProcessName { get; set; }
    public string WindowTitle { get; set; }
    public GameClientType ClientType { get; set; }
    public DateTime CapturedAtUtc { get; set; }
}

/// <summary>
/// What IWindowCaptureProvider should grab: one window, scaled so its longer side is at most
/// MaxSize, encoded as JPEG at JpegQuality (1 to 100).
/// </summary>
public sealed class GameCaptureRequest
{
    public IntPtr WindowHandle { get; set; }
    public int MaxSize { get; set; }
    public int JpegQuality { get; set; }
}

/// <summary>
/// A captured frame as JPEG bytes with its pixel size, or the reason the capture failed.
/// </summary>
public sealed class GameCaptureResult
{
    public byte[] JpegBytes { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string Error { get; set; }
}

/// <summary>
/// One observation snapshot, serialized as-is onto the realtime chat socket, so it carries its own
/// message type like the flat "listen" messages. request_id is the id of the server's
/// observation.capture_request when answering one, otherwise a new id. The game state and the
/// event slices are free-form JSON built by GameObservationSystem.
/// </summary>
[Serializable]
public class GameObservationAnalyzeRequest
{
    public string type = "observation.snapshot";
    public string request_id;
    public JObject game_state;
    public JArray events;
}

/// <summary>
/// Outcome of sending a snapshot; Reason is a short machine-readable code such as "sent" or
/// "socket_not_connected".
/// </summary>
public sealed class GameObservationSendResult
{
    GameObservationSendResult(bool success, string reason)
    {
        Success = success;
        Reason = reason;
    }

    public bool Success { get; }
    public string Reason { get; }

    public static GameObservationSendResult Ok(string reason) => new GameObservationSendResult(true, reason);

    public static GameObservationSendResult Fail(string reason) => new GameObservationSendResult(false, reason);
}
