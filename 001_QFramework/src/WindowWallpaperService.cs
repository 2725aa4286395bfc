/*
 * Shows a wallpaper by running a separate WallpaperApp process instead of changing the system
 * wallpaper, and controls its audio through a registered window message. ApplyAsync validates on
 * the caller's thread. Then, on a thread-pool task, it resolves the executable under
 * ObviTroServices/wallpaper-app beside the data folder, stops the previous process and any
 * leftover instance of the same file, starts a new one with the resource path and audio arguments,
 * waits for it to settle, and sends the audio state. RestoreAsync and the Application.quitting
 * hook both stop the process, with all start and stop work serialized on mProcessLock. Audio
 * changes find the control window by class name through EnumWindows and EnumChildWindows and send
 * it a command with a 200 ms timeout.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 基于 WallpaperApp 独立窗口进程的 Windows / Unity 编辑器实现。
/// 通过启动独立控制台进程实现全屏窗口壁纸，恢复壁纸或应用退出时关闭该进程。
/// 支持导出平台：Windows Standalone Player / Editor Windows。
/// 暂不支持导出平台：Android、iOS、WebGL 及其他非 Windows 平台。
/// </summary>
public class WindowWallpaperService : IWallpaperService, QFramework.IUtility
{
    /// <summary>
    /// Native is tried before managed; both must live under ObviTroServices/wallpaper-app next to
    /// the player's data folder.
    /// </summary>
    private const string NativeExecutableName = "WallpaperAppNative.exe";
    private const string ManagedExecutableName = "WallpaperApp.exe";
    private const string EditorRelativeDirectory = "wallpaper-app";
    private const string PlayerServicesRootDirectory = "ObviTroServices";
    private const string PlayerRelativeDirectory = "wallpaper-app";
    /// <summary>
    /// Only a window whose class name equals this string, compared ordinally, receives control
    /// messages.
    /// </summary>
    private const string ControlWindowClassName = "WallpaperAppNativeWindow";
    /// <summary>
    /// Registering the same name returns the same message id in every process, which lets both
    /// sides agree on the message.
    /// </summary>
    private const string ControlMessageName = "ObviTro.Wallpaper.Control";
	/// <summary>
	/// The command travels in wParam and the value in lParam: command 1 sends 1 or 0 for muted, and
	/// command 2 sends a volume from 0 to 100.
	/// </summary>
	private const int ControlCommandSetMuted = 1;
	private const int ControlCommandSetVolume = 2;
    private const uint SendMessageTimeoutFlags = 0x0002;
    /// <summary>
    /// SendMessageTimeout gives up after this many milliseconds, so an unresponsive window cannot
    /// hold the caller much longer than 200 ms.
    /// </summary>
    private const uint ControlMessageTimeoutMs = 200;

    /// <summary>
    /// Guards mProcessController so that starts from ApplyAsync tasks and stops from RestoreAsync
    /// tasks or the quitting hook do not interleave.
    /// </summary>
    private readonly object mProcessLock = new object();
    private readonly LocalServiceProcessController mProcessController = new LocalServiceProcessController();
    /// <summary>
    /// Set once the quitting handler is attached, so repeated apply and restore calls subscribe it
    /// only once.
    /// </summary>
    private bool mQuittingHookRegistered;

    public WindowWallpaperService()
    {
        mProcessController.ProcessExited += OnWallpaperProcessExited;
    }

    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint RegisterWindowMessageNative(IntPtr lpString);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(IntPtr hWnd,
                                                    uint msg,
                                                    UIntPtr wParam,
                                                    IntPtr lParam,
                                                    uint fuFlags,
                                                    uint uTimeout,
                                                    out UIntPtr lpdwResult);

    /// <summary>
    /// The callback is passed as a raw function pointer taken from the static fields below, not as
    /// a delegate parameter.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumWindows(UIntPtr lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumChildWindows(IntPtr hWndParent, UIntPtr lpEnumFunc, IntPtr lParam);

    /// <summary>
    /// lpClassName points to an unmanaged buffer allocated in IsWallpaperControlWindow, and
    /// nMaxCount counts characters, not bytes.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern int GetClassName(IntPtr hWnd, UIntPtr lpClassName, int nMaxCount);

    /// <summary>
    /// The delegates sit in static readonly fields so they stay reachable for as long as native
    /// code may call through the pointers made from them. A collected delegate would leave those
    /// pointers dangling.
    /// </summary>
    private static readonly EnumWindowsProc sFindWallpaperTopLevelCallback = FindWallpaperTopLevelCallback;
    private static readonly EnumWindowsProc sFindWallpaperChildCallback = FindWallpaperChildCallback;
    private static readonly UIntPtr sFindWallpaperTopLevelPointer = ToNativePointer(
        Marshal.GetFunctionPointerForDelegate(sFindWallpaperTopLevelCallback));
    private static readonly UIntPtr sFindWallpaperChildPointer = ToNativePointer(
        Marshal.GetFunctionPointerForDelegate(sFindWallpaperChildCallback));

    /// <summary>
    /// Carries the search result across native callbacks. It reaches them as a GCHandle turned into
    /// an IntPtr and passed as lParam.
    /// </summary>
    private sealed class FindWallpaperWindowContext
    {
        public IntPtr FoundHandle;
    }

    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    /// <summary>
    /// 当前 Windows 实现正式支持的 Unity 导出/运行平台。
    /// </summary>
    public bool IsSupported => true;

    /// <summary>
    /// WallpaperApp 承载视频解码和播放，静音/音量属于播放器参数而不是系统壁纸设置。
    /// </summary>
    private void SendVideoWallpaperAudioState(bool muted, int volume)
    {
        // 启动参数 --volume 只负责初始音量；这里必须显式发送跨进程消息。
        SetVideoWallpaperVolume(volume);
        // Volume is sent before mute, and both bool results are ignored, so a control window that
        // cannot be found leaves the launch arguments in effect.
        SetVideoWallpaperMuted(muted);
    }

    private static int ClampVolume(int volume)
    {
        // Example: 150 becomes 100 and -5 becomes 0. The clamp applies to both the --volume
        // argument and the runtime message.
        return Mathf.Clamp(volume, 0, 100);
    }

    /// <summary>
    /// Windows 独立进程窗口壁纸无需返回系统壁纸快照，运行生命周期独立于系统壁纸。
    /// </summary>
    public bool TryCaptureSnapshot(out WallpaperServiceSnapshot snapshot)
    {
        // Returns false with a null snapshot, and RestoreAsync here does not read the snapshot
        // either.
        snapshot = null;
        return false;
    }

    /// <summary>
    /// 异步校验独立 WallpaperApp 壁纸请求。
    /// </summary>
    public void PrepareAsync(WallpaperApplyRequest request, Action<WallpaperServiceResult> onCompleted)
    {
        // Null requests are handled inside ValidateWallpaperRequest, and the callback runs
        // synchronously before the method returns.
        var validationResult = ValidateWallpaperRequest(request);
        if (validationResult != null)
        {
            onCompleted?.Invoke(validationResult);
            return;
        }

        onCompleted?.Invoke(new WallpaperServiceResult
        {
            Success = true,
            AppliedWallpaperPath = request.ResourcePath,
            ErrorMessage = string.Empty,
        });
    }

    /// <summary>
    /// 异步启动 WallpaperApp 全屏窗口壁纸进程。
    /// </summary>
    public void ApplyAsync(WallpaperApplyRequest request, Action<WallpaperServiceResult> onCompleted)
    {
        if (request == null)
        {
            onCompleted?.Invoke(new WallpaperServiceResult
            {
                Success = false,
                AppliedWallpaperPath = string.Empty,
                ErrorMessage = "壁纸应用请求为空。",
            });
            return;
        }

        var validationResult = ValidateWallpaperRequest(request);
        if (validationResult != null)
        {
            onCompleted?.Invoke(validationResult);
            return;
        }

        // Both the hook registration and CreateIfNeeded run on the calling thread, before
        // Task.Run.
        EnsureApplicationQuittingHook();
        AIRuntimeDriver.CreateIfNeeded();
        var validRequest = request;
        Task.Run(() =>
        {
            // Audio state is sent only after a successful start, and its outcome does not change
            // Success.
            var success = TryStartWallpaperProcess(validRequest, out var errorMessage);
            if (success)
            {
                SendVideoWallpaperAudioState(validRequest.VideoMuted, validRequest.VideoVolume);
            }
            var result = new WallpaperServiceResult
            {
                Success = success,
                AppliedWallpaperPath = validRequest.ResourcePath,
                ErrorMessage = errorMessage ?? string.Empty,
            };
            PostResult(onCompleted, result);
        });
    }

    /// <summary>
    /// 运行时切换独立 WallpaperApp 视频壁纸进程的静音状态。
    /// </summary>
    public bool SetVideoWallpaperMuted(bool muted)
    {
        // True only when the message was delivered within the timeout. False covers a failed
        // registration, a missing control window or a timed-out send.
        return SendWallpaperControlMessage(ControlCommandSetMuted, muted ? 1 : 0);
    }

    /// <summary>
    /// 运行时调整独立 WallpaperApp 视频壁纸进程的音量。
    /// </summary>
    public bool SetVideoWallpaperVolume(int volume)
    {
        return SendWallpaperControlMessage(ControlCommandSetVolume, ClampVolume(volume));
    }

    /// <summary>
    /// 关闭独立 WallpaperApp 进程，退出本系统壁纸。
    /// </summary>
    public void RestoreAsync(WallpaperServiceSnapshot snapshot, Action<WallpaperServiceResult> onCompleted)
    {
        // The snapshot is not read. Success is reported once StopWallpaperProcess returns, whether
        // or not a process was running.
        EnsureApplicationQuittingHook();
        AIRuntimeDriver.CreateIfNeeded();
        Task.Run(() =>
        {
            StopWallpaperProcess();
            PostResult(onCompleted, new WallpaperServiceResult
            {
                Success = true,
                AppliedWallpaperPath = string.Empty,
                ErrorMessage = string.Empty,
            });
        });
    }

    private void EnsureApplicationQuittingHook()
    {
        if (mQuittingHookRegistered)
        {
            return;
        }

        // With this hook in place, the process is stopped when the application quits even if
        // RestoreAsync is never called.
        Application.quitting += OnApplicationQuitting;
        mQuittingHookRegistered = true;
    }

    private void OnApplicationQuitting()
    {
        StopWallpaperProcess();
    }

    private void OnWallpaperProcessExited(object sender, LocalServiceProcessExitedEventArgs args)
    {
    }

    /// <summary>
    /// 通过注册的 Windows 消息通知同一台设备上的 WallpaperApp 更新播放器参数。
    /// </summary>
    private static bool SendWallpaperControlMessage(int command, int value)
    {
        // The id is registered on every call, and a zero id means registration failed, so nothing
        // is sent.
        var messageId = RegisterWindowMessage(ControlMessageName);
        if (messageId == 0)
        {
            return false;
        }

        var hwnd = FindWallpaperControlWindow();
        if (hwnd == IntPtr.Zero)
        {
            return false;
        }

        // A non-zero return means the message was handled within the timeout. The receiver's own
        // reply in lpdwResult is discarded.
        var result = SendMessageTimeout(hwnd,
                                        messageId,
                                        new UIntPtr((uint)command),
                                        new IntPtr(value),
                                        SendMessageTimeoutFlags,
                                        ControlMessageTimeoutMs,
                                        out _);
        return result != IntPtr.Zero;
    }

    private static IntPtr FindWallpaperControlWindow()
    {
        // The context goes to native code as a GCHandle so the callbacks can write the found
        // handle into it. The handle is freed in finally, after enumeration ends and no callback
        // can still use it.
        var context = new FindWallpaperWindowContext();
        var contextHandle = GCHandle.Alloc(context);
        try
        {
            // The return value is ignored: stopping early, by a callback returning false, also
            // makes EnumWindows report false, so only context.FoundHandle tells the result.
            EnumWindows(sFindWallpaperTopLevelPointer, GCHandle.ToIntPtr(contextHandle));
            return context.FoundHandle;
        }
        finally
        {
            contextHandle.Free();
        }
    }

    /// <summary>
    /// MonoPInvokeCallback lets native code call this method in AOT builds. Returning false stops
    /// EnumWindows: a top-level match ends the search at once; otherwise the window's children are
    /// searched with the same context, and enumeration goes on only while nothing has been found.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(EnumWindowsProc))]
    private static bool FindWallpaperTopLevelCallback(IntPtr hwnd, IntPtr contextPointer)
    {
        var context = (FindWallpaperWindowContext)GCHandle.FromIntPtr(contextPointer).Target;
        if (IsWallpaperControlWindow(hwnd))
        {
            context.FoundHandle = hwnd;
            return false;
        }

        // 控制窗口也可能作为子窗口存在，继续在子窗口中查找。
        EnumChildWindows(hwnd, sFindWallpaperChildPointer, contextPointer);
        return context.FoundHandle == IntPtr.Zero;
    }

    /// <summary>
    /// Returns true to keep enumerating until the first matching child, which is stored and ends
    /// the child enumeration.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(EnumWindowsProc))]
    private static bool FindWallpaperChildCallback(IntPtr hwnd, IntPtr contextPointer)
    {
        if (!IsWallpaperControlWindow(hwnd))
        {
            return true;
        }

        var context = (FindWallpaperWindowContext)GCHandle.FromIntPtr(contextPointer).Target;
        context.FoundHandle = hwnd;
        return false;
    }

    private static bool IsWallpaperControlWindow(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return false;
        }

        // The buffer holds 256 UTF-16 chars (512 bytes). GetClassName returns the copied length
        // without the terminator, so the string is read with exactly that length.
        const int classNameLength = 256;
        var buffer = Marshal.AllocHGlobal(classNameLength * sizeof(char));
        try
        {
            var length = GetClassName(hwnd, ToNativePointer(buffer), classNameLength);
            return length > 0 && string.Equals(Marshal.PtrToStringUni(buffer, length),
                                              ControlWindowClassName,
                                              StringComparison.Ordinal);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// 启动独立控制台进程以实现沉到桌面背后的视频壁纸窗口。
    /// </summary>
    private bool TryStartWallpaperProcess(WallpaperApplyRequest request, out string errorMessage)
    {
        // Path resolution happens outside the lock. Inside it, the controller's current process is
        // stopped and any stray process running the same executable is killed before the new one
        // starts, so older instances of that file do not keep running beside the new one.
        errorMessage = string.Empty;

        if (!IsSupported)
        {
            errorMessage = "当前平台不支持窗口壁纸。";
            return false;
        }

        if (!TryResolveExecutablePath(out var executablePath, out errorMessage))
        {
            return false;
        }

        lock (mProcessLock)
        {
            try
            {
                mProcessController.Stop();
                StopResidualWallpaperProcesses(executablePath);

                var startOptions = new LocalServiceProcessStartOptions
                {
                    ServiceName = "wallpaper-app",
                    ExecutablePath = executablePath,
                    WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty,
                    Arguments = BuildProcessArguments(request),
                    LogPrefix = "[WindowWallpaper][WallpaperApp]",
                };

                if (!mProcessController.Start(startOptions))
                {
                    errorMessage = "启动 WallpaperApp 失败。";
                    return false;
                }

                // The wait happens while the lock is still held, so a concurrent stop or start
                // waits until the new process has had time to show its window.
                WaitForReplacementWallpaperReady();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from stopping, cleanup or starting becomes a failure message
                // instead of escaping the task.
                errorMessage = $"启动 WallpaperApp 失败: {ex.Message}";
                return false;
            }
        }
    }

    /// <summary>
    /// 终止独立进程，退出全屏窗口壁纸状态。
    /// </summary>
    private void StopWallpaperProcess()
    {
        lock (mProcessLock)
        {
            mProcessController.Stop();
        }
    }

    /// <summary>
    /// 等待替换壁纸进程完成首个空闲消息循环和首帧窗口生成。
    /// </summary>
    private void WaitForReplacementWallpaperReady()
    {
        // 先确认新进程已经处理完首轮 UI 消息循环，再补足首帧窗口生成时间。
        // 这样能把新旧进程短暂重叠压到最小。
        mProcessController.WaitForInputIdle(5000);
        // The fixed 400 ms follows an input-idle wait of up to 5000 ms, so each start adds between
        // 0.4 s and about 5.4 s before the audio state is sent.
        Thread.Sleep(400);
    }

    /// <summary>
    /// 只清理与本次壁纸可执行文件完全一致的残留进程。
    /// 这样可以避免进程崩溃或中断后遗留背景 WindowWallpaper 窗口。
    /// </summary>
    private void StopResidualWallpaperProcesses(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return;
        }

        // Both sides are normalized, so relative forms compare equal to full paths. The process
        // name is the file name without extension, for example WallpaperAppNative for
        // WallpaperAppNative.exe.
        var normalizedExecutablePath = NormalizeExecutablePath(executablePath);
        if (string.IsNullOrWhiteSpace(normalizedExecutablePath))
        {
            return;
        }

        var processName = Path.GetFileNameWithoutExtension(normalizedExecutablePath);
        if (string.IsNullOrWhiteSpace(processName))
        {
            return;
        }

        System.Diagnostics.Process[] processes;
        try
        {
            // If process enumeration throws, cleanup is skipped and the start goes on.
            processes = System.Diagnostics.Process.GetProcessesByName(processName);
        }
        catch (Exception)
        {
            return;
        }

        for (var i = 0; i < processes.Length; i++)
        {
            var process = processes[i];
            if (process == null)
            {
                continue;
            }

            try
            {
                // Only processes whose main module path matches, ignoring case, are killed, so a
                // program with the same name in another folder keeps running. MainModule can throw
                // for processes that cannot be inspected, and the catch below absorbs that.
                if (!string.Equals(NormalizeExecutablePath(process.MainModule?.FileName),
                                   normalizedExecutablePath,
                                   StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (Exception)
            {
                // 进程可能在检查瞬间自行退出，忽略并继续清理其余实例。
            }
            finally
            {
                // Each Process object is disposed whether it matched, was killed or threw.
                try
                {
                    process.Dispose();
                }
                catch (Exception)
                {
                    // Dispose 失败不影响后续清理。
                }
            }
        }
    }

    /// <summary>
    /// 归一化路径用于稳健比较。
    /// </summary>
    private static string NormalizeExecutablePath(string executablePath)
    {
        // Returns empty for blank input, and falls back to the trimmed text when GetFullPath
        // rejects the path, so the comparison never throws.
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFullPath(executablePath.Trim());
        }
        catch (Exception)
        {
            return executablePath.Trim();
        }
    }

    /// <summary>
    /// 优先使用原生可执行文件，其次使用托管版本。
    /// </summary>
    private static bool TryResolveExecutablePath(out string executablePath, out string errorMessage)
    {
        executablePath = string.Empty;
        errorMessage = string.Empty;

        // Example: for a dataPath of Game/Game_Data the directory is
        // Game/ObviTroServices/wallpaper-app. Without a parent, Combine starts from an empty
        // string and gives a relative path.
        var playerDirectory = Path.Combine(Directory.GetParent(Application.dataPath)?.FullName ?? string.Empty,
                                           PlayerServicesRootDirectory,
                                           PlayerRelativeDirectory);

        // 打包版 wallpaper-app 固定从 exe 同级的 ObviTroServices/wallpaper-app 目录启动。
        if (TryResolveCandidatePath(playerDirectory, string.Empty, NativeExecutableName, out executablePath)) return true;
        // The managed executable is tried only when the native one is absent, and the error
        // message names only the native path.
        if (TryResolveCandidatePath(playerDirectory, string.Empty, ManagedExecutableName, out executablePath)) return true;

        errorMessage = $"未找到 WallpaperAppNative 或 WallpaperApp。 " +
                       $"请确认游戏 exe 同级 {PlayerServicesRootDirectory}/{PlayerRelativeDirectory} 目录下已包含壁纸运行时文件：{Path.Combine(playerDirectory, NativeExecutableName)}";
        return false;
    }

    /// <summary>
    /// 在基础目录（可选子目录）下查找指定可执行文件。
    /// </summary>
    private static bool TryResolveCandidatePath(string baseDirectory,
                                                string relativeDirectory,
                                                string executableName,
                                                out string executablePath)
    {
        // Both current callers pass an empty relativeDirectory, so the candidate is baseDirectory
        // joined with executableName.
        executablePath = string.Empty;
        if (string.IsNullOrWhiteSpace(baseDirectory) || string.IsNullOrWhiteSpace(executableName))
        {
            return false;
        }

        var directory = string.IsNullOrWhiteSpace(relativeDirectory)
            ? baseDirectory
            : Path.Combine(baseDirectory, relativeDirectory);
        var candidatePath = Path.Combine(directory, executableName);
        if (!File.Exists(candidatePath))
        {
            return false;
        }

        executablePath = candidatePath;
        return true;
    }

    /// <summary>
    /// 把自研协议参数序列化为原生启动器 (如 WallpaperAppNative) 满足 C 规则 [CommandLineToArgvW] 的命令行文本。
    /// </summary>
    private static string QuoteArgument(string value)
    {
        // Every backslash is doubled and every double quote is escaped with a backslash before the
        // whole value is wrapped in quotes. An empty value becomes a literal pair of quotes, so
        // the argument still occupies a position.
        if (string.IsNullOrEmpty(value))
        {
            return "\"\"";
        }

        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// 构建启动 WallpaperApp 的参数，只包含壁纸资源和播放参数。
    /// </summary>
    private static string BuildProcessArguments(WallpaperApplyRequest request)
    {
        if (request == null)
        {
            return "\"\"";
        }

        // The path is always the first argument. Example: a muted request with volume 130 yields
        // the quoted path followed by --muted --volume=100.
        var arguments = QuoteArgument(request.ResourcePath);

        if (request.VideoMuted)
        {
            arguments += " --muted";
        }

        var initialVolume = ClampVolume(request.VideoVolume);
        arguments += $" --volume={initialVolume}";

        return arguments;
    }

    /// <summary>
    /// 校验壁纸请求是否足以开始任何后续可能耗时的系统操作。
    /// </summary>
    private static WallpaperServiceResult ValidateWallpaperRequest(WallpaperApplyRequest request)
    {
        if (request == null)
        {
            return new WallpaperServiceResult
            {
                Success = false,
                AppliedWallpaperPath = string.Empty,
                ErrorMessage = "壁纸应用请求为空。",
            };
        }

        if (string.IsNullOrWhiteSpace(request.ResourcePath))
        {
            return new WallpaperServiceResult
            {
                Success = false,
                AppliedWallpaperPath = string.Empty,
                ErrorMessage = "壁纸路径不能为空。",
            };
        }

        // File.Exists runs on the caller's thread, so a request pointing at a missing file never
        // starts or stops the wallpaper process.
        if (!File.Exists(request.ResourcePath))
        {
            return new WallpaperServiceResult
            {
                Success = false,
                AppliedWallpaperPath = request.ResourcePath,
                ErrorMessage = $"壁纸文件不存在: {request.ResourcePath}",
            };
        }

        return null;
    }

    /// <summary>
    /// 把壁纸服务异步结果转发到 AIRuntimeDriver 的主线程队列。
    /// </summary>
    private static void PostResult(Action<WallpaperServiceResult> onCompleted, WallpaperServiceResult result)
    {
        // When no instance can be obtained, the callback is invoked directly on the current worker
        // thread.
        if (AIRuntimeDriver.TryGetInstance(out var runtimeDriver))
        {
            runtimeDriver.Post(() => onCompleted?.Invoke(result));
            return;
        }

        onCompleted?.Invoke(result);
    }

    /// <summary>
    /// The unmanaged copy of the name is freed after the call. The id depends only on the name, so
    /// registering it again returns the same value.
    /// </summary>
    private static uint RegisterWindowMessage(string lpString)
    {
        var pointer = Marshal.StringToHGlobalUni(lpString ?? string.Empty);
        try
        {
            return RegisterWindowMessageNative(pointer);
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    private static UIntPtr ToNativePointer(IntPtr pointer)
    {
        // Reinterprets the pointer's bits as unsigned, and unchecked keeps a value with the top
        // bit set from throwing in the cast to ulong.
        return new UIntPtr(unchecked((ulong)pointer.ToInt64()));
    }
}
