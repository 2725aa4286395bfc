// Stand-in for TMPro's TMP_FontAsset (a ScriptableObject holding face metrics, a material and
// fallbacks; no glyph atlas) and TextCore's FaceInfo.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string styleName { get; set; }
        public float pointSize { get; set; }
        public float scale { get; set; }
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
    }
}

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public UnityEngine.TextCore.FaceInfo faceInfo { get; set; }

        public List<TMP_FontAsset> fallbackFontAssetTable;

        // Rebuilds the lookup tables in TMP; here there are no glyph tables to rebuild.
        public void ReadFontAssetDefinition() { }
    }

    public static class TMP_MaterialManager
    {
        static readonly string[] sAtlasProperties = { "_TextureWidth", "_TextureHeight", "_GradientScale", "_WeightNormal", "_WeightBold" };

        // Copies the style (preset) properties of source onto destination, keeping destination's atlas settings.
        public static void CopyMaterialPresetProperties(Material source, Material destination)
        {
            if (source == null || destination == null) return;
            var kept = new Dictionary<string, float>();
            foreach (var p in sAtlasProperties)
                if (destination.HasProperty(p)) kept[p] = destination.GetFloat(p);
            destination.CopyPropertiesFromMaterial(source);
            foreach (var pair in kept) destination.SetFloat(pair.Key, pair.Value);
        }
    }

    public static class TMPro_EventManager
    {
        public static readonly FastAction<Object> TEXT_CHANGED_EVENT = new FastAction<Object>();
    }

    // TMP's ordered listener list.
    public class FastAction<A>
    {
        readonly List<System.Action<A>> mDelegates = new List<System.Action<A>>();

        public void Add(System.Action<A> rhs)
        {
            if (rhs != null && !mDelegates.Contains(rhs)) mDelegates.Add(rhs);
        }

        public void Remove(System.Action<A> rhs) => mDelegates.Remove(rhs);

        public void Call(A param)
        {
            foreach (var d in mDelegates.ToArray()) d(param);
        }
    }
}
