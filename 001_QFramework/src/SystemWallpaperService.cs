/*
 * Reads and sets the Windows desktop wallpaper through SystemParametersInfoW, and keeps the
 * wallpaper display mode in the current user's Control Panel\Desktop registry values. A capture
 * reads the current path and the WallpaperStyle and TileWallpaper strings into a snapshot. An
 * apply validates the request and maps the fit mode to those two strings. Then, on a thread-pool
 * task, it writes the registry values first and calls SystemParametersInfoW second, and a restore
 * replays a snapshot in the same order. Background results reach the caller through PostResult,
 * and every native string or buffer is placed in unmanaged memory and freed in a finally block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// 基于 Windows 系统壁纸服务的实现。
/// 底层通过 user32 / advapi32 P/Invoke 读取当前壁纸、设置新壁纸，
/// 并写入 HKCU 下的壁纸显示模式注册表。
/// 支持导出平台：Windows Standalone Player / Editor Windows。
/// 暂不支持导出平台：Android、iOS、WebGL 及其他非 Windows 平台。
/// </summary>
public class SystemWallpaperService : IWallpaperService, QFramework.IUtility
{
    /// <summary>
    /// 当前 Windows 实现正式支持的 Unity 导出/运行平台。
    /// </summary>
    public bool IsSupported => true;

#region Windows API
    // Windows API 常量：读取当前桌面壁纸
    private const int SpiGetDeskWallpaper = 115;
    // Windows API 常量：设置当前桌面壁纸
    private const int SpiSetDeskWallpaper = 20;
    // Win32 API 建议的壁纸缓冲区长度
    private const int MaxWallpaperPathLength = 260;
    // 更新系统壁纸后写入用户配置
    private const int SpifUpdateIniFile = 0x0001;
    // 设置壁纸时使用的附加标志
    private const int WallpaperApplyFlags = 0x0001;
    // HKEY_CURRENT_USER 预定义句柄
    private static readonly UIntPtr HKeyCurrentUser = new UIntPtr(0x80000001u);
    // 桌面主题壁纸相关注册表路径
    private const string DesktopRegistryPath = @"Control Panel\Desktop";
    // 壁纸适配模式注册表项名称
    private const string WallpaperStyleValueName = "WallpaperStyle";
    // 壁纸平铺模式注册表项名称
    private const string TileWallpaperValueName = "TileWallpaper";
    // REG_SZ 类型值
    private const uint RegSz = 1u;

    /// <summary>
    /// pvParam is a raw pointer, so one import serves both the read path (a zeroed output buffer)
    /// and the write path (a marshalled input string). The two managed overloads below pick which
    /// one is used.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfoNative(int uiAction, int uiParam, IntPtr pvParam, int fWinIni);

    /// <summary>
    /// The subkey arrives as a pointer made by StringToHGlobalUni in the RegOpenKeyEx wrapper, so
    /// the string is marshalled by hand rather than by the runtime.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegOpenKeyExNative(UIntPtr hKey, IntPtr lpSubKey, int ulOptions, int samDesired, out IntPtr phkResult);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int RegCloseKey(IntPtr hKey);

    /// <summary>
    /// lpData may be IntPtr.Zero to ask only for the value's type and byte size through lpcbData,
    /// and TryReadRegistryString depends on that two-call pattern.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegQueryValueExNative(IntPtr hKey, IntPtr lpValueName, int lpReserved, out uint lpType, IntPtr lpData, ref uint lpcbData);

    /// <summary>
    /// cbData is a byte count that includes the terminating null; TryWriteRegistryString computes
    /// it.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "RegSetValueExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegSetValueExNative(IntPtr hKey, IntPtr lpValueName, int reserved, uint dwType, IntPtr lpData, int cbData);

    /// <summary>
    /// Read overload: it allocates an unmanaged buffer sized in UTF-16 chars from the builder's
    /// capacity, or from uiParam when no builder is given. It lets the native call fill the buffer
    /// and copies the null-terminated text back into the builder. With the capture capacity of 260
    /// the buffer is 260 * 2 = 520 bytes, and Math.Max keeps it at one char (2 bytes) when both
    /// sources are zero.
    /// </summary>
    private static bool SystemParametersInfo(int uiAction, int uiParam, StringBuilder pvParam, int fWinIni)
    {
        int capacity = Math.Max(1, pvParam?.Capacity ?? uiParam);
        // checked turns an overflowing capacity into an OverflowException instead of a wrapped,
        // too small allocation.
        int bufferSize = checked(capacity * sizeof(char));
        var buffer = Marshal.AllocHGlobal(bufferSize);
        try
        {
            // AllocHGlobal does not clear memory, so the buffer is zeroed first. If the call
            // writes nothing, the string read back is empty instead of leftover bytes.
            Marshal.Copy(new byte[bufferSize], 0, buffer, bufferSize);
            var result = SystemParametersInfoNative(uiAction, uiParam, buffer, fWinIni);
            if (pvParam != null)
            {
                // The builder is overwritten even when the native call fails, so callers check the
                // returned bool before using its text.
                pvParam.Clear();
                pvParam.Append(Marshal.PtrToStringUni(buffer) ?? string.Empty);
            }

            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Write overload: the path is copied to unmanaged UTF-16 memory that lives only for the
    /// duration of the call, and a null path becomes an empty string.
    /// </summary>
    private static bool SystemParametersInfo(int uiAction, int uiParam, string pvParam, int fWinIni)
    {
        var buffer = Marshal.StringToHGlobalUni(pvParam ?? string.Empty);
        try
        {
            return SystemParametersInfoNative(uiAction, uiParam, buffer, fWinIni);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// The finally block frees the unmanaged copy of the subkey even if the native call throws.
    /// </summary>
    private static int RegOpenKeyEx(UIntPtr hKey, string lpSubKey, int ulOptions, int samDesired, out IntPtr phkResult)
    {
        var subKeyPointer = Marshal.StringToHGlobalUni(lpSubKey ?? string.Empty);
        try
        {
            return RegOpenKeyExNative(hKey, subKeyPointer, ulOptions, samDesired, out phkResult);
        }
        finally
        {
            Marshal.FreeHGlobal(subKeyPointer);
        }
    }

    /// <summary>
    /// A non-empty data array is pinned so the native side writes straight into managed memory. A
    /// null or empty array sends IntPtr.Zero, so the call reports only the type and the required
    /// size.
    /// </summary>
    private static int RegQueryValueEx(IntPtr hKey, string lpValueName, int lpReserved, out uint lpType, byte[] lpData, ref uint lpcbData)
    {
        var valueNamePointer = Marshal.StringToHGlobalUni(lpValueName ?? string.Empty);
        GCHandle gcHandle = default;
        try
        {
            var dataPointer = IntPtr.Zero;
            if (lpData != null && lpData.Length > 0)
            {
                gcHandle = GCHandle.Alloc(lpData, GCHandleType.Pinned);
                dataPointer = gcHandle.AddrOfPinnedObject();
            }

            return RegQueryValueExNative(hKey, valueNamePointer, lpReserved, out lpType, dataPointer, ref lpcbData);
        }
        finally
        {
            // The handle is allocated only on the data path, so IsAllocated keeps a default handle
            // from being freed.
            if (gcHandle.IsAllocated)
            {
                gcHandle.Free();
            }

            Marshal.FreeHGlobal(valueNamePointer);
        }
    }

    /// <summary>
    /// Both strings are copied to unmanaged memory while cbData passes through unchanged, so the
    /// caller must size it to cover the text and its terminator.
    /// </summary>
    private static int RegSetValueEx(IntPtr hKey, string lpValueName, int reserved, uint dwType, string lpData, int cbData)
    {
        var valueNamePointer = Marshal.StringToHGlobalUni(lpValueName ?? string.Empty);
        var dataPointer = Marshal.StringToHGlobalUni(lpData ?? string.Empty);
        try
        {
            return RegSetValueExNative(hKey, valueNamePointer, reserved, dwType, dataPointer, cbData);
        }
        finally
        {
            Marshal.FreeHGlobal(dataPointer);
            Marshal.FreeHGlobal(valueNamePointer);
        }
    }

    /// <summary>
    /// Access masks passed as samDesired: reads open the key with QueryValue only, and writes open
    /// it with SetValue only.
    /// </summary>
    [Flags]
    private enum RegistryAccess
    {
        QueryValue = 0x0001,
        SetValue = 0x0002,
    }
#endregion

#region 系统壁纸操作
    /// <summary>
    /// 读取当前系统桌面壁纸路径。
    /// </summary>
    public bool TryCaptureSnapshot(out WallpaperServiceSnapshot snapshot)
    {
        // snapshot stays null on every failure path, so callers can rely on the bool alone.
        snapshot = null;
        if (!IsSupported)
        {
            return false;
        }

        var pathBuilder = new StringBuilder(MaxWallpaperPathLength);
        // Passing the builder's capacity as uiParam tells the API how many characters the buffer
        // holds.
        if (!SystemParametersInfo(SpiGetDeskWallpaper, pathBuilder.Capacity, pathBuilder, 0))
        {
            return false;
        }

        var wallpaperPath = pathBuilder.ToString();
        // An empty path counts as a failed capture, because RestoreAsync rejects snapshots without
        // a path.
        if (string.IsNullOrWhiteSpace(wallpaperPath))
        {
            return false;
        }

        // The registry reads never fail the capture. An unreadable value is stored as "10" or "0",
        // the same strings ConvertFitModeToWindowsWallpaperStyle produces for Fill.
        snapshot = new WallpaperServiceSnapshot
        {
            WallpaperPath = wallpaperPath,
            WallpaperStyleValue = ReadRegistryString(DesktopRegistryPath, WallpaperStyleValueName, "10"),
            TileWallpaperValue = ReadRegistryString(DesktopRegistryPath, TileWallpaperValueName, "0"),
        };
        return true;
    }

    /// <summary>
    /// 异步校验壁纸请求。
    /// 当前没有可复用资源或应用模式的长耗时准备步骤，因此只做必要的请求校验。
    /// </summary>
    public void PrepareAsync(WallpaperApplyRequest request, Action<WallpaperServiceResult> onCompleted)
    {
        // Completes synchronously: the callback runs before the method returns, carrying either a
        // failure or a success with the request path.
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

        onCompleted?.Invoke(new WallpaperServiceResult
        {
            Success = true,
            AppliedWallpaperPath = request.ResourcePath,
            ErrorMessage = string.Empty,
        });
    }

    /// <summary>
    /// 异步把壁纸文件设置为当前 Windows 桌面壁纸。
    /// 耗时操作放到线程池执行，主线程只负责接收最终结果。
    /// </summary>
    public void ApplyAsync(WallpaperApplyRequest request, Action<WallpaperServiceResult> onCompleted)
    {
        // Validation (null request, blank path, missing file) runs on the caller's thread and
        // reports failures synchronously. Only the registry and SystemParametersInfo work moves to
        // a task.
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

        // Example: FitMode Tile yields WallpaperStyle "0" and TileWallpaper "1". The strings are
        // resolved before the task starts, so the task only receives plain text.
        ConvertFitModeToWindowsWallpaperStyle(request.FitMode,
                                              out var wallpaperStyleValue,
                                              out var tileWallpaperValue);
        StartApplyTask(request, request.ResourcePath, wallpaperStyleValue, tileWallpaperValue, onCompleted);
    }

    /// <summary>
    /// Windows 系统桌面壁纸服务不承载视频播放，静音运行时调整被忽略。
    /// </summary>
    public bool SetVideoWallpaperMuted(bool muted)
    {
        // Returning false tells the caller the setting was not applied.
        return false;
    }

    /// <summary>
    /// Windows 系统桌面壁纸服务不承载视频播放，音量运行时调整被忽略。
    /// </summary>
    public bool SetVideoWallpaperVolume(int volume)
    {
        return false;
    }

    /// <summary>
    /// 通过系统桌面实现恢复到创建壁纸实例前的原始壁纸快照。
    /// </summary>
    public void RestoreAsync(WallpaperServiceSnapshot snapshot, Action<WallpaperServiceResult> onCompleted)
    {
        // A snapshot must carry a path, but its style strings may be blank because
        // TryApplyWallpaperDisplayMode substitutes "10" and "0" for them.
        if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.WallpaperPath))
        {
            onCompleted?.Invoke(new WallpaperServiceResult
            {
                Success = false,
                AppliedWallpaperPath = string.Empty,
                ErrorMessage = "原始壁纸快照无效。",
            });
            return;
        }

        // CreateIfNeeded is called on the calling thread before Task.Run, so it happens before
        // PostResult looks the instance up.
        AIRuntimeDriver.CreateIfNeeded();
        Task.Run(() =>
        {
            // This path does not recheck the file with File.Exists, so a deleted image shows up
            // only as a SystemParametersInfo failure.
            var success = TryRestoreSystemWallpaper(snapshot, out var errorMessage);
            var result = new WallpaperServiceResult
            {
                Success = success,
                AppliedWallpaperPath = snapshot.WallpaperPath,
                ErrorMessage = errorMessage ?? string.Empty,
            };
            PostResult(onCompleted, result);
        });
    }
    /// <summary>
    /// 启动异步系统壁纸应用任务，并把最终结果投递回 AIRuntimeDriver。
    /// </summary>
    private void StartApplyTask(WallpaperApplyRequest request,
                                string wallpaperPath,
                                string wallpaperStyleValue,
                                string tileWallpaperValue,
                                Action<WallpaperServiceResult> onCompleted)
    {
        // Called on the calling thread before the task is queued, in the same way as in
        // RestoreAsync.
        AIRuntimeDriver.CreateIfNeeded();
        Task.Run(() =>
        {
            // This repeats the existence check, which catches a file removed between validation
            // and this pool-thread run. The reported path is request.ResourcePath, the same string
            // ApplyAsync passed as wallpaperPath.
            var success = TryApplySystemWallpaper(wallpaperPath,
                                                  wallpaperStyleValue,
                                                  tileWallpaperValue,
                                                  out var errorMessage);
            var result = new WallpaperServiceResult
            {
                Success = success,
                AppliedWallpaperPath = request.ResourcePath,
                ErrorMessage = errorMessage ?? string.Empty,
            };
            PostResult(onCompleted, result);
        });
    }
    /// <summary>
    /// 尝试把指定图片设置为当前用户的 Windows 桌面壁纸。
    /// </summary>
    private bool TryApplySystemWallpaper(string wallpaperPath,
                                         string wallpaperStyleValue,
                                         string tileWallpaperValue,
                                         out string errorMessage)
    {
        // Order matters: the display mode is written before SystemParametersInfo sets the image,
        // so the new image is shown with the new style. A registry failure returns before the
        // wallpaper changes.
        errorMessage = string.Empty;

        if (!IsSupported)
        {
            errorMessage = "当前平台不支持系统壁纸设置。";
            return false;
        }

        if (string.IsNullOrWhiteSpace(wallpaperPath))
        {
            errorMessage = "壁纸路径不能为空。";
            return false;
        }

        if (!File.Exists(wallpaperPath))
        {
            errorMessage = $"壁纸文件不存在: {wallpaperPath}";
            return false;
        }

        if (!TryApplyWallpaperDisplayMode(wallpaperStyleValue, tileWallpaperValue, out errorMessage))
        {
            return false;
        }

        // uiParam is 0 because the path travels through pvParam. The combined flags evaluate to
        // 0x0001, since both constants hold that same bit.
        if (!SystemParametersInfo(SpiSetDeskWallpaper,
                                  0,
                                  wallpaperPath,
                                  SpifUpdateIniFile | WallpaperApplyFlags))
        {
            errorMessage = wallpaperPath;
            return false;
        }

        return true;
    }

    /// <summary>
    /// 恢复 Windows 壁纸快照中的路径和显示模式。
    /// </summary>
    private bool TryRestoreSystemWallpaper(WallpaperServiceSnapshot snapshot, out string errorMessage)
    {
        errorMessage = string.Empty;

        if (!IsSupported)
        {
            errorMessage = "当前平台不支持系统壁纸设置。";
            return false;
        }

        // The snapshot's style strings are written back first, so a restore brings back both the
        // image and how it was fitted. RestoreAsync rules out a null snapshot before this runs.
        if (!TryApplyWallpaperDisplayMode(snapshot.WallpaperStyleValue, snapshot.TileWallpaperValue, out errorMessage))
        {
            return false;
        }

        if (!SystemParametersInfo(SpiSetDeskWallpaper,
                                  0,
                                  snapshot.WallpaperPath,
                                  SpifUpdateIniFile | WallpaperApplyFlags))
        {
            errorMessage = snapshot.WallpaperPath;
            return false;
        }

        return true;
    }
    /// <summary>
    /// 把壁纸服务异步结果转发到 AIRuntimeDriver 的主线程队列。
    /// </summary>
    private static void PostResult(Action<WallpaperServiceResult> onCompleted, WallpaperServiceResult result)
    {
        // If an instance can be obtained, the callback is handed to its Post. Otherwise it runs at
        // once on the current thread, which for the task callers is a thread-pool thread.
        if (AIRuntimeDriver.TryGetInstance(out var runtimeDriver))
        {
            runtimeDriver.Post(() => onCompleted?.Invoke(result));
            return;
        }

        onCompleted?.Invoke(result);
    }

    /// <summary>
    /// 校验壁纸请求是否足以开始任何后续可能耗时的系统操作。
    /// </summary>
    private WallpaperServiceResult ValidateWallpaperRequest(WallpaperApplyRequest request)
    {
        // A null return means the request passed. Callers forward any non-null result to the
        // callback unchanged.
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

        // A missing file keeps its path in AppliedWallpaperPath so the caller can see which file
        // was absent, while a blank path reports an empty one.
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
#endregion

#region 内部辅助

    /// <summary>
    /// 把标准图片壁纸适配模式转换为 Windows 壁纸显示模式。
    /// </summary>
    private static void ConvertFitModeToWindowsWallpaperStyle(WallpaperFitMode fitMode,
                                                               out string wallpaperStyleValue,
                                                               out string tileWallpaperValue)
    {
        // TileWallpaper defaults to "0" and only Tile sets it to "1". Tile and Center share
        // WallpaperStyle "0" and differ only in this flag.
        tileWallpaperValue = "0";
        switch (fitMode)
        {
            case WallpaperFitMode.Fill:
                wallpaperStyleValue = "10";
                break;
            case WallpaperFitMode.Fit:
                wallpaperStyleValue = "6";
                break;
            case WallpaperFitMode.Stretch:
                wallpaperStyleValue = "2";
                break;
            case WallpaperFitMode.Tile:
                wallpaperStyleValue = "0";
                tileWallpaperValue = "1";
                break;
            case WallpaperFitMode.Center:
                wallpaperStyleValue = "0";
                break;
            case WallpaperFitMode.Span:
                wallpaperStyleValue = "22";
                break;
            // Enum values not listed fall back to the same strings as Fill.
            default:
                wallpaperStyleValue = "10";
                break;
        }
    }

    /// <summary>
    /// 直接通过 advapi32 P/Invoke 写入当前用户的 Windows 壁纸显示模式注册表。
    /// </summary>
    private static bool TryApplyWallpaperDisplayMode(string wallpaperStyleValue,
                                                      string tileWallpaperValue,
                                                      out string errorMessage)
    {
        // Blank inputs are replaced with "10" and "0" before writing. The two writes run in order
        // and || short-circuits, so if the WallpaperStyle write fails, TileWallpaper is not
        // attempted. The key is closed in finally in every outcome, and exceptions become an error
        // message instead of escaping into the task.
        errorMessage = string.Empty;

        try
        {
            if (!TryOpenRegistryKey(DesktopRegistryPath, RegistryAccess.SetValue, out var registryKey))
            {
                errorMessage = "无法打开 Windows 壁纸显示模式注册表。";
                return false;
            }

            try
            {
                if (!TryWriteRegistryString(registryKey,
                                            WallpaperStyleValueName,
                                            string.IsNullOrWhiteSpace(wallpaperStyleValue) ? "10" : wallpaperStyleValue) ||
                    !TryWriteRegistryString(registryKey,
                                            TileWallpaperValueName,
                                            string.IsNullOrWhiteSpace(tileWallpaperValue) ? "0" : tileWallpaperValue))
                {
                    errorMessage = "写入 Windows 壁纸显示模式失败。";
                    return false;
                }
            }
            finally
            {
                RegCloseKey(registryKey);
            }

            return true;
        }
        catch (Exception ex)
        {
            errorMessage = $"写入 Windows 壁纸显示模式失败: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Any failure, whether opening the key or reading the value, yields defaultValue.
    /// </summary>
    private static string ReadRegistryString(string subKeyPath, string valueName, string defaultValue)
    {
        if (!TryOpenRegistryKey(subKeyPath, RegistryAccess.QueryValue, out var registryKey))
        {
            return defaultValue;
        }

        try
        {
            return TryReadRegistryString(registryKey, valueName, out var value) ? value : defaultValue;
        }
        finally
        {
            RegCloseKey(registryKey);
        }
    }

    /// <summary>
    /// Success needs both a zero return (ERROR_SUCCESS) and a non-zero handle. The caller then owns
    /// the handle and must close it with RegCloseKey.
    /// </summary>
    private static bool TryOpenRegistryKey(string subKeyPath, RegistryAccess access, out IntPtr registryKey)
    {
        return RegOpenKeyEx(HKeyCurrentUser, subKeyPath, 0, (int)access, out registryKey) == 0 &&
               registryKey != IntPtr.Zero;
    }

    /// <summary>
    /// Two-call read: the first call, with no buffer, returns the type and the byte size, and only
    /// RegSz or type 2 values with a non-zero size go on. Example: "10" as written by
    /// TryWriteRegistryString reports 6 bytes (two chars plus terminator) and decodes to "10".
    /// </summary>
    private static bool TryReadRegistryString(IntPtr registryKey, string valueName, out string value)
    {
        value = string.Empty;
        var valueType = 0u;
        var valueSize = 0u;
        var queryResult = RegQueryValueEx(registryKey,
                                          valueName,
                                          0,
                                          out valueType,
                                          null,
                                          ref valueSize);
        if (queryResult != 0 || (valueType != RegSz && valueType != 2u) || valueSize == 0)
        {
            return false;
        }

        var data = new byte[valueSize];
        queryResult = RegQueryValueEx(registryKey,
                                      valueName,
                                      0,
                                      out valueType,
                                      data,
                                      ref valueSize);
        // If the value grows between the two calls, this call fails and the method returns false
        // without retrying.
        if (queryResult != 0)
        {
            return false;
        }

        // Data is decoded as UTF-16 with trailing nulls trimmed. An all-null value trims to empty,
        // counts as a failure and sends ReadRegistryString to its default.
        value = Encoding.Unicode.GetString(data).TrimEnd('\0');
        return !string.IsNullOrEmpty(value);
    }

    private static bool TryWriteRegistryString(IntPtr registryKey, string valueName, string value)
    {
        // Example: "10" gives (2 + 1) * 2 = 6 bytes. value must not be null, which
        // TryApplyWallpaperDisplayMode ensures by substituting defaults.
        var byteCount = (value.Length + 1) * sizeof(char);
        return RegSetValueEx(registryKey,
                             valueName,
                             0,
                             RegSz,
                             value,
                             byteCount) == 0;
    }
#endregion
}
