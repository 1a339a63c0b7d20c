/*
 * Turns a ship object into an animated serpent boat with a spit attack and seat boarding from the
 * water. Start keeps the hull from taking damage and configures its seats. It places the seats and
 * the deck colliders, and on clients it swaps the hull's renderers for an embedded mesh.
 * LateUpdate bends that mesh into a swim wave driven by network time, and UpdateSpit runs the
 * helm's spit volleys and resolves their hits. Boarding works through the object's owner: other
 * clients send RPCs, and the owner keeps a short seat reservation in the shared ZDO that seated
 * clients renew with heartbeats. FixedUpdate rights the capsized hull on the owner and stops the
 * local player's collider from hitting the original hull colliders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace JormungandrWorldSerpent {
    /// <summary>
    /// Order 10000 makes Unity run this component's Start, FixedUpdate and LateUpdate after scripts
    /// with lower order values, so the leg bones and vertices it writes in a frame come after
    /// theirs.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class JormungandrSerpentVessel : MonoBehaviour {
        /// <summary>
        /// Compared as a squared distance (2500) against the vessel's root position, for both
        /// characters and boss bones.
        /// </summary>
        private const float SpitRange = 50f;
        /// <summary>
        /// Damage per hit on ordinary characters for the normal vessel; the hatred vessel deals 100
        /// instead.
        /// </summary>
        private const float SpitDamage = 50f;
        /// <summary>
        /// Appears here only in the volley log line; the volley object decides when a new volley
        /// may start.
        /// </summary>
        private const float SpitCooldown = 5f;
        /// <summary>
        /// Either this flag or the object-name prefix checked by IsHateVessel selects the hatred
        /// variant.
        /// </summary>
        [SerializeField] private bool hatredVariant;
        private const string SeatAnimation = "attach_chair";
        /// <summary>
        /// Unscaled time after which RestoreHullHealth may look at the hull again; it is pushed 2
        /// seconds ahead on each check.
        /// </summary>
        private float nextHullHealthCheck;
        /// <summary>
        /// Seconds after the key press when the head stops rising and starts to relax, and when the
        /// recoil pulse begins.
        /// </summary>
        private const float SpitWindup = 0.55f;
        /// <summary>
        /// Length in seconds of the whole head motion for the normal vessel; the hatred vessel adds
        /// 0.44, giving 1.54.
        /// </summary>
        private const float SpitMotion = 1.1f;
        /// <summary>
        /// Static, so every vessel shares one mesh loaded once by LoadBoat; each instance animates
        /// its own copy in the animated field.
        /// </summary>
        private static Mesh mesh;
        /// <summary>
        /// One material per submesh group, shared by all vessels of the normal variant.
        /// </summary>
        private static Material[] materials;
        /// <summary>
        /// Per-instance tinted copies made for the hatred variant; OnDestroy destroys them, because
        /// the shared materials must outlive any single vessel.
        /// </summary>
        private Material[] ownedVesselMaterials;
        private float nextWhistleCheck;
        /// <summary>
        /// Swim phase in radians, kept within 0 to 2π; SwimOffset adds it to a z-dependent phase.
        /// </summary>
        private float stroke;
        /// <summary>
        /// Smoothed 0–1 measure of horizontal speed that scales the swim amplitude and the local
        /// stroke rate.
        /// </summary>
        private float swimStrength;
        private float nextMeshFrame;
        private Mesh animated;
        private Transform hullModel;
        private Character spitTarget;
        private JormungandrWorldBoss spitBoss;
        private int spitBossBone;
        private Player spitDriver;
        /// <summary>
        /// Head yaw and pitch in degrees, the 0–1 weight of the head turn, and the backward recoil
        /// distance in metres.
        /// </summary>
        private float spitYaw, spitPitch, spitBlend, spitRecoil;
        /// <summary>
        /// Last world point aimed at; it is kept when the target becomes invalid, so shots still
        /// fly to where the target was.
        /// </summary>
        private Vector3 lastSpitAim;
        /// <summary>
        /// Fresh GUID per volley, passed with each shot so hit messages from one volley can be told
        /// apart.
        /// </summary>
        private string volleyToken;
        /// <summary>
        /// Indices of mesh vertices forward of the neck plane; only these are turned by
        /// TurnSpitHead.
        /// </summary>
        private int[] headVertices;
        private Vector3 spitPivot;
        private Vector3[] restVertices;
        private Vector3[] movingVertices;
        /// <summary>
        /// Per vertex, a fractional index into the 257-entry wave table, derived from the vertex's
        /// z.
        /// </summary>
        private float[] waveCoordinates;
        /// <summary>
        /// Four entries: helm attach point, chair attach point, the helm's own transform if it is
        /// not the root, and the chair's transform. Seat numbers 0 and 1 index the first two.
        /// </summary>
        private Transform[] anchors;
        /// <summary>
        /// Positions of the anchors in vessel-local space, captured before they are moved onto the
        /// trimmed hull.
        /// </summary>
        private Vector3[] anchorRest;
        private Rigidbody vesselBody;
        private ShipControlls steering;
        private Chair passenger;
        private BoxCollider[] deck;
        /// <summary>
        /// Solid colliders on the vessel's rigidbody captured in Start; FixedUpdate turns off
        /// collision between them and the local player.
        /// </summary>
        private Collider[] originalSolids;
        /// <summary>
        /// The collider the ignore pairs were last set up for, so FixedUpdate only touches them
        /// when the local player's collider changes.
        /// </summary>
        private Collider riderCollider;
        private float boardingRetryAt;
        private float helmBoardingUntil;
        /// <summary>
        /// Player ID waiting for helm control after a water boarding; 0 means nothing pending.
        /// ObserveHelmBoarding clears it.
        /// </summary>
        private long localHelmPendingPlayer;
        private float localHelmPendingUntil;
        private Material boardingRuneMaterial;
        private float nextSeatVisual;
        /// <summary>
        /// RPC names registered in Start; requester and owner must use the same strings.
        /// </summary>
        private const string BoardRequest = "JormWaterBoard448";
        private const string BoardGrant = "JormWaterGrant448";
        private const string SeatHeartbeat = "JormSeatHeartbeat511";
        private float nextSeatHeartbeat;
        private float nextVesselReport;
        /// <summary>
        /// Last owner ID seen; a change resets the heartbeat timer and can drop a pending request.
        /// </summary>
        private long observedOwner;
        /// <summary>
        /// Outstanding boarding request payload in the form "seat:guid"; a grant must echo it
        /// exactly.
        /// </summary>
        private string pendingBoard;
        private float pendingBoardUntil;
        /// <summary>
        /// Owner the request was sent to; a grant from any other peer is ignored.
        /// </summary>
        private long pendingBoardOwner;
        private long helmBoardingPlayer;
        private Animator riderAnimator;
        /// <summary>
        /// True when the serialized flag is set or the object name carries the hatred prefix, so
        /// objects spawned under that name get the variant without ConfigureVariant.
        /// </summary>
        internal bool IsHateVessel => hatredVariant || gameObject.name.StartsWith("Jormungandr_HassSchlangenboot", StringComparison.Ordinal);
        /// <summary>
        /// Reapplies the hull settings and seat setup, since the helm's hover text depends on the
        /// variant.
        /// </summary>
        internal void ConfigureVariant(bool hatred) {
            hatredVariant = hatred;
            ConfigureInvulnerability();
            RepairSeats();
        }
        /// <summary>
        /// Sets the ship's water-impact and upside-down damage to zero and makes every WearNTear in
        /// the hierarchy, including inactive ones, exempt from roof, support, ash and snow wear and
        /// from burning.
        /// </summary>
        private void ConfigureInvulnerability() {
            Ship ship = GetComponent<Ship>();
            if (ship) {
                ship.m_waterImpactDamage = 0f;
                ship.m_upsideDownDmg = 0f;
                ship.m_ashlandsReady = true;
            }
            foreach (Destructible destructible in GetComponentsInChildren<Destructible>(true)) destructible.m_ttl = 0f;
            foreach (WearNTear wear in GetComponentsInChildren<WearNTear>(true)) {
                wear.m_noRoofWear = true;
                wear.m_noSupportWear = true;
                wear.m_ashDamageImmune = true;
                wear.m_snowDamageImmune = true;
                wear.m_burnable = false;
            }
        }
        /// <summary>
        /// Owner-only, at most once per 2 seconds: if the ZDO health is below the Destructible's
        /// configured health it is written back to that value. A missing key reads as the
        /// configured value, so no write happens.
        /// </summary>
        private void RestoreHullHealth() {
            if (Time.unscaledTime < nextHullHealthCheck) return;
            nextHullHealthCheck = Time.unscaledTime + 2f;
            ZNetView network = GetComponent<ZNetView>();
            Destructible destructible = GetComponent<Destructible>();
            if (!network || !destructible || !network.IsValid() || !network.IsOwner()) return;
            ZDO data = network.GetZDO();
            if (data != null && data.GetFloat(ZDOVars.s_health, destructible.m_health) < destructible.m_health) {
                data.Set(ZDOVars.s_health, destructible.m_health);
                Debug.Log("[Jormungandr/Vessel] HULL_HEALTH_RESTORED variant=" + (IsHateVessel ? "hatred" : "normal"));
            }
        }
        /// <summary>
        /// Points the helm at this Ship and both seats at the shared sitting animation. The attach
        /// points are moved to the named child transforms only when those children exist.
        /// </summary>
        private void RepairSeats() {
            ShipControlls helm = GetComponentInChildren<ShipControlls>(true);
            Chair chair = GetComponentInChildren<Chair>(true);
            if (helm != null) {
                helm.m_ship = GetComponent<Ship>();
                helm.m_attachAnimation = SeatAnimation;
                helm.m_hoverText = IsHateVessel ? "Hass-Schlange steuern" : "Schlangenboot steuern";
                Transform seat = transform.Find("Steuerplatz");
                if (seat != null) helm.m_attachPoint = seat;
            }
            if (chair != null) {
                chair.m_attachAnimation = SeatAnimation;
                chair.m_inShip = true;
                Transform side = transform.Find("Sitzposition");
                if (side != null) chair.m_attachPoint = side;
            }
        }
        /// <summary>
        /// Rotates a vessel-local point by HullTrim about HullPivot, so seats and deck follow the
        /// pitched visual model; a point at the pivot itself is unchanged.
        /// </summary>
        private static Vector3 TrimPoint(Vector3 point) => HullPivot + HullTrim * (point - HullPivot);
        /// <summary>
        /// Everything up to the headless check also runs on servers, so seats, deck and RPCs work
        /// there; only the visual swap is skipped.
        /// </summary>
        private void Start() {
            ConfigureInvulnerability();
            RestoreHullHealth();
            RepairSeats();
            ZNetView network0 = GetComponent<ZNetView>();
            if (network0 && network0.IsValid()) {
                // All three RPCs are registered on every peer, but the request and heartbeat
                // handlers act only on the owner, and the grant handler acts only on the peer that
                // sent the request.
                network0.Register<string>(BoardRequest, ReceiveBoardingRequest);
                network0.Register<string>(BoardGrant, ReceiveBoardingGrant);
                network0.Register<string>(SeatHeartbeat, ReceiveSeatHeartbeat);
            }
            vesselBody = GetComponent<Rigidbody>();
            steering = GetComponentInChildren<ShipControlls>(true);
            passenger = GetComponentInChildren<Chair>(true);
            // Collected before BuildDeck adds its boxes, which also sit under the vessel's
            // rigidbody; this way the player is never made to ignore the deck pieces they stand
            // on.
            originalSolids = Array.FindAll(GetComponentsInChildren<Collider>(true), collider => collider.enabled && !collider.isTrigger && collider.attachedRigidbody == vesselBody);
            BuildDeck();
            // The helm's transform is left out when it is the vessel root, so the whole boat is
            // never repositioned by the loop below.
            anchors = new[] { steering?.m_attachPoint, passenger?.m_attachPoint,
                steering is not null && steering.transform != transform ? steering.transform : null, passenger?.transform };
            anchorRest = Array.ConvertAll(anchors, anchor => anchor == null ? Vector3.zero : transform.InverseTransformPoint(anchor.position));
            // Each anchor is moved to the trimmed position of its original local point, putting
            // the seats where the pitched model shows them.
            for (int index=0; index<anchors.Length; ++index) if (anchors[index] != null) anchors[index].position = transform.TransformPoint(TrimPoint(anchorRest[index]));
            if (JormungandrNetworkSession.Headless) return;
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            try {
                LoadBoat(renderers);
                GameObject visual = new GameObject("Jormungandr_Schlangenboot_Blender");
                visual.transform.SetParent(transform, false);
                visual.transform.localPosition = HullPivot;
                visual.transform.localRotation = HullTrim;
                hullModel = visual.transform;
                // A per-instance copy, because each vessel rewrites its own vertices every frame
                // while the source mesh stays shared.
                animated = Instantiate(mesh);
                animated.MarkDynamic();
                Bounds bounds = mesh.bounds;
                // SetVertices later skips bound recalculation, so the bounds are widened by 1.6 on
                // each side up front to cover the swim sway (at most 0.72) and the head turn and
                // keep culling correct.
                bounds.Expand(1.6f);
                animated.bounds = bounds;
                restVertices = mesh.vertices;
                movingVertices = new Vector3[restVertices.Length];
                List<int> head = new List<int>();
                // Vertices with z beyond the neck (6.7) form the head; everything behind stays out
                // of the spit turn.
                for (int index=0; index<restVertices.Length; ++index) if (restVertices[index].z > SpitNeck.z) head.Add(index);
                headVertices = head.ToArray();
                // Maps z from −11..11 onto 0..255; for example z = 0 gives 127.5 and z = −11 gives
                // 0, and anything outside is clamped, so lower + 1 never passes index 256.
                waveCoordinates = Array.ConvertAll(restVertices, point => Mathf.Clamp((point.z + 11f) * (255f / 22f), 0f, 255f));
                visual.AddComponent<MeshFilter>().sharedMesh = animated;
                visual.AddComponent<MeshRenderer>().sharedMaterials = materials;
                if (IsHateVessel) {
                    Material[] hateMaterials = new Material[materials.Length];
                    for (int index = 0; index < materials.Length; ++index) {
                        hateMaterials[index] = new Material(materials[index]);
                        Color baseColor = materials[index].HasProperty("_BaseColor") ? materials[index].GetColor("_BaseColor") : materials[index].color;
                        // Only bluish, fairly dark materials are retinted. For example, a base of
                        // (0.2, 0.3, 0.5) passes all three tests, its brightness factor is 1.0 /
                        // 0.75 = 1.33, and the tint becomes about (0.33, 0.073, 0.12).
                        if (baseColor.b > baseColor.r * 0.95f && baseColor.r < 0.55f && baseColor.g < 0.6f) {
                            Color hate = new Color(0.25f, 0.055f, 0.09f) * Mathf.Clamp((baseColor.r + baseColor.g + baseColor.b) / 0.75f, 0.35f, 1.4f);
                            hate.a = 1f;
                            foreach (string colorProperty in new[] { "_Color", "_BaseColor" }) if (hateMaterials[index].HasProperty(colorProperty)) hateMaterials[index].SetColor(colorProperty, hate);
                        }
                    }
                    visual.GetComponent<MeshRenderer>().sharedMaterials = hateMaterials;
                    ownedVesselMaterials = hateMaterials;
                }
                // The renderer array was captured before the new visual was created, so only the
                // original hull's mesh, skinned and line renderers are hidden; other renderer
                // types stay on.
                foreach (Renderer renderer in renderers) if (renderer is MeshRenderer or SkinnedMeshRenderer or LineRenderer) renderer.enabled = false;
                JormungandrDiagnostics.Event("VESSEL_VISUAL", "model=blender_swim vertices=" + mesh.vertexCount + " length=" + mesh.bounds.size.z + " shader=" + materials[0].shader.name);
            } catch (Exception exception) {
                if (animated != null) {
                    Destroy(animated);
                    animated = null;
                }
                JormungandrDiagnostics.Event("VESSEL_VISUAL", "model=vanilla_fallback reason=" + exception.Message);
            }
        }
        /// <summary>
        /// Reads the embedded mesh only once per process. The layout is a 32-bit tag, a group count
        /// of 1–16, then per group an RGB color, a vertex count, an index count, the vertex
        /// positions and the group-local indices.
        /// </summary>
        private static void LoadBoat(Renderer[] original) {
            if (mesh != null) return;
            using Stream stream = typeof(JormungandrSerpentVessel).Assembly.GetManifestResourceStream("Jormungandr.Schlangenboot")
                ?? throw new InvalidDataException("Schlangenboot-Mesh fehlt");
            using BinaryReader reader = new BinaryReader(stream);
            // Stops with an exception on the wrong tag, which Start's catch turns into keeping the
            // original look.
            if (reader.ReadUInt32() != 0x314F424A) throw new InvalidDataException("Schlangenboot-Meshformat ungültig");
            int swimSections = reader.ReadInt32();
            if (swimSections < 1 || swimSections > 16) throw new InvalidDataException("Materialgruppen ungültig");
            Material shipMaterial = FindOpaqueShipMaterial(original);
            // Prefers the shader of an opaque material from the original hull, then falls back
            // through Standard, Unlit/Color and Sprites/Default.
            Shader shader = shipMaterial == null ? Shader.Find("Standard") : shipMaterial.shader;
            if (shader == null || !shader.isSupported) shader = Shader.Find("Unlit/Color");
            if (shader == null || !shader.isSupported) shader = Shader.Find("Sprites/Default");
            if (shader == null || !shader.isSupported) throw new InvalidOperationException("Kein Shader für das Schlangenboot");
            // With the sprite shader, each group's color is written as a vertex color and _Color
            // is left white; other shaders get the group color through material properties.
            bool usesVertexColors = shader.name == "Sprites/Default";
            List<Vector3> vertices = new List<Vector3>();
            List<Color> colors = new List<Color>();
            int[][] triangles = new int[swimSections][];
            Color[] colorsByGroup = new Color[swimSections];
            for (int group=0; group < swimSections; ++group) {
                colorsByGroup[group] = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), 1f);
                int vertexCount = reader.ReadInt32();
                int indexCount = reader.ReadInt32();
                // Caps the total at 250000 vertices and 1200000 indices per group, and requires
                // whole triangles, before any of that data is read.
                if (vertexCount < 3 || vertices.Count + vertexCount > 250000 || indexCount < 3 || indexCount > 1200000 || indexCount % 3 != 0) throw new InvalidDataException("Ungültige Schlangenboot-Geometrie");
                int offset = vertices.Count;
                for (int index=0; index < vertexCount; ++index) {
                    vertices.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                    if (usesVertexColors) colors.Add(colorsByGroup[group]);
                }
                triangles[group] = new int[indexCount];
                for (int index=0; index < indexCount; ++index) {
                    int local = reader.ReadInt32();
                    if (local < 0 || local >= vertexCount) throw new InvalidDataException("Ungültiger Mesh-Index");
                    // Indices in the file are local to their group, so each one is shifted by the
                    // group's first vertex; for example, local 5 in a group starting at 1200
                    // becomes 1205.
                    triangles[group][index] = offset + local;
                }
            }
            // 32-bit indices are needed because the total vertex count may exceed the 65535 that
            // 16-bit indices can reach.
            Mesh result = new Mesh { name = "Schlangenboot · Originalboss", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            result.SetVertices(vertices);
            if (usesVertexColors) result.SetColors(colors);
            result.subMeshCount = swimSections;
            Material[] newMaterials = new Material[swimSections];
            for (int group=0; group < swimSections; ++group) {
                // Bounds are not computed per submesh here; RecalculateBounds after the loop does
                // it once for the whole mesh.
                result.SetTriangles(triangles[group], group, false);
                Material material = shipMaterial != null ? new Material(shipMaterial) : new Material(shader);
                // Every texture slot is cleared and the base maps are set to white, so the flat
                // group color alone decides how each part looks.
                foreach (string textureProperty in material.GetTexturePropertyNames()) material.SetTexture(textureProperty, null);
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", Texture2D.whiteTexture);
                if (material.HasProperty("_Color")) material.SetColor("_Color", usesVertexColors ? Color.white : colorsByGroup[group]);
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", colorsByGroup[group]);
                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.18f);
                newMaterials[group] = material;
            }
            result.RecalculateNormals();
            result.RecalculateBounds();
            materials = newMaterials;
            mesh = result;
        }
        /// <summary>
        /// Returns the first material on a MeshRenderer whose shader is supported, whose render
        /// queue lies in 0..2449 (below Unity's AlphaTest queue), which is tagged Opaque and which
        /// has a color property; otherwise null.
        /// </summary>
        private static Material FindOpaqueShipMaterial(Renderer[] renderers) {
            foreach (Renderer renderer in renderers) {
                if (renderer is not MeshRenderer) continue;
                foreach (Material material in renderer.sharedMaterials) {
                    if (material == null || !material.shader.isSupported || material.renderQueue < 0 || material.renderQueue >= 2450 || material.GetTag("RenderType", false) != "Opaque") continue;
                    if (material.HasProperty("_Color") || material.HasProperty("_BaseColor")) return material;
                }
            }
            return null;
        }
        /// <summary>
        /// Boarding and spit checks need the seats, and the swim animation needs the mesh, so each
        /// part returns early on its own condition.
        /// </summary>
        private void LateUpdate() {
            if (Time.time >= nextWhistleCheck) {
                nextWhistleCheck = Time.time + 2f;
                JormungandrVesselWhistle.TryGrant(GetComponent<ZNetView>(), Player.m_localPlayer);
            }
            ObserveVesselNetwork();
            if (!JormungandrNetworkSession.Headless && SeatsReady) {
                UpdateBoardingLights();
                ObserveHelmBoarding();
                UpdateBoarding();
            }
            if (animated == null) return;
            UpdateSpit();
            // Uses only horizontal speed, so bobbing on waves does not speed up the swim.
            float travel = vesselBody == null ? 0f : Vector3.ProjectOnPlane(vesselBody.linearVelocity, Vector3.up).magnitude;
            // Moves toward speed/5 at 1.8 per second; at 2.5 m/s the target is 0.5, and at 5 m/s
            // or more the target is 1.
            swimStrength = Mathf.MoveTowards(swimStrength, Mathf.Clamp01(travel / 5f), Time.deltaTime * 1.8f);
            // Network time in seconds times 2.7, wrapped to 2π, so every client computes the same
            // stroke phase for the same moment.
            if (ZNet.instance != null) stroke = (float)(ZNet.instance.GetTime().Ticks / 10000000.0 * 2.7 % (Math.PI * 2.0));
            else stroke = Mathf.Repeat(stroke + Time.deltaTime * Mathf.Lerp(1.15f, 3.8f, swimStrength), Mathf.PI * 2f);
            // The mesh is rebuilt about 30 times a second rather than every frame.
            if (Time.time >= nextMeshFrame) {
                nextMeshFrame = Time.time + .033f;
                // Samples SwimOffset at z = index·22/255 − 11; entry 256 lies just past z = 11 and
                // only serves as the upper neighbour for interpolation.
                for (int index=0; index < wave.Length; ++index) wave[index] = SwimOffset(index * 22f / 255f - 11f);
                for (int index=0; index < restVertices.Length; ++index) {
                    Vector3 point = restVertices[index];
                    float coordinate = waveCoordinates[index];
                    int lower = (int)coordinate;
                    // Interpolates the sideways sway between two table entries; a coordinate of
                    // 127.5 takes half of wave[127] and half of wave[128].
                    point.x += Mathf.LerpUnclamped(wave[lower], wave[lower + 1], coordinate - lower);
                    movingVertices[index] = point;
                }
                // The head turn is applied after the sway, so the head bends from its swayed
                // position.
                if (spitBlend > .001f) foreach (int index in headVertices) movingVertices[index] = TurnSpitHead(movingVertices[index]);
                animated.SetVertices(movingVertices, 0, movingVertices.Length, UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
            }
            PoseLocalRider();
        }
        /// <summary>
        /// Resolves shots that have landed first, then starts a volley when the key is pressed,
        /// then drives the head pose and fires any shots the volley releases this frame.
        /// </summary>
        private void UpdateSpit() {
            float now = Time.time;
            spitEffects.Tick(Time.timeAsDouble);
            for (int index=0; index < vesselShots.Count; ++index) {
                VesselShot shot = vesselShots[index];
                if (Time.timeAsDouble < shot.Arrives) continue;
                // Decrementing the index after removal keeps the loop from skipping the shot that
                // moves into this slot.
                vesselShots.RemoveAt(index--);
                if (shot.Driver == null) continue;
                // A live boss is hit through the shared hit sender, using the aimed point for blob
                // shots and the bone's current position otherwise. Any other target takes local
                // damage only if it is still within 3 m (9 squared) of the aimed point.
                if (shot.Boss != null && shot.Boss.Ready && !(shot.Boss.SharedHealth?.Dead ?? true)) {
                    JormungandrVesselHits.Send(shot.Blob ? shot.Point : shot.Boss.Point(shot.Bone), shot.Bone, shot.Driver, IsHateVessel, shot.Token, shot.Index);
                } else if (shot.Target != null && !shot.Target.IsDead() && BaseAI.IsEnemy(shot.Driver, shot.Target) && (shot.Target.GetCenterPoint() - shot.Point).sqrMagnitude <= 9f) {
                    HitData hit = new HitData { m_point = shot.Target.GetCenterPoint() };
                    hit.m_damage.m_damage = IsHateVessel ? 100f : SpitDamage;
                    hit.SetAttacker(shot.Driver);
                    shot.Target.Damage(hit);
                }
            }
            Player driver = Player.m_localPlayer;
            // The player counts as at the helm only when the attach point read through reflection
            // is the helm anchor.
            bool atHelm = driver != null && anchors[0] != null && driver.IsAttached() &&
                PlayerAttachPoint?.GetValue(driver) as Transform == anchors[0];
            KeyCode key = Plugin.VesselSpitKey?.Value ?? KeyCode.G;
            int maximumShots = IsHateVessel ? 3 : 1;
            if (atHelm && volley.CanStart(now) && key != KeyCode.None && LocalShortcutGuard.CanUseShortcuts() && Input.GetKeyDown(key)) {
                Character target = null;
                float distance = SpitRange * SpitRange;
                // Picks the nearest eligible character inside the 50 m range; ties with the
                // current best replace it, since the comparison is <=.
                foreach (Character character in Character.GetAllCharacters()) {
                    if (!IsSpitTarget(driver, character)) continue;
                    float candidate = (character.GetCenterPoint() - transform.position).sqrMagnitude;
                    if (candidate <= distance) { target = character; distance = candidate; }
                }
                spitBoss = null;
                JormungandrWorldBoss active = Plugin.Instance?.ActiveBoss;
                // Checks boss bone indices 0–81; a bone must be strictly nearer than the best
                // character found so far to take over.
                if (active != null) for (int bone=0;bone<82;++bone) {
                    if (!BossTarget(driver, active, bone)) continue;
                    float candidate=(active.Point(bone)-transform.position).sqrMagnitude;
                    if (candidate < distance) { spitBoss=active; spitBossBone=bone; distance=candidate; }
                }
                if (target != null || spitBoss != null) {
                    // When a boss is chosen the character target is cleared, so aim and validity
                    // follow the boss bone.
                    spitTarget = spitBoss != null ? null : target;
                    spitDriver = driver;
                    spitStarted = now;
                    volley.TryStart(now, IsHateVessel);
                    lastSpitAim = SpitAim;
                    volleyToken = Guid.NewGuid().ToString("N");
                    JormungandrDiagnostics.Event("VESSEL_VOLLEY", "hate=" + IsHateVessel + " shots=" + volley.Count + " cooldown=" + (IsHateVessel ? 6f : SpitCooldown));
                }
            }
            // spitStarted starts at −100, so before any volley elapsed is large and both the blend
            // and the recoil come out as zero.
            float elapsed = now - spitStarted;
            float motion = SpitMotion + (IsHateVessel ? 0.44f : 0f);
            // The aim follows a moving target only while it stays valid; otherwise the last aim is
            // kept for the remaining shots.
            if (volley.Active && ValidSpit(driver)) lastSpitAim = SpitAim;
            if (volley.Active) {
                // Aim direction relative to the neck in model space; yaw is clamped to ±85°, and
                // pitch to −35°..42° with negative values raising the head.
                Vector3 aim = hullModel.InverseTransformPoint(lastSpitAim) - SpitNeck;
                spitYaw = Mathf.Clamp(Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg, -85f, 85f);
                spitPitch = Mathf.Clamp(-Mathf.Atan2(aim.y, new Vector2(aim.x, aim.z).magnitude) * Mathf.Rad2Deg, -35f, 42f);
            }
            // Rises over the first 0.4 s and falls from 0.55 s to the end of the motion. For the
            // normal vessel the blend is 1 at 0.4 s, 0.5 at 0.825 s and 0 at 1.1 s.
            spitBlend = Mathf.SmoothStep(0f, 1f, elapsed / 0.4f) * (1f - Mathf.SmoothStep(0f, 1f, (elapsed - SpitWindup) / (motion - SpitWindup)));
            // A half-sine pulse lasting 0.28 s from the windup, peaking at 0.22 m around 0.69 s.
            spitRecoil = Mathf.Sin(Mathf.PI * Mathf.Clamp01((elapsed - SpitWindup) / 0.28f)) * 0.22f;
            spitPivot = SpitNeck;
            // The pivot sways with the body, so the turned head stays attached to the neck.
            spitPivot.x += SwimOffset(spitPivot.z);
            // Entry 0 applies no turn and entry 64 applies the full turn, with a smooth ramp
            // between, so the neck bends gradually toward the mouth.
            for (int index=0; index < spitTurns.Length; ++index) {
                float amount = Mathf.SmoothStep(0f, 1f, index / 64f);
                spitTurns[index] = Quaternion.Euler(spitPitch * spitBlend * amount, spitYaw * spitBlend * amount, 0f);
            }
            // Loops because the volley may release more than one shot in the same frame; each shot
            // starts at the current mouth and flies to the last aim point.
            while (volley.TryTake(now, atHelm, out int shotIndex)) {
                Vector3 mouth = SpitMouth;
                mouth.x += SwimOffset(mouth.z);
                Vector3 origin = hullModel.TransformPoint(TurnSpitHead(mouth));
                Vector3 point = lastSpitAim;
                double arrival = spitEffects.BoatProjectile(origin, point, Time.timeAsDouble, IsHateVessel, false);
                JormungandrVesselHits.Shot(origin, point, IsHateVessel, volleyToken, shotIndex);
                // A boss shot counts as a blob shot when the aim point lies more than 0.1 m (0.01
                // squared) from the bone.
                vesselShots.Add(new VesselShot { Target=spitTarget, Boss=spitBoss, Bone=spitBossBone, Driver=spitDriver, Point=point, Blob=spitBoss!=null && (point-spitBoss.Point(spitBossBone)).sqrMagnitude > 0.01f, Arrives=Time.timeAsDouble + arrival, Index=shotIndex, Token=volleyToken });
                JormungandrDiagnostics.Event("VESSEL_SPIT", "result=fired hate=" + IsHateVessel + " shot=" + (shotIndex + 1) + "/" + maximumShots);
            }
            // Once the motion ends, the head is reset and the targets are dropped; shots already
            // queued keep their own references.
            if (elapsed >= motion) { spitBlend = 0f; spitTarget = null; spitBoss=null; }
        }
        /// <summary>
        /// Valid targets are alive, active, hostile to the driver, within range, and ahead of the
        /// neck along the model's z axis.
        /// </summary>
        private bool IsSpitTarget(Player driver, Character target) {
            if (driver == null || target == null || target == driver || target.IsDead() || !target.gameObject.activeInHierarchy || !BaseAI.IsEnemy(driver, target)) return false;
            Vector3 point = target.GetCenterPoint();
            return (point - transform.position).sqrMagnitude <= SpitRange * SpitRange && hullModel.InverseTransformPoint(point).z >= SpitNeck.z;
        }
        private bool BossTarget(Player driver, JormungandrWorldBoss target, int bone) {
            if (driver==null || target==null || !target.Ready || (target.SharedHealth?.Dead ?? true)) return false;
            Vector3 point=target.Point(bone);
            return (point-transform.position).sqrMagnitude <= SpitRange*SpitRange &&
                hullModel.InverseTransformPoint(point).z >= SpitNeck.z;
        }
        private bool ValidSpit(Player player) => spitBoss!=null ? BossTarget(player,spitBoss,spitBossBone) : IsSpitTarget(player,spitTarget);
        private Vector3 SpitAim {
            get {
                // Prefers the boss's blob aim from the vessel's position and falls back to the
                // chosen bone's position.
                if (spitBoss!=null) return spitBoss.BlobAim(transform.position,out Vector3 aim) ? aim : spitBoss.Point(spitBossBone);
                return spitTarget.GetCenterPoint();
            }
        }
        /// <summary>
        /// The turn and the recoil ramp in over the 2.5 m past the neck. For example, z = 8.0 gives
        /// 1.3/2.5 = 0.52, so turn entry round(33.28) = 33.
        /// </summary>
        private Vector3 TurnSpitHead(Vector3 point) {
            float fraction = Mathf.SmoothStep(0f, 1f, (point.z - SpitNeck.z) / 2.5f);
            int turn = Mathf.RoundToInt(Mathf.Clamp01((point.z - SpitNeck.z) / 2.5f) * 64f);
            return spitPivot + spitTurns[turn] * (point - spitPivot - Vector3.forward * (spitRecoil * fraction));
        }
        /// <summary>
        /// Builds one box per pair of neighbouring profile points, giving 18 boxes for 19 points.
        /// Each box excludes every layer except the character layers and the local player's layer,
        /// so the deck carries riders without touching the world.
        /// </summary>
        private void BuildDeck() {
            deck = new BoxCollider[DeckProfile.Length - 1];
            int riderLayers = LayerMask.GetMask("character", "character_net", "character_noenv", "character_ghost");
            Collider localColliderAtSetup = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetComponent<Collider>();
            // Adds the local player's actual layer in case it is none of the named character
            // layers.
            if (localColliderAtSetup) riderLayers |= 1 << localColliderAtSetup.gameObject.layer;
            for (int index=0; index < deck.Length; ++index) {
                GameObject piece = new GameObject("Schlangenrücken " + index);
                piece.layer = gameObject.layer;
                piece.transform.SetParent(transform, false);
                deck[index] = piece.AddComponent<BoxCollider>();
                deck[index].excludeLayers = ~riderLayers;
                deck[index].layerOverridePriority = 10;
            }
            UpdateDeck();
        }
        /// <summary>
        /// On the owner, a hull whose up vector falls below 0.15 against world up is snapped back
        /// to upright at once past −0.25, or after 0.75 s of tilt.
        /// </summary>
        private void FixedUpdate() {
            RestoreHullHealth();
            ZNetView network = GetComponent<ZNetView>();
            if (vesselBody != null && network != null && network.IsValid() && network.IsOwner()) {
                float upright = Vector3.Dot(vesselBody.rotation * Vector3.up, Vector3.up);
                if (upright < .15f) {
                    if (tiltedSince < 0f) tiltedSince = Time.unscaledTime;
                    if (upright < -.25f || Time.unscaledTime - tiltedSince > .75f) {
                        Vector3 keel = Vector3.ProjectOnPlane(vesselBody.rotation * Vector3.forward, Vector3.up);
                        // A hull pointing straight up or down has no horizontal heading, so world
                        // forward is used instead.
                        if (keel.sqrMagnitude < .001f) keel = Vector3.forward;
                        // Keeps only the heading and levels roll and pitch; clearing the angular
                        // velocity stops it from tipping straight back.
                        vesselBody.rotation = Quaternion.LookRotation(keel, Vector3.up);
                        vesselBody.angularVelocity = Vector3.zero;
                        tiltedSince = -1f;
                        JormungandrDiagnostics.Event("VESSEL_RIGHTED", "source=owner_physics vessel=" + network.GetZDO().m_uid + " priorUp=" + upright);
                    }
                } else tiltedSince = -1f;
            } else tiltedSince = -1f;
            if (originalSolids == null) return;
            Player localPlayer = Player.m_localPlayer;
            Collider localCollider = localPlayer == null ? null : localPlayer.GetComponent<Collider>();
            // The ignore pairs change only when the local player's collider changes, for example
            // after a respawn.
            if (localCollider == riderCollider) return;
            foreach (Collider collider in originalSolids) {
                if (collider == null || !collider.enabled) continue;
                // Collision with the previous collider is restored before the new one is ignored,
                // so at most one player collider is ignored at a time.
                if (riderCollider != null) Physics.IgnoreCollision(collider, riderCollider, false);
                if (localCollider != null) Physics.IgnoreCollision(collider, localCollider, true);
            }
            riderCollider = localCollider;
        }
        /// <summary>
        /// Places each box at the middle of its segment, 0.51 up and trimmed like the hull, aligned
        /// along the segment and 0.08 longer so neighbours overlap.
        /// </summary>
        private void UpdateDeck() {
            for (int index=0; index < deck.Length; ++index) {
                Vector3 start = DeckProfile[index], end = DeckProfile[index + 1];
                Transform piece = deck[index].transform;
                piece.localPosition = TrimPoint((start + end) * 0.5f + Vector3.up * 0.51f);
                piece.localRotation = HullTrim * Quaternion.LookRotation(end - start, Vector3.up);
                // Widens from tail to body: segment 0 is 0.62 + 0.34·(1/6), about 0.68, and
                // segments 5 and up are 0.96.
                float width = Mathf.Lerp(0.62f, 0.96f, Mathf.Clamp01((index+1)/6f));
                deck[index].size = new Vector3(width, 0.26f, Vector3.Distance(start, end) + 0.08f);
            }
        }
        /// <summary>
        /// Only a swimming, unseated local player can board. Each free seat offers two points, 0.85
        /// m to either side and 0.36 m below the anchor, and the chosen seat also drives the
        /// on-screen prompt.
        /// </summary>
        private void UpdateBoarding() {
            boardingSeat = -1;
            Player player = Player.m_localPlayer;
            if (!SeatsReady || player == null || player.IsAttached() || !player.IsSwimming() || !LocalShortcutGuard.CanUseShortcuts()) return;
            Camera camera = Camera.main;
            if (camera == null) return;
            Vector3 eyePoint = player.GetEyePoint();
            float bestAim = 0.65f;
            for (int index=0; index < 2; ++index) {
                if (anchors[index] == null || SeatOccupied(index) || SeatReserved(index)) continue;
                for (int side=-1; side <= 1; side += 2) {
                    Vector3 target = anchors[index].position + transform.right * (side * 0.85f) - transform.up * 0.36f;
                    Vector3 offset = target - eyePoint;
                    // Skips points beyond 3.8 m (14.44 squared) from the eyes.
                    if (offset.sqrMagnitude > 14.44f) continue;
                    // Close targets subtend a wider angle.  Compare unit view
                    // rays, not raw dots, so a nearby seat cannot win merely
                    // because its direction is shorter.
                    float aim = Vector3.Dot(camera.transform.forward, offset.normalized);
                    if (aim > bestAim) { bestAim = aim; boardingSeat = index; }
                }
            }
            if (Input.GetKeyDown(KeyCode.E) && JormungandrDiagnostics.Advanced(JormungandrDiagnostics.CaptureOption.VesselTransactions) && Vector3.Distance(player.transform.position, transform.position) < 15f)
                JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.VesselTransactions, "DIAG_BOARD_ATTEMPT", "player=" + player.GetPlayerID() + " seat=" + boardingSeat + " aimScore=" + bestAim + " eye=" + eyePoint + " vessel=" + transform.position + " encumbered=" + player.IsEncumbered());
            if (boardingSeat < 0 || !Input.GetKeyDown(KeyCode.E)) return;
            RequestSeat(player, boardingSeat);
        }
        internal bool RequestSeat(Player player, int seat) {
            // Refuses early on local conditions, then throttles attempts to one per 0.5 s.
            if (!SeatsReady || player == null || player != Player.m_localPlayer || player.IsAttached() || player.IsEncumbered() || player.IsDead() || !NearBoarding(player, seat, 4.3f)) return false;
            if (Time.time < boardingRetryAt) return false;
            boardingRetryAt = Time.time + .5f;
            ZNetView network = GetComponent<ZNetView>();
            if (network == null || !network.IsValid()) return false;
            // The owner reserves and boards at once; other clients must ask the owner over RPC.
            if (network.IsOwner()) {
                if (!ReserveSeat(player, seat)) return false;
                FinishBoarding(player, seat, network);
                return true;
            }
            // While a request is still pending within its 3 s window, further presses report
            // success without sending again.
            if (pendingBoard != null && Time.unscaledTime < pendingBoardUntil) return true;
            pendingBoard = seat + ":" + Guid.NewGuid().ToString("N");
            pendingBoardOwner = network.GetZDO().GetOwner();
            pendingBoardUntil = Time.unscaledTime + 3f;
            network.InvokeRPC(BoardRequest, pendingBoard);
            JormungandrDiagnostics.Event("VESSEL_BOARD", "seat=" + seat + " result=owner_requested vessel=" + network.GetZDO().m_uid + " owner=" + pendingBoardOwner);
            return true;
        }
        /// <summary>
        /// Runs each frame for all peers, including servers, to follow owner changes and keep the
        /// local seat's reservation alive.
        /// </summary>
        private void ObserveVesselNetwork() {
            ZNetView network = GetComponent<ZNetView>();
            if (network == null || !network.IsValid() || !SeatsReady) return;
            ZDO data = network.GetZDO();
            long owner = data.GetOwner();
            if (owner != observedOwner) {
                JormungandrDiagnostics.Event("VESSEL_OWNER_CHANGED", "vessel=" + data.m_uid + " old=" + observedOwner + " new=" + owner + " local=" + network.IsOwner());
                observedOwner = owner;
                nextSeatHeartbeat = 0f;
                // A request sent to the previous owner can no longer be granted, so it is dropped
                // and the retry throttle cleared.
                if (pendingBoard != null && pendingBoardOwner != owner) { pendingBoard = null; boardingRetryAt = 0f; }
            }
            Player localPlayer = Player.m_localPlayer;
            int seat = LocalSeat(localPlayer);
            // Every 0.8 s a seated player renews the 4 s reservation, on the owner directly and
            // elsewhere by heartbeat RPC.
            if (seat >= 0 && Time.unscaledTime >= nextSeatHeartbeat) {
                nextSeatHeartbeat = Time.unscaledTime + .8f;
                if (network.IsOwner()) RenewSeat(localPlayer, seat);
                else network.InvokeRPC(SeatHeartbeat, seat.ToString());
            }
            if (Time.unscaledTime >= nextVesselReport && JormungandrDiagnostics.Advanced(JormungandrDiagnostics.CaptureOption.VesselTransactions)) {
                nextVesselReport = Time.unscaledTime + 2f;
                JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.VesselTransactions, "DIAG_VESSEL_STATE", "vessel=" + data.m_uid + " owner=" + owner + " localSeat=" + seat + " position=" + transform.position + " rotation=" + transform.rotation.eulerAngles + " velocity=" + (vesselBody == null ? Vector3.zero : vesselBody.linearVelocity) + " seat0=" + data.GetLong(SeatPlayerKey(0), 0L) + " seat1=" + data.GetLong(SeatPlayerKey(1), 0L) + " reserved0=" + SeatReserved(0) + " reserved1=" + SeatReserved(1) + " seatDelta=" + (seat < 0 ? Vector3.zero : transform.InverseTransformPoint(localPlayer.transform.position) - anchors[seat].localPosition));
            }
        }
        /// <summary>
        /// Per-seat ZDO keys: the time until the reservation ends, in network ticks, and the
        /// reserving player's ID.
        /// </summary>
        private static string SeatUntilKey(int seat) => "jorm_water_seat_until448_" + seat;
        private static string SeatPlayerKey(int seat) => "jorm_water_seat_player448_" + seat;
        /// <summary>
        /// A seat is reserved while its stored end tick is later than the current network time; a
        /// missing key reads as 0 and counts as free.
        /// </summary>
        private bool SeatReserved(int seat) {
            ZNetView network = GetComponent<ZNetView>();
            return network != null && network.IsValid() && ZNet.instance != null && network.GetZDO().GetLong(SeatUntilKey(seat), 0L) > ZNet.instance.GetTime().Ticks;
        }
        /// <summary>
        /// The owner extends a seat by 4 s only for a player within 5 m who already holds it or
        /// sits in it, and never over another player's live reservation.
        /// </summary>
        private void RenewSeat(Player player, int seat) {
            ZNetView network = GetComponent<ZNetView>();
            if (network == null || !network.IsValid() || !network.IsOwner() || ZNet.instance == null || player == null || player.IsDead() || !NearBoarding(player, seat, 5f)) return;
            ZDO data = network.GetZDO();
            long playerID = player.GetPlayerID();
            if (data.GetLong(SeatPlayerKey(seat), 0L) != playerID && LocalSeat(player) != seat) return;
            if (SeatReserved(seat) && data.GetLong(SeatPlayerKey(seat), 0L) != playerID) return;
            data.Set(SeatPlayerKey(seat), playerID);
            data.Set(SeatUntilKey(seat), ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(4).Ticks);
        }
        /// <summary>
        /// Accepts only "0" or "1", renews only reservations that are still live, and only for the
        /// player whose object the sender owns and whose ID is stored for that seat.
        /// </summary>
        private void ReceiveSeatHeartbeat(long sender, string raw) {
            ZNetView network = GetComponent<ZNetView>();
            if (network == null || !network.IsValid() || !network.IsOwner() || !(raw == "0" || raw == "1")) return;
            int seat = raw == "0" ? 0 : 1;
            if (!SeatReserved(seat)) return;
            foreach (Player player in Player.GetAllPlayers()) {
                ZNetView playerNetwork = player == null ? null : player.GetComponent<ZNetView>();
                if (playerNetwork == null || !playerNetwork.IsValid() || playerNetwork.GetZDO().GetOwner() != sender || network.GetZDO().GetLong(SeatPlayerKey(seat), 0L) != player.GetPlayerID()) continue;
                RenewSeat(player, seat);
                break;
            }
        }
        /// <summary>
        /// A valid payload is 34 characters: the seat digit, a colon and a 32-digit GUID in "N"
        /// form.
        /// </summary>
        private static bool DecodeBoard(string payload, out int seat) {
            seat = -1;
            if (payload != null && payload.Length == 34 && (payload[0]=='0' || payload[0]=='1') && payload[1]==':' && Guid.TryParseExact(payload.Substring(2), "N", out _))
                return int.TryParse(payload.Substring(0,1), out seat);
            return false;
        }
        /// <summary>
        /// Checks the same two side points used for boarding; callers pass different reaches: 4.3 m
        /// for the local request, 6 m for remote players on the owner, 5 m for renewal and 8 m when
        /// a grant arrives.
        /// </summary>
        private bool NearBoarding(Player player, int seat, float reach) {
            if (player == null || anchors == null || seat < 0 || seat > 1 || anchors[seat] == null) return false;
            for (int side=-1; side <= 1; side += 2) {
                Vector3 target = anchors[seat].position + transform.right * (side * 0.85f) - transform.up * 0.36f;
                if ((player.GetEyePoint() - target).sqrMagnitude <= reach * reach) return true;
            }
            return false;
        }
        private bool ReserveSeat(Player player, int seat) {
            if (player == null || player.GetHealth() <= 0f || player.IsAttached() || player.InInterior() || player.IsEncumbered() || !NearBoarding(player, seat, player == Player.m_localPlayer ? 4.3f : 6f) || SeatOccupied(seat) || SeatReserved(seat)) return false;
            // && binds tighter than ||, so this rejects the helm without steering, or the chair
            // when either the chair or its IsInUse method is missing.
            if (seat == 0 && steering == null || seat == 1 && (passenger == null || ChairInUse == null)) return false;
            ZNetView network = GetComponent<ZNetView>();
            if (network == null || !network.IsValid() || !network.IsOwner() || ZNet.instance == null) return false;
            network.GetZDO().Set(SeatPlayerKey(seat), player.GetPlayerID());
            network.GetZDO().Set(SeatUntilKey(seat), ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(4).Ticks);
            // Records the helm boarder for 4 s, so IsBoardingHelm can report them before control
            // has been taken over.
            if (seat == 0) { helmBoardingPlayer = player.GetPlayerID(); helmBoardingUntil = Time.time + 4f; }
            return true;
        }
        /// <summary>
        /// Finds the player whose object the sender owns and either grants by echoing the payload
        /// back to that sender only, or logs a rejection.
        /// </summary>
        private void ReceiveBoardingRequest(long sender, string payload) {
            ZNetView network = GetComponent<ZNetView>();
            if (network == null || !network.IsValid() || !network.IsOwner() || !DecodeBoard(payload, out int seat)) return;
            foreach (Player player in Player.GetAllPlayers()) {
                ZNetView playerNetwork = player == null ? null : player.GetComponent<ZNetView>();
                if (playerNetwork == null || !playerNetwork.IsValid() || playerNetwork.GetZDO().GetOwner() != sender) continue;
                if (ReserveSeat(player, seat)) network.InvokeRPC(sender, BoardGrant, payload);
                else JormungandrDiagnostics.Event("VESSEL_BOARD", "from=water seat=" + seat + " result=owner_rejected");
                return;
            }
        }
        private void ReceiveBoardingGrant(long sender, string payload) {
            ZNetView network = GetComponent<ZNetView>();
            // A grant is taken only from the owner the request went to, while that peer still owns
            // the vessel, with the exact pending payload and inside its 3 s window.
            if (network == null || !network.IsValid() || sender != pendingBoardOwner || sender != network.GetZDO().GetOwner() || pendingBoard == null || payload != pendingBoard || Time.unscaledTime > pendingBoardUntil || !DecodeBoard(payload, out int seat)) return;
            // Cleared before the reach check, so a grant can be used at most once even when
            // boarding then fails.
            pendingBoard = null;
            Player player = Player.m_localPlayer;
            if (player == null || player.GetHealth() <= 0f || player.IsAttached() || player.IsEncumbered() || player.InInterior() || !NearBoarding(player, seat, 8f)) {
                JormungandrDiagnostics.Event("VESSEL_BOARD", "seat=" + seat + " result=grant_out_of_reach_or_invalid vessel=" + network.GetZDO().m_uid);
                return;
            }
            FinishBoarding(player, seat, network);
        }
        /// <summary>
        /// The helm is taken through the ship's "RequestControl" RPC with the player ID; the chair
        /// attaches the player directly unless IsInUse returns true.
        /// </summary>
        private void FinishBoarding(Player player, int seat, ZNetView network) {
            if (seat == 0) {
                if (steering == null) return;
                helmBoardingPlayer = player.GetPlayerID();
                helmBoardingUntil = Time.time + 4f;
                localHelmPendingPlayer = helmBoardingPlayer;
                localHelmPendingUntil = Time.unscaledTime + 4f;
                network.InvokeRPC("RequestControl", helmBoardingPlayer);
                JormungandrDiagnostics.Event("VESSEL_BOARD", "from=water seat=0 result=requested");
            } else if (passenger != null && ChairInUse != null && ChairInUse.Invoke(passenger, null) is not true) {
                player.AttachStart(anchors[1], null, false, false, true, passenger.m_attachAnimation, passenger.m_detachOffset, null);
                JormungandrDiagnostics.Event("VESSEL_BOARD", "from=water seat=1 result=attached");
            }
        }
        /// <summary>
        /// Ends the wait for helm control once the player sits at the helm anchor and controls this
        /// ship, or after 4 s; either result is logged.
        /// </summary>
        private void ObserveHelmBoarding() {
            if (localHelmPendingPlayer == 0) return;
            Player player = Player.m_localPlayer;
            bool sameAsPending = player != null && player.GetPlayerID() == localHelmPendingPlayer;
            bool attached = sameAsPending && player.IsAttached() && anchors != null && anchors[0] != null &&
                PlayerAttachPoint?.GetValue(player) as Transform == anchors[0];
            bool controlling = sameAsPending && player.GetControlledShip() == GetComponent<Ship>();
            if (attached && controlling || Time.unscaledTime >= localHelmPendingUntil) {
                JormungandrDiagnostics.Event("VESSEL_BOARD", "from=water seat=0 result=" + (attached && controlling ? "attached_control_confirmed" : "native_control_timeout") + " attached=" + attached + " control=" + controlling + " player=" + localHelmPendingPlayer);
                localHelmPendingPlayer = 0;
            }
        }
        internal bool HasSeatOccupancy => SeatOccupied(0) || SeatOccupied(1) || SeatReserved(0) || SeatReserved(1);
        /// <summary>
        /// True while the helm is reserved for this ID, during the 4 s after a helm boarding, or
        /// while that player sits at the helm anchor.
        /// </summary>
        internal bool IsBoardingHelm(long playerId) {
            ZNetView network = GetComponent<ZNetView>();
            if (SeatReserved(0) && network.GetZDO().GetLong(SeatPlayerKey(0), 0L) == playerId) return true;
            if (playerId != helmBoardingPlayer) return false;
            if (Time.time < helmBoardingUntil) return true;
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && player.GetPlayerID() == playerId && player.IsAttached() && PlayerAttachPoint?.GetValue(player) as Transform == anchors?[0]) return true;
            return false;
        }
        /// <summary>
        /// Both seats need their attach points; without them boarding and the seat heartbeats do
        /// nothing.
        /// </summary>
        internal bool SeatsReady => anchors != null && anchors[0] != null && anchors[1] != null;
        /// <summary>
        /// Returns the vessel only when the player's attach point is one of its two seat anchors,
        /// not merely any transform under it.
        /// </summary>
        internal static JormungandrSerpentVessel SeatedVessel(Player player) {
            if (player == null || !player.IsAttached()) return null;
            Transform seat = PlayerAttachPoint?.GetValue(player) as Transform;
            JormungandrSerpentVessel vessel = seat == null ? null : seat.GetComponentInParent<JormungandrSerpentVessel>();
            return vessel != null && vessel.SeatsReady && (seat == vessel.anchors[0] || seat == vessel.anchors[1]) ? vessel : null;
        }
        private int LocalSeat(Player player) {
            if (player == null || !player.IsAttached() || !SeatsReady) return -1;
            Transform seat = PlayerAttachPoint?.GetValue(player) as Transform;
            return seat == anchors[0] ? 0 : seat == anchors[1] ? 1 : -1;
        }
        /// <summary>
        /// A missing anchor counts as occupied, so that seat is never offered. The helm is also
        /// taken while any player controls this ship.
        /// </summary>
        private bool SeatOccupied(int seat) {
            if (anchors == null || anchors[seat] == null) return true;
            if (seat == 1 && passenger != null) { object occupied = ChairInUse?.Invoke(passenger, null); if (occupied is true) return true; }
            Ship ship = GetComponent<Ship>();
            foreach (Player player in Player.GetAllPlayers()) {
                if (player == null) continue;
                if (PlayerAttachPoint?.GetValue(player) as Transform == anchors[seat]) return true;
                if (seat == 0 && player.GetControlledShip() == ship) return true;
            }
            return false;
        }
        /// <summary>
        /// Four times a second, creates on first use a light and a four-point rune loop above each
        /// seat, and shows them only while the seat is neither occupied nor reserved.
        /// </summary>
        private void UpdateBoardingLights() {
            if (anchors == null || Time.time < nextSeatVisual) return;
            nextSeatVisual = Time.time + .25f;
            for (int index=0; index < 2; ++index) {
                if (anchors[index] == null) continue;
                if (boardingLights[index] == null) {
                    GameObject point=new GameObject("Freier_Schlangenboot_Sitz");
                    point.transform.SetParent(anchors[index],false); point.transform.localPosition=Vector3.up*.32f;
                    Light light=point.AddComponent<Light>(); light.type=LightType.Point; light.color=IsHateVessel?new Color(.8f,.06f,.04f) : new Color(.1f,.85f,.75f); light.intensity=.85f; light.range=2.4f;
                    boardingLights[index]=light;
                    // One sprite material is shared by both runes and destroyed in OnDestroy.
                    if (boardingRuneMaterial==null) { Shader shader=Shader.Find("Sprites/Default"); if (shader!=null) boardingRuneMaterial=new Material(shader); }
                    if (boardingRuneMaterial!=null) {
                        LineRenderer rune=point.AddComponent<LineRenderer>(); rune.useWorldSpace=false; rune.loop=true; rune.sharedMaterial=boardingRuneMaterial;
                        rune.startColor=rune.endColor=light.color; rune.widthMultiplier=.025f; rune.positionCount=4;
                        rune.SetPositions(new[]{new Vector3(0,0,.24f),new Vector3(.2f,0,0),new Vector3(0,0,-.24f),new Vector3(-.2f,0,0)});
                        boardingRunes[index]=rune;
                    }
                }
                bool available=!SeatOccupied(index)&&!SeatReserved(index); boardingLights[index].enabled=available;
                if (boardingRunes[index]!=null) boardingRunes[index].enabled=available;
            }
        }
        /// <summary>
        /// The scale scope is disposed when the method ends, after the prompt has been drawn.
        /// </summary>
        private void OnGUI() {
            using JormUiScale.Scope scale = JormUiScale.Begin();
            DrawScaledGui();
        }
        /// <summary>
        /// Draws a 240×28 box centred horizontally at 56% of the scaled screen height while a seat
        /// is aimed at.
        /// </summary>
        private void DrawScaledGui() {
            if (boardingSeat < 0) return;
            string role = boardingSeat == 0 ? "Steuerplatz" : "Mitfahrersitz";
            GUI.Box(new Rect(JormUiScale.Width * .5f - 120f, JormUiScale.Height * .56f, 240f, 28f), JormungandrLocalization.L("[E] Aufsitzen · " + role));
        }
        /// <summary>
        /// Sideways sway at z, with a phase that travels along the body. The amplitude grows from
        /// 0.09 at z = 9 to 0.72 at z = −10, and fades to zero at z = ±2.2, reaching full strength
        /// 1.4 m away. At z = −6 with strength 1 the peak is about 0.59.
        /// </summary>
        private float SwimOffset(float z) {
            float nose = Mathf.Clamp01((9f - z) / 19f);
            float catchPoint = Mathf.Clamp01(Mathf.Min(Mathf.Abs(z - 2.2f), Mathf.Abs(z + 2.2f)) / 1.4f);
            return Mathf.Sin(stroke + z * 0.55f) * Mathf.Lerp(0.09f, 0.72f, nose) * Mathf.Lerp(0.12f, 1f, swimStrength) * Mathf.SmoothStep(0f, 1f, catchPoint);
        }
        /// <summary>
        /// Only per-instance objects are destroyed here; the shared mesh and materials stay loaded
        /// for other vessels.
        /// </summary>
        private void OnDestroy() {
            if (boardingRuneMaterial != null) Destroy(boardingRuneMaterial);
            if (ownedVesselMaterials != null) foreach (Material material in ownedVesselMaterials) if (material) Destroy(material);
            if (animated != null) Destroy(animated);
            spitEffects.Clear();
        }
        private readonly JormungandrDiveEffects spitEffects = new JormungandrDiveEffects("");
        /// <summary>
        /// Far in the past, so no head motion plays before the first volley.
        /// </summary>
        private float spitStarted = -100f;
        private readonly JormungandrVesselVolley volley=new JormungandrVesselVolley();
        private readonly List<VesselShot> vesselShots=new List<VesselShot>();
        /// <summary>
        /// Holds 65 entries, one per turn step from 0 to 64 used by TurnSpitHead.
        /// </summary>
        private readonly Quaternion[] spitTurns = new Quaternion[65];
        /// <summary>
        /// Holds 257 entries, so the interpolation in LateUpdate can read wave[lower + 1] with
        /// lower up to 255.
        /// </summary>
        private readonly float[] wave = new float[257];
        private int boardingSeat = -1;
        private readonly Light[] boardingLights = new Light[2];
        private readonly LineRenderer[] boardingRunes = new LineRenderer[2];
        /// <summary>
        /// −1 means the hull is not tilted; otherwise it holds the unscaled time at which the tilt
        /// began.
        /// </summary>
        private float tiltedSince = -1f;
        /// <summary>
        /// Leg bones cached per animator; FindLeg refills them when the rider's animator changes.
        /// </summary>
        private readonly Transform[] upperLegs = new Transform[2], lowerLegs = new Transform[2], feet = new Transform[2];
        /// <summary>
        /// Bends the local seated player's legs toward feet placed beside the seat with a two-bone
        /// solve, after animation has run. It is skipped while a ranged attack is held.
        /// </summary>
        private void PoseLocalRider() {
            Player player = Player.m_localPlayer;
            Transform attachPoint = player == null ? null : PlayerAttachPoint?.GetValue(player) as Transform;
            if (attachPoint == null || ((attachPoint != anchors[0] && attachPoint != anchors[1]) || JormVesselCombatInput.IsRangedHeld(player))) return;
            Animator animator = player.GetComponentInChildren<Animator>();
            if (animator == null) return;
            // Setting the seat animation through ZSyncAnimation when it is off keeps the sitting
            // pose in step with other peers.
            if (!animator.GetBool(SeatAnimation)) player.GetComponentInChildren<ZSyncAnimation>()?.SetBool(SeatAnimation, true);
            if (riderAnimator != animator) {
                riderAnimator = animator;
                FindLeg(animator, 0, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, "left");
                FindLeg(animator, 1, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, "right");
                JormungandrDiagnostics.Event("VESSEL_RIDER", "leftLeg=" + (feet[0] != null && lowerLegs[0] != null && upperLegs[0] != null) + " rightLeg=" + (feet[1] != null && lowerLegs[1] != null && upperLegs[1] != null));
            }
            for (int side = 0; side < 2; ++side) {
                Transform thigh = upperLegs[side];
                Transform shin = lowerLegs[side];
                Transform foot = feet[side];
                if (thigh == null || shin == null || foot == null) continue;
                Vector3 entry = transform.right * (side == 0 ? -1f : 1f);
                Vector3 hip = thigh.position;
                float thighLength = Vector3.Distance(hip, shin.position);
                float shinLength = Vector3.Distance(shin.position, foot.position);
                if (thighLength < .01f || shinLength < .01f) continue;
                Vector3 restingFoot = attachPoint.position + entry * .74f - transform.up * .42f + transform.forward * .17f;
                Vector3 downward = (restingFoot - hip).normalized;
                if (downward.sqrMagnitude < .01f) continue;
                // Clamps the hip-to-foot distance so a triangle with the thigh and shin always
                // exists.
                float hipToFoot = Mathf.Clamp(Vector3.Distance(hip, restingFoot), Mathf.Abs(thighLength - shinLength) + .001f, thighLength + shinLength - .001f);
                Vector3 forward = Vector3.ProjectOnPlane(transform.forward + entry * .85f, downward).normalized;
                // Law of cosines gives the distance from the hip along the hip-to-foot line to the
                // point below the knee. With thigh and shin both 0.45 and a distance of 0.6 this
                // is 0.3, and the knee stands sqrt(0.2025 − 0.09) ≈ 0.335 off that line.
                float alongLeg = (thighLength * thighLength - shinLength * shinLength + hipToFoot * hipToFoot) / (2f * hipToFoot);
                Vector3 kneeTarget = hip + downward * alongLeg + forward * Mathf.Sqrt(Mathf.Max(0f, thighLength * thighLength - alongLeg * alongLeg));
                // Each bone is rotated by the change from its current direction to the solved one,
                // keeping its twist.
                thigh.rotation = Quaternion.FromToRotation(shin.position - hip, kneeTarget - hip) * thigh.rotation;
                shin.rotation = Quaternion.FromToRotation(foot.position - shin.position, hip + downward * hipToFoot - shin.position) * shin.rotation;
            }
        }
        /// <summary>
        /// Uses the humanoid bone map when there is one; otherwise matches lowercased transform
        /// names, with '_' and '.' removed, by suffix, so "Left_UpLeg" becomes "leftupleg". Later
        /// matches overwrite earlier ones.
        /// </summary>
        private void FindLeg(Animator animator, int index, HumanBodyBones upper, HumanBodyBones lower, HumanBodyBones foot, string side) {
            if (animator.isHuman) { upperLegs[index] = animator.GetBoneTransform(upper); lowerLegs[index] = animator.GetBoneTransform(lower); feet[index] = animator.GetBoneTransform(foot); return; }
            foreach (Transform candidate in animator.GetComponentsInChildren<Transform>(true)) {
                string name = candidate.name.ToLowerInvariant().Replace("_", "").Replace(".", "");
                if (name.EndsWith(side + "upleg") || name.EndsWith(side + "thigh")) upperLegs[index] = candidate;
                if (name.EndsWith(side + "leg") || name.EndsWith(side + "calf")) lowerLegs[index] = candidate;
                if (name.EndsWith(side + "foot")) feet[index] = candidate;
            }
        }
        /// <summary>
        /// Pivot about which the visual model and the seat and deck positions are pitched.
        /// </summary>
        private static readonly Vector3 HullPivot = Vector3.up * 0.6f;
        /// <summary>
        /// Hull-local neck point that splits the head from the body and serves as the spit pivot.
        /// </summary>
        private static readonly Vector3 SpitNeck = new Vector3(0.62f, 0.17f, 6.7f);
        private static readonly Vector3 SpitMouth = new Vector3(0.45f, 0.035f, 10.14f);
        private static readonly Quaternion HullTrim = Quaternion.Euler(-2f, 0f, 0f);
        /// <summary>
        /// Looked up by reflection and possibly null; every caller checks it before use.
        /// </summary>
        private static readonly MethodInfo ChairInUse = AccessTools.Method(typeof(Chair), "IsInUse", Type.EmptyTypes);
        /// <summary>
        /// Spine points in hull-local space from z = −9 to 9 at 1 m steps, from which the deck
        /// boxes are built.
        /// </summary>
        private static readonly Vector3[] DeckProfile = {
            new Vector3(0.53f, 0.14f, -9.00f), new Vector3(0.60f, 0.19f, -8.00f), new Vector3(0.80f, 0.34f, -7.00f),
            new Vector3(0.81f, 0.45f, -6.00f), new Vector3(0.75f, 0.53f, -5.00f), new Vector3(0.53f, 0.59f, -4.00f),
            new Vector3(0.24f, 0.63f, -3.00f), new Vector3(0.09f, 0.69f, -2.00f), new Vector3(-0.02f, 0.70f, -1.00f),
            new Vector3(0.03f, 0.69f, 0.00f), new Vector3(0.19f, 0.69f,  1.00f), new Vector3(0.39f, 0.67f,  2.00f),
            new Vector3(0.58f, 0.62f,  3.00f), new Vector3(0.74f, 0.57f,  4.00f), new Vector3(0.75f, 0.52f,  5.00f),
            new Vector3(0.77f, 0.47f,  6.00f), new Vector3(0.66f, 0.40f,  7.00f), new Vector3(0.47f, 0.29f,  8.00f),
            new Vector3(0.45f, 0.43f,  9.00f)
        };
        /// <summary>
        /// Player's attach point read by reflection; it decides which seat, if any, a player
        /// occupies.
        /// </summary>
        private static readonly FieldInfo PlayerAttachPoint = AccessTools.Field(typeof(Player), "m_attachPoint");

        /// <summary>
        /// A shot in flight: what it was aimed at, who fired it, where it lands and when, plus its
        /// volley token and index for the hit message.
        /// </summary>
        private sealed class VesselShot {
            internal Character Target;internal JormungandrWorldBoss Boss;internal Player Driver;internal int Bone;
            internal Vector3 Point;internal double Arrives;internal bool Blob;internal int Index;internal string Token;
        }
    }
}
