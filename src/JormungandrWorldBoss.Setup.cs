/*
 * Builds and validates the serpent boss on its ocean patrol course, and handles its damage and
 * death. InitializeCore loads the 82-bone swim visual, checks it, aligns it to the course and
 * records its rest pose. It then replaces imported physics with the measured solid shell and hit
 * triggers, and wires up health, combat and the other helpers. InitializeFromCheckpoint and
 * Initialize are the entry points, and a second call returns false once the boss is ready.
 * ValidateDivePlan samples terrain along a planned dive. StableSwimCheckpoint and
 * PatrolCheckpointState supply the state that a later InitializeFromCheckpoint restores.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrWorldBoss : MonoBehaviour
    {
        /// <summary>
        /// Falls back to the root transform while the bone array or the head bone is not yet
        /// assigned, so callers can read it before or after a failed initialization.
        /// </summary>
        public UnityEngine.Vector3 SavedHeadPosition => bones != null && bones[0] != null ? bones[0].position : transform.position;
        public UnityEngine.Vector3 SavedHeadForward => transform.forward;
        public event Action Died;

        /// <summary>
        /// Rejects a dive plan on the first failed check and reports why in reason. It checks arena
        /// bounds, then the inward direction and arc length, then terrain along 660 sample points
        /// (4 paths × 33 steps × 5 lanes).
        /// </summary>
        internal bool ValidateDivePlan(
            JormDivePlan plan,
            out string reason,
            bool plannedAttackExcursion = false)
        {
            reason = "";
            // A null plan fails before any combat state is read.
            if (plan == null)
            {
                reason = "Kein Sprungplan";
                return false;
            }
            // Freedom relaxes the arena fit only when the caller marks this as a planned attack
            // excursion.
            bool plannedFreedom = plannedAttackExcursion && combat?.Dive?.Freedom == true;
            if (!ArenaFitsDive(plan, plannedFreedom))
            {
                reason = "arena_boundary_no_safe_dive";
                return false;
            }
            // With Freedom active, any plan that fits the arena is accepted without the direction,
            // arc-length or terrain checks below.
            if (combat?.Dive?.Freedom == true) return true;
            System.Numerics.Vector3 chord = plan.Landing - plan.Route(0);
            System.Numerics.Vector3 inward = plan.Center - plan.Route(0);
            chord.Y = 0f; inward.Y = 0f;
            // Both vectors are flattened to the horizontal plane. Example: route start (100,0),
            // centre (0,0), landing (60,0) gives chord (-40,0) and inward (-100,0), so the dot
            // product is 4000 and the check passes. A landing that points outward gives a dot
            // product of zero or less and is rejected, as is any air arc of 395 or longer.
            if (System.Numerics.Vector3.Dot(chord, inward) <= 0f || plan.AirArcLength >= 395d)
            {
                reason = "Sprung zeigt nicht sicher nach innen oder Bogen zu lang";
                return false;
            }
            // Half-width of the sampled corridor: 50 by default. Under world grip it is the widest
            // shell section plus 10, but never below ArenaRouteClearance. A widest width of 12
            // gives 22, which is then raised to ArenaRouteClearance if that is larger.
            float corridorMargin = 50f;
            if (combat?.Dive?.WorldGripActive == true && shell != null)
            {
                corridorMargin = 0f;
                for (int bone = 0; bone < BoneCount; bone++)
                    corridorMargin = Mathf.Max(corridorMargin, shell.Width(bone));
                corridorMargin = Mathf.Max(ArenaRouteClearance, corridorMargin + 10f);
            }
            double bodyLength = 0;
            // Sums the live distances between consecutive bones. This is the current body length
            // that the world-grip recovery distance depends on.
            for (int bone = 1; bone < BoneCount; bone++)
                bodyLength += Vector3.Distance(bones[bone - 1].position, bones[bone].position);
            double recovery = combat?.Dive?.WorldGripActive == true
                ? JormWorldGripRules.RecoveryTravel(
                    JormWorldGripRules.RecoveryEnd(plan.Length, bodyLength),
                    plan.Length,
                    bodyLength)
                : JormDiveRules.PostEntryTravel(15, plan.Length);
            // Counts of samples answered by seed data versus loaded terrain, and the shallowest
            // depth seen, are only reported in the acceptance diagnostic.
            int terrainSamples = 0, seedSamples = 0;
            float minDepth = 10000f;
            for (int path = 0; path < 4; path++)
                for (int i = 0; i <= 32; i++)
                {
                    // The paths are: 0 is the full plan from 0 to Length; 1 is the route up to
                    // Advance; 2 is the back arc from -BackArc[256] up to 0; 3 is the recovery
                    // stretch past Length. Step i = 16 is the midpoint of each path.
                    var p = path switch
                    {
                        0 => plan.At(plan.Length * i / (double)32),
                        1 => plan.Route(plan.Advance * i / (double)32),
                        2 => plan.At(-plan.BackArc[256] + plan.BackArc[256] * i / (double)32),
                        _ => plan.At(plan.Length + recovery * i / (double)32)
                    };
                    for (int lane = 0; lane < 5; lane++)
                    {
                        // Lane 0 is the path point itself at sea level; lanes 1 to 4 shift it by
                        // the corridor margin along +x, -x, +z and -z.
                        Vector3 sample = new Vector3((float)p.X, SeaLevel, (float)p.Z);
                        if (lane == 1) sample.x += corridorMargin;
                        if (lane == 2) sample.x -= corridorMargin;
                        if (lane == 3) sample.z += corridorMargin;
                        if (lane == 4) sample.z -= corridorMargin;
                        // DiveTerrain writes its own reason, which is passed straight back to the
                        // caller on the first rejected sample.
                        if (!DiveTerrain(sample, out float terrainDepth, out bool seed, out reason))
                        {
                            JormungandrDiagnostics.Event("DIVE_TERRAIN_CHECK", "result=rejected source="
                                + (seed ? "seed" : "loaded") + " path=" + path + " step=" + i
                                + " lane=" + lane + " position=" + sample + " depth=" + terrainDepth + " reason=" + reason);
                            return false;
                        }
                        if (seed) seedSamples++; else terrainSamples++;
                        minDepth = Mathf.Min(minDepth, terrainDepth);
                    }
                }
            JormungandrDiagnostics.Event("DIVE_TERRAIN_CHECK", "result=accepted loaded=" + terrainSamples + " seed=" + seedSamples + " minDepth=" + minDepth.ToString("F2") + " samples=" + (terrainSamples + seedSamples));
            return true;
        }

        /// <summary>
        /// Delegates to the shell, so it requires InitializeCore to have built it.
        /// </summary>
        internal Vector3 BiteMuzzle(Transform head) => shell.BiteMuzzle(head);

        /// <summary>
        /// Sums every physical shape the shell owns; it is zero before the shell exists.
        /// </summary>
        public int PhysicalColliderCount => shell == null ? 0 : shell.Pieces.Length + shell.HeadEnvelopeCount + shell.Joints.Length + shell.SurfaceDetailCount + (shell.NeckBridge != null ? 1 : 0);
        public float SwimDistance => travelled;

        internal Transform HeadBone => bones[0];

        internal string DiagnosticPatrol =>
            "center=" + patrol.Center + " radius=" + patrol.Radius.ToString("F2")
            + " sign=" + patrol.Sign + " speedFactor=" + speedFactor.ToString("F2")
            + " swimSeconds=" + swimSeconds.ToString("F2");

        public bool Initialize(float maximumHealth, Vector3 position, Vector3 forward)
            => InitializeCore(maximumHealth, position, forward, null);
        /// <summary>
        /// Rebases the course by the distance already swum, so the encoded start matches the
        /// current position, and keys the result to this world's UID.
        /// </summary>
        internal string PatrolCheckpointState => EncounterPatrolCheckpoint.Encode(
            patrol.Rebase(travelled),
            ZNet.instance.GetWorldUID());
        /// <summary>Returns the only patrol state the boss can deterministically resume; empty while
        /// aggressive, emerging, in combat motion or off its course.</summary>
        internal string StableSwimCheckpoint
        {
            // Returns the empty string whenever resuming would not reproduce the current pose.
            // That covers an unready or dead boss, any non-roaming or steered combat state, a
            // pending swim trail, and a root that no longer sits on the rebased course.
            get
            {
                if (!ready || aggro || emerging || SharedHealth == null || SharedHealth.Dead
                    || combat == null || combat.State != JormCombatState.Roaming || combat.CoopCommitted
                    || combat.PausePatrol || combat.HasDiagnosticMotion
                    || rescueSteering || CombatRouteActive || swimTrail.Count != 0
                    || swimClipState == null
                    || !EncounterPatrolCheckpoint.MatchesSwimRoot(
                        patrol.Rebase(travelled),
                        transform.position,
                        transform.forward))
                    return "";
                // Repeat wraps the clip's accumulated normalized time into one loop, so 3.25
                // becomes 0.25.
                float phase = UnityEngine.Mathf.Repeat(swimClipState.normalizedTime, 1f);
                // Non-finite values, negative swim time and swim time above ten million seconds
                // are not encoded.
                if (float.IsNaN(phase) || float.IsInfinity(phase)
                    || float.IsNaN(swimSeconds) || float.IsInfinity(swimSeconds)
                    || swimSeconds < 0f || swimSeconds > 10000000f)
                    return "";
                return EncounterPatrolCheckpoint.EncodeSwim(swimSeconds, phase);
            }
        }
        /// <summary>
        /// Restores in order of preference: an encoded patrol checkpoint for this world, then a
        /// nearby course for legacy aggressive snapshots, then a fresh Initialize. It returns false
        /// without a snapshot or before the zone and network systems exist.
        /// </summary>
        internal bool InitializeFromCheckpoint(float maximumHealth, EncounterSnapshot saved)
        {
            if (saved == null || ZoneSystem.instance == null || ZNet.instance == null)
                return false;
            string brain = saved.BrainState;
            OceanPatrolLoop.Course patrol;
            // TryExtract takes brain by ref and receives the world UID and water level alongside
            // it.
            if (EncounterPatrolCheckpoint.TryExtract(
                ref brain, ZNet.instance.GetWorldUID(), ZoneSystem.instance.m_waterLevel, out patrol))
            {
                JormungandrDiagnostics.Event("NET_RESTORE_PATROL", "source=checkpoint center=" + patrol.Center + " radius=" + patrol.Radius + " sign=" + patrol.Sign);
                float phase, restoredSwimSeconds;
                // An exact course is only claimed when the boss was calm, the swim data extracted,
                // and the saved position still lies on the course. Otherwise InitializeCore
                // re-aims the start angle from the saved position.
                bool exactSwim = !saved.Aggro && EncounterPatrolCheckpoint.TryExtractSwim(
                    ref brain, out restoredSwimSeconds, out phase)
                    && EncounterPatrolCheckpoint.MatchesSwimRoot(patrol, saved.Position, saved.Forward);
                return InitializeCore(maximumHealth, saved.Position, saved.Forward, patrol, exactSwim);
            }
            // Legacy snapshots without a checkpoint fall back to the nearby course only while in combat.
            if (saved.Aggro
                && OceanSighting.TryGetNearbyPatrolLoop(saved.Position, out patrol, true))
            {
                JormungandrDiagnostics.Event("NET_RESTORE_PATROL", "source=legacy_home center=" + patrol.Center + " radius=" + patrol.Radius);
                return InitializeCore(maximumHealth, saved.Position, saved.Forward, patrol);
            }
            return Initialize(maximumHealth, saved.Position, saved.Forward);
        }

        /// <summary>
        /// Performs the whole spawn on one GameObject. Any failure returns false through Fail or an
        /// error log, and objects created before that point are left in place. The boss only counts
        /// as ready after the shell, triggers and health exist.
        /// </summary>
        private bool InitializeCore(float maximumHealth, Vector3 position, Vector3 forward,
            OceanPatrolLoop.Course? restoredPatrol, bool exactCourse = false)
        {
            if (ready || ZoneSystem.instance == null) return false;
            var prefab = HeadScalePreview.GetBossVisualPrefab();
            if (prefab == null)
            {
                Debug.LogError("[Jormungandr/v31.34] Kein 82-Bone-AssetBundle: Boss wird NICHT ersatzweise als alter Prototyp gespawnt.");
                return false;
            }

            // Course order: restored course, then the course at the position, then a nearby
            // course. Without any of them nothing is created.
            if (restoredPatrol != null) patrol = restoredPatrol.Value;
            else if (!OceanSighting.TryGetPatrolLoop(position, out patrol)
                && !OceanSighting.TryGetNearbyPatrolLoop(position, out patrol, false))
            {
                Debug.LogError("[Jormungandr/v31.34] Kein validierter Rundkurs: Boss-Spawn abgebrochen.");
                return false;
            }
            Vector3 anchorFromCenter = position - patrol.Center; anchorFromCenter.y = 0f;
            // Re-aims the course so it starts at the spawn's angle around the centre. For example,
            // an offset of (0,0,10) gives atan2(10,0) = π/2. Offsets under about 0.03 m keep the
            // stored angle.
            if (!exactCourse && anchorFromCenter.sqrMagnitude > .001f)
                patrol.StartAngle = Mathf.Atan2(anchorFromCenter.z, anchorFromCenter.x);
            float water = ZoneSystem.instance.m_waterLevel;
            // The course centre, and so every course position, sits 1.2 below the water level.
            patrol.Center.y = water - 1.2f;
            Vector3 start = patrol.Position(0);
            initialForward = patrol.Forward(0);
            transform.position = start;
            transform.rotation = Quaternion.LookRotation(initialForward, Vector3.up);
            var root = new GameObject("Jormungandr_v31_34_AXIS_ALIGNMENT");
            // The hierarchy is root → alignment → visual instance. The alignment transform absorbs
            // the yaw and offset that fit the imported rig to the course.
            root.transform.SetParent(transform, false); alignment = root.transform;
            var instance = UnityEngine.Object.Instantiate(prefab, start, transform.rotation);
            instance.name = "Jormungandr_v31_34_ONLY_82_BONE_VISUAL"; instance.transform.SetParent(alignment, true);
            instance.transform.localPosition = Vector3.zero; instance.transform.localRotation = Quaternion.identity;
            visual = instance.transform;

            bones = new Transform[BoneCount]; localRest = new Vector3[BoneCount]; rotationRest = new Quaternion[BoneCount];
            samplePositions = new Vector3[BoneCount]; sampleRotations = new Quaternion[BoneCount]; arc = new float[BoneCount];
            Transform[] all = instance.GetComponentsInChildren<Transform>(true);
            // Bones are found by name, SPINE_000, SPINE_001 and so on. Every bone must share bone
            // 0's parent, because the rig is expected to be flat, not chained.
            for (int i = 0; i < BoneCount; i++)
            {
                string name = "SPINE_" + i.ToString("D3");
                for (int k = 0; k < all.Length; k++) if (all[k].name == name) { bones[i] = all[k]; break; }
                if (bones[i] == null || (i > 0 && bones[i].parent != bones[0].parent))
                    return Fail("Ungültiges SPINE-Rig bei " + name);
            }
            foreach (Transform t in all) if (t.name == "HEAD_CTRL") { headControl = t; break; }
            foreach (Transform t in all) if (t.name == "JAW_CTRL") { jawControl = t; break; }
            // The jaw is checked first. It must be a child of HEAD_CTRL, and HEAD_CTRL must be a
            // sibling of the spine bones.
            if (jawControl == null || jawControl.parent != headControl)
                return Fail("JAW_CTRL fehlt oder hat eine unerwartete Rig-Hierarchie");
            if (headControl == null || headControl.parent != bones[0].parent)
                return Fail("HEAD_CTRL fehlt oder hat eine unerwartete Rig-Hierarchie");
            JormungandrDiagnostics.Event("HEAD_CONTROL_BIND", "head=HEAD_CTRL reference=SPINE_000 parent=" + headControl.parent.name + " mode=sampled-rigid-delta reparent=false");

            clip = instance.GetComponentInChildren<Animation>(true);
            rendererCount = instance.GetComponentsInChildren<Renderer>(true).Length;
            postureRenderers = instance.GetComponentsInChildren<UnityEngine.SkinnedMeshRenderer>(true);
            skinnedRendererCount = postureRenderers.Length;
            var hatredSkin = instance.AddComponent<JormungandrHatredSkin>();
            hatredSkin.Initialize(this, postureRenderers);
            // Stores each skinned renderer's offscreen-update flag before anything else changes
            // it.
            originalOffscreenUpdates = new bool[postureRenderers.Length];
            for (int r = 0; r < postureRenderers.Length; r++)
                originalOffscreenUpdates[r] = postureRenderers[r].updateWhenOffscreen;
            if (skinnedRendererCount == 0 || rendererCount == 0) return Fail("Import ohne sichtbare SkinnedMeshRenderer; Spawn gestoppt");
            if (instance.GetComponentInChildren<Animator>(true) != null)
                return Fail("Animator auf dem rein animierten Swim-Rig gefunden; keine zweite Animation zugelassen");
            // Both marker children and a legacy Animation are required; an Animator anywhere
            // already failed above.
            if (clip == null || instance.transform.Find("JOR_V31_SWIM_DRIVE") == null
                || instance.transform.Find("JOR_V31_1_SWIM_WAVE") == null)
                return Fail("Nicht das verifizierte 82-Knochen-Swim-Bundle: marker/clip fehlt. Kein anderer Rig-/Animationsfallback zugelassen.");
            // The head axis runs from bone 10 to bone 0 on the horizontal plane. It must be at
            // least 0.1 long, since sqrMagnitude below 0.01 fails.
            Vector3 desiredHead = bones[0].position - bones[10].position; desiredHead.y = 0f;
            if (desiredHead.sqrMagnitude < .01f) return Fail("Kopfachse unlesbar");
            Vector3 pivot = bones[0].position;
            // Turn the visual inside its alignment root so the head axis follows the course, then
            // keep the head on its pivot just below the water line.
            float yaw = Vector3.SignedAngle(desiredHead.normalized, initialForward, Vector3.up);
            alignment.rotation = Quaternion.AngleAxis(yaw, Vector3.up) * alignment.rotation;
            // Rotating about the alignment origin moves the head, so this shift puts bone 0 back
            // on its pivot. The next line sets its height to 1.2 below water.
            alignment.position += pivot - bones[0].position;
            alignment.position += Vector3.up * (water - 1.2f - bones[0].position.y);
            // Only the first AnimationState is kept; its speed is stored so it can be restored
            // after changes.
            clip.Play(); foreach (AnimationState st in clip) { swimClipState = st; previousSwimClipSpeed = st.speed; break; }
            // Sampling the playing clip poses the rig before the rest positions, rotations and arc
            // lengths are read from it.
            clip.Sample(); headControlLocalRest = headControl.localPosition;
            headControlRotationRest = headControl.localRotation; jawControlRotationRest = jawControl.localRotation;
            for (int i = 0; i < BoneCount; i++)
            {
                localRest[i] = bones[i].localPosition; rotationRest[i] = bones[i].localRotation;
                // arc[i] is the cumulative spine length from the head to bone i.
                if (i > 0) arc[i] = arc[i - 1] + Vector3.Distance(bones[i - 1].position, bones[i].position);
            }
            // The total spine length must fall between 300 and 520.
            if (arc[81] < 300f || arc[81] > 520f) return Fail("Wirbelsaeulenlaenge unplausibel: " + arc[81].ToString("F1"));
            shell = new JormungandrSolidShell();
            if (!shell.Measure(visual, bones)) return Fail("Die echte Mesh-Oberflaeche konnte nicht ausreichend vermessen werden");
            // Records the head bone's offset from the root and from the course start, taken in the
            // aligned rest pose.
            headGuideLocal = transform.InverseTransformPoint(bones[0].position);
            headGuideOffset = bones[0].position - patrol.Position(0);

            // Remove any importer collider/rigidbody; the interaction shell owns collision explicitly.
            foreach (Collider c in instance.GetComponentsInChildren<Collider>(true))
            {
                // Destroy in Unity takes effect at the end of the frame, so disabling first takes
                // each imported collider out of physics at once. The counters feed the init
                // diagnostics.
                c.enabled = false; importedRemovedColliders++;
                UnityEngine.Object.Destroy(c);
            }
            foreach (Rigidbody rb in instance.GetComponentsInChildren<Rigidbody>(true))
            {
                rb.isKinematic = true; rb.useGravity = false;
                importedRemovedBodies++;
                UnityEngine.Object.Destroy(rb);
            }
            foreach (AudioSource source in instance.GetComponentsInChildren<AudioSource>(true))
            {
                source.Stop(); source.enabled = false;
                importedRemovedAudio++;
                UnityEngine.Object.Destroy(source);
            }
            var colliderObject = new GameObject("Jormungandr_v31_34_SINGLE_SOLID_BODY");
            colliderObject.transform.SetParent(transform, false); colliderRoot = colliderObject.transform;
            // Unity/PhysX: one explicitly kinematic parent lets all non-overlapping child shapes form
            // one compound.
            Rigidbody bodyOwner = colliderObject.AddComponent<Rigidbody>();
            bodyOwner.isKinematic = true;
            bodyOwner.useGravity = false;
            bodyOwner.interpolation = RigidbodyInterpolation.None;
            // Order matters: the rune surfaces must exist before EnableBodyDamage receives them,
            // and physics is partitioned only after every shape is built.
            shell.Build(colliderRoot, bones, arc, gameObject.layer);
            shell.FitHeadDetails(colliderRoot, visual, bones, headControl, jawControl, gameObject.layer);
            runeSurfaces = new JormungandrRuneSurfaces(this, colliderRoot);
            shell.EnableBodyDamage(this, runeSurfaces);
            shell.PartitionPhysics(colliderRoot, this);
            // One trigger covers every second bone: 0, 2, …, 80. The last one spans bone 80 to 81,
            // because next is clamped to 81.
            hitTriggers = new CapsuleCollider[41];
            for (int i = 0; i < hitTriggers.Length; i++)
            {
                int bone = i * 2; int next = Mathf.Min(81, bone + 2);
                float length = Mathf.Max(.5f, arc[next] - arc[bone]);
                var probe = new GameObject("Jormungandr_HitTrigger_" + bone.ToString("D3"));
                probe.transform.SetParent(colliderRoot, false); probe.layer = gameObject.layer;
                // direction 2 lays the capsule along the local Z axis.
                var cc = probe.AddComponent<CapsuleCollider>(); cc.isTrigger = true; cc.direction = 2;
                cc.radius = Mathf.Max(shell.Width(bone), shell.Top(bone)) * .8f;
                // Height is the bone span plus both caps, and always at least the capsule diameter
                // plus 0.1. A span of 8 with radius 3 gives 14.
                cc.height = Mathf.Max(2f * cc.radius + .1f, length + 2f * cc.radius);
                probe.AddComponent<JormungandrBoneHitbox>().Initialize(this, bone); hitTriggers[i] = cc;
            }
            // Health events are subscribed before combat is added, so damage during setup is
            // routed through OnDamaged and OnDied.
            SharedHealth = new SerpentHealthPool(maximumHealth) { RequiresAchtzaehne = true };
            SharedHealth.Damaged += OnDamaged; SharedHealth.Died += OnDied;
            scaleVeins = new JormungandrScaleVeins(this, colliderRoot);
            rangedBlobs = new JormRangedBlobs(this, colliderRoot);
            rider = gameObject.AddComponent<JormungandrRider>(); rider.Initialize(this);
            targeting = new JormungandrTargeting(this);
            // ready is set before the combat controller is added and initialized.
            ready = true;
            combat = gameObject.AddComponent<JormungandrCombatController>();
            combat.Initialize(this);
            // Schedules a rig audit two frames after spawn.
            rigAuditPending = true; rigAuditFrame = Time.frameCount + 2;
            RefreshGeometry();
            ScaleArt = GetComponent<JormungandrClimbAnchors>();
            ScaleArt?.InitializeScaleArt();
            RefreshPhysicalContacts();
            JormungandrDiagnostics.Event("BOSS_INIT",
                "rigBones=82 renderers=" + skinnedRendererCount + " torsoSolids=" + shell.Pieces.Length + " skullEnvelopes=" + shell.HeadEnvelopeCount + " exactHeadSkin=" + shell.ExactHeadSkin + " joints=" + shell.Joints.Length + " neckBridge=" + (shell.NeckBridge != null ? 1 : 0) + " hitTriggers=" + hitTriggers.Length
                + " importedCollidersRemoved=" + importedRemovedColliders + " importedBodiesRemoved=" + importedRemovedBodies + " importedAudioRemoved=" + importedRemovedAudio);
            Debug.Log("[Jormungandr/v31.34 NEW BOSS] ONE imported 82-bone rig, " + skinnedRendererCount + " skinned renderers, "
                + hitTriggers.Length + " nonblocking hit triggers, " + shell.Pieces.Length + " BODY SOLIDS + "
                + shell.HeadEnvelopeCount + " LEGACY HEAD ENVELOPES + " + shell.Joints.Length
                + " overlapping solid joints; source-derived closed head/neck skin=" + shell.ExactHeadSkin + "; mesh vertex fit=" + shell.MeasuredBones
                + "/82 bones; fit=" + (shell.UsedSourceProfile ? "VERIFIED_SOURCE_GLBFIT" : "LIVE_BAKED_VERTICES") + "; imported removal: colliders=" + importedRemovedColliders
                + ", rigidbodies=" + importedRemovedBodies + ", audio=" + importedRemovedAudio + ". No retired boss objects.");
            return true;
        }

        /// <summary>
        /// Uses the largest of the three skin extents at a fractional spine index. Negative indices
        /// address the head profile.
        /// </summary>
        internal float TargetSkinRadius(float index)
        {
            return Mathf.Max(SkinWidth(index), Mathf.Max(SkinHeight(index), SkinBottom(index)));
        }
        private float SkinWidth(float index)
        {
            if (shell != null)
                return index < 0 ? shell.HeadWidth(-index * 5f) : shell.Width(index);
            return Radius(Mathf.FloorToInt(index));
        }
        private float SkinHeight(float index)
        {
            if (shell != null)
                return index < 0 ? shell.HeadTop(-index * 5f) : shell.Top(index);
            return Radius(Mathf.FloorToInt(index));
        }
        private float SkinBottom(float index)
        {
            if (shell != null)
                return index < 0 ? shell.HeadBottom(-index * 5f) : shell.Bottom(index);
            return Radius(Mathf.FloorToInt(index));
        }

        /// <summary>
        /// Clears ready and returns false, so callers can write return Fail(...).
        /// </summary>
        private bool Fail(string reason)
        { Debug.LogError("[Jormungandr/v31.34] Boss-Initialisierung fehlgeschlagen: " + reason); ready = false; JormungandrDiagnostics.Event("BOSS_INIT_FAILURE", reason); return false; }
        /// <summary>
        /// Tapers from 5.8 at bone 0 to 0.65 at bone 81 on the eased fraction (bone/81)^1.15.
        /// Out-of-range bones are clamped to the ends.
        /// </summary>
        public static float Radius(int bone) { float f = Mathf.Clamp01(bone / 81f); return Mathf.Lerp(5.8f, .65f, Mathf.Pow(f, 1.15f)); }

        private void OnDamaged(float current, float maximum)
        {
            // The pain roar plays only when strikeNumber is a multiple of 4: 0, 4, 8 and so on.
            if (strikeNumber % 4L == 0L) JormungandrAudio.Emit("roar_pain", Point(0), .6f, 1f);
            Emotes.Lock();
            // Any damage turns the boss aggressive, which also blanks StableSwimCheckpoint.
            aggro = true;
            JormungandrDiagnostics.Event("DAMAGE", "health=" + current.ToString("F2") + " maximum=" + maximum.ToString("F2") + " strike=" + strikeNumber);
            Debug.Log("[Jormungandr/v31.34 HP] " + current.ToString("F0") + "/" + maximum.ToString("F0"));
        }

        /// <summary>
        /// Collects the IDs of living players inside the combat arena when the boss dies. The list
        /// is cleared first and stays empty when the death animation is skipped, outside a regular
        /// encounter, or when this instance cannot simulate.
        /// </summary>
        private void CaptureRagnarokDialogPlayers()
        {
            ragnarokDialogPlayers.Clear();
            if (skipDeathAnimation || Plugin.Instance?.RegularEncounter != true || !JormungandrNetworkSession.CanSimulate)
                return;
            // Scans local players only when no fresh party list exists. Party peers and the local
            // player are added in every case.
            if (!JormungandrNetworkSession.HasFreshParty)
            {
                foreach (Player p in Player.GetAllPlayers())
                    if (p && p.GetHealth() > 0f && p.GetPlayerID() != 0L
                        && IsInsideCombatArena(p.transform.position, true))
                        ragnarokDialogPlayers.Add(p.GetPlayerID());
            }
            foreach (KeyValuePair<long, Vector3> peer in JormungandrNetworkSession.LivingParty)
                if (peer.Key != 0L && IsInsideCombatArena(peer.Value, true)) ragnarokDialogPlayers.Add(peer.Key);
            Player local = Player.m_localPlayer;
            if (local && local.GetHealth() > 0f && local.GetPlayerID() != 0L && IsInsideCombatArena(local.transform.position, true))
                ragnarokDialogPlayers.Add(local.GetPlayerID());
        }
        /// <summary>
        /// The local player records the event directly; every other ID is sent over the co-op
        /// runtime. The list is cleared afterwards.
        /// </summary>
        private void RecordRagnarokDialogPlayers()
        {
            foreach (long playerId in ragnarokDialogPlayers)
            {
                Player local = Player.m_localPlayer;
                if (local && local.GetPlayerID() == playerId) JormungandrWandererEvents.Record(local, Emotes.SeaHatred);
                else JormungandrCoopRuntime.SendRagnarokKnowledge(playerId, Emotes.SeaHatred);
            }
            ragnarokDialogPlayers.Clear();
        }
        private int DeathRewardFlags =>
            JormungandrLifecycleRules.DeathRewardFlags(Emotes.SeaHatred, skipDeathAnimation);
        /// <summary>
        /// Saves a pending reward at the head's bite muzzle under a new 32-character token. The
        /// path is remembered only if saving succeeded, so a failed save leaves deathRewardPath
        /// unchanged.
        /// </summary>
        internal bool PrepareDeathReward(string path)
        {
            deathScaleLoot = Emotes.ScaleLoot;
            deathRewardToken = Guid.NewGuid().ToString("N");
            if (!Plugin.SavePendingReward(path, BiteMuzzle(bones[0]), deathRewardToken, DeathRewardFlags, deathScaleLoot, 0d))
                return false;
            deathRewardPath = path;
            JormungandrDiagnostics.Event("RAGNAROK_REWARD_PENDING", "stored=true"); // no destination detail
            return true;
        }

        /// <summary>
        /// Runs the death steps in order: audio, stopping tests, the arena snapshot, freezing the
        /// swim clip and storing every bone's world pose for the posed corpse. Body contacts are
        /// then enabled, hit triggers disabled and the rider enabled. Died fires last, so its
        /// subscribers see the finished state.
        /// </summary>
        private void OnDied()
        {
            JormungandrAudio.Emit("boss_death", Point(0), 1f, 1f);
            if (combat != null) combat.StopTests("boss_dead");
            // deathStart marks the start of the sequence that the diagnostic below gives as 14
            // long.
            deathStart = Time.time; CaptureRagnarokDialogPlayers();
            if (swimClipState != null) swimClipState.speed = 0f; // corpse is posed, not ragdolled
            deathPositions = new Vector3[BoneCount]; deathRotations = new Quaternion[BoneCount];
            deathForward = SavedHeadForward;
            for (int i = 0; i < BoneCount; i++) { deathPositions[i] = bones[i].position; deathRotations[i] = bones[i].rotation; }
            JormungandrRagnarok.SilenceBattleMusic();
            JormungandrDiagnostics.Event("BOSS_DEATH", "swimDistance=" + travelled.ToString("F2") + " hp=" + (SharedHealth != null ? SharedHealth.Current.ToString("F2") : "none"));
            // emerging is cleared before body contacts are restored.
            emerging = false; SetBodyContacts(true);
            if (hitTriggers != null) foreach (CapsuleCollider trigger in hitTriggers)
                    if (trigger) trigger.enabled = false;
            if (rider != null) rider.enabled = true;
            scaleVeins?.Hide(); runeSurfaces?.HideForDeath(); ScaleArt?.SetScissorArt(0, 0f); ScaleArt?.SetWoundArt(0, -1);
            JormungandrDiagnostics.Event("BOSS_DEATH_SEQUENCE", "duration=14");
            Died?.Invoke();
        }
    }
}
