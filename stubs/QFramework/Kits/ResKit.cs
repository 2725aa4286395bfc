// Stand-in for QFramework's ResKit (ResKit, ResLoader, IRes, ResSearchKeys, AssetBundleSettings,
// AssetBundlePathHelper): loads real files by asset name through the ResDatas index of the data
// folder and turns them into the type asked for. Loaded assets are shared between loaders while
// any loader holds them. A name missing from the index logs an error and gives null, as ResKit does;
// Add2Load of a missing name never calls its listener.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QFramework
{
    public static class ResKit
    {
        public static void Init() => AssetBundleSettings.Reindex();
    }

    public static class AssetBundleSettings
    {
        static ResDatas sConfigFile;

        /// <summary>
        /// Loading in this stub never reads this flag, since every file comes from the data-folder
        /// index, so setting it changes nothing; in ResKit it chooses whether bundles load from
        /// StreamingAssets or from the persistent data path.
        /// </summary>
        public static bool LoadAssetResFromStreamingAssetsPath { get; set; } = true;

        public static ResDatas AssetBundleConfigFile
        {
            get => sConfigFile ??= ResDatas.IndexAssetsRoot();
            set => sConfigFile = value;
        }

        // Re-reads the data folder unless an index file was loaded in its place.
        internal static void Reindex()
        {
            if (sConfigFile == null || sConfigFile.IsAssetsRootIndex) sConfigFile = ResDatas.IndexAssetsRoot();
        }
    }

    public static class AssetBundlePathHelper
    {
        public static string GetPlatformName()
        {
            var platform = Application.platform.ToString();
            if (platform.StartsWith("Windows", StringComparison.Ordinal)) return "Windows";
            if (platform.StartsWith("OSX", StringComparison.Ordinal)) return "OSX";
            if (platform.StartsWith("Linux", StringComparison.Ordinal)) return "Linux";
            if (platform == "IPhonePlayer") return "iOS";
            if (platform == "WebGLPlayer") return "WebGL";
            return platform;
        }
    }

    public interface IRes
    {
        Object Asset { get; }
    }

    public class ResSearchKeys
    {
        static readonly Stack<ResSearchKeys> sPool = new Stack<ResSearchKeys>();

        internal string AssetName { get; private set; }
        internal string OwnerBundle { get; private set; }
        internal Type AssetType { get; private set; }

        public static ResSearchKeys Allocate(string assetName, string ownerBundleName = null, Type assetType = null)
        {
            var keys = sPool.Count > 0 ? sPool.Pop() : new ResSearchKeys();
            keys.AssetName = assetName;
            keys.OwnerBundle = ownerBundleName;
            keys.AssetType = assetType;
            return keys;
        }

        public void Recycle2Cache()
        {
            AssetName = null;
            OwnerBundle = null;
            AssetType = null;
            if (!sPool.Contains(this)) sPool.Push(this);
        }
    }

    public class ResLoader
    {
        sealed class Res : IRes
        {
            public Object Asset { get; set; }
            public int RefCount;
            public (string, Type) Key;
        }

        sealed class Pending
        {
            public string AssetName;
            public string OwnerBundle;
            public Type AssetType;
            public Action<bool, IRes> Listener;
        }

        static readonly Stack<ResLoader> sPool = new Stack<ResLoader>();
        static readonly Dictionary<(string, Type), Res> sLoaded = new Dictionary<(string, Type), Res>();

        readonly List<Res> mHeld = new List<Res>();
        readonly List<Pending> mPending = new List<Pending>();
        int mGeneration;
        bool mRecycled;

        public static ResLoader Allocate()
        {
            var loader = sPool.Count > 0 ? sPool.Pop() : new ResLoader();
            loader.mRecycled = false;
            return loader;
        }

        public T LoadSync<T>(string assetName) where T : Object => LoadSync<T>(null, assetName);

        public T LoadSync<T>(string ownerBundle, string assetName) where T : Object
        {
            var data = FindOrLog(assetName, ownerBundle, typeof(T));
            return data == null ? null : Load(data, assetName, typeof(T))?.Asset as T;
        }

        public void Add2Load(ResSearchKeys resSearchKeys, Action<bool, IRes> listener = null, bool lastOrder = true)
            => Queue(resSearchKeys.AssetName, resSearchKeys.OwnerBundle, resSearchKeys.AssetType, listener, lastOrder);

        public void Add2Load<T>(string assetName, Action<bool, IRes> listener = null, bool lastOrder = true) where T : Object
            => Queue(assetName, null, typeof(T), listener, lastOrder);

        // Loads everything queued on the frame loop, calls each listener, then the given one.
        public void LoadAsync(Action listener = null)
        {
            var batch = mPending.ToArray();
            mPending.Clear();
            int generation = mGeneration;
            EngineLoop.Post(() =>
            {
                if (generation != mGeneration) return;
                foreach (var item in batch)
                {
                    var data = AssetBundleSettings.AssetBundleConfigFile.Find(item.AssetName, item.OwnerBundle, item.AssetType);
                    var res = data == null ? null : Load(data, item.AssetName, item.AssetType);
                    Call(() => item.Listener?.Invoke(res != null, res));
                    if (generation != mGeneration) return;
                }
                Call(listener);
            });
        }

        public void Recycle2Cache()
        {
            if (mRecycled) return;
            ReleaseHeld();
            mRecycled = true;
            sPool.Push(this);
        }

        void ReleaseHeld()
        {
            mGeneration++;
            mPending.Clear();
            foreach (var res in mHeld)
                if (--res.RefCount <= 0 && sLoaded.TryGetValue(res.Key, out var current) && current == res) sLoaded.Remove(res.Key);
            mHeld.Clear();
        }

        void Queue(string assetName, string ownerBundle, Type type, Action<bool, IRes> listener, bool lastOrder)
        {
            if (FindOrLog(assetName, ownerBundle, type) == null) return;
            var item = new Pending { AssetName = assetName, OwnerBundle = ownerBundle, AssetType = type, Listener = listener };
            if (lastOrder) mPending.Add(item);
            else mPending.Insert(0, item);
        }

        static AssetData FindOrLog(string assetName, string ownerBundle, Type type)
        {
            var data = AssetBundleSettings.AssetBundleConfigFile.Find(assetName, ownerBundle, type);
            if (data == null)
                Debug.LogError($"[ResKit] Res not found: asset \"{assetName}\"{(string.IsNullOrEmpty(ownerBundle) ? "" : " in bundle \"" + ownerBundle + "\"")} of type {type?.Name ?? "any"}");
            return data;
        }

        Res Load(AssetData data, string assetName, Type type)
        {
            var key = (data.FilePath, type ?? typeof(Object));
            if (!sLoaded.TryGetValue(key, out var res) || res.Asset == null)
            {
                Object asset;
                try { asset = AssetFileReader.Read(data.FilePath, type ?? typeof(Object)); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException || e is Newtonsoft.Json.JsonException)
                {
                    Debug.LogError($"[ResKit] Failed to load \"{assetName}\" from {data.FilePath}: {e.Message}");
                    return null;
                }
                if (asset == null) return null;
                res = new Res { Asset = asset, Key = key };
                sLoaded[key] = res;
            }
            if (!mHeld.Contains(res))
            {
                mHeld.Add(res);
                res.RefCount++;
            }
            return res;
        }

        static void Call(Action action)
        {
            if (action == null) return;
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
