// Stand-in for UnityEngine's asset types and Resources: TextAsset, ScriptableObject and
// Resources.Load, reading real files from the program's data folder (EngineLoop.AssetsRoot).
// AssetFiles turns a file into the asset type asked for; ResKit's stand-in uses it too, and builds
// the prefab placeholders that Resources.Load gives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] mBytes;

        public TextAsset() : this(string.Empty) { }

        public TextAsset(string text) { mBytes = Encoding.UTF8.GetBytes(text ?? string.Empty); }

        internal TextAsset(byte[] bytes) { mBytes = bytes ?? Array.Empty<byte>(); }

        public string text => Encoding.UTF8.GetString(mBytes).TrimStart('\uFEFF');

        public byte[] bytes => mBytes;


        public override string ToString() => text;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = string.Empty;
            SceneObjects.Send(instance, "Awake");
            SceneObjects.Send(instance, "OnEnable");
            return instance;
        }
    }

    public sealed class ResourceRequest : AsyncOperation
    {
        public Object asset { get; }

        internal ResourceRequest(Object loaded)
        {
            asset = loaded;
            EngineLoop.Post(SetDone);
        }
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            var file = AssetFiles.FindInResources(path);
            if (file == null) return null;
            // A prefab placeholder (or a component on it) is built as the ResKit stand-in builds it.
            if (file.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase) &&
                (systemTypeInstance == typeof(GameObject) || typeof(Component).IsAssignableFrom(systemTypeInstance)))
            {
                var prefab = (GameObject)QFramework.AssetFileReader.Read(file, typeof(GameObject));
                return systemTypeInstance == typeof(GameObject) ? prefab : prefab.GetComponent(systemTypeInstance);
            }
            return AssetFiles.Load(file, systemTypeInstance);
        }

        /// <summary>
        /// Unlike Unity, the file is read during this call; only SetDone is handed to
        /// EngineLoop.Post.
        /// </summary>
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest(Load<T>(path));

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => SceneObjects.FindAll(typeof(T), true).OfType<T>().ToArray();
    }

    internal static class AssetFiles
    {
        /// <summary>A file under a Resources folder whose path without extension is the given path.</summary>
        internal static string FindInResources(string path)
        {
            var root = EngineLoop.AssetsRoot;
            if (string.IsNullOrEmpty(path) || !Directory.Exists(root)) return null;
            string wanted = path.Replace('\\', '/').Trim('/');
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
                int at = relative.IndexOf("Resources/", StringComparison.Ordinal);
                if (at < 0 || file.EndsWith(".meta")) continue;
                var inResources = relative.Substring(at + "Resources/".Length);
                var withoutExtension = Path.ChangeExtension(inResources, null);
                if (string.Equals(withoutExtension, wanted, StringComparison.OrdinalIgnoreCase)) return file;
            }
            return null;
        }

        /// <summary>Reads a file as the asset type asked for; null where no such asset can be made.</summary>
        internal static Object Load(string file, Type type)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            Object asset;
            if (type == null || type == typeof(Object) || typeof(TextAsset).IsAssignableFrom(type))
                asset = new TextAsset(File.ReadAllBytes(file));
            else if (type == typeof(Texture2D) || type == typeof(Texture))
                asset = LoadTexture(file);
            else if (type == typeof(Sprite))
            {
                var texture = LoadTexture(file);
                // Unlike Unity's import settings, the sprite always covers the whole texture with
                // its pivot at the centre.
                asset = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var so = ScriptableObject.CreateInstance(type);
                var text = File.ReadAllText(file);
                // Only JSON text fills fields; any other file, such as a Unity .asset, leaves the
                // defaults from CreateInstance.
                if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && text.Trim().Length > 0)
                    JsonConvert.PopulateObject(text, so, new JsonSerializerSettings { ContractResolver = SerializedFieldsResolver.Instance });
                asset = so;
            }
            else if (type == typeof(AudioClip))
                asset = AudioClip.Create(name, 1, 1, 44100, false);
            else
                return null;
            asset.name = name;
            return asset;
        }

        static Texture2D LoadTexture(string file)
        {
            var texture = new Texture2D(2, 2);
            texture.LoadImage(File.ReadAllBytes(file));
            texture.name = Path.GetFileNameWithoutExtension(file);
            return texture;
        }
    }

    /// <summary>Reads and writes the fields Unity serializes: public fields and [SerializeField] private ones.</summary>
    internal sealed class SerializedFieldsResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
    {
        internal static readonly SerializedFieldsResolver Instance = new SerializedFieldsResolver();

        protected override List<System.Reflection.MemberInfo> GetSerializableMembers(Type objectType)
        {
            var members = new List<System.Reflection.MemberInfo>();
            for (var t = objectType; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized) continue;
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) members.Add(f);
                }
            }
            return members;
        }

        protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            property.Readable = true;
            property.Writable = true;
            return property;
        }
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Stand-in for UnityEngine.AssetBundle: assets are read from plain files here, so a bundle only carries scenes. A bundle
    /// file (loaded through ResKit by its name) lists the scene paths it holds, one a line; SceneManager opens those.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        static readonly List<AssetBundle> sLoaded = new List<AssetBundle>();
        string[] mScenePaths = Array.Empty<string>();

        public static AssetBundle[] GetAllLoadedAssetBundles() => sLoaded.ToArray();

        internal static AssetBundle Load(string file)
        {
            var bundle = new AssetBundle { name = Path.GetFileName(file) };
            bundle.mScenePaths = File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            sLoaded.Add(bundle);
            return bundle;
        }

        internal static bool HoldsScene(string sceneName) =>
            sLoaded.Any(b => b.mScenePaths.Any(p => p == sceneName || Path.GetFileNameWithoutExtension(p) == sceneName));

        internal static void UnloadAll() => sLoaded.Clear();
    }
}
