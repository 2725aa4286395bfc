// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP through HttpClient (and file:// reads),
// run off the main thread; the outcome (result, error, isDone, completed) is delivered on the frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly Dictionary<int, HttpClient> sClients = new Dictionary<int, HttpClient>();

        readonly Dictionary<string, string> mRequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> mResponseHeaders;
        UnityWebRequestAsyncOperation mOperation;
        CancellationTokenSource mCancel;
        long mDownloadedBytes;
        long mContentLength = -1;
        int mFinished; // 0 running, 1 outcome applied
        bool mAborted;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        /// <summary>
        /// These can still be set after sending here; Unity throws InvalidOperationException once
        /// the request has been sent.
        /// </summary>
        public string url { get; set; }
        public string method { get; set; }
        /// <summary>Seconds for the whole request; 0 means no timeout.</summary>
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => mFinished == 1;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref mDownloadedBytes);

        public float downloadProgress
        {
            get
            {
                if (isDone) return 1f;
                long total = Interlocked.Read(ref mContentLength);
                return total > 0 ? Math.Min(1f, (float)Interlocked.Read(ref mDownloadedBytes) / total) : 0f;
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with an empty name.");
            // A null value is stored as empty, and headers can still be set after sending. Unity
            // throws ArgumentException for a null value and InvalidOperationException once sent.
            mRequestHeaders[name] = value ?? string.Empty;
        }

        public string GetResponseHeader(string name)
        {
            var headers = mResponseHeaders;
            return headers != null && name != null && headers.TryGetValue(name, out var value) ? value : null;
        }

        public Dictionary<string, string> GetResponseHeaders()
        {
            var headers = mResponseHeaders;
            return headers == null ? null : new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (mOperation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; create a new one.");
            mOperation = new UnityWebRequestAsyncOperation();
            mCancel = new CancellationTokenSource();
            if (timeout > 0) mCancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            var token = mCancel.Token;
            Task.Run(() => RunAsync(token));
            return mOperation;
        }

        /// <summary>Stops the transfer; the request ends at once as a ConnectionError "Request aborted".</summary>
        public void Abort()
        {
            if (mOperation == null || isDone) return;
            mAborted = true;
            try { mCancel?.Cancel(); } catch (ObjectDisposedException) { }
            Finish(Result.ConnectionError, "Request aborted");
        }

        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }

        async Task RunAsync(CancellationToken token)
        {
            Result outcome;
            string message = null;
            try
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile)
                    (outcome, message) = await ReadFileAsync(uri.LocalPath, token);
                else
                    (outcome, message) = await SendHttpAsync(token);
            }
            catch (OperationCanceledException)
            {
                outcome = Result.ConnectionError;
                message = mAborted ? "Request aborted" : "Request timeout";
            }
            catch (HandlerException e)
            {
                outcome = Result.DataProcessingError;
                message = e.InnerException?.Message ?? e.Message;
            }
            catch (Exception e)
            {
                outcome = Result.ConnectionError;
                message = DescribeTransportError(e);
            }

            if (outcome != Result.Success && outcome != Result.ProtocolError)
                SafeHandler(() => downloadHandler?.Fail(mAborted));
            EngineLoop.Post(() => Finish(outcome, message));
            var cancel = Interlocked.Exchange(ref mCancel, null);
            cancel?.Dispose();
        }

        async Task<(Result, string)> ReadFileAsync(string path, CancellationToken token)
        {
            if (!File.Exists(path)) return (Result.ConnectionError, "Cannot connect to destination host");
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, true);
            Interlocked.Exchange(ref mContentLength, stream.Length);
            Handler(h => h.Begin(stream.Length));
            await CopyBodyAsync(stream, token);
            Handler(h => h.Complete());
            return (Result.Success, null);
        }

        async Task<(Result, string)> SendHttpAsync(CancellationToken token)
        {
            using var message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), url);
            byte[] body = uploadHandler?.data;
            if (body != null)
            {
                message.Content = new ByteArrayContent(body);
                string contentType = mRequestHeaders.TryGetValue("Content-Type", out var set) ? set : uploadHandler.contentType ?? "application/octet-stream";
                message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            }
            foreach (var pair in mRequestHeaders)
            {
                if (string.Equals(pair.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                if (!message.Headers.TryAddWithoutValidation(pair.Key, pair.Value))
                    message.Content?.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
            }

            using var response = await ClientFor(redirectLimit).SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in response.Headers) headers[header.Key] = string.Join(", ", header.Value);
            foreach (var header in response.Content.Headers) headers[header.Key] = string.Join(", ", header.Value);
            mResponseHeaders = headers;
            responseCode = (long)response.StatusCode;

            long length = response.Content.Headers.ContentLength ?? -1;
            Interlocked.Exchange(ref mContentLength, length);
            Handler(h => h.Begin(length));
            using (var stream = await response.Content.ReadAsStreamAsync(token))
                await CopyBodyAsync(stream, token);
            Handler(h => h.Complete());

            int code = (int)response.StatusCode;
            if (code >= 300 && code < 400 && response.Headers.Location != null)
                return (Result.ConnectionError, "Redirect limit exceeded");
            if (code >= 400)
                return (Result.ProtocolError, $"HTTP/{response.Version.Major}.{response.Version.Minor} {code} {response.ReasonPhrase}".TrimEnd());
            return (Result.Success, null);
        }

        async Task CopyBodyAsync(Stream stream, CancellationToken token)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                Handler(h => h.Receive(buffer, read));
                Interlocked.Add(ref mDownloadedBytes, read);
            }
        }

        void Handler(Action<DownloadHandler> step)
        {
            var handler = downloadHandler;
            if (handler == null) return;
            try { step(handler); }
            catch (Exception e) { throw new HandlerException(e); }
        }

        static void SafeHandler(Action action)
        {
            try { action(); } catch (Exception e) { Debug.LogException(e); }
        }

        void Finish(Result outcome, string message)
        {
            if (Interlocked.CompareExchange(ref mFinished, 1, 0) != 0) return;
            result = outcome;
            error = outcome == Result.Success ? null : message;
            if (downloadHandler != null) downloadHandler.error = error;
            mOperation.Complete();
        }

        static string DescribeTransportError(Exception e)
        {
            for (var current = e; current != null; current = current.InnerException)
            {
                if (current is SocketException socket)
                {
                    switch (socket.SocketErrorCode)
                    {
                        case SocketError.HostNotFound:
                        case SocketError.NoData:
                        case SocketError.TryAgain:
                            return "Cannot resolve destination host";
                        case SocketError.TimedOut:
                            return "Request timeout";
                        default:
                            return "Cannot connect to destination host";
                    }
                }
            }
            return e.Message;
        }

        static HttpClient ClientFor(int limit)
        {
            limit = Math.Max(0, limit);
            lock (sClients)
            {
                if (!sClients.TryGetValue(limit, out var client))
                {
                    // Response cookies are never sent back here, unlike Unity, which keeps a
                    // cookie cache across requests (cleared by ClearCookieCache).
                    var handler = new SocketsHttpHandler
                    {
                        AllowAutoRedirect = limit > 0,
                        MaxAutomaticRedirections = Math.Max(1, limit),
                        AutomaticDecompression = DecompressionMethods.All,
                        UseCookies = false,
                        SslOptions = { RemoteCertificateValidationCallback = ValidateCertificate }
                    };
                    client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
                    sClients[limit] = client;
                }
                return client;
            }
        }

        // The system's certificate checks; the host may add one trusted root for a server on this machine
        // (OBVI_TRUSTED_CERTIFICATE: the path of its certificate file).
        static bool ValidateCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            if (errors == System.Net.Security.SslPolicyErrors.None) return true;
            var trusted = Environment.GetEnvironmentVariable("OBVI_TRUSTED_CERTIFICATE");
            if (certificate == null || string.IsNullOrEmpty(trusted) || !System.IO.File.Exists(trusted)) return false;
            using var custom = new System.Security.Cryptography.X509Certificates.X509Chain();
            custom.ChainPolicy.TrustMode = System.Security.Cryptography.X509Certificates.X509ChainTrustMode.CustomRootTrust;
            custom.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
            custom.ChainPolicy.CustomTrustStore.Add(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificateFromFile(trusted));
            return custom.Build(new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate));
        }

        sealed class HandlerException : Exception
        {
            public HandlerException(Exception inner) : base(inner.Message, inner) { }
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }

        internal void Complete() => SetDone();
    }
}
