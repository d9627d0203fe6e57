// Stand-in for UnityEngine.Shader, Material and MaterialPropertyBlock: named shaders, property ids
// stable per name, and property values and keywords kept in dictionaries; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        internal static readonly Dictionary<int, float> globalFloats = new Dictionary<int, float>();

        /// <summary>The same id for the same name for the life of the process.</summary>
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) { id = ids.Count + 1; ids[name] = id; }
                return id;
            }
        }
        /// <summary>The shader of that name (one per name, made on first request).</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Unlike Unity, where Shader.Find gives null for a shader that is not in the build,
            // here any non-null name yields a shader, made on first request and reused after that.
            if (!byName.TryGetValue(name, out var s)) { s = new Shader { name = name }; byName[name] = s; }
            return s;
        }
        public static void SetGlobalFloat(int nameID, float value) => globalFloats[nameID] = value;
    }

    /// <summary>Property values by id, shared by Material and MaterialPropertyBlock.</summary>
    internal sealed class PropertyStore
    {
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        internal bool IsEmpty => floats.Count == 0 && colors.Count == 0 && vectors.Count == 0 && textures.Count == 0;
        internal void Clear() { floats.Clear(); colors.Clear(); vectors.Clear(); textures.Clear(); }
        internal void CopyFrom(PropertyStore o)
        {
            Clear();
            foreach (var p in o.floats) floats[p.Key] = p.Value;
            foreach (var p in o.colors) colors[p.Key] = p.Value;
            foreach (var p in o.vectors) vectors[p.Key] = p.Value;
            foreach (var p in o.textures) textures[p.Key] = p.Value;
        }
    }

    public partial class Material
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");

        [System.NonSerialized] internal PropertyStore props = new PropertyStore();
        [System.NonSerialized] readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        /// <summary>
        /// Starts at 3000 whatever the shader and is never taken from it; in Unity a material that
        /// has not overridden its queue reports its shader's queue.
        /// </summary>
        public int renderQueue { get; set; } = 3000;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            props.CopyFrom(source.props);
            keywords.UnionWith(source.keywords);
        }

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public void SetFloat(string name, float value) => props.floats[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => props.floats[nameID] = value;
        public void SetColor(string name, Color value) => props.colors[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => props.colors[nameID] = value;
        public Color GetColor(int nameID) => props.colors.TryGetValue(nameID, out var v) ? v : (nameID == ColorId ? Color.white : default);
        public void SetTexture(string name, Texture value) => props.textures[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => props.textures.TryGetValue(nameID, out var v) ? v : null;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore props = new PropertyStore();

        public bool isEmpty => props.IsEmpty;
        public void Clear() => props.Clear();
        public void SetFloat(int nameID, float value) => props.floats[nameID] = value;
        public void SetColor(string name, Color value) => props.colors[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => props.colors[nameID] = value;
        public void SetTexture(int nameID, Texture value) => props.textures[nameID] = value;
    }
}
