using System;

/// <summary>
/// The device id sent with login, refresh, the realtime socket and child programs. It is a random
/// GUID made on first use and kept in the setting storage, so it stays the same across runs and
/// says nothing about the hardware.
/// </summary>
public static class DeviceIdentityUtility
{
    /// <summary>
    /// Without a storage there is nothing to keep the id in, so an empty string is returned and the
    /// callers leave the device id out.
    /// </summary>
    public static string GetStableDeviceId(ISettingStorage storage)
    {
        if (storage == null) return string.Empty;
        var deviceId = storage.Load(SaveKeyDefine.Device_StableDeviceId, string.Empty);
        if (!string.IsNullOrWhiteSpace(deviceId)) return deviceId;
        deviceId = Guid.NewGuid().ToString("D");
        storage.Save(SaveKeyDefine.Device_StableDeviceId, deviceId);
        return deviceId;
    }
}
