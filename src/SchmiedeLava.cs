/*
 * Animates the forge model's fire and lava. Start collects flame renderers, either from the
 * serialized list or by name and material. It records each flame's rest scale, rotation, lowest
 * pivot point and visibility, and gives it a tinted material. It also prepares instanced materials
 * for three named lava surfaces and adds a point light. Update runs a 12-second loop that bursts
 * the flames in turn, pulses the light and lava and scrolls the lava textures. It also reflects
 * the polishing state read through JormungandrForgeSmelter, with a flare and sound when polishing
 * ends. OnDestroy restores the original materials and transforms and destroys the created objects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    // ================================================================
    //  Schmiedelava – sprachloses 12-Sekunden-Feuerloop
    // ================================================================

    [DisallowMultipleComponent]
    public sealed class SchmiedeLava : MonoBehaviour
    {
        /// <summary>
        /// Scrolling texture for the channel and the bowl. Start replaces it whenever LoadEffect
        /// returns a texture.
        /// </summary>
        [SerializeField]
        private Texture2D ablaufTextur;

        /// <summary>
        /// When this list is non-empty, only these renderers count as flames and the name-based
        /// check is skipped.
        /// </summary>
        [SerializeField]
        private Renderer[] flammen;

        /// <summary>
        /// Per flame: rest localScale, rest localRotation, pivot in mesh space, the renderer and
        /// its original enabled state. OnDestroy restores all of these.
        /// </summary>
        private readonly List<(Transform transform, Vector3 scale,
            Quaternion rotation, Vector3 localPivot, Renderer renderer,
            bool visible)> flames = new List<(Transform, Vector3, Quaternion,
            Vector3, Renderer, bool)>();
        /// <summary>
        /// Original sharedMaterials paired with the tinted material that replaced them, so
        /// OnDestroy can swap them back and destroy the copy.
        /// </summary>
        private readonly List<(Renderer renderer,
            Material[] materials, Material material)> flameMaterials = new List<
            (Renderer, Material[], Material)>();
        /// <summary>
        /// Index into flames of the flame with the largest world-bounds height. It keeps its rest
        /// size while the other flames are scaled by 1.3.
        /// </summary>
        private int tallestFlame;
        private Renderer fugen;
        private Renderer ablauf;
        private Renderer becken;
        private GameObject fireEffects;
        private Light fireLight;

        private Material fugenMaterial;
        private Material ablaufMaterial;
        private Material beckenMaterial;
        /// <summary>
        /// Holds the finish tick only if polishing was active in the previous frame; Update uses
        /// this to detect when polishing ends.
        /// </summary>
        private ZNetView forgeView;
        private long previousFinish;
        /// <summary>
        /// Time.time at which the completion flare has fully faded.
        /// </summary>
        private float flareUntil;
        /// <summary>
        /// Next Time.time at which secretVisual is polled again.
        /// </summary>
        private float nextVisualState;
        private bool secretVisual;
        private JormPolishGlyph forgeGlyph;

        private void Start()
        {
            Debug.Log("Weltenschmiede: Feuerloop startet auf " +
                this.name, this);

            foreach (Renderer part in this.GetComponentsInChildren<Renderer>(true))
            {
                if (this.flammen != null && this.flammen.Length > 0
                    ? System.Array.IndexOf(this.flammen, part) >= 0
                    : IsFlame(part))
                {
                    Mesh flameMesh = GetFlameMesh(part);
                    if (!flameMesh)
                        continue;
                    // The pivot starts at the bounds center but is replaced by the first
                    // candidate, because any finite height beats the positive-infinity start. By
                    // the end, highest holds the lowest world Y found.
                    Vector3 pivot = flameMesh.bounds.center;
                    float highest = float.PositiveInfinity;
                    // An unreadable mesh gives no vertex data, so the bottom center of its local
                    // bounds is the only candidate.
                    Vector3[] pivotVertices = flameMesh.isReadable
                        ? flameMesh.vertices
                        : new[] { new Vector3(pivot.x, flameMesh.bounds.min.y,
                            pivot.z) };
                    foreach (Vector3 point in pivotVertices)
                    {
                        // Heights are compared in world space, so a rotated flame picks the vertex
                        // lowest in the scene. The stored pivot itself stays in mesh space.
                        float world = part.transform.TransformPoint(point).y;
                        if (world < highest)
                        {
                            highest = world;
                            pivot = point;
                        }
                    }
                    this.flames.Add((part.transform, part.transform.localScale,
                        part.transform.localRotation, pivot, part, part.enabled));
                    // ColorFlame runs after the Add, so flames.Count inside it already equals this
                    // flame's 1-based index.
                    this.ColorFlame(part);
                }

                // These prefix checks are independent of the flame test. A later match overwrites
                // an earlier one, so only the last matching renderer of each kind is used.
                if (part.name.StartsWith("Lava im Kohlebecken"))
                    this.becken = part;
                if (part.name.StartsWith("Lavafüllung"))
                    this.fugen = part;
                if (part.name.StartsWith("Lava in offener Rinne"))
                    this.ablauf = part;
            }

            // The seam lava gets no texture, only the flat red tint, and Update never scrolls it.
            if (this.fugen)
                this.fugenMaterial = Prepare(this.fugen, null,
                    new Color(0.58f, 0.045f, 0.012f));

            Texture2D flowingLava = JormungandrWorldForge
                .LoadEffect<Texture2D>("WeltenschmiedeLavaBrocken");
            // A loaded texture overrides the serialized one. If loading fails, the serialized
            // texture, possibly null, is used.
            if (flowingLava)
                this.ablaufTextur = flowingLava;

            if (this.ablauf)
                this.ablaufMaterial = Prepare(this.ablauf, this.ablaufTextur,
                    new Color(0.82f, 0.13f, 0.024f));
            if (this.becken)
                this.beckenMaterial = Prepare(this.becken, this.ablaufTextur,
                    new Color(0.68f, 0.15f, 0.022f));

            if (this.flames.Count > 0)
            {
                // Ties keep the earlier index; with a single flame the index stays 0.
                for (int i = 1; i < this.flames.Count; i++)
                {
                    if (this.flames[i].renderer.bounds.size.y >
                        this.flames[this.tallestFlame].renderer.bounds.size.y)
                        this.tallestFlame = i;
                }
                Debug.Log("Weltenschmiede: 12-Sekunden-Feuerloop mit " +
                    this.flames.Count + " Flammen.", this);
            }
            else
            {
                Debug.LogWarning("Weltenschmiede: Keine Flammen-Meshes unter " +
                    this.name + " gefunden.", this);
            }
            // The light object is created only when there is a bowl or at least one flame.
            if (this.becken || this.flames.Count > 0)
                this.CreateFire();
        }

        /// <summary>
        /// A skinned renderer carries its own mesh. Any other renderer needs a MeshFilter,
        /// otherwise this returns null.
        /// </summary>
        private static Mesh GetFlameMesh(Renderer part)
        {
            if (part is SkinnedMeshRenderer skinnedFlame)
                return skinnedFlame.sharedMesh;
            return part.TryGetComponent(out MeshFilter filter)
                ? filter.sharedMesh
                : null;
        }

        /// <summary>
        /// Matches on the renderer name, the mesh name or any shared material name. Renderers
        /// without a mesh never count.
        /// </summary>
        private static bool IsFlame(Renderer part)
        {
            Mesh mesh = GetFlameMesh(part);
            if (!mesh) return false;
            if (part.name.StartsWith("Flammenzunge") ||
                mesh.name.StartsWith("Flammenzunge"))
                return true;
            foreach (Material material in part.sharedMaterials)
                if (material && material.name.StartsWith("Türkise Flammen"))
                    return true;
            return false;
        }

        private void ColorFlame(Renderer part)
        {
            Shader shader = JormungandrWorldForge
                .LoadEffect<Shader>("SchmiedeFeuerfarben");
            // Without a supported shader, the flame keeps its own materials and is not added to
            // flameMaterials.
            if (!shader || !shader.isSupported)
                return;
            Mesh mesh = GetFlameMesh(part);
            if (!mesh)
                return;

            // The GLB's transformed Y axis is the only reliable local
            // flame height. Height 0 is the tongue tip and 1 its base.
            Bounds bounds = mesh.bounds;
            // The transpose turns world up into the second row of localToWorld, the local
            // direction in which world height grows fastest, including non-uniform scale. For a
            // flame rotated 90° about Z, it points along local +X.
            Vector3 upward = part.transform.localToWorldMatrix
                .transpose.MultiplyVector(Vector3.up).normalized;
            // The half size of the local bounds measured along that direction; taking absolute
            // components makes every axis add positively. Example: extents (0.1, 0.4, 0.1) with
            // upward (0, 1, 0) give 0.4.
            float extent = Vector3.Dot(bounds.extents, new Vector3(
                Mathf.Abs(upward.x), Mathf.Abs(upward.y), Mathf.Abs(upward.z)));
            Material colored = new Material(shader);
            // W is the lowest projection of the bounds onto upward, and _Span is the full length,
            // at least 0.001. With center (0, 0.5, 0) and the example above, w is 0.1 and the span
            // is 0.8.
            colored.SetVector("_Height", new Vector4(upward.x, upward.y,
                upward.z, Vector3.Dot(bounds.center, upward) - extent));
            colored.SetFloat("_Span", Mathf.Max(0.001f, extent * 2f));
            // Per-flame offset: the first flame gets 2.13 and the second 4.26.
            colored.SetFloat("_Phase", this.flames.Count * 2.13f);

            Material[] originals = part.sharedMaterials;
            Material[] replacements = new Material[originals.Length];
            // Every submaterial slot receives the same tinted material.
            for (int i = 0; i < replacements.Length; i++)
                replacements[i] = colored;
            part.sharedMaterials = replacements;
            this.flameMaterials.Add((part, originals, colored));
        }

        private void CreateFire()
        {
            Vector3 center = Vector3.zero;
            // The summed flame positions are used only when there is no bowl.
            foreach((Transform transform, _, _, _, _, _) in this.flames)
                center += transform.position;
            this.fireEffects = new GameObject("Schmiedefeuer");
            this.fireEffects.transform.SetParent(this.transform, false);
            // The light sits 0.65 m above the bowl's bounds center, or, without a bowl, 0.65 m
            // above the average flame position.
            this.fireEffects.transform.position = this.becken
                ? this.becken.bounds.center + Vector3.up * 0.65f
                : center / Mathf.Max(1, this.flames.Count) +
                    Vector3.up * 0.65f;
            this.fireLight = this.fireEffects.AddComponent<Light>();
            this.fireLight.type = LightType.Point;
            this.fireLight.color = new Color(1f, 0.035f, 0.012f);
            this.fireLight.range = 8.5f;
            this.fireLight.intensity = 2.15f;
            this.fireLight.renderMode = LightRenderMode.ForcePixel;
            this.fireLight.shadows = LightShadows.None;
            Debug.Log("[Jormungandr] FORGE_BOWL_LIGHT_READY range=" +
                this.fireLight.range + " bowl=" +
                (this.becken != null));
        }

        private static Material Prepare(Renderer part, Texture2D texture,
            Color color)
        {
            // Falls back to a copy of the renderer's current shared material when the lava shader
            // is missing or unsupported.
            Shader shader = JormungandrWorldForge.LoadEffect<Shader>(
                "SchmiedeLavaOberflaeche");

            // An instantiated material avoids mutating the model's
            // shared lava materials.
            Material material = shader && shader.isSupported
                ? new Material(shader) : new Material(part.sharedMaterial);
            part.sharedMaterial = material;

            // With a texture, a white tint leaves it unaltered. Without one, the given color is
            // shown over Unity's built-in white texture.
            material.color = texture ? Color.white : color;
            // Repeat wrapping lets Update scroll the offset indefinitely through Mathf.Repeat.
            if (texture)
                texture.wrapMode = TextureWrapMode.Repeat;
            material.mainTexture = texture
                ? texture : Texture2D.whiteTexture;
            // _Flow is set only if the shader has it: 1 with a texture, 0 without.
            if (material.HasProperty("_Flow"))
                material.SetFloat("_Flow", texture ? 1f : 0f);

            material.EnableKeyword("_EMISSION");
            if (texture && material.HasProperty("_EmissionMap"))
                material.SetTexture("_EmissionMap", texture);
            return material;
        }

        private void Update()
        {
            JormungandrAudio.Loop("forge_" + this.GetInstanceID(),
                "forge_loop", this.transform.position, 0.6f, -1f);
            // Seconds into the current 12-second loop, shared by all flames.
            float phase = Mathf.Repeat(Time.timeSinceLevelLoad, 12f);
            // Pulse ranges from about 0.33 to 0.95; at phase 0 it is 0.64.
            float pulse = 0.64f +
                0.23f * Mathf.Sin(phase * 1.85f) +
                0.08f * Mathf.Sin(phase * 4.2f);

            // Looked up lazily, and again on each frame while it is still missing.
            if (!this.forgeView)
                this.forgeView = this.GetComponentInParent<ZNetView>();
            long pieceFinish = JormungandrForgeSmelter.Finish(
                this.forgeView);
            // The finish value is compared with network time ticks. Without ZNet, nothing counts
            // as polishing.
            long now = ZNet.instance == null ? 0L
                : ZNet.instance.GetTime().Ticks;
            bool piecePolishing = pieceFinish > 0L && ZNet.instance != null &&
                pieceFinish > now;
            // SecretVisual is refreshed twice per second rather than every frame.
            if (Time.time >= this.nextVisualState)
            {
                this.nextVisualState = Time.time + 0.5f;
                this.secretVisual = JormungandrForgeSmelter.SecretVisual(
                    this.forgeView);
            }
            // Created once, and only after polishing has been seen. Its color is fixed here, but
            // SetActivity below updates it every frame.
            if (this.forgeView && this.forgeView.IsValid() && !this.forgeGlyph &&
                (piecePolishing || this.previousFinish > 0L))
            {
                this.forgeGlyph = JormPolishGlyph.Create(
                    this.forgeView.transform, Vector3.up * 0.12f, 2.1f,
                    this.secretVisual ? new Color(0.6f, 0.3f, 1f) :
                    new Color(1f, 0.3f, 0.045f), 8, 0f);
            }
            // Polishing was active last frame, has ended now, and the finish tick is still set, so
            // a 1.2 s flare and the craft sound start. If the finish was cleared to 0 instead,
            // there is no flare.
            if (this.previousFinish > 0L && !piecePolishing && pieceFinish > 0L)
            {
                this.flareUntil = Time.time + 1.2f;
                JormungandrAudio.Play("forge_craft",
                    this.transform.position, 1f, 1f, null, false, false);
            }
            this.previousFinish = piecePolishing ? pieceFinish : 0L;
            // Falls linearly from 1 to 0 over 1.2 s. For example, 0.6 s after completion it is
            // 0.5; long afterwards it stays clamped at 0.
            float flare = Mathf.Clamp01((this.flareUntil - Time.time) / 1.2f);
            // While polishing, the activity is 0.65 + 0.25 × pulse, about 0.73 to 0.89; otherwise
            // it follows the flare.
            if (this.forgeGlyph)
                this.forgeGlyph.SetActivity(piecePolishing
                    ? (0.65f + 0.25f * pulse) : flare,
                    this.secretVisual
                        ? new Color(0.6f, 0.3f, 1f)
                        : new Color(1f, 0.3f, 0.045f));
            if (this.fireLight)
            {
                // The light is on only when the local player is within 30 m, compared as a squared
                // distance of 900.
                this.fireLight.enabled = Player.m_localPlayer &&
                    (Player.m_localPlayer.transform.position -
                    this.fireLight.transform.position).sqrMagnitude <
                    30f * 30f;
                // Example: polishing with pulse 0.64 and no flare gives 2.15 + 0.115 + 0.7, about
                // 2.97.
                this.fireLight.intensity = 2.15f + 0.18f * pulse +
                    (piecePolishing ? 0.7f : 0f) + flare * 1.6f;
                this.fireLight.color = piecePolishing || flare > 0f
                    ? (this.secretVisual
                        ? new Color(0.85f, 0.15f, 1f)
                        : new Color(1f, 0.36f, 0.045f))
                    : new Color(1f, 0.035f, 0.012f);
            }

            for (int i = 0; i < this.flames.Count; i++)
            {
                var flame = this.flames[i];
                // Flames are staggered evenly across the loop; with 4 flames, the offsets are 0,
                // 3, 6 and 9 s.
                float localOffset = 12f * i / this.flames.Count;
                float local = Mathf.Repeat(phase - localOffset, 12f);
                // Burst rises over a flame's first 0.65 s, holds at 1 until 2.45 s and reaches 0
                // at 3.95 s, since SmoothStep clamps its input. The flame is hidden for the rest
                // of its 12 s.
                float burst = Mathf.SmoothStep(0f, 1f, local / 0.65f) *
                    (1f - Mathf.SmoothStep(0f, 1f, (local - 2.45f) / 1.5f));
                // A flame that started disabled stays hidden throughout.
                flame.renderer.enabled = flame.visible && burst > 0.015f;
                if (!flame.renderer.enabled)
                    continue;

                // Records the pivot's world position before the new scale and rotation, so the
                // shift below can move it back there.
                Vector3 before = flame.transform.TransformPoint(flame.localPivot);
                float wave = Mathf.Sin(local * (4.5f + 0.3f * i) + i * 2.1f);
                float detail = Mathf.Sin(local * 9.1f + i * 1.4f);
                float width = Mathf.Lerp(0.55f, 1.05f, burst);
                // This value is a size factor: the tallest flame keeps its rest scale and every
                // other flame is scaled by 1.3.
                float brightness = i == this.tallestFlame ? 1f : 1.3f;
                // Height is burst times 0.68 to 1.08 from the two waves, raised up to 1.8 times
                // during a flare.
                flame.transform.localScale = Vector3.Scale(flame.scale * brightness,
                    new Vector3(width, burst * (0.88f + 0.16f * wave + 0.04f * detail) * (1f + flare * 0.8f),
                        width));
                flame.transform.localRotation = flame.rotation *
                    Quaternion.Euler(8f * wave, 0f, 7f * detail);
                // Rotation and nonuniform scale must not detach the lit base.
                flame.transform.position += before -
                    flame.transform.TransformPoint(flame.localPivot);
            }

            // Cycles between 0 and 1 with a period of about 2.86 s (2π / 2.2), independent of the
            // 12-second loop.
            float slow = 0.5f - 0.5f * Mathf.Cos(Time.time * 2.2f);
            Color mineral = Color.Lerp(
                new Color(0.62f, 0.085f, 0.012f),
                new Color(1f, 0.48f, 0.028f), slow);
            if (this.fugenMaterial)
                ApplyHeat(this.fugenMaterial, mineral, slow);
            if (this.beckenMaterial)
            {
                // The negative offset scrolls the bowl texture along V at 0.13 per second; the
                // channel below scrolls at 0.39.
                this.beckenMaterial.SetTextureOffset("_MainTex", new Vector2(0f,
                    -Mathf.Repeat(Time.time * 0.13f, 1f)));
                // Heat is 0.85 while polishing; otherwise it runs from 1 at the start of a flare
                // down to 0.35.
                ApplyHeat(this.beckenMaterial, piecePolishing
                    ? (this.secretVisual
                        ? new Color(0.65f, 0.12f, 0.9f)
                        : new Color(1f, 0.42f, 0.045f))
                    : new Color(0.85f, 0.055f, 0.012f),
                    piecePolishing ? 0.85f : Mathf.Lerp(0.35f, 1f, flare));
            }
            if (this.ablaufMaterial)
            {
                Vector2 lavaOffset = new Vector2(0f,
                    -Mathf.Repeat(Time.time * 0.39f, 1f));
                this.ablaufMaterial.SetTextureOffset("_MainTex", lavaOffset);
                // The emission map gets the same offset, so the glow moves with the texture.
                if (this.ablaufMaterial.HasProperty("_EmissionMap"))
                    this.ablaufMaterial.SetTextureOffset("_EmissionMap", lavaOffset);
                ApplyHeat(this.ablaufMaterial,
                    new Color(0.68f, 0.15f, 0.022f), 0.35f);
            }
        }

        /// <summary>
        /// Emission is the color scaled from 0.45 at heat 0 up to 1.4 at heat 1; the channel's
        /// fixed heat of 0.35 gives about 0.78.
        /// </summary>
        private static void ApplyHeat(Material material, Color color, float heat)
        {
            material.color = color;
            if (material.HasProperty("_EmissionColor"))
                material.SetColor("_EmissionColor",
                    color * Mathf.Lerp(0.45f, 1.4f, heat));
        }

        private void OnDestroy()
        {
            foreach(var flame in this.flameMaterials)
            {
                if(flame.renderer)
                    flame.renderer.sharedMaterials = flame.materials;
                if(flame.material)
                    UnityEngine.Object.Destroy(flame.material);
            }
            // Rest scale, rotation and visibility come back, but the position shift keeps the
            // pivot where the current pose has it, as in Update.
            foreach(var flame in this.flames)
            {
                if(!flame.transform)
                    continue;
                Vector3 before = flame.transform.TransformPoint(flame.localPivot);
                flame.renderer.enabled = flame.visible;
                flame.transform.localScale = flame.scale;
                flame.transform.localRotation = flame.rotation;
                flame.transform.position += before -
                    flame.transform.TransformPoint(flame.localPivot);
            }
            // Destroying this object also removes the point light it carries.
            if (this.fireEffects)
                UnityEngine.Object.Destroy(this.fireEffects);
            if (this.fugenMaterial)
                UnityEngine.Object.Destroy(this.fugenMaterial);
            if (this.ablaufMaterial)
                UnityEngine.Object.Destroy(this.ablaufMaterial);
            if (this.beckenMaterial)
                UnityEngine.Object.Destroy(this.beckenMaterial);
        }
    }
}
