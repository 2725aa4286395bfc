// Stand-in for UnityEngine.Application: the data folders come from the host (EngineLoop.ConfigureFolders
// or the OBVI_PERSISTENT_DATA_PATH environment variable), the platform is the real OS, Quit sends
// OnApplicationQuit and quitting, then ends the host's frame loop.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class Application
    {
        static string sPersistent, sStreaming, sCache;
        static readonly object sLogLock = new object();

        public static event Action quitting;
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static string persistentDataPath => Ensure(sPersistent ??= Environment.GetEnvironmentVariable("OBVI_PERSISTENT_DATA_PATH") ?? Path.Combine(Path.GetTempPath(), "obvi-persistent"));
        public static string streamingAssetsPath => Ensure(sStreaming ??= Path.Combine(EngineLoop.AssetsRoot, "StreamingAssets"));
        public static string temporaryCachePath => Ensure(sCache ??= Path.Combine(persistentDataPath, "Cache"));
        public static string dataPath => EngineLoop.AssetsRoot;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        /// <summary>
        /// Unlike Unity, focus never changes here, so this is always true.
        /// </summary>
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static string productName => "ObviTro";
        public static string version => "1.0.0";
        public static string unityVersion => "2022.3.0f1";
        public static bool HasQuit { get; private set; }
        public static string LastOpenedUrl { get; private set; }

        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        internal static void ConfigureFolders(string persistent, string streaming, string cache)
        {
            sPersistent = persistent;
            sStreaming = streaming;
            sCache = cache;
            HasQuit = false;
        }

        static string Ensure(string folder)
        {
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>No browser here: the address is logged and kept in LastOpenedUrl.</summary>
        public static void OpenURL(string url)
        {
            LastOpenedUrl = url;
            Debug.Log("Application.OpenURL: " + url);
        }

        public static void Quit()
        {
            if (HasQuit) return;
            SceneObjects.Quit();
            EngineLoop.Safe(quitting);
            HasQuit = true;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            lock (sLogLock)
            {
                var line = type == LogType.Log ? condition : $"[{type}] {condition}";
                if (type == LogType.Exception) line += Environment.NewLine + stackTrace;
                Console.WriteLine(line);
            }
            try { logMessageReceivedThreaded?.Invoke(condition, stackTrace, type); } catch { }
            // Unity raises logMessageReceived only on the main thread; here it runs on whichever
            // thread logged.
            try { logMessageReceived?.Invoke(condition, stackTrace, type); } catch { }
        }
    }
}
