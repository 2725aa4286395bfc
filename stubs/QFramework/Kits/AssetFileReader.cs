// Part of the ResKit stand-in: turns a data file into the asset type asked for. Text, textures,
// sprites and ScriptableObjects go through the engine stand-in's AssetFiles (as Resources does);
// audio clips get their real length from the WAV header or the MP3 frames (nothing is decoded
// or played); a ".prefab" file gives an empty GameObject asset (no prefabs are written), or, where
// the file holds JSON, a blank placeholder built from it: {"components": [{"type": full type name,
// serialized field: value}], "children": [{"name", "localPosition": [x, y, z], "components", "children"}], "blankWidgets": true
// to fill the rest as BlankPrefab fills UIKit's placeholders}, a field (or an array element) that
// refers to an object giving its name: an object of the placeholder, nearest first, else an asset
// found by the index, else a new blank child of that name (an ".asset" ScriptableObject holding
// JSON is filled the same way, with assets only); a ".shader" file the shader of that name; other
// engine object types an instance named after the file.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QFramework
{
    internal static class AssetFileReader
    {
        internal static Object Read(string file, Type type)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            if (typeof(AudioClip).IsAssignableFrom(type)) return ReadAudio(file, name) ?? AssetFiles.Load(file, type);
            if (type == typeof(AssetBundle)) return AssetBundle.Load(file);
            if (type == typeof(GameObject))
            {
                var prefab = new GameObject(name);
                SceneObjects.RemoveRoot(prefab); // an asset, not an object of the scene
                var text = File.ReadAllText(file);
                if (text.Trim().Length == 0) return prefab;
                prefab.mActiveSelf = false; // an asset's components get no messages
                var built = new System.Collections.Generic.List<(Component, JToken)>();
                var json = JObject.Parse(text);
                Build(prefab, json, built);
                foreach (var (component, item) in built) Fields(prefab.transform, component).Populate(item.CreateReader(), component);
                if ((bool?)json["blankWidgets"] == true)
                    foreach (var component in prefab.GetComponentsInChildren<Component>(true))
                        if (!(component is Transform)) BlankPrefab.Fill(component, prefab.transform);
                prefab.mActiveSelf = true;
                return prefab;
            }
            if (typeof(Component).IsAssignableFrom(type)) return null;
            if (type == typeof(Shader)) return Shader.Find(name);
            var asset = AssetFiles.Load(file, type);
            if (asset is ScriptableObject && file.EndsWith(".asset", StringComparison.OrdinalIgnoreCase) && File.ReadAllText(file).Trim().Length > 0)
                Fields(null, null).Populate(new JsonTextReader(new StringReader(File.ReadAllText(file))), asset);
            if (asset != null || type.IsAbstract || type == typeof(Object)) return asset;
            try { asset = (Object)Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return null; }
            asset.name = name;
            return asset;
        }

        // Makes the objects and components first, so that fields may name any object of the placeholder.
        static void Build(GameObject go, JObject json, System.Collections.Generic.List<(Component, JToken)> built)
        {
            foreach (var item in json["components"] ?? new JArray())
            {
                var typeName = (string)item["type"];
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                           ?? throw new FormatException("Unknown component type " + typeName);
                built.Add((go.GetComponent(type) ?? go.AddComponent(type), item));
            }
            foreach (var item in json["children"] ?? new JArray())
            {
                var child = new GameObject((string)item["name"] ?? "GameObject");
                child.transform.SetParent(go.transform, false);
                if (item["localPosition"] is JArray p) child.transform.localPosition = new Vector3((float)p[0], (float)p[1], (float)p[2]);
                Build(child, (JObject)item, built);
            }
        }

        static JsonSerializer Fields(Transform root, Component owner) => JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = SerializedFieldsResolver.Instance, Converters = { new AssetByName { Root = root, Owner = owner } }
        });

        // A reference written as a name: an object of the placeholder (the owner's own object and what is under
        // it first) with its component of that type, added where it lacks it; else the asset of that name; else a
        // new blank child of that name under the owner.
        sealed class AssetByName : JsonConverter
        {
            internal Transform Root;
            internal Component Owner;

            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var name = reader.Value as string;
                if (string.IsNullOrEmpty(name)) return null;
                var node = Root == null ? null : Named(Owner.transform, name) ?? Named(Root, name);
                var data = node == null ? AssetBundleSettings.AssetBundleConfigFile.Find(name, null, objectType) : null;
                if (data != null) return Read(data.FilePath, objectType);
                if (node == null && (Root == null || !typeof(Component).IsAssignableFrom(objectType) && objectType != typeof(GameObject)))
                    throw new FormatException("Missing asset " + name);
                if (node == null)
                {
                    node = new GameObject(name).transform;
                    node.SetParent(Owner.transform, false);
                }
                if (objectType == typeof(GameObject)) return node.gameObject;
                return node.GetComponent(objectType) ?? node.gameObject.AddComponent(objectType == typeof(TMPro.TMP_Text) ? typeof(TMPro.TextMeshProUGUI) : objectType);
            }

            static Transform Named(Transform top, string name)
            {
                var queue = new System.Collections.Generic.Queue<Transform>();
                queue.Enqueue(top);
                while (queue.Count > 0)
                {
                    var node = queue.Dequeue();
                    if (node.name == name) return node;
                    for (int i = 0; i < node.childCount; i++) queue.Enqueue(node.GetChild(i));
                }
                return null;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
        }

        static AudioClip ReadAudio(string file, string name)
        {
            var bytes = File.ReadAllBytes(file);
            int samples, channels, frequency;
            bool known = Path.GetExtension(file).ToLowerInvariant() switch
            {
                ".wav" => WavInfo(bytes, out samples, out channels, out frequency),
                ".mp3" => Mp3Info(bytes, out samples, out channels, out frequency),
                _ => Unknown(out samples, out channels, out frequency),
            };
            return known ? AudioClip.Create(name, Math.Max(1, samples), channels, frequency, false) : null;
        }

        static bool Unknown(out int samples, out int channels, out int frequency)
        {
            samples = channels = frequency = 0;
            return false;
        }

        // RIFF/WAVE: "fmt " gives channels, rate and block size; "data" gives the sample bytes.
        static bool WavInfo(byte[] b, out int samples, out int channels, out int frequency)
        {
            samples = channels = frequency = 0;
            if (b.Length < 12 || Ascii(b, 0) != "RIFF" || Ascii(b, 8) != "WAVE") return false;
            int blockAlign = 0;
            for (int at = 12; at + 8 <= b.Length;)
            {
                string id = Ascii(b, at);
                int size = BitConverter.ToInt32(b, at + 4);
                if (id == "fmt " && at + 24 <= b.Length)
                {
                    channels = BitConverter.ToUInt16(b, at + 10);
                    frequency = BitConverter.ToInt32(b, at + 12);
                    blockAlign = BitConverter.ToUInt16(b, at + 20);
                }
                else if (id == "data" && blockAlign > 0)
                {
                    samples = (int)(Math.Min((long)(uint)size, b.Length - at - 8) / blockAlign);
                    return channels > 0 && frequency > 0;
                }
                if (size < 0) return false;
                at += 8 + size + (size & 1);
            }
            return false;
        }

        static readonly int[,] sBitrates =
        {
            { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 }, // MPEG-1 layer I
            { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },    // MPEG-1 layer II
            { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },     // MPEG-1 layer III
            { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },    // MPEG-2/2.5 layer I
            { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 },         // MPEG-2/2.5 layers II, III
        };

        static readonly int[,] sRates = { { 44100, 48000, 32000 }, { 22050, 24000, 16000 }, { 11025, 12000, 8000 } };

        // Walks the MPEG audio frames (after an ID3v2 tag) and adds up their samples.
        static bool Mp3Info(byte[] b, out int samples, out int channels, out int frequency)
        {
            samples = channels = frequency = 0;
            int at = 0;
            if (b.Length >= 10 && Ascii(b, 0).StartsWith("ID3", StringComparison.Ordinal))
                at = 10 + ((b[6] & 0x7F) << 21 | (b[7] & 0x7F) << 14 | (b[8] & 0x7F) << 7 | (b[9] & 0x7F));
            while (at + 4 <= b.Length)
            {
                if (b[at] != 0xFF || (b[at + 1] & 0xE0) != 0xE0) { at++; continue; }
                int version = (b[at + 1] >> 3) & 3;   // 0: 2.5, 2: 2, 3: 1
                int layer = (b[at + 1] >> 1) & 3;     // 1: III, 2: II, 3: I
                int bitrateIndex = b[at + 2] >> 4;
                int rateIndex = (b[at + 2] >> 2) & 3;
                int padding = (b[at + 2] >> 1) & 1;
                if (version == 1 || layer == 0 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3) { at++; continue; }
                bool mpeg1 = version == 3;
                int rate = sRates[mpeg1 ? 0 : version == 2 ? 1 : 2, rateIndex];
                int row = mpeg1 ? 3 - layer : layer == 3 ? 3 : 4;
                int bitrate = sBitrates[row, bitrateIndex] * 1000;
                int frameSamples = layer == 3 ? 384 : layer == 2 || mpeg1 ? 1152 : 576;
                int length = layer == 3 ? (12 * bitrate / rate + padding) * 4 : frameSamples / 8 * bitrate / rate + padding;
                if (length <= 4) { at++; continue; }
                frequency = rate;
                channels = (b[at + 3] >> 6) == 3 ? 1 : 2;
                samples += frameSamples;
                at += length;
            }
            return samples > 0;
        }

        static string Ascii(byte[] b, int at) => at + 4 <= b.Length ? System.Text.Encoding.ASCII.GetString(b, at, 4) : string.Empty;
    }
}
