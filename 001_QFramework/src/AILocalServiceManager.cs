/*
 * Runs one local-memory-service lifecycle: pick a port, find the executable, launch the process,
 * poll /health, then register the account's access token. Each step is published as an
 * AILocalMemoryServiceState. Start first probes each candidate port for a running service whose
 * database path matches the current namespace and adopts it; otherwise it launches on a free port.
 * mLifecycleVersion is bumped by Dispose and by process exit, and coroutines that see it change
 * stop so stale results cannot overwrite newer state.
 */
#define OBVITRO_ERROR_LOG

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Miss;
using Newtonsoft.Json;
using UnityEngine;

public class AILocalServiceManager : IDisposable
{
    private readonly AILocalServiceConfig mConfig;
    private readonly AccountSessionModel mSessionModel;
    private readonly string mCloudWsUrl;
    private AILocalServiceHttpClient mClient;
    private LocalServiceProcessController mProcessController;
    /// <summary>
    /// mIsStarting blocks overlapping Start runs; mIsHealthy and mTokenAccepted together form
    /// IsReady.
    /// </summary>
    private bool mIsStarting;
    private bool mIsHealthy;
    private bool mTokenAccepted;
    private bool mDisposed;
    /// <summary>
    /// Incremented on each Start attempt, on Dispose and on process exit; coroutines compare their
    /// captured copy to detect that their run was superseded.
    /// </summary>
    private int mLifecycleVersion;
    /// <summary>
    /// Rewritten by SetHttpEndpoint during probing, so after PreparePortForStart it holds the port
    /// the process is launched with.
    /// </summary>
    private int mSelectedPort;
    private string mServiceDir;
    private string mBaseUrl;
    private AILocalMemoryServiceState mState;

    public AILocalServiceManager(AILocalServiceConfig config, AccountSessionModel sessionModel, string cloudWsUrl)
    {
        mConfig = config ?? new AILocalServiceConfig();
        mSessionModel = sessionModel;
        mCloudWsUrl = cloudWsUrl ?? string.Empty;
        mProcessController = new LocalServiceProcessController();
        mProcessController.ProcessExited += OnLocalProcessExited;
        // The fixed configured port serves as the endpoint until PreparePortForStart switches to a
        // candidate.
        SetHttpEndpoint(mConfig.Port);
    }

    public bool IsHealthy
    {
        get { return mIsHealthy; }
    }

    public bool IsReady
    {
        get { return mIsHealthy && mTokenAccepted; }
    }

    public AILocalServiceHttpClient Client
    {
        get { return mClient; }
    }

    public AILocalMemoryServiceState State
    {
        get { return mState; }
    }

    public event Action<AILocalMemoryServiceState> StateChanged;

