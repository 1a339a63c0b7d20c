/*
 * Gives relic item drops client-side art built from assembly resources, and does nothing on
 * headless sessions. Both public entry points take a resource key from the object name. TryIcon
 * swaps in a 256x256 sprite. TryBuild reads a binary mesh stream into one child object per
 * material under a new root, clones that root as the item's "attach" child, and hides the item's
 * own solid renderers. A grain texture and a sprite cache are held in static fields and reused by
 * every relic. JormungandrRelicDropDisplay, added by TryBuild, finds the built root by name each
 * frame and sets its world pose, scale and ground height.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    // Server sends ordinary item instances. Each client injects renderer-only
    // geometry around a disabled donor anchor; no local object ids, custom
    // RPCs, claims, cooldowns, or gameplay effects.
    internal static class JormungandrRelicArt
    {
        /// <summary>
        /// Object-name prefix that marks a relic; the rest of the name, minus a trailing "(Clone)",
        /// is the resource key.
        /// </summary>
        private const string Prefix = "Jormungandr_Relic_";
        /// <summary>
        /// Sprite cache keyed by relic key. An entry whose sprite was destroyed fails the Unity
        /// truth test in LoadSprite, so it is rebuilt.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Lazily created repeat-wrapped texture shared by every relic material; Grain fills it
        /// once.
        /// </summary>
        private static Texture2D grain;

        private static Texture2D Grain()
        {
            // A texture that Unity has destroyed tests false here, so it is rebuilt rather than
            // returned.
            if (grain) return grain;
            using (Stream manifest = typeof(Plugin).Assembly
                .GetManifestResourceStream("Jormungandr.RelicSurface.Grain"))
            {
                if (manifest == null) throw new InvalidDataException("Missing relic surface texture");
                using (BinaryReader reader = new BinaryReader(manifest))
                {
                    // The stream is raw RGBA32 pixels with no header: 128*128*4 = 65536 bytes. A
                    // shorter stream returns fewer bytes and is rejected.
                    byte[] bytes = reader.ReadBytes(128 * 128 * 4);
                    if (bytes.Length != 128 * 128 * 4)
                        throw new InvalidDataException("Invalid relic surface texture");
                    grain = new Texture2D(128, 128, TextureFormat.RGBA32, true)
                    {
                        name = "Relic weathered surface",
                        wrapMode = TextureWrapMode.Repeat,
                        filterMode = FilterMode.Bilinear
                    };
                    grain.SetPixelData(bytes, 0);
                    // Apply(true, true) builds the mip chain and marks the texture non-readable,
                    // which drops its CPU-side pixel copy.
                    grain.Apply(true, true);
                    return grain;
                }
            }
        }

        /// <summary>
        /// Returns null when the key is null or no icon resource exists. Throws on a resource of
        /// the wrong length, which TryIcon catches.
        /// </summary>
        private static Sprite LoadSprite(string key)
        {
            if (key == null) return null;
            Sprite cached;
            if (Icons.TryGetValue(key, out cached) && cached) return cached;
            using (Stream manifest = typeof(Plugin).Assembly
                .GetManifestResourceStream("Jormungandr.RelicIcon." + key))
            {
                if (manifest == null) return null;
                using (BinaryReader reader = new BinaryReader(manifest))
                {
                    // 256*256*4 = 262144 raw RGBA32 bytes, with no header.
                    byte[] bytes = reader.ReadBytes(256 * 256 * 4);
                    if (bytes.Length != 256 * 256 * 4)
                        throw new InvalidDataException("Invalid relic icon size");
                    Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, true)
                    {
                        name = "RelicIcon_" + key,
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Trilinear
                    };
                    texture.SetPixelData(bytes, 0);
                    texture.Apply(true, true);
                    // The rect covers the whole texture, and the pivot is centered.
                    Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 256, 256),
                        new Vector2(0.5f, 0.5f));
                    Icons[key] = sprite;
                    return sprite;
                }
            }
        }

        /// <summary>
        /// Example: "Jormungandr_Relic_Flame(Clone)" gives "Flame". A name without the prefix gives
        /// null, which makes TryIcon and TryBuild return false.
        /// </summary>
        private static string Key(ItemDrop item)
        {
            if (!item) return null;
            string name = item.gameObject.name;
            if (!name.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            name = name.Substring(Prefix.Length);
            if (name.EndsWith("(Clone)", StringComparison.Ordinal))
                name = name.Substring(0, name.Length - 7).TrimEnd();
            return name;
        }

        /// <summary>
        /// Returns true only when a sprite loaded and replaced the icon array. A missing resource
        /// returns false without a log, while a malformed one logs a fallback warning.
        /// </summary>
        internal static bool TryIcon(ItemDrop item)
        {
            if (JormungandrNetworkSession.Headless) return false;
            string key = Key(item);
            if (key == null) return false;
            try
            {
                Sprite icon = LoadSprite(key);
                if (!icon) return false;
                // The array is replaced by a single-element array, so any other icon variants are
                // dropped.
                item.m_itemData.m_shared.m_icons = new[] { icon };
                Debug.Log("[Jormungandr/Relics] RELIC_ART_ICON " + key + " size=256");
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Jormungandr/Relics] RELIC_ART_ICON fallback "
                    + key + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Accepts only mesh or skinned mesh renderers. Neither the renderer nor any ancestor up to
        /// the ItemDrop may have an effect-like name, and the material may not use a particle,
        /// sprite, additive or flare shader. TryBuild uses the result to pick its last-resort
        /// shader and the layer, and to choose which renderers to hide.
        /// </summary>
        private static bool IsDonorGeometry(Renderer r)
        {
            if (!r || !(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) return false;
            for (Transform t = r.transform; t; t = t.parent)
            {
                string name = t.name.ToLowerInvariant();
                if (name.Contains("particle") || name.Contains("spark")
                    || name.Contains("flare") || name.Contains("effect")
                    || name.Contains("shine")
                    || name.StartsWith("fx") || name.StartsWith("vfx"))
                    return false;
                // The ItemDrop's own name is checked before the walk stops at it, so names above
                // the item are never examined.
                if (t.GetComponent<ItemDrop>()) break;
            }
            Material m = r.sharedMaterial;
            if (m && m.shader)
            {
                string shader = m.shader.name.ToLowerInvariant();
                if (shader.Contains("particle") || shader.Contains("sprite")
                    || shader.Contains("additive") || shader.Contains("flare"))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false and builds nothing when the session is headless, the name has no relic
        /// key, or no supported shader is found. Any exception during reading or building destroys
        /// what was created, logs a warning and returns false.
        /// </summary>
        internal static bool TryBuild(ItemDrop item)
        {
            string key = Key(item);
            if (JormungandrNetworkSession.Headless) return false;
            if (key == null) return false;
            // Collected before any relic art exists, inactive renderers included. The hiding loop
            // at the end therefore touches only renderers that were there beforehand.
            Renderer[] existing = item.GetComponentsInChildren<Renderer>(true);
            // Shader order: Standard, then Custom/Piece, then the shader of the first donor
            // renderer whose own shader is supported.
            Shader shader = Shader.Find("Standard");
            if (!shader || !shader.isSupported) shader = Shader.Find("Custom/Piece");
            if (!shader || !shader.isSupported)
            {
                foreach (Renderer r in existing) if (IsDonorGeometry(r)
                    && r.sharedMaterial && r.sharedMaterial.shader
                    && r.sharedMaterial.shader.isSupported)
                    { shader = r.sharedMaterial.shader; break; }
            }
            if (!shader || !shader.isSupported)
            {
                Debug.LogWarning("[Jormungandr/Relics] RELIC_ART_MODEL fallback "
                    + key + ": no supported solid shader");
                return false;
            }
            // New objects take the layer of the first donor renderer, or the item's layer when no
            // renderer qualifies.
            int layer = item.gameObject.layer;
            foreach (Renderer r in existing) if (IsDonorGeometry(r))
                { layer = r.gameObject.layer; break; }
            GameObject root = null;
            // Meshes and materials created so far; all of them are destroyed together with root if
            // a later read throws.
            var ownedObjects = new List<UnityEngine.Object>();
            try
            {
                using (Stream manifest = typeof(Plugin).Assembly
                    .GetManifestResourceStream("Jormungandr.RelicModel." + key))
                {
                    if (manifest == null)
                        throw new InvalidDataException("Missing embedded relic mesh " + key);
                    using (BinaryReader reader = new BinaryReader(manifest))
                    {
                        // Stream layout: signature, material count, then for each part three color
                        // bytes, a glow float, vertex and index counts, three floats per vertex
                        // and one int per index.
                        if (reader.ReadInt32() != 0x52454C31)
                            throw new InvalidDataException("Invalid relic mesh signature");
                        int materialCount = reader.ReadInt32();
                        // Checked before root is created, so a bad count leaves nothing to clean
                        // up.
                        if (materialCount < 1 || materialCount > 32)
                            throw new InvalidDataException("Invalid material count");
                        root = new GameObject("RelicArt_" + key) { layer = layer };
                        root.transform.SetParent(item.transform, false);
                        // Starting pose under the item. JormungandrRelicDropDisplay replaces
                        // rotation, position and scale every frame once it finds this root.
                        root.transform.localRotation =
                            Quaternion.Euler(-60f, 0f, 0f);
                        root.transform.localPosition = Vector3.up * 0.29f;
                        root.transform.localScale = Vector3.one * 1.25f;
                        for (int part = 0; part < materialCount; part++)
                        {
                            Color color = new Color32(reader.ReadByte(), reader.ReadByte(),
                                reader.ReadByte(), 255);
                            float glow = reader.ReadSingle();
                            Color emissionColor = color;
                            int vertexCount = reader.ReadInt32();
                            int indexCount = reader.ReadInt32();
                            // These limits bound allocation: 3 to 65000 vertices, and 3 to 200000
                            // indices in whole triangles.
                            if (vertexCount < 3 || vertexCount > 65000
                                || indexCount < 3 || indexCount % 3 != 0
                                || indexCount > 200000)
                                throw new InvalidDataException("Invalid relic mesh dimensions");
                            Vector3[] vertices = new Vector3[vertexCount];
                            Vector2[] uvs = new Vector2[vertexCount];
                            int[] triangles = new int[indexCount];
                            for (int v = 0; v < vertexCount; v++)
                            {
                                vertices[v] = new Vector3(reader.ReadSingle(),
                                    reader.ReadSingle(), reader.ReadSingle());
                                // Provisional UVs. The projection loop below overwrites the UV of
                                // every vertex that some triangle uses.
                                uvs[v] = new Vector2(vertices[v].x + 0.5f,
                                    vertices[v].y + 0.5f);
                            }
                            for (int v = 0; v < indexCount; v++)
                            {
                                int index = reader.ReadInt32();
                                // Every index must point inside this part's own vertex array,
                                // otherwise the part is rejected.
                                if (index < 0 || index >= vertexCount)
                                    throw new InvalidDataException("Invalid relic triangle");
                                triangles[v] = index;
                            }
                            // Project each triangle's vertices onto the plane its
                            // normal faces most, so the surface grain tiles evenly.
                            for (int v = 0; v < indexCount; v += 3)
                            {
                                int a = triangles[v], b = triangles[v + 1],
                                    c = triangles[v + 2];
                                // Only the largest absolute normal component matters, not its
                                // length. Example: a normal of (0, 2, 0.5) has ny largest, so the
                                // UVs are (x, z) times 4. Ties prefer x, then y.
                                Vector3 normal = Vector3.Cross(vertices[b] - vertices[a],
                                    vertices[c] - vertices[a]);
                                float nx = Mathf.Abs(normal.x), ny = Mathf.Abs(normal.y),
                                    nz = Mathf.Abs(normal.z);
                                foreach (int index in new[] { a, b, c })
                                {
                                    Vector3 p = vertices[index];
                                    // A vertex shared by triangles facing different axes keeps the
                                    // projection from the last triangle that uses it.
                                    uvs[index] = (nx >= ny && nx >= nz
                                        ? new Vector2(p.z, p.y)
                                        : ny >= nz ? new Vector2(p.x, p.z)
                                        : new Vector2(p.x, p.y)) * 4f;
                                }
                            }
                            Mesh mesh = new Mesh
                            {
                                name = "Relic_" + key + "_" + part
                            };
                            ownedObjects.Add(mesh);
                            // Vertices are assigned before triangles, because Unity checks
                            // triangle indices against the current vertex array.
                            mesh.vertices = vertices;
                            mesh.uv = uvs;
                            mesh.triangles = triangles;
                            // The stream stores no normals, so they are computed from triangle
                            // geometry.
                            mesh.RecalculateNormals();
                            mesh.RecalculateBounds();
                            Material mat = new Material(shader)
                            {
                                name = "RelicMaterial_" + key + "_" + part
                            };
                            ownedObjects.Add(mat);
                            // Both property names are tried so the color is set whichever naming
                            // the chosen shader uses.
                            foreach (string name in new[] { "_Color", "_BaseColor" })
                                if (mat.HasProperty(name)) mat.SetColor(name, color);
                            Texture2D surface = Grain();
                            foreach (string name in new[] { "_MainTex", "_BaseMap" })
                                if (mat.HasProperty(name))
                                    mat.SetTexture(name, surface);
                            if (mat.HasProperty("_Metallic"))
                                mat.SetFloat("_Metallic", glow > 0 ? 0.05f : 0.17f);
                            foreach (string name in new[] { "_Glossiness", "_Smoothness" })
                                if (mat.HasProperty(name)) mat.SetFloat(name, 0.18f);
                            if (glow > 0 && mat.HasProperty("_EmissionColor"))
                            {
                                mat.EnableKeyword("_EMISSION");
                                // Emission is the base color scaled by glow*0.75, clamped to
                                // [0.03, 0.48]. For example, glow 0.4 gives 0.3 and glow 2 gives
                                // 0.48. A glow of zero or less leaves emission off.
                                mat.SetColor("_EmissionColor", emissionColor
                                    * Mathf.Clamp(glow * 0.75f, 0.03f, 0.48f));
                            }
                            // Never use cutout or blend defines on this drop art.
                            mat.SetOverrideTag("RenderType", "Opaque");
                            // _Mode 0 and _Surface 0 select opaque on shaders that have them.
                            // Blend factors 1/0 with depth writes on match that setting.
                            if (mat.HasProperty("_Mode")) mat.SetFloat("_Mode", 0f);
                            if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 0f);
                            if (mat.HasProperty("_SrcBlend"))
                                mat.SetFloat("_SrcBlend", 1f);
                            if (mat.HasProperty("_DstBlend"))
                                mat.SetFloat("_DstBlend", 0f);
                            if (mat.HasProperty("_ZWrite"))
                                mat.SetFloat("_ZWrite", 1f);
                            mat.DisableKeyword("_ALPHATEST_ON");
                            mat.DisableKeyword("_ALPHABLEND_ON");
                            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                            // 2000 is Unity's Geometry queue, where opaque objects are drawn.
                            mat.renderQueue = 2000;
                            // Each part gets its own object with a filter and a renderer, on the
                            // same layer as root.
                            GameObject part_object = new GameObject("RelicPart_" + part) { layer = layer };
                            part_object.transform.SetParent(root.transform, false);
                            part_object.AddComponent<MeshFilter>().sharedMesh = mesh;
                            part_object.AddComponent<MeshRenderer>().sharedMaterial = mat;
                        }
                        // Only a direct child named "attach" is found. It is renamed so that
                        // Find("attach") returns the clone made below, and its renderers are
                        // disabled rather than removed.
                        Transform donor = item.transform.Find("attach");
                        if (donor)
                        {
                            donor.name = "Jorm_Relic_DonorAttach";
                            foreach (Renderer r in donor.GetComponentsInChildren<Renderer>(true))
                                r.enabled = false;
                        }
                        // Cloned after every part is built, so the stand copy contains all the
                        // parts. Its renderers reference the same meshes and materials.
                        GameObject stand = UnityEngine.Object.Instantiate(root, item.transform, false);
                        stand.name = "attach";
                        stand.transform.localPosition = Vector3.zero;
                        stand.transform.localRotation = Quaternion.identity;
                        stand.transform.localScale = Vector3.one * 0.85f;
                        // The clone takes the place of the native attach child,
                        // which item stands use as the displayed model.
                        stand.AddComponent<JormRelicStandArt>();
                        root.AddComponent<JormPolishEmission>();
                        stand.AddComponent<JormPolishEmission>();
                        // Added only if absent, so there is at most one display component per
                        // item.
                        if (!item.GetComponent<JormungandrRelicDropDisplay>())
                            item.gameObject.AddComponent<JormungandrRelicDropDisplay>();
                        foreach (Renderer r in existing) if (IsDonorGeometry(r))
                        {
                            // A native renderer may be enabled again later;
                            // forceRenderingOff keeps it hidden and leaves
                            // particles/effects untouched.
                            r.enabled = false;
                            r.forceRenderingOff = true;
                        }
                        Debug.Log("[Jormungandr/Relics] RELIC_ART_MODEL " + key
                            + " materials=" + materialCount);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // Destroying root also removes its part children. The loop then frees the meshes
                // and materials, which the parts only referenced.
                if (root) UnityEngine.Object.DestroyImmediate(root);
                foreach (UnityEngine.Object obj in ownedObjects) if (obj)
                    UnityEngine.Object.DestroyImmediate(obj);
                Debug.LogWarning("[Jormungandr/Relics] RELIC_ART_MODEL fallback "
                    + key + ": " + e.Message);
                return false;
            }
        }
    }

    // Poses the authored model on the ground beside the item; it adds no
    // gameplay logic and never changes ownership. The model is parented under
    // ItemDrop so Unity and Valheim both handle cleanup.
    internal sealed class JormungandrRelicDropDisplay : MonoBehaviour
    {
        /// <summary>
        /// Found by name in LateUpdate. While it is null, each frame tries again and returns early.
        /// </summary>
        private Transform modelRoot;
        private ZNetView view;
        /// <summary>
        /// Cached once with inactive colliders included. LateUpdate rechecks the enabled, trigger
        /// and active state each frame.
        /// </summary>
        private Collider[] physical;
        private Renderer[] geometry;
        private bool logged;
        private bool upright;
        /// <summary>
        /// The item's yaw when the model is first found. Later item rotation does not change the
        /// model's heading.
        /// </summary>
        private float yaw;

        /// <summary>
        /// Runs each frame in this order: locate the model, set its world pose, cancel inherited
        /// scale, then shift it vertically to the collider bottom.
        /// </summary>
        private void LateUpdate()
        {
            if (JormungandrNetworkSession.Headless) return;
            if (!view) view = GetComponent<ZNetView>();
            // Does nothing until the network view exists and is valid.
            if (!view || !view.IsValid()) return;
            if (!modelRoot)
            {
                const string prefix = "Jormungandr_Relic_";
                string name = gameObject.name;
                if (!name.StartsWith(prefix, StringComparison.Ordinal)) return;
                // This strips "(Clone)" anywhere in the name and trims trailing spaces.
                string key = name.Substring(prefix.Length).Replace("(Clone)", "").TrimEnd();
                modelRoot = transform.Find("RelicArt_" + key);
                if (!modelRoot) return;
                // The four listed keys stand upright with pitch 0. Every other key is tilted 72
                // degrees in world space.
                upright = key == "Flame" || key == "Crown" || key == "Time" || key == "Barrier";
                yaw = transform.eulerAngles.y;
                physical = GetComponentsInChildren<Collider>(true);
                geometry = modelRoot.GetComponentsInChildren<MeshRenderer>(true);
            }
            Quaternion target = Quaternion.Euler(upright ? 0f : 72f, yaw, 0f);
            modelRoot.SetPositionAndRotation(transform.position, target);
            // Cancel the item's inherited scale so the model keeps a fixed
            // world size, then lift it so its lowest point rests on the
            // item's physical bottom.
            Quaternion localToWorld = modelRoot.localRotation;
            // Measures the world length of each model axis after the item's transform, which is
            // the inherited scale along that axis. Example: with a uniform item scale of 0.5,
            // every axis measures 0.5, the local scale becomes 2.24, and the mesh shows at 1.12
            // times its size.
            float worldX = transform.TransformVector(localToWorld * Vector3.right).magnitude;
            float worldY = transform.TransformVector(localToWorld * Vector3.up).magnitude;
            float worldZ = transform.TransformVector(localToWorld * Vector3.forward).magnitude;
            // Max(0.001) keeps a zero inherited scale from dividing by zero.
            modelRoot.localScale = new Vector3(1.12f / Mathf.Max(0.001f, worldX),
                1.12f / Mathf.Max(0.001f, worldY),
                1.12f / Mathf.Max(0.001f, worldZ));
            float physicalBottom = float.PositiveInfinity;
            float modelBottom = float.PositiveInfinity;
            // Counts only enabled, non-trigger, active colliders outside the model. If none count,
            // the item's pivot height is used instead.
            foreach (Collider c in physical)
                if (c && c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy
                    && !c.transform.IsChildOf(modelRoot))
                    physicalBottom = Mathf.Min(physicalBottom, c.bounds.min.y);
            foreach (Renderer r in geometry)
                if (r && r.enabled) modelBottom = Mathf.Min(modelBottom, r.bounds.min.y);
            if (float.IsInfinity(physicalBottom)) physicalBottom = transform.position.y;
            // The shift is clamped to ±0.35 plus 0.015. Example: collider bottom 10.0 and model
            // bottom 10.5 give -0.5, which clamps to -0.35, for a move of -0.335. A model with no
            // enabled renderer is not moved.
            if (!float.IsInfinity(modelBottom))
                modelRoot.position += Vector3.up *
                    (Mathf.Clamp(physicalBottom - modelBottom, -0.35f, 0.35f) + 0.015f);
            // Logs once per component, on the first posed frame.
            if (!logged)
            {
                logged = true;
                Debug.Log("[Jormungandr/Relics] RELIC_WORLD_MODEL " + gameObject.name
                    + " renderers=" + geometry.Length + " extraColliders="
                    + modelRoot.GetComponentsInChildren<Collider>(true).Length
                    + " groundPose=true");
            }
        }
    }
}
