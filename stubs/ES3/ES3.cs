// Stand-in for Easy Save 3 (ES3, ES3Settings): keys saved to a readable JSON file (Newtonsoft.Json) under
// Application.persistentDataPath; each entry keeps its value and the saved type, as Easy Save's own format.
// Encryption settings are kept as set, but the file itself is written as plain JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class ES3Settings
{
    public ES3Settings(string path = null)
    {
        if (!string.IsNullOrEmpty(path)) this.path = path;
    }

    /// <summary>File path; a relative path is under Application.persistentDataPath.</summary>
    public string path = "SaveFile.es3";
    public ES3.Location location = ES3.Location.File;
    public ES3.EncryptionType encryptionType = ES3.EncryptionType.None;
    public string encryptionPassword = "password";

    internal string FullPath => Path.IsPathRooted(path) ? path : Path.Combine(Application.persistentDataPath, path);
}

public static class ES3
{
    public enum Location { File }
    public enum EncryptionType { None, AES }

    static readonly object sLock = new object();
    static readonly JsonSerializer sSerializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        TypeNameHandling = TypeNameHandling.Auto,
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
    });

    public static void Save<T>(string key, T value) => Save(key, value, new ES3Settings());
    public static void Save<T>(string key, T value, string filePath) => Save(key, value, new ES3Settings(filePath));

    public static void Save<T>(string key, T value, ES3Settings settings)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));
        var type = value == null ? typeof(T) : value.GetType();
        var entry = new JObject
        {
            ["__type"] = type.FullName + "," + type.Assembly.GetName().Name,
            ["value"] = value == null ? JValue.CreateNull() : JToken.FromObject(value, sSerializer),
        };
        lock (sLock)
        {
            var file = Read(settings) ?? new JObject();
            file[key] = entry;
            Write(settings, file);
        }
    }

    public static T Load<T>(string key) => Load<T>(key, new ES3Settings());
    public static T Load<T>(string key, T defaultValue) => Load(key, defaultValue, new ES3Settings());
    public static T Load<T>(string key, string filePath, T defaultValue) => Load(key, defaultValue, new ES3Settings(filePath));

    public static T Load<T>(string key, ES3Settings settings)
    {
        var file = ReadLocked(settings);
        if (file == null) throw new FileNotFoundException("File \"" + settings.FullPath + "\" could not be found.", settings.FullPath);
        if (!(file[key] is JObject entry)) throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + settings.path + "\".");
        return Convert<T>(entry);
    }

    public static T Load<T>(string key, T defaultValue, ES3Settings settings)
    {
        var file = ReadLocked(settings);
        return file != null && file[key] is JObject entry ? Convert<T>(entry) : defaultValue;
    }

    public static bool KeyExists(string key) => KeyExists(key, new ES3Settings());
    public static bool KeyExists(string key, string filePath) => KeyExists(key, new ES3Settings(filePath));
    public static bool KeyExists(string key, ES3Settings settings) => ReadLocked(settings)?[key] is JObject;

    public static void DeleteKey(string key) => DeleteKey(key, new ES3Settings());
    public static void DeleteKey(string key, string filePath) => DeleteKey(key, new ES3Settings(filePath));

    public static void DeleteKey(string key, ES3Settings settings)
    {
        lock (sLock)
        {
            var file = Read(settings);
            if (file != null && file.Remove(key)) Write(settings, file);
        }
    }

    public static string[] GetKeys() => GetKeys(new ES3Settings());
    public static string[] GetKeys(string filePath) => GetKeys(new ES3Settings(filePath));

    public static string[] GetKeys(ES3Settings settings)
    {
        var file = ReadLocked(settings);
        if (file == null) throw new FileNotFoundException("File \"" + settings.FullPath + "\" could not be found.", settings.FullPath);
        return file.Properties().Select(p => p.Name).ToArray();
    }

    public static bool FileExists() => FileExists(new ES3Settings());
    public static bool FileExists(string filePath) => FileExists(new ES3Settings(filePath));
    public static bool FileExists(ES3Settings settings) => File.Exists(settings.FullPath);

    public static void DeleteFile() => DeleteFile(new ES3Settings());
    public static void DeleteFile(string filePath) => DeleteFile(new ES3Settings(filePath));

    public static void DeleteFile(ES3Settings settings)
    {
        lock (sLock)
        {
            if (File.Exists(settings.FullPath)) File.Delete(settings.FullPath);
        }
    }

    static T Convert<T>(JObject entry)
    {
        var value = entry["value"];
        if (value == null || value.Type == JTokenType.Null) return default;
        var stored = entry["__type"]?.Type == JTokenType.String ? Type.GetType((string)entry["__type"], false) : null;
        var target = stored != null && typeof(T).IsAssignableFrom(stored) ? stored : typeof(T);
        return (T)value.ToObject(target, sSerializer);
    }

    static JObject ReadLocked(ES3Settings settings)
    {
        lock (sLock) return Read(settings);
    }

    static JObject Read(ES3Settings settings)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        var fullPath = settings.FullPath;
        if (!File.Exists(fullPath)) return null;
        var text = File.ReadAllText(fullPath);
        return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
    }

    static void Write(ES3Settings settings, JObject file)
    {
        var fullPath = settings.FullPath;
        var folder = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        var temp = fullPath + ".tmp";
        File.WriteAllText(temp, file.ToString(Formatting.Indented));
        File.Move(temp, fullPath, true);
    }
}
