/*
 * Polls Unity's microphone list on the runtime driver and reports the device treated as the system
 * default whenever it changes. Each monitoring loop is tied to a version number. Starting bumps
 * the version and runs a new loop, and stopping or disposing bumps it again, so an older loop ends
 * at its next check.
 */
using System;
using System.Collections;
using UnityEngine;

public readonly struct AIMicrophoneState
{
    public AIMicrophoneState(string activeDeviceName)
    {
        ActiveDeviceName = activeDeviceName;
    }

    public string ActiveDeviceName { get; }
    /// <summary>
    /// True whenever a device name was resolved, which happens when at least one microphone is
    /// listed.
    /// </summary>
    public bool HasAvailableDevices => !string.IsNullOrEmpty(ActiveDeviceName);
}

internal sealed class SystemMicrophoneService : IDisposable
{
    private readonly Action<AIMicrophoneState> mOnSnapshotChanged;
    private int mMonitorVersion;
    /// <summary>
    /// Starts empty, so the first poll reports a device if one exists. It is kept across stop and
    /// start, so a restart does not repeat an unchanged device.
    /// </summary>
    private string mLastActiveDeviceName = string.Empty;

    public SystemMicrophoneService(Action<AIMicrophoneState> onSnapshotChanged)
    {
        mOnSnapshotChanged = onSnapshotChanged;
    }

    public void StartMonitoring(float intervalSeconds = 1f)
    {
        AIRuntimeDriver.CreateIfNeeded();
        int version = ++mMonitorVersion;
        // Calling this again supersedes the running loop instead of adding a second one.
        AIRuntimeDriver.Instance.Run(MonitorChanges(version, intervalSeconds));
    }

    public void StopMonitoring()
    {
        mMonitorVersion++;
    }

    public AIMicrophoneState GetSnapshot()
    {
        string[] availableDevices = GetAvailableMicrophoneDevices();
        return new AIMicrophoneState(
            SystemDefaultResolver.ResolveSystemDefaultDeviceName(availableDevices));
    }

    public void Dispose()
    {
        StopMonitoring();
    }

    private IEnumerator MonitorChanges(int version, float intervalSeconds)
    {
        // Intervals below 0.2 s are raised, so 0.05 polls every 0.2 s. The wait uses real time, so
        // the time scale does not change the polling rate.
        float waitSeconds = Mathf.Max(0.2f, intervalSeconds);
        // The version check runs only between waits, so a stopped loop may finish its current wait
        // before ending.
        while (version == mMonitorVersion && !AIRuntimeDriver.IsShuttingDown)
        {
            AIMicrophoneState snapshot = GetSnapshot();
            // A null name compares as empty, so losing every device after having one reports a
            // state with no device.
            if (!string.Equals(snapshot.ActiveDeviceName ?? string.Empty, mLastActiveDeviceName, StringComparison.Ordinal))
            {
                mLastActiveDeviceName = snapshot.ActiveDeviceName ?? string.Empty;
                mOnSnapshotChanged?.Invoke(snapshot);
            }

            yield return new WaitForSecondsRealtime(waitSeconds);
        }
    }

    private string[] GetAvailableMicrophoneDevices()
    {
        string[] devices = Microphone.devices;
        // The list is cloned, or replaced by an empty array when null.
        return devices != null ? (string[])devices.Clone() : Array.Empty<string>();
    }

    private static class SystemDefaultResolver
    {
        public static string ResolveSystemDefaultDeviceName(string[] availableDevices)
        {
            if (availableDevices == null || availableDevices.Length == 0)
            {
                return null;
            }

            // Unity 的 Microphone.devices 没有显式暴露 Windows 默认设备标记。
            // 运行时选择 [0] 参表示使用系统默认输入设备；业务层不再选择其他设备。
            return availableDevices[0];
        }
    }
}
