/*
 * Opens a local desktop companion component from a Unity coroutine and reports one
 * ZhaozhaoDesktopOpenResult through a callback. Open first checks the work switch and a re-entry
 * guard. OpenInternal then optionally waits for the deployment system to prepare a package,
 * locates and validates the JSON manifest, and resolves the executable inside the package root.
 * When no deployed package is used it also checks per-file SHA-256 sums, and it finally hands the
 * executable to the hosted client. Other helpers read a startup-info file, probe a loopback HTTP
 * service and poll its auth status; TryUseStartupInfo stores the base URL and service token that
 * OpenViaHttp reads.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ObviTro.HotUpdate.Bootstrap;

/// <summary>
/// Owns the hosted client and the process controller, so Dispose must be called to release them.
/// The mIsOpening flag limits each instance to one open attempt at a time.
/// </summary>
public sealed class ZhaozhaoDesktopManager : IDisposable
{
    /// <summary>
    /// Protocol version this side speaks. Startup info, health replies and status replies must
    /// match it exactly, while manifests may also declare version 1.
    /// </summary>
    private const int ProtocolVersion = 2;
    private const string ComponentName = "zhaozhao-desktop";
    private const string DefaultManifestName = "frontend-manifest.json";
    private const string DefaultPlayerServiceDirectory = "ObviTroServices/zhaozhao-desktop";
    private const string DefaultEditorServiceDirectory = "zhaozhao-desktop";
    private const string DefaultStartupInfoPath = "%LOCALAPPDATA%/Zhaozhao/startup-info.json";
    private const float StartupTimeoutSeconds = 120f;
    private const float HealthPollIntervalSeconds = 0.25f;
    private const int HttpTimeoutSeconds = 2;
    private const string LogPrefix = "[ZhaozhaoDesktop]";

    /// <summary>
    /// Optional provider. When it is null, OpenViaHttp sees no access token and fails with
    /// "obvitro_login_required".
    /// </summary>
    private readonly Func<string> mGetAccessToken;
    /// <summary>
    /// Optional account epoch provider. When it is set, session-change checks compare epochs;
    /// otherwise they compare access-token strings.
    /// </summary>
    private readonly Func<long> mGetAccountEpoch;
    /// <summary>
    /// Upper bound on the status polling loop in OpenViaHttp, measured in unscaled real time.
    /// </summary>
    private const float AuthTimeoutSeconds = 30f;
    /// <summary>
    /// Needed only when player-service files or an installed package are found. If it is null then,
    /// the open fails with "deployment_system_missing".
    /// </summary>
    private readonly ZhaozhaoDesktopDeploymentSystem mDeployment;

    /// <summary>
    /// Set once by Dispose and never cleared; the deployment wait loop and RetryConnection both
    /// check it.
    /// </summary>
    private bool mDisposed;
    private bool mIsOpening;
    /// <summary>
    /// Filled only after TryUseStartupInfo passes every check, and OpenViaHttp sends both values
    /// with each request.
    /// </summary>
    private string mBaseUrl;
    private string mAuthToken;

    /// <summary>
    /// The process controller is used by StartProcess, while the hosted client performs the actual
    /// open and retry on the Open path.
    /// </summary>
    private readonly LocalServiceProcessController mProcessController = new LocalServiceProcessController();
    private readonly ObviTroHostedDesktopClient mHosted = new ObviTroHostedDesktopClient();

    /// <summary>
    /// Every dependency is optional; a missing one only matters on the path that uses it.
    /// </summary>
    public ZhaozhaoDesktopManager(Func<string> getAccessToken = null,
        ZhaozhaoDesktopDeploymentSystem deployment = null, Func<long> getAccountEpoch = null)
    {
        mGetAccessToken = getAccessToken;
        mGetAccountEpoch = getAccountEpoch;
        mDeployment = deployment;
    }

    /// <summary>
    /// Coroutine whose exit paths each invoke onComplete once, so callers receive a single result
    /// per call.
    /// </summary>
    public IEnumerator Open(Action<ZhaozhaoDesktopOpenResult> onComplete)
    {
        // The work switch is checked before the re-entry guard, so a disabled component reports
        // TemporarilyUnavailable even while another open is running.
        if (!ClawPackageDeployment.WorkEnabled)
        {
            onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                ZhaozhaoDesktopResultKind.TemporarilyUnavailable,
                null, ZhaozhaoDesktopAuthState.SignedOut));
            yield break;
        }
        // A second Open during a running one gets AlreadyOpening at once and leaves the first
        // attempt's state untouched.
        if (mIsOpening)
        {
            onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                ZhaozhaoDesktopResultKind.AlreadyOpening,
                null, ZhaozhaoDesktopAuthState.SignedOut));
            yield break;
        }

        mIsOpening = true;
        ZhaozhaoDesktopOpenResult result = null;
        // The finally block clears mIsOpening so that a later Open can run again, whatever result
        // came back.
        try
        {
            yield return OpenInternal(r => { result = r; });
        }
        finally
        {
            mIsOpening = false;
        }

        // OpenInternal ends without calling back when the manager is disposed during deployment;
        // that case surfaces here as LoginFailed with "open_result_empty".
        if (result == null)
            result = ZhaozhaoDesktopOpenResult.Fail(
                ZhaozhaoDesktopResultKind.LoginFailed, "open_result_empty",
                ZhaozhaoDesktopAuthState.SignedOut);
        _ = result.Success;
        onComplete?.Invoke(result);
    }

    /// <summary>
    /// Retry is forwarded to the hosted client, but disposal or a disabled work switch reports
    /// false without contacting it.
    /// </summary>
    public IEnumerator RetryConnection(Action<bool> onComplete)
    {
        if (mDisposed || !ClawPackageDeployment.WorkEnabled) { onComplete?.Invoke(false); yield break; }
        yield return mHosted.Retry(ok => onComplete?.Invoke(ok));
    }

    /// <summary>
    /// The flag is set before resources are released, so a deployment loop still running sees it on
    /// its next frame and cancels.
    /// </summary>
    public void Dispose()
    {
        mDisposed = true;
        mHosted.Dispose();
        mProcessController.Dispose();
    }

    /// <summary>
    /// The result comes from the first failing check or else from the hosted client. deployedRoot
    /// stays null in dev mode, and that null selects both the manifest location and whether
    /// per-file checksums are verified.
    /// </summary>
    private IEnumerator OpenInternal(Action<ZhaozhaoDesktopOpenResult> onComplete)
    {
        string deployedRoot = null;   // L部署包根目录,null=Dev模式
        string deploymentWarning = null;
        // The player-service directory sits under the application root, for example <game
        // folder>/ObviTroServices/zhaozhao-desktop.
        string playerServiceDir = Path.Combine(ResolveApplicationRoot(), DefaultPlayerServiceDirectory);
        // Any one of the three markers selects deployment mode. With none of them, the manifest is
        // read straight from the player-service directory.
        if (File.Exists(Path.Combine(playerServiceDir, "deployment.json"))
            || File.Exists(Path.Combine(playerServiceDir, "zhaozhao-desktop.zip"))
            || ClawPackageDeployment.HasInstalledPackage()) // PlayerService 或具身包
        {
            if (mDeployment == null)
            {
                onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                    ZhaozhaoDesktopResultKind.DeploymentFailed, "deployment_system_missing",
                    ZhaozhaoDesktopAuthState.SignedOut));
                yield break;
            }
            // The task is polled once per frame instead of awaited, so the coroutine can publish
            // progress and react to disposal while it runs.
            var deploymentTask = mDeployment.PrepareAsync(playerServiceDir);
            while (!deploymentTask.IsCompleted)
            {
                // On disposal the deployment is cancelled and the coroutine ends without a
                // callback.
                if (mDisposed) { mDeployment.Cancel(); yield break; }
                mDeployment.PublishProgress();
                yield return null;
            }
            // One more publish after completion reports the final progress state, even when the
            // task finished between frames.
            mDeployment.PublishProgress();
            if (mDisposed) yield break;
            // A faulted or cancelled task yields no result object, so both cases fall into the
            // failure branch below.
            var deploymentResult = deploymentTask.IsFaulted || deploymentTask.IsCanceled
                ? null : deploymentTask.Result;
            // A result flagged Cancelled is reported as DeploymentCancelled, which differs from a
            // cancelled task; that one becomes DeploymentFailed with "deployment_cancelled".
            if (deploymentResult != null && deploymentResult.Cancelled)
            {
                onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                    ZhaozhaoDesktopResultKind.DeploymentCancelled, null,
                    ZhaozhaoDesktopAuthState.SignedOut));
                yield break;
            }
            if (deploymentResult == null || !string.IsNullOrEmpty(deploymentResult.Error))
            {
                // Reason priority: the innermost exception message for a faulted task, then the
                // cancelled marker, then the result's own Error text.
                var reason = deploymentTask.IsFaulted
                    ? deploymentTask.Exception.GetBaseException().Message
                    : deploymentTask.IsCanceled ? "deployment_cancelled" : deploymentResult.Error;
                onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                    ZhaozhaoDesktopResultKind.DeploymentFailed, reason,
                    ZhaozhaoDesktopAuthState.SignedOut));
                yield break;
            }
            // PackageRoot becomes the only place the manifest is searched. The warning is kept to
            // decorate a successful result later.
            deployedRoot = deploymentResult.PackageRoot;
            deploymentWarning = deploymentResult.Warning;
        }

        // A missing or unparseable manifest counts as a damaged component, and its error code is
        // passed on as the reason.
        if (!TryResolveManifest(out var manifest, out var manifestPath,
                    out var packageRoot, out var manifestError, deployedRoot))
        {
            onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                ZhaozhaoDesktopResultKind.ComponentDamaged, manifestError, ZhaozhaoDesktopAuthState.SignedOut));
            yield break;
        }
        // Rejects a manifest for another component, an unsupported protocol version, or an
        // architecture list that lacks x64.
        if (!IsManifestCompatible(manifest))
        {
            onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                ZhaozhaoDesktopResultKind.Incompatible, "manifest_protocol_unsupported",
                ZhaozhaoDesktopAuthState.SignedOut));
            yield break;
        }

        _ = manifest.ProtocolVersion;

        // The executable path must be relative and must resolve inside the package root or the
        // manifest's directory. Absolute paths, or paths that escape through "..", give
        // "executable_path_invalid".
        if (!TryResolveManifestFile(packageRoot, Path.GetDirectoryName(manifestPath),
                    manifest.Executable, out var executablePath))
        {
            onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                ZhaozhaoDesktopResultKind.ComponentDamaged, "executable_path_invalid",
                ZhaozhaoDesktopAuthState.SignedOut));
            yield break;
        }
        // Existence is checked separately, so a well-formed path to a missing file gets its own
        // reason.
        if (!File.Exists(executablePath))
        {
            onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                ZhaozhaoDesktopResultKind.ComponentDamaged, "executable_missing",
                ZhaozhaoDesktopAuthState.SignedOut));
            yield break;
        }

        // Starts empty, so a checksums path that fails to resolve short-circuits the condition
        // below and reports an empty reason. Failures inside VerifyChecksums fill in their own
        // code.
        string checksumError = string.Empty;
        if (deployedRoot == null) // Dev:此时校验和仍组件,部署模式下zip已整体校验
        {
            if (!TryResolveManifestFile(packageRoot, Path.GetDirectoryName(manifestPath),
                        manifest.Checksums, out var checksumsPath)
                || !VerifyChecksums(packageRoot, Path.GetDirectoryName(manifestPath),
                        checksumsPath, out checksumError))
            {
                onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                    ZhaozhaoDesktopResultKind.ComponentDamaged, checksumError,
                    ZhaozhaoDesktopAuthState.SignedOut));
                yield break;
            }
        }

        // The working directory is the executable's own folder. On success, any deployment warning
        // replaces the user message before the result is passed on.
        yield return mHosted.Open(executablePath, Path.GetDirectoryName(executablePath),
            result => {
                if (result != null && result.Success && !string.IsNullOrEmpty(deploymentWarning))
                    result.UserMessage = deploymentWarning;
                onComplete?.Invoke(result);
            });
    }

    /// <summary>
    /// Uses mBaseUrl and mAuthToken as filled by TryUseStartupInfo. It hands the access token to
    /// the service, asks the service to open, then polls status until sign-in succeeds, fails or
    /// the deadline passes.
    /// </summary>
    private IEnumerator OpenViaHttp(ZhaozhaoDesktopManifest manifest,
        Action<ZhaozhaoDesktopOpenResult> onComplete)
    {
        string accessToken = mGetAccessToken?.Invoke();
        // The epoch is captured before the handoff so later reads can detect an account switch. It
        // is 0 when no provider exists, but in that case the token comparison is used instead.
        long epoch = mGetAccountEpoch?.Invoke() ?? 0;
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                ZhaozhaoDesktopResultKind.LoginFailed,
                "obvitro_login_required", ZhaozhaoDesktopAuthState.SignedOut));
            yield break;
        }

        var client = new ZhaozhaoDesktopHttpClient(mBaseUrl, ProtocolVersion);

        bool handoffOk = false;
        long handoffCode = 0;
        // Sends the service token together with the access token. Status 422 maps to Incompatible
        // and any other failure to LoginFailed; a 401, for example, gives
        // "auth_token_handoff_failed:http_401".
        yield return client.HandoffToken(
            mAuthToken, accessToken,
            (success, code) => { handoffOk = success; handoffCode = code; });
        if (!handoffOk)
        {
            onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                handoffCode == 422
                    ? ZhaozhaoDesktopResultKind.Incompatible
                    : ZhaozhaoDesktopResultKind.LoginFailed,
                "auth_token_handoff_failed:http_" + handoffCode,
                ZhaozhaoDesktopAuthState.SignedOut));
            yield break;
        }

        // The session is read again after the handoff, so a sign-out or account switch while the
        // request was in flight is not reported as success.
        if (mGetAccountEpoch != null
                ? epoch != mGetAccountEpoch()
                : !string.Equals(accessToken, mGetAccessToken?.Invoke(),
                        StringComparison.Ordinal))
        {
            onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                ZhaozhaoDesktopResultKind.LoginFailed,
                "obvitro_session_changed", ZhaozhaoDesktopAuthState.SignedOut));
            yield break;
        }

        bool openOk = false;
        long openStatusCode = 0;
        string openError = string.Empty;
        yield return client.Open(
            mAuthToken, manifest.OpenPath, new ZhaozhaoDesktopOpenRequest(),
            (success, code, error) =>
            {
                openOk = success;
                openStatusCode = code;
                openError = error;
            });

        // Both 200 and 202 count as accepted. Any other code, or a failed request, is mapped by
        // MapHttpFailure.
        if (!openOk || (openStatusCode != 200 && openStatusCode != 202))
        {
            onComplete?.Invoke(MapHttpFailure(openStatusCode, openError));
            yield break;
        }

        // With a 30 s budget and 0.5 s waits, the loop makes at most about 60 polls, and fewer
        // when the requests themselves take time.
        float deadline = Time.realtimeSinceStartup + AuthTimeoutSeconds;
        string previousState = null;
        while (Time.realtimeSinceStartup < deadline)
        {
            bool statusOk = false;
            long statusCode = 0;
            ZhaozhaoDesktopStatusResponse status = null;
            yield return client.GetStatus(
                mAuthToken, manifest.StatusPath,
                (success, code, response, error) =>
                {
                    statusOk = success;
                    statusCode = code;
                    status = response;
                });

            // The same session check runs after every status poll, so a sign-out or account switch
            // during the wait ends the open with "obvitro_session_changed" and not a stale
            // success.
            if (mGetAccountEpoch != null
                    ? epoch != mGetAccountEpoch()
                    : !string.Equals(accessToken, mGetAccessToken?.Invoke(),
                            StringComparison.Ordinal))
            {
                onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                    ZhaozhaoDesktopResultKind.LoginFailed,
                    "obvitro_session_changed", ZhaozhaoDesktopAuthState.SignedOut));
                yield break;
            }

            // A missing reply, or one that is not installed, not running, not ready or has an
            // unknown auth state, ends the loop instead of waiting further.
            if (!statusOk || !IsValidStatus(status))
            {
                onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                    ZhaozhaoDesktopResultKind.LoginFailed,
                    "auth_status_failed:http_" + statusCode,
                    ZhaozhaoDesktopAuthState.SignedOut));
                yield break;
            }

            if (status.ProtocolVersion != ProtocolVersion)
            {
                onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                    ZhaozhaoDesktopResultKind.Incompatible,
                    "status_protocol_unsupported",
                    ZhaozhaoDesktopAuthState.SignedOut));
                yield break;
            }

            // "authorizing" and "signed_out" fall through to another poll; only signed_in and
            // auth_failed end the loop early.
            var authState = ParseAuthState(status.AuthState);
            if (previousState != status.AuthState)
                previousState = status.AuthState;

            if (authState == ZhaozhaoDesktopAuthState.SignedIn)
            {
                onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Ok(authState));
                yield break;
            }
            if (authState == ZhaozhaoDesktopAuthState.AuthFailed)
            {
                onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
                    ZhaozhaoDesktopResultKind.LoginFailed,
                    "desktop_auth_failed",
                    authState));
                yield break;
            }

            // A realtime wait keeps the polling pace steady when Time.timeScale is 0 or has been
            // changed.
            yield return new WaitForSecondsRealtime(0.5f);
        }

        // Reached only when the deadline passes while the service is still signed out or
        // authorizing.
        onComplete?.Invoke(ZhaozhaoDesktopOpenResult.Fail(
            ZhaozhaoDesktopResultKind.LoginFailed,
            "auth_confirmation_timeout",
            ZhaozhaoDesktopAuthState.SignedOut));
    }

    /// <summary>
    /// Validates the startup-info file and confirms that the service answers. The bool tells the
    /// caller whether mBaseUrl and mAuthToken are now usable, and the result explains a failure.
    /// </summary>
    private IEnumerator TryUseStartupInfo(string startupInfoPath, string healthPath,
                               Action<bool, ZhaozhaoDesktopOpenResult> onComplete)
    {
        if (!TryReadStartupInfo(startupInfoPath, out var startupInfo, out var startupInfoError))
        {
            onComplete?.Invoke(false, ZhaozhaoDesktopOpenResult.Fail(
                ZhaozhaoDesktopResultKind.ComponentDamaged, startupInfoError,
                ZhaozhaoDesktopAuthState.SignedOut));
            yield break;
        }

        // Protocol is checked before liveness, so an incompatible file is reported as Incompatible
        // even when its process is gone.
        if (startupInfo.ProtocolVersion != ProtocolVersion)
        {
            onComplete?.Invoke(false, ZhaozhaoDesktopOpenResult.Fail(
                ZhaozhaoDesktopResultKind.Incompatible, "startup_protocol_unsupported",
                ZhaozhaoDesktopAuthState.SignedOut));
            yield break;
        }

        // Rejects stale files: a past ExpiresAt or a process id that is no longer running fails
        // here.
        if (!IsStartupInfoAlive(startupInfo, out var liveError))
        {
            onComplete?.Invoke(false, ZhaozhaoDesktopOpenResult.Fail(
                ZhaozhaoDesktopResultKind.LoginFailed,
                liveError, ZhaozhaoDesktopAuthState.SignedOut));
            yield break;
        }

        // Host, a positive port and the service token are all required to build the URL and to
        // authenticate requests.
        if (string.IsNullOrWhiteSpace(startupInfo.Host) || startupInfo.Port <= 0 ||
            string.IsNullOrWhiteSpace(startupInfo.AuthToken))
        {
            onComplete?.Invoke(false, ZhaozhaoDesktopOpenResult.Fail(
                ZhaozhaoDesktopResultKind.ComponentDamaged, "startup_info_incomplete",
                ZhaozhaoDesktopAuthState.SignedOut));
            yield break;
        }

        // Only the literal loopback address is accepted. "localhost" or any other host string
        // fails with "startup_host_not_loopback".
        if (startupInfo.Host != "127.0.0.1")
        {
            onComplete?.Invoke(false, ZhaozhaoDesktopOpenResult.Fail(
                ZhaozhaoDesktopResultKind.ComponentDamaged, "startup_host_not_loopback",
                ZhaozhaoDesktopAuthState.SignedOut));
            yield break;
        }

        var baseUrl = "http://" + startupInfo.Host + ":" +
                      startupInfo.Port.ToString(CultureInfo.InvariantCulture);
        var client = new ZhaozhaoDesktopHttpClient(baseUrl, ProtocolVersion);

        bool healthOk = false;
        long healthCode = 0;
        string healthError = string.Empty;
        ZhaozhaoDesktopHealthResponse health = null;
        yield return client.Health(
            healthPath,
            (success, code, response, error) =>
            {
                healthOk = success;
                healthCode = code;
                health = response;
                healthError = error;
            });

        // A failed request, an empty body and Ok=false are all mapped by status code, so a 503
        // here reports ComponentDamaged.
        if (!healthOk || health == null || !health.Ok)
        {
            onComplete?.Invoke(false, MapHttpFailure(healthCode, healthError));
            yield break;
        }

        if (health.ProtocolVersion != ProtocolVersion)
        {
            onComplete?.Invoke(false, ZhaozhaoDesktopOpenResult.Fail(
                ZhaozhaoDesktopResultKind.Incompatible, "health_protocol_unsupported",
                ZhaozhaoDesktopAuthState.SignedOut));
            yield break;
        }

        // Stored only after every check passes, so a failed probe leaves any earlier connection
        // details unchanged.
        mBaseUrl = baseUrl;
        mAuthToken = startupInfo.AuthToken;
        onComplete?.Invoke(true, null);
    }

    /// <summary>
    /// Maps an HTTP status to a result kind. The technical reason is passed through unchanged, and
    /// the auth state is always SignedOut.
    /// </summary>
    private static ZhaozhaoDesktopOpenResult MapHttpFailure(long statusCode, string technicalReason)
    {
        switch (statusCode)
        {
            case 401:
            case 409:
                return ZhaozhaoDesktopOpenResult.Fail(
                    ZhaozhaoDesktopResultKind.LoginFailed, technicalReason,
                    ZhaozhaoDesktopAuthState.SignedOut);
            case 422:
                return ZhaozhaoDesktopOpenResult.Fail(
                    ZhaozhaoDesktopResultKind.Incompatible, technicalReason,
                    ZhaozhaoDesktopAuthState.SignedOut);
            case 503:
                return ZhaozhaoDesktopOpenResult.Fail(
                    ZhaozhaoDesktopResultKind.ComponentDamaged, technicalReason,
                    ZhaozhaoDesktopAuthState.SignedOut);
            case 504:
                return ZhaozhaoDesktopOpenResult.Fail(
                    ZhaozhaoDesktopResultKind.StartupTimeout, technicalReason,
                    ZhaozhaoDesktopAuthState.SignedOut);
            // Any other code, for example 500, is treated as a login failure.
            default:
                return ZhaozhaoDesktopOpenResult.Fail(
                    ZhaozhaoDesktopResultKind.LoginFailed, technicalReason,
                    ZhaozhaoDesktopAuthState.SignedOut);
        }
    }

    /// <summary>
    /// Passes the startup-info path on the command line so the service knows where to write the
    /// file that TryUseStartupInfo later reads. Returns whatever the controller's Start reports.
    /// </summary>
    private bool StartProcess(string executablePath, string workingDirectory, string startupInfoPath)
    {
        var options = new LocalServiceProcessStartOptions
        {
            ServiceName = ComponentName,
            ExecutablePath = executablePath,
            WorkingDirectory = workingDirectory,
            Arguments = BuildProcessArguments("127.0.0.1", 0, startupInfoPath),
            LogPrefix = LogPrefix,
            KillOnDispose = false,
            LogLineSanitizer = ZhaozhaoDesktopLogSanitizer.Sanitize,
        };
        return mProcessController.Start(options);
    }

    public static string BuildProcessArguments(string host, int port, string startupInfoPath)
    {
        return "--host " + QuoteArg(host) + " --port " + port.ToString(CultureInfo.InvariantCulture) +
               " --startup-info-file " + QuoteArg(startupInfoPath);
    }

    /// <summary>
    /// Null becomes an empty quoted argument, and embedded quotes are backslash-escaped, so a"b
    /// becomes "a\"b".
    /// </summary>
    private static string QuoteArg(string value)
    {
        return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Tries only one candidate: the deployed root in deployment mode, else the player-service
    /// directory. A missing file gives "manifest_missing", bad JSON "manifest_parse_failed: ...",
    /// and a JSON null "manifest_empty".
    /// </summary>
    private static bool TryResolveManifest(out ZhaozhaoDesktopManifest manifest,
                                out string manifestPath, out string packageRoot, out string error,
                                string deployedRoot = null)
    {
        manifest = null;
        manifestPath = string.Empty;
        packageRoot = string.Empty;
        error = string.Empty;

        var appRoot = ResolveApplicationRoot();
        var manifestCandidates = deployedRoot != null
            ? new[] { Path.Combine(deployedRoot, DefaultManifestName) }
            : new[] { Path.Combine(appRoot, DefaultPlayerServiceDirectory, DefaultManifestName) };

        foreach (var candidate in manifestCandidates)
        {
            if (!File.Exists(candidate)) continue;
            try
            {
                manifest = JsonConvert.DeserializeObject<ZhaozhaoDesktopManifest>(
                    File.ReadAllText(candidate, Encoding.UTF8));
                if (manifest == null) { error = "manifest_empty"; return false; }
                // ApplyDefaults runs before the deployed-path normalization below reads Executable
                // and Checksums.
                manifest.ApplyDefaults();
                // Deployed manifests may list paths with backslashes or with the player-service
                // directory prefix. Both are normalized here, because in deployment mode paths
                // resolve against the deployed root itself. Example:
                // "ObviTroServices\zhaozhao-desktop\app.exe" becomes "app.exe".
                if (deployedRoot != null)
                {
                    manifest.Executable = manifest.Executable.Replace('\\', '/');
                    manifest.Checksums = manifest.Checksums.Replace('\\', '/');
                    if (manifest.Executable.StartsWith(
                            "ObviTroServices/zhaozhao-desktop/", StringComparison.OrdinalIgnoreCase))
                        manifest.Executable = manifest.Executable.Substring(
                            "ObviTroServices/zhaozhao-desktop/".Length);
                    if (manifest.Checksums.StartsWith(
                            "ObviTroServices/zhaozhao-desktop/", StringComparison.OrdinalIgnoreCase))
                        manifest.Checksums = manifest.Checksums.Substring(
                            "ObviTroServices/zhaozhao-desktop/".Length);
                }
                // packageRoot decides which root relative entries resolve against later.
                manifestPath = Path.GetFullPath(candidate);
                packageRoot = ResolvePackageRootFromManifestPath(appRoot, manifestPath);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception while reading, deserializing or normalizing becomes a
                // parse-failure reason that carries the exception message.
                error = "manifest_parse_failed: " + ex.Message;
                return false;
            }
        }
        error = "manifest_missing";
        return false;
    }

    /// <summary>
    /// The component name is compared without regard to case, and protocol versions 2 and 1 are
    /// both accepted.
    /// </summary>
    private static bool IsManifestCompatible(ZhaozhaoDesktopManifest manifest)
    {
        return manifest != null &&
               string.Equals(manifest.Component, ComponentName, StringComparison.OrdinalIgnoreCase) &&
               (manifest.ProtocolVersion == ProtocolVersion || manifest.ProtocolVersion == 1) &&
               SupportsCurrentArchitecture(manifest.SupportedArch);
    }

    /// <summary>
    /// An absent or empty list means no restriction. Otherwise one entry equal to "x64", in any
    /// case, is required, so ["arm64"] returns false.
    /// </summary>
    private static bool SupportsCurrentArchitecture(string[] supportedArch)
    {
        if (supportedArch == null || supportedArch.Length == 0) return true;
        for (int i = 0; i < supportedArch.Length; i++)
            if (string.Equals(supportedArch[i], "x64", StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// In a built player, Application.dataPath is the &lt;name&gt;_Data folder, so its parent is
    /// the folder holding the executable; in the editor the parent is the project root above
    /// Assets. Falls back to the working directory when there is no parent.
    /// </summary>
    private static string ResolveApplicationRoot()
    {
        var parent = Directory.GetParent(Application.dataPath);
        return Path.GetFullPath(parent?.FullName ?? Directory.GetCurrentDirectory());
    }

    /// <summary>
    /// appRoot C:\Game with the manifest at
    /// C:\Game\ObviTroServices\zhaozhao-desktop\frontend-manifest.json returns C:\Game, while a
    /// manifest at D:\pkg\frontend-manifest.json returns D:\pkg.
    /// </summary>
    private static string ResolvePackageRootFromManifestPath(string appRoot, string manifestPath)
    {
        var fullManifestPath = Path.GetFullPath(manifestPath);
        var playerPackageRoot = Path.GetFullPath(Path.Combine(appRoot, DefaultPlayerServiceDirectory));
        // A manifest inside the player-service directory resolves paths from the application root,
        // so its entries carry the "ObviTroServices/zhaozhao-desktop/" prefix. Any other manifest
        // resolves from its own directory.
        if (IsPathInside(playerPackageRoot, fullManifestPath)) return Path.GetFullPath(appRoot);
        return Path.GetFullPath(Path.GetDirectoryName(fullManifestPath) ?? appRoot);
    }

    /// <summary>
    /// Tries the package root first, then the manifest directory, and returns the first candidate
    /// that stays strictly inside its root. It does not check that the file exists. Under root
    /// C:\Game, "ObviTroServices/zhaozhao-desktop/app.exe" gives
    /// C:\Game\ObviTroServices\zhaozhao-desktop\app.exe, while "../x.exe" escapes both roots and
    /// returns false.
    /// </summary>
    private static bool TryResolveManifestFile(string packageRoot, string manifestDirectory,
                                    string relativePath, out string fullPath)
    {
        fullPath = string.Empty;
        // Blank or absolute paths are refused outright, so an entry cannot name a location outside
        // both roots.
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)) return false;
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar);
        var roots = new[] { packageRoot, manifestDirectory };
        for (int i = 0; i < roots.Length; i++)
        {
            var root = roots[i];
            if (string.IsNullOrWhiteSpace(root)) continue;
            var candidate = Path.GetFullPath(Path.Combine(root, normalized));
            if (!IsPathInside(root, candidate)) continue;
            fullPath = candidate;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Each listed entry must resolve inside a root, exist and match its hash. The first failure
    /// stops the check with its reason, and an empty list counts as a failure.
    /// </summary>
    private static bool VerifyChecksums(string packageRoot, string manifestDirectory,
                             string checksumsPath, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(checksumsPath) || !File.Exists(checksumsPath))
        {
            error = "checksums_missing";
            return false;
        }
        if (!TryReadChecksumEntries(checksumsPath, out var entries, out error)) return false;
        if (entries.Count == 0) { error = "checksums_empty"; return false; }

        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (!TryResolveManifestFile(packageRoot, manifestDirectory, entry.Path, out var filePath)
                || !File.Exists(filePath))
            {
                error = "checksum_file_missing";
                return false;
            }
            // The computed hash is lowercase hex and the expected one is trimmed and lowercased,
            // so "AB12..." and "ab12..." both match.
            if (!string.Equals(ComputeSha256(filePath), NormalizeSha256(entry.Sha256),
                    StringComparison.OrdinalIgnoreCase))
            {
                error = "checksum_mismatch";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Accepts a "files" array of objects or a "checksums" object that maps paths to hashes, and
    /// combines entries from both. Only when neither yields an entry is the root object itself read
    /// as such a map.
    /// </summary>
    internal static bool TryReadChecksumEntries(string checksumsPath,
                                    out System.Collections.Generic.List<ZhaozhaoChecksumEntry> entries,
                                    out string error)
    {
        entries = new System.Collections.Generic.List<ZhaozhaoChecksumEntry>();
        error = string.Empty;
        try
        {
            var root = Newtonsoft.Json.Linq.JObject.Parse(
                File.ReadAllText(checksumsPath, Encoding.UTF8));
            var filesArray = root["files"] as Newtonsoft.Json.Linq.JArray;
            if (filesArray != null)
            {
                for (int i = 0; i < filesArray.Count; i++)
                {
                    var item = filesArray[i] as Newtonsoft.Json.Linq.JObject;
                    // Field names fall back in order, so an item with "file" and "hash" is read
                    // when "path" and "sha256" are absent. Items that are not objects read as
                    // empty and are dropped.
                    AddChecksumEntry(entries, ReadString(item, "path", "file", "name"),
                        ReadString(item, "sha256", "hash", "checksum"));
                }
            }
            var checksumsObject = root["checksums"] as Newtonsoft.Json.Linq.JObject;
            if (checksumsObject != null) AddChecksumMap(entries, checksumsObject);
            // In the root-map fallback only string-valued properties count, so a key such as a
            // "files" array is skipped.
            if (entries.Count == 0) AddChecksumMap(entries, root);
            return true;
        }
        catch (Exception ex)
        {
            error = "checksums_parse_failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Non-string values such as objects, numbers or arrays are ignored rather than treated as
    /// errors.
    /// </summary>
    private static void AddChecksumMap(System.Collections.Generic.List<ZhaozhaoChecksumEntry> entries,
                            Newtonsoft.Json.Linq.JObject map)
    {
        if (map == null) return;
        var properties = map.Properties();
        foreach (var property in properties)
        {
            if (property.Value.Type != Newtonsoft.Json.Linq.JTokenType.String) continue;
            AddChecksumEntry(entries, property.Name, property.Value.Value<string>());
        }
    }

    /// <summary>
    /// Entries with a blank path or hash are dropped silently, and the kept values are trimmed.
    /// </summary>
    private static void AddChecksumEntry(System.Collections.Generic.List<ZhaozhaoChecksumEntry> entries,
                              string path, string sha256)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(sha256)) return;
        entries.Add(new ZhaozhaoChecksumEntry { Path = path.Trim(), Sha256 = sha256.Trim() });
    }

    /// <summary>
    /// Returns the value of the first listed name that holds a JSON string, skipping non-string
    /// values under earlier names. Returns an empty string when none is found.
    /// </summary>
    private static string ReadString(Newtonsoft.Json.Linq.JObject item, params string[] names)
    {
        if (item == null || names == null) return string.Empty;
        for (int i = 0; i < names.Length; i++)
        {
            var token = item[names[i]];
            if (token != null && token.Type == Newtonsoft.Json.Linq.JTokenType.String)
                return token.Value<string>() ?? string.Empty;
        }
        return string.Empty;
    }

    /// <summary>
    /// Streams the file through SHA-256 and formats the 32-byte hash as 64 lowercase hex digits.
    /// </summary>
    private static string ComputeSha256(string filePath)
    {
        using (var stream = File.OpenRead(filePath))
        using (var sha256 = SHA256.Create())
        {
            var hash = sha256.ComputeHash(stream);
            var builder = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
                builder.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }
    }

    private static string NormalizeSha256(string value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The path must lie strictly below the root. Because a separator is appended to the trimmed
    /// root, C:\GameX is not inside C:\Game, and the root itself is not inside either; case is
    /// ignored.
    /// </summary>
    private static bool IsPathInside(string root, string path)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path)) return false;
        var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var c = Path.GetFullPath(path);
        return c.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A manifest value wins over the default. Forward slashes become native separators,
    /// environment variables such as %LOCALAPPDATA% are expanded, and the result is made absolute.
    /// </summary>
    private static string ResolveStartupInfoPath(ZhaozhaoDesktopManifest manifest)
    {
        var configuredPath = manifest != null && !string.IsNullOrWhiteSpace(manifest.StartupInfo)
            ? manifest.StartupInfo : DefaultStartupInfoPath;
        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(configuredPath
            .Replace('/', Path.DirectorySeparatorChar)));
    }

    /// <summary>
    /// A missing file, invalid JSON and a JSON null each get their own error code.
    /// </summary>
    private static bool TryReadStartupInfo(string startupInfoPath, out ZhaozhaoStartupInfo startupInfo, out string error)
    {
        startupInfo = null;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(startupInfoPath) || !File.Exists(startupInfoPath))
        {
            error = "startup_info_missing";
            return false;
        }
        try
        {
            startupInfo = JsonConvert.DeserializeObject<ZhaozhaoStartupInfo>(
                File.ReadAllText(startupInfoPath, Encoding.UTF8));
            if (startupInfo == null) { error = "startup_info_empty"; return false; }
            return true;
        }
        catch (Exception ex)
        {
            error = "startup_info_parse_failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Requires a positive process id. An ExpiresAt that parses and lies in the past fails, while
    /// one that does not parse is ignored. The process check can itself fail, and its error is
    /// returned as is.
    /// </summary>
    private static bool IsStartupInfoAlive(ZhaozhaoStartupInfo startupInfo, out string error)
    {
        error = string.Empty;
        if (startupInfo == null || startupInfo.Pid <= 0) { error = "startup_pid_invalid"; return false; }
        if (!string.IsNullOrWhiteSpace(startupInfo.ExpiresAt) &&
            DateTime.TryParse(startupInfo.ExpiresAt, null, DateTimeStyles.RoundtripKind, out var exp) &&
            DateTime.UtcNow > exp.ToUniversalTime()) { error = "startup_info_expired"; return false; }
        bool alive;
        if (!LocalServiceProcessController.TryCheckProcessRunning(startupInfo.Pid, out alive, out error)) return false;
        if (!alive) error = "startup_process_not_alive";
        return alive;
    }

    /// <summary>
    /// All four flags must be true and the auth state must be one of the four known names; anything
    /// else makes the status unusable.
    /// </summary>
    private static bool IsValidStatus(ZhaozhaoDesktopStatusResponse status)
    {
        return status != null && status.Installed && status.Running && status.Ready && IsKnownAuthState(status.AuthState);
    }

    private static bool IsKnownAuthState(string authState)
    {
        return string.Equals(authState, "signed_out", StringComparison.OrdinalIgnoreCase)
            || string.Equals(authState, "authorizing", StringComparison.OrdinalIgnoreCase)
            || string.Equals(authState, "signed_in", StringComparison.OrdinalIgnoreCase)
            || string.Equals(authState, "auth_failed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The comparison ignores case, and any unmatched value, including "signed_out" and null, maps
    /// to SignedOut.
    /// </summary>
    private static ZhaozhaoDesktopAuthState ParseAuthState(string authState)
    {
        if (string.Equals(authState, "authorizing", StringComparison.OrdinalIgnoreCase))
            return ZhaozhaoDesktopAuthState.Authorizing;
        if (string.Equals(authState, "signed_in", StringComparison.OrdinalIgnoreCase))
            return ZhaozhaoDesktopAuthState.SignedIn;
        if (string.Equals(authState, "auth_failed", StringComparison.OrdinalIgnoreCase))
            return ZhaozhaoDesktopAuthState.AuthFailed;
        return ZhaozhaoDesktopAuthState.SignedOut;
    }
}
