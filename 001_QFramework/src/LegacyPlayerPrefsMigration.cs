using System;
using UnityEngine;

/// <summary>
/// Keys that older builds wrote to PlayerPrefs now live in the setting storage. A read looks in
/// the storage first; a key found only in PlayerPrefs is copied over and, once the copy is saved,
/// deleted from PlayerPrefs, so each value moves once and the storage stays the only source.
/// </summary>
public static class LegacyPlayerPrefsMigration
{
    public static int LoadInt(ISettingStorage storage, string key, int defaultValue)
    {
        if (storage != null && storage.HasKey(key)) return storage.Load(key, defaultValue);
        if (!PlayerPrefs.HasKey(key)) return defaultValue;
        var value = PlayerPrefs.GetInt(key, defaultValue);
        TrySave(storage, key, value);
        return value;
    }

    public static string LoadString(ISettingStorage storage, string key, string defaultValue)
    {
        if (storage != null && storage.HasKey(key)) return storage.Load(key, defaultValue);
        if (!PlayerPrefs.HasKey(key)) return defaultValue;
        var value = PlayerPrefs.GetString(key, defaultValue);
        TrySave(storage, key, value);
        return value;
    }

    public static bool TrySave(ISettingStorage storage, string key, int value) => Save(storage, key, value);

    public static bool TrySave(ISettingStorage storage, string key, string value) => Save(storage, key, value);

    /// <summary>
    /// Reports whether the value is stored. A leftover PlayerPrefs copy is removed only after a
    /// successful save, so it can never come back over a newer value.
    /// </summary>
    private static bool Save<T>(ISettingStorage storage, string key, T value)
    {
        if (storage == null) return false;
        bool saved;
        if (storage is IDurableSettingStorage durable)
        {
            saved = durable.TrySave(key, value);
        }
        else
        {
            try
            {
                storage.Save(key, value);
                saved = true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Settings] Cannot save " + key + ": " + exception.Message);
                saved = false;
            }
        }

        if (saved && PlayerPrefs.HasKey(key))
        {
            PlayerPrefs.DeleteKey(key);
            PlayerPrefs.Save();
        }
        return saved;
    }
}
