/*
 * Wraps one UnityWebSocket connection at a time, tracking connected and connecting flags and
 * raising OnStateChanged, OnTextMessage and OnBinaryMessage. Socket callbacks are handed to
 * AIRuntimeDriver and then ignored if their sender is no longer mSocket. mDisconnectVersion is
 * bumped when a connection ends, so pending drain and close-watchdog coroutines notice and stop.
 * Raw text mode forwards text frames unparsed and cuts log and error text down to codes and type
 * names. It also enables backlog checks and draining before close.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using Miss;
using static Miss.LogUtilits;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityWebSocket;

/// <summary>
/// WebSocket 事件通道实现
/// </summary>
public class WsEventChannel : IEventChannel
{
    const float DisconnectCloseTimeoutSeconds = 2f;

    /// <summary>
    /// Only the socket stored here is current; callbacks and coroutines tied to any other socket
    /// are ignored.
    /// </summary>
    IWebSocket mSocket;
    bool mIsConnected;
    bool mIsConnecting;
    /// <summary>
    /// Generation counter: coroutines capture it when they start and give up once it changes, which
    /// a close, error, force release, Disconnect or new drain request causes.
    /// </summary>
    int mDisconnectVersion;

    // ==================== 事件 ====================

    /// <summary>
    /// 收到文本消息
    /// </summary>
    public event Action<string, string> OnTextMessage;
    /// <summary>
    /// 收到二进制消息
    /// </summary>
    public event Action<byte[]> OnBinaryMessage;
    /// <summary>
    /// 连接状态变化
    /// </summary>
    public event Action<bool, string> OnStateChanged;
    readonly bool mRawTextMode;
    /// <summary>
    /// Set by Disconnect and cleared by Connect; it only feeds trace output, so a local close can
    /// be told from a remote one.
    /// </summary>
    bool mLocalCloseRequested;

    /// <summary>
    /// True only in raw mode on a concrete WebSocket when at least 18000 bytes are queued or the
    /// oldest queued send has waited 500 ms or more.
    /// </summary>
    public bool IsSendBacklogged
    {
        get
        {
            return mRawTextMode
                && mSocket is WebSocket webSocket
                && (webSocket.PendingSendBytes >= 18000
                    || webSocket.OldestPendingSendMilliseconds >= 500);
        }
    }

    public Action<string> Diagnostic { get; set; }

    /// <summary>
    /// Runs only in raw mode, and any exception thrown by the listener is swallowed so tracing
    /// cannot interrupt connection handling.
    /// </summary>
    void Trace(string message)
    {
        if (!mRawTextMode)
            return;
        try
        {
            Diagnostic?.Invoke(message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps a close reason to a token for tracing: null or empty gives "none", "Normal Closure"
    /// gives "normal_closure", the listed codes pass through unchanged, and any other text becomes
    /// "redacted".
    /// </summary>
    static string SafeCloseReason(string reason)
    {
        switch (reason)
        {
            case null:
            case "":
                return "none";
            case "Normal Closure":
                return "normal_closure";
            case "billing_blocked":
            case "invalid_message":
            case "session_timeout":
            case "owner_lost":
            case "service_unavailable":
            case "realtime_send_backlog":
                return reason;
            default:
                return "redacted";
        }
    }

    public WsEventChannel(bool rawTextMode = false)
    {
        mRawTextMode = rawTextMode;
    }

    /// <summary>
    /// 连接状态
    /// </summary>
    public bool IsConnected
    {
        get { return mIsConnected; }
    }

    // ==================== 连接管理 ====================

    /// <summary>
    /// 连接到指定地址
    /// </summary>
    public void Connect(string baseUrl)
    {
        // A call while the current socket is open or still opening is ignored, so repeated calls
        // do not open a second socket.
        if (mSocket != null)
        {
            if (mIsConnected || mIsConnecting)
            {
                return;
            }
        }

        if (string.IsNullOrEmpty(baseUrl))
        {
            return;
        }

        // Unhooks the old socket's handlers before replacing it, so its late callbacks cannot
        // reach this channel; the old socket itself is not closed here.
        ReleaseSocket(mSocket);

        mSocket = new WebSocket(baseUrl);
        mLocalCloseRequested = false;
        if (mRawTextMode)
        {
            ((WebSocket)mSocket).ClearSentBuffers = true;
        }
        // Set before ConnectAsync so that a Connect during the handshake returns early; the open,
        // close and error handlers and Disconnect clear it.
        mIsConnecting = true;

        mSocket.OnOpen += HandleSocketOpen;
        mSocket.OnClose += HandleSocketClose;
        mSocket.OnError += HandleSocketError;
        mSocket.OnMessage += HandleSocketMessage;

        mSocket.ConnectAsync();
    }

    static string BuildUrlForLog(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return string.Empty;
        }

        int querySplit = url.IndexOf('?');
        int hashSplit = url.IndexOf('#');
        int split = -1;
        if (querySplit >= 0 && hashSplit >= 0)
        {
            split = Math.Min(querySplit, hashSplit);
        }
        else if (querySplit >= 0)
        {
            split = querySplit;
        }
        else if (hashSplit >= 0)
        {
            split = hashSplit;
        }

        return split < 0 ? url : url.Substring(0, split);
    }

    /// <summary>
    /// 主动断开连接
    /// </summary>
    public void DisconnectAfterPendingSends()
    {
        DisconnectAfterPendingSends(DisconnectCloseTimeoutSeconds);
    }

    /// <summary>
    /// In raw mode, with bytes still queued and a runtime driver available, closing is deferred to
    /// a coroutine that waits up to waitSeconds for the queue to drain. Otherwise Disconnect closes
    /// the socket at once.
    /// </summary>
    public void DisconnectAfterPendingSends(float waitSeconds)
    {
        Trace("stage=transport_close_requested mode=drain_pending");
        if (mRawTextMode
            && mSocket is WebSocket webSocket
            && webSocket.PendingSendBytes > 0
            && AIRuntimeDriver.TryGetInstance(out var driver))
        {
            // Bumping the version cancels any earlier drain wait or close watchdog, so only this
            // request proceeds.
            int version = ++mDisconnectVersion;
            driver.Run(WaitForPendingSends(webSocket, version, waitSeconds));
            return;
        }
        Disconnect();
    }

    /// <summary>
    /// Polls once per frame and calls Disconnect when the queue is empty or the realtime deadline
    /// passes. For example, with waitSeconds 2 started at 10.0 s, it closes on the first frame at
    /// or after 12.0 s. If the socket is replaced or the version changes first, it ends without
    /// closing.
    /// </summary>
    IEnumerator WaitForPendingSends(WebSocket socket, int disconnectVersion, float waitSeconds)
    {
        double deadline = Time.realtimeSinceStartupAsDouble + waitSeconds;
        while (socket == mSocket && disconnectVersion == mDisconnectVersion)
        {
            if (socket.PendingSendBytes == 0
                || Time.realtimeSinceStartupAsDouble >= deadline)
            {
                Disconnect();
                yield break;
            }
            yield return null;
        }
    }

    /// <summary>
    /// Requests a close and makes sure state is released even if no close callback arrives. A
    /// watchdog force-releases after 2 real seconds, and without a runtime driver the socket is
    /// released immediately. mIsConnected stays true until the close callback or a force release.
    /// </summary>
    public void Disconnect()
    {
        Trace("stage=transport_close_requested mode=immediate socket_present=" + (mSocket != null));
        mLocalCloseRequested = true;
        if (mSocket == null)
        {
            mIsConnected = false;
            mIsConnecting = false;
            return;
        }

        IWebSocket closingSocket = mSocket;
        // The captured version lets the watchdog tell whether the close callback or another
        // disconnect has already ended this connection.
        int disconnectVersion = ++mDisconnectVersion;
        mIsConnecting = false;
        try
        {
            closingSocket.CloseAsync();
        }
        catch (Exception exception)
        {
            Trace("stage=transport_close_exception exception=" + exception.GetType().Name + " hresult=" + exception.HResult);
            // If CloseAsync throws, the socket is released and reported at once; raw mode leaves
            // the exception message out.
            ForceReleaseSocket(closingSocket,
                mRawTextMode ? "连接关闭异常" : "连接关闭异常: " + exception.Message);
            return;
        }
        if (AIRuntimeDriver.TryGetInstance(out var driver))
        {
            driver.Run(ForceReleaseIfCloseCallbackMissing(closingSocket, disconnectVersion));
        }
        else
        {
            ForceReleaseSocket(closingSocket, "主动关闭兜底释放: runtime_driver_missing", false);
        }
    }

    /// <summary>
    /// Text sent before the open callback has been handled, or after the connection has ended, is
    /// dropped without notice.
    /// </summary>
    public void SendText(string json)
    {
        if (!mIsConnected || mSocket == null)
        {
            return;
        }

        mSocket.SendAsync(json);
    }

    /// <summary>
    /// Binary sends are dropped when not connected, or when the array is null or empty.
    /// </summary>
    public void SendBinary(byte[] data)
    {
        if (!mIsConnected || mSocket == null)
        {
            return;
        }

        if (data == null || data.Length == 0)
        {
            return;
        }

        mSocket.SendAsync(data);
    }

    /// <summary>
    /// Hands the action to AIRuntimeDriver.Post; without a driver instance the action is dropped,
    /// so that callback's state updates and events never happen.
    /// </summary>
    static void PostToMainThread(Action action)
    {
        if (action == null)
            return;
        if (!AIRuntimeDriver.TryGetInstance(out var driver))
            return;
        driver.Post(action);
    }

    void HandleSocketOpen(object sender, OpenEventArgs e)
    {
        PostToMainThread(() =>
        {
            // Checked inside the posted action because the socket may be replaced between the
            // callback and its execution.
            if (sender != mSocket)
                return;
            mIsConnected = true;
            mIsConnecting = false;
            OnStateChanged?.Invoke(true, "连接成功");
        });
    }

    void HandleSocketClose(object sender, CloseEventArgs e)
    {
        // Built from the event args before posting; raw mode keeps only the close code and leaves
        // out the reason text.
        string reason = "连接关闭: Code=" + e.Code + (mRawTextMode ? "" : " Reason=" + e.Reason);
        PostToMainThread(() =>
        {
            Trace("stage=transport_closed code="
                + e.Code
                + " reason=" + SafeCloseReason(e.Reason)
                + " reason_length=" + (e.Reason?.Length ?? 0)
                + " local_close_requested=" + mLocalCloseRequested
                + " current_socket=" + (sender == mSocket));
            if (sender != mSocket)
            {
                return;
            }

            // Unhooks the closed socket, and the version bump below stops any drain wait or close
            // watchdog still running for it.
            if (sender is IWebSocket closedSocket)
            {
                ReleaseSocket(closedSocket);
            }
            mDisconnectVersion++;
            mIsConnected = false;
            mIsConnecting = false;
            OnStateChanged?.Invoke(false, reason);
        });
    }

    void HandleSocketError(object sender, ErrorEventArgs e)
    {
        // In raw mode the error text becomes just "transport_error", and detail carries no
        // exception messages, only type names and codes.
        string message = mRawTextMode ? "transport_error" : (e != null ? e.Message : "unknown");
        string detail = mRawTextMode || e == null || e.Exception == null ? message : e.Exception.ToString();
        // Only scheme and authority are logged, the query is never included, and the path is kept
        // only when it equals the one listed path; otherwise it becomes "/<redacted>".
        if (mRawTextMode && sender is WebSocket sourceSocket &&
            Uri.TryCreate(sourceSocket.Address, UriKind.Absolute, out Uri endpoint))
        {
            detail += " | url=" + endpoint.Scheme
                + "://" + endpoint.Authority
                + (endpoint.AbsolutePath == "/api/realtime/v1/ws"
                    ? endpoint.AbsolutePath : "/<redacted>");
        }
        if (mRawTextMode)
        {
            detail += " | exception=" + (e?.Exception?.GetType().FullName ?? "none");
            Exception current = e?.Exception;
            // Walks at most four levels of the inner-exception chain, adding each level's type,
            // HResult and any socket or WebSocket error codes.
            for (int depth = 0; current != null && depth < 4;
                ++depth, current = current.InnerException) {
                detail += " | cause" + depth + "=" + current.GetType().Name
                    + ":hresult=" + current.HResult;
                if (current is SocketException socket)
                    detail += ":socket_code=" + socket.SocketErrorCode;
                if (current is System.Net.WebSockets.WebSocketException websocket)
                    detail += ":websocket_code=" + websocket.WebSocketErrorCode
                        + ":native_error=" + websocket.NativeErrorCode;
            }
            detail += " | message_present=" + !string.IsNullOrEmpty(e?.Message);
        }
        PostToMainThread(() =>
        {
            if (sender != mSocket)
            {
                return;
            }

            LogError("[WsEventChannel] 错误: " + detail);
            Trace("stage=transport_error local_close_requested=" + mLocalCloseRequested
                + " detail=" + detail);
            // An error ends the connection only if it was open or opening; an error after the
            // connection has already ended is just logged.
            if (mIsConnected || mIsConnecting)
            {
                string reason = "连接错误: " + message;
                IWebSocket closedSocket = mSocket;
                ReleaseSocket(closedSocket);
                mDisconnectVersion++;
                mIsConnected = false;
                mIsConnecting = false;
                LogError("[WsEventChannel] 当前连接因错误被标记为断开。 | " + reason);
                // In raw mode, an error whose message is "realtime_send_backlog" is reported with
                // that exact reason instead of the prefixed text.
                OnStateChanged?.Invoke(
                    false,
                    mRawTextMode && e?.Message == "realtime_send_backlog"
                        ? "realtime_send_backlog"
                        : reason);
            }
        });
    }

    /// <summary>
    /// Detaches all four handlers and clears mSocket only if this socket is still current; it does
    /// not close the socket.
    /// </summary>
    void ReleaseSocket(IWebSocket socket)
    {
        if (socket == null)
        {
            return;
        }

        socket.OnOpen -= HandleSocketOpen;
        socket.OnClose -= HandleSocketClose;
        socket.OnError -= HandleSocketError;
        socket.OnMessage -= HandleSocketMessage;

        if (mSocket == socket)
        {
            mSocket = null;
        }
    }

    /// <summary>
    /// Waits 2 seconds of unscaled time, then force-releases only if neither the version nor
    /// mSocket has changed, meaning no close callback or later disconnect has handled this socket.
    /// </summary>
    IEnumerator ForceReleaseIfCloseCallbackMissing(IWebSocket socket, int disconnectVersion)
    {
        yield return new WaitForSecondsRealtime(DisconnectCloseTimeoutSeconds);
        if (disconnectVersion != mDisconnectVersion)
        {
            yield break;
        }
        if (socket != mSocket)
        {
            yield break;
        }

        ForceReleaseSocket(socket, "连接关闭超时: close_callback_missing");
    }

    /// <summary>
    /// Does nothing for a socket that is no longer current, so a late watchdog cannot raise a
    /// second disconnected event.
    /// </summary>
    void ForceReleaseSocket(IWebSocket socket, string reason, bool logAsWarning = true)
    {
        if (socket != mSocket)
        {
            return;
        }

        Trace("stage=transport_force_release local_close_requested=" + mLocalCloseRequested
            + " reason=" + reason);
        ReleaseSocket(socket);
        mDisconnectVersion++;
        mIsConnected = false;
        mIsConnecting = false;
        OnStateChanged?.Invoke(false, reason);
    }

    /// <summary>
    /// Binary frames are forwarded as they arrive. In raw mode text frames are forwarded with an
    /// empty type and no parsing. Otherwise text frames are parsed to read their type, and frames
    /// that fail to parse or lack a type are dropped silently.
    /// </summary>
    void HandleSocketMessage(object sender, MessageEventArgs e)
    {
        if (e == null)
        {
            return;
        }

        if (e.IsBinary)
        {
            byte[] raw = e.RawData;
            PostToMainThread(() =>
            {
                if (sender != mSocket)
                    return;
                OnBinaryMessage?.Invoke(raw);
            });
            return;
        }

        if (!e.IsText)
        {
            return;
        }

        // An empty type leaves the consumer to read the type from the JSON itself.
        if (mRawTextMode)
        {
            string jsonText = e.Data;
            PostToMainThread(() =>
            {
                if (sender == mSocket)
                    OnTextMessage?.Invoke(string.Empty, jsonText);
            });
            return;
        }

        if (string.IsNullOrEmpty(e.Data))
        {
            return;
        }

        try
        {
            JObject rawObject = JObject.Parse(e.Data);
            // A handoff frame matches only when type is a JSON string, and it is forwarded under
            // that type before any WSBaseMessage read.
            if (rawObject["type"] is JToken typeToken &&
                typeToken.Type == JTokenType.String &&
                (string)rawObject["type"] == "realtime.mode_handoff")
            {
                string handoffJson = e.Data;
                PostToMainThread(() =>
                {
                    if (sender == mSocket)
                        OnTextMessage?.Invoke("realtime.mode_handoff", handoffJson);
                });
                return;
            }

            WSBaseMessage baseMessage = JsonConvert.DeserializeObject<WSBaseMessage>(e.Data);
            // Frames whose type is missing or empty are not forwarded.
            if (baseMessage == null || string.IsNullOrEmpty(baseMessage.type))
            {
                return;
            }

            string eventType = baseMessage.type;
            string rawJson = e.Data;
            PostToMainThread(() =>
            {
                if (sender != mSocket)
                    return;
                OnTextMessage?.Invoke(eventType, rawJson);
            });
        }
        catch (Exception)
        {
        }
    }
}
