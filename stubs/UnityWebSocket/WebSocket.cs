// Stand-in for the UnityWebSocket plug-in: a real WebSocket client over System.Net.WebSockets.ClientWebSocket.
// Sends go out in order from a queue; received frames are joined into whole messages; OnOpen, OnMessage,
// OnError and OnClose are raised on the frame loop (UnityEngine.EngineLoop.Post) with the socket as sender.
using System;
using System.Collections.Concurrent;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace UnityWebSocket
{
    public enum WebSocketState { Connecting = 0, Open = 1, Closing = 2, Closed = 3 }

    public enum Opcode { Text = 1, Binary = 2 }

    public enum CloseStatusCode : ushort
    {
        Normal = 1000, Away = 1001, ProtocolError = 1002, UnsupportedData = 1003, Undefined = 1004, NoStatus = 1005,
        Abnormal = 1006, InvalidData = 1007, PolicyViolation = 1008, TooBig = 1009, MandatoryExtension = 1010,
        ServerError = 1011, TlsHandshakeFailure = 1015
    }

    public class OpenEventArgs : EventArgs { }

    public class CloseEventArgs : EventArgs
    {
        public CloseEventArgs(ushort code, string reason, bool wasClean)
        {
            Code = code;
            Reason = reason;
            WasClean = wasClean;
        }

        public ushort Code { get; }
        public CloseStatusCode StatusCode => (CloseStatusCode)Code;
        public string Reason { get; }
        public bool WasClean { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string message, Exception exception = null)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }
        public Exception Exception { get; }
    }

    public class MessageEventArgs : EventArgs
    {
        string mText;

        public MessageEventArgs(Opcode opcode, byte[] rawData)
        {
            Opcode = opcode;
            RawData = rawData;
        }

        public Opcode Opcode { get; }
        public byte[] RawData { get; }
        public string Data => mText ??= RawData == null ? null : Encoding.UTF8.GetString(RawData);
        public bool IsText => Opcode == Opcode.Text;
        public bool IsBinary => Opcode == Opcode.Binary;
    }

    public interface IWebSocket
    {
        string Address { get; }
        WebSocketState ReadyState { get; }
        event EventHandler<OpenEventArgs> OnOpen;
        event EventHandler<CloseEventArgs> OnClose;
        event EventHandler<ErrorEventArgs> OnError;
        event EventHandler<MessageEventArgs> OnMessage;
        void ConnectAsync();
        void CloseAsync();
        void SendAsync(string text);
        void SendAsync(byte[] data);
    }

    public class WebSocket : IWebSocket
    {
        const int CloseHandshakeTimeoutMs = 5000;

        readonly ConcurrentQueue<Outgoing> mSendQueue = new ConcurrentQueue<Outgoing>();
        readonly SemaphoreSlim mSendSignal = new SemaphoreSlim(0);
        readonly SemaphoreSlim mSendLock = new SemaphoreSlim(1, 1); // ClientWebSocket allows one send at a time
        readonly CancellationTokenSource mStop = new CancellationTokenSource();
        ClientWebSocket mSocket;
        long mPendingSendBytes;
        int mState = (int)WebSocketState.Closed;
        int mClosedRaised;

        public WebSocket(string address)
        {
            Address = address;
        }

        public string Address { get; }
        public WebSocketState ReadyState => (WebSocketState)Volatile.Read(ref mState);
        /// <summary>Sent frames are never kept after sending here; the setting is stored as given.</summary>
        public bool ClearSentBuffers { get; set; }
        /// <summary>Bytes queued by SendAsync that have not been handed to the socket yet.</summary>
        public long PendingSendBytes => Interlocked.Read(ref mPendingSendBytes);

        /// <summary>How long the oldest queued send has been waiting, in milliseconds; 0 when nothing waits.</summary>
        public long OldestPendingSendMilliseconds =>
            mSendQueue.TryPeek(out var oldest) ? (Stopwatch.GetTimestamp() - oldest.QueuedAt) * 1000 / Stopwatch.Frequency : 0;

        public event EventHandler<OpenEventArgs> OnOpen;
        public event EventHandler<CloseEventArgs> OnClose;
        public event EventHandler<ErrorEventArgs> OnError;
        public event EventHandler<MessageEventArgs> OnMessage;

        public void ConnectAsync()
        {
            if (mSocket != null) throw new InvalidOperationException("WebSocket.ConnectAsync was already called; create a new WebSocket.");
            Volatile.Write(ref mState, (int)WebSocketState.Connecting);
            mSocket = new ClientWebSocket();
            Task.Run(RunAsync);
        }

        public void CloseAsync()
        {
            var state = ReadyState;
            if (state == WebSocketState.Closing || state == WebSocketState.Closed) return;
            Volatile.Write(ref mState, (int)WebSocketState.Closing);
            if (state == WebSocketState.Connecting)
            {
                mStop.Cancel(); // the connect attempt ends and RunAsync reports the close
                return;
            }
            Task.Run(async () =>
            {
                await SendCloseAsync(WebSocketCloseStatus.NormalClosure, "Normal Closure");
                // The receive loop reports the close when the server answers; it is forced after a while.
                try { await Task.Delay(CloseHandshakeTimeoutMs, mStop.Token); }
                catch (OperationCanceledException) { return; }
                try { mSocket.Abort(); } catch (Exception) { }
            });
        }

        public void SendAsync(string text) => Enqueue(Encoding.UTF8.GetBytes(text ?? string.Empty), WebSocketMessageType.Text);

        public void SendAsync(byte[] data) => Enqueue(data ?? Array.Empty<byte>(), WebSocketMessageType.Binary);

        void Enqueue(byte[] data, WebSocketMessageType type)
        {
            if (ReadyState != WebSocketState.Open)
            {
                Debug.LogError("[UnityWebSocket] Send skipped: the socket is " + ReadyState + ".");
                return;
            }
            Interlocked.Add(ref mPendingSendBytes, data.Length);
            mSendQueue.Enqueue(new Outgoing(data, type, Stopwatch.GetTimestamp()));
            mSendSignal.Release();
        }

        async Task RunAsync()
        {
            try
            {
                await mSocket.ConnectAsync(new Uri(Address), mStop.Token);
            }
            catch (Exception e)
            {
                if (!mStop.IsCancellationRequested) RaiseError(e.Message, e);
                RaiseClose((ushort)CloseStatusCode.Abnormal, mStop.IsCancellationRequested ? string.Empty : e.Message, false);
                return;
            }

            if (Interlocked.CompareExchange(ref mState, (int)WebSocketState.Open, (int)WebSocketState.Connecting) == (int)WebSocketState.Connecting)
                Post(() => OnOpen?.Invoke(this, new OpenEventArgs()));
            _ = Task.Run(SendLoopAsync);
            await ReceiveLoopAsync();
        }

        async Task SendLoopAsync()
        {
            try
            {
                while (true)
                {
                    await mSendSignal.WaitAsync(mStop.Token);
                    if (!mSendQueue.TryPeek(out var item)) continue;
                    await mSendLock.WaitAsync(mStop.Token);
                    try { await mSocket.SendAsync(new ArraySegment<byte>(item.Data), item.Type, true, mStop.Token); }
                    finally { mSendLock.Release(); }
                    mSendQueue.TryDequeue(out _);
                    Interlocked.Add(ref mPendingSendBytes, -item.Data.Length);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // A failed send means the transport broke; the receive loop reports the close.
                if (ReadyState == WebSocketState.Open) RaiseError(e.Message, e);
                try { mSocket.Abort(); } catch (Exception) { }
            }
        }

        async Task ReceiveLoopAsync()
        {
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var frame = await mSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (frame.MessageType == WebSocketMessageType.Close)
                    {
                        if (mSocket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                            await SendCloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty);
                        RaiseClose((ushort)(mSocket.CloseStatus ?? WebSocketCloseStatus.Empty), mSocket.CloseStatusDescription ?? string.Empty, true);
                        return;
                    }
                    message.Write(buffer, 0, frame.Count);
                    if (!frame.EndOfMessage) continue;
                    var args = new MessageEventArgs(frame.MessageType == WebSocketMessageType.Text ? Opcode.Text : Opcode.Binary, message.ToArray());
                    message.SetLength(0);
                    Post(() => OnMessage?.Invoke(this, args));
                }
            }
            catch (Exception e)
            {
                bool closing = ReadyState == WebSocketState.Closing;
                if (!closing) RaiseError(e.Message, e);
                RaiseClose((ushort)CloseStatusCode.Abnormal, closing ? string.Empty : e.Message, false);
            }
        }

        async Task SendCloseAsync(WebSocketCloseStatus status, string reason)
        {
            try
            {
                using var limit = new CancellationTokenSource(CloseHandshakeTimeoutMs);
                await mSendLock.WaitAsync(limit.Token);
                try { await mSocket.CloseOutputAsync(status, reason, limit.Token); }
                finally { mSendLock.Release(); }
            }
            catch (Exception) { }
        }

        void RaiseError(string message, Exception exception)
        {
            var args = new ErrorEventArgs(message, exception);
            Post(() => OnError?.Invoke(this, args));
        }

        void RaiseClose(ushort code, string reason, bool clean)
        {
            if (Interlocked.Exchange(ref mClosedRaised, 1) != 0) return;
            Volatile.Write(ref mState, (int)WebSocketState.Closed);
            mStop.Cancel();
            while (mSendQueue.TryDequeue(out _)) { }
            Interlocked.Exchange(ref mPendingSendBytes, 0);
            mSocket.Dispose();
            var args = new CloseEventArgs(code, reason, clean);
            Post(() => OnClose?.Invoke(this, args));
        }

        static void Post(Action action) => EngineLoop.Post(action);

        readonly struct Outgoing
        {
            public Outgoing(byte[] data, WebSocketMessageType type, long queuedAt)
            {
                Data = data;
                Type = type;
                QueuedAt = queuedAt;
            }

            public byte[] Data { get; }
            public WebSocketMessageType Type { get; }
            public long QueuedAt { get; }
        }
    }
}
