using System;
using UnityEngine;

/// <summary>
/// Settings kept under string keys in one Easy Save file. Reads never throw: a missing or unreadable
/// value returns the caller's default. Save and DeleteKey let Easy Save's exceptions through;
/// TrySave reports them as false instead.
/// </summary>
public sealed class ES3SettingStorage : ISettingStorage, IDurableSettingStorage
{
    private readonly ES3Settings mSettings;

    /// <summary>
    /// A relative file name is resolved by Easy Save under Application.persistentDataPath. The
    /// default ES3Settings of the project (encryption included) apply to the file.
    /// </summary>
    public ES3SettingStorage(string fileName)
    {
        mSettings = new ES3Settings(fileName);
    }

    public bool HasKey(string key)
    {
        try
        {
            return ES3.KeyExists(key, mSettings);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[Settings] Cannot read " + mSettings.path + ": " + exception.Message);
            return false;
        }
    }

    public T Load<T>(string key, T defaultValue = default)
    {
        try
        {
            return ES3.Load(key, defaultValue, mSettings);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[Settings] Cannot read " + key + " from " + mSettings.path + ": " + exception.Message);
            return defaultValue;
        }
    }

    public void Save<T>(string key, T value)
    {
        ES3.Save(key, value, mSettings);
    }

    public void DeleteKey(string key)
    {
        ES3.DeleteKey(key, mSettings);
    }

    public bool TrySave<T>(string key, T value)
    {
        try
        {
            ES3.Save(key, value, mSettings);
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[Settings] Cannot save " + key + " to " + mSettings.path + ": " + exception.Message);
            return false;
        }
    }
}
