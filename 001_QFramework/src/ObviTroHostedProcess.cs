/*
 * Launches a child process with two anonymous pipes and several inheritable handles whose values
 * go on its command line. It sends the child a length-prefixed JSON hello holding a fresh session
 * credential, then reads back a length-prefixed JSON reply that yields a loopback base URL. Start
 * must run first: it creates the pipes, hands the child its pipe ends through mOwner, and writes
 * the hello from the callback given to mOwner.Start. PollHandshake is then called repeatedly; it
 * never blocks, gathering bytes in mReply until a whole frame has arrived, then validates it
 * strictly and closes both pipes. DiagnosticStage is updated at each step so DescribeFailure can
 * report where things stopped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Starts and supervises one hosted process.
/// </summary>
public sealed class ObviTroHostedProcess : IDisposable
{
    /// <summary>
    /// Mask for SetHandleInformation; passing it with flags 0 clears inheritance on a handle.
    /// </summary>
    private const uint HandleFlagInherit = 0x00000001;
    /// <summary>
    /// WaitForSingleObject returns this when a zero-length wait expires, meaning the process has
    /// not exited.
    /// </summary>
    private const uint WaitTimeout = 258;
    /// <summary>
    /// Rights on the handle to this process that the child receives: limited query plus
    /// synchronize, which is enough to wait on it.
    /// </summary>
    private const uint QueryLimitedAndSynchronizeAccess = 0x00001000 | 0x00100000u;

    /// <summary>
    /// Random per-instance identifier, sent to the child as host_instance_id in the hello.
    /// </summary>
    public readonly string HostInstanceId = Guid.NewGuid().ToString("D");
    private readonly WindowsManagedProcess mOwner = new WindowsManagedProcess();
    /// <summary>
    /// Reply bytes gathered across PollHandshake calls until one full frame is present; cleared on
    /// success and on Dispose.
    /// </summary>
    private readonly List<byte> mReply = new List<byte>();
    private IntPtr mProcess;
    /// <summary>
    /// Host's read end of the pipe the child writes its reply into; not inheritable.
    /// </summary>
    private IntPtr mInput;
    /// <summary>
    /// Host's write end of the pipe that carries the hello to the child; not inheritable.
    /// </summary>
    private IntPtr mOutput;

    /// <summary>
    /// Last step reached, or the rejection reason set by Reject; reported by DescribeFailure.
    /// </summary>
    public string DiagnosticStage { get; private set; } = "not_started";

    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        public int Length;
        public IntPtr Descriptor;
        public int Inherit;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out IntPtr read, out IntPtr write, ref SecurityAttributes attributes, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteFile(IntPtr pipe, UIntPtr data, uint length, out uint written, IntPtr overlapped);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(IntPtr pipe, UIntPtr data, uint length, out uint read, IntPtr overlapped);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PeekNamedPipe(IntPtr pipe, IntPtr data, uint length, IntPtr read, out uint available, IntPtr remaining);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentProcessId();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint timeout);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(IntPtr handle, out uint code);

    public string BridgeToken { get; private set; }
    public string BaseUrl { get; private set; }
    public string StartFailure { get; private set; }
    public uint ProcessId { get; private set; }

    /// <summary>
    /// Builds a comma-separated key=value summary of stage, pid, process status, bytes received and
    /// exception type; win32 is filled only for a Win32Exception.
    /// </summary>
    public string DescribeFailure(Exception error = null)
    {
        var process = "unavailable";
        if (mProcess != IntPtr.Zero)
        {
            // A zero timeout polls without waiting: WaitTimeout means still running, 0 means
            // signaled so the exit code can be read, and anything else stays unknown.
            var wait = WaitForSingleObject(mProcess, 0);
            process = wait == WaitTimeout ? "running" : "unknown";
            if (wait == 0 && GetExitCodeProcess(mProcess, out var code)) process = "exited:" + code;
        }
        return "stage=" + DiagnosticStage + ",pid=" + ProcessId + ",process=" + process + ",received_bytes=" + mReply.Count + ",exception=" + (error?.GetType().Name ?? "none") + ",win32=" + ((error as Win32Exception)?.NativeErrorCode.ToString(CultureInfo.InvariantCulture) ?? "none");
    }

    public bool IsEmpty => mOwner.IsEmpty;

    public static ulong Uptime => GetTickCount64();

    /// <summary>
    /// Creates both pipes, launches the child through mOwner and writes the hello frame; on any
    /// failure it records StartFailure, disposes and rethrows.
    /// </summary>
    public void Start(string executable, string directory)
    {
        var readHandle = IntPtr.Zero;
        var writeHandle = IntPtr.Zero;
        var hostProcessHandle = IntPtr.Zero;
        var jobQueryHandle = IntPtr.Zero;
        try
        {
            // Inherit = 1 makes all four pipe ends inheritable at creation; the host-side ends
            // lose inheritance below so only the child's ends can pass to it.
            var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Inherit = 1 };
            DiagnosticStage = "create_input_pipe";
            // readHandle is the child's read end and mOutput the host's write end.
            Check(CreatePipe(out readHandle, out mOutput, ref attributes, 4096));
            DiagnosticStage = "create_output_pipe";
            // mInput is the host's read end and writeHandle the child's write end; 16 KiB matches
            // the largest reply body PollHandshake accepts.
            Check(CreatePipe(out mInput, out writeHandle, ref attributes, 16 * 1024));
            DiagnosticStage = "restrict_input_handle";
            Check(SetHandleInformation(mOutput, HandleFlagInherit, 0));
            DiagnosticStage = "restrict_output_handle";
            Check(SetHandleInformation(mInput, HandleFlagInherit, 0));
            DiagnosticStage = "open_host_handle";
            // Opened with inherit set, so the child can receive a handle to this process.
            hostProcessHandle = OpenProcess(QueryLimitedAndSynchronizeAccess, true, GetCurrentProcessId());
            Check(hostProcessHandle != IntPtr.Zero);
            DiagnosticStage = "duplicate_job_query_handle";
            jobQueryHandle = mOwner.DuplicateJobQueryHandle();
            // Handle values are passed as decimal numbers; they only mean something in the child
            // if those handles are inherited, which is why the same four are listed for
            // mOwner.Start.
            var arguments = "--obvitro-hosted --obvitro-bootstrap-read-handle=" + readHandle.ToInt64().ToString(CultureInfo.InvariantCulture)
                + " --obvitro-bootstrap-write-handle=" + writeHandle.ToInt64().ToString(CultureInfo.InvariantCulture)
                + " --obvitro-host-process-handle=" + hostProcessHandle.ToInt64().ToString(CultureInfo.InvariantCulture)
                + " --obvitro-job-handle=" + jobQueryHandle.ToInt64().ToString(CultureInfo.InvariantCulture);
            var start = new ProcessStartInfo { FileName = executable, Arguments = arguments, WorkingDirectory = directory, UseShellExecute = false };
            DiagnosticStage = "create_owned_process";
            mOwner.Start(start, false, new[] { readHandle, writeHandle, hostProcessHandle, jobQueryHandle }, () =>
            {
                // The callback takes the child's handle and id from mOwner before building the
                // hello.
                mProcess = mOwner.Handle;
                ProcessId = (uint)mOwner.ProcessId;
                DiagnosticStage = "create_bridge_credential";
                // 32 random bytes encode to 44 base64 characters ending in one '='; trimming it
                // and swapping '+' and '/' gives a 43-character base64url token.
                var credential = new byte[32];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(credential);
                BridgeToken = Convert.ToBase64String(credential).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                var payload = new { protocol_version = 2, host_instance_id = HostInstanceId, session_credential = BridgeToken, capabilities = new[] { "host.attach", "host.poll", "host.model-session-result", "host.invalidate", "host.open", "host.retry" } };
                var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));
                // Frame layout is a 4-byte length in platform byte order, then the UTF-8 JSON; a
                // 120-byte body gives a 124-byte frame.
                var frame = new byte[body.Length + 4];
                Buffer.BlockCopy(BitConverter.GetBytes((uint)body.Length), 0, frame, 0, 4);
                Buffer.BlockCopy(body, 0, frame, 4, body.Length);
                DiagnosticStage = "write_hello";
                var handle = GCHandle.Alloc(frame, GCHandleType.Pinned);
                // A short write fails the check just as a false return does.
                try { Check(WriteFile(mOutput, ToNativePointer(handle.AddrOfPinnedObject()), (uint)frame.Length, out var written, IntPtr.Zero) && written == frame.Length); }
                finally { handle.Free(); }
                DiagnosticStage = "resume_child";
            });
        }
        catch (Exception error)
        {
            // Recorded before Dispose, because Dispose zeroes mProcess and clears mReply, both of
            // which DescribeFailure reports.
            StartFailure = DescribeFailure(error);
            Dispose();
            throw;
        }
        finally
        {
            // The child's pipe ends and the host and job handles are closed here on both success
            // and failure; only the host-side pipe ends stay open.
            Close(ref readHandle); Close(ref writeHandle); Close(ref hostProcessHandle); Close(ref jobQueryHandle);
        }
    }

    /// <summary>
    /// Returns false while the reply frame is incomplete and true once BaseUrl is set; a bad frame
    /// throws through Reject.
    /// </summary>
    public bool PollHandshake()
    {
        if (BaseUrl != null) return true;
        DiagnosticStage = "read_reply";
        Check(mInput != IntPtr.Zero);
        // Peeking with no buffer only reports how many bytes are waiting, so the ReadFile below
        // asks for no more than that.
        Check(PeekNamedPipe(mInput, IntPtr.Zero, 0, IntPtr.Zero, out var available, IntPtr.Zero));
        if (available == 0) return false;
        // 16 * 1024 + 4 is one maximum frame, 16388 bytes; neither a single chunk nor the running
        // total may exceed it.
        if (available > 16 * 1024 + 4 || mReply.Count + available > 16 * 1024 + 4) throw Reject("reply_too_large");
        var chunk = new byte[(int)available];
        uint chunkRead;
        var handle = GCHandle.Alloc(chunk, GCHandleType.Pinned);
        try { Check(ReadFile(mInput, ToNativePointer(handle.AddrOfPinnedObject()), available, out chunkRead, IntPtr.Zero)); }
        finally { handle.Free(); }
        for (var index = 0; index < chunkRead; index++) mReply.Add(chunk[index]);
        // Nothing can be checked until the 4-byte length prefix is complete.
        if (mReply.Count < 4) return false;
        var length = BitConverter.ToUInt32(mReply.ToArray(), 0);
        // Bytes past the declared frame are rejected, not kept. Example: length 50 needs exactly
        // 54 bytes; 3 bytes and then 51 over two polls completes it, while 55 bytes fails.
        if (length == 0 || length > 16 * 1024 || mReply.Count > length + 4) throw Reject("invalid_frame");
        if (mReply.Count < length + 4) return false;
        DiagnosticStage = "parse_reply_json";
        // Duplicate property names raise an error instead of one value silently winning.
        var json = JObject.Parse(Encoding.UTF8.GetString(mReply.ToArray(), 4, (int)length), new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        foreach (var property in json.Properties())
        {
            // Only these three names are allowed; any other field rejects the reply.
            if (property.Name != "protocol_version" && property.Name != "startup_nonce" && property.Name != "port") throw Reject("unknown_reply_field");
        }
        DiagnosticStage = "validate_reply_fields";
        // Types are checked before casting, so a string or float value is rejected rather than
        // converted.
        if (json["protocol_version"]?.Type != JTokenType.Integer || (int)json["protocol_version"] != 2) throw Reject("protocol_mismatch");
        if (json["startup_nonce"]?.Type != JTokenType.String || !IsStartupNonce((string)json["startup_nonce"])) throw Reject("invalid_nonce");
        if (json["port"]?.Type != JTokenType.Integer) throw Reject("invalid_port");
        var port = (int)json["port"];
        if (port < 1 || port > 65535) throw Reject("invalid_port");
        // The address is fixed to loopback; only the port comes from the child.
        BaseUrl = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
        // The pipes are closed once the handshake succeeds; later calls return true from the first
        // line.
        Close(ref mInput);
        Close(ref mOutput);
        mReply.Clear();
        DiagnosticStage = "handshake_complete";
        return true;
    }

    /// <summary>
    /// Stores the reason in DiagnosticStage and returns, rather than throws, a generic exception
    /// for the caller to throw.
    /// </summary>
    private Exception Reject(string stage)
    {
        DiagnosticStage = stage;
        return new InvalidOperationException("Invalid host handshake.");
    }

    /// <summary>
    /// Accepts only a canonical unpadded base64url encoding of exactly 32 bytes, the same form as
    /// BridgeToken.
    /// </summary>
    private static bool IsStartupNonce(string value)
    {
        if (value == null || value.Length != 43) return false;
        foreach (var character in value)
        {
            if (!((character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z') || (character >= '0' && character <= '9') || character == '-' || character == '_')) return false;
        }
        // After the character check, one added '=' gives a 44-character standard base64 string, so
        // decoding meets no invalid character.
        var raw = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "=");
        // 43 characters carry 258 bits but only 256 are used; re-encoding and comparing rejects
        // values whose 2 spare bits are not zero.
        return raw.Length == 32 && Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-').Replace('/', '_') == value;
    }

    public void Terminate() => mOwner.Terminate();

    public void Dispose()
    {
        mOwner.Dispose();
        Close(ref mInput); Close(ref mOutput);
        // mProcess is only zeroed, not closed, since it was taken from mOwner.
        mProcess = IntPtr.Zero; BridgeToken = null; BaseUrl = null; mReply.Clear();
    }

    /// <summary>
    /// The WriteFile and ReadFile imports take their buffer as UIntPtr.
    /// </summary>
    private static UIntPtr ToNativePointer(IntPtr pointer) => new UIntPtr(unchecked((ulong)pointer.ToInt64()));
    /// <summary>
    /// Throws the thread's last Win32 error when a native call has reported failure.
    /// </summary>
    private static void Check(bool value) { if (!value) throw new Win32Exception(Marshal.GetLastWin32Error()); }
    /// <summary>
    /// Zeroing after closing means a second call on the same field closes nothing.
    /// </summary>
    private static void Close(ref IntPtr handle) { if (handle != IntPtr.Zero) CloseHandle(handle); handle = IntPtr.Zero; }
}
