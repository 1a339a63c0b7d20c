/*
 * Builds one shared set of Hatred meshes and transparent materials on the first Attach, and every
 * later Attach only adds renderers that point at those same meshes and materials, so all
 * miniatures show identical geometry. Tick runs from the motion component's LateUpdate while the
 * local player is within 35 units. It advances one static clock and, at most 15 times a second,
 * re-poses everything through Pose. Pose sets projectionScale and opacity before each posing step.
 * UploadHatredLayer, handed to JormHatredVisualArt as its upload delegate and also called directly
 * for the horizon, reads them to flatten points and fade alpha.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    // The Wanderers' Memory miniature. It reuses the single application-lifetime Hatred mesh set. 
    // No second geometry builder, no second finale timeline.
    internal sealed class JormungandrMemoryHatredArt
    {
        /// <summary>
        /// Age units per real second; at 2, the 720-unit cycle in CurrentAge repeats every 360
        /// seconds.
        /// </summary>
        internal const float Speed = 2.0f;
        internal const float Duration = 360.0f;
        /// <summary>
        /// Created lazily by the first Attach; static, so every miniature and every motion
        /// component drives the same instance.
        /// </summary>
        private static JormungandrMemoryHatredArt shared;
        private static bool commandInstalled;
        private static bool clockStarted;
        /// <summary>
        /// Time.time at which age 0 began; only meaningful once clockStarted is true.
        /// </summary>
        private static float start = -1.0f;
        private static float nextUpdate = -1.0f;
        private readonly List<Mesh> layers = new List<Mesh>();
        private readonly List<Material> materials = new List<Material>();
        private Mesh horizonCore;
        private Mesh horizonHalo;
        private Vector3[] corePoints;
        private Vector3[] haloPoints;
        private Color[] coreColors;
        private Color[] haloColors;
        /// <summary>
        /// Starts true so the constructor's first Pose always places the burst meshes once.
        /// </summary>
        private bool burstWasVisible;
        /// <summary>
        /// Both are read by UploadHatredLayer, so Pose must set them before each call that uploads.
        /// </summary>
        private float projectionScale = 1.0f;
        private float opacity = 1.0f;
        /// <summary>
        /// Per-mesh output buffers, allocated on a mesh's first upload and reused afterwards to
        /// avoid per-frame allocation.
        /// </summary>
        private readonly Dictionary<Mesh, Vector3[]> projected = new Dictionary<Mesh, Vector3[]>();
        private readonly Dictionary<Mesh, Color[]> tinted = new Dictionary<Mesh, Color[]>();
        private readonly JormHatredVisualArt hatredArt;

        private JormungandrMemoryHatredArt(Shader shader)
        {
            hatredArt = new JormHatredVisualArt(UploadHatredLayer);
            horizonCore = JormHatredVisualArt.MakeHorizonCore();
            horizonHalo = JormHatredVisualArt.MakeHorizonHalo();
            // Keeps the unprojected vertices and colors, because UploadHatredLayer overwrites the
            // mesh itself and reprojecting its own output would distort further each pose.
            corePoints = horizonCore.vertices;
            coreColors = horizonCore.colors;
            haloPoints = horizonHalo.vertices;
            haloColors = horizonHalo.colors;
            // Insertion order sets each layer's render queue, so back layers draw first and burst
            // layers last.
            foreach (Mesh back in hatredArt.Back) AddLayer(back, shader);
            AddLayer(horizonCore, shader);
            AddLayer(horizonHalo, shader);
            foreach (Mesh interior in hatredArt.Interior) AddLayer(interior, shader);
            foreach (Mesh front in hatredArt.Front) AddLayer(front, shader);
            foreach (Mesh fracture in hatredArt.Fractures) AddLayer(fracture, shader);
            foreach (Mesh meteor in hatredArt.Meteors) AddLayer(meteor, shader);
            foreach (Mesh burst in hatredArt.Burst) AddLayer(burst, shader);
            burstWasVisible = true;
            // Matches the age of 90 that CurrentAge reports before the clock starts.
            Pose(90F);
            Debug.Log("[Jormungandr/Wanderer] WANDERER_MEMORY_HATRED: source=shared_hatred_visual_art speed=2 duration=360 layers=" + layers.Count
                + " shared=True localOnly=True");
        }

        private void AddLayer(Mesh mesh, Shader shader)
        {
            // Queue rises with the layer count, e.g. the first layer gets 3001 and the third 3003,
            // fixing draw order among transparent layers.
            Material material = new Material(shader) { name = "Memory " + mesh.name, color = Color.white, renderQueue = 3001 + layers.Count };
            // Each property is set only if the shader exposes it, giving alpha blending, no
            // culling and no depth writes.
            if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (material.HasProperty("_Cull")) material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
            if (material.HasProperty("_ZTest")) material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            layers.Add(mesh);
            materials.Add(material);
        }

        internal static void Attach(Transform parent, Shader shader, bool animate)
        {
            // The shader argument matters only on this first call; later calls reuse the existing
            // materials.
            if (shared == null) shared = new JormungandrMemoryHatredArt(shader);
            for (int i = 0; i < shared.layers.Count; i++)
            {
                GameObject go = new GameObject("Captured " + shared.layers[i].name) { layer = parent.gameObject.layer };
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = shared.layers[i];
                Renderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = shared.materials[i];
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            // Only parents given this component ever call Tick; others stay frozen at the last
            // shared pose.
            if (animate) parent.gameObject.AddComponent<JormungandrMemoryHatredMotion>();
            if (!commandInstalled && Plugin.DevelopmentToolsEnabled)
            {
                commandInstalled = true;
                new Terminal.ConsoleCommand("jrm_wanderer_memory_finale", "Seek miniature Hatred Ragnarok to its critical phase (solo devcommands).",
                    (Terminal.ConsoleEventArgs args) =>
                {
                    // Runs only with cheats on, on a non-dedicated host with exactly one player
                    // and a local player present.
                    if (!args.Context.IsCheatsEnabled() || ZNet.instance == null || !ZNet.instance.IsServer()
                        || ZNet.instance.IsDedicated() || ZNet.instance.GetNrOfPlayers() != 1 || Player.m_localPlayer == null) return;
                    // Backdating start by 285 seconds makes CurrentAge 285 × 2 = 570 at once;
                    // clearing nextUpdate makes the next Tick pose immediately.
                    start = Time.time - 285F;
                    clockStarted = true;
                    nextUpdate = -1F;
                    args.Context.AddString("Memory miniature: original age 570/720; supernova in 15 seconds.");
                }, true, false, false, false, false, true);
            }
        }

        internal static float CurrentAge
        {
            // Example: 400 seconds after start gives 800, which wraps to 80; Max keeps a start in
            // the future from yielding a negative age.
            get { return clockStarted ? Mathf.Repeat(Mathf.Max(0F, Time.time - start) * Speed, 720F) : 90F; }
        }

        internal static void SampleLight(out Color color, out float intensity, out float range)
        {
            float age = CurrentAge;
            float nova = JormHatredFinaleTimeline.NovaEnvelope(age);
            // Golden mixes 80% nova and 20% ignition; at 0 the light is the first color with
            // intensity 1.65 and range 5.4, at 1 the second color with 6.0 and 9.8.
            float golden = Mathf.Clamp01(nova * 0.8F + JormHatredFinaleTimeline.Ignition(age) * 0.2F);
            color = Color.Lerp(new Color(1F, 0.1F, 0.33F), new Color(1F, 0.56F, 0.26F), golden);
            intensity = 1.65F + 4.35F * golden;
            range = 5.4F + 4.4F * golden;
        }

        internal static void Tick()
        {
            if (shared == null) return;
            float now = Time.time;
            // Starts the clock on the first Tick, or restarts it at age 0 if the current time is
            // earlier than start.
            if (!clockStarted || now < start)
            {
                start = now;
                clockStarted = true;
                nextUpdate = -1F;
            }
            if (now < nextUpdate) return;
            // Throttles posing to once every 1/15 second, however many motion components call Tick
            // in a frame.
            nextUpdate = now + (1.0F / 15.0F);
            shared.Pose(CurrentAge);
        }

        private void UploadHatredLayer(Mesh mesh, Vector3[] points, Color[] colors)
        {
            // Buffers are sized from the first call; later calls loop over that stored length.
            if (!projected.TryGetValue(mesh, out Vector3[] world))
            {
                world = new Vector3[points.Length];
                projected.Add(mesh, world);
                tinted.Add(mesh, new Color[colors.Length]);
            }
            Color[] output = tinted[mesh];
            for (int i = 0; i < world.Length; i++)
            {
                Vector3 p = points[i];
                float distance = p.magnitude;
                // Zero-length points fall back to straight up to avoid dividing by zero.
                Vector3 direction = distance > 0.0001F ? p / distance : Vector3.up;
                Vector3 local = new Vector3(direction.x * 0.321F * projectionScale,
                    direction.z * 0.321F * projectionScale,
                    (direction.y - 0.5F) * 0.085F - (distance - 1F) * 0.300F);
                world[i] = Vector3.ClampMagnitude(local, 0.331F);
                Color c = colors[i];
                // An opacity of 0 hides the layer without touching its geometry.
                c.a *= opacity;
                output[i] = c;
            }
            mesh.vertices = world;
            mesh.colors = output;
            // Clamped points lie within radius 0.331, which fits inside this box of half-size
            // 0.34.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 0.68F);
        }

        private void Pose(float age)
        {
            float star = (float)JormCelestialDesign.Opening(age);
            float eclipse = 1F - JormHatredFinaleTimeline.HoleFade(age);
            // Collapse scales only the two horizon uploads; it is reset to 1 before fractures are
            // posed.
            projectionScale = JormHatredFinaleTimeline.Collapse(age);
            opacity = star * eclipse;
            hatredArt.PoseHorizon(age);
            UploadHatredLayer(horizonCore, corePoints, coreColors);
            UploadHatredLayer(horizonHalo, haloPoints, haloColors);
            projectionScale = 1F;
            hatredArt.PoseFractures(age, 1F);
            // Meteors fade out as Night rises.
            opacity = star * (1F - JormHatredFinaleTimeline.Night(age));
            hatredArt.PoseFinaleMeteors(Mathf.Min(age, 720F));
            // Burst layers are visible only for ages 480 up to but not including 675.
            bool bloom = age >= 480F
                && age < 675F;
            opacity = bloom ? star : 0F;
            // The burst is also posed on the first call after bloom ends, so its opacity-0 upload
            // hides it; afterwards posing is skipped.
            if (bloom || burstWasVisible) hatredArt.PoseFinaleBurst(age);
            burstWasVisible = bloom;
        }
    }

    public sealed class JormungandrMemoryHatredMotion : MonoBehaviour
    {
        private void LateUpdate()
        {
            Player local = Player.m_localPlayer;
            // Squared distance compares against 35 units without a square root.
            if (local && (local.transform.position - transform.position).sqrMagnitude < 35F * 35F)
                JormungandrMemoryHatredArt.Tick();
        }
    }
}
