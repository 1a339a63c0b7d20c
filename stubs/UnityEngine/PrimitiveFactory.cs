// Stand-in for the meshes behind Unity's GameObject.CreatePrimitive (Unity can't be had here): Unity's default sizes, with the matching collider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class PrimitiveFactory
    {
        private static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material defaultMaterial;

        public static void Build(GameObject go, PrimitiveType type)
        {
            if (!meshes.TryGetValue(type, out Mesh mesh) || mesh == null) meshes[type] = mesh = Make(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
        }

        private static Mesh Make(PrimitiveType type)
        {
            switch (type)
            {
                case PrimitiveType.Cube: { Mesh m = BoxMesh(Vector3.one); m.name = "Cube"; return m; }
                case PrimitiveType.Sphere: return Lathe("Sphere", 24, 16, a => new Vector2(0.5f * (float)Math.Sin(a * Math.PI), -0.5f * (float)Math.Cos(a * Math.PI)));
                case PrimitiveType.Capsule:
                    return Lathe("Capsule", 24, 18, a => a < 0.5f
                        ? new Vector2(0.5f * (float)Math.Sin(a * Math.PI), -0.5f - 0.5f * (float)Math.Cos(a * Math.PI))
                        : new Vector2(0.5f * (float)Math.Sin(a * Math.PI), 0.5f - 0.5f * (float)Math.Cos(a * Math.PI)));
                // Rim vertices are shared by the cap and side triangles, so RecalculateNormals
                // averages them and the edges shade rounded, unlike Unity's built-in cylinder,
                // whose caps have separate flat-normal vertices.
                case PrimitiveType.Cylinder: return Lathe("Cylinder", 24, 3, a => a <= 0f ? new Vector2(0f, -1f) : a >= 1f ? new Vector2(0f, 1f) : new Vector2(0.5f, a < 0.5f ? -1f : 1f));
                case PrimitiveType.Plane: return Grid("Plane", 10f, 10, false);
                default: return Grid("Quad", 1f, 1, true);
            }
        }

        // A box of the given size centred on the origin: 24 vertices, one face per side.
        internal static Mesh BoxMesh(Vector3 size)
        {
            Vector3 h = size * 0.5f;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 normal in axes)
            {
                Vector3 u = Math.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, normal), w = Vector3.Cross(normal, u);
                int b = v.Count;
                for (int i = 0; i < 4; i++)
                {
                    float su = i == 1 || i == 2 ? 1f : -1f, sw = i >= 2 ? 1f : -1f;
                    Vector3 p = normal + u * su + w * sw;
                    v.Add(new Vector3(p.x * h.x, p.y * h.y, p.z * h.z)); n.Add(normal); uv.Add(new Vector2((su + 1f) * 0.5f, (sw + 1f) * 0.5f));
                }
                tri.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            var mesh = new Mesh { name = "Box" };
            mesh.vertices = v.ToArray(); mesh.normals = n.ToArray(); mesh.uv = uv.ToArray(); mesh.triangles = tri.ToArray();
            return mesh;
        }

        // A surface of revolution around y: profile(a) gives (radius, height) for a from 0 (bottom) to 1 (top).
        private static Mesh Lathe(string name, int sides, int rings, Func<float, Vector2> profile)
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            for (int r = 0; r <= rings; r++)
            {
                float a = (float)r / rings;
                Vector2 p = profile(a);
                for (int s = 0; s <= sides; s++)
                {
                    double phi = 2.0 * Math.PI * s / sides;
                    v.Add(new Vector3(p.x * (float)Math.Cos(phi), p.y, p.x * (float)Math.Sin(phi)));
                    uv.Add(new Vector2((float)s / sides, a));
                    if (r > 0 && s > 0)
                    {
                        int i = r * (sides + 1) + s, j = i - sides - 1;
                        tri.AddRange(new[] { j - 1, i - 1, i, j - 1, i, j });
                    }
                }
            }
            var mesh = new Mesh { name = name };
            mesh.vertices = v.ToArray(); mesh.uv = uv.ToArray(); mesh.triangles = tri.ToArray();
            mesh.RecalculateNormals();
            return mesh;
        }

        private static Mesh Grid(string name, float size, int cells, bool facingBack)
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            for (int y = 0; y <= cells; y++)
                for (int x = 0; x <= cells; x++)
                {
                    float px = ((float)x / cells - 0.5f) * size, py = ((float)y / cells - 0.5f) * size;
                    v.Add(facingBack ? new Vector3(px, py, 0f) : new Vector3(px, 0f, py));
                    uv.Add(new Vector2((float)x / cells, (float)y / cells));
                    if (x > 0 && y > 0)
                    {
                        int i = y * (cells + 1) + x, j = i - cells - 1;
                        tri.AddRange(new[] { j - 1, i - 1, i, j - 1, i, j });
                    }
                }
            var mesh = new Mesh { name = name };
            mesh.vertices = v.ToArray(); mesh.uv = uv.ToArray(); mesh.triangles = tri.ToArray();
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
