// Stand-in for UnityEngine's AssetBundle (Unity can't be had here): it reads the stand-in's own plain text bundle format below.
//
// Format (UTF-8 text, one object a line, '#' starts a comment, "double quotes" hold names with spaces):
//   standin-bundle                          first line, marks the format
//   asset <path> [name=<Root>]              starts a prefab: a root GameObject named after the file name without extension
//   go <a/b/c> [pos x y z] [rot x y z] [scale x y z] [inactive]   a child under the prefab root by slash path (parents made as needed)
//   comp <path|.> <Kind> key=value ...      adds a UnityEngine component to the object at the path ("." = root; made as needed), then:
//       box=sx,sy,sz[@x,y,z][:n][;...]  a box mesh, or several boxes offset by @x,y,z in one mesh (MeshRenderer also gets a MeshFilter;
//                           SkinnedMeshRenderer and MeshCollider take it as sharedMesh); :n makes the box's first corner vertex n
//                           (its first triangle starts there), its other corners follow the highest such n, and the vertices
//                           between stay unused at the origin
//       material=<name>     a shared "Standard" material of that name on a renderer
//       bones=<p;p;...>     SkinnedMeshRenderer bones by path, bound in the loaded pose, each vertex to its nearest bone; root=<path> the root bone
//       clips=<c1,c2,...>   Animation states in this order (the bundle's clips of those names, else looping 1 s clips)
//       any other key       a public property of the component: numbers, true/false, enum names, x,y,z vectors, r,g,b[,a] colours
//   texture <path> <w> <h>                  a blank RGBA32 Texture2D
//   shader <path> <shader name>             a Shader
//   clip <path> <length> [loop]             a legacy AnimationClip
//   curve <clip path> <object path> <property> t:v t:v ...   a linear curve, e.g. property localPosition.y
// Assets are looked up by full path or by file name without extension, ignoring case, as in Unity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        private readonly List<KeyValuePair<string, Object>> assets = new List<KeyValuePair<string, Object>>();

        /// <summary>
        /// A missing file gives null here with no log, while Unity also logs an error.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? LoadFromMemory(File.ReadAllBytes(path)) : null;

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) return null;
            string text = Encoding.UTF8.GetString(binary);
            if (!text.TrimStart('\uFEFF').StartsWith("standin-bundle", StringComparison.Ordinal))
            {
                Debug.LogError("AssetBundle: the data is not a stand-in bundle");
                return null;
            }
            var bundle = new AssetBundle();
            try
            {
                new Reader(bundle).Read(text);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is InvalidOperationException)
            {
                Debug.LogError("AssetBundle: " + e.Message);
                bundle.Unload(true);
                return null;
            }
            return bundle;
        }

        private static string Short(string path)
        {
            string file = path.Substring(path.LastIndexOf('/') + 1);
            int dot = file.LastIndexOf('.');
            return dot > 0 ? file.Substring(0, dot) : file;
        }

        private Object Find(string name, Type type)
        {
            foreach (var kv in assets)
            {
                if (!string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase) && !string.Equals(Short(kv.Key), name, StringComparison.OrdinalIgnoreCase)) continue;
                Object o = As(kv.Value, type);
                if (o != null) return o;
            }
            return null;
        }

        private static Object As(Object o, Type type)
        {
            if (type.IsInstanceOfType(o)) return o;
            if (o is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }

        public bool Contains(string name) => Find(name, typeof(Object)) != null;
        public Object LoadAsset(string name) => Find(name, typeof(Object));
        public Object LoadAsset(string name, Type type) => Find(name, type);
        public T LoadAsset<T>(string name) where T : Object => (T)Find(name, typeof(T));
        public Object[] LoadAllAssets() => LoadAllAssets(typeof(Object));
        public Object[] LoadAllAssets(Type type)
        {
            var found = new List<Object>();
            foreach (var kv in assets) { Object o = As(kv.Value, type); if (o != null) found.Add(o); }
            return found.ToArray();
        }
        public T[] LoadAllAssets<T>() where T : Object => Array.ConvertAll(LoadAllAssets(typeof(T)), o => (T)o);

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var kv in assets) DestroyImmediate(kv.Value);
            assets.Clear();
            DestroyImmediate(this);
        }

        private sealed class Reader
        {
            private readonly AssetBundle bundle;
            private readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
            private readonly List<(Animation, string[])> animations = new List<(Animation, string[])>();
            private GameObject root;
            private int line;

            internal Reader(AssetBundle bundle) { this.bundle = bundle; }

            internal void Read(string text)
            {
                string[] lines = text.Split('\n');
                for (line = 1; line < lines.Length; line++)
                {
                    List<string> t = Tokens(lines[line]);
                    if (t.Count == 0) continue;
                    switch (t[0])
                    {
                        case "asset": Asset(t); break;
                        case "go": Go(t); break;
                        case "comp": Comp(t); break;
                        case "texture": Add(t[1], new Texture2D(Int(t[2]), Int(t[3]), TextureFormat.RGBA32, false) { name = Short(t[1]) }); break;
                        case "shader": Add(t[1], Shader.Find(t[2])); break;
                        case "clip": Add(t[1], new AnimationClip { name = Short(t[1]), length = Num(t[2]), legacy = true, wrapMode = t.Count > 3 && t[3] == "loop" ? WrapMode.Loop : WrapMode.Default }); break;
                        case "curve": Curve(t); break;
                        default: throw new FormatException("line " + (line + 1) + ": unknown entry '" + t[0] + "'");
                    }
                }
                foreach (var (a, names) in animations) Clips(a, names);
            }

            private static List<string> Tokens(string s)
            {
                var list = new List<string>();
                int hash = s.IndexOf('#');
                if (hash >= 0 && s.IndexOf('"') < 0) s = s.Substring(0, hash);
                var sb = new StringBuilder();
                bool quoted = false, any = false;
                foreach (char c in s.Trim())
                {
                    if (c == '"') { quoted = !quoted; any = true; continue; }
                    if (!quoted && char.IsWhiteSpace(c)) { if (any) list.Add(sb.ToString()); sb.Clear(); any = false; continue; }
                    sb.Append(c); any = true;
                }
                if (any) list.Add(sb.ToString());
                return list;
            }

            private void Add(string path, Object o) => bundle.assets.Add(new KeyValuePair<string, Object>(path.ToLowerInvariant(), o));
            private static float Num(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
            private static float[] Nums(string s) => Array.ConvertAll(s.Split(','), Num);
            private static Vector3 Vec(string s) { float[] f = Nums(s); return new Vector3(f[0], f[1], f[2]); }

            private void Asset(List<string> t)
            {
                string name = Short(t[1]);
                foreach (string kv in t.GetRange(2, t.Count - 2)) if (kv.StartsWith("name=", StringComparison.Ordinal)) name = kv.Substring(5);
                root = new GameObject(name);
                StandIn.MakeAsset(root);
                Add(t[1], root);
            }

            private Transform At(string path, bool create)
            {
                if (root == null) throw new FormatException("line " + (line + 1) + ": no asset before it");
                Transform t = root.transform;
                if (path == "." || path == "") return t;
                foreach (string part in path.Split('/'))
                {
                    Transform next = null;
                    foreach (Transform child in t) if (child.name == part) { next = child; break; }
                    if (next == null)
                    {
                        if (!create) throw new FormatException("line " + (line + 1) + ": no object '" + path + "'");
                        next = new GameObject(part).transform;
                        next.SetParent(t, false);
                    }
                    t = next;
                }
                return t;
            }

            private void Go(List<string> t)
            {
                Transform tr = At(t[1], true);
                for (int i = 2; i < t.Count; i++)
                {
                    switch (t[i])
                    {
                        case "pos": tr.localPosition = new Vector3(Num(t[i + 1]), Num(t[i + 2]), Num(t[i + 3])); i += 3; break;
                        case "rot": tr.localRotation = Quaternion.Euler(Num(t[i + 1]), Num(t[i + 2]), Num(t[i + 3])); i += 3; break;
                        case "scale": tr.localScale = new Vector3(Num(t[i + 1]), Num(t[i + 2]), Num(t[i + 3])); i += 3; break;
                        case "inactive": tr.gameObject.SetActive(false); break;
                        default: throw new FormatException("line " + (line + 1) + ": unknown go field '" + t[i] + "'");
                    }
                }
            }

            private void Comp(List<string> t)
            {
                GameObject go = At(t[1], true).gameObject;
                Type type = typeof(Object).Assembly.GetType("UnityEngine." + t[2]) ?? typeof(Object).Assembly.GetType("UnityEngine.UI." + t[2]);
                if (type == null || !typeof(Component).IsAssignableFrom(type)) throw new FormatException("line " + (line + 1) + ": unknown component '" + t[2] + "'");
                Component c = go.GetComponent(type) ?? go.AddComponent(type);
                foreach (string field in t.GetRange(3, t.Count - 3))
                {
                    int eq = field.IndexOf('=');
                    if (eq <= 0) throw new FormatException("line " + (line + 1) + ": expected key=value, got '" + field + "'");
                    string key = field.Substring(0, eq), value = field.Substring(eq + 1);
                    switch (key)
                    {
                        case "box": Box(c, Boxes(value)); break;
                        case "material": ((Renderer)c).sharedMaterial = Material(value); break;
                        case "bones": Bind((SkinnedMeshRenderer)c, value.Split(';')); break;
                        case "root": ((SkinnedMeshRenderer)c).rootBone = At(value, false); break;
                        case "clips": animations.Add(((Animation)c, value.Split(','))); break;
                        default: Property(c, key, value); break;
                    }
                }
            }

            private Material Material(string name)
            {
                if (!materials.TryGetValue(name, out Material m)) materials[name] = m = new Material(Shader.Find("Standard")) { name = name };
                return m;
            }

            private static Mesh Boxes(string value)
            {
                string[] parts = value.Split(';');
                var combine = new CombineInstance[parts.Length];
                var first = new int[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                {
                    string[] box = parts[i].Split(':'), so = box[0].Split('@');
                    first[i] = box.Length > 1 ? Int(box[1]) : -1;
                    combine[i] = new CombineInstance { mesh = PrimitiveFactory.BoxMesh(Vec(so[0])), transform = Matrix4x4.Translate(so.Length > 1 ? Vec(so[1]) : Vector3.zero) };
                }
                if (parts.Length == 1 && first[0] < 0 && combine[0].transform == Matrix4x4.identity) return combine[0].mesh;
                var mesh = new Mesh { name = "Box" };
                mesh.CombineMeshes(combine, true, true);
                return Array.Exists(first, n => n >= 0) ? Spread(mesh, first) : mesh;
            }

            // Moves box i's first corner to vertex first[i] (where given) and the other corners after the highest such index.
            private static Mesh Spread(Mesh mesh, int[] first)
            {
                Vector3[] vertices = mesh.vertices;
                int corners = vertices.Length / first.Length, next = 0;
                foreach (int n in first) next = Math.Max(next, n + 1);
                var at = new int[vertices.Length];
                for (int i = 0; i < at.Length; i++) at[i] = i % corners == 0 && first[i / corners] >= 0 ? first[i / corners] : next++;
                var moved = new Vector3[next];
                for (int i = 0; i < at.Length; i++) moved[at[i]] = vertices[i];
                var spread = new Mesh { name = mesh.name, vertices = moved, triangles = Array.ConvertAll(mesh.triangles, i => at[i]) };
                spread.RecalculateNormals();
                return spread;
            }

            private static void Box(Component c, Mesh mesh)
            {
                switch (c)
                {
                    case MeshRenderer r: (r.GetComponent<MeshFilter>() ?? r.gameObject.AddComponent<MeshFilter>()).sharedMesh = mesh; break;
                    case MeshFilter f: f.sharedMesh = mesh; break;
                    case SkinnedMeshRenderer s: s.sharedMesh = mesh; break;
                    case MeshCollider m: m.sharedMesh = mesh; break;
                    default: throw new FormatException("box= on " + c.GetType().Name);
                }
            }

            private void Bind(SkinnedMeshRenderer r, string[] paths)
            {
                Mesh mesh = r.sharedMesh ?? throw new FormatException("line " + (line + 1) + ": bones= needs box= first");
                var bones = Array.ConvertAll(paths, p => At(p, false));
                var binds = new Matrix4x4[bones.Length];
                for (int b = 0; b < bones.Length; b++) binds[b] = bones[b].worldToLocalMatrix * r.transform.localToWorldMatrix;
                Vector3[] v = mesh.vertices;
                var weights = new BoneWeight[v.Length];
                for (int i = 0; i < v.Length; i++)
                {
                    Vector3 w = r.transform.TransformPoint(v[i]);
                    int best = 0;
                    for (int b = 1; b < bones.Length; b++)
                        if ((bones[b].position - w).sqrMagnitude < (bones[best].position - w).sqrMagnitude) best = b;
                    weights[i] = new BoneWeight { boneIndex0 = best, weight0 = 1f };
                }
                mesh.bindposes = binds;
                mesh.boneWeights = weights;
                r.bones = bones;
            }

            private void Clips(Animation a, string[] names)
            {
                foreach (string n in names)
                {
                    var clip = bundle.Find(n, typeof(AnimationClip)) as AnimationClip ?? new AnimationClip { name = n, length = 1f, legacy = true, wrapMode = WrapMode.Loop };
                    a.AddClip(clip, clip.name);
                }
                if (names.Length > 0) a.clip = a[Short(names[0])]?.clip ?? a.clip;
            }

            private void Curve(List<string> t)
            {
                var clip = bundle.Find(t[1], typeof(AnimationClip)) as AnimationClip ?? throw new FormatException("line " + (line + 1) + ": no clip '" + t[1] + "'");
                var keys = new Keyframe[t.Count - 4];
                for (int i = 0; i < keys.Length; i++) { float[] tv = Array.ConvertAll(t[i + 4].Split(':'), Num); keys[i] = new Keyframe(tv[0], tv[1]); }
                for (int i = 0; i < keys.Length; i++)
                {
                    float inSlope = i > 0 ? (keys[i].value - keys[i - 1].value) / (keys[i].time - keys[i - 1].time) : 0f;
                    float outSlope = i + 1 < keys.Length ? (keys[i + 1].value - keys[i].value) / (keys[i + 1].time - keys[i].time) : inSlope;
                    keys[i] = new Keyframe(keys[i].time, keys[i].value, i > 0 ? inSlope : outSlope, outSlope);
                }
                clip.SetCurve(t[2] == "." ? "" : t[2], typeof(Transform), t[3], new AnimationCurve(keys));
            }

            private static void Property(Component c, string key, string value)
            {
                PropertyInfo p = c.GetType().GetProperty(key, BindingFlags.Public | BindingFlags.Instance);
                if (p == null || !p.CanWrite) throw new FormatException("no property '" + key + "' on " + c.GetType().Name);
                Type pt = p.PropertyType;
                object v;
                if (pt == typeof(float)) v = Num(value);
                else if (pt == typeof(int)) v = Int(value);
                else if (pt == typeof(bool)) v = bool.Parse(value);
                else if (pt == typeof(string)) v = value;
                else if (pt.IsEnum) v = Enum.Parse(pt, value);
                else if (pt == typeof(Vector3)) v = Vec(value);
                else if (pt == typeof(Color)) { float[] f = Nums(value); v = new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f); }
                else throw new FormatException("property '" + key + "' of type " + pt.Name + " can't be set from text");
                p.SetValue(c, v);
            }
        }
    }
}
