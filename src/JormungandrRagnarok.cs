/*
 * Runs one timed sea storm around a point fixed at sea level, from a short overture through a
 * 720-second storm to a handover into its epilogue. Begin creates the single Active instance and
 * decodes saved reward flags. Update first draws the contracting front until `started` is reached,
 * then StartStorm takes over weather, sky, fog, audio and scenery. Update, LateUpdate, FixedUpdate
 * and the Camera.onPreCull hook DrawSkyRift then all read the same clock, age = Time.time -
 * started, and the derived Strength. Finish puts back the environment, render settings, clouds and
 * water tint before destroying the object, and OnDestroy frees the meshes, materials and clips.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    internal sealed class JormungandrRagnarok : MonoBehaviour
    {
        /// <summary>
        /// Set only by BeginCoopObserver. When true, DropLoot, RecordRewardProgress and
        /// TryEarlyDepthScale do nothing, and Update skips clearing the pending reward when the
        /// storm ends.
        /// </summary>
        private bool coopObserver;
        /// <summary>
        /// Storm length in seconds, counted from `started`. Strength reaches zero at this age, and
        /// Update only finishes once age is at least this value and JormRagnarokArtRules.CanFinish
        /// agrees.
        /// </summary>
        private const float Duration = 720f;
        /// <summary>
        /// Seconds of overture between Begin and StartStorm, unless Begin is called with immediate
        /// = true.
        /// </summary>
        private const float Delay = 6f;
        /// <summary>
        /// Length of the final fade in seconds: Strength = (Duration - age) / Fade, so at age 708
        /// it is 0.5. The same constant also sets some distances: the top of the loot beam, the
        /// nearest shore scan, the sway of the silhouette, the highest bolt elevation and the angle
        /// step of the footprint search.
        /// </summary>
        private const float Fade = 24f;
        /// <summary>
        /// Event origin. Begin replaces its y with the sea level, so every height offset below is
        /// measured from the water.
        /// </summary>
        private Vector3 center;
        /// <summary>
        /// Time.time at which storm age is zero. It is in the future during the overture, so age is
        /// negative then. SeekStorm, ApplySharedTime and BeginCoopObserver move it to jump or align
        /// the timeline.
        /// </summary>
        private float started;
        private float nextLightning;
        private float boltStarted;
        private float boltEnds;
        private float nextWaterScan;
        /// <summary>
        /// Sea level from ZoneSystem, or the y of the start point when no ZoneSystem exists. It is
        /// the fallback height wherever no WaterVolume is found.
        /// </summary>
        private float sea;
        /// <summary>
        /// ZNet instance captured at Begin. Update finishes the storm as soon as ZNet.instance
        /// differs from it, and Finish only restores render settings while it is unchanged.
        /// </summary>
        private ZNet world;
        private EnvMan environment;
        private EnvSetup stormSetup;
        /// <summary>
        /// Forced environment name that was active before StartStorm. Finish writes it back into
        /// EnvMan's m_forceEnv through reflection.
        /// </summary>
        private string previousEnvironment;
        /// <summary>
        /// Scene identifier. It is a 32-digit hex GUID unless a pending token is passed in. It is
        /// written into the seed item's custom data, into vessel ZDOs, into the depth scale ZDO and
        /// into the saved reward record.
        /// </summary>
        private string token;
        /// <summary>
        /// Persistence key for the pending reward. While it is empty, RecordRewardProgress saves
        /// nothing. Update clears it once the storm completes.
        /// </summary>
        private string rewardPath;
        /// <summary>
        /// Last flag set that Plugin.SavePendingReward accepted. A value of -1 means nothing has
        /// been saved yet, so the first call always writes.
        /// </summary>
        private int recordedRewardFlags;
        private bool oldDebugWind;
        private bool lootDropped;
        private bool trophyDropped;
        private bool scalesDropped;
        private bool finishing;
        private bool hateRuneDropped;
        private bool heartRequired;
        private bool heartDropped;
        /// <summary>
        /// Number of scales to drop. Zero marks scales as already dropped in Begin.
        /// </summary>
        private int scaleLoot;
        private bool visualPreview;
        private int boatsCreated;
        private bool overtureStarted;
        private bool windCaptured;
        private float nextWindUpdate;
        private float nextOpeningWave;
        private LineRenderer stormFront;
        private LineRenderer stormFoam;
        private LineRenderer lootSignal;
        private GameObject trophyObject;
        private GameObject seedObject;
        private WaterVolume frontWater;
        /// <summary>
        /// Seconds the ring front takes to grow from 5 m to FrontReach after a surge, and the time
        /// base for when shore impacts arrive.
        /// </summary>
        private const float WaveDuration = 15f;
        /// <summary>
        /// Length of the opening calm that StormPulse fades out over, and the first offset of the
        /// surge schedule.
        /// </summary>
        private const float FirstSurge = 42f;
        /// <summary>
        /// Seconds between surges after the first one.
        /// </summary>
        private const float SurgeCycle = 72f;
        /// <summary>
        /// Added to FirstSurge to give the first surge age, 42 + 49 = 91. Later surges fall at 163,
        /// 235 and so on, and stop before age 696.
        /// </summary>
        private const float SurgeCrest = 49f;
        /// <summary>
        /// Seconds before each surge during which the undertow pulls the front inward, calms the
        /// wind and suppresses random lightning.
        /// </summary>
        private const float UndertowWindow = 8f;
        /// <summary>
        /// Length of one depth-presence cycle. Each new cycle may pick a fresh anchor and play the
        /// groan.
        /// </summary>
        private const float DepthPulseSeconds = 15f;
        /// <summary>
        /// Largest radius of the ring front, and the farthest distance the shore scan in
        /// BuildApocalypseScenery walks out.
        /// </summary>
        private const float FrontReach = 245f;
        /// <summary>
        /// Seconds of dawn at the end of the storm: DawnProgress runs from age 684 to 720.
        /// </summary>
        private const float DawnWindow = 36f;
        private Mesh skyRiftMesh;
        private Mesh stormSkyMesh;
        private Mesh riftDetailMesh;
        private RiftPulseMesh riftRimPulse;
        private RiftPulseMesh riftDetailPulse;
        private float nextRiftDeform;
        /// <summary>
        /// Equal to the eight layers per column of the rift mesh. The rim lookups below index
        /// rim[column * 8 + layer] with the literal 8.
        /// </summary>
        private const int RiftRimStride = 8;
        private Material skyRiftMaterial;
        private UnityEngine.Rendering.CommandBuffer skyRiftCommands;
        private MaterialPropertyBlock skyRiftProperties;
        private Camera skyCamera;
        private LineRenderer shadowSpines;
        private Vector3 shadowForward;
        private Vector3 shadowOrigin;
        private Mesh depthGlowMesh;
        private MeshRenderer depthGlow;
        private Material depthGlowMaterial;
        private Light depthLight;
        private Light lightningLight;
        private Vector3 lightningLightAnchor;
        private float nextWaterBolt;
        private float nextGreatBolt;
        private float revealSeconds;
        private LineRenderer waterBolt;
        private LineRenderer waterShock;
        private LineRenderer waterSpray;
        private Vector3 waterBoltPoint;
        /// <summary>
        /// Index list of the current bolt, ordered stage by stage so that a prefix of it shows the
        /// bolt grown up to that stage.
        /// </summary>
        private int[] boltIndices;
        /// <summary>
        /// Cumulative index counts per bolt stage. Entry k is the number of indices needed to draw
        /// stages 0 through k.
        /// </summary>
        private int[] boltStageEnds;
        private int majorBoltCount;
        private AudioSource seaGroan;
        private AudioClip seaGroanClip;
        /// <summary>
        /// True while shadowOrigin points at a sea spot deep enough for the silhouette. All depth
        /// visuals hide while it is false.
        /// </summary>
        private bool depthAnchorValid;
        private float nextDepthSearch;
        private bool undertowAnnounced;
        private Ribbon shadowBody;
        private float oldWindAngle;
        private float oldWindIntensity;
        private float stormWindAngle;
        private Material originalSky;
        private Material sky;
        private Material lineMaterial;
        private Color originalAmbient;
        private Color originalFog;
        private bool oldFog;
        private float oldFogDensity;
        private Mesh stormBoltMesh;
        private AudioSource ambient;
        private AudioSource thunder;
        private AudioClip ambientClip;
        private AudioClip thunderClip;
        private JormWaterFront stormWaterFront;
        private Mesh waveMesh;
        private Material waveMaterial;
        private MeshRenderer waveRenderer;
        private WaterVolume currentWater;
        private float nextWave;
        private float nextTimelineSave;
        private Mesh riftNebulaMesh;
        private RiftPulseMesh riftNebulaPulse;
        private Material riftNebulaMaterial;
        private Texture2D riftNebulaTexture;
        private Vector2[] riftNebulaUv;

        /// <summary>
        /// The one running storm. Begin finishes any previous instance before replacing it, and
        /// Finish clears it only if it still points at itself.
        /// </summary>
        internal static JormungandrRagnarok Active { get; private set; }
        /// <summary>
        /// True from StartStorm until Finish. LateUpdate, FixedUpdate, DrawSkyRift and SeekStorm do
        /// nothing while it is false.
        /// </summary>
        internal bool Running { get; private set; }
        /// <summary>
        /// Storm intensity from 0 to 1, derived from age. Most alphas, light intensities, wind and
        /// vortex forces are multiplied by it.
        /// </summary>
        internal float Strength { get; private set; }
        internal bool HatredStorm { get; private set; }

        /// <summary>
        /// Builds a hidden, double-sided strip mesh with `count` vertex pairs under this object.
        /// Each segment between pair i and pair i+1 gets both windings, so 12 indices per segment:
        /// count 49 gives 98 vertices and 576 indices. The vertices stay at the origin until
        /// SetRibbonPoint and CommitRibbon fill them.
        /// </summary>
        private Ribbon MakeRibbon(string name, int count, Color color)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(transform, false);
            Material material = new Material(this.lineMaterial) { color = color };
            Mesh mesh = new Mesh { name = name };
            mesh.MarkDynamic();
            Vector3[] vertices = new Vector3[count * 2];
            int[] triangles = new int[(count - 1) * 12];
            for (int index = 0; index < count - 1; index++)
            {
                int offset = index * 2;
                int tri = index * 12;
                // First two triangles face one way; the last two repeat the same quad with
                // reversed winding so the strip stays visible from below with back-face culling
                // on.
                int[] quad = {
                    offset, offset + 1, offset + 2,
                    offset + 1, offset + 3, offset + 2,
                    offset, offset + 2, offset + 1,
                    offset + 1, offset + 2, offset + 3
                };
                Array.Copy(quad, 0, triangles, tri, quad.Length);
            }
            mesh.vertices = vertices;
            Color[] colors = new Color[vertices.Length];
            Vector2[] uv = new Vector2[vertices.Length];
            for (int index = 0; index < vertices.Length; index++)
            {
                colors[index] = Color.white;
                uv[index] = Vector2.one * .5f;
            }
            mesh.colors = colors;
            mesh.uv = uv;
            mesh.triangles = triangles;
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = obj.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = false;
            return new Ribbon { Mesh = mesh, Renderer = renderer, Material = material, Points = vertices };
        }
        /// <summary>
        /// Writes one cross-section of a ribbon from world points. It converts them into this
        /// object's local space because the mesh is a child of this transform.
        /// </summary>
        private void SetRibbonPoint(Ribbon ribbon, int index, Vector3 a, Vector3 b)
        {
            ribbon.Points[index * 2] = transform.InverseTransformPoint(a);
            ribbon.Points[index * 2 + 1] = transform.InverseTransformPoint(b);
        }
        /// <summary>
        /// Uploads the staged points. Bounds must be recomputed because the strip moves over
        /// hundreds of metres and would otherwise be culled against stale bounds.
        /// </summary>
        private static void CommitRibbon(Ribbon ribbon)
        {
            ribbon.Mesh.vertices = ribbon.Points;
            ribbon.Mesh.RecalculateBounds();
        }

        /// <summary>
        /// Creates the storm. `issued` is the saved reward bit set: 1 trophy, 2 seed, 4 scales, 8
        /// rune, 16 early scale, 32 hatred, 64 heart dropped, 128 heart required. `resumeStart` is
        /// a server UTC start time used to rejoin a running storm.
        /// </summary>
        internal static void Begin(Vector3 point, string pendingPath = null, string pendingToken = null,
            int issued = 0, bool immediate = false, int scaleLoot = 0, double resumeStart = 0, bool? hatred = null,
            bool preview = false)
        {
            // Only the simulating peer may start a storm, unless BeginCoopObserver has set
            // StartingObserver for this call.
            if (!JormungandrNetworkSession.CanSimulate && !JormungandrCoopRuntime.StartingObserver)
                return;
            JormGreatDarkness.Stop();
            // Finish destroys the previous storm's object, so at most one storm owns the
            // environment overrides at a time.
            if (Active != null) Active.Finish();
            GameObject obj = new GameObject("Jormungandr Ragnarök");
            JormungandrRagnarok storm = obj.AddComponent<JormungandrRagnarok>();
            Active = storm;
            storm.center = point;
            storm.sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : point.y;
            storm.center.y = storm.sea;
            storm.world = ZNet.instance;
            storm.started = Time.time + (immediate ? 0f : Delay);
            storm.token = pendingToken ?? Guid.NewGuid().ToString("N");
            storm.rewardPath = pendingPath;
            storm.recordedRewardFlags = -1;
            // Bits already issued are taken as done, so a resumed storm does not drop the same
            // reward twice.
            storm.earlyScaleDone = (issued & 16) != 0;
            storm.trophyDropped = (issued & 1) != 0;
            storm.lootDropped = (issued & 2) != 0;
            storm.scaleLoot = scaleLoot;
            storm.HatredStorm = JormRagnarokArtRules.Hatred(hatred, issued, scaleLoot);
            storm.visualPreview = preview;
            storm.hateRuneDropped = JormungandrPolishRules.RuneClaimed(scaleLoot, issued);
            // Scales count as done when there are none to give or bit 4 is set.
            storm.scalesDropped = scaleLoot == 0 || (issued & 4) != 0;
            // A heart is owed only for a real normal storm whose saved flags carry bit 128.
            // Previews and hatred storms never require one.
            storm.heartRequired = !preview && !storm.HatredStorm && (issued & 128) != 0;
            storm.heartDropped = (issued & 64) != 0;
            // Observers skip this block: they neither derive their own start time nor publish or
            // save anything, and take the host's timing instead.
            if (!JormungandrCoopRuntime.StartingObserver)
            {
                // With a saved server start, the start time is rebuilt from the server clock:
                // ResumeAge returns the storm's current age, so started = now - age. Without one,
                // the coop runtime may hand back a start already shared for this token, otherwise
                // the Delay-based start is kept.
                storm.started = resumeStart > 0
                    ? Time.time - (float)JormungandrLifecycleRules.ResumeAge(resumeStart,
                        JormungandrNetworkSession.ServerUtcNow, Delay)
                    : JormungandrCoopRuntime.RestoreSceneStart(storm.token, storm.started);
                storm.RecordRewardProgress();
                // Published with seconds until start, which is negative once the storm is already
                // running.
                JormungandrCoopRuntime.PublishRagnarok(point, storm.started - Time.time, storm.token,
                    storm.HatredStorm, storm.visualPreview);
            }
        }

        /// <summary>
        /// Creates a storm on a peer that only mirrors the host. Issued 15 marks trophy, seed,
        /// scales and rune as given, and previews add 16 for the early scale, so this peer never
        /// spawns rewards itself.
        /// </summary>
        internal static void BeginCoopObserver(Vector3 point, float secondsUntilStart, string sceneToken,
            bool hatred = false, bool preview = false)
        {
            JormungandrCoopRuntime.StartingObserver = true;
            try
            {
                // StartingObserver lets Begin pass its simulation check and skip the publishing
                // block.
                Begin(point, null, null, preview ? 31 : 15, true, 0, 0, hatred, preview);
                if (Active == null) return;
                // Host timing replaces the start Begin computed with immediate = true.
                Active.started = Time.time + secondsUntilStart;
                Active.token = sceneToken;
                Active.trophyDropped = Active.lootDropped = Active.scalesDropped = true;
                // Counts as having created a boat already, so any check that looks for at least
                // one boat is already met on this peer.
                Active.boatsCreated = 1;
                Active.coopObserver = true;
            }
            finally { JormungandrCoopRuntime.StartingObserver = false; }
        }

        internal float AudioAge { get { return Time.time - started; } }
        internal Vector3 AudioCenter { get { return center; } }
        internal string CoopToken { get { return token; } }
        internal static float CoopDelay { get { return Delay; } }

        /// <summary>
        /// Aligns this peer to a shared age. A negative age means the storm has not begun: started
        /// = now - age, so age -2 puts the start two seconds ahead. Otherwise the storm is started
        /// if needed and the timeline is jumped to `age` without saving progress.
        /// </summary>
        internal void ApplySharedTime(float age)
        {
            if (age < 0)
            {
                started = Time.time - age;
                return;
            }
            if (!Running) StartStorm();
            SeekStorm(age, false);
        }

        /// <summary>
        /// Calls MusicMan's StopMusic through reflection. When the method is not found, StopMusic
        /// is null and nothing happens.
        /// </summary>
        internal static void SilenceBattleMusic()
        {
            if (MusicMan.instance != null)
                StopMusic?.Invoke(MusicMan.instance, null);
        }

        /// <summary>
        /// Runs once on the first Update. It saves the wind before calming it to intensity 0.02,
        /// and builds the shared line material and the front and beam lines. Without a usable
        /// sprite or unlit shader, lineMaterial stays null and every line-based visual later skips
        /// itself.
        /// </summary>
        private void BeginOverture()
        {
            overtureStarted = true;
            CaptureEnvironmentWind();
            if (environment != null)
                environment.SetDebugWind(oldWindAngle, 0.02f);
            // Both shaders are tried because either may be missing from a build. Shader.Find
            // returns null, so ?? falls through to the second.
            Shader lineShader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (lineShader != null)
            {
                lineMaterial = new Material(lineShader);
                // 97 points = 96 segments plus a duplicate of the first point, which closes the
                // ring in DrawFront.
                stormFront = NewLine("Ragnarök Wellenfront", 97, 1f);
                stormFoam = NewLine("Ragnarök Schaumkante", 97, 1f);
                lootSignal = NewLine("Ragnarök Beutesignal", 3, .8f);
                lootSignal.enabled = false;
            }
            JormungandrDiagnostics.Event("RAGNAROK_OVERTURE", "seconds=" + Delay);
        }

        /// <summary>
        /// Saves the wind only the first time. Later calls would otherwise record the storm's own
        /// wind as the value to restore.
        /// </summary>
        private void CaptureEnvironmentWind()
        {
            if (windCaptured || EnvMan.instance == null) return;
            environment = EnvMan.instance;
            oldDebugWind = environment.m_debugWind;
            oldWindAngle = environment.m_debugWindAngle;
            oldWindIntensity = environment.m_debugWindIntensity;
            windCaptured = true;
        }

        /// <summary>
        /// Surge envelope from 0 to 1. Before FirstSurge it falls from 1 to 0, which is the opening
        /// blast fading out. After that, within each 72 s cycle, it rises over cycle seconds 39 to
        /// 49 and falls over 51 to 71. So the first peak lies at ages 91 to 93, which matches the
        /// surge Update fires at age 91.
        /// </summary>
        private static float StormPulse(float age)
        {
            if (age < FirstSurge) return 1f - Mathf.SmoothStep(0f, 1f, age / FirstSurge);
            float cycle = (age - FirstSurge) % SurgeCycle;
            float arrival = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((cycle - 39f) / 10f));
            float recede = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((cycle - 51f) / 20f));
            return arrival * recede;
        }

        /// <summary>
        /// Draws the ring front at a radius around center, both as the JormWaterFront mesh and as
        /// two line rings, the front line and a foam line. Lines are hidden below 1% opacity, but
        /// the mesh front is always redrawn.
        /// </summary>
        private void DrawFront(float radius, float lift, float opacity, Color color)
        {
            if (stormFront == null) return;
            if (stormWaterFront == null)
                stormWaterFront = new JormWaterFront(transform, "Ragnarök brechende Ringwelle");
            stormWaterFront.Draw(new Vector3(center.x, sea + .5f, center.z), Vector3.forward, radius,
                Mathf.Max(3f, lift), opacity, Time.time, true, 360f, false, false);
            stormFront.enabled = stormFoam.enabled = opacity > .01f;
            if (!stormFront.enabled) return;
            stormFront.widthMultiplier = lift;
            stormFoam.widthMultiplier = Mathf.Max(.14f, lift * .22f);
            color.a = opacity;
            stormFront.startColor = stormFront.endColor = color;
            stormFoam.startColor = stormFoam.endColor = new Color(.8f, .37f, .31f, opacity * .8f);
            for (int index = 0; index < stormFront.positionCount; index++)
            {
                // Angle step uses positionCount - 1 so the last point lands on 2π and meets the
                // first.
                float angle = index * (6.28318548f / (stormFront.positionCount - 1));
                // Radius wobbles by at most ±4% with 7 and 11 lobes, so the ring is not a perfect
                // circle.
                float wander = radius * (1f + .025f * Mathf.Cos(angle * 7f) + .015f * Mathf.Sin(angle * 11f));
                Vector3 point = center + new Vector3(Mathf.Cos(angle) * wander, 0f, Mathf.Sin(angle) * wander);
                // Follows the live wave surface when the overture found a WaterVolume at center,
                // otherwise flat sea level.
                float surface = frontWater != null ? frontWater.GetWaterSurface(point, 1f) : sea;
                point.y = surface + lift * .4f;
                stormFront.SetPosition(index, point);
                stormFoam.SetPosition(index, point + Vector3.up * (lift * .47f));
            }
        }

        /// <summary>
        /// Shows a vertical beam over the trophy, or the seed when there is no trophy, for the
        /// first 180 s of storm age. Its brightness swings between 0.5 and 0.9 times Strength.
        /// </summary>
        private void DrawLootSignal(float age)
        {
            if (lootSignal == null) return;
            GameObject loot = trophyObject != null ? trophyObject : seedObject;
            lootSignal.enabled = loot != null && age < 180f;
            if (!lootSignal.enabled) return;
            Vector3 basePoint = loot.transform.position;
            float light = (.7f + .2f * Mathf.Sin(age * 2.1f)) * Strength;
            lootSignal.startColor = new Color(1f, .71f, .29f, light);
            lootSignal.endColor = new Color(1f, .36f, .13f, 0f);
            lootSignal.SetPosition(0, basePoint + Vector3.up * .3f);
            lootSignal.SetPosition(1, basePoint + Vector3.up * 9f);
            lootSignal.SetPosition(2, basePoint + Vector3.up * Fade);
        }

        /// <summary>
        /// Switches the world into the storm. It saves render settings before changing them,
        /// installs a cloned environment, sets a random full-strength wind, starts audio, builds
        /// all scenery and vortices, and drops loot. The saved values are what Finish restores.
        /// </summary>
        private void StartStorm()
        {
            Running = true;
            Strength = 1f;
            CaptureEnvironmentWind();
            originalSky = RenderSettings.skybox;
            originalAmbient = RenderSettings.ambientLight;
            originalFog = RenderSettings.fogColor;
            oldFog = RenderSettings.fog;
            oldFogDensity = RenderSettings.fogDensity;
            // Procedural skybox tinted dark red with no sun disc. LateUpdate assigns it every
            // frame and blends it toward dawn colours.
            Shader skyShader = Shader.Find("Skybox/Procedural");
            if (skyShader != null)
            {
                sky = new Material(skyShader);
                sky.SetColor("_SkyTint", new Color(.75f, .015f, .025f));
                sky.SetColor("_GroundColor", new Color(.09f, .003f, .008f));
                sky.SetFloat("_Exposure", .45f);
                sky.SetFloat("_SunSize", 0f);
            }
            if (environment != null)
            {
                // Records the currently forced environment so Finish can restore it.
                previousEnvironment = JormungandrRagnarokContent.ForcedEnvironment(environment);
                // EnvMan's GetEnv is reached through reflection. "Clear" is tried first and "Rain"
                // is the fallback. When neither exists, the environment is left alone but wind and
                // clouds are still changed.
                EnvSetup source = GetEnvironment?.Invoke(environment, new object[] { "Clear" }) as EnvSetup
                                  ?? GetEnvironment?.Invoke(environment, new object[] { "Rain" }) as EnvSetup;
                if (source != null)
                {
                    stormSetup = source.Clone();
                    // Named with the token so the appended environment is unique and Finish can
                    // remove exactly this instance.
                    stormSetup.m_name = "Jormungandr_Ragnarok_" + token;
                    stormSetup.m_default = false;
                    stormSetup.m_isWet = true;
                    stormSetup.m_envObject = null;
                    stormSetup.m_psystems = Array.Empty<GameObject>();
                    stormSetup.m_ambientList = "";
                    stormSetup.m_cloudOpacityMorning = stormSetup.m_cloudOpacityDay =
                        stormSetup.m_cloudOpacityEvening = stormSetup.m_cloudOpacityNight = 0f;
                    stormSetup.m_rainCloudAlpha = 0f;
                    stormSetup.m_windMin = stormSetup.m_windMax = 1f;
                    stormSetup.m_ambColorDay = stormSetup.m_ambColorNight = Color.black;
                    stormSetup.m_sunColorNight = stormSetup.m_sunColorDay =
                        stormSetup.m_sunColorMorning = stormSetup.m_sunColorEvening = Blood;
                    stormSetup.m_lightIntensityDay = stormSetup.m_lightIntensityNight =
                        HatredStorm ? .035f : .055f;
                    stormSetup.m_fogColorNight = stormSetup.m_fogColorDay =
                        stormSetup.m_fogColorMorning = stormSetup.m_fogColorEvening = Blood * .26f;
                    // Fog density is zeroed here because LateUpdate also forces RenderSettings fog
                    // off every frame while the storm runs.
                    stormSetup.m_fogDensityNight = stormSetup.m_fogDensityDay =
                        stormSetup.m_fogDensityMorning = stormSetup.m_fogDensityEvening = 0f;
                    environment.AppendEnvironment(stormSetup);
                    environment.SetForceEnvironment(stormSetup.m_name);
                    // Applies the forced environment at once instead of blending into it.
                    environment.ForceInstantEnvironmentSwitch();
                    JormungandrDiagnostics.Event("RAGNAROK_LIGHTING", "mode=custom_storm vanillaParticles=false fog=false");
                }
                stormWindAngle = UnityEngine.Random.Range(0f, 360f);
                environment.SetDebugWind(stormWindAngle, 1f);
                HideStormClouds();
            }
            ambient = gameObject.AddComponent<AudioSource>();
            ambient.spatialBlend = 0f;
            ambient.loop = true;
            ambient.clip = ambientClip = MakeSound(false);
            // The legacy gain is 0 when JormungandrAudio.Ready, so the built-in clip stays silent
            // while imported audio is available.
            JormungandrAudio.TrackLegacy(ambient, JormungandrAudio.Ready ? 0f : .48f, true);
            ambient.Play();
            thunder = gameObject.AddComponent<AudioSource>();
            thunder.spatialBlend = 0f;
            JormungandrAudio.TrackLegacy(thunder, 1f);
            thunderClip = MakeSound(true);
            BuildApocalypseScenery();
            // A storm entered within its first second gets the opening bolt and surge timing. A
            // storm joined later, for example after a resume, rebuilds every timer from its
            // current age instead.
            if (Time.time - started < 1f)
            {
                Lightning(center + Vector3.forward * FirstSurge, true);
                waveStarted = Time.time;
                // First surge at age 42 + 49 = 91 s; Update then adds SurgeCycle after each one.
                nextOpeningWave = FirstSurge + SurgeCrest;
                JormungandrDiagnostics.Event("RAGNAROK_SURGE", "opening=true");
            }
            else ResetStormSchedule(Time.time - started, Time.time);
            BuildVortices();
            DropLoot();
            JormungandrDiagnostics.Event("RAGNAROK_START", "variant=" +
                (HatredStorm ? "hatred" : "normal") + " preview=" + visualPreview +
                " seconds=" + Duration + " center=" + center);
        }

        /// <summary>
        /// One-line dump of the timeline and reward state for tests and diagnostics. `age` is
        /// formatted with the invariant culture so the decimal separator does not depend on locale.
        /// </summary>
        internal string FullTestState
        {
            get
            {
                return "token=" + token + " running=" + Running + " age=" +
                    (Time.time - started).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) +
                    " hatred=" + HatredStorm + " preview=" + visualPreview + " duration=" + Duration +
                    " strength=" + Strength + " site=" + center + " issued=" + recordedRewardFlags +
                    " depthScale=" + earlyScaleDone + " observer=" + coopObserver + " persistence=" +
                    !string.IsNullOrEmpty(rewardPath);
            }
        }

        /// <summary>
        /// Drives the event each frame: the overture until `started`, then intensity, surges, wind,
        /// lightning, vortices, vessel conversion, visuals and reward bookkeeping. The whole body
        /// is timed by JormungandrDiagnostics.
        /// </summary>
        private void Update()
        {
            using (JormungandrDiagnostics.Measure(JormPerformanceStage.Ragnarok))
            {
                if (finishing) return;
                // A changed or missing ZNet means the world was left or reloaded. Finishing here
                // stops the storm from touching the next world's state.
                if (ZNet.instance == null || ZNet.instance != world) { Finish(); return; }
                if (!Running)
                {
                    if (!overtureStarted)
                    {
                        BeginOverture();
                        Floating.GetWaterLevel(center, ref frontWater);
                    }
                    // StartStorm runs on this frame and the rest of the running logic begins on
                    // the next Update.
                    if (Time.time >= started) { StartStorm(); return; }
                    if (Time.time >= nextWave)
                    {
                        nextWave = Time.time + .09f;
                        // Overture progress: age runs from -Delay to 0, so approach goes from 0 to
                        // 1. At age -3, approach is 0.5, and the radius is lerp(58, 4, 0.25) =
                        // 44.5 m, with the front closing in on the center.
                        float approach = Mathf.Clamp01(1f + (Time.time - started) / Delay);
                        DrawFront(Mathf.Lerp(58f, 4f, approach * approach), 1.3f, .25f + .55f * approach, BlackWater);
                    }
                    return;
                }
                // DropLoot only sets a flag when its prefab exists, so anything not yet placed is
                // retried every frame.
                if (!lootDropped || !trophyDropped || !scalesDropped || !hateRuneDropped || (heartRequired && !heartDropped)) DropLoot();
                RecordRewardProgress();
                float age = Time.time - started;
                if (HatredStorm && !visualPreview && Player.m_localPlayer != null)
                {
                    JormungandrWandererAttention.Record(Player.m_localPlayer, 5, false);
                    if (age >= 480f) JormungandrWandererAttention.Record(Player.m_localPlayer, 6, false);
                }
                TryEarlyDepthScale(age);
                // At Duration, the storm ends only if the art rules allow it given preview,
                // observer, early-scale state and reward completeness. Otherwise it keeps running
                // with Strength at zero until a later frame allows it.
                if (age >= Duration)
                {
                    if (JormRagnarokArtRules.CanFinish(visualPreview, coopObserver,
                            earlyScaleDone, recordedRewardFlags,
                            JormungandrPolishRules.RewardComplete(scaleLoot, recordedRewardFlags) &&
                            JormungandrLifecycleRules.HeartComplete(recordedRewardFlags)))
                    {
                        if (!coopObserver && !string.IsNullOrEmpty(rewardPath))
                        {
                            Plugin.ClearPendingReward(rewardPath);
                            rewardPath = null;
                        }
                        // The epilogue starts before Finish so it can still find this storm's
                        // depth scale.
                        BeginStormEpilogue();
                        bool handoff = HatredStorm;
                        // The finale sky is taken off the storm before Finish. Finish destroys
                        // this object, OnDestroy disposes whatever finaleNight still holds, and
                        // clearing the field keeps the sky alive for JormGreatDarkness.
                        JormNightSkyArt finaleSky = handoff ? finaleNight : null;
                        if (handoff) finaleNight = null;
                        Finish();
                        if (handoff)
                            JormGreatDarkness.Begin(world, finaleSky,
                                Mathf.Max(0f, age - 630f), !visualPreview,
                                !visualPreview && JormungandrNetworkSession.RemoteParticipant ? token : null,
                                JormungandrCoopRuntime.SharedDarknessStart(token, JormungandrNetworkSession.ServerUtcNow -
                                    Math.Max(0f, age - Duration)));
                        return;
                    }
                }
                Strength = Mathf.Clamp01((Duration - age) / Fade);
                float pulse = StormPulse(age);
                // Seconds until the next surge. Inside the last UndertowWindow before it,
                // undertowStrength rises linearly: 4 s before a surge gives 0.5.
                float nextArrival = nextOpeningWave - age;
                // No undertow is scheduled for surges at or after age 696, which Update no longer
                // fires.
                bool undertow = nextOpeningWave < 696f &&
                    nextArrival > 0f && nextArrival <= UndertowWindow;
                float undertowStrength = undertow ? 1f - nextArrival / UndertowWindow : 0f;
                if (undertow && !undertowAnnounced) { undertowAnnounced = true; JormungandrDiagnostics.Event("RAGNAROK_UNDERTOW", "age=" + age.ToString("F1")); }
                if (environment != null && Time.time >= nextWindUpdate)
                {
                    nextWindUpdate = Time.time + .5f;
                    environment.SetDebugWind(stormWindAngle,
                        Mathf.Lerp(.53f + .47f * pulse, .07f, undertowStrength) * Strength);
                }
                if (ambient != null)
                    JormungandrAudio.SetLegacyGain(ambient, JormungandrAudio.Ready ? 0f :
                        Mathf.Lerp(.32f + .24f * pulse, .045f, undertowStrength) * Strength);
                // Fires a surge: the next one is scheduled one cycle later, the front restarts,
                // and every shore impact may play once more.
                if (age >= nextOpeningWave && age < 696f)
                {
                    nextOpeningWave += SurgeCycle;
                    undertowAnnounced = false;
                    waveStarted = Time.time;
                    foreach (ShoreImpact impact in shoreImpacts) impact.Fired = false;
                    Lightning(center + Vector3.right * 68f, true);
                    JormungandrDiagnostics.Event("RAGNAROK_SURGE", "opening=false age=" + age.ToString("F1"));
                }
                // Random sky lightning only when no undertow runs and a roll passes that is at
                // least 10%, growing with Strength. It strikes within 230 m of the player, or of
                // center when no player exists.
                if (!undertow && Time.time >= nextLightning && UnityEngine.Random.value <= Mathf.Max(.1f, Strength))
                {
                    Vector3 target = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : center;
                    Vector2 offset = UnityEngine.Random.insideUnitCircle * 230f;
                    Lightning(new Vector3(target.x + offset.x, sea, target.z + offset.y), false);
                }
                else if (Time.time >= nextLightning) nextLightning = Time.time + 3f;
                if (Time.time >= nextWaterBolt && age < 696f)
                    nextWaterBolt = Time.time + (TryWaterLightning() ? (HatredStorm ? UnityEngine.Random.Range(2.3f, 4.2f) : UnityEngine.Random.Range(3.8f, 6.8f)) : 1.8f);
                UpdateVortices(age);
                TryConvert(Time.time);
                // Wave visuals refresh at about 11 Hz rather than every frame.
                if (Time.time >= nextWave)
                {
                    nextWave = Time.time + .09f;
                    DrawSwell();
                    // waveStarted starts at -1000, which gives progress 1 and opacity 0, so no
                    // expanding front shows before the first surge.
                    float progress = Mathf.Clamp01((Time.time - waveStarted) / WaveDuration);
                    if (undertow)
                        DrawFront(Mathf.Lerp(FrontReach, 5f, undertowStrength), 1.6f,
                            (.22f + .58f * undertowStrength) * Strength, BlackWater);
                    else
                        DrawFront(Mathf.Lerp(5, FrontReach, progress), Mathf.Lerp(12, 1.2f, progress),
                            (1 - Mathf.SmoothStep(0, 1, progress)) * Strength, new Color(.15f, .035f, .06f));
                    DrawApocalypseScenery(Time.time, age, pulse, undertowStrength);
                    DrawLootSignal(age);
                }
            }
        }

        /// <summary>
        /// Dawn blend from 0 to 1 over ages 684 to 720, eased with SmoothStep.
        /// </summary>
        private static float DawnProgress(float age)
        {
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 684f) / DawnWindow));
        }

        /// <summary>
        /// Builds the persistent scenery: the deep groan source, sky rift, scene meshes, two point
        /// lights, the silhouette, the depth glow, water-bolt lines, ash and rain lines, and shore
        /// impact points. Everything after the lineMaterial check needs the line material, so
        /// without it the silhouette, ash and impact visuals stay unbuilt and their draw methods
        /// skip themselves.
        /// </summary>
        private void BuildApocalypseScenery()
        {
            GameObject seaVoice = new GameObject("Ragnarök Stimme aus der Tiefe");
            seaVoice.transform.SetParent(transform, false);
            seaGroan = seaVoice.AddComponent<AudioSource>();
            seaGroan.spatialBlend = 1f;
            JormungandrAudio.TrackLegacy(seaGroan, 1f, true);
            seaGroan.minDistance = 35f;
            seaGroan.maxDistance = 320f;
            seaGroan.rolloffMode = AudioRolloffMode.Linear;
            seaGroanClip = MakeSeaGroan();
            BuildSkyRift();
            BuildStormScenes();
            lightningLight = CreateStormLight("Ragnarök Blitzlichtimpuls", 260f);
            depthLight = CreateStormLight("Ragnarök Tiefenpuls", 110f);
            nextWaterBolt = Time.time + 3.4f;
            nextGreatBolt = Time.time + (HatredStorm ? 9f : 17f);
            if (lineMaterial == null) return;
            shadowBody = MakeRibbon("Ragnarök Schlangenschatten", 49, new Color(.009f, .017f, .025f));
            shadowSpines = NewLine("Ragnarök Silhouettenkante", 49, .65f);
            shadowSpines.enabled = false;
            shadowBody.Renderer.enabled = false;
            BuildDepthGlow();
            waterBolt = NewLine("Ragnarök Wassereinschlag", 20, 3f);
            waterShock = NewLine("Ragnarök Einschlagwelle", 65, .8f);
            waterSpray = NewLine("Ragnarök Einschlaggischt", 23, .75f);
            waterBolt.enabled = waterShock.enabled = waterSpray.enabled = false;
            // Hatred storms replace the default arrays with larger ones before the loops below
            // fill them.
            if (HatredStorm)
            {
                embers = new LineRenderer[420];
                stormRain = new LineRenderer[260];
            }
            for (int index = 0; index < embers.Length; index++)
                embers[index] = NewLine("Ragnarök Asche und Glut", 2, .07f + (index % 5) * .039f);
            for (int index = 0; index < stormRain.Length; index++)
                stormRain[index] = NewLine("Ragnarök Regenstreifen", 2, .014f + (index % 4) * .009f);
            if (ZoneSystem.instance == null) return;
            // Scans 28 bearings outward from center in 8 m steps, from 24 m up to FrontReach, for
            // the first ground within 0.65 m of sea level, and keeps at most 8 hits.
            for (int group = 0; group < 28 && shoreImpacts.Count < 8; group++)
            {
                float angle = (group * 2 * Mathf.PI) / 28f;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                for (float distance = Fade; distance <= FrontReach; distance += 8f)
                {
                    Vector3 point = center + direction * distance;
                    if (ZoneSystem.instance.GetGroundHeight(point) >= sea - .65f)
                    {
                        // Land at the very first step means center is next to the shore; that
                        // bearing is skipped.
                        if (distance <= Fade) break;
                        // The impact sits 4 m seaward of the ground hit.
                        point -= direction * 4f;
                        LineRenderer spray = NewLine("Ragnarök Küstenschlag", 15, .65f);
                        spray.enabled = false;
                        spray.transform.position = point;
                        AudioSource echo = spray.gameObject.AddComponent<AudioSource>();
                        echo.spatialBlend = 1f;
                        JormungandrAudio.TrackLegacy(echo, 1f);
                        echo.minDistance = 22f;
                        echo.maxDistance = 380f;
                        echo.rolloffMode = AudioRolloffMode.Linear;
                        // Arrival time scales with distance across the front's 15 s expansion:
                        // ground at 129 m gives (129 - 9) / 240 × 15 = 7.5 s after the surge
                        // starts.
                        shoreImpacts.Add(new ShoreImpact { Point = point, Arrival = (distance - 9f) / 240f * WaveDuration, Spray = spray, Echo = echo });
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Plays each shore impact for 3.2 s once the surge front reaches it: a zig-zag spray line
        /// along the shore and a single sound per surge.
        /// </summary>
        private void DrawApocalypseScenery(float now, float age, float pulse, float retreat)
        {
            if (shadowBody == null) return;
            foreach (ShoreImpact impact in shoreImpacts)
            {
                float elapsed = now - waveStarted - impact.Arrival;
                bool visible = elapsed >= 0 && elapsed < 3.2f;
                impact.Spray.enabled = visible;
                if (visible)
                {
                    // Fired is cleared by Update at each surge, so each impact sounds once per
                    // surge.
                    if (!impact.Fired)
                    {
                        impact.Fired = true;
                        if (JormungandrAudio.Ready)
                            JormungandrAudio.Play("tidal_rumble", impact.Echo.transform.position,
                                .6f, 1f, null, false, false);
                        else impact.Echo.PlayOneShot(thunderClip, .16f);
                    }
                    float progress = Mathf.Clamp01(elapsed / 3.2f);
                    // Spray height follows a half sine from 0.6 m to 15.6 m over the 3.2 s.
                    float height = .6f + Mathf.Sin(Mathf.PI * progress) * 15f;
                    impact.Spray.startColor = impact.Spray.endColor = new Color(1f, .49f, .39f, 1f - progress);
                    Vector3 tangent = Vector3.Cross(Vector3.up, (impact.Point - center).normalized);
                    for (int index = 0; index < impact.Spray.positionCount; index++)
                    {
                        // For 15 points, centeredIndex runs from -7 to 7. Odd points reach up,
                        // scaled by 1 - |c|/9, and even points stay at 0.5 m, which gives a
                        // toothed crest 26.6 m wide.
                        float centeredIndex = index - (impact.Spray.positionCount - 1) * 0.5f;
                        impact.Spray.SetPosition(index, impact.Point + tangent * (centeredIndex * 1.9f) +
                            Vector3.up * (index % 2 == 1 ? height * (1f - Mathf.Abs(centeredIndex) / 9f) : .5f));
                    }
                }
            }
        }

        /// <summary>
        /// Creates a hidden, unshadowed point light forced to per-pixel lighting, parented to the
        /// storm.
        /// </summary>
        private Light CreateStormLight(string name, float range)
        {
            Light light = new GameObject(name).AddComponent<Light>();
            light.transform.SetParent(transform, false);
            light.type = LightType.Point;
            light.range = range;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
            light.enabled = false;
            return light;
        }
        /// <summary>
        /// Builds the flat elliptical glow under the silhouette: one center vertex, 72 inner
        /// vertices at 48% size and 72 outer vertices on a 181 × 52 m ellipse. The outer ring is
        /// fully transparent, so the glow fades at its edge.
        /// </summary>
        private void BuildDepthGlow()
        {
            GameObject obj = new GameObject("Ragnarök dunkelrosa Tiefenpuls");
            obj.transform.SetParent(transform, false);
            depthGlowMesh = new Mesh { name = "Ragnarök Tiefenleuchten" };
            Vector3[] vertices = new Vector3[1 + 72 * 2];
            Color[] colors = new Color[vertices.Length];
            Vector2[] uvs = new Vector2[vertices.Length];
            List<int> triangles = new List<int>();
            colors[0] = new Color(1f, .38f, .66f, .62f); uvs[0] = Vector2.one * .5f;
            for (int index = 0; index < 72; index++)
            {
                float angle = index * 2f * Mathf.PI / 72f;
                Vector3 outer = new Vector3(Mathf.Cos(angle) * 181f, 0f, Mathf.Sin(angle) * 52f);
                int innerIndex = index + 1, outerIndex = innerIndex + 72;
                // Index of the next segment's inner vertex, wrapping from 72 back to 1.
                int next = (index + 1) % 72 + 1;
                vertices[innerIndex] = outer * .48f;
                vertices[outerIndex] = outer;
                uvs[innerIndex] = uvs[outerIndex] = uvs[0];
                colors[innerIndex] = new Color(.72f, .14f, .46f, .35f);
                colors[outerIndex] = new Color(.35f, .03f, .17f, .0f);
                // Six triangles per segment. Some repeat a face with the opposite winding, so the
                // flat mesh shows from above and below.
                triangles.AddRange(new[] { 0, next, innerIndex, innerIndex, next + 72, outerIndex,
                    innerIndex, next, next + 72, 0, innerIndex, next, innerIndex,
                    outerIndex, next + 72, innerIndex, next + 72, next });
            }
            depthGlowMesh.vertices = vertices;
            depthGlowMesh.colors = colors;
            depthGlowMesh.uv = uvs;
            depthGlowMesh.SetTriangles(triangles, 0);
            obj.AddComponent<MeshFilter>().sharedMesh = depthGlowMesh;
            depthGlow = obj.AddComponent<MeshRenderer>();
            depthGlowMaterial = new Material(lineMaterial);
            // Render queues are chained: lines, then the glow one queue later, then the silhouette
            // ribbon one after the glow, so the silhouette draws over the glow.
            depthGlowMaterial.renderQueue = lineMaterial.renderQueue + 1;
            depthGlow.sharedMaterial = depthGlowMaterial;
            depthGlow.enabled = false;
            shadowBody.Material.renderQueue = depthGlowMaterial.renderQueue + 1;
        }
        /// <summary>
        /// Animates the serpent presence under the sea near the player. Every 15 s cycle it may
        /// choose a new anchor ahead of the view, then draws a pulsing glow, a light and a 49-point
        /// silhouette ribbon with a spine line on the water.
        /// </summary>
        private void DrawDepthPresence(float now)
        {
            Player player = Player.m_localPlayer;
            if (shadowBody == null || player == null) return;
            float age = Mathf.Max(0f, now - started);
            int cycle = Mathf.FloorToInt(age / DepthPulseSeconds);
            float phase = Mathf.Repeat(age, DepthPulseSeconds) / DepthPulseSeconds;
            // A new anchor is sought at each cycle change, or at most every 1.1 s when the old one
            // is invalid or more than 310 m from the player.
            if (cycle != depthCycle || (now >= nextDepthSearch &&
                (!depthAnchorValid || Vector3.Distance(shadowOrigin, player.transform.position) > 310f)))
            {
                depthCycle = cycle;
                nextDepthSearch = now + 1.1f;
                depthAnchorValid = FindDepthAnchor(player.transform.position, out shadowOrigin, out shadowForward);
                if (depthAnchorValid)
                {
                    depthLight.transform.position = shadowOrigin - Vector3.up * 8f;
                    // BeginBoatPass has its own 30 s cooldown, so most anchor changes do not start
                    // a keel pass.
                    BeginBoatPass(player, now);
                    seaGroan.transform.position = shadowOrigin;
                    if (JormungandrAudio.Ready) JormungandrAudio.Global("sea_growl", .45f, .75f);
                    else seaGroan.PlayOneShot(seaGroanClip, .24f);
                    JormungandrDiagnostics.Event("RAGNAROK_DEPTH_PULSE", "seconds=" + DepthPulseSeconds + " cycle=" + cycle + " point=" + shadowOrigin);
                }
            }
            bool visible = depthAnchorValid;
            depthGlow.enabled = depthLight.enabled = shadowSpines.enabled = shadowBody.Renderer.enabled = visible;
            if (!depthAnchorValid) return;
            // After a gaze, the silhouette is hidden for one cycle while the glow and light stay
            // on.
            bool hidden = cycle == hiddenSilhouetteCycle;
            shadowSpines.enabled = shadowBody.Renderer.enabled = !hidden;
            // During the turn that a gaze starts, the silhouette freezes its sway at the gaze
            // moment and its tail end bends toward the player.
            bool turning = turnStarted >= 0 && cycle < hiddenSilhouetteCycle;
            float sway = turning ? turnSway : phase * DepthPulseSeconds;
            float turnProgress = turning ? Mathf.SmoothStep(0, 1, (now - turnStarted) / 3.8f) : 0;
            // Pulse rises and falls once per cycle (a raised cosine) and is scaled by Strength.
            float pulse = (.5f - .5f * Mathf.Cos(phase * Mathf.PI * 2)) * Strength;
            Vector3 side = Vector3.Cross(Vector3.up, shadowForward);
            WaterVolume water = null; Floating.GetWaterLevel(shadowOrigin, ref water);
            float surface = water != null ? water.GetWaterSurface(shadowOrigin, 1) : sea;
            depthGlow.transform.SetPositionAndRotation(new Vector3(shadowOrigin.x, surface + .22f, shadowOrigin.z), Quaternion.LookRotation(shadowForward, Vector3.up));
            depthGlowMaterial.color = HatredStorm ?
                new Color(.95f, .035f, .4f, pulse) :
                new Color(.61f, .085f, .36f, .96f * pulse);
            depthLight.color = new Color(.58f, .051f, .27f);
            depthLight.intensity = (HatredStorm ? 3.4f : 2.1f) * pulse;
            shadowBody.Material.color = new Color(.012f, .001f, .009f, .94f * Mathf.SmoothStep(0, 1, pulse));
            shadowSpines.startColor = shadowSpines.endColor = new Color(.28f, .035f, .12f, pulse * .44f);
            for (int index = 0; index < shadowSpines.positionCount; index++)
            {
                float t = index / (float)(shadowSpines.positionCount - 1);
                float edge = Mathf.Sin(t * Mathf.PI);
                float along = t * 8.5f - sway * .41f;
                // The body spans 304 m sideways (from -147 to 157 m along `side`) and weaves
                // forward and back by up to Fade (24 m). It also drifts 16 m forward toward the
                // far end.
                Vector3 point = shadowOrigin + side * Mathf.Lerp(-147f, 157f, t) +
                    shadowForward * (Fade * Mathf.Sin(along) + 16f * t);
                // Only the last 28% of the body (t above 0.72) is pulled up to 37 m toward the
                // player, eased in by turnProgress over 3.8 s.
                float approachVeil = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.72f, 1f, t)) * turnProgress;
                Vector3 nearerShip = Vector3.ProjectOnPlane(player.transform.position - point, Vector3.up);
                point += nearerShip.normalized * (37f * approachVeil);
                point.y = (water != null ? water.GetWaterSurface(point, 1) : sea) + .29f;
                Vector3 spread = shadowForward - side * (.72f * Mathf.Cos(along));
                Vector3 fanDirection = spread.normalized;
                // Spine height peaks mid-body through sin(tπ), plus a Gaussian bump near t = 0.89
                // that raises the head end.
                float spineHeight = .6f + 11f * edge +
                    8.2f * Mathf.Exp(-Mathf.Pow((t - .89f) / .07f, 2f));
                // Every third point gets an extra blade height, making a notched dorsal edge.
                float bladeHeight = index % 3 == 1 ? 7.5f * edge : 0;
                SetRibbonPoint(shadowBody, index, point - fanDirection * spineHeight, point + fanDirection * (spineHeight + bladeHeight));
                shadowSpines.SetPosition(index, point + fanDirection * (spineHeight + bladeHeight) + Vector3.up * .07f);
            }
            CommitRibbon(shadowBody);
        }

        /// <summary>
        /// Sets up the sky overlay: an alpha-blended, double-sided, non-depth-writing material, the
        /// rift, detail, storm-dome and bolt meshes, and a command buffer filled in DrawSkyRift
        /// each frame. Without a supported shader it logs and returns, and DrawSkyRift then finds
        /// no command buffer and does nothing.
        /// </summary>
        private void BuildSkyRift()
        {
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null || !shader.isSupported) shader = Shader.Find("Sprites/Default");
            if (shader == null || !shader.isSupported)
            {
                JormungandrDiagnostics.Event("RAGNAROK_SKY_RIFT", "shader=missing");
                return;
            }
            skyRiftMaterial = new Material(shader);
            skyRiftMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            skyRiftMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            skyRiftMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            skyRiftMaterial.SetInt("_ZWrite", 0);
            skyRiftMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            // Hatred storms use the horizon core and halo meshes instead of the rift. Only the
            // normal rift gets vertex pulsing.
            skyRiftMesh = HatredStorm ? MakeHorizonCore() : MakeSkyRiftMesh();
            stormBoltMesh = new Mesh { name = "Ragnarök verzweigter Wolkenblitz" };
            stormBoltMesh.MarkDynamic();
            stormSkyMesh = MakeStormSkyMesh();
            // Both pulse meshes and the nebula are laid out against these rift vertices, read as
            // rim points by column * 8 + layer.
            Vector3[] rimPoints = skyRiftMesh.vertices;
            riftDetailMesh = HatredStorm ? MakeHorizonHalo() : MakeRiftDetailMesh(rimPoints);
            if (!HatredStorm)
            {
                riftRimPulse = new RiftPulseMesh(skyRiftMesh, rimPoints);
                riftDetailPulse = new RiftPulseMesh(riftDetailMesh, rimPoints);
            }
            BuildCelestialNebula(rimPoints);
            skyRiftProperties = new MaterialPropertyBlock();
            skyRiftCommands = new UnityEngine.Rendering.CommandBuffer { name = "Jörmungandr Ragnarök Himmelsriss" };
            // Called for every camera before culling. OnDestroy removes the handler, so a
            // destroyed storm does not keep drawing.
            Camera.onPreCull += DrawSkyRift;
            JormungandrDiagnostics.Event("RAGNAROK_SKY_RIFT", "mode=celestial variant=" +
                (HatredStorm ? "hatred" : "normal") + " shader=" + shader.name +
                " horizon=deep_red zenith=near_black branches=" + JormRagnarokArtRules.Branches(HatredStorm));
        }
        private Mesh MakeSkyRiftMesh() => MakeSkyRiftMesh(HatredStorm);

        /// <summary>
        /// Builds the sky crack as a band on the unit sphere: 161 columns across ±72° around an
        /// axis leaning along the x = z diagonal, each with 8 layers across the band. The layer
        /// offsets and colours make transparent outer edges, hot inner rims at layers 2 and 5, and
        /// a near-black core between layers 3 and 4, which other builders use as the opening.
        /// </summary>
        private static Mesh MakeSkyRiftMesh(bool hatredStorm)
        {
            const int columns = 160, layers = 8;
            float[] inward = { -2.05f, -1.22f, -1.04f, -0.88f, .85f, 1.02f, 1.21f, 1.95f };
            Color[] colors = {
                new Color(.65f, .015f, .035f, 0f), new Color(.42f, .015f, .025f, .20f),
                new Color(.84f, .12f, .045f, .78f), new Color(.018f, .003f, .011f, 1f),
                new Color(.018f, .003f, .011f, 1f), new Color(.74f, .075f, .03f, .72f),
                new Color(.44f, .02f, .035f, .22f), new Color(.65f, .015f, .025f, 0f)
            };
            Vector3[] vertices = new Vector3[(columns + 1) * layers];
            Color[] vertexColors = new Color[vertices.Length];
            Vector2[] uv = new Vector2[vertices.Length];
            List<int> triangles = new List<int>((columns * (layers - 1) * 6));
            Vector3 across = new Vector3(1, 0, 1).normalized, up = Vector3.Cross(Vector3.up, across);
            for (int column = 0; column <= columns; column++)
            {
                float t = column / (float)columns;
                float localHeading = Mathf.Lerp(-72f, 72f, t) * Mathf.Deg2Rad;
                float branch = Mathf.Sin(t * Mathf.PI);
                float sideDrift = (Mathf.PerlinNoise(column * .035f, 7.4f) - .5f) * .075f +
                                  Mathf.Sin(t * 11f) * .025f;
                Vector3 axis = Vector3.up * Mathf.Cos(localHeading) + across * Mathf.Sin(localHeading);
                float forkLift = .022f * Mathf.Exp(-Mathf.Pow((t - .52f) / .11f, 2f));
                float forkSpread = branch * (.105f + forkLift + .032f * Mathf.PerlinNoise(column * .045f, 2.6f));
                for (int layer = 0; layer < layers; layer++)
                {
                    // Vertex layout is column * layers + layer. Rim lookups elsewhere depend on
                    // this order.
                    int index = column * layers + layer;
                    float interference = inward[layer] > 0f
                        ? (Mathf.PerlinNoise(column * .16f, 4.8f) - .5f) * .013f
                        : (Mathf.PerlinNoise(column * .13f, 11.2f) - .5f) * .012f;
                    vertices[index] = ScaleCelestialRift((axis + up * (sideDrift + forkSpread * inward[layer] + interference * branch)).normalized, hatredStorm);
                    vertexColors[index] = colors[layer];
                    // Hatred recolours all layers except the black core toward deeper red.
                    if (hatredStorm && layer != 3 && layer != 4)
                        vertexColors[index] = new Color(vertexColors[index].r * 1.25f, vertexColors[index].g * .4f,
                            vertexColors[index].b + .045f, vertexColors[index].a);
                    // Fades both ends: branch × 5 reaches 1 once sin(tπ) is 0.2, so roughly the
                    // first and last ten columns fade out.
                    vertexColors[index].a *= Mathf.SmoothStep(0, 1, Mathf.Clamp01(branch * 5f));
                    uv[index] = new Vector2(.5f, .5f);
                    // The last column and last layer start no quads; each remaining cell adds two
                    // triangles.
                    if (column == columns || layer == layers - 1) continue;
                    int next = index + layers;
                    triangles.AddRange(new[] { index, next, index + 1, index + 1, next, next + 1 });
                }
            }
            Mesh mesh = new Mesh { name = "Ragnarök Fixstern-Riss", vertices = vertices, colors = vertexColors, uv = uv };
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Builds the dark dome behind the rift: 10 elevation rings from -90° to 90°, 97 vertices
        /// each. The brightest red is on the horizon ring and it darkens toward the poles, with
        /// slight Perlin variation.
        /// </summary>
        private Mesh MakeStormSkyMesh()
        {
            const int rings = 10, sides = 96;
            float[] elevation = { -90, -18, -5, 0, 5, 12, 22, 38, 64, 90 };
            Color[] tint = {
                new Color(.012f, .001f, .004f), new Color(.033f, .001f, .005f), new Color(.22f, .004f, .012f),
                new Color(.63f, .012f, .022f), new Color(.47f, .008f, .020f), new Color(.24f, .003f, .014f),
                new Color(.087f, .0018f, .009f), new Color(.020f, .001f, .006f), new Color(.006f, .001f, .005f),
                new Color(.003f, .001f, .004f)
            };
            Vector3[] vertices = new Vector3[rings * (sides + 1)]; Color[] colors = new Color[vertices.Length];
            Vector2[] uv = new Vector2[vertices.Length]; List<int> triangles = new List<int>();
            for (int ring = 0; ring < rings; ring++)
            {
                float latitude = elevation[ring] * Mathf.Deg2Rad;
                for (int side = 0; side <= sides; side++)
                {
                    // Duplicate the closing seam as its own vertex.
                    float azimuth = (side % sides) * 2 * Mathf.PI / sides;
                    float cosX = Mathf.Cos(azimuth), sinZ = Mathf.Sin(azimuth);
                    int index = ring * (sides + 1) + side;
                    vertices[index] = new Vector3(cosX * Mathf.Cos(latitude),
                        Mathf.Sin(latitude), sinZ * Mathf.Cos(latitude));
                    colors[index] = tint[ring] * (.81f + .23f * Mathf.PerlinNoise(cosX * 2.5f + 5f, sinZ * 2.5f + 5f));
                    if (HatredStorm)
                        colors[index] = new Color(colors[index].r * .85f, colors[index].g * .52f,
                            colors[index].b * 1.35f, colors[index].a);
                    colors[index].a = 1;
                    uv[index] = new Vector2(.5f, .5f);
                    if (ring == rings - 1 || side == sides) continue;
                    int next = index + sides + 1;
                    // Two triangles per cell between this ring and the next one up.
                    triangles.AddRange(new[] { index, index + 1, next, index + 1, next + 1, next });
                }
            }
            Mesh mesh = new Mesh { name = "Ragnarök dunkler Himmel", vertices = vertices, colors = colors, uv = uv };
            mesh.SetTriangles(triangles, 0);
            return mesh;
        }
        private Mesh MakeRiftDetailMesh(Vector3[] rim) => MakeRiftDetailMesh(rim, HatredStorm);

        /// <summary>
        /// Builds decoration along the rift rim. There are tapering glowing branches from the hot
        /// rims, short downward glints inside the core, and small hot triangular splinters. The
        /// generator has a fixed seed, so the pattern is the same every build.
        /// </summary>
        private static Mesh MakeRiftDetailMesh(Vector3[] rim, bool hatredStorm)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<int> triangles = new List<int>();
            List<Vector2> uv = new List<Vector2>();
            System.Random random = new System.Random(1265);
            int branchCount = JormRagnarokArtRules.Branches(hatredStorm);
            for (int branch = 0; branch < branchCount; branch++)
            {
                // Branch roots spread evenly from column 9 to 152. The formula divides by
                // branchCount - 1, so Branches must return at least 2.
                int column = 9 + branch * 143 / (branchCount - 1);
                // Even branches start at layer 2 and odd ones at layer 5, so they leave from
                // opposite edges of the core.
                int side = branch % 2 == 0 ? 2 : 5;
                Vector3 start = rim[(column * 8) + side];
                Vector3 along = (rim[(column + 1) * 8 + side] - rim[(column - 1) * 8 + side]).normalized;
                // Direction away from the opposite rim, so branches grow out of the crack and not
                // into it.
                Vector3 outward = (start - rim[column * 8 + (side == 2 ? 5 : 2)]).normalized;
                float turn = ((float)random.NextDouble() - .5f) * .16f;
                float reach = .045f + (float)random.NextDouble() * .12f;
                Vector3 previous = start;
                float previousWidth = .0011f + (float)random.NextDouble() * .0014f;
                Color previousColor = new Color(1, .12f, .028f, .84f);
                // Six sections; width and alpha taper linearly to zero at the tip.
                for (int section = 1; section <= 6; section++)
                {
                    float t = section / 6f;
                    Vector3 point = start + outward * (reach * t) + along * (turn * t + ((float)random.NextDouble() - .5f) * .044f * t);
                    Vector3 normalized = point.normalized;
                    Color color = new Color(.92f, .055f, .021f, .84f * (1 - t));
                    AddRibbon(previous, normalized, previousWidth * (1 - (section - 1) / 6f),
                        previousWidth * (1 - t), previousColor, color, vertices, colors, triangles, uv);
                    previous = normalized; previousColor = color;
                }
            }
            // Glints sit at random points between the two core layers of columns 7 to 151 and
            // point slightly downward.
            for (int fragment = 0, limit = hatredStorm ? 210 : 105; fragment < limit; fragment++)
            {
                int column = 7 + random.Next(145);
                Vector3 start = rim[column * 8 + 3];
                Vector3 end = rim[column * 8 + 4];
                Vector3 glow = Vector3.Lerp(start, end, .05f + (float)random.NextDouble() * .9f).normalized;
                Vector3 tip = (glow - Vector3.up * (.001f + (float)random.NextDouble() * .009f)).normalized;
                AddRibbon(glow, tip, .00035f + (float)random.NextDouble() * .0011f, 0f,
                    new Color(1, .24f + (float)random.NextDouble() * .31f, .07f, .3f + (float)random.NextDouble() * .55f),
                    Color.clear, vertices, colors, triangles, uv);
            }
            // Splinters use columns 15 to 144 because they read two columns ahead for the tangent.
            for (int splinter = 0, limit = hatredStorm ? 190 : 95; splinter < limit; splinter++)
            {
                int column = 15 + random.Next(130);
                Vector3 start = rim[column * 8 + 3], end = rim[column * 8 + 4];
                float along = .07f + (float)random.NextDouble() * .86f;
                Vector3 glowPoint = Vector3.Lerp(start, end, along);
                Vector3 center = glowPoint.normalized;
                Vector3 tangent = (rim[(column + 2) * 8 + 3] - start).normalized;
                Vector3 side = (end - start).normalized;
                float stride = .002f + (float)random.NextDouble() * .013f;
                float width = .001f + (float)random.NextDouble() * .004f;
                Color hot = new Color(1, .14f + .45f * (float)random.NextDouble(), .09f, .44f + .54f * (float)random.NextDouble());
                int first = vertices.Count;
                vertices.Add(center);
                vertices.Add((center + tangent * stride + side * width).normalized);
                vertices.Add((center + tangent * stride * .79f - side * width * .44f).normalized);
                uv.AddRange(new[] { Vector2.one * .5f, Vector2.one * .5f, Vector2.one * .5f });
                colors.Add(hot); colors.Add(new Color(.82f, .036f, .076f, hot.a * .7f)); colors.Add(new Color(.33f, .008f, .08f, 0));
                triangles.AddRange(new[] { first, first + 1, first + 2 });
            }
            Mesh mesh = new Mesh { name = "Ragnarök Bruchadern, Glut und Splitter" };
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            return mesh;
        }
        /// <summary>
        /// Refills the command buffer that draws after the skybox of the main camera: the storm
        /// dome, the rift, the nebula, the horizon scenes, the current bolt and, for hatred storms,
        /// the finale. Mesh uploads are throttled by skyUploadClock, so vertex or UV updates only
        /// happen on its ticks while drawing happens every frame.
        /// </summary>
        private void DrawSkyRift(Camera camera)
        {
            using (JormungandrDiagnostics.Measure(JormPerformanceStage.SkyDraw))
            {
                if (!Running || camera != Camera.main || skyRiftCommands == null) return;
                // The buffer is attached only once per camera and moved if the main camera
                // changes; adding it every frame would stack duplicate draws.
                if (skyCamera != camera)
                {
                    if (skyCamera != null) skyCamera.RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterSkybox, skyRiftCommands);
                    skyCamera = camera; skyCamera.AddCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterSkybox, skyRiftCommands);
                }
                float age = Time.time - started, dawn = DawnProgress(age);
                float sceneAlpha = (float)JormCelestialDesign.Opening(age);
                // Cleared before the alpha check, so nothing from a previous frame stays drawn
                // while the scene is invisible.
                skyRiftCommands.Clear();
                if (sceneAlpha <= 0f) return;
                float breath = .5f + .5f * Mathf.Sin(age * 1.25f + .6f * Mathf.Sin(age * 0.43f));
                bool updateSky = skyUploadClock.Step(age);
                skyDrawFrames++;
                if (updateSky) skyMeshUpdates++;
                if (updateSky)
                {
                    nextRiftDeform = age + 1f / 30f;
                    float spread = 0f;
                    riftRimPulse?.Pose(spread, dawn);
                    riftDetailPulse?.Pose(spread, dawn);
                    riftNebulaPulse?.Pose(spread, dawn);
                }
                float destructionFade = HatredStorm ? JormHatredFinaleTimeline.HoleFade(age) : dawn;
                Color riftColor = new Color(1, .91f + breath * .09f, 1, sceneAlpha * (HatredStorm ? 1f - destructionFade : 1f));
                float falseDawnLift = FalseDawnLight(age);
                // The dome brightens during the false-dawn window, with green and blue boosted
                // more than red, and fades with dawn in normal storms.
                skyRiftProperties.SetColor("_Color", new Color(1 + falseDawnLift * .8f, 1 + falseDawnLift * 6.5f, 1 + falseDawnLift * 3.5f,
                    sceneAlpha * (HatredStorm ? 1 : 1f - dawn)));
                // The dome is drawn at 94% of the far clip distance and the rift at 86%, so both
                // stay inside the clip range and the rift lies in front of the dome.
                Matrix4x4 pose = Matrix4x4.TRS(camera.transform.position, Quaternion.identity, Vector3.one * (camera.farClipPlane * .94f));
                skyRiftCommands.DrawMesh(stormSkyMesh, pose, skyRiftMaterial, 0, 0, skyRiftProperties);
                skyRiftProperties.SetColor("_Color", riftColor);
                Matrix4x4 plane = Matrix4x4.TRS(camera.transform.position, Quaternion.identity, Vector3.one * (camera.farClipPlane * .86f));
                Matrix4x4 backPlane = plane;
                if (HatredStorm)
                {
                    float collapse = JormHatredFinaleTimeline.Collapse(age);
                    // Hatred storms squeeze the rift horizontally by the collapse factor while
                    // keeping its height.
                    backPlane = Matrix4x4.TRS(camera.transform.position, Quaternion.identity,
                        new Vector3(collapse, 1f, collapse) * (camera.farClipPlane * .86f));
                    DrawHorizonBack(backPlane, age, sceneAlpha, destructionFade, updateSky);
                }
                skyRiftProperties.SetColor("_Color", riftColor);
                skyRiftCommands.DrawMesh(skyRiftMesh, backPlane, skyRiftMaterial, 0, 0, skyRiftProperties);
                if (HatredStorm)
                    skyRiftCommands.DrawMesh(riftDetailMesh, backPlane, skyRiftMaterial, 0, 0, skyRiftProperties);
                DrawCelestialNebula(backPlane, age, sceneAlpha, breath, destructionFade, updateSky);
                skyRiftProperties.SetColor("_Color", riftColor);
                if (!HatredStorm) skyRiftCommands.DrawMesh(riftDetailMesh, plane, skyRiftMaterial, 0, 0, skyRiftProperties);
                DrawSkyScenes(camera, age, dawn);
                if (Time.unscaledTime >= nextSkyUploadReport)
                {
                    nextSkyUploadReport = Time.unscaledTime + 10f;
                    JormungandrDiagnostics.Event("RAGNAROK_SKY_UPLOADS", "frames=" + skyDrawFrames +
                        " meshUpdates=" + skyMeshUpdates + " capHz=30 variant=" +
                        (HatredStorm ? "hatred" : "normal"));
                }
                // Reveals the bolt in stages. The stage index is elapsed / revealSeconds × stage
                // count: with 25 stages and a 0.72 s reveal, 0.36 s shows stage 12. Only the index
                // prefix up to that stage is drawn.
                if (Time.time < boltEnds && boltStageEnds != null)
                {
                    float elapsed = Time.time - boltStarted;
                    int stage = Mathf.Min(boltStageEnds.Length - 1,
                        Mathf.FloorToInt(elapsed / revealSeconds * boltStageEnds.Length));
                    // Indices are re-uploaded only when the stage changes.
                    if (stage != visibleBoltStage)
                    {
                        stormBoltMesh.SetIndices(boltIndices, 0, boltStageEnds[stage], MeshTopology.Triangles, 0, false, 0);
                        visibleBoltStage = stage;
                    }
                    // Bolt fades over its last 0.27 s and flickers by ±18%.
                    float fade = Mathf.Clamp01((boltEnds - Time.time) / .27f);
                    float blink = .82f + .18f * Mathf.Cos(elapsed * 22f);
                    skyRiftProperties.SetColor("_Color", new Color(1f, 1f, 1f, blink * fade * Strength));
                    skyRiftCommands.DrawMesh(stormBoltMesh, plane, skyRiftMaterial, 0, 0, skyRiftProperties);
                }
                if (HatredStorm)
                    DrawHatredFinale(plane, camera, age, sceneAlpha, updateSky);
            }
        }

        /// <summary>
        /// Places ash motes in a 290 × 290 m square around the viewer, in a band from 15 m below to
        /// 135 m above. Repeat wraps each mote back into the window, so a fixed pool follows the
        /// viewer endlessly.
        /// </summary>
        private void DrawFallingAsh(float age, Vector3 viewer)
        {
            // Visibility falls with Strength and with dawn, or for hatred storms with the finale
            // night.
            float visibility = Strength * (1f - (HatredStorm ? JormHatredFinaleTimeline.Night(age) : DawnProgress(age)));
            for (int index = 0; index < embers.Length; index++)
            {
                bool large = index % 4 == 0;
                float fall = (large ? 10f + index % 7 : 4f + index % 9 * .65f) *
                    (HatredStorm ? 1.55f : 1f);
                float x = viewer.x + Mathf.Repeat(index * 163.417f + age * (HatredStorm ? 7f : 2.4f) - viewer.x + 145f, 290f) - 145f;
                float z = viewer.z + Mathf.Repeat(index * 107.123f - age * (HatredStorm ? 5.2f : 1.7f) - viewer.z + 145f, 290f) - 145f;
                float drift = index % 3 != 0 ? -1.36f * fall * Mathf.Cos(age * 1.25f) : 0f;
                float y = index * 19.713f - age * fall + drift;
                y = viewer.y + Mathf.Repeat(y - viewer.y + 15f, 150f) - 15f;
                // While sin(age × 1.25) exceeds 0.56, motes are pulled toward the rift axis line,
                // thinning a strip of sky.
                float darkShape = Mathf.Max(0f, Mathf.Sin(age * 1.25f) - .56f);
                Vector3 point = new Vector3(x, y, z);
                float acrossRift = Vector3.Dot(point - viewer, RiftAcross);
                point -= RiftAcross * (acrossRift * darkShape * .61f);
                float side = index % 3 != 0 && Mathf.Sin(age * 1.25f) > .59f ? -1f : 1f;
                Vector3 delta = new Vector3(-.28f, (large ? 1.45f : .6f) * side, .21f);
                LineRenderer mote = embers[index];
                mote.startColor = large ? new Color(1, .26f, .073f, visibility) : new Color(.77f, .065f, .078f, visibility * .66f);
                mote.endColor = Color.clear;
                mote.SetPosition(0, point);
                mote.SetPosition(1, point + delta);
            }
        }
        /// <summary>
        /// Rain streaks wrap in a 112 m square, from 8 m below to 49 m above the viewer. They fall
        /// at 23 to 33 m/s (× 1.45 for hatred) and drift with the storm wind direction.
        /// </summary>
        private void DrawStormRain(float age, Vector3 viewer)
        {
            Vector3 direction = Quaternion.AngleAxis(stormWindAngle, Vector3.up) * Vector3.forward;
            const float Area = 112f, HalfArea = 56f;
            for (int index = 0; index < stormRain.Length; index++)
            {
                float rain = (23f + index % 11) * (HatredStorm ? 1.45f : 1f);
                float x = viewer.x + Mathf.Repeat(index * 47.321f + age * direction.x * 8f - viewer.x + HalfArea, Area) - HalfArea;
                float z = viewer.z + Mathf.Repeat(index * 81.721f + age * direction.z * 8f - viewer.z + HalfArea, Area) - HalfArea;
                float y = viewer.y + Mathf.Repeat(index * 13.311f - age * rain - viewer.y + 8f, 57f) - 8f;
                Vector3 point = new Vector3(x, y, z);
                Vector3 streak = Vector3.up * (1.3f + index % 6 * .23f) - direction * .65f;
                LineRenderer rainLine = stormRain[index];
                rainLine.startColor = new Color(.53f, .11f, .12f, .54f * Strength *
                    (HatredStorm ? 1f - JormHatredFinaleTimeline.Night(age) : 1f));
                rainLine.endColor = Color.clear;
                rainLine.SetPosition(0, point);
                rainLine.SetPosition(1, point + streak);
            }
        }

        /// <summary>
        /// Hides the game's cloud layers. LateUpdate calls it every frame, so clouds stay hidden
        /// even if something turns them back on.
        /// </summary>
        private void HideStormClouds()
        {
            if (environment == null) return;
            HideCloudRenderer(environment.m_clouds);
            HideCloudRenderer(environment.m_rainClouds);
            HideCloudRenderer(environment.m_rainCloudsDownside);
        }

        private void HideCloudRenderer(Renderer renderer)
        {
            if (renderer == null) return;
            // Only the first state seen is recorded, so a restore gives back the pre-storm value
            // and not the forced true.
            if (!cloudRenderState.ContainsKey(renderer))
            {
                cloudRenderState.Add(renderer, renderer.forceRenderingOff);
                JormungandrDiagnostics.Event("RAGNAROK_CLOUDS_HIDDEN", "renderer=" + renderer.name);
            }
            renderer.forceRenderingOff = true;
        }

        /// <summary>
        /// Restores every recorded cloud renderer that still exists, then forgets them.
        /// </summary>
        private void RestoreStormClouds()
        {
            foreach (KeyValuePair<Renderer, bool> item in cloudRenderState)
                if (item.Key != null) item.Key.forceRenderingOff = item.Value;
            cloudRenderState.Clear();
        }

        /// <summary>
        /// Per-frame presentation after Update: scene effects, lights, ash and rain, then the
        /// skybox, ambient light, fog and water colours are forced each frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!Running) return;
            DrawWaterLightning(Time.time);
            DrawDepthPresence(Time.time);
            UpdateStormScenes(Time.time);
            UpdateLightningLight(Time.time);
            HideStormClouds();
            // Ash and rain exist only when BuildApocalypseScenery got a line material.
            if (embers[0] != null)
            {
                float age = Time.time - started;
                Vector3 viewer = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : center;
                DrawFallingAsh(age, viewer);
                DrawStormRain(age, viewer);
            }
            float dawn = DawnProgress(Time.time - started);
            if (sky != null)
            {
                RenderSettings.skybox = sky;
                sky.SetColor("_SkyTint", Color.Lerp(new Color(.75f, .015f, .025f), new Color(.68f, .48f, .37f), dawn));
                sky.SetFloat("_Exposure", Mathf.Lerp(.45f, 1.1f, dawn));
                sky.SetFloat("_SunSize", HatredStorm ? 0f : .032f * dawn);
            }
            // Ambient fades to black as Strength rises, so at Strength 1 it is black.
            RenderSettings.ambientLight = Color.Lerp(originalAmbient, Color.black, Strength);
            if (HatredStorm)
            {
                // Hatred finale: a flare lifts ambient and sun toward warm light, then night pulls
                // ambient toward dark blue.
                float finaleFlare = JormHatredFinaleTimeline.Flare(Time.time - started);
                RenderSettings.ambientLight = Color.Lerp(RenderSettings.ambientLight,
                    new Color(.73f, .62f, .49f), finaleFlare * .88f);
                if (stormSetup != null)
                {
                    Color sun = Color.Lerp(Blood, new Color(1f, .86f, .68f), finaleFlare);
                    stormSetup.m_sunColorNight = stormSetup.m_sunColorDay =
                        stormSetup.m_sunColorMorning = stormSetup.m_sunColorEvening = sun;
                    stormSetup.m_lightIntensityDay = stormSetup.m_lightIntensityNight =
                        Mathf.Lerp(.035f, 1.25f, finaleFlare);
                }
                RenderSettings.ambientLight = Color.Lerp(RenderSettings.ambientLight,
                    new Color(.075f, .095f, .15f), JormHatredFinaleTimeline.Night(Time.time - started));
            }
            RenderSettings.fog = false;
            RenderSettings.fogDensity = 0f;
            // Water is rescanned once per second to catch new WaterVolumes.
            if (Time.time >= nextWaterScan)
            {
                nextWaterScan = Time.time + 1f;
                foreach (WaterVolume volume in WaterVolume.Instances)
                {
                    if (volume == null || volume.m_waterSurface == null) continue;
                    Renderer surface = volume.m_waterSurface;
                    // Each surface's original property block is saved the first time it is seen;
                    // Finish writes these back.
                    if (!water.ContainsKey(surface))
                    {
                        MaterialPropertyBlock block = new MaterialPropertyBlock();
                        surface.GetPropertyBlock(block);
                        water.Add(surface, block);
                    }
                    surface.GetPropertyBlock(tint);
                    foreach (int colorId in WaterColors)
                    {
                        // Every colour property the material has is blended toward BlackWater by
                        // Strength, through a property block so the shared material is not
                        // modified.
                        if (surface.sharedMaterial != null && surface.sharedMaterial.HasProperty(colorId))
                            tint.SetColor(colorId, Color.Lerp(surface.sharedMaterial.GetColor(colorId), BlackWater, Strength));
                    }
                    surface.SetPropertyBlock(tint);
                }
            }
        }

        /// <summary>
        /// Spawns each owed reward on the water near center. Each flag is set only after its prefab
        /// was found and spawned, and is then saved through RecordRewardProgress. Observers never
        /// spawn rewards. Items sit along the x axis at offsets from -6 (heart) to 3.5+ m (scales).
        /// </summary>
        private void DropLoot()
        {
            if (coopObserver) return;
            if (!HatredStorm && !visualPreview && heartRequired && !heartDropped)
            {
                GameObject heartPrefab = ZNetScene.instance?.GetPrefab("Jormungandr_Schlangenherz");
                if (heartPrefab != null)
                {
                    SpawnHeadLoot(heartPrefab, -6f);
                    heartDropped = true;
                    RecordRewardProgress();
                    UnityEngine.Debug.Log("[Jormungandr/Wanderer] SERPENT_HEART_DROP count=1");
                }
            }
            if (!hateRuneDropped)
            {
                GameObject runePrefab = ZNetScene.instance?.GetPrefab("Jormungandr_HassRune");
                if (runePrefab != null)
                {
                    SpawnHeadLoot(runePrefab, -3.5f);
                    hateRuneDropped = true;
                    RecordRewardProgress();
                    JormungandrDiagnostics.Event("RAGNAROK_LOOT", "item=Hass-Rune count=1");
                }
            }
            if (!trophyDropped)
            {
                GameObject trophyPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(JormungandrTrophy.ForLoot(scaleLoot)) : null;
                if (trophyPrefab != null)
                {
                    trophyObject = SpawnHeadLoot(trophyPrefab, 1.25f);
                    trophyDropped = true;
                    RecordRewardProgress();
                    JormungandrDiagnostics.Event("RAGNAROK_LOOT", "item=" + JormungandrTrophy.ForLoot(scaleLoot) + " count=1");
                }
            }
            if (!scalesDropped)
            {
                GameObject scalePrefab = ZNetScene.instance?.GetPrefab("Jormungandr_Schuppe");
                ItemDrop scalePickup = scalePrefab != null ? scalePrefab.GetComponent<ItemDrop>() : null;
                if (scalePickup != null)
                {
                    // Scales are split into full stacks. With 130 scales and a stack size of 50,
                    // drops of 50, 50 and 30 land at 3.5, 6 and 8.5 m.
                    int stack = Math.Max(1, scalePickup.m_itemData.m_shared.m_maxStackSize);
                    int remaining = scaleLoot;
                    int index = 0;
                    while (remaining > 0)
                    {
                        int drop = Math.Min(remaining, stack);
                        GameObject instance = SpawnHeadLoot(scalePrefab, 3.5f + index * 2.5f);
                        instance.GetComponent<ItemDrop>().SetStack(drop);
                        remaining -= drop;
                        index++;
                    }
                    scalesDropped = true;
                    RecordRewardProgress();
                    JormungandrDiagnostics.Event("RAGNAROK_LOOT", "item=Schuppen count=" + scaleLoot);
                }
            }
            if (lootDropped) return;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Jormungandr_Sturmsaat") : null;
            if (prefab == null) return;
            GameObject instance2 = SpawnHeadLoot(prefab, -1.25f);
            ItemDrop drop2 = instance2.GetComponent<ItemDrop>();
            // Without an ItemDrop or the reflected Save method, the seed is destroyed and
            // lootDropped stays false, so a later call tries again.
            if (drop2 == null || SaveItem == null) { Destroy(instance2); return; }
            drop2.m_itemData.m_stack = 1;
            // A new dictionary is built from the item's data before the token is added. The token
            // is what WatchThrow later checks when this seed is thrown.
            drop2.m_itemData.m_customData = new Dictionary<string, string>(drop2.m_itemData.m_customData);
            drop2.m_itemData.m_customData["jorm_ragnarok_token"] = token;
            // Stores the edited item data into the item's network state.
            SaveItem.Invoke(drop2, null);
            seedObject = instance2;
            lootDropped = true;
            RecordRewardProgress();
            JormungandrDiagnostics.Event("RAGNAROK_LOOT", "item=Sturmsaat count=1");
        }

        /// <summary>
        /// Forces the next RecordRewardProgress to write even if the flags are unchanged.
        /// </summary>
        internal void CheckpointTimeline()
        {
            nextTimelineSave = 0f;
            RecordRewardProgress();
        }
        /// <summary>
        /// Saves reward progress for a later resume. The flags use the bit layout Begin decodes.
        /// Unchanged flags are written at most every 5 unscaled seconds. The recorded flags and
        /// timer only advance when the save succeeds, so a failed save is retried.
        /// </summary>
        private void RecordRewardProgress()
        {
            if (coopObserver) return;
            if (string.IsNullOrEmpty(rewardPath)) return;
            int flags = (trophyDropped ? 1 : 0) | (lootDropped ? 2 : 0) | (scalesDropped ? 4 : 0) | (hateRuneDropped ? 8 : 0) |
                        (earlyScaleDone ? 16 : 0) | (HatredStorm ? 32 : 0) | (heartRequired ? 128 : 0) |
                        (heartDropped ? 64 : 0);
            if (flags == recordedRewardFlags && Time.unscaledTime < nextTimelineSave) return;
            // The start is stored in server UTC as now minus age, which lets Begin compute the
            // same age after a restart.
            double ragnarokStart = JormungandrNetworkSession.ServerUtcNow - (Time.time - started);
            if (!Plugin.SavePendingReward(rewardPath, center, token, flags, scaleLoot, ragnarokStart)) return;
            recordedRewardFlags = flags;
            nextTimelineSave = Time.unscaledTime + 5f;
        }

        /// <summary>
        /// Spawns an item on the water surface, offset along x from center and lifted 0.22 m, and
        /// asks any surface-loot component to keep it floating.
        /// </summary>
        private GameObject SpawnHeadLoot(GameObject prefab, float offset)
        {
            Vector3 point = center + Vector3.right * offset;
            WaterVolume water = null;
            float waterLevel = Floating.GetWaterLevel(point, ref water);
            point.y = (water != null ? waterLevel : sea) + .22f;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
            JormungandrSurfaceLoot salvage = instance.GetComponent<JormungandrSurfaceLoot>();
            if (salvage != null)
            {
                salvage.KeepOnSurface(true);
            }
            return instance;
        }

        /// <summary>
        /// Watches a thrown seed for 12 s. Only a running storm accepts it, and only for a
        /// well-formed 32-hex token that has not already made a boat.
        /// </summary>
        internal void WatchThrow(ItemDrop item, string itemToken)
        {
            Guid guid;
            if (!Running || item == null || !Guid.TryParseExact(itemToken, "N", out guid) || consumed.Contains(itemToken)) return;
            throws[item] = (itemToken, Time.time + 12f);
        }

        /// <summary>
        /// Each frame, tries to turn watched seeds into boats and drops entries that are gone,
        /// expired or already used. Finished entries are gathered in `resolved` and removed after
        /// the loop, because the dictionary cannot change while it is enumerated.
        /// </summary>
        private void TryConvert(float now)
        {
            resolved.Clear();
            foreach (KeyValuePair<ItemDrop, (string token, float expires)> entry in throws)
            {
                ItemDrop item = entry.Key;
                if (item == null || now > entry.Value.expires || consumed.Contains(entry.Value.token)) { resolved.Add(item); continue; }
                if (TryCreateVessel(item, entry.Value.token))
                {
                    // The token is marked used, so one seed makes at most one boat even if another
                    // drop carries the same token.
                    consumed.Add(entry.Value.token);
                    resolved.Add(item);
                    boatsCreated++;
                    JormungandrDiagnostics.Event("RAGNAROK_VESSEL", "spawned=true seats=2");
                }
            }
            foreach (ItemDrop item in resolved) throws.Remove(item);
        }

        /// <summary>
        /// Replaces a floating seed with a boat. The seed must be inside a WaterVolume, no more
        /// than 0.7 m above its surface, over ground at least 1.5 m below sea level, and owned by
        /// this peer. The boat faces the player's flattened forward, or world forward when there is
        /// none.
        /// </summary>
        private bool TryCreateVessel(ItemDrop item, string itemToken)
        {
            Vector3 point = item.transform.position;
            WaterVolume water = null;
            float waterLevel = Floating.GetWaterLevel(point, ref water);
            if (water == null || point.y > waterLevel + .7f || ZoneSystem.instance == null ||
                ZoneSystem.instance.GetGroundHeight(point) >= sea - 1.5f) return false;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Jormungandr_Schlangenboot") : null;
            ZNetView itemView = item.GetComponent<ZNetView>();
            if (prefab == null || itemView == null || !itemView.IsValid() || !itemView.IsOwner()) return false;
            Vector3 forward = Player.m_localPlayer != null ? Player.m_localPlayer.transform.forward : Vector3.forward;
            forward.y = 0; if (forward.sqrMagnitude < .01f) forward = Vector3.forward;
            GameObject spawned = UnityEngine.Object.Instantiate(
                prefab, new Vector3(point.x, waterLevel + .65f, point.z), Quaternion.LookRotation(forward));
            ZNetView boatView = spawned.GetComponent<ZNetView>();
            // A spawned object without a valid network view or a Ship is removed, through the
            // network when this peer owns it and locally otherwise.
            if (boatView == null || !boatView.IsValid() || spawned.GetComponent<Ship>() == null)
            {
                if (boatView != null && boatView.IsValid() && boatView.IsOwner()) boatView.Destroy(); else UnityEngine.Object.Destroy(spawned);
                return false;
            }
            // Stores the token on the boat's network record before the seed is destroyed.
            boatView.GetZDO().Set("jorm_ragnarok_token", itemToken);
            JormungandrAudio.PlayerSound("vessel_spawn", spawned.transform.position, 1f, 1f);
            itemView.Destroy();
            JormungandrVesselWhistle.Bind(boatView, Player.m_localPlayer);
            return true;
        }

        /// <summary>
        /// Draws a dark swell mesh around the player: a 41 × 41 grid at 6 m spacing (240 m square)
        /// that follows the wave surface minus any footprint dip. It is hidden over water shallower
        /// than 6 m or outside a WaterVolume.
        /// </summary>
        private void DrawSwell()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Vector3 around = player.transform.position;
            Floating.GetWaterLevel(around, ref currentWater);
            if (currentWater == null || ZoneSystem.instance == null ||
                ZoneSystem.instance.GetGroundHeight(around) >= sea - 6f)
            {
                if (waveRenderer != null) waveRenderer.enabled = false;
                return;
            }
            if (waveMesh == null)
            {
                Shader shader = Shader.Find("Standard");
                if (shader == null) return;
                GameObject obj = new GameObject("Ragnarök sichtbare Wellen");
                obj.transform.SetParent(transform, false);
                waveMesh = new Mesh { name = "Ragnarök Wellenfläche" };
                waveMesh.MarkDynamic();
                waveMaterial = new Material(shader) { color = new Color(.009f, .006f, .01f) };
                waveMaterial.SetFloat("_Glossiness", .76f);
                waveRenderer = obj.AddComponent<MeshRenderer>();
                waveRenderer.sharedMaterial = waveMaterial;
                obj.AddComponent<MeshFilter>().sharedMesh = waveMesh;
                // 40 × 40 cells, two triangles each, over the 41-wide vertex grid.
                int[] indices = new int[40 * 40 * 6]; int at = 0;
                for (int z = 0; z < 40; z++) for (int x = 0; x < 40; x++)
                {
                    int a = z * 41 + x; indices[at++] = a; indices[at++] = a + 41; indices[at++] = a + 1;
                    indices[at++] = a + 1; indices[at++] = a + 41; indices[at++] = a + 42;
                }
                waveMesh.vertices = wavePoints; waveMesh.triangles = indices;
            }
            waveRenderer.enabled = true;
            // Snapped to a 6 m grid so the vertices do not slide across the waves as the player
            // moves.
            Vector3 anchor = new Vector3(Mathf.Round(around.x / 6f) * 6f, sea, Mathf.Round(around.z / 6f) * 6f);
            waveRenderer.transform.position = anchor;
            for (int z = 0; z <= 40; z++) for (int x = 0; x <= 40; x++)
            {
                float localX = (x - 20) * 6, localZ = (z - 20) * 6;
                Vector3 point = anchor + new Vector3(localX, 0, localZ);
                float surface = currentWater.GetWaterSurface(point, 1) - sea - FootprintDepression(point);
                int edge = Math.Min(Math.Min(x, 40 - x), Math.Min(z, 40 - z));
                // The outer four rings sink: an edge row 0 sits 22 m below the surface and rows
                // from 4 inward sit 0.2 m above it, which hides the border.
                wavePoints[z * 41 + x] = new Vector3(localX, surface - Mathf.Lerp(22f, -.2f, Mathf.Clamp01(edge / 4f)), localZ);
            }
            waveMesh.vertices = wavePoints;
            waveMesh.RecalculateNormals();
            waveMesh.RecalculateBounds();
        }

        /// <summary>
        /// Creates a child line renderer with the shared line material. It is enabled on creation;
        /// callers hide it themselves when needed.
        /// </summary>
        private LineRenderer NewLine(string name, int count, float width)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(transform, false);
            LineRenderer line = obj.AddComponent<LineRenderer>();
            line.sharedMaterial = lineMaterial;
            line.positionCount = count;
            line.widthMultiplier = width;
            return line;
        }

        /// <summary>
        /// Starts a sky bolt. The great-bolt timer alternates SkyWeaver and Great bolts. Otherwise
        /// a bolt is a Crawler (always for openings, else 52%) or Quick. The style sets reveal
        /// time, lifetime, mesh shape and sound, and schedules the next random strike after this
        /// bolt ends.
        /// </summary>
        private void Lightning(Vector3 at, bool opening)
        {
            float now = Time.time;
            float pulse = StormPulse(Mathf.Max(0f, now - started));
            BoltStyle style;
            if (now >= nextGreatBolt)
            {
                nextGreatBolt = now + (HatredStorm ? UnityEngine.Random.Range(9f, 16f) : UnityEngine.Random.Range(25f, 43f));
                style = majorBoltCount++ % 2 == 0 ? BoltStyle.SkyWeaver : BoltStyle.Great;
            }
            else style = opening || UnityEngine.Random.value < .52f ? BoltStyle.Crawler : BoltStyle.Quick;
            revealSeconds = style == BoltStyle.SkyWeaver ? UnityEngine.Random.Range(5.8f, 7.3f)
                : style == BoltStyle.Great ? 2.15f : style == BoltStyle.Crawler ? .72f : .11f;
            boltStarted = now;
            boltEnds = now + revealSeconds + (style == BoltStyle.SkyWeaver ? 1.1f : style == BoltStyle.Great ? .75f : .37f);
            // The gap after the bolt is scaled by lerp(1.35, 0.65, pulse), so strikes come faster
            // near a surge peak.
            nextLightning = boltEnds + (HatredStorm ? UnityEngine.Random.Range(.12f, .7f) : UnityEngine.Random.Range(.32f, 1.45f)) *
                Mathf.Lerp(1.35f, .65f, pulse);
            Camera camera = Camera.main;
            Vector3 eye = camera != null ? camera.transform.position : center;
            Vector3 heading = Vector3.ProjectOnPlane(at - eye, Vector3.up).normalized;
            Vector3 view = camera != null ? Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized : Vector3.zero;
            // A target more than about 35° (cosine 0.82) off the camera's view is replaced by a
            // heading within ±19° of the view, so bolts appear where the player looks.
            if (view.sqrMagnitude > .01f && Vector3.Dot(view, heading) < .82f)
                heading = Quaternion.AngleAxis(UnityEngine.Random.Range(-19f, 19f), Vector3.up) * view;
            if (heading.sqrMagnitude < .01f) heading = Vector3.forward;
            // The flash light is anchored 47 m ahead of the eye and 33 m up along that heading.
            lightningLightAnchor = eye + heading * 47f + Vector3.up * 33f;
            if (stormBoltMesh != null) BuildStormBolt(heading, style);
            if (style == BoltStyle.SkyWeaver) BeginHorizonReveal(heading, now);
            bool major = style == BoltStyle.SkyWeaver || style == BoltStyle.Great;
            if (JormungandrAudio.Ready) JormungandrAudio.Thunder(at, false, major ? .85f : .5f, major ? revealSeconds * .65f : 0f);
            else thunder?.PlayOneShot(thunderClip, major ? .38f : opening ? .26f : .14f);
            JormungandrDiagnostics.Event("RAGNAROK_DESIGN_BOLT", "style=" + style + " growth=" + revealSeconds.ToString("F2"));
        }

        /// <summary>
        /// Builds the bolt as strips on the unit sphere, drawn around the camera. A trunk spans
        /// `span` degrees of bearing, with branches, forks and, except for SkyWeaver, three
        /// crawlers around the sky. Every strip is tagged with a stage, so DrawSkyRift can grow the
        /// bolt by drawing more stages over time.
        /// </summary>
        private void BuildStormBolt(Vector3 heading, BoltStyle style)
        {
            bool weaver = style == BoltStyle.SkyWeaver;
            int stages = weaver ? 64 : 25;
            float span = weaver ? UnityEngine.Random.Range(255f, 315f)
                : style == BoltStyle.Great ? UnityEngine.Random.Range(102f, 137f)
                : style == BoltStyle.Crawler ? UnityEngine.Random.Range(45f, 75f) : UnityEngine.Random.Range(19f, 37f);
            float tilt = style == BoltStyle.Quick ? UnityEngine.Random.Range(-23f, 23f) : UnityEngine.Random.Range(-9f, 9f);
            float elevation = UnityEngine.Random.Range(12f, Fade);
            float arch = weaver ? UnityEngine.Random.Range(25f, 43f) : style == BoltStyle.Great ? 5.5f : 3f;
            float sweep = UnityEngine.Random.value < .5f ? -1f : 1f;
            List<Vector3> vertices = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<Vector2> uv = new List<Vector2>();
            List<int>[] staged = new List<int>[stages];

            // Unit direction at a bearing relative to the heading and an elevation in degrees.
            Vector3 Direction(float bearing, float height)
            {
                float radians = height * Mathf.Deg2Rad;
                return Quaternion.AngleAxis(bearing, Vector3.up) * heading * Mathf.Cos(radians) + Vector3.up * Mathf.Sin(radians);
            }
            void AddStrip(Vector3 from, Vector3 to, float width, Color color, int stage)
            {
                Vector3 side = Vector3.Cross(from, to).normalized * width;
                int index = vertices.Count;
                vertices.Add((from - side).normalized);
                vertices.Add((from + side).normalized);
                vertices.Add((to - side).normalized);
                vertices.Add((to + side).normalized);
                for (int corner = 0; corner < 4; corner++)
                {
                    colors.Add(color);
                    uv.Add(Vector2.one * .5f);
                }
                // Stage numbers beyond the last stage are clamped into it, so late branch sections
                // appear with the final stage.
                staged[Mathf.Clamp(stage, 0, stages - 1)].AddRange(new[] { index, index + 2, index + 1, index + 1, index + 2, index + 3 });
            }
            void Segment(Vector3 from, Vector3 to, float width, int stage, bool branch)
            {
                // Hatred bolts use three layered strips (wide dim halo, mid glow, bright core).
                // Normal bolts use two.
                if (HatredStorm)
                {
                    AddStrip(from, to, width * 5.2f, new Color(.75f, .018f, .16f, .15f), stage);
                    AddStrip(from, to, width * 2.8f, new Color(1f, .12f, .16f, .36f), stage);
                    AddStrip(from, to, width * 1.15f, branch ? new Color(1f, .42f, .29f, .92f) : new Color(1f, .83f, .65f), stage);
                    return;
                }
                AddStrip(from, to, width * 3.4f, new Color(1f, .065f, .035f, .27f), stage);
                AddStrip(from, to, width, branch ? new Color(1f, .35f, .16f, .88f) : new Color(1f, .63f, .37f), stage);
            }

            for (int stage = 0; stage < stages; stage++) staged[stage] = new List<int>();
            Vector3[] trunk = new Vector3[stages + 1];
            for (int index = 0; index < trunk.Length; index++)
            {
                float t = index / (float)stages;
                float bearing = (t - .5f) * span * sweep;
                // Trunk height: SkyWeaver arcs once over its span, other styles wiggle. It is
                // never allowed below 4° of elevation.
                float height = elevation + (t - .5f) * tilt +
                    (weaver ? Mathf.Sin(t * Mathf.PI) * arch : Mathf.Sin(t * 5.2f) * arch) + UnityEngine.Random.Range(-2.8f, 2.8f);
                trunk[index] = Direction(bearing, Mathf.Max(4f, height));
                if (index > 0) Segment(trunk[index - 1], trunk[index], Mathf.Lerp(.0048f, .0022f, t), index - 1, false);
            }
            int branches = weaver ? 22 : style == BoltStyle.Great ? 11 : style == BoltStyle.Crawler ? 6 : 3;
            for (int branch = 0; branch < branches; branch++)
            {
                // Branch roots spread along the trunk. With 25 stages and 11 branches they sit at
                // 2, 3, 4, 6, 7, 9, 10, 12, 13, 15 and 16.
                int root = 2 + branch * (stages - 9) / branches;
                Vector3 origin = trunk[root];
                Vector3 forward = Vector3.ProjectOnPlane(trunk[root + 1] - origin, origin).normalized;
                Vector3 side = Vector3.Cross(origin, forward).normalized * (branch % 2 == 0 ? 1 : -1);
                float reach = weaver ? UnityEngine.Random.Range(.36f, .91f)
                    : UnityEngine.Random.Range(.1f, style == BoltStyle.Great ? .62f : .3f);
                Vector3 previous = origin;
                int sections = weaver ? 11 : 7;
                for (int section = 1; section <= sections; section++)
                {
                    float t = section / (float)sections;
                    Vector3 point = (origin + forward * (reach * t * .82f) +
                        side * (reach * t * .65f + UnityEngine.Random.Range(-.022f, .022f))).normalized;
                    Segment(previous, point, Mathf.Lerp(.0028f, .0008f, t), root + section, true);
                    if (style == BoltStyle.Great && section == 3 || weaver && (section == 3 || section == 7))
                    {
                        Vector3 fork = (point + forward * .12f - side * .025f).normalized;
                        Vector3 tip = (fork + forward * .08f + side * .085f).normalized;
                        Segment(point, fork, .0015f, root + section + 2, true);
                        Segment(fork, tip, .0009f, root + section + 5, true);
                    }
                    previous = point;
                }
            }
            // Crawlers sit near bearings 90°, 180° and 270° from the heading, each 22 to 59° wide,
            // with a random stage offset so they appear at different times.
            for (int crawler = 1; crawler <= 3 && !weaver; crawler++)
            {
                float middle = crawler * 90f + UnityEngine.Random.Range(-22f, 22f);
                float width = UnityEngine.Random.Range(22f, 59f);
                float height = UnityEngine.Random.Range(7f, 30f);
                int offset = UnityEngine.Random.Range(0, 9);
                Vector3 previous = Direction(middle - width * .5f, height);
                for (int step = 1; step <= 12; step++)
                {
                    float t = step / 12f;
                    Vector3 point = Direction(middle + (t - .5f) * width, height + UnityEngine.Random.Range(-3.5f, 3.5f));
                    Segment(previous, point, Mathf.Lerp(.0039f, .0014f, t), offset + step, false);
                    if (step == 3 || step == 7)
                    {
                        Vector3 fork = Direction(middle + (t - .5f) * width + 6f, height - 6f);
                        Vector3 tip = Direction(middle + (t - .5f) * width + 12f, height - 9f);
                        Segment(point, fork, .0019f, offset + step + 1, true);
                        Segment(fork, tip, .001f, offset + step + 3, true);
                    }
                    previous = point;
                }
            }
            List<int> indices = new List<int>();
            boltStageEnds = new int[stages];
            // Indices are concatenated stage by stage, and each end count is stored, so the first
            // boltStageEnds[k] indices draw stages 0 through k.
            for (int stage = 0; stage < stages; stage++)
            {
                indices.AddRange(staged[stage]);
                boltStageEnds[stage] = indices.Count;
            }
            boltIndices = indices.ToArray();
            stormBoltMesh.Clear();
            stormBoltMesh.SetVertices(vertices);
            stormBoltMesh.SetColors(colors);
            stormBoltMesh.SetUVs(0, uv);
            stormBoltMesh.subMeshCount = 1;
            // Vertices lie on the unit sphere, so fixed bounds of 2.1 cover every bolt without
            // recalculation.
            stormBoltMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2.1f);
            // -1 makes DrawSkyRift upload the first stage on its next frame.
            visibleBoltStage = -1;
        }

        private enum BoltStyle { Quick, Crawler, Great, SkyWeaver }

        /// <summary>
        /// Camera forward flattened to the ground plane. World forward is used when there is no
        /// camera or it looks straight up or down.
        /// </summary>
        private static Vector3 ViewHeading()
        {
            Camera camera = Camera.main;
            Vector3 heading = camera != null ? Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized : Vector3.forward;
            return heading.sqrMagnitude > .01f ? heading : Vector3.forward;
        }

        /// <summary>
        /// Accepts a point only where the ground lies at least minimumDepth below sea level, and
        /// returns it on the wave surface when a WaterVolume exists. Without a ZoneSystem it always
        /// fails.
        /// </summary>
        private bool TrySeaPoint(Vector3 position, float minimumDepth, out Vector3 surface)
        {
            surface = new Vector3(position.x, sea, position.z);
            if (ZoneSystem.instance == null || ZoneSystem.instance.GetGroundHeight(surface) >= sea - minimumDepth)
                return false;
            WaterVolume water = null;
            Floating.GetWaterLevel(surface, ref water);
            if (water != null) surface.y = water.GetWaterSurface(surface, 1);
            return true;
        }

        /// <summary>
        /// Looks 84 m ahead in a widening fan: offsets 0, +28, -28, +56, -56 up to +168°, each
        /// needing 7 m of depth. If all twelve fail, it falls back to the player's own position
        /// with 4 m.
        /// </summary>
        private bool FindDepthAnchor(Vector3 viewer, out Vector3 surface, out Vector3 direction)
        {
            Vector3 heading = ViewHeading();
            for (int attempt = 0; attempt < 12; attempt++)
            {
                float offset = attempt == 0 ? 0
                    : (attempt % 2 == 0 ? -1 : 1) * ((attempt + 1) / 2) * 28f;
                direction = Quaternion.AngleAxis(offset, Vector3.up) * heading;
                if (TrySeaPoint(viewer + direction * 84f, 7f, out surface)) return true;
            }
            direction = heading;
            return TrySeaPoint(viewer, 4f, out surface);
        }
        /// <summary>
        /// Picks a sea spot for a water strike. The first 6 tries are random within ±35° of the
        /// view at 36 to 125 m. Tries 6 to 17 sweep 30° steps around at random distances. The last
        /// six try fixed bearings 0 to 150° at 22 m. On success it shapes the bolt, plays thunder
        /// and may queue a water answer.
        /// </summary>
        private bool TryWaterLightning()
        {
            if (waterBolt == null || Player.m_localPlayer == null) return false;
            Vector3 viewer = Player.m_localPlayer.transform.position;
            Vector3 ahead = ViewHeading();
            for (int attempt = 0; attempt < 24; attempt++)
            {
                Vector3 direction = Quaternion.AngleAxis(attempt < 6 ? UnityEngine.Random.Range(-35f, 35f) : ((attempt - 6) % 12) * 30f, Vector3.up) * ahead;
                float distance = attempt < 18 ? UnityEngine.Random.Range(36f, 125f) : 22f;
                if (!TrySeaPoint(viewer + direction * distance, 1.5f, out Vector3 point)) continue;
                waterBoltPoint = point;
                waterBoltAt = Time.time;
                for (int index = 0; index < waterBolt.positionCount; index++)
                {
                    float height = (float)index / (waterBolt.positionCount - 1);
                    Vector2 corkscrew = UnityEngine.Random.insideUnitCircle * (height > 0 ? 4f + height * 12f : 0f);
                    // Corkscrew rising 187 m and leaning 36 m away. The jitter grows with height
                    // and is zero at the impact point.
                    waterBolt.SetPosition(index, point + direction * (36f * height) + new Vector3(corkscrew.x, 187f * height, corkscrew.y));
                }
                if (JormungandrAudio.Ready) JormungandrAudio.Thunder(point, true, .85f);
                else thunder?.PlayOneShot(thunderClip, .31f);
                JormungandrDiagnostics.Event("RAGNAROK_WATER_BOLT", "point=" + point);
                QueueWaterAnswer(point, direction);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Animates the last water strike: the bolt shows for 0.78 s, and a shock ring and spray
        /// show for 2.1 s. The ring grows at 22 m/s from 2 m, reaching about 48 m when it vanishes.
        /// </summary>
        private void DrawWaterLightning(float now)
        {
            if (waterBolt == null) return;
            float age = now - waterBoltAt;
            waterBolt.enabled = age < .78f;
            waterShock.enabled = waterSpray.enabled = age < 2.1f;
            if (!waterShock.enabled) return;
            waterBolt.startColor = new Color(1, .63f, .38f, Mathf.Clamp01(1 - age / .83f));
            waterBolt.endColor = new Color(1, .25f, .15f, Mathf.Clamp01(1 - age / .78f));
            float alpha = Mathf.Clamp01(1 - age / 2.1f);
            waterShock.startColor = waterShock.endColor = new Color(.94f, .83f, .64f, alpha * .95f);
            waterShock.widthMultiplier = 1.5f + alpha * 2.5f;
            waterSpray.widthMultiplier = 1 + alpha * 1.6f;
            waterSpray.startColor = waterSpray.endColor = new Color(1, .43f, .33f, alpha * .72f);
            float radius = 2f + age * 22f;
            for (int index = 0; index < waterShock.positionCount; index++)
            {
                float angle = index * 2 * Mathf.PI / (waterShock.positionCount - 1);
                waterShock.SetPosition(index, waterBoltPoint + new Vector3(Mathf.Cos(angle) * radius, 2.5f + Mathf.Sin(angle * 8f - age * 4f) * alpha * 1.4f, Mathf.Sin(angle) * radius));
            }
            // The spray spreads sideways across the line from center to the impact.
            Vector3 rise = Vector3.Cross(Vector3.up, (waterBoltPoint - center).normalized);
            for (int index = 0; index < waterSpray.positionCount; index++)
            {
                float t = index / (float)(waterSpray.positionCount - 1);
                float spray = index % 2 == 0 ? 2.5f : Mathf.Sin(t * Mathf.PI) * Mathf.Sin(age / 2.1f * Mathf.PI) * 14f;
                waterSpray.SetPosition(index, waterBoltPoint + rise * ((t - .5f) * radius * 1.6f) + Vector3.up * spray);
            }
        }

        /// <summary>
        /// One flash light serves both strikes. A water strike lights it for 0.25 s above the
        /// impact. A sky bolt gives a 0.26 s sine pulse starting at 74% of the reveal, at the
        /// anchor set in Lightning. The water flash wins when both overlap.
        /// </summary>
        private void UpdateLightningLight(float now)
        {
            if (lightningLight == null) return;
            float waterAge = now - waterBoltAt;
            float strikeTime = now - boltStarted - revealSeconds * .74f;
            bool waterStrike = waterAge < .25f;
            float boltImpulse = strikeTime >= 0f && strikeTime < .26f
                ? Mathf.Sin(strikeTime / .26f * Mathf.PI) : 0f;
            lightningLight.enabled = waterStrike || boltImpulse > .01f;
            if (!lightningLight.enabled) return;
            lightningLight.transform.position = waterStrike
                ? waterBoltPoint + Vector3.up * 8f
                : lightningLightAnchor;
            lightningLight.color = waterStrike ?
                new Color(1f, .41f, .3f) : new Color(1f, .27f, .17f);
            lightningLight.intensity = (waterStrike ?
                4.3f * (1f - waterAge / .25f) :
                2.8f * boltImpulse) * Strength;
        }

        /// <summary>
        /// Builds three vortex slots: slot 0 with radius 40 from age 9, slot 1 with radius 46 from
        /// age 32, and slot 2, the major one, with radius 96 from age 105. Each has lines (when the
        /// material exists), a visual component and a looping sound reusing the ambient clip.
        /// </summary>
        private void BuildVortices()
        {
            for (int slot = 0; slot < 3; slot++)
            {
                bool major = slot == 2;
                Vortex vortex = new Vortex { Slot = slot, Major = major, Radius = major ? 96 : 40 + slot * 6, Starts = major ? 105 : 9 + slot * 23 };
                if (lineMaterial != null)
                {
                    vortex.Spiral = NewLine("Ragnarök Strudelwirbel", 128, major ? 3.2f : 2.1f);
                    vortex.Foam = NewLine("Ragnarök Strudelschaum", 96, major ? 2.3f : 1.3f);
                    vortex.Eye = NewLine("Ragnarök Strudelauge", 49, major ? 2.5f : 1.7f);
                    vortex.Spiral.enabled = vortex.Foam.enabled = vortex.Eye.enabled = false;
                }
                GameObject sound = new GameObject("Ragnarök Strudelsog");
                sound.transform.SetParent(transform, false);
                vortex.Visual = sound.AddComponent<JormVortexVisual>();
                vortex.Sound = sound.AddComponent<AudioSource>();
                vortex.Sound.clip = ambientClip;
                vortex.Sound.spatialBlend = 1f; vortex.Sound.loop = true;
                JormungandrAudio.TrackLegacy(vortex.Sound, 0f, true);
                vortex.Sound.minDistance = vortex.Radius * .35f; vortex.Sound.maxDistance = vortex.Radius * 2.7f;
                vortex.Sound.pitch = major ? .63f : .8f;
                vortices.Add(vortex);
            }
        }

        /// <summary>
        /// Chooses this cycle's vortex position from up to 16 candidates on rings 125 m or more
        /// from center. Candidates depend only on slot, cycle and attempt, so the same cycle always
        /// yields the same point. Points whose terrain height is NaN or above sea - 5 are skipped.
        /// Without a WorldGenerator, the first candidate is taken.
        /// </summary>
        private bool PlaceVortex(Vortex v, int cycle)
        {
            for (int attempt = 0; attempt < 16; attempt++)
            {
                float angle = (27f + v.Slot * 137.5f + cycle * 97.3f + attempt * 43.7f) * Mathf.Deg2Rad;
                float distance = 125 + v.Slot * 38 + cycle % 3 * 24 + attempt % 3 * 14;
                Vector3 point = center + new Vector3(Mathf.Cos(angle) * distance, 0, Mathf.Sin(angle) * distance);
                if (WorldGenerator.instance != null)
                {
                    Heightmap.Biome biome = WorldGenerator.instance.GetBiome(point.x, point.z, 0.02f, false);
                    float height = WorldGenerator.instance.GetBiomeHeight(biome, point.x, point.z, out Color _, false, true);
                    if (float.IsNaN(height) || height > sea - 5f) continue;
                }
                v.Point = point; v.Sound.transform.position = point;
                JormungandrDiagnostics.Event("RAGNAROK_VORTEX_MOVE", "slot=" + v.Slot + " cycle=" + cycle + " point=" + point + " radius=" + v.Radius + " life=45");
                return true;
            }
            JormungandrDiagnostics.Event("RAGNAROK_VORTEX_SKIP", "slot=" + v.Slot + " cycle=" + cycle + " reason=no_seed_water");
            return false;
        }

        /// <summary>
        /// Runs each vortex through its cycles: it relocates at each new cycle and derives Power
        /// from the envelope times Strength. Hidden vortices are silenced, and drawing falls back
        /// to line spirals only when JormVortexVisual declines to draw.
        /// </summary>
        private void UpdateVortices(float age)
        {
            foreach (Vortex v in vortices)
            {
                int cycle = JormFinalPolishRules.VortexCycle(age, v.Starts, v.Major);
                if (cycle >= 0 && cycle != v.Cycle) { v.Cycle = cycle; v.Valid = PlaceVortex(v, cycle); }
                // Age within the current cycle. Cycles repeat every 45 + 25 = 70 s for the major
                // vortex and 45 + 14 = 59 s for the others.
                float localAge = cycle < 0 ? -1f : age - v.Starts - cycle * (float)(45d + (v.Major ? 25d : 14d));
                v.Power = v.Valid ? (float)JormFinalPolishRules.VortexEnvelope(localAge) * Strength : 0f;
                if (v.Spiral != null) v.Spiral.enabled = v.Foam.enabled = v.Eye.enabled = v.Power > .005f;
                JormungandrAudio.SetLegacyGain(v.Sound, JormungandrAudio.Ready ? 0f : .55f * v.Power);
                if (JormungandrAudio.Ready)
                    JormungandrAudio.Loop("vortex_" + v.Sound.GetInstanceID(), "sea_move_b",
                        v.Point, .3f * v.Power, -1);
                if (v.Power <= .005f)
                {
                    v.Visual?.Hide();
                    if (v.Sound.isPlaying) v.Sound.Stop();
                    continue;
                }
                if (!v.Sound.isPlaying) v.Sound.Play();
                if (v.Spiral == null) continue;
                float surface = Floating.GetWaterLevel(v.Point, ref v.Water); if (v.Water == null) surface = sea;
                Vector3 basePoint = v.Point; basePoint.y = surface;
                // A true return means the visual component drew the vortex, so the fallback lines
                // are hidden.
                if (v.Visual != null && v.Visual.Draw(basePoint, v.Radius, v.Power, age, HatredStorm))
                {
                    v.Spiral.enabled = v.Foam.enabled = v.Eye.enabled = false;
                    continue;
                }
                v.Spiral.startColor = new Color(.8f, .3f, .12f, .86f * v.Power);
                v.Spiral.endColor = new Color(.2f, .06f, .09f, .4f * v.Power);
                v.Foam.startColor = v.Foam.endColor = new Color(.75f, .87f, .82f, .85f * v.Power);
                v.Eye.startColor = v.Eye.endColor = new Color(1f, .42f, .14f, .8f * v.Power);
                for (int index = 0; index < v.SpiralPoints.Length; index++)
                {
                    float t = index / (float)(v.SpiralPoints.Length - 1);
                    // Spiral of four turns shrinking to 5% of the radius, rotating over time.
                    float angle = t * Mathf.PI * 8 + age * 1.3f;
                    float r = v.Radius * (1 - .95f * t);
                    v.SpiralPoints[index] = basePoint + new Vector3(Mathf.Cos(angle) * r, 2.6f + Mathf.Sin(angle * 3 - age * 3) * 1.4f, Mathf.Sin(angle) * r);
                }
                for (int index = 0; index < v.FoamPoints.Length; index++)
                {
                    float t = index / (float)(v.FoamPoints.Length - 1);
                    float angle = t * Mathf.PI * 5 - age * 1.1f, r = v.Radius * (1 - .84f * t);
                    v.FoamPoints[index] = basePoint + new Vector3(Mathf.Cos(angle) * r, 4 + Mathf.Sin(angle * 4 + age * 2) * 1.4f, Mathf.Sin(angle) * r);
                }
                v.Spiral.SetPositions(v.SpiralPoints); v.Foam.SetPositions(v.FoamPoints);
                for (int i = 0; i < v.Eye.positionCount; i++)
                {
                    float angle = i * 2 * Mathf.PI / (v.Eye.positionCount - 1);
                    v.Eye.SetPosition(i, basePoint + new Vector3(Mathf.Cos(angle) * v.Radius * .17f, 4 + Mathf.Sin(angle * 5 - age * 3), Mathf.Sin(angle) * v.Radius * .17f));
                }
            }
        }

        /// <summary>
        /// Pulls ships this peer owns toward active vortices. The acceleration points inward with a
        /// swirl and a downward drag, and is scaled twice by range. At half radius with power 1,
        /// range is 0.5, giving 2 inward, 1 sideways and 4.75 down.
        /// </summary>
        private void FixedUpdate()
        {
            if (!Running) return;
            float age = Time.time - started;
            foreach (Ship ship in Ship.Instances)
            {
                if (ship == null || !ship.IsOwner()) continue;
                Rigidbody body = ship.GetComponent<Rigidbody>(); if (body == null) continue;
                foreach (Vortex v in vortices)
                {
                    if (!v.Valid || v.Cycle < 0) continue;
                    float localAge = age - v.Starts - v.Cycle * (float)(45d + (v.Major ? 25d : 14d));
                    float power = (float)JormFinalPolishRules.VortexEnvelope(localAge) * Strength;
                    if (power <= 0) continue;
                    Vector3 delta = Vector3.ProjectOnPlane(v.Point - body.position, Vector3.up);
                    float range = Mathf.Clamp01(1f - delta.magnitude / v.Radius) * power;
                    if (range <= 0) continue;
                    Vector3 inward = delta.normalized;
                    Vector3 tangent = Vector3.Cross(Vector3.up, inward);
                    body.AddForce((inward * 8 + tangent * 4 - Vector3.up * 19f * range) * range, ForceMode.Acceleration);
                }
            }
        }

        /// <summary>
        /// Returns the imported growl clip, or synthesises a 5 s, 16 kHz fallback: a slowly falling
        /// tone near 78 Hz with two overtones under a sin² swell.
        /// </summary>
        private static AudioClip MakeSeaGroan()
        {
            AudioClip imported = JormungandrAudio.Clip("sea_growl");
            if (imported != null) return imported;
            float[] samples = new float[80000];
            for (int index = 0; index < samples.Length; index++)
            {
                double time = index / 16000.0;
                double voice = 2 * Math.PI * (78 * time - 4.8 * time * time + .3 * Math.Sin(3.2 * time));
                double swell = Math.Pow(Math.Sin(Math.PI * index / (samples.Length - 1)), 2);
                samples[index] = (float)(swell * (.42 * Math.Sin(voice) + .21 * Math.Sin(voice * 1.51) + .08 * Math.Sin(voice * 2.98)));
            }
            AudioClip clip = AudioClip.Create("Ragnarök Stimme aus der Tiefe", samples.Length, 1, 16000, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Returns the imported clip, or builds a seeded 16 kHz fallback: a 5 s decaying crack, or
        /// a 16 s loop. Both mix low-passed noise (rumble) with 31 and 43 Hz tones. The loop fades
        /// 0.3 s (4800 samples) in and out so its ends join without a click.
        /// </summary>
        private static AudioClip MakeSound(bool crack)
        {
            AudioClip imported = JormungandrAudio.Clip(crack ? "thunder_0" : "ash_loop");
            if (imported != null) return imported;
            float[] samples = new float[16000 * (crack ? 5 : 16)];
            System.Random random = new System.Random(crack ? 31 : 72);
            double rumble = 0;
            for (int index = 0; index < samples.Length; index++)
            {
                double time = index / 16000.0;
                double noise = random.NextDouble() * 2 - 1;
                // One-pole low-pass: rumble moves 5% toward each new noise sample.
                rumble += (noise - rumble) * .05;
                double tone = .24 * Math.Sin(2 * Math.PI * 31 * time) + .1 * Math.Sin(2 * Math.PI * 43 * time);
                samples[index] = crack
                    ? (float)((noise * .45 * Math.Exp(-7 * time) + rumble + tone) * Math.Exp(-.77 * time))
                    : (float)((tone * (.65 + .25 * Math.Cos(2 * Math.PI * time / 8)) + .16 * rumble) *
                        Math.Min(1.0, Math.Min(index, samples.Length - 1 - index) / 4800.0));
            }
            AudioClip clip = AudioClip.Create(crack ? "Ragnarök Donnerschlag" : "Ragnarök Meer", samples.Length, 1, 16000, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private static readonly Color Blood = new Color(.28f, .009f, .017f);
        private static readonly Color BlackWater = new Color(.001f, .001f, .002f, 1f);
        /// <summary>
        /// ItemDrop.Save found through reflection. When it is null, DropLoot gives up on the seed
        /// for that call.
        /// </summary>
        private static readonly MethodInfo SaveItem = AccessTools.Method(typeof(ItemDrop), "Save", Type.EmptyTypes);
        private static readonly MethodInfo GetEnvironment = AccessTools.Method(typeof(EnvMan), "GetEnv");
        /// <summary>
        /// Colour properties that LateUpdate darkens on water materials, whichever of them each
        /// material has.
        /// </summary>
        private static readonly int[] WaterColors = {
            Shader.PropertyToID("_Color"), Shader.PropertyToID("_WaterColor"), Shader.PropertyToID("_DeepColor"),
            Shader.PropertyToID("_ShallowColor"), Shader.PropertyToID("_ColorTop"), Shader.PropertyToID("_ColorBottom")
        };
        private static readonly MethodInfo StopMusic = AccessTools.Method(typeof(MusicMan), "StopMusic");
        private readonly Dictionary<Renderer, bool> cloudRenderState = new Dictionary<Renderer, bool>(3);
        /// <summary>
        /// -1000 puts every wave-relative timer far in the past, so nothing surge-related shows
        /// until the first surge.
        /// </summary>
        private float waveStarted = -1000f;
        private LineRenderer[] embers = new LineRenderer[260];
        private readonly List<ShoreImpact> shoreImpacts = new List<ShoreImpact>();
        private float waterBoltAt = -1000f;
        private int visibleBoltStage = -1;
        private int depthCycle = -1;
        private LineRenderer[] stormRain = new LineRenderer[180];
        /// <summary>
        /// Seeds being watched, with their token and the Time.time at which watching stops.
        /// </summary>
        private readonly Dictionary<ItemDrop, (string token, float expires)> throws = new Dictionary<ItemDrop, (string, float)>();
        /// <summary>
        /// Tokens that have already produced a boat.
        /// </summary>
        private readonly HashSet<string> consumed = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<ItemDrop> resolved = new List<ItemDrop>();
        /// <summary>
        /// Horizontal axis of the rift. The rift meshes, the ash pinch and the pulse weights all
        /// measure along it and across it.
        /// </summary>
        private static readonly Vector3 RiftAlong = new Vector3(1, 0, 1).normalized;
        private static readonly Vector3 RiftAcross = Vector3.Cross(Vector3.up, RiftAlong);
        private readonly Vector3[] wavePoints = new Vector3[41 * 41];
        private readonly List<Vortex> vortices = new List<Vortex>();
        private readonly Dictionary<Renderer, MaterialPropertyBlock> water = new Dictionary<Renderer, MaterialPropertyBlock>();
        private readonly MaterialPropertyBlock tint = new MaterialPropertyBlock();
        private readonly Vector3[] footprintPoints = new Vector3[2];
        /// <summary>
        /// Start times of the two footprint dips. -1000 means inactive.
        /// </summary>
        private readonly float[] footprintTimes = { -1000f, -1000f };
        private readonly LineRenderer[] footprintEdges = new LineRenderer[2];
        /// <summary>
        /// Player.GetStandingOnShip through reflection, used when the player is aboard without
        /// steering.
        /// </summary>
        private static readonly MethodInfo StandingShip = AccessTools.Method(typeof(Player), "GetStandingOnShip");
        private readonly JormSkyUploadClock skyUploadClock = new JormSkyUploadClock();
        private Vector3 falseDawnHeading = Vector3.forward;

        /// <summary>
        /// Appends one tapered quad between two unit directions with the given widths and end
        /// colours, projected back onto the unit sphere.
        /// </summary>
        private static void AddRibbon(Vector3 a, Vector3 b, float startWidth, float endWidth, Color start, Color end,
            List<Vector3> vertices, List<Color> colors, List<int> triangles, List<Vector2> uv)
        {
            Vector3 side = Vector3.Cross(a, b).normalized;
            int index = vertices.Count;
            vertices.Add((a - side * startWidth).normalized);
            vertices.Add((a + side * startWidth).normalized);
            vertices.Add((b - side * endWidth).normalized);
            vertices.Add((b + side * endWidth).normalized);
            colors.Add(start); colors.Add(start); colors.Add(end); colors.Add(end);
            uv.AddRange(new[] { Vector2.one * .5f, Vector2.one * .5f, Vector2.one * .5f, Vector2.one * .5f });
            triangles.AddRange(new[] { index, index + 2, index + 1, index + 1, index + 2, index + 3 });
        }
        /// <summary>
        /// Timers for the horizon reveal and the window in which a gaze can still trigger.
        /// </summary>
        private float horizonRevealAt = -1000f, gazePendingUntil = -1000f;
        private float turnStarted = -1000f;
        /// <summary>
        /// Depth cycle in which the silhouette is hidden after a gaze; -1 means none.
        /// </summary>
        private int hiddenSilhouetteCycle = -1;
        private float answerAt = -1000f, boatPassAt = -1000f;

        private sealed class ShoreImpact
        {
            internal Vector3 Point; internal float Arrival; internal bool Fired;
            internal LineRenderer Spray;
            internal AudioSource Echo;
        }

        private sealed class Ribbon
        {
            internal Mesh Mesh;
            internal MeshRenderer Renderer;
            internal Material Material;
            internal Vector3[] Points;
        }

        /// <summary>
        /// State of one vortex slot. Cycle is -1 until its first cycle begins, and Valid tells
        /// whether PlaceVortex found water for the current cycle.
        /// </summary>
        private sealed class Vortex
        {
            internal Vector3 Point; internal float Radius, Starts, Power;
            internal int Slot, Cycle = -1; internal bool Major, Valid;
            internal readonly Vector3[] SpiralPoints = new Vector3[128];
            internal readonly Vector3[] FoamPoints = new Vector3[96];
            internal WaterVolume Water;
            internal LineRenderer Spiral, Foam, Eye;
            internal AudioSource Sound;
            internal JormVortexVisual Visual;
        }

        /// <summary>
        /// Animates a rift-shaped mesh. Each vertex gets a weight (how far it sits from the core
        /// centerline, times how close it is to the middle of the rift) and a dawn threshold at
        /// which it fades. Pose displaces vertices across the rift and fades them in eight groups
        /// as dawn progresses.
        /// </summary>
        private sealed class RiftPulseMesh
        {
            private readonly Mesh mesh;
            private readonly Vector3[] original, animated;
            private readonly float[] weights, extinguishAt;
            private readonly Color[] originalColors, animatedColors;

            internal RiftPulseMesh(Mesh target, Vector3[] rim)
            {
                mesh = target; mesh.MarkDynamic();
                original = target.vertices; animated = new Vector3[original.Length];
                weights = new float[original.Length]; extinguishAt = new float[original.Length];
                originalColors = mesh.colors; animatedColors = new Color[originalColors.Length];
                int columns = rim.Length / 8;
                for (int index = 0; index < original.Length; index++)
                {
                    Vector3 p = original[index];
                    // Angle of the vertex around the rift axis, measured from straight up toward
                    // RiftAlong.
                    float phaseAngle = Mathf.Atan2(Vector3.Dot(p, JormungandrRagnarok.RiftAlong), p.y) * Mathf.Rad2Deg;
                    int column = 0;
                    // Linear search for the rim column just before the vertex's angle. It depends
                    // on rim angles increasing with the column.
                    while (column < columns - 2)
                    {
                        Vector3 next = rim[(column + 1) * 8 + 3];
                        float nextAngle = Mathf.Atan2(Vector3.Dot(next, JormungandrRagnarok.RiftAlong), next.y) * Mathf.Rad2Deg;
                        if (nextAngle >= phaseAngle) break; column++;
                    }
                    Vector3 a = rim[column * 8 + 3], b = rim[(column + 1) * 8 + 3];
                    float firstAngle = Mathf.Atan2(Vector3.Dot(a, JormungandrRagnarok.RiftAlong), a.y) * Mathf.Rad2Deg;
                    float secondAngle = Mathf.Atan2(Vector3.Dot(b, JormungandrRagnarok.RiftAlong), b.y) * Mathf.Rad2Deg;
                    float phase = column + Mathf.InverseLerp(firstAngle, secondAngle, phaseAngle);
                    float firstAcross = (Vector3.Dot(rim[column * 8 + 3], JormungandrRagnarok.RiftAcross) +
                                         Vector3.Dot(rim[column * 8 + 4], JormungandrRagnarok.RiftAcross)) * .5f;
                    float nextAcross = (Vector3.Dot(rim[(column + 1) * 8 + 3], JormungandrRagnarok.RiftAcross) +
                                        Vector3.Dot(rim[(column + 1) * 8 + 4], JormungandrRagnarok.RiftAcross)) * .5f;
                    float localAcross = Vector3.Dot(p, JormungandrRagnarok.RiftAcross) -
                                        Mathf.Lerp(firstAcross, nextAcross, phase - column);
                    // Gaussian falloff with a 26° scale, so vertices near the middle of the rift
                    // move most.
                    float localAlong = Mathf.Exp(-Mathf.Pow(phaseAngle / 26f, 2));
                    weights[index] = localAcross * localAlong;
                    // Splits the ±72° span into eight groups: 0 at one end, 7 at the other.
                    float liminalColumn = Mathf.Min(7f,
                        Mathf.Floor(Mathf.InverseLerp(-72f, 72f, phaseAngle) * 8f));
                    // Group 0 starts fading at a dawn of about 0.12 to 0.21 and group 7 at about
                    // 0.75 to 0.84, so the rift goes out end to end.
                    extinguishAt[index] = .12f + liminalColumn * .09f +
                        Mathf.PerlinNoise(liminalColumn * .47f, 3.4f) * .09f;
                }
            }

            /// <summary>
            /// Applies the pose. The displacement is weight × (spread + edge drift) across the
            /// rift, and alpha fades over 0.13 of dawn after each vertex's threshold. Bounds are
            /// fixed because the vertices stay on the unit sphere.
            /// </summary>
            internal void Pose(float spread, float dawn)
            {
                for (int index = 0; index < original.Length; index++)
                {
                    float drift = (float)JormCelestialDesign.EdgeDrift(Time.time,
                        Vector3.Dot(original[index], JormungandrRagnarok.RiftAlong),
                        Vector3.Dot(original[index], JormungandrRagnarok.RiftAcross));
                    animated[index] = (original[index] + JormungandrRagnarok.RiftAcross * (weights[index] * (spread + drift))).normalized;
                    animatedColors[index] = originalColors[index];
                    animatedColors[index].a *= 1f - Mathf.SmoothStep(0, 1,
                        Mathf.InverseLerp(extinguishAt[index], extinguishAt[index] + .13f, dawn));
                }
                mesh.vertices = animated;
                mesh.colors = animatedColors;
                mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2.1f);
            }
        }

        /// <summary>
        /// Age at which the false dawn begins; its light, shadow sweep and raven are timed from
        /// here.
        /// </summary>
        private const float FalseDawnStart = 650f;
        private Mesh horizonSpines, horizonTail, falseDawnShadow;
        private Vector3 horizonHeading;
        private float horizonRevealLength;
        private bool gazeSeen;
        private bool falseDawnLogged, falseDawnRavenPlayed;
        private JormungandrRavenScene falseDawnRaven;
        private float turnSway;
        private LineRenderer answerRing, keelLight, portWake, starboardWake;
        private Vector3 answerPoint;
        private float nextBoatPass;
        private bool answerSounded, boatSounded;
        private int impactSequence;
        private Ship passingBoat;
        private AudioSource sceneSound;
        private AudioClip keelCreak;
        /// <summary>
        /// ZDO key on a depth scale holding the token of the storm that made it.
        /// </summary>
        internal const string DepthScaleSceneKey = "JRM145_DepthScaleScene";
        private bool earlyScaleDone;
        private float nextEarlyScale;
        private GameObject earlyScaleDrop;
        private JormNightSkyArt finaleNight;
        private void BuildHatredFinale()
        {
            finaleNight = new JormNightSkyArt();
        }

        /// <summary>
        /// Draws the hatred finale layers by age: meteors before 660 s, a burst between 480 and 675
        /// s, and the night sky from 630 s, which fades in over 630 to 638 s. Only debris is drawn
        /// while the night alpha is still near zero.
        /// </summary>
        private void DrawHatredFinale(Matrix4x4 pose,Camera camera,float age,float alpha,bool update)
        {
            if (hatredArt==null) return;
            if (age<660f)
            {
                if (update) hatredArt.PoseFinaleMeteors(age);
                foreach(Mesh mesh in hatredArt.Meteors) DrawHatredLayer(mesh,pose,alpha);
            }
            if (age>=480f && age<675f)
            {
                if (update) hatredArt.PoseFinaleBurst(age);
                foreach(Mesh mesh in hatredArt.Burst) DrawHatredLayer(mesh,pose,alpha);
            }
            if (finaleNight!=null)
            {
                float nightAge=Mathf.Max(0,age-630f);
                float appear=JormHatredFinaleTimeline.Ease(630,638,age);
                float nightAlpha=JormHatredFinaleTimeline.Night(age);
                if (nightAlpha>.001f) finaleNight.Draw(skyRiftCommands,camera,nightAlpha,0,nightAge,appear);
                else if (appear>.001f) finaleNight.DrawDebrisOnly(skyRiftCommands,camera,appear,nightAge);
            }
        }
        private void DestroyHatredFinale()
        {
            finaleNight?.Dispose(); finaleNight=null;
        }

        private JormHatredVisualArt hatredArt;
        private bool hateVisualReady;
        private long skyDrawFrames, skyMeshUpdates;
        private float nextSkyUploadReport;
        /// <summary>
        /// The art object gets UploadHatredLayer as its callback for writing mesh data.
        /// hateVisualReady false forces a horizon pose on the first draw.
        /// </summary>
        private void BuildHatredVisualLayers()
        {
            hatredArt = new JormHatredVisualArt(UploadHatredLayer);
            hateVisualReady=false;
        }
        /// <summary>
        /// Writes points and colours into a layer mesh. The bounds are fixed because the layers lie
        /// on the unit sphere.
        /// </summary>
        private static void UploadHatredLayer(Mesh mesh,Vector3[] points,Color[] colors)
        {
            mesh.vertices=points; mesh.colors=colors;
            mesh.bounds=new Bounds(Vector3.zero,Vector3.one*2.1f);
        }
        private void DrawHatredLayer(Mesh mesh,Matrix4x4 pose,float alpha)
        {
            if (mesh==null) return;
            skyRiftProperties.SetColor("_Color",new Color(1,1,1,Mathf.Clamp01(alpha)));
            skyRiftCommands.DrawMesh(mesh,pose,skyRiftMaterial,0,0,skyRiftProperties);
        }
        private void DrawHatredOuterLayers(Matrix4x4 pose,float age,float alpha,float dawn,bool updateSky)
        {
            if (hatredArt==null) return;
            // Poses the horizon on upload ticks, and once before the first draw so it never shows
            // unposed.
            if (updateSky || !hateVisualReady) { hatredArt.PoseHorizon(age); hateVisualReady=true; }
            foreach(Mesh mesh in hatredArt.Back) DrawHatredLayer(mesh,pose,alpha*(1f-dawn));
        }
        private void DrawHatredForeground(Matrix4x4 pose,float alpha,float dawn)
        {
            if (hatredArt==null) return;
            foreach(Mesh mesh in hatredArt.Interior) DrawHatredLayer(mesh,pose,alpha*(1f-dawn));
            foreach(Mesh mesh in hatredArt.Front) DrawHatredLayer(mesh,pose,alpha*(1f-dawn));
        }
        private void DestroyHatredVisualLayers()
        {
            hatredArt?.Dispose(); hatredArt=null; hateVisualReady=false;
        }
        private Mesh MakeHorizonCore() => JormHatredVisualArt.MakeHorizonCore();
        private Mesh MakeHorizonHalo() => JormHatredVisualArt.MakeHorizonHalo();
        private void BuildEventHorizon()
        {
            BuildHatredVisualLayers();
            BuildHatredFinale();
            JormungandrDiagnostics.Event("HASS_RAGNAROK_FRACTURES",
                "trunks=8 forks=16 connected=true clonedRifts=false shared=True");
            JormungandrDiagnostics.Event("HASS_EVENT_HORIZON",
                "visual=shared_abyss core=expanded lensArcs=3 inflow=18 interiorLayers=3 updateCapHz=30");
        }

        private void DrawHorizonBack(Matrix4x4 pose,float age,float alpha,float dawn,bool updateSky)
            => DrawHatredOuterLayers(pose,age,alpha,dawn,updateSky);
        private void DrawEventHorizon(Matrix4x4 pose,float age,float alpha,float dawn,bool updateSky)
            => DrawHatredForeground(pose,alpha,dawn);
        /// <summary>
        /// Stretches a unit direction by the rift's length along RiftAlong and width across it,
        /// keeping its height, then normalises it back onto the sphere.
        /// </summary>
        private static Vector3 ScaleCelestialRift(Vector3 point,bool hatredStorm)
        {
            float along = (float)JormRagnarokArtRules.Length(hatredStorm);
            float across = (float)JormRagnarokArtRules.Width(hatredStorm);
            return (Vector3.up * point.y + RiftAlong * (Vector3.Dot(point, RiftAlong) * along) +
                RiftAcross * (Vector3.Dot(point, RiftAcross) * across)).normalized;
        }
        /// <summary>
        /// Hatred storms build the event-horizon art instead. Normal storms build a 512 × 256
        /// texture from JormMawNebula and a strip mesh filling the rift core, animated by a pulse
        /// mesh like the rim.
        /// </summary>
        private void BuildCelestialNebula(Vector3[] rim)
        {
            if (HatredStorm) { BuildEventHorizon(); return; }
            Shader shader=Shader.Find("Sprites/Default");
            if (shader==null || !shader.isSupported)
            {
                JormungandrDiagnostics.Event("RAGNAROK_NEBULA","shader=missing");
                return;
            }
            riftNebulaTexture=new Texture2D(512,256,TextureFormat.RGBA32,false)
            {
                name=HatredStorm ? "Hass-Ragnarok Orion" : "Ragnarok Orion",
                wrapMode=TextureWrapMode.Clamp,
                filterMode=FilterMode.Bilinear
            };
            riftNebulaTexture.LoadRawTextureData(JormMawNebula.PixelsFor(HatredStorm ? 2 : 1));
            // Apply(false, true) uploads without mipmaps and frees the CPU copy, so the texture
            // cannot be read back afterwards.
            riftNebulaTexture.Apply(false,true);
            riftNebulaMaterial=new Material(shader)
            {
                name="Ragnarok kosmisches Inneres",
                mainTexture=riftNebulaTexture,
                color=Color.white
            };
            riftNebulaMesh=MakeNormalNebulaMesh(rim,out riftNebulaUv);
            riftNebulaPulse=new RiftPulseMesh(riftNebulaMesh,rim);
            JormungandrDiagnostics.Event("RAGNAROK_NEBULA","variant="+(HatredStorm ? "hatred" : "normal")+
                " length="+JormRagnarokArtRules.Length(HatredStorm)+" width="+
                JormRagnarokArtRules.Width(HatredStorm)+" connectedFractures="+
                (HatredStorm ? 24 : 0));
        }

        /// <summary>
        /// Fills the dark core between rim layers 3 and 4 with a 161 × 17 vertex grid. UV u runs
        /// along the rift and v across it. Alpha fades toward the ends in the same way as the rim.
        /// </summary>
        private static Mesh MakeNormalNebulaMesh(Vector3[] rim,out Vector2[] nebulaUv)
        {
            Vector3[] vertices=new Vector3[161*17];
            Color[] colors=new Color[vertices.Length];
            nebulaUv=new Vector2[vertices.Length];
            int[] triangles=new int[160*16*6];
            for (int column=0;column<161;column++) for (int row=0;row<17;row++)
            {
                int index=column*17+row;
                float across=row/16f;
                float along=column/160f;
                vertices[index]=Vector3.Lerp(rim[column*8+3],rim[column*8+4],across).normalized;
                colors[index]=new Color(1,1,1,Mathf.SmoothStep(0,1,
                    Mathf.Sin(along*Mathf.PI)*5f));
                nebulaUv[index]=new Vector2(along,across);
                if (column==160 || row==16) continue;
                int next=index+17,triangle=(column*16+row)*6;
                int[] pattern={index,next,index+1,index+1,next,next+1};
                for (int vertex=0;vertex<6;vertex++) triangles[triangle+vertex]=pattern[vertex];
            }
            Mesh mesh=new Mesh { name="Ragnarok Nebelöffnung",vertices=vertices,colors=colors,
                uv=nebulaUv,triangles=triangles };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Builds flat versions of the normal rift meshes for another view. The edge, nebula and
        /// detail are projected onto a plane with small depth offsets of 0, 0.002 and 0.004, which
        /// stack them in that order.
        /// </summary>
        internal static void CreateMemoryRiftMeshes(out Mesh edge,out Mesh nebula,out Mesh detail)
        {
            edge=MakeSkyRiftMesh(false);
            Vector3[] rim=edge.vertices;
            Vector2[] nebulaUv;
            nebula=MakeNormalNebulaMesh(rim,out nebulaUv);
            detail=MakeRiftDetailMesh(rim,false);
            ProjectMemoryRift(edge,0f); ProjectMemoryRift(nebula,.002f); ProjectMemoryRift(detail,.004f);
        }
        /// <summary>
        /// Maps each unit-sphere point to flat coordinates: x from its angle across the rift (×
        /// 0.48), y from its angle along it (× 0.217), z a small depth from its height plus the
        /// offset.
        /// </summary>
        private static void ProjectMemoryRift(Mesh mesh,float offset)
        {
            Vector3[] points=mesh.vertices;
            for (int i=0;i<points.Length;i++)
            {
                Vector3 p=points[i];
                float lon=Mathf.Atan2(Vector3.Dot(p,RiftAlong),p.y);
                float lat=Mathf.Asin(Mathf.Clamp(Vector3.Dot(p,RiftAcross),-1,1));
                points[i]=new Vector3(lat*.48f,lon*.217f,.022f*p.y+offset);
            }
            mesh.vertices=points; mesh.RecalculateBounds();
            mesh.name="Memory miniature "+mesh.name;
        }

        /// <summary>
        /// Normal storms recompute the nebula UVs on upload ticks so the texture scrolls, and draw
        /// it with a slight breathing brightness. Hatred storms draw the event horizon and the
        /// posed fractures instead.
        /// </summary>
        private void DrawCelestialNebula(Matrix4x4 pose,float age,float alpha,float breath,float dawn,bool updateSky)
        {
            if (!HatredStorm && riftNebulaMaterial==null) return;
            if (HatredStorm) DrawEventHorizon(pose,age,alpha,dawn,updateSky);
            if (!HatredStorm && riftNebulaMesh!=null)
            {
                if (updateSky)
                {
                    for (int column=0;column<161;column++) for (int row=0;row<17;row++)
                    {
                        JormMawNebula.Uv(column/160f,row/16f,age,out float u,out float v);
                        riftNebulaUv[column*17+row]=new Vector2(u,v);
                    }
                    riftNebulaMesh.uv=riftNebulaUv;
                }
                float brightness=HatredStorm ? .85f+breath*.12f : 1f+breath*.09f;
                skyRiftProperties.SetColor("_Color",new Color(brightness,brightness,brightness,alpha));
                skyRiftCommands.DrawMesh(riftNebulaMesh,pose,riftNebulaMaterial,0,0,skyRiftProperties);
            }
            if (!HatredStorm || hatredArt==null) return;
            if (updateSky) hatredArt.PoseFractures(age,1f-dawn);
            foreach(Mesh mesh in hatredArt.Fractures) DrawHatredLayer(mesh,pose,alpha);
        }

        private void DestroyCelestialNebula()
        {
            DestroyHatredVisualLayers();
            DestroyHatredFinale();
            if (riftNebulaMesh!=null) Destroy(riftNebulaMesh);
            if (riftNebulaTexture!=null) Destroy(riftNebulaTexture);
            if (riftNebulaMaterial!=null) Destroy(riftNebulaMaterial);
        }

        /// <summary>
        /// Debug accessors. Seeking is allowed only with test actions enabled, and only for the
        /// local simulator or for a preview.
        /// </summary>
        internal static float DebugDuration { get { return Duration; } }
        internal bool CanDebugSeek { get { return Plugin.TestActionsEnabled &&
            (!JormungandrNetworkSession.RemoteParticipant || visualPreview); } }
        internal float DebugElapsed { get { return Mathf.Clamp(Time.time-started,0,Duration); } }
        internal void DebugSeek(float seconds)
        {
            if (!CanDebugSeek) return;
            SeekStorm(seconds,true);
        }
        /// <summary>
        /// Jumps the timeline to `seconds`, clamped to 0..719, by rewriting `started`, and rebuilds
        /// all timers. A manual seek also saves progress at once. NaN and infinite values are
        /// ignored.
        /// </summary>
        private void SeekStorm(float seconds,bool manual)
        {
            if (!Running || finishing || float.IsNaN(seconds) || float.IsInfinity(seconds)) return;
            float now=Time.time;
            float target=Mathf.Clamp(seconds,0,Duration-1f);
            started=now-target;
            if (manual)
            {
                nextTimelineSave=0;
                RecordRewardProgress();
            }
            ResetStormSchedule(target,now);
            JormungandrDiagnostics.Event(manual ? "RAGNAROK_DEBUG_SEEK" : "RAGNAROK_SERVER_SYNC",
                "seconds="+target.ToString("F1"));
        }

        /// <summary>
        /// Starts a preview storm at the player, with issued 31 (bits 1 to 16), so no reward drops.
        /// It is refused without test actions, without the simulation role, or while a real storm
        /// or shared darkness is running. The returned text is shown to the user.
        /// </summary>
        internal static string DebugBegin(bool hatred)
        {
            if (!Plugin.TestActionsEnabled || !JormungandrNetworkSession.CanSimulate ||
                Player.m_localPlayer==null)
                return "Ereignistest benötigt die Testfreigabe und den Simulationsbesitzer.";
            if ((Active!=null && !Active.visualPreview) || JormGreatDarkness.SharedActive)
                return "Ein echtes Weltereignis läuft bereits.";
            Begin(Player.m_localPlayer.transform.position,null,null,31,
                true,0,0,hatred,true);
            JormungandrDiagnostics.Event("RAGNAROK_F6_START","hatred="+hatred+" preview=true rewards=false");
            return hatred ? "Hass-Ragnarok gestartet · Ereignistest ohne Bosskill und Belohnungen."
                : "Ragnarok gestartet · Ereignistest ohne Bosskill und Belohnungen.";
        }

        /// <summary>
        /// Rebuilds every schedule for a given age. The next surge is the first one after `age`: at
        /// age 100, cycles = floor(9/72) + 1 = 1, giving 91 + 72 = 163; at age 50 the count clamps
        /// to 0, giving 91. All one-shot scene timers go back to -1000 and the depth cycle
        /// restarts.
        /// </summary>
        private void ResetStormSchedule(float age,float now)
        {
            Strength=Mathf.Clamp01((Duration-age)/Fade);
            float firstBack=FirstSurge+SurgeCrest,cycles=Mathf.Max(0,Mathf.Floor((age-firstBack)/SurgeCycle)+1);
            nextOpeningWave=firstBack+cycles*SurgeCycle;
            waveStarted=-1000f; nextWave=now; nextLightning=now+.5f; nextGreatBolt=now+6f; nextWaterBolt=now+2f;
            boltEnds=waterBoltAt=answerAt=boatPassAt=horizonRevealAt=-1000f;
            gazePendingUntil=turnStarted=-1000f; nextRiftDeform=0f;
            skyUploadClock.Reset();
            depthCycle=hiddenSilhouetteCycle=-1; depthAnchorValid=false;
            // The false-dawn sound is treated as already played when resuming at age 668 or later.
            nextDepthSearch=nextBoatPass=now; falseDawnLogged=age>=668f;
            ResetStormEpiloguePreview();
            undertowAnnounced=false;
        }

        /// <summary>
        /// Builds the footprint lines, three horizon silhouette meshes, the lines for the water
        /// answer and keel pass, and their shared 3D sound. The profiles give silhouette heights in
        /// degrees across the bearing ranges passed in.
        /// </summary>
        private void BuildStormScenes()
        {
            BuildFootprint();
            float[] hidden={3,4,10,5,18,7,14,4,8,3};
            float[] tail={3,4,5,6,9,13,22,18,9,3};
            horizonSpines=MakeHorizonSilhouette(-62f,-13f,hidden);
            horizonTail=MakeHorizonSilhouette(18f,68f,tail);
            falseDawnShadow=MakeHorizonSilhouette(-42f,FirstSurge,new[]{1f,4f,8f,7f,10f,8f,7f,5f,4f,1f});
            if (lineMaterial==null) return;
            answerRing=NewLine("Ragnarök Antwort aus der Tiefe",97,2.2f);
            keelLight=NewLine("Ragnarök Lichtspur unter dem Kiel",15,2.3f);
            portWake=NewLine("Ragnarök Wasserhebung Backbord",17,1.1f);
            starboardWake=NewLine("Ragnarök Wasserhebung Steuerbord",17,1.1f);
            answerRing.enabled=keelLight.enabled=portWake.enabled=starboardWake.enabled=false;
            GameObject audio=new GameObject("Ragnarök Tiefenantwort und Holz");
            audio.transform.SetParent(transform,false);
            sceneSound=audio.AddComponent<AudioSource>();
            sceneSound.spatialBlend=1f;
            JormungandrAudio.TrackLegacy(sceneSound,1f);
            sceneSound.minDistance=16f;
            sceneSound.maxDistance=170f;
            sceneSound.rolloffMode=AudioRolloffMode.Linear;
            keelCreak=MakeKeelCreak();
        }
        /// <summary>
        /// Builds a silhouette on the unit sphere. Each bearing sample has three vertices: 1.8°
        /// below the horizon, at the profile height, and 1.1° above it as a faint red rim. There
        /// are four triangles between neighbouring samples.
        /// </summary>
        private static Mesh MakeHorizonSilhouette(float from,float to,float[] profile)
        {
            List<Vector3> vertices=new List<Vector3>();
            List<Color> colors=new List<Color>();
            List<Vector2> uv=new List<Vector2>();
            List<int> triangles=new List<int>();
            for (int sample=0;sample<profile.Length;sample++)
            {
                Vector3 bearing=Quaternion.AngleAxis(Mathf.Lerp(from,to,sample/(float)(profile.Length - 1)),Vector3.up)*Vector3.forward;
                for (int layer=0;layer<3;layer++)
                {
                    float height=(layer==0 ? -1.8f : profile[sample]+(layer==2 ? 1.1f : 0))*Mathf.Deg2Rad;
                    vertices.Add(bearing*Mathf.Cos(height)+Vector3.up*Mathf.Sin(height));
                    colors.Add(layer==2 ? new Color(.58f,.09f,.08f,.32f) : new Color(.011f,.002f,.007f));
                    uv.Add(Vector2.one*.5f);
                }
                if (sample==profile.Length - 1) continue;
                int i=sample*3;
                int[] pattern={i,i+3,i+1,i+1,i+3,i+4,i+1,i+4,i+2,i+2,i+4,i+5};
                triangles.AddRange(pattern);
            }
            Mesh mesh=new Mesh { name="Ragnarök Silhouette am Horizont" };
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetUVs(0,uv);
            mesh.SetTriangles(triangles,0);
            return mesh;
        }

        /// <summary>
        /// Triggered by a SkyWeaver bolt. The spines and tail show along its heading for the reveal
        /// plus 1.1 s, the first reveal opens the gaze window, and the footprints are queued.
        /// </summary>
        private void BeginHorizonReveal(Vector3 heading,float now)
        {
            horizonHeading=heading;
            horizonRevealAt=now;
            horizonRevealLength=revealSeconds+1.1f;
            if (!gazeSeen) gazePendingUntil=now+revealSeconds+1f;
            QueueFootprints(heading,now);
            JormungandrDiagnostics.Event("RAGNAROK_HORIZON_REVEAL","spines_then_tail=true");
        }

        /// <summary>
        /// False-dawn light rises over 650 to 656 s and fades over 658 to 667 s.
        /// </summary>
        private static float FalseDawnLight(float age)
        {
            float a=age-FalseDawnStart;
            return Mathf.SmoothStep(0,1,Mathf.InverseLerp(0,6,a))*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(8,17,a)));
        }
        /// <summary>
        /// Draws the horizon reveal, spines from 0.5 to 1.3 s and the tail at 52% to 66% of the
        /// reveal, fading out over its last 1.3 s. It also sweeps the false-dawn shadow from -62°
        /// to 83° between ages 655 and 668.
        /// </summary>
        private void DrawSkyScenes(Camera camera,float age,float dawn)
        {
            float localAge=Time.time-horizonRevealAt;
            if (localAge>=0 && localAge<horizonRevealLength)
            {
                float visible=Mathf.Clamp01((horizonRevealLength-localAge)/1.3f)*(1f-dawn);
                Matrix4x4 pose=Matrix4x4.TRS(camera.transform.position,
                    Quaternion.LookRotation(horizonHeading,Vector3.up),Vector3.one*(camera.farClipPlane*.9f));
                float spines=Mathf.InverseLerp(.5f,1.3f,localAge)*visible;
                float tail=Mathf.InverseLerp(horizonRevealLength*.52f,horizonRevealLength*.66f,localAge)*visible;
                DrawSkySilhouette(horizonSpines,pose,spines);
                DrawSkySilhouette(horizonTail,pose,tail);
            }
            float dawnAge=age-FalseDawnStart;
            if (dawnAge>=5 && dawnAge<=18)
            {
                float phase=Mathf.InverseLerp(5,18,dawnAge);
                Quaternion direction=Quaternion.LookRotation(falseDawnHeading,Vector3.up)*
                    Quaternion.AngleAxis(Mathf.Lerp(-62f,83f,phase),Vector3.up);
                Matrix4x4 pose=Matrix4x4.TRS(camera.transform.position,direction,
                    Vector3.one*(camera.farClipPlane*.91f));
                DrawSkySilhouette(falseDawnShadow,pose,Mathf.Sin(phase*Mathf.PI));
            }
        }
        private void DrawSkySilhouette(Mesh mesh,Matrix4x4 pose,float opacity)
        {
            if (mesh==null || opacity<=0f) return;
            skyRiftProperties.SetColor("_Color",new Color(1,1,1,opacity));
            skyRiftCommands.DrawMesh(mesh,pose,skyRiftMaterial,0,0,skyRiftProperties);
        }

        /// <summary>
        /// Returns the ship the player steers, otherwise the one they stand on through reflection.
        /// </summary>
        private static Ship NearbyShip(Player player)
        {
            if (player==null) return null;
            return player.GetControlledShip() ?? StandingShip?.Invoke(player,null) as Ship;
        }
        /// <summary>
        /// Schedules a keel pass under the player's ship 2.4 s from now, at most once every 30 s.
        /// Nothing happens without a ship.
        /// </summary>
        private void BeginBoatPass(Player player,float now)
        {
            if (now<nextBoatPass || keelLight==null) return;
            passingBoat=NearbyShip(player);
            if (passingBoat==null) return;
            nextBoatPass=now+30;
            boatPassAt=now+2.4f;
            boatSounded=false;
            JormungandrDiagnostics.Event("RAGNAROK_KEEL_PASS","port_then_starboard=true");
        }
        /// <summary>
        /// Every fourth eligible water strike, at least 9 s after the previous answer, places a
        /// second ring 45 m to either side of the impact. Ineligible calls return before the
        /// counter advances, so they are not counted.
        /// </summary>
        private void QueueWaterAnswer(Vector3 hit,Vector3 direction)
        {
            if (answerRing==null || Time.time<answerAt+9 || impactSequence++%4!=0) return;
            Vector3 tangent=Vector3.Cross(Vector3.up,direction).normalized;
            if (!(TrySeaPoint(hit+tangent*45,4,out answerPoint) ||
                  TrySeaPoint(hit-tangent*45,4,out answerPoint))) return;
            answerAt=Time.time+1.6f; answerSounded=false;
            JormungandrDiagnostics.Event("RAGNAROK_WATER_ANSWER","point="+answerPoint);
        }
        /// <summary>
        /// Runs the timed scene beats each frame: the false-dawn sound once in its window, gaze
        /// detection, the water answer, the boat pass, the footprints and the raven.
        /// </summary>
        private void UpdateStormScenes(float now)
        {
            float age=now-started;
            if (!falseDawnLogged && age>=FalseDawnStart && age<668)
            {
                falseDawnLogged=true;
                JormungandrAudio.Global("false_dawn",.6f,1f);
                falseDawnHeading=ViewHeading();
                JormungandrDiagnostics.Event("RAGNAROK_FALSE_DAWN","age="+age.ToString("F1"));
            }
            // A gaze happens at most once: when the player is still inside the reveal window while
            // the silhouette is 2 to 10 s into its cycle. It starts the turn and hides the
            // silhouette in the next cycle.
            if (!gazeSeen && now<=gazePendingUntil && depthAnchorValid && Player.m_localPlayer!=null)
            {
                float sinking=Mathf.Repeat(age,DepthPulseSeconds);
                if (sinking>2f && sinking<10f)
                {
                    gazeSeen=true; turnStarted=now; turnSway=sinking; hiddenSilhouetteCycle=depthCycle+1;
                    JormungandrDiagnostics.Event("RAGNAROK_DEPTH_GAZE","cycle="+depthCycle);
                }
            }
            DrawWaterAnswer(now); DrawBoatPass(now); DrawFootprints(now);
            UpdateFalseDawnRaven(age);
        }
        /// <summary>
        /// Expands the answer ring at 25 m/s for 9 s. The sound plays once when the player, or
        /// their ship, is inside the ring, from 4 m below the surface.
        /// </summary>
        private void DrawWaterAnswer(float now)
        {
            if (answerRing==null) return;
            float age=now-answerAt;
            answerRing.enabled=age>=0 && age<9;
            if (!answerRing.enabled) return;
            float radius=1+age*25f;
            float light=Mathf.SmoothStep(0,1,age*2)*Mathf.Clamp01((9-age)/3);
            answerRing.startColor=answerRing.endColor=new Color(.61f,.059f,.27f,light*.72f);
            for (int index=0;index<answerRing.positionCount;index++)
            {
                float angle=index*2*Mathf.PI/(answerRing.positionCount-1);
                answerRing.SetPosition(index,answerPoint+new Vector3(Mathf.Cos(angle)*radius,.42f,Mathf.Sin(angle)*radius));
            }
            Player player=Player.m_localPlayer;
            if (answerSounded || player==null) return;
            Ship ship=player.GetControlledShip();
            Vector3 near=ship!=null ? ship.transform.position : player.transform.position;
            if (Vector3.ProjectOnPlane(near-answerPoint,Vector3.up).sqrMagnitude>radius*radius) return;
            answerSounded=true;
            sceneSound.transform.position=new Vector3(near.x,sea-4,near.z);
            if (JormungandrAudio.Ready) JormungandrAudio.Global("sea_presence",.6f,1f);
            else sceneSound.PlayOneShot(seaGroanClip,.46f);
        }
        /// <summary>
        /// Runs a 5 s keel pass: a light sweeps across under the boat, the port wake rises at 1.2 s
        /// and the starboard wake at 2.65 s, and the creak plays at 2.45 s. It follows the boat as
        /// it moves.
        /// </summary>
        private void DrawBoatPass(float now)
        {
            if (keelLight==null) return;
            float age=now-boatPassAt;
            keelLight.enabled=passingBoat!=null && age>=0 && age<5;
            portWake.enabled=starboardWake.enabled=keelLight.enabled;
            if (!keelLight.enabled) return;
            Transform boat=passingBoat.transform;
            Vector3 course=Vector3.ProjectOnPlane(boat.forward,Vector3.up).normalized;
            Vector3 beam=Vector3.Cross(Vector3.up,course);
            Vector3 center=boat.position;
            WaterVolume water=null;
            Floating.GetWaterLevel(center,ref water);
            center.y=(water!=null ? water.GetWaterSurface(center,1) : sea)+.29f;
            float pulse=Mathf.Sin(age/5*Mathf.PI);
            float track=Mathf.Lerp(-13,13,age/5);
            keelLight.startColor=new Color(.76f,.1f,.38f,pulse);
            keelLight.endColor=new Color(.22f,.013f,.1f,0);
            for (int index=0;index<keelLight.positionCount;index++)
            {
                float along=index/(float)(keelLight.positionCount-1);
                keelLight.SetPosition(index,center+beam*(track-13*along)+course*((along-.5f)*13));
            }
            DrawKeelWake(portWake,center,course,beam*-1,age,1.2f);
            DrawKeelWake(starboardWake,center,course,beam,age,2.65f);
            if (boatSounded || age<2.45f) return;
            boatSounded=true;
            sceneSound.transform.position=boat.position;
            if (JormungandrAudio.Ready) JormungandrAudio.Global("keel_creak",.6f,1f);
            else sceneSound.PlayOneShot(keelCreak,.52f);
        }

        /// <summary>
        /// Raises one wake line for 1.35 s after its trigger time, pushed from 3.5 m to 9.5 m off
        /// the hull.
        /// </summary>
        private static void DrawKeelWake(LineRenderer wake,Vector3 origin,Vector3 forward,Vector3 side,float elapsed,float trigger)
        {
            float t=Mathf.InverseLerp(trigger,trigger+1.35f,elapsed);
            float light=Mathf.Sin(t*Mathf.PI);
            wake.startColor=wake.endColor=new Color(.63f,.17f,.33f,light*.63f);
            for (int index=0;index<wake.positionCount;index++)
            {
                float along=index/(float)(wake.positionCount-1);
                wake.SetPosition(index,origin+forward*Mathf.Lerp(-11,11,along)+side*(3.5f+t*6)+
                    Vector3.up*(light*Mathf.Sin(along*Mathf.PI)*1.4f));
            }
        }
        /// <summary>
        /// Imported creak, or a 2 s fallback: a falling tone near 122 Hz with an octave overtone
        /// under a sin² swell.
        /// </summary>
        private static AudioClip MakeKeelCreak()
        {
            AudioClip imported=JormungandrAudio.Clip("keel_creak");
            if (imported!=null) return imported;
            float[] samples=new float[32000];
            for (int index=0;index<samples.Length;index++)
            {
                double time=index/16000.0;
                double swell=Math.Pow(Math.Sin(time*Math.PI/2),2);
                double wood=2*Math.PI*(122*time-18*time*time+.45*Math.Sin(time*11));
                samples[index]=(float)(swell*(.36*Math.Sin(wood)+.14*Math.Sin(wood*2.01)));
            }
            AudioClip clip=AudioClip.Create("Ragnarök Kielknarzen",samples.Length,1,16000,false);
            clip.SetData(samples,0);
            return clip;
        }
        private void DestroyStormScenes()
        {
            if (horizonSpines!=null) Destroy(horizonSpines);
            if (horizonTail!=null) Destroy(horizonTail);
            if (falseDawnShadow!=null) Destroy(falseDawnShadow);
            if (keelCreak!=null) JormungandrAudio.DestroyTemporary(keelCreak);
        }

        /// <summary>
        /// Ends the storm at most once. It saves progress first, then gives back the forced
        /// environment, removes the cloned one, restores clouds, render settings, water colours and
        /// wind, clears Active and destroys this object. With liveRestore false (from OnDestroy),
        /// the environment switch and the wind restore are skipped.
        /// </summary>
        internal void Finish(bool liveRestore=true)
        {
            if (finishing) return;
            // nextTimelineSave = 0 makes this last save write even if the flags are unchanged.
            nextTimelineSave=0; RecordRewardProgress();
            // Set before the restore so that Update, and the OnDestroy reached through Destroy, do
            // not run Finish again.
            finishing = true;
            if (Running)
            {
                Running = false;
                if (environment != null)
                {
                    AccessTools.Field(typeof(EnvMan), "m_forceEnv")?.SetValue(environment, previousEnvironment);
                    if (liveRestore && ZNet.instance == world && ZNetScene.instance != null)
                        environment.ForceInstantEnvironmentSwitch();
                    if (stormSetup != null)
                    {
                        // The cloned environment is removed from EnvMan's list through reflection
                        // so it does not stay behind.
                        List<EnvSetup> environments = AccessTools.Field(typeof(EnvMan), "m_environments")?
                            .GetValue(environment) as List<EnvSetup>;
                        environments?.Remove(stormSetup);
                    }
                }
                RestoreStormClouds();
                // Render settings belong to the world the storm started in; after a world change
                // they are left alone.
                if (ZNet.instance == world)
                {
                    RenderSettings.skybox = originalSky;
                    RenderSettings.ambientLight = originalAmbient;
                    RenderSettings.fogColor = originalFog;
                    RenderSettings.fog = oldFog;
                    RenderSettings.fogDensity = oldFogDensity;
                }
                foreach (KeyValuePair<Renderer, MaterialPropertyBlock> entry in water)
                    if (entry.Key != null) entry.Key.SetPropertyBlock(entry.Value);
                JormungandrDiagnostics.Event("RAGNAROK_END", "boats=" + boatsCreated);
            }
            if (liveRestore && windCaptured && environment != null && ZNet.instance == world && ZNetScene.instance != null)
            {
                if (oldDebugWind) environment.SetDebugWind(oldWindAngle, oldWindIntensity);
                else environment.ResetDebugWind();
            }
            if (Active == this) Active = null;
            Destroy(gameObject);
        }

        /// <summary>
        /// An object destroyed without Finish still gets its state restored without live switches,
        /// then every mesh, material, command buffer and generated clip it created is released.
        /// </summary>
        private void OnDestroy()
        {
            if (!finishing) Finish(false);
            stormWaterFront?.Dispose(); stormWaterFront=null;
            if (waveMesh != null) Destroy(waveMesh);
            if (waveMaterial != null) Destroy(waveMaterial);
            if (sky != null) Destroy(sky);
            // Must be unsubscribed here; the static event would otherwise keep calling a destroyed
            // component.
            Camera.onPreCull -= DrawSkyRift;
            if (skyCamera != null && skyRiftCommands != null)
                skyCamera.RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterSkybox, skyRiftCommands);
            skyRiftCommands?.Release();
            if (skyRiftMesh != null) Destroy(skyRiftMesh);
            if (stormBoltMesh != null) Destroy(stormBoltMesh);
            if (stormSkyMesh != null) Destroy(stormSkyMesh);
            if (riftDetailMesh != null) Destroy(riftDetailMesh);
            DestroyStormScenes();
            DestroyCelestialNebula();
            if (depthGlowMesh != null) Destroy(depthGlowMesh);
            if (depthGlowMaterial != null) Destroy(depthGlowMaterial);
            if (skyRiftMaterial != null) Destroy(skyRiftMaterial);
            if (shadowBody != null) { Destroy(shadowBody.Mesh); Destroy(shadowBody.Material); }
            if (lineMaterial != null) Destroy(lineMaterial);
            if (ambientClip != null) JormungandrAudio.DestroyTemporary(ambientClip);
            if (thunderClip != null) JormungandrAudio.DestroyTemporary(thunderClip);
            if (seaGroanClip != null) JormungandrAudio.DestroyTemporary(seaGroanClip);
        }

        private void BuildFootprint()
        {
            if (lineMaterial == null) return;
            for (int index = 0; index < footprintEdges.Length; index++)
            {
                footprintEdges[index] = NewLine("Ragnarök absinkende Wasserfläche", 73, 1.4f);
                footprintEdges[index].enabled = false;
            }
        }
        /// <summary>
        /// Places two footprint dips once per reset: 60 m and 122 m out along the heading, both
        /// needing 7 m of depth. Alternate headings are tried at 0, -24, 48, -72, 96, -120 and
        /// 144°. The near dip starts 0.65 s after the reveal and the far one 4.3 s later.
        /// </summary>
        private void QueueFootprints(Vector3 heading, float now)
        {
            if (footprintScheduled || footprintEdges[0] == null || Player.m_localPlayer == null) return;
            Vector3 origin = Player.m_localPlayer.transform.position;
            for (int attempt = 0; attempt < 7; attempt++)
            {
                float angle = (attempt % 2 == 0 ? 1 : -1) * attempt * Fade;
                footprintAxis = Quaternion.AngleAxis(angle, Vector3.up) * heading;
                if (!TrySeaPoint(origin + footprintAxis * 60, 7f, out footprintPoints[0]) ||
                    !TrySeaPoint(origin + footprintAxis * 122, 7f, out footprintPoints[1])) continue;
                footprintScheduled = true;
                footprintTimes[0] = now + revealSeconds + .65f;
                footprintTimes[1] = footprintTimes[0] + 4.3f;
                JormungandrDiagnostics.Event("RAGNAROK_WATER_FOOTPRINT", "near=" + footprintPoints[0] + " far=" + footprintPoints[1]);
                return;
            }
        }
        private Vector3 footprintAxis;
        private bool footprintScheduled;

        /// <summary>
        /// Depth of the footprint dips at a point, used by DrawSwell. Each dip is an ellipse 38 m
        /// along the axis and 23 m across, peaking at 3.8 m halfway through its 3.5 s. Overlapping
        /// dips add together.
        /// </summary>
        private float FootprintDepression(Vector3 point)
        {
            float offset = 0f;
            Vector3 across = Vector3.Cross(Vector3.up, footprintAxis);
            for (int index = 0; index < footprintTimes.Length; index++)
            {
                float t = (Time.time - footprintTimes[index]) / 3.5f;
                if (t < 0 || t >= 1) continue;
                Vector3 delta = point - footprintPoints[index];
                float along = Vector3.Dot(delta, footprintAxis) / 38f;
                float side = Vector3.Dot(delta, across) / 23f;
                float distance = along * along + side * side;
                offset += 3.8f * Mathf.Sin(t * Mathf.PI) * Mathf.Clamp01(1 - distance);
            }
            return offset;
        }
        /// <summary>
        /// Draws an outline for each active dip that shrinks from 112% to 47% of the ellipse, and
        /// plays the step sound on the frame a dip becomes visible.
        /// </summary>
        private void DrawFootprints(float now)
        {
            Vector3 across = Vector3.Cross(Vector3.up, footprintAxis);
            for (int index = 0; index < footprintEdges.Length; index++)
            {
                LineRenderer line = footprintEdges[index];
                if (line == null) continue; float t = (now - footprintTimes[index]) / 3.5f;
                if (t >= 0 && t < 1 && !line.enabled) JormungandrAudio.Play("world_step", footprintPoints[index], .7f);
                line.enabled = t >= 0 && t < 1;
                if (!line.enabled) continue;
                float fade = Mathf.SmoothStep(0, 1, t), light = Mathf.Sin(t * Mathf.PI);
                line.startColor = line.endColor = new Color(.57f, .2f, .31f, light * .79f);
                line.widthMultiplier = .9f + light * 1.7f;
                for (int point = 0; point < line.positionCount; point++)
                {
                    float angle = point * 2 * Mathf.PI / (line.positionCount - 1);
                    float wake = 1 + Mathf.Sin(angle * 6 - t * 13) * .079f;
                    Vector3 vector = footprintAxis * (Mathf.Cos(angle) * 38f) + across * (Mathf.Sin(angle) * 23f);
                    vector *= wake * Mathf.Lerp(1.12f, .47f, fade);
                    line.SetPosition(point, footprintPoints[index] + vector + Vector3.up * (2.6f * light + Mathf.Sin(angle * 8) * light));
                }
            }
        }

        /// <summary>
        /// Clears the one-shot epilogue beats so a seek can replay them.
        /// </summary>
        private void ResetStormEpiloguePreview()
        {
            footprintScheduled=false; footprintTimes[0]=footprintTimes[1]=-1000;
            falseDawnRavenPlayed=false;
            if (falseDawnRaven!=null) Destroy(falseDawnRaven.gameObject);
        }

        /// <summary>
        /// Places the omen raven once between ages 650 and 667: on the player's ship when there is
        /// one, otherwise on nearby low shore, with a distant creak 72 m ahead. It waits while no
        /// perch is found.
        /// </summary>
        private void UpdateFalseDawnRaven(float age)
        {
            if (falseDawnRavenPlayed || age<FalseDawnStart || age>=667) return;
            Player player=Player.m_localPlayer;
            if (player==null || ZoneSystem.instance==null) return;
            Ship boat=NearbyShip(player); Vector3 origin=player.transform.position, heading=ViewHeading(), perch;
            if (boat!=null)
            {
                perch=boat.transform.TransformPoint(new Vector3(-1.5f,1.55f,-.8f));
                Collider collider;
                if (boat.TryGetComponent(out collider))
                    perch.y=Mathf.Max(perch.y,collider.bounds.center.y+.45f);
            }
            else
            {
                if (!FindLandingPatch(origin,heading,out perch)) return;
                perch.y+=.63f;
            }
            falseDawnRavenPlayed=true;
            falseDawnRaven=JormungandrRavenScene.Create("Falscher Morgen","Warte. Hör hin.",perch,12f);
            falseDawnRaven.transform.SetParent(transform,true);
            if (boat!=null) falseDawnRaven.Follow(boat.transform);
            Vector3 distant=origin+heading*72;
            distant.y=sea+.4f;
            falseDawnRaven.AddDistantSound(keelCreak,distant,2.6f,.54f,.47f);
            JormungandrDiagnostics.Event("RAGNAROK_RAVEN_OMEN","perch="+(boat!=null ? "boat" : "shore"));
        }

        /// <summary>
        /// Searches outward in a spiral of 20 points at 137.5° steps, from 4 m to about 20 m, for
        /// ground between 0.15 and 6.5 m above the water.
        /// </summary>
        private static bool FindLandingPatch(Vector3 origin,Vector3 heading,out Vector3 point)
        {
            point=origin;
            if (ZoneSystem.instance==null) return false; float water=ZoneSystem.instance.m_waterLevel;
            for (int ring=0;ring<20;ring++)
            {
                Vector3 bearing=Quaternion.AngleAxis(ring*137.5f,Vector3.up)*heading;
                point=origin+bearing*(4+ring*.85f);
                point.y=ZoneSystem.instance.GetGroundHeight(point);
                if (point.y>=water+.15f && point.y<=water+6.5f) return true;
            }
            return false;
        }

        /// <summary>
        /// Makes the depth scale appear after age 60, retrying every 3 unscaled seconds. A remote
        /// controller sends a request with the point written in round-trip format and waits for
        /// DepthScaleReply; otherwise the scale is spawned locally. Observers and replicas never
        /// ask.
        /// </summary>
        private void TryEarlyDepthScale(float age)
        {
            if (coopObserver || age<60 || earlyScaleDone || Time.unscaledTime<nextEarlyScale || JormungandrNetworkSession.IsReplica) return;
            nextEarlyScale=Time.unscaledTime+3f;
            if (ZNetScene.instance==null || Player.m_localPlayer==null) return;
            Vector3 point=center; WaterVolume water=null;
            float waterLevel=Floating.GetWaterLevel(point,ref water);
            point.y=(water!=null ? waterLevel : sea)+.22f;
            if (JormungandrNetworkSession.RemoteController)
            {
                var input=JormungandrCoopRuntime.NewInput("depthScale");
                input.Player=0; input.Key=token;
                var culture=System.Globalization.CultureInfo.InvariantCulture;
                input.Data=point.x.ToString("R",culture)+"|"+point.y.ToString("R",culture)+"|"+
                    point.z.ToString("R",culture)+"|1|1";
                JormungandrNetworkSession.PublishEvent(input);
                return;
            }
            if (!SpawnDepthScale(point,token)) return;
            earlyScaleDone=true;
            earlyScaleDrop=FindSceneScale(token);
            RecordRewardProgress();
            AnnounceDepthScale();
        }

        /// <summary>
        /// Completes the early scale when the host confirms this storm's token. Repeats and other
        /// tokens are ignored.
        /// </summary>
        internal void DepthScaleReply(string scene)
        {
            if (scene!=token || earlyScaleDone) return;
            earlyScaleDone=true;
            earlyScaleDrop=FindSceneScale(token);
            RecordRewardProgress();
            AnnounceDepthScale();
        }

        private void AnnounceDepthScale()
        {
            SpawnFeedback.ShowCoop("TIEFENSCHUPPE","Aus den Tiefen des Meeres trat eine Schuppe ans Licht.");
        }

        /// <summary>
        /// Scans all loaded item drops for a depth scale whose ZDO carries this token. It runs over
        /// every ItemDrop in the scene.
        /// </summary>
        internal static GameObject FindSceneScale(string scene)
        {
            foreach (ItemDrop item in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (item == null || !item.name.StartsWith("Jormungandr_Tiefenschuppe", StringComparison.Ordinal)) continue;
                ZNetView view = item.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.GetZDO().GetString(DepthScaleSceneKey, "") == scene)
                    return item.gameObject;
            }
            return null;
        }
        /// <summary>
        /// Idempotent: returns true when the scene's scale already exists. A new scale must be
        /// owned by this peer, floats without gravity, and is handed to `simulationPeer` when one
        /// is given.
        /// </summary>
        internal static bool SpawnDepthScale(Vector3 point,string scene,long simulationPeer=0)
        {
            if (FindSceneScale(scene)!=null) return true;
            GameObject prefab=ZNetScene.instance?.GetPrefab("Jormungandr_Tiefenschuppe");
            if (prefab==null) return false;
            GameObject instance=UnityEngine.Object.Instantiate(prefab,point,Quaternion.AngleAxis(38,Vector3.up));
            ZNetView view=instance.GetComponent<ZNetView>();
            if (view==null || !view.IsValid() || !view.IsOwner()) { UnityEngine.Object.Destroy(instance); return false; }
            view.GetZDO().Set(DepthScaleSceneKey,scene);
            Rigidbody rigid=instance.GetComponent<Rigidbody>(); if (rigid!=null) rigid.useGravity=false;
            instance.GetComponent<JormungandrSurfaceLoot>()?.KeepOnSurface(true);
            if (simulationPeer!=0) view.GetZDO().SetOwner(simulationPeer);
            JormungandrDiagnostics.Event("RAGNAROK_HIDDEN_SCALE","early=true seconds=60 point="+point+" beacon=red");
            return true;
        }

        /// <summary>
        /// Gives the epilogue the depth scale, looking it up again if it was not found earlier.
        /// </summary>
        private void BeginStormEpilogue()
        {
            if (earlyScaleDrop==null) earlyScaleDrop=FindSceneScale(token);
            JormungandrRagnarokEpilogue.Begin(earlyScaleDrop);
        }
    }
}