    public IEnumerator Start()
    {
        if (mDisposed)
        {
            yield break;
        }

        if (!mConfig.Enable)
        {
            mIsHealthy = false;
            mTokenAccepted = false;
            SetState(AILocalMemoryServiceState.Disabled);
            yield break;
        }

        if (mSessionModel == null || !mSessionModel.IsLoggedIn || !mSessionModel.HasMemoryNamespaceId)
        {
            mIsHealthy = false;
            mTokenAccepted = false;
            SetState(AILocalMemoryServiceState.Disabled);
            yield break;
        }

        // A second Start while healthy or already starting does nothing, so callers share the
        // first run.
        if (mIsHealthy || mIsStarting)
        {
            yield break;
        }

        var lifecycleVersion = ++mLifecycleVersion;
        mIsStarting = true;
        SetState(AILocalMemoryServiceState.Starting);

        var existingReady = false;
        var portPrepared = false;
        yield return PreparePortForStart((ready, prepared) =>
        {
            existingReady = ready;
            portPrepared = prepared;
        });

        if (!IsLifecycleActive(lifecycleVersion))
        {
            yield break;
        }

        // A matching running service was adopted and its token step already ran inside
        // PreparePortForStart, so nothing is launched.
        if (existingReady)
        {
            mIsStarting = false;
            yield break;
        }

        if (!portPrepared)
        {
            mIsStarting = false;
            SetState(AILocalMemoryServiceState.Failed);
            LogUtilits.LogError("[AI LocalService] 未找到可用端口，本地记忆服务不可用。");
            yield break;
        }

        mServiceDir = ResolveServiceDirectory();
        if (string.IsNullOrEmpty(mServiceDir))
        {
            LogUtilits.LogError("[AI LocalService] 未找到本地服务目录，本地记忆服务不可用。尝试路径: " + BuildServiceDirectoryAttemptLog());
            mIsStarting = false;
            SetState(AILocalMemoryServiceState.Failed);
            yield break;
        }

        // With AutoStart off nothing is launched, and the loop below just waits for an externally
        // started service on the selected port.
        if (mConfig.AutoStart && !StartProcessIfNeeded())
        {
            mIsStarting = false;
            SetState(AILocalMemoryServiceState.Failed);
            LogUtilits.LogError("[AI LocalService] 本地服务进程启动失败，本地记忆服务不可用。");
            yield break;
        }

        // The timeout floors at 1 s and the poll interval at 0.1 s. With the defaults this polls
        // for up to 30 s, waiting 0.5 s between probes plus each request's own time.
        var deadline = Time.realtimeSinceStartup + Mathf.Max(1f, mConfig.StartupTimeoutSeconds);
        while (Time.realtimeSinceStartup < deadline)
        {
            var done = false;
            var ok = false;
            AILocalServiceHealthResponse health = null;
            var error = string.Empty;
            yield return mClient.Health((success, response, err) =>
            {
                done = true;
                ok = success;
                health = response;
                error = err;
            });

            if (!IsLifecycleActive(lifecycleVersion))
            {
                yield break;
            }

            // Here only the health status is checked, not the database path that the reuse probe
            // also compares.
            if (done && ok && IsValidHealth(health))
            {
                mIsHealthy = true;
                mIsStarting = false;
                SetState(AILocalMemoryServiceState.WaitingToken);
                if (mSessionModel != null && mSessionModel.IsLoggedIn && mSessionModel.HasAccessToken)
                {
                    // Without an access token the state stays WaitingToken and IsReady stays
                    // false.
                    yield return SendToken();
                    IsLifecycleActive(lifecycleVersion);
                }
                yield break;
            }

            yield return new WaitForSecondsRealtime(Mathf.Max(0.1f, mConfig.HealthPollIntervalSeconds));
            if (!IsLifecycleActive(lifecycleVersion))
            {
                yield break;
            }
        }

        // Reached only when the deadline passes without a valid health reply.
        mIsStarting = false;
        SetState(AILocalMemoryServiceState.Failed);
        LogUtilits.LogError("[AI LocalService] 本地服务启动超时，本地记忆服务不可用。");
    }

    /// <summary>
    /// Reports (existing service adopted, port prepared) through the callback. For each candidate
    /// the endpoint is switched first, then a matching running service is tried, then the port is
    /// bound as a test. The first success ends the loop with mSelectedPort and mClient on that
    /// port: (true,true) means adopted, (false,true) means a free port, and (false,false) means
    /// every candidate failed.
    /// </summary>
    private IEnumerator PreparePortForStart(Action<bool, bool> onComplete)
    {
        var candidatePorts = BuildCandidatePorts();
        for (var i = 0; i < candidatePorts.Length; i++)
        {
            var port = candidatePorts[i];
            SetHttpEndpoint(port);

            var existingReady = false;
            yield return TryUseExistingService(ok => existingReady = ok);
            if (existingReady)
            {
                if (onComplete != null)
                {
                    onComplete(true, true);
                }
                yield break;
            }

            // A port held by another program, or by a service for a different namespace, fails the
            // bind test, and the next candidate is tried.
            if (IsPortAvailable(mConfig.Host, port))
            {
                if (onComplete != null)
                {
                    onComplete(false, true);
                }
                yield break;
            }
        }

        if (onComplete != null)
        {
            onComplete(false, false);
        }
    }

