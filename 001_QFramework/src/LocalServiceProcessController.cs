/*
 * Starts a single local helper executable, watches it and shuts it down, hiding its window and
 * passing error and warning lines from its output into the log. StartProcess picks one of three
 * launch routes: a WindowsManagedProcess owner when KillOnDispose is set, a reflected static AOT
 * bridge when it can be found, or plain Process.Start. The route decides how liveness is checked,
 * whether output is read, whether ProcessExited can fire and how Stop ends the process. Stop,
 * Restart and Dispose all end in CleanupProcess, which resets the per-process state so that Start
 * can run again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Miss;

/// <summary>
/// 统一负责本地服务进程的启动、监控与释放，避免不同模块重复实现进程生命周期逻辑。
/// </summary>
public sealed class LocalServiceProcessController : IDisposable
{
    /// <summary>
    /// Resolved at runtime with Type.GetType; when the type or its static methods are absent,
    /// callers fall back instead of throwing.
    /// </summary>
    private const string AotProcessBridgeTypeName = "ObviTro.HotUpdate.Bootstrap.AotProcessBridge, ObviTro.HotUpdate.Bootstrap";

    /// <summary>
    /// Removed from the child environment after the caller-supplied variables are applied, so
    /// options cannot reintroduce them.
    /// </summary>
    private static readonly string[] SteamTrackingEnvironmentVariables =
    {
        "SteamAppId",
        "SteamGameId",
        "SteamOverlayGameId",
        "SteamClientLaunch",
        "SteamEnv",
        "SteamAppUser",
        "SteamUser"
    };

    private Process mProcess;
    private WindowsManagedProcess mOwnedProcess;
    private bool mDisposed;
    /// <summary>
    /// Copied from options on each Start. True selects the owned-process route and lets Stop
    /// terminate the child; false leaves the child running after Stop.
    /// </summary>
    private bool mKillOnDispose = true;
    private bool mStopping;
    private bool mStartedWithNativeBridge;
    /// <summary>
    /// Set only for bridge-started processes, so that liveness checks and termination can address
    /// the process by id through the bridge.
    /// </summary>
    private int mNativeProcessId;
    private string mServiceName = "LocalService";
    private string mLogPrefix = "[LocalService]";
    private Func<string, string> mLogLineSanitizer;
    private bool mHideLogContent;

    public event EventHandler<LocalServiceProcessExitedEventArgs> ProcessExited;

    public bool IsRunning
    {
        get
        {
            // For bridge-started processes, the owned wrapper answers when present. Otherwise the
            // bridge's IsRunning is asked, and that reports false when the bridge cannot be
            // reached.
            if (mStartedWithNativeBridge)
            {
                if (mOwnedProcess == null)
                    return IsNativeProcessRunning(mNativeProcessId);
                return mOwnedProcess.IsRunning;
            }

            // HasExited can throw when the handle is no longer usable; that is treated as not
            // running.
            try
            {
                return mProcess != null && !mProcess.HasExited;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// 启动本地服务进程。
    /// </summary>
    public bool Start(LocalServiceProcessStartOptions options)
    {
        if (mDisposed)
        {
            LogUtilits.LogError(mLogPrefix + " 进程控制器已释放，无法启动服务。");
            return false;
        }

        // A live process makes Start succeed without applying the new options, so changing options
        // needs Restart.
        if (IsRunning)
            return true;

        // A leftover handle from a process that has already exited is released before the new
        // launch.
        if (mProcess != null)
            CleanupProcess();

        if (options == null)
        {
            LogUtilits.LogError(mLogPrefix + " 启动参数为空。");
            return false;
        }

        // Per-run settings are stored before the executable check, so the error message below
        // already uses the new prefix.
        mServiceName = string.IsNullOrEmpty(options.ServiceName) ? "LocalService" : options.ServiceName;
        mLogPrefix = string.IsNullOrEmpty(options.LogPrefix) ? "[" + mServiceName + "]" : options.LogPrefix;
        mKillOnDispose = options.KillOnDispose;
        mLogLineSanitizer = options.LogLineSanitizer;
        mHideLogContent = options.HideLogContent;

        if (string.IsNullOrEmpty(options.ExecutablePath) || !File.Exists(options.ExecutablePath))
        {
            LogUtilits.LogError(mLogPrefix + " 未找到可执行文件: " + (options.ExecutablePath ?? string.Empty));
            return false;
        }

        // When no working directory is given, the executable's own folder is used.
        string workingDirectory = string.IsNullOrEmpty(options.WorkingDirectory)
            ? Path.GetDirectoryName(options.ExecutablePath)
            : options.WorkingDirectory;

        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = options.ExecutablePath,
            Arguments = options.Arguments ?? string.Empty,
            WorkingDirectory = workingDirectory ?? string.Empty,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        if (options.EnvironmentVariables != null)
        {
            foreach (KeyValuePair<string, string> item in options.EnvironmentVariables)
            {
                if (string.IsNullOrEmpty(item.Key))
                    continue;
                startInfo.EnvironmentVariables[item.Key] = item.Value ?? string.Empty;
            }
        }

        // Runs after the caller's variables are applied, so it also removes matching keys that
        // came from options.EnvironmentVariables.
        StripSteamTrackingEnvironment(startInfo);

        try
        {
            // Cleared before launch so that an exit during startup is reported rather than
            // suppressed.
            mStopping = false;
            mProcess = StartProcess(startInfo, out bool hasRedirectedOutput, out mStartedWithNativeBridge);
            if (mProcess == null)
            {
                LogUtilits.LogError(mLogPrefix + " 进程启动失败：Process.Start 返回空。");
                return false;
            }

            // Exited and output events are wired only on the plain Process.Start route; the owned
            // and bridge routes never raise ProcessExited or log output.
            mNativeProcessId = mStartedWithNativeBridge ? mProcess.Id : 0;
            if (!mStartedWithNativeBridge)
            {
                mProcess.EnableRaisingEvents = true;
                mProcess.Exited += OnProcessExited;
                if (hasRedirectedOutput)
                {
                    mProcess.OutputDataReceived += OnProcessOutput;
                    mProcess.ErrorDataReceived += OnProcessError;
                    mProcess.BeginOutputReadLine();
                    mProcess.BeginErrorReadLine();
                }
            }
            // A process that exits within 200 ms of a plain launch counts as a failed start and is
            // cleaned up.
            if (!mStartedWithNativeBridge && mProcess.WaitForExit(200))
            {
                LogUtilits.LogError(mLogPrefix + " 启动后立即退出，退出码: " + mProcess.ExitCode);
                CleanupProcess();
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            LogUtilits.LogError(mLogPrefix + " 启动失败: " + ex);
            // A bridge-started process with no owned wrapper is terminated by id here, because
            // CleanupProcess below only releases handles.
            if (mStartedWithNativeBridge && mOwnedProcess == null)
                TerminateNativeProcess(mNativeProcessId);
            CleanupProcess();
            return false;
        }
    }

    /// <summary>
    /// The out values tell Start which monitoring path to use; only the plain route reports
    /// redirected output, so only its streams get read.
    /// </summary>
    private Process StartProcess(
        ProcessStartInfo startInfo,
        out bool hasRedirectedOutput,
        out bool startedWithNativeBridge)
    {
        if (mKillOnDispose)
        {
            mOwnedProcess = new WindowsManagedProcess();
            mOwnedProcess.Start(startInfo, false, null, null);
            startedWithNativeBridge = true;
            hasRedirectedOutput = false;
            // Returns a Process handle looked up from the id that the owned process reports.
            return Process.GetProcessById(mOwnedProcess.ProcessId);
        }

        Type type = Type.GetType(AotProcessBridgeTypeName, false);
        System.Reflection.MethodInfo method = type == null
            ? null
            : type.GetMethod(
                "Start",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        if (method == null)
        {
            startedWithNativeBridge = false;
            hasRedirectedOutput = startInfo.RedirectStandardOutput || startInfo.RedirectStandardError;
            return Process.Start(startInfo);
        }

        startedWithNativeBridge = true;
        hasRedirectedOutput = false;
        // A bridge result that is not a Process becomes null, which Start reports as a failed
        // launch.
        return method.Invoke(null, new object[] { startInfo }) as Process;
    }

    private static bool IsNativeProcessRunning(int processId)
    {
        return InvokeNativeProcessMethod(
            "IsRunning",
            processId,
            false);
    }

    /// <summary>
    /// 通过 AOT bridge 查询已验证 PID 是否仍存活。
    /// </summary>
    /// <param name="processId">已验证的进程 ID。</param>
    /// <param name="running">true 表示进程仍存活，false 表示已退出。</param>
    /// <param name="error">当探针不可用或失败时返回的错误码。</param>
    public static bool TryCheckProcessRunning(int processId, out bool running, out string error)
    {
        // The return value says whether the probe itself worked, and running is meaningful only
        // when it is true; for example, a pid of 0 gives false with error "startup_pid_invalid".
        running = false;
        error = string.Empty;
        if (processId <= 0)
        {
            error = "startup_pid_invalid";
            return false;
        }

        try
        {
            Type type = Type.GetType(AotProcessBridgeTypeName, false);
            System.Reflection.MethodInfo method = type == null
                ? null
                : type.GetMethod(
                    "IsRunning",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (method == null)
            {
                error = "startup_process_probe_unavailable";
                return false;
            }

            object result = method.Invoke(null, new object[] { processId });
            if (!(result is bool))
            {
                error = "startup_process_probe_invalid_result";
                return false;
            }

            running = (bool)result;
            return true;
        }
        catch (Exception exception)
        {
            // Reflection wraps the bridge's own exceptions, so the inner exception's type name
            // goes into the error code when there is one.
            Exception inner = exception.InnerException ?? exception;
            error = "startup_process_probe_failed:" + inner.GetType().Name;
            return false;
        }
    }

    private static bool TerminateNativeProcess(int processId)
    {
        return InvokeNativeProcessMethod(
            "Terminate",
            processId,
            true);
    }

    /// <summary>
    /// A missing method, a non-bool result or any exception yields the fallback, which is false for
    /// IsRunning and true for Terminate.
    /// </summary>
    private static bool InvokeNativeProcessMethod(string methodName, int processId, bool fallback)
    {
        try
        {
            Type type = Type.GetType(AotProcessBridgeTypeName, false);
            System.Reflection.MethodInfo method = type == null ? null : type.GetMethod(methodName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (method == null)
                return fallback;

            object result = method.Invoke(null, new object[] { processId });
            return result is bool ? (bool)result : fallback;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    /// <summary>
    /// ProcessStartInfo.EnvironmentVariables starts as a copy of the current environment, so
    /// removing keys here keeps them from the child without changing this process.
    /// </summary>
    private static void StripSteamTrackingEnvironment(ProcessStartInfo startInfo)
    {
        if (startInfo == null || startInfo.EnvironmentVariables == null)
            return;

        for (int i = 0; i < SteamTrackingEnvironmentVariables.Length; i++)
        {
            startInfo.EnvironmentVariables.Remove(SteamTrackingEnvironmentVariables[i]);
        }
    }

    /// <summary>
    /// Always stops first, so a running child is replaced even when the options are unchanged.
    /// </summary>
    public bool Restart(LocalServiceProcessStartOptions options)
    {
        Stop();
        return Start(options);
    }

    public void WaitForInputIdle(int millisecondsTimeout)
    {
        Process process = mProcess;
        if (process == null)
            return;

        try
        {
            process.WaitForInputIdle(millisecondsTimeout);
        }
        catch (Exception)
        {
            // 忽略 inputidle 探测异常，调用方继续走自己的健康检查。
        }
    }

    public void Stop()
    {
        // Set first so that an exit raised while the process is being ended is not reported
        // through ProcessExited.
        mStopping = true;

        if (mProcess != null)
        {
            try
            {
                // Events are detached before terminating, so the kill below does not reach
                // OnProcessExited.
                UnregisterProcessEvents(mProcess);
                // When KillOnDispose is false, the child is left running and only the handles are
                // released.
                if (mKillOnDispose)
                {
                    if (mOwnedProcess != null)
                    {
                        mOwnedProcess.Dispose();
                    }
                    else if (mStartedWithNativeBridge)
                    {
                        if (!TerminateNativeProcess(mNativeProcessId))
                        {
                        }
                    }
                    else if (!mProcess.HasExited)
                    {
                        mProcess.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtilits.LogError(mLogPrefix + " 关闭进程失败: " + ex.Message);
            }
            finally
            {
                // Runs even when termination failed, so the controller always drops its reference
                // to the process after Stop.
                CleanupProcess();
                mStopping = false;
            }

            mOwnedProcess?.Dispose();
            mOwnedProcess = null;

            mStopping = false;
            return;
        }

        // Covers the case where an owned wrapper exists without a Process handle.
        mOwnedProcess?.Dispose();
        mOwnedProcess = null;

        mStopping = false;
    }

    public void Dispose()
    {
        if (mDisposed)
            return;

        // Marked disposed before stopping, so later Start calls fail and exit events are ignored.
        mDisposed = true;
        Stop();
    }

    private void OnProcessOutput(object sender, DataReceivedEventArgs e)
    {
        // Null Data marks the end of the stream and is ignored.
        if (string.IsNullOrEmpty(e.Data))
            return;
        LogProcessLine(e.Data);
    }

    private void OnProcessError(object sender, DataReceivedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Data))
            return;
        LogProcessLine(e.Data);
    }

    private void OnProcessExited(object sender, EventArgs e)
    {
        // The exit code is read before the stopping check; it stays null when the process object
        // cannot supply one.
        Process process = sender as Process;
        int? exitCode = null;
        if (process != null)
        {
            try
            {
                exitCode = process.ExitCode;
            }
            catch (Exception)
            {
            }
        }

        // Exits caused by Stop or Dispose are expected, so they are neither logged nor raised.
        if (mStopping || mDisposed)
            return;

        if (exitCode.HasValue)
            LogUtilits.LogError(mLogPrefix + " 进程已退出，退出码: " + exitCode.Value);
        else
            LogUtilits.LogError(mLogPrefix + " 进程已退出。");

        ProcessExited?.Invoke(this, new LocalServiceProcessExitedEventArgs(mServiceName, exitCode));
    }

    /// <summary>
    /// Can be called repeatedly; with no process left, it only resets the bridge fields.
    /// </summary>
    private void CleanupProcess()
    {
        mOwnedProcess?.Dispose();
        mOwnedProcess = null;

        if (mProcess == null)
        {
            mStartedWithNativeBridge = false;
            mNativeProcessId = 0;
            return;
        }

        try
        {
            UnregisterProcessEvents(mProcess);
            mProcess.Dispose();
        }
        catch (Exception)
        {
            // 忽略进程释放异常。
        }
        finally
        {
            mProcess = null;
            mStartedWithNativeBridge = false;
            mNativeProcessId = 0;
        }
    }

    private void UnregisterProcessEvents(Process process)
    {
        if (process == null)
            return;

        process.OutputDataReceived -= OnProcessOutput;
        process.ErrorDataReceived -= OnProcessError;
        process.Exited -= OnProcessExited;
    }

    /// <summary>
    /// Only lines classified as errors or warnings reach the log; all other output is dropped.
    /// </summary>
    private void LogProcessLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return;

        // In hidden mode the raw line is still classified, but its text never reaches the log.
        if (mHideLogContent)
        {
            if (IsProcessErrorLine(line))
                LogUtilits.LogError(mLogPrefix + "[Error] process output=<hidden>");
            else if (IsProcessWarningLine(line))
                LogUtilits.Log(mLogPrefix + "[Warning] process output=<hidden>");

            return;
        }

        string sanitized;
        try
        {
            // A sanitizer that throws has its line replaced by a fixed message, so the exception
            // does not escape the output callback.
            sanitized = mLogLineSanitizer != null ? mLogLineSanitizer(line) : line;
        }
        catch (Exception)
        {
            sanitized = "[process log sanitization failed]";
        }

        if (string.IsNullOrWhiteSpace(sanitized))
            return;

        // Error patterns are checked first, so a line that matches both lists is logged once, as
        // an error.
        if (IsProcessErrorLine(sanitized))
            LogUtilits.LogError(mLogPrefix + "[Error] " + sanitized);
        else if (IsProcessWarningLine(sanitized))
            LogUtilits.Log(mLogPrefix + "[Warning] " + sanitized);
    }

    /// <summary>
    /// Matching is by substring and ignores case. " ERROR " needs a space on both sides, so
    /// "ERRORS", or ERROR at the very start of a line, does not match. "Exception" matches
    /// anywhere, including inside "TimeoutException".
    /// </summary>
    private static bool IsProcessErrorLine(string line)
    {
        return ContainsIgnoreCase(line, " ERROR ")
               || ContainsIgnoreCase(line, "[ERROR]")
               || ContainsIgnoreCase(line, "Traceback")
               || ContainsIgnoreCase(line, "Exception")
               || ContainsIgnoreCase(line, "Unauthorized")
               || ContainsIgnoreCase(line, "Handshake status 4")
               || ContainsIgnoreCase(line, "Connection refused")
               || ContainsIgnoreCase(line, "Connection timed out");
    }

    private static bool IsProcessWarningLine(string line)
    {
        return ContainsIgnoreCase(line, " WARNING ")
               || ContainsIgnoreCase(line, "[WARNING]")
               || ContainsIgnoreCase(line, "RuntimeWarning")
               || ContainsIgnoreCase(line, " WARN ")
               || ContainsIgnoreCase(line, "[WARN]");
    }

    /// <summary>
    /// An empty text or an empty pattern never matches.
    /// </summary>
    private static bool ContainsIgnoreCase(string text, string value)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(value))
            return false;
        return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
