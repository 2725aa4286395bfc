/*
 * Starts and stops an external farm game executable on Windows for the main game, and owns both
 * the child process and a native launch event. TryLaunch checks login, the executable path and the
 * backend address, then passes the token, device id and endpoints to the child through environment
 * variables. It also creates a named event from a random ticket, passes the ticket in the
 * environment, starts the process through WindowsManagedProcess and only then signals the event.
 * TryStop and TryLaunch report every outcome as a localized message instead of throwing. Dispose
 * closes the event and ends the process, and IsRunning calls Dispose itself once the process is
 * found gone.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace QFramework.Example
{
    internal sealed class FarmGameLauncher : IDisposable
    {
        /// <summary>
        /// Win32 CreateEventW: the ints are BOOL flags, and name points to a UTF-16 string.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateEventW", SetLastError = true, ExactSpelling = true)]
        private static extern IntPtr CreateEventNative(
            IntPtr attributes,
            int manualReset,
            int initialState,
            IntPtr name);

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        private static extern int SetEvent(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        private static extern int CloseHandle(IntPtr handle);

        /// <summary>
        /// Null whenever no launch is held; Dispose resets it.
        /// </summary>
        private WindowsManagedProcess mProcess;
        /// <summary>
        /// Native event handle used as the launch permit; IntPtr.Zero means none is held.
        /// </summary>
        private IntPtr mLaunchPermit = IntPtr.Zero;

        /// <summary>
        /// GetFullPath collapses the .. segment, so the path that is checked and logged is
        /// absolute.
        /// </summary>
        private static string FarmExePath
        {
            get
            {
                // The externally built package is deployed beside the main game build.
                return Path.GetFullPath(Path.Combine(
                    Application.dataPath,
                    "..",
                    "Games",
                    "ObviTroFarm",
                    "ObviTroFarm.exe"));
            }
        }

        /// <summary>
        /// A process that is no longer running, or whose state query throws
        /// InvalidOperationException, is treated as gone. Dispose then runs and the property
        /// returns false, so reading it has side effects.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                if (mProcess == null)
                {
                    return false;
                }

                try
                {
                    if (mProcess.IsRunning)
                    {
                        return true;
                    }
                }
                catch (InvalidOperationException)
                {
                }

                Dispose();
                return false;
            }
        }

        /// <summary>
        /// Terminate is only requested: a true result gives the stop-requested message, not proof
        /// that the process has ended. An InvalidOperationException during the attempt is treated
        /// as the process already being gone.
        /// </summary>
        public string TryStop()
        {
            try
            {
                if (!IsRunning)
                {
                    return LanKit.GetLan("games.farmNotRunning", "农场尚未运行。");
                }

                if (!mProcess.Terminate())
                {
                    Debug.LogError("[ObviTroFarm] 无法终止农场进程。");
                    return LanKit.GetLan("games.stopFailed", "农场停止失败，请稍后重试。");
                }

                return LanKit.GetLan("games.stopRequested", "已请求停止农场。");
            }
            catch (InvalidOperationException)
            {
                Dispose();
                return LanKit.GetLan("games.stopped", "农场已停止。");
            }
            catch (Exception exception)
            {
                Debug.LogError($"[ObviTroFarm] 停止农场失败：{exception.GetType().Name}");
                return LanKit.GetLan("games.stopFailed", "农场停止失败，请稍后重试。");
            }
        }

        /// <summary>
        /// stage records the last step reached, so a failure log names where the launch broke; it
        /// stays prepare until the permit is about to be created.
        /// </summary>
        public string TryLaunch()
        {
            var stage = "prepare";
            try
            {
                if (IsRunning)
                {
                    Debug.Log("[ObviTroFarm] 农场已经启动，请切换到农场窗口。");
                    return LanKit.GetLan("games.alreadyRunning", "农场已在运行，请切换到农场窗口。");
                }

                var architecture = Architecture<GameApp>.Interface;
                var account = architecture.GetModel<AccountSessionModel>();
                // A blank access token counts as not logged in, because the token is what gets
                // handed to the child process.
                if (account == null || !account.IsLoggedIn || string.IsNullOrWhiteSpace(account.AccessToken))
                {
                    Debug.LogWarning("[ObviTroFarm] 请先在主游戏中登录，再启动农场。");
                    return LanKit.GetLan("games.loginFirst", "请先登录，再启动农场。");
                }

                var exePath = FarmExePath;
                if (!File.Exists(exePath))
                {
                    Debug.LogWarning($"[ObviTroFarm] 找不到农场程序：{exePath}");
                    return LanKit.GetLan("games.farmMissing", "农场程序缺失，请修复或重新安装主游戏。");
                }

                var server = architecture.GetModel<AIBackendConfigModel>();
                // Whitespace and trailing slashes are trimmed, so a value ending in /api/ is
                // passed on ending in /api.
                var backendBaseUrl = server?.Http?.BackendBaseUrl?.Trim().TrimEnd('/');
                if (string.IsNullOrWhiteSpace(backendBaseUrl))
                {
                    Debug.LogWarning("[ObviTroFarm] 当前后端地址为空，请先完成主游戏服务器配置。");
                    return LanKit.GetLan("games.serverMissing", "农场服务地址尚未配置。");
                }

                var storage = architecture.GetUtility<ISettingStorage>();
                var deviceId = DeviceIdentityUtility.GetStableDeviceId(storage);
                // UseShellExecute must be false for the EnvironmentVariables set below to reach
                // the child.
                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath),
                    UseShellExecute = false,
                    CreateNoWindow = false,
                    WindowStyle = ProcessWindowStyle.Normal
                };
                startInfo.EnvironmentVariables["OBVITRO_FARM_ACCESS_TOKEN"] = account.AccessToken;
                startInfo.EnvironmentVariables["OBVITRO_FARM_DEVICE_ID"] = deviceId ?? string.Empty;
                startInfo.EnvironmentVariables["OBVITRO_FARM_CHANNEL"] = "obvitro_farm";
                startInfo.EnvironmentVariables["OBVITRO_FARM_BASE_URL"] = backendBaseUrl;
                startInfo.EnvironmentVariables["OBVITRO_FARM_WS_URL"] =
                    server?.RealtimeChat?.XingHeguWSUrl?.Trim() ?? string.Empty;
                startInfo.EnvironmentVariables["OBVITRO_FARM_BACKEND_MODE"] = "remote";

                // Format N gives 32 hex digits without dashes. The Local\ prefix scopes the event
                // name to the current session.
                var launchTicket = Guid.NewGuid().ToString("N");
                var eventName = "Local\\ObviTro.Farm.Launch." + launchTicket;
                stage = "create-permit";
                var handleName = Marshal.StringToHGlobalUni(eventName);
                try
                {
                    // Auto-reset event that starts unsignaled. The unmanaged name buffer is freed
                    // in finally whether creation succeeds or not.
                    mLaunchPermit = CreateEventNative(IntPtr.Zero, 0, 0, handleName);
                }
                finally
                {
                    Marshal.FreeHGlobal(handleName);
                }
                if (mLaunchPermit == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Cannot create farm launch permit.");
                }
                startInfo.EnvironmentVariables["OBVITRO_FARM_LAUNCH_TICKET"] = launchTicket;

                // Order matters: the event exists before the child starts and is signaled only
                // after Start returns.
                stage = "start-process";
                mProcess = new WindowsManagedProcess();
                mProcess.Start(startInfo);
                stage = "signal-permit";
                // SetEvent returns zero on failure. The throw then lands in the catch, whose
                // Dispose terminates the process that was just started.
                if (SetEvent(mLaunchPermit) == 0)
                {
                    throw new InvalidOperationException("Cannot signal farm launch permit.");
                }
                Debug.Log("[ObviTroFarm] 已启动农场并绑定主游戏生命周期。");
                return LanKit.GetLan("games.started", "农场已启动。");
            }
            catch (Exception launchException)
            {
                Dispose();
                // Unwraps a TargetInvocationException to its inner cause, so the log shows the
                // real error type and, for a Win32Exception, the native error code.
                var actualException = launchException is TargetInvocationException && launchException.InnerException != null
                    ? launchException.InnerException
                    : launchException;
                var win32 = actualException as Win32Exception;
                Debug.LogError(
                    "[ObviTroFarm] 启动失败，stage=" + stage +
                    ", 错误类型：" + actualException.GetType().Name +
                    (win32 != null ? ", Windows error=" + win32.NativeErrorCode : string.Empty));
                return LanKit.GetLan("games.startFailed", "农场启动失败，请稍后重试。");
            }
        }

        /// <summary>
        /// Can be called repeatedly, since both fields are cleared and a second call does nothing.
        /// The process is disposed and nulled in finally even when Terminate throws.
        /// </summary>
        public void Dispose()
        {
            if (mLaunchPermit != IntPtr.Zero)
            {
                CloseHandle(mLaunchPermit);
                mLaunchPermit = IntPtr.Zero;
            }

            if (mProcess == null)
            {
                return;
            }

            try
            {
                if (!mProcess.Terminate())
                {
                    Debug.LogError("[ObviTroFarm] 清理农场时无法终止进程。");
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception exception)
            {
                Debug.LogError($"[ObviTroFarm] 清理农场进程失败：{exception.GetType().Name}");
            }
            finally
            {
                mProcess.Dispose();
                mProcess = null;
            }
        }
    }
}