    private IEnumerator TryUseExistingService(Action<bool> onComplete)
    {
        var done = false;
        var ok = false;
        AILocalServiceHealthResponse health = null;
        yield return mClient.Health((success, response, error) =>
        {
            done = true;
            ok = success;
            health = response;
        });

        // Adoption requires both an ok status and a reported database path equal to this
        // namespace's database, so another account's service on the same port is never reused.
        if (done && ok && IsValidHealth(health) && IsExpectedNamespaceHealth(health))
        {
            mIsHealthy = true;
            SetState(AILocalMemoryServiceState.WaitingToken);
            if (mSessionModel != null && mSessionModel.IsLoggedIn && mSessionModel.HasAccessToken)
            {
                yield return SendToken();
            }
            if (onComplete != null)
            {
                onComplete(true);
            }
            yield break;
        }

        if (done && ok)
        {
            IsValidHealth(health);
        }

        if (onComplete != null)
        {
            onComplete(false);
        }
    }

    public IEnumerator SendToken()
    {
        // Captures the version without incrementing it, so Dispose or a process exit cancels the
        // send but the send never invalidates a running Start.
        var lifecycleVersion = mLifecycleVersion;
        // Cleared before sending so IsReady stays false until the service confirms this token.
        mTokenAccepted = false;
        if (mIsHealthy)
        {
            SetState(AILocalMemoryServiceState.WaitingToken);
        }
        if (!mConfig.Enable || !mIsHealthy)
        {
            yield break;
        }

        if (mSessionModel == null || !mSessionModel.HasAccessToken)
        {
            LogUtilits.LogError("[AI LocalService] 当前没有 AccessToken，跳过 /memory/token。");
            yield break;
        }

        var ok = false;
        AILocalServiceSimpleResponse response = null;
        var error = string.Empty;
        yield return mClient.PostMemoryToken(mSessionModel.AccessToken, (success, res, err) =>
        {
            ok = success;
            response = res;
            error = err;
        });

        if (!IsLifecycleActive(lifecycleVersion))
        {
            yield break;
        }

        // Only a transport success whose body code is 200 counts. Anything else sets Failed even
        // though mIsHealthy stays true.
        if (ok && response != null && response.code == 200)
        {
            mTokenAccepted = true;
            SetState(AILocalMemoryServiceState.Ready);
        }
        else
        {
            SetState(AILocalMemoryServiceState.Failed);
            // Only the numeric code is logged, or 0 when no response was parsed; the error text is
            // left out.
            LogUtilits.LogError("[AI LocalService] /memory/token 失败 | code=" + (response != null ? response.code : 0).ToString() + " | details=<hidden>");
        }
    }

    public void ResetTokenState()
    {
        mTokenAccepted = false;
        if (mIsHealthy)
        {
            SetState(AILocalMemoryServiceState.WaitingToken);
        }
    }

    public void Dispose()
    {
        if (mDisposed)
        {
            return;
        }

        mDisposed = true;
        // The bump makes any in-flight Start or SendToken stop at its next lifecycle check.
        mLifecycleVersion++;
        mIsStarting = false;
        mIsHealthy = false;
        // mIsHealthy was just cleared, so this only resets the token flag, and the next line sets
        // Disabled.
        ResetTokenState();
        SetState(AILocalMemoryServiceState.Disabled);

        if (mProcessController != null)
        {
            // Detaching first stops later exit events from reaching this manager;
            // HandleLocalProcessExited also returns early once mDisposed is set.
            mProcessController.ProcessExited -= OnLocalProcessExited;
            mProcessController.Dispose();
            mProcessController = null;
        }
    }

