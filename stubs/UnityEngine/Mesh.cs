// Stand-in for UnityEngine's Mesh, MeshFilter and BoneWeight (Unity can't be had here): a plain holder of mesh data with real bounds, normals and tangents.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public partial struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed partial class Mesh : Object
    {
        // Arrays held here are never changed in place, so a memberwise copy of a mesh is independent.
        private Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        private Vector4[] tans = new Vector4[0];
        private Vector4[][] uvs = { new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0] };
        private Color[] cols = new Color[0];
        private BoneWeight[] weights = new BoneWeight[0];
        private Matrix4x4[] binds = new Matrix4x4[0];
        private int[][] subs = { new int[0] };
        private MeshTopology[] topologies = { MeshTopology.Triangles };

        public Mesh() { name = ""; }

        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => verts.Length;
        public int subMeshCount
        {
            get => subs.Length;
            set
            {
                var s = new int[Math.Max(0, value)][];
                var t = new MeshTopology[s.Length];
                for (int i = 0; i < s.Length; i++) { s[i] = i < subs.Length ? subs[i] : new int[0]; t[i] = i < topologies.Length ? topologies[i] : MeshTopology.Triangles; }
                subs = s; topologies = t;
            }
        }

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = Copy(value); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Copy(value); }
        public Vector4[] tangents { get => (Vector4[])tans.Clone(); set => tans = Copy(value); }
        public Vector2[] uv { get => GetUV2(0); set => uvs[0] = ToV4(value); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = Copy(value); }
        public Color32[] colors32
        {
            get => Array.ConvertAll(cols, c => (Color32)c);
            set => cols = value == null ? new Color[0] : Array.ConvertAll(value, c => (Color)c);
        }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = Copy(value); }
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < subs.Length; i++) if (topologies[i] == MeshTopology.Triangles) all.AddRange(subs[i]);
                return all.ToArray();
            }
            set { subs = new[] { Copy(value) }; topologies = new[] { MeshTopology.Triangles }; RecalculateBounds(); }
        }

        private static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        private static Vector4[] ToV4(Vector2[] a) => a == null ? new Vector4[0] : Array.ConvertAll(a, v => new Vector4(v.x, v.y, 0f, 0f));
        private Vector2[] GetUV2(int channel) => Array.ConvertAll(uvs[channel], v => new Vector2(v.x, v.y));

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(List<Vector3> inVertices, int start, int length) => SetVertices(inVertices, start, length, MeshUpdateFlags.Default);
        public void SetVertices(List<Vector3> inVertices, int start, int length, MeshUpdateFlags flags) => SetVertices(inVertices.GetRange(start, length).ToArray(), 0, length, flags);
        public void SetVertices(Vector3[] inVertices, int start, int length) => SetVertices(inVertices, start, length, MeshUpdateFlags.Default);
        public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags)
        {
            verts = new Vector3[length];
            Array.Copy(inVertices, start, verts, 0, length);
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        public void SetUVs(int channel, Vector2[] uvs) => this.uvs[channel] = ToV4(uvs);
        public void SetUVs(int channel, List<Vector2> uvs) => this.uvs[channel] = ToV4(uvs?.ToArray());
        public void SetUVs(int channel, Vector3[] uvs) => this.uvs[channel] = uvs == null ? new Vector4[0] : Array.ConvertAll(uvs, v => new Vector4(v.x, v.y, v.z, 0f));
        public void SetUVs(int channel, List<Vector3> uvs) => SetUVs(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector4[] uvs) => this.uvs[channel] = Copy(uvs);
        public void SetUVs(int channel, List<Vector4> uvs) => this.uvs[channel] = uvs == null ? new Vector4[0] : uvs.ToArray();

        public int[] GetTriangles(int submesh) => topologies[submesh] == MeshTopology.Triangles ? (int[])subs[submesh].Clone() : new int[0];
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh)); }
        public int[] GetIndices(int submesh) => (int[])subs[submesh].Clone();
        public void GetIndices(List<int> indices, int submesh) { indices.Clear(); indices.AddRange(subs[submesh]); }
        public MeshTopology GetTopology(int submesh) => topologies[submesh];
        public void SetTriangles(int[] triangles, int submesh) => SetIndices(triangles, MeshTopology.Triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex = 0) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true, 0);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(indices.ToArray(), topology, submesh, calculateBounds, baseVertex);
        public void SetIndices(int[] indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            var part = new int[indicesLength];
            Array.Copy(indices, indicesStart, part, 0, indicesLength);
            SetIndices(part, topology, submesh, calculateBounds, baseVertex);
        }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            // When submesh is at or past the current count, this stub grows the sub-mesh list to
            // fit and fills any gap with empty triangle parts; Unity instead rejects a sub-mesh
            // index outside subMeshCount.
            if (submesh >= subs.Length) subMeshCount = submesh + 1;
            var s = (int[][])subs.Clone();
            var t = (MeshTopology[])topologies.Clone();
            s[submesh] = Array.ConvertAll(Copy(indices), i => i + baseVertex);
            t[submesh] = topology;
            subs = s; topologies = t;
            if (calculateBounds) RecalculateBounds();
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored, and every array is emptied the same way either way; Unity
        /// uses it to decide whether the vertex attribute layout survives the clear.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0]; cols = new Color[0];
            weights = new BoneWeight[0];
            uvs = new[] { new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0] };
            subs = new[] { new int[0] }; topologies = new[] { MeshTopology.Triangles };
            bounds = default;
        }

        public void RecalculateBounds() => RecalculateBounds(MeshUpdateFlags.Default);
        public void RecalculateBounds(MeshUpdateFlags flags)
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Per-vertex normals weighted by the area of the triangles around the vertex.
        public void RecalculateNormals() => RecalculateNormals(MeshUpdateFlags.Default);
        public void RecalculateNormals(MeshUpdateFlags flags)
        {
            var n = new Vector3[verts.Length];
            ForTriangles((a, b, c) =>
            {
                Vector3 face = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                n[a] += face; n[b] += face; n[c] += face;
            });
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        public void RecalculateTangents() => RecalculateTangents(MeshUpdateFlags.Default);
        public void RecalculateTangents(MeshUpdateFlags flags)
        {
            var tan = new Vector3[verts.Length];
            var bit = new Vector3[verts.Length];
            Vector4[] uv0 = uvs[0];
            if (uv0.Length == verts.Length)
                ForTriangles((a, b, c) =>
                {
                    Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                    float s1 = uv0[b].x - uv0[a].x, s2 = uv0[c].x - uv0[a].x, t1 = uv0[b].y - uv0[a].y, t2 = uv0[c].y - uv0[a].y;
                    float d = s1 * t2 - s2 * t1;
                    float r = Math.Abs(d) < 1e-12f ? 0f : 1f / d;
                    Vector3 sd = (e1 * t2 - e2 * t1) * r, td = (e2 * s1 - e1 * s2) * r;
                    tan[a] += sd; tan[b] += sd; tan[c] += sd;
                    bit[a] += td; bit[b] += td; bit[c] += td;
                });
            var result = new Vector4[verts.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Vector3 nrm = i < norms.Length ? norms[i] : Vector3.up;
                Vector3 t = tan[i] - nrm * Vector3.Dot(nrm, tan[i]);
                if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(nrm, Math.Abs(nrm.y) < 0.99f ? Vector3.up : Vector3.right);
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(nrm, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            tans = result;
        }

        private void ForTriangles(Action<int, int, int> visit)
        {
            for (int s = 0; s < subs.Length; s++)
            {
                if (topologies[s] != MeshTopology.Triangles) continue;
                int[] idx = subs[s];
                for (int i = 0; i + 2 < idx.Length; i += 3)
                    if (idx[i] < verts.Length && idx[i + 1] < verts.Length && idx[i + 2] < verts.Length) visit(idx[i], idx[i + 1], idx[i + 2]);
            }
        }

        private string[] shapeNames = new string[0];
        public int blendShapeCount => shapeNames.Length;
        /// <summary>
        /// Only the shape name is kept, and a name already present is ignored. The frame weight and
        /// deltas are dropped and their lengths go unchecked, whereas Unity stores the deltas, adds
        /// a frame to an existing shape and rejects deltas whose length differs from vertexCount.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (Array.IndexOf(shapeNames, shapeName) >= 0) return;
            var n = new string[shapeNames.Length + 1]; shapeNames.CopyTo(n, 0); n[shapeNames.Length] = shapeName; shapeNames = n;
        }

        // Appends the given meshes, each moved by its matrix, into this mesh (as one sub-mesh when mergeSubMeshes).
        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true);
        /// <summary>
        /// Only positions, normals, the first UV channel and colours are merged, taken from each
        /// source's sub-mesh 0, and this mesh's tangents, bone weights and bindposes stay as they
        /// were; Unity also combines tangents and the other UV channels and uses each
        /// CombineInstance's subMeshIndex.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var c = new List<Color>();
            var parts = new List<int[]>();
            var merged = new List<int>();
            bool hasN = true, hasUV = true, hasC = true;
            foreach (CombineInstance ci in combine)
            {
                if (ci.mesh == null) continue;
                Matrix4x4 m = useMatrices ? ci.transform : Matrix4x4.identity;
                int b = v.Count;
                foreach (Vector3 p in ci.mesh.verts) v.Add(m.MultiplyPoint3x4(p));
                hasN &= ci.mesh.norms.Length == ci.mesh.verts.Length; hasUV &= ci.mesh.uvs[0].Length == ci.mesh.verts.Length; hasC &= ci.mesh.cols.Length == ci.mesh.verts.Length;
                if (hasN) foreach (Vector3 d in ci.mesh.norms) n.Add(m.MultiplyVector(d).normalized);
                if (hasUV) uv.AddRange(ci.mesh.GetUV2(0));
                if (hasC) c.AddRange(ci.mesh.cols);
                int[] idx = Array.ConvertAll(ci.mesh.GetTriangles(0), i => i + b);
                if (mergeSubMeshes) merged.AddRange(idx); else parts.Add(idx);
            }
            if (mergeSubMeshes) parts.Add(merged.ToArray());
            verts = v.ToArray(); norms = hasN ? n.ToArray() : new Vector3[0]; cols = hasC ? c.ToArray() : new Color[0];
            uvs = new[] { hasUV ? ToV4(uv.ToArray()) : new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0] };
            subs = parts.ToArray();
            topologies = Array.ConvertAll(subs, s => MeshTopology.Triangles);
            RecalculateBounds();
        }

        /// <summary>
        /// Empty here; in Unity this only hints that the mesh will be updated often and changes
        /// none of its data.
        /// </summary>
        public void MarkDynamic() { }

        internal Mesh Duplicate(string newName)
        {
            // The copy leaves out blend-shape names, so a mesh instanced through MeshFilter.mesh
            // reports blendShapeCount 0, whereas Unity's copy keeps the blend shapes.
            var m = new Mesh { name = newName };
            m.verts = verts; m.norms = norms; m.tans = tans; m.uvs = (Vector4[][])uvs.Clone(); m.cols = cols;
            m.weights = weights; m.binds = binds; m.subs = subs; m.topologies = topologies;
            m.bounds = bounds; m.indexFormat = indexFormat;
            return m;
        }
    }

    public sealed partial class MeshFilter : Component
    {
        private Mesh shared;
        private bool instanced;

        public Mesh sharedMesh { get => shared; set { shared = value; instanced = false; } }

        // As in Unity, reading mesh makes (once) a copy of the shared mesh that belongs to this filter.
        public Mesh mesh
        {
            get
            {
                if (!instanced && shared != null) { shared = shared.Duplicate(shared.name + " Instance"); instanced = true; }
                return shared;
            }
            set { shared = value; instanced = true; }
        }
    }
}
