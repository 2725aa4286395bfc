// Stand-in for UnityEngine.PlayerPrefs: int, float and string keys kept in a JSON file
// (persistentDataPath/PlayerPrefs.json), read on first use and again when persistentDataPath changes;
// every change is written through at once.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.json";
        /// <summary>
        /// The lock lets any thread call these methods; Unity's PlayerPrefs throws when called off
        /// the main thread.
        /// </summary>
        static readonly object sLock = new object();
        static Dictionary<string, object> sValues;
        static string sFolder;

        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (sLock) return Values().TryGetValue(key, out var value) && value is int number ? number : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            lock (sLock) return Values().TryGetValue(key, out var value) && value is float number ? number : defaultValue;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            lock (sLock) return Values().TryGetValue(key, out var value) && value is string text ? text : defaultValue;
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);

        public static bool HasKey(string key)
        {
            lock (sLock) return key != null && Values().ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            lock (sLock)
            {
                if (key != null && Values().Remove(key)) Write();
            }
        }

        public static void Save()
        {
            lock (sLock) Write();
        }

        static void Set(string key, object value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (sLock)
            {
                Values()[key] = value;
                Write();
            }
        }

        static Dictionary<string, object> Values()
        {
            var folder = Application.persistentDataPath;
            if (sValues != null && folder == sFolder) return sValues;
            sFolder = folder;
            sValues = new Dictionary<string, object>();
            var path = Path.Combine(folder, FileName);
            if (!File.Exists(path)) return sValues;
            try
            {
                foreach (var pair in JObject.Parse(File.ReadAllText(path)))
                {
                    switch (pair.Value?.Type)
                    {
                        case JTokenType.Integer: sValues[pair.Key] = (int)pair.Value; break;
                        case JTokenType.Float: sValues[pair.Key] = (float)pair.Value; break;
                        case JTokenType.String: sValues[pair.Key] = (string)pair.Value; break;
                    }
                }
            }
            catch (JsonException e)
            {
                Debug.LogWarning("PlayerPrefs: " + path + " could not be read: " + e.Message);
            }
            return sValues;
        }

        static void Write()
        {
            var values = Values();
            var file = new JObject();
            // Newtonsoft writes a float with a fraction ("1.0"), so it reads back as a float, not an int.
            foreach (var pair in values) file[pair.Key] = JToken.FromObject(pair.Value);
            Directory.CreateDirectory(sFolder);
            var path = Path.Combine(sFolder, FileName);
            File.WriteAllText(path + ".tmp", file.ToString(Formatting.Indented));
            File.Move(path + ".tmp", path, true);
        }
    }
}
