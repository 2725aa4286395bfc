// Stand-in for the Unity engine's player loop: the one documented way for a host to run frames.
// A frame sends pending Awake/OnEnable, Start, Update, coroutines, LateUpdate, LateTick (tweens),
// queued callbacks (web requests, sockets, awaited continuations) and pending OnDestroy.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly ConcurrentQueue<Action> sPosted = new ConcurrentQueue<Action>();
        static readonly FrameSynchronizationContext sContext = new FrameSynchronizationContext();
        static string sAssetsRoot;

        /// <summary>Runs after LateUpdate every frame (tweens, list views).</summary>
        public static event Action LateTick;

        /// <summary>Queues work that runs on the frame loop; safe from any thread.</summary>
        public static void Post(Action action)
        {
            if (action != null) sPosted.Enqueue(action);
        }

        /// <summary>The folder that holds the program's data files (001_QFramework/Assets).</summary>
        public static string AssetsRoot
        {
            get => sAssetsRoot ??= FindAssetsRoot();
            set => sAssetsRoot = value;
        }

        /// <summary>The thread that runs frames, as Unity's main thread.</summary>
        public static int MainThreadId { get; private set; } = -1;

        /// <summary>Sets the folders that Application reports: persistent data, streaming assets, cache.</summary>
        public static void ConfigureFolders(string persistentDataPath, string streamingAssetsPath = null, string temporaryCachePath = null)
        {
            Application.ConfigureFolders(persistentDataPath, streamingAssetsPath, temporaryCachePath);
        }

        /// <summary>Installs the frame loop's synchronization context on the calling thread.</summary>
        public static void Install()
        {
            MainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(sContext);
        }

        /// <summary>Runs one frame.</summary>
        public static void RunFrame()
        {
            Install();
            Time.BeginFrame();
            SceneObjects.SendPendingStarts();
            SceneObjects.SendUpdate();
            Coroutines.Step();
            SceneObjects.SendLateUpdate();
            Safe(LateTick);
            int count = sPosted.Count;
            for (int i = 0; i < count && sPosted.TryDequeue(out var action); i++) Safe(action);
            SceneObjects.FlushDestroyed();
            Coroutines.StepEndOfFrame();
        }

        /// <summary>Unloads the scene: destroys every object (OnDisable, OnDestroy) and drops queued work, so a host or test can start again.</summary>
        public static void Reset()
        {
            Install();
            foreach (var root in SceneObjects.Roots()) SceneObjects.DestroyNow(root);
            SceneObjects.FlushDestroyed();
            while (sPosted.TryDequeue(out _)) { }
            SceneManagement.SceneManager.Reset();
            AssetBundle.UnloadAll();
        }

        /// <summary>Runs frames about every 16 ms until the time passes, Application.Quit is called or the condition holds.</summary>
        public static bool RunFor(double seconds, Func<bool> until = null)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline && !Application.HasQuit)
            {
                RunFrame();
                if (until != null && until()) return true;
                Thread.Sleep(16);
            }
            return false;
        }

        internal static void Safe(Action action)
        {
            if (action == null) return;
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static string FindAssetsRoot()
        {
            var env = Environment.GetEnvironmentVariable("OBVI_ASSETS_ROOT");
            if (!string.IsNullOrEmpty(env)) return env;
            foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    var candidate = Path.Combine(dir.FullName, "001_QFramework", "Assets");
                    if (Directory.Exists(candidate)) return candidate;
                }
            }
            return Path.Combine(Directory.GetCurrentDirectory(), "Assets");
        }

        sealed class FrameSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => EngineLoop.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread.ManagedThreadId == MainThreadId) d(state);
                else
                {
                    using var done = new ManualResetEventSlim();
                    EngineLoop.Post(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
