using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QFramework;
using UnityEngine;

/// <summary>
/// While working, checks the window in front every couple of seconds and sends a snapshot when a
/// game comes to the front, changes or goes away; the server can also ask for one at any time.
/// A snapshot holds the game state (with a JPEG of the game window while a game is in front) and
/// the detection events gathered since the previous snapshot. Windows that are not a game or
/// launcher are never described or captured.
/// </summary>
public class GameObservationSystem : AbstractSystem
{
    private const float DetectIntervalSeconds = 2f;

    private AIBackendConfigModel mConfig;
    private IForegroundObservationProvider mForegroundProvider;
    private IWindowCaptureProvider mCaptureProvider;
    private GameObservationAnalyzeSystem mAnalyzeSystem;
    private JArray mPendingEvents = new JArray();
    private ForegroundWindowSnapshot mCurrentGame;
    private float mDetectCountdown;
    private bool mIsWorking;

    protected override void OnInit()
    {
        mConfig = this.GetModel<AIBackendConfigModel>();
        mForegroundProvider = this.GetSystem<GameDetectSystem>();
        mCaptureProvider = this.GetSystem<GameCaptureServiceSystem>();
        mAnalyzeSystem = this.GetSystem<GameObservationAnalyzeSystem>();
    }

    public void StartWork()
    {
        if (mIsWorking)
        {
            return;
        }

        mIsWorking = true;
        mDetectCountdown = 0f;
    }

    public void StopWork()
    {
        mIsWorking = false;
        mCurrentGame = null;
        mPendingEvents = new JArray();
    }

    public void Tick(float deltaTime)
    {
        if (!mIsWorking)
        {
            return;
        }

        mDetectCountdown -= deltaTime;
        if (mDetectCountdown > 0f)
        {
            return;
        }

        mDetectCountdown = DetectIntervalSeconds;
        DetectGameChange();
    }

    /// <summary>
    /// Sends a snapshot of the current foreground now. requestId is the id of the server's capture
    /// request being answered; a new id is made when it is empty.
    /// </summary>
    public Task<GameObservationSendResult> SendSnapshotAsync(string requestId)
    {
        return SendSnapshotAsync(requestId, DetectGame());
    }

    private void DetectGameChange()
    {
        ForegroundWindowSnapshot game = DetectGame();
        if (IsSameGame(mCurrentGame, game))
        {
            return;
        }

        if (mCurrentGame != null)
        {
            mPendingEvents.Add(CreateEvent("game_lost", mCurrentGame, DateTime.UtcNow));
        }

        if (game != null)
        {
            mPendingEvents.Add(CreateEvent("game_detected", game, game.CapturedAtUtc));
        }

        if (mConfig.Observation.EnableObservationDebugLog)
        {
            Debug.Log(game == null
                ? "[Observation] game left the foreground"
                : "[Observation] game in front: " + game.ProcessName + " (" + game.ClientType + ")");
        }

        mCurrentGame = game;
        _ = SendSnapshotAsync(string.Empty, game);
    }

    private Task<GameObservationSendResult> SendSnapshotAsync(string requestId, ForegroundWindowSnapshot game)
    {
        var request = new GameObservationAnalyzeRequest
        {
            request_id = string.IsNullOrEmpty(requestId) ? Guid.NewGuid().ToString("N") : requestId,
            // A snapshot the server asked for always carries a capture, of the game or else of the screen.
            game_state = BuildGameState(game, !string.IsNullOrEmpty(requestId)),
            // The events travel with this snapshot only; a failed send drops them.
            events = mPendingEvents
        };
        mPendingEvents = new JArray();
        return mAnalyzeSystem.SendAsync(request);
    }

    /// <summary>
    /// The foreground window when it is a game or a launcher, otherwise null.
    /// </summary>
    private ForegroundWindowSnapshot DetectGame()
    {
        ForegroundWindowSnapshot snapshot = mForegroundProvider.Capture();
        return snapshot != null && snapshot.ClientType != GameClientType.Unknown ? snapshot : null;
    }

    private JObject BuildGameState(ForegroundWindowSnapshot game, bool captureScreen)
    {
        var state = new JObject { ["detected"] = game != null };
        if (game != null)
        {
            state["client_type"] = game.ClientType.ToString();
            state["process_name"] = game.ProcessName ?? string.Empty;
            state["window_title"] = game.WindowTitle ?? string.Empty;
            state["captured_at"] = game.CapturedAtUtc.ToString("o");
        }
        else if (!captureScreen)
        {
            return state;
        }

        var captureRequest = new GameCaptureRequest
        {
            WindowHandle = game != null ? game.WindowHandle : IntPtr.Zero,
            MaxSize = mConfig.Observation.CaptureMaxSize,
            JpegQuality = mConfig.Observation.CaptureJpegQuality
        };
        if (mCaptureProvider.TryCapture(captureRequest, out GameCaptureResult capture))
        {
            state["screenshot"] = new JObject
            {
                ["mime_type"] = "image/jpeg",
                ["width"] = capture.Width,
                ["height"] = capture.Height,
                ["data"] = Convert.ToBase64String(capture.JpegBytes)
            };
        }
        else
        {
            state["capture_error"] = capture?.Error ?? string.Empty;
        }

        return state;
    }

    private static JObject CreateEvent(string type, ForegroundWindowSnapshot game, DateTime atUtc)
    {
        return new JObject
        {
            ["type"] = type,
            ["client_type"] = game.ClientType.ToString(),
            ["process_name"] = game.ProcessName ?? string.Empty,
            ["window_title"] = game.WindowTitle ?? string.Empty,
            ["at"] = atUtc.ToString("o")
        };
    }

    private static bool IsSameGame(ForegroundWindowSnapshot previous, ForegroundWindowSnapshot current)
    {
        if (previous == null || current == null)
        {
            return previous == current;
        }

        return previous.WindowHandle == current.WindowHandle
               && previous.ProcessId == current.ProcessId
               && previous.ClientType == current.ClientType;
    }
}
