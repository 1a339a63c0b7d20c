// Stand-in for UnityEngine's renderers (Unity can't be had here): plain holders of what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private bool[] instanced = new bool[0];
        private MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// Only the enabled flag and the object's activity are checked here, and no camera is
        /// consulted. Unity reports true only while some camera actually renders the object.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy;

        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set { shared = value == null ? new Material[0] : (Material[])value.Clone(); instanced = new bool[shared.Length]; }
        }

        // As in Unity, material(s) hand out copies that belong to this renderer, made once per slot.
        public Material material
        {
            get { Instance(0); return sharedMaterial; }
            set { sharedMaterial = value; if (instanced.Length > 0) instanced[0] = true; }
        }
        public Material[] materials
        {
            get { for (int i = 0; i < shared.Length; i++) Instance(i); return sharedMaterials; }
            set { sharedMaterials = value; for (int i = 0; i < instanced.Length; i++) instanced[i] = true; }
        }
        private void Instance(int i)
        {
            if (i >= shared.Length || instanced[i] || shared[i] == null) return;
            shared = (Material[])shared.Clone(); instanced = (bool[])instanced.Clone();
            shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
            instanced[i] = true;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties == null ? null : new MaterialPropertyBlock(); block?.CopyFrom(properties); }
        /// <summary>
        /// The material index is ignored, so every slot shares the one block here. Unity keeps a
        /// separate property block for each material index, and the getter below ignores the index
        /// in the same way.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.Clear(); if (block != null) properties.CopyFrom(block); }
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => GetPropertyBlock(properties);

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;
        public virtual Bounds localBounds { get; set; }
        /// <summary>
        /// Assigning bounds has no effect here. In Unity the setter overrides the computed world
        /// bounds until ResetBounds is called.
        /// </summary>
        public Bounds bounds { get => WorldBounds(); set { } }
        protected virtual Bounds WorldBounds() => ToWorld(localBounds, transform.localToWorldMatrix);

        internal static Bounds ToWorld(Bounds b, Matrix4x4 m)
        {
            Vector3 c = b.center, e = b.extents;
            var w = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                w.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return w;
        }
    }

    public partial class MeshRenderer : Renderer
    {
        /// <summary>
        /// The setter is ignored here, unlike Unity, where assigning localBounds overrides the
        /// bounds taken from the mesh.
        /// </summary>
        public override Bounds localBounds { get => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default; set { } }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private Bounds? local;
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        private float[] blendWeights = new float[0];
        /// <summary>
        /// These weights are only stored, and BakeMesh never applies them. Unity's BakeMesh
        /// includes blend shape deformation.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value) { if (index >= blendWeights.Length) Array.Resize(ref blendWeights, index + 1); blendWeights[index] = value; }
        public override Bounds localBounds { get => local ?? (sharedMesh != null ? sharedMesh.bounds : default); set => local = value; }
        protected override Bounds WorldBounds() => ToWorld(localBounds, (rootBone != null ? rootBone : transform).localToWorldMatrix);

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        // Writes the bound pose: each vertex moved by its bones' current matrix times their bind pose, into this renderer's space.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            mesh.Clear();
            if (sharedMesh == null) return;
            Vector3[] v = sharedMesh.vertices, n = sharedMesh.normals;
            BoneWeight[] w = sharedMesh.boneWeights;
            Matrix4x4[] bind = sharedMesh.bindposes;
            if (bones != null && bones.Length > 0 && bind.Length > 0 && w.Length == v.Length)
            {
                Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                var skin = new Matrix4x4[bones.Length];
                for (int b = 0; b < bones.Length; b++)
                    skin[b] = bones[b] != null && b < bind.Length ? toLocal * bones[b].localToWorldMatrix * bind[b] : Matrix4x4.identity;
                for (int i = 0; i < v.Length; i++)
                {
                    BoneWeight bw = w[i];
                    Vector3 p = Vector3.zero, q = Vector3.zero;
                    Add(skin, bw.boneIndex0, bw.weight0, v, n, i, ref p, ref q);
                    Add(skin, bw.boneIndex1, bw.weight1, v, n, i, ref p, ref q);
                    Add(skin, bw.boneIndex2, bw.weight2, v, n, i, ref p, ref q);
                    Add(skin, bw.boneIndex3, bw.weight3, v, n, i, ref p, ref q);
                    v[i] = p;
                    if (i < n.Length) n[i] = q.normalized;
                }
            }
            else if (useScale)
            {
                Vector3 s = transform.lossyScale;
                for (int i = 0; i < v.Length; i++) v[i] = Vector3.Scale(v[i], s);
            }
            mesh.vertices = v;
            mesh.normals = n;
            mesh.uv = sharedMesh.uv;
            mesh.colors = sharedMesh.colors;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int s = 0; s < sharedMesh.subMeshCount; s++) mesh.SetIndices(sharedMesh.GetIndices(s), sharedMesh.GetTopology(s), s, false);
            mesh.RecalculateBounds();
        }

        private static void Add(Matrix4x4[] skin, int bone, float weight, Vector3[] v, Vector3[] n, int i, ref Vector3 p, ref Vector3 q)
        {
            if (weight == 0f || bone < 0 || bone >= skin.Length) return;
            p += skin[bone].MultiplyPoint3x4(v[i]) * weight;
            if (i < n.Length) q += skin[bone].MultiplyVector(n[i]) * weight;
        }
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) { if (positions.Length > points.Length) positionCount = positions.Length; Array.Copy(positions, points, positions.Length); }
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }
        public LineAlignment alignment { get; set; }
        protected override Bounds WorldBounds()
        {
            if (points.Length == 0) return new Bounds(transform.position, Vector3.zero);
            Matrix4x4 m = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(points[0]), Vector3.zero);
            foreach (Vector3 p in points) b.Encapsulate(m.MultiplyPoint3x4(p));
            return b;
        }
    }

    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }
        public bool autodestruct { get; set; }
        public LineAlignment alignment { get; set; }
        /// <summary>
        /// This count is always 0, and Clear does nothing, because no trail points are ever
        /// recorded here. Unity adds points as the object moves.
        /// </summary>
        public int positionCount => 0;
        public void Clear() { }
    }
}
