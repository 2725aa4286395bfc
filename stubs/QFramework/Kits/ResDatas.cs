// Stand-in for QFramework ResKit's asset index (ResDatas, AssetDataGroup, AssetData). There are no
// built AssetBundles: ResKit.Init indexes the real files under the program's data folder
// (EngineLoop.AssetsRoot). An asset's name is its file name without extension; the bundles that
// hold it are its file name with the extension folded in, lower case ("AIBackendConfig.json" ->
// "aibackendconfig_json", as the program's QAssetBundle names are made), and the folders it lies in.
// LoadFromFile reads an index written as JSON: {"AssetDataGroups":[{"Key":..,"AssetDatas":
// [{"AssetName":..,"OwnerBundleName":..,"Path":..}]}]}, paths relative to the index file's folder; a group
// {"Key":..,"Folder":..} instead holds every file of that folder as the data folder's own index does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QFramework
{
    public class AssetData
    {
        internal string AssetName { get; }
        internal string OwnerBundleName { get; }
        internal string FilePath { get; }
        internal string[] Folders { get; }

        internal AssetData(string assetName, string ownerBundleName, string filePath, string[] folders)
        {
            AssetName = assetName;
            OwnerBundleName = ownerBundleName;
            FilePath = filePath;
            Folders = folders ?? Array.Empty<string>();
        }

        internal string Extension => Path.GetExtension(FilePath).ToLowerInvariant();

        internal bool InBundle(string bundle) => Same(OwnerBundleName, bundle) || Folders.Any(f => Same(f, bundle));

        internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public class AssetDataGroup
    {
        internal string Key { get; }
        internal List<AssetData> AssetDatas { get; } = new List<AssetData>();

        internal AssetDataGroup(string key) { Key = key; }
    }

    public class ResDatas
    {
        public const string FileName = "asset_bundle_config.bin";

        public List<AssetDataGroup> AllAssetDataGroups { get; } = new List<AssetDataGroup>();

        internal bool IsAssetsRootIndex { get; private set; }

        public void LoadFromFile(string path)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            var json = JObject.Parse(File.ReadAllText(path));
            foreach (var groupJson in json["AssetDataGroups"] ?? new JArray())
            {
                var group = new AssetDataGroup((string)groupJson["Key"]);
                if (groupJson["Folder"] != null) AddFolder(group, Path.GetFullPath(Path.Combine(folder, (string)groupJson["Folder"])));
                foreach (var assetJson in groupJson["AssetDatas"] ?? new JArray())
                {
                    var file = Path.Combine(folder, (string)assetJson["Path"] ?? string.Empty);
                    group.AssetDatas.Add(new AssetData((string)assetJson["AssetName"] ?? Path.GetFileNameWithoutExtension(file),
                        (string)assetJson["OwnerBundleName"] ?? BundleNameOf(file), file, null));
                }
                AllAssetDataGroups.Add(group);
            }
        }

        public AssetData GetAssetData(ResSearchKeys keys) => keys == null ? null : Find(keys.AssetName, keys.OwnerBundle, keys.AssetType);

        // The file that backs a bundle (relative to the data folder for the folder index), or null.
        public string GetABFileName(string abName)
        {
            var data = All().FirstOrDefault(a => a.InBundle(abName));
            if (data == null) return null;
            return IsAssetsRootIndex ? Path.GetRelativePath(EngineLoop.AssetsRoot, data.FilePath).Replace('\\', '/') : data.FilePath;
        }

        IEnumerable<AssetData> All() => AllAssetDataGroups.SelectMany(g => g.AssetDatas);

        // By asset name (or, failing that, by bundle name given as the asset name) among the files
        // that can become the type; a named bundle only chooses among files of that name.
        internal AssetData Find(string assetName, string bundle, Type type)
        {
            if (string.IsNullOrEmpty(assetName)) return null;
            var byName = All().Where(a => AssetData.Same(a.AssetName, assetName)).ToList();
            if (byName.Count == 0) byName = All().Where(a => AssetData.Same(a.OwnerBundleName, assetName)).ToList();
            var fitting = byName.Where(a => Fits(type, a.Extension)).ToList();
            if (fitting.Count == 0) return null;
            if (!string.IsNullOrEmpty(bundle)) return fitting.FirstOrDefault(a => a.InBundle(bundle)) ?? fitting[0];
            return fitting[0];
        }

        internal static ResDatas IndexAssetsRoot()
        {
            var datas = new ResDatas { IsAssetsRootIndex = true };
            var group = new AssetDataGroup("local");
            datas.AllAssetDataGroups.Add(group);
            AddFolder(group, EngineLoop.AssetsRoot);
            return datas;
        }

        static void AddFolder(AssetDataGroup group, string root)
        {
            if (!Directory.Exists(root)) return;
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
                var folders = relative.Split('/');
                if (folders.Any(f => AssetData.Same(f, "StreamingAssets"))) continue; // plain files, not assets
                group.AssetDatas.Add(new AssetData(Path.GetFileNameWithoutExtension(file), BundleNameOf(file), file, folders.Take(folders.Length - 1).ToArray()));
            }
        }

        static string BundleNameOf(string file)
        {
            var ext = Path.GetExtension(file);
            var stem = Path.GetFileNameWithoutExtension(file);
            return (string.IsNullOrEmpty(ext) ? stem : stem + "_" + ext.TrimStart('.')).ToLowerInvariant();
        }

        static readonly string[] sText = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".fnt" };
        static readonly string[] sImage = { ".png", ".jpg", ".jpeg", ".tga", ".bmp" };
        static readonly string[] sAudio = { ".wav", ".mp3", ".ogg", ".aif", ".aiff" };

        internal static bool Fits(Type type, string ext)
        {
            if (type == null || type == typeof(Object)) return true;
            if (typeof(TextAsset).IsAssignableFrom(type)) return sText.Contains(ext);
            if (typeof(Texture).IsAssignableFrom(type) || typeof(Sprite).IsAssignableFrom(type)) return sImage.Contains(ext);
            if (typeof(AudioClip).IsAssignableFrom(type)) return sAudio.Contains(ext);
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type)) return ext == ".prefab";
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return ext == ".asset" || ext == ".json";
            switch (type.Name)
            {
                case "Shader": return ext == ".shader";
                case "Material": return ext == ".mat";
                case "Font": return ext == ".ttf" || ext == ".otf";
                default: return true;
            }
        }
    }
}
