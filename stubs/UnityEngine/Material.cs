// Stand-in for UnityEngine's Material, MaterialPropertyBlock and Shader (Unity can't be had here): plain holders of the properties set on them.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, object> globals = new Dictionary<int, object>();

        internal Shader(string name) { this.name = name; }

        // Every name is found: the shader is plain and draws nothing.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!found.TryGetValue(name, out Shader s) || s == null) found[name] = s = new Shader(name);
            return s;
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        internal static string NameOf(int id) { lock (ids) foreach (var kv in ids) if (kv.Value == id) return kv.Key; return null; }

        public bool isSupported => true;
        public int renderQueue => name.Contains("Transparent") ? 3000 : 2000;
        public static void SetGlobalColor(string name, Color value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalColor(int nameID, Color value) => globals[nameID] = value;
        public static Color GetGlobalColor(string name) => GetGlobalColor(PropertyToID(name));
        public static Color GetGlobalColor(int nameID) => globals.TryGetValue(nameID, out object v) && v is Color c ? c : default;
    }

    // Property values are kept by id in two lists (which Instantiate copies); a texture's scale and offset are kept under "<name>_ST".
    [System.Serializable]
    public partial class MaterialPropertyBlock
    {
        internal List<int> Ids => ids;
        private List<int> ids = new List<int>();
        private List<object> values = new List<object>();
        public void Clear() { ids.Clear(); values.Clear(); }
        internal void CopyFrom(MaterialPropertyBlock other) { for (int i = 0; i < other.ids.Count; i++) Set(other.ids[i], other.values[i]); }
        private void Set(int id, object value) { int i = ids.IndexOf(id); if (i >= 0) values[i] = value; else { ids.Add(id); values.Add(value); } }
        internal T Get<T>(int id, T fallback) { int i = ids.IndexOf(id); return i >= 0 && values[i] is T t ? t : fallback; }

        public bool HasProperty(string name) => ids.Contains(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => ids.Contains(nameID);
        public void SetFloat(string name, float value) => Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Set(nameID, value);
        public void SetInt(string name, int value) => Set(Shader.PropertyToID(name), (float)value);
        public void SetInt(int nameID, int value) => Set(nameID, (float)value);
        public void SetColor(string name, Color value) => Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Set(nameID, value);
        public void SetVector(string name, Vector4 value) => Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Set(nameID, value);
        public void SetTexture(string name, Texture value) => Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Set(nameID, value);
        public float GetFloat(string name) => Get(Shader.PropertyToID(name), 0f);
        public float GetFloat(int nameID) => Get(nameID, 0f);
        public int GetInt(string name) => (int)GetFloat(name);
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), default(Color));
        public Color GetColor(int nameID) => Get(nameID, default(Color));
        public Vector4 GetVector(string name) => Get(Shader.PropertyToID(name), default(Vector4));
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name), null);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);
    }

    public partial class Material : Object
    {
        private static readonly HashSet<string> common = new HashSet<string> { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap", "_BumpScale", "_BumpMap", "_EmissionColor", "_EmissionMap", "_OcclusionMap", "_OcclusionStrength", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_ZTest", "_TintColor" };
        private MaterialPropertyBlock props = new MaterialPropertyBlock();
        private List<string> keywords = new List<string>();
        private List<string> tags = new List<string>();
        private int queue = -1;

        private Material() { }
        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public int renderQueue { get => queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000; set => queue = value; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            props = new MaterialPropertyBlock();
            props.CopyFrom(mat.props);
            keywords = new List<string>(mat.keywords);
            tags = new List<string>(mat.tags);
            queue = mat.queue;
        }

        public bool HasProperty(string name) => common.Contains(name) || props.HasProperty(name);
        public bool HasProperty(int nameID) => props.HasProperty(nameID) || Has(nameID);
        private static bool Has(int id) { foreach (string n in common) if (Shader.PropertyToID(n) == id) return true; return false; }

        public void SetFloat(string name, float value) => props.SetFloat(name, value);
        public void SetFloat(int nameID, float value) => props.SetFloat(nameID, value);
        public void SetInt(string name, int value) => props.SetInt(name, value);
        public void SetInt(int nameID, int value) => props.SetInt(nameID, value);
        public void SetColor(string name, Color value) => props.SetColor(name, value);
        public void SetColor(int nameID, Color value) => props.SetColor(nameID, value);
        public void SetVector(string name, Vector4 value) => props.SetVector(name, value);
        public void SetVector(int nameID, Vector4 value) => props.SetVector(nameID, value);
        public void SetTexture(string name, Texture value) => props.SetTexture(name, value);
        public void SetTexture(int nameID, Texture value) => props.SetTexture(nameID, value);
        public float GetFloat(string name) => props.GetFloat(name);
        public float GetFloat(int nameID) => props.GetFloat(nameID);
        public int GetInt(string name) => props.GetInt(name);
        public Color GetColor(string name) => props.HasProperty(name) ? props.GetColor(name) : name == "_Color" || name == "_TintColor" ? Color.white : default;
        public Color GetColor(int nameID) => props.HasProperty(nameID) ? props.GetColor(nameID) : nameID == Shader.PropertyToID("_Color") ? Color.white : default;
        public Texture GetTexture(string name) => props.GetTexture(name);
        public Texture GetTexture(int nameID) => props.GetTexture(nameID);

        public void SetTextureScale(string name, Vector2 value) { Vector4 st = ST(name); SetVector(name + "_ST", new Vector4(value.x, value.y, st.z, st.w)); }
        public void SetTextureOffset(string name, Vector2 value) { Vector4 st = ST(name); SetVector(name + "_ST", new Vector4(st.x, st.y, value.x, value.y)); }
        public Vector2 GetTextureScale(string name) { Vector4 st = ST(name); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(string name) { Vector4 st = ST(name); return new Vector2(st.z, st.w); }
        private Vector4 ST(string name) => props.HasProperty(name + "_ST") ? props.GetVector(name + "_ST") : new Vector4(1f, 1f, 0f, 0f);

        // The texture properties set on the material, with the main texture.
        public string[] GetTexturePropertyNames()
        {
            var names = new List<string> { "_MainTex" };
            foreach (int id in props.Ids) if (props.Get<Texture>(id, null) != null && Shader.NameOf(id) is string n && !names.Contains(n)) names.Add(n);
            return names.ToArray();
        }

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        // Tags are kept as name, value pairs in one list.
        public void SetOverrideTag(string tag, string val) { int i = tags.IndexOf(tag); if (i >= 0 && i % 2 == 0) tags[i + 1] = val; else { tags.Add(tag); tags.Add(val); } }
        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) { int i = tags.IndexOf(tag); return i >= 0 && i % 2 == 0 ? tags[i + 1] : defaultValue; }
    }

}
