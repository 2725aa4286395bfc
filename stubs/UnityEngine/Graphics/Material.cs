// Stand-in for UnityEngine.Material, Shader and Graphics: a material keeps its shader, keywords and
// property values (Get returns what Set stored); shaders are names with stable property ids;
// Graphics.Blit draws nothing.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly ConcurrentDictionary<string, int> sPropertyIds = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);
        static readonly ConcurrentDictionary<string, Shader> sShaders = new ConcurrentDictionary<string, Shader>(StringComparer.Ordinal);
        static int sNextId;

        Shader(string shaderName) { name = shaderName; }

        /// <summary>No GPU here, so every shader counts as supported.</summary>
        public bool isSupported => true;

        /// <summary>Property ids the shader declares; a stand-in for a loaded shader may fill it.</summary>
        internal HashSet<int> DeclaredProperties { get; } = new HashSet<int>();

        public static int PropertyToID(string name)
            => sPropertyIds.GetOrAdd(name ?? string.Empty, _ => System.Threading.Interlocked.Increment(ref sNextId));

        /// <summary>The shader with that name (one object per name).</summary>
        public static Shader Find(string name)
            => string.IsNullOrEmpty(name) ? null : sShaders.GetOrAdd(name, n => new Shader(n));
    }

    public class Material : Object
    {
        readonly Dictionary<int, float> mFloats = new Dictionary<int, float>();
        readonly Dictionary<int, Vector4> mVectors = new Dictionary<int, Vector4>();
        readonly Dictionary<int, Color> mColors = new Dictionary<int, Color>();
        string[] mKeywords = Array.Empty<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        public string[] shaderKeywords
        {
            get => (string[])mKeywords.Clone();
            set => mKeywords = value != null ? (string[])value.Clone() : Array.Empty<string>();
        }

        /// <summary>True when the shader declares the property or a value was set on this material.</summary>
        public bool HasProperty(int nameID)
            => mFloats.ContainsKey(nameID) || mVectors.ContainsKey(nameID) || mColors.ContainsKey(nameID) ||
               (shader != null && shader.DeclaredProperties.Contains(nameID));

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => mFloats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => mFloats.TryGetValue(nameID, out var v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetVector(int nameID, Vector4 value) => mVectors[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => mColors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        /// <summary>Copies every stored property value and keyword of the other material.</summary>
        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            foreach (var pair in mat.mFloats) mFloats[pair.Key] = pair.Value;
            foreach (var pair in mat.mVectors) mVectors[pair.Key] = pair.Value;
            foreach (var pair in mat.mColors) mColors[pair.Key] = pair.Value;
            mKeywords = (string[])mat.mKeywords.Clone();
        }
    }

    public static class Graphics
    {
        /// <summary>Nothing is drawn here.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }
}