    private bool StartProcessIfNeeded()
    {
        var exePath = Path.Combine(mServiceDir, mConfig.ExecutableName);
        if (!File.Exists(exePath))
        {
            LogUtilits.LogError("[AI LocalService] 未找到 A 可执行文件: " + exePath);
            return false;
        }

        var memoryNamespaceId = mSessionModel != null ? mSessionModel.MemoryNamespaceId : string.Empty;
        // The namespace id becomes a directory name, so an invalid id yields an empty path and
        // stops the launch before any directory is created.
        var namespaceDirectory = BuildNamespaceDirectory(Application.persistentDataPath, memoryNamespaceId);
        if (string.IsNullOrEmpty(namespaceDirectory))
        {
            LogUtilits.LogError("[AI LocalService] 记忆库命名空间 ID 非法，无法启动本地记忆服务: " + memoryNamespaceId);
            return false;
        }
        Directory.CreateDirectory(namespaceDirectory);
        var args = BuildProcessArguments(mConfig.Host, mSelectedPort, Application.persistentDataPath, memoryNamespaceId, mCloudWsUrl);
        Dictionary<string, string> environment = null;
        // A non-empty cloud URL reaches the process twice, as a command-line argument and as an
        // environment variable.
        if (!string.IsNullOrEmpty(mCloudWsUrl))
        {
            environment = new Dictionary<string, string>
            {
                { "LOCAL_SERVICE_CLOUD_WS_URL", mCloudWsUrl }
            };
        }
        // Returns false when the controller is gone or its Start reports failure.
        return mProcessController != null && mProcessController.Start(new LocalServiceProcessStartOptions
        {
            ServiceName = "local-memory-service",
            ExecutablePath = exePath,
            WorkingDirectory = mServiceDir,
            Arguments = args,
            EnvironmentVariables = environment,
            LogPrefix = "[AI LocalService][A]",
            HideLogContent = true
        });
    }

    private static string BuildProcessArguments(string host, int port, string userDataDirectory, string memoryNamespaceId, string cloudWsUrl)
    {
        var namespaceDirectory = BuildNamespaceDirectory(userDataDirectory, memoryNamespaceId);
        var dbPath = Path.Combine(namespaceDirectory, "local_memory.db");
        var infoPath = Path.Combine(namespaceDirectory, "local-memory-service.json");
        var args = "--host " + QuoteArg(host) +
                   " --port " + port +
                   " --db " + QuoteArg(dbPath) +
                   " --startup-info-file " + QuoteArg(infoPath);
        if (!string.IsNullOrEmpty(cloudWsUrl))
        {
            args += " --cloud-ws-url " + QuoteArg(cloudWsUrl);
        }
        return args;
    }

    private static string BuildNamespaceDirectory(string userDataDirectory, string memoryNamespaceId)
    {
        if (string.IsNullOrWhiteSpace(userDataDirectory) || !IsSafeMemoryNamespaceId(memoryNamespaceId))
        {
            return string.Empty;
        }

        // Yields <userData>/memory/namespaces/<id>; IsExpectedNamespaceHealth rebuilds the same
        // path to compare databases.
        return Path.Combine(userDataDirectory, "memory", "namespaces", memoryNamespaceId);
    }

    /// <summary>
    /// Accepts only ASCII letters, digits, '_' and '-'. "user_01-A" passes, while "../x", "a/b",
    /// empty and whitespace fail, so the id cannot leave the namespaces folder.
    /// </summary>
    private static bool IsSafeMemoryNamespaceId(string memoryNamespaceId)
    {
        if (string.IsNullOrWhiteSpace(memoryNamespaceId))
        {
            return false;
        }

        for (var i = 0; i < memoryNamespaceId.Length; i++)
        {
            var c = memoryNamespaceId[i];
            if ((c < 'a' || c > 'z') &&
                (c < 'A' || c > 'Z') &&
                (c < '0' || c > '9') &&
                c != '_' &&
                c != '-')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Looks under the parent of Application.dataPath using the player directory candidates, and
    /// returns empty when no directory holds the executable.
    /// </summary>
    private string ResolveServiceDirectory()
    {
        string resolvedDirectory;
        string _;
        if (AILocalServiceDirectoryResolver.TryResolve(
            Directory.GetParent(Application.dataPath)?.FullName ?? string.Empty,
            BuildPlayerServiceDirectoryCandidates(),
            mConfig.ExecutableName,
            out resolvedDirectory,
            out _))
        {
            return resolvedDirectory;
        }

        return string.Empty;
    }

    /// <summary>
    /// Repeats the same resolution only to collect the attempted directories for the error log.
    /// </summary>
    private string BuildServiceDirectoryAttemptLog()
    {
        string _, attemptedDirectories;
        AILocalServiceDirectoryResolver.TryResolve(
            Directory.GetParent(Application.dataPath)?.FullName ?? string.Empty,
            BuildPlayerServiceDirectoryCandidates(),
            mConfig.ExecutableName,
            out _,
            out attemptedDirectories);
        return attemptedDirectories;
    }

    private string[] BuildEditorServiceDirectoryCandidates()
    {
        return BuildUniqueRelativeDirectories(
            mConfig.EditorServiceDirectory,
            "local-memory-service",
            "LocalService");
    }

    private string[] BuildPlayerServiceDirectoryCandidates()
    {
        return BuildUniqueRelativeDirectories(
            mConfig.PlayerServiceDirectory,
            "ObviTroServices/local-memory-service");
    }

    /// <summary>
    /// Drops blank entries and case-insensitive duplicates and keeps first-seen order, so a
    /// configured directory equal to the built-in default leaves one entry.
    /// </summary>
    private static string[] BuildUniqueRelativeDirectories(params string[] relativeDirectories)
    {
        var values = new List<string>();
        for (var i = 0; i < relativeDirectories.Length; i++)
        {
            var relativeDirectory = relativeDirectories[i];
            if (string.IsNullOrWhiteSpace(relativeDirectory))
            {
                continue;
            }
            if (!ContainsPath(values, relativeDirectory))
            {
                values.Add(relativeDirectory);
            }
        }
        return values.ToArray();
    }

    private static bool ContainsPath(List<string> values, string path)
    {
        for (var i = 0; i < values.Count; i++)
        {
            if (string.Equals(values[i], path, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private void SetHttpEndpoint(int port)
    {
        // The port is clamped to 1..65535, so 0 becomes 1 and 70000 becomes 65535. A new client is
        // built on every call, so Client changes while ports are probed.
        mSelectedPort = Mathf.Clamp(port, 1, 65535);
        mBaseUrl = "http://" + mConfig.Host + ":" + mSelectedPort;
        mClient = new AILocalServiceHttpClient(mBaseUrl, mConfig.HttpTimeoutSeconds);
    }

    /// <summary>
    /// With the defaults, Port 8765 and range 8765..8769 give [8765, 8766, 8767, 8768, 8769]. Port
    /// 9000 with the same range gives [9000, 8765, ..., 8769]. Start and End may be given in either
    /// order.
    /// </summary>
    private int[] BuildCandidatePorts()
    {
        var configuredPort = Mathf.Clamp(mConfig.Port, 1, 65535);
        if (!mConfig.EnablePortRange)
        {
            return new[] { configuredPort };
        }

        var min = Mathf.Clamp(Mathf.Min(mConfig.PortRangeStart, mConfig.PortRangeEnd), 1, 65535);
        var max = Mathf.Clamp(Mathf.Max(mConfig.PortRangeStart, mConfig.PortRangeEnd), 1, 65535);
        var ports = new List<int>();
        ports.Add(configuredPort);
        for (var port = min; port <= max; port++)
        {
            if (!ports.Contains(port))
            {
                ports.Add(port);
            }
        }
        return ports.ToArray();
    }

    /// <summary>
    /// Tests a port by binding a listener and stopping it at once; any exception counts as
    /// unavailable.
    /// </summary>
    private static bool IsPortAvailable(string host, int port)
    {
        TcpListener listener = null;
        try
        {
            listener = new TcpListener(ResolveListenAddress(host), port);
            listener.Start();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
        catch (Exception exception)
        {
            return false;
        }
        finally
        {
            try
            {
                if (listener != null)
                {
                    listener.Stop();
                }
            }
            catch (Exception exception)
            {
            }
        }
    }

    private static IPAddress ResolveListenAddress(string host)
    {
        IPAddress parsed;
        // A host that does not parse as an IP address, such as "localhost", falls back to IPv4
        // loopback.
        return IPAddress.TryParse(host, out parsed) ? parsed : IPAddress.Loopback;
    }

    private void SetState(AILocalMemoryServiceState state)
    {
        // A repeated state raises no event, so listeners see only transitions.
        if (mState == state)
        {
            return;
        }

        mState = state;
        if (StateChanged != null)
        {
            StateChanged(state);
        }
    }

    private bool IsLifecycleActive(int lifecycleVersion)
    {
        return !mDisposed && lifecycleVersion == mLifecycleVersion;
    }

    private void OnLocalProcessExited(object sender, LocalServiceProcessExitedEventArgs e)
    {
        AIRuntimeDriver runtimeDriver;
        if (AIRuntimeDriver.TryGetInstance(out runtimeDriver))
        {
            // Handling is posted to the runtime driver when one exists; otherwise it runs on the
            // thread that raised the event.
            runtimeDriver.Post(() => HandleLocalProcessExited(e));
            return;
        }

        HandleLocalProcessExited(e);
    }

    private void HandleLocalProcessExited(LocalServiceProcessExitedEventArgs e)
    {
        if (mDisposed)
        {
            return;
        }

        // The bump stops in-flight coroutines, so a pending health poll cannot mark the exited
        // process healthy.
        mLifecycleVersion++;
        mIsStarting = false;
        mIsHealthy = false;
        mTokenAccepted = false;
        SetState(AILocalMemoryServiceState.Failed);
        LogUtilits.LogError("[AI LocalService] 本地服务进程异常退出，已重置本地记忆服务状态。exitCode=" + (e != null && e.ExitCode.HasValue ? e.ExitCode.Value.ToString() : "unknown"));
    }

    private bool IsValidHealth(AILocalServiceHealthResponse health)
    {
        if (health == null || !health.success || health.data == null)
        {
            return false;
        }

        // A missing status is accepted; only an explicit value other than "ok", compared
        // case-insensitively, fails.
        if (!string.IsNullOrEmpty(health.data.status) &&
            !string.Equals(health.data.status, "ok", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    private bool IsExpectedNamespaceHealth(AILocalServiceHealthResponse health)
    {
        var namespaceDirectory = BuildNamespaceDirectory(
            Application.persistentDataPath,
            mSessionModel != null ? mSessionModel.MemoryNamespaceId : string.Empty);
        if (string.IsNullOrEmpty(namespaceDirectory))
        {
            return false;
        }

        // Both paths are normalized with Path.GetFullPath and compared case-insensitively, so
        // segments such as ".." resolve before the match. A reported path that cannot be
        // normalized counts as a mismatch.
        var expectedDatabasePath = Path.GetFullPath(Path.Combine(namespaceDirectory, "local_memory.db"));
        var actualDatabasePath = health != null && health.data != null ? health.data.database : string.Empty;
        if (string.IsNullOrWhiteSpace(actualDatabasePath))
        {
            return false;
        }

        try
        {
            actualDatabasePath = Path.GetFullPath(actualDatabasePath);
        }
        catch (Exception)
        {
            return false;
        }

        return string.Equals(expectedDatabasePath, actualDatabasePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes inner quotes, so a"b becomes "a\"b"
    /// and null becomes "".
    /// </summary>
    private static string QuoteArg(string value)
    {
        return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
    }
}
