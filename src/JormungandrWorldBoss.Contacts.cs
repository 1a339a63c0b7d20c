/*
 * Restores a saved encounter, runs the spawn emergence window and drives the serpent's per-frame
 * simulation and contact handling. Update runs only on the authoritative side: it waits out death
 * or emergence, throttles speed from shallow-water probes, then moves the root along a dive
 * override, a combat route or the patrol loop by swim-time distance. FixedUpdate refreshes
 * geometry and colliders, then pushes the local player and owned boats out of the body.
 * FindAttackContact, the escape searches and the capsule-cast path check share the
 * attackContactHits buffer, so each query overwrites the previous one's results. LateUpdate
 * refreshes the rendered pose on both replicas and the authority.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Jotunn.Extensions;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrWorldBoss : MonoBehaviour
    {
        /// <summary>
        /// Returns the factor applied to the restored health, so the caller can rescale related
        /// values. For example, a save with maximum 47000 and current 23500, with the solo setting
        /// at 57400, gives scale ≈1.2213, current 28700 and maximum 57400; any other pair returns
        /// 1.
        /// </summary>
        public float RestoreEncounter(Vector3 position, Vector3 forward, float current, float maximum, bool stableSwim = false, float savedSwimSeconds = 0f, float savedPhase = 0f)
        {
            // Without a built rig nothing is restored, and 1 tells the caller no rescale happened.
            if (!ready)
            {
                return 1f;
            }
            float scale = 1f;
            // Exact float equality: only this one saved maximum and this one configured value
            // trigger the rescale.
            if (maximum == 47000f && Plugin.SoloEncounterHealth?.Value == 57400f)
            {
                scale = 57400f / maximum;
                current *= scale;
                maximum = 57400f;
            }
            SharedHealth.RestoreHealth(current, maximum);
            JormungandrDiagnostics.Event(
                "BOSS_RESTORE",
                "health=" + current.ToString("F2") +
                " max=" + maximum.ToString("F2") + " position=" + position);
            // A saved swim phase is honoured only when the saved root matches the patrol
            // checkpoint; otherwise the patrol restarts at the restored position's angle.
            stableSwim = stableSwim &&
                EncounterPatrolCheckpoint.MatchesSwimRoot(
                    patrol, position, forward);
            Vector3 toHead = position - patrol.Center;
            toHead.y = 0f;
            // The squared-length guard skips Atan2 when the saved position sits on the patrol
            // centre, leaving the previous StartAngle in place.
            if (!stableSwim && toHead.sqrMagnitude > 0.01f)
            {
                patrol.StartAngle = Mathf.Atan2(toHead.z, toHead.x);
            }
            // headGuideOffset is rotated by the turn from the old heading to the new patrol
            // heading so it keeps the same relation to the body; initialForward is updated
            // afterwards so the next restore turns from this heading.
            Vector3 expectedForward = patrol.Forward(0f);
            headGuideOffset = Quaternion.FromToRotation(
                initialForward, expectedForward) * headGuideOffset;
            transform.position = patrol.Position(0f);
            transform.rotation = Quaternion.LookRotation(
                expectedForward, Vector3.up);
            initialForward = expectedForward;
            // The transform was just placed at patrol distance 0, so travelled must restart at 0
            // to match it.
            travelled = 0f;
            // Without a stable swim, swimSeconds restarts at 0, so DistanceAt replays its
            // acceleration ramp from standstill.
            swimSeconds = stableSwim ? savedSwimSeconds : 0f;
            if (stableSwim && swimClipState != null)
            {
                swimClipState.normalizedTime = savedPhase;
                JormungandrDiagnostics.Event(
                    "NET_RESTORE_SWIM", "root=" + transform.position +
                    " seconds=" + swimSeconds + " phase=" + savedPhase);
            }
            // Route, trail, pursuit and emergence state are cleared so the next Update starts in
            // plain patrol and does not follow pre-restore waypoints.
            combatRoute.Clear();
            swimTrail.Clear();
            pursuitSpeed = 0f;
            CombatRouteNearPass = CombatRouteTurning = false;
            emerging = false;
            // Colliders are rebuilt now so contact queries before the next FixedUpdate already see
            // the moved body.
            RefreshGeometry();
            RefreshPhysicalContacts();
            return scale;
        }

        public void RestoreAggro(bool savedAggro)
        {
            aggro = savedAggro;
        }

        public void BeginSpawnEmergence()
        {
            // The roar is emitted before the ready check, so it plays even when emergence cannot
            // start.
            JormungandrAudio.Emit("roar_call", Point(0f), 0.55f, 1f);
            if (!ready)
            {
                return;
            }
            // Update compares Time.time against this start and holds all motion for 15 seconds;
            // body contacts stay off until then.
            emergenceStart = Time.time;
            JormungandrDiagnostics.Event(
                "EMERGENCE_BEGIN", "headSeconds=" + 7f +
                " tailDelay=" + 8f);
            emerging = true;
            SetBodyContacts(false);
            Debug.Log("[Jormungandr/v31.34 EMERGENCE] 82 bones ascend over 15 seconds; only original 82-bone swim wave.");
        }

        /// <summary>
        /// Collider enabled flags are written only when they differ. Turning contacts off also
        /// disables crest supports, but turning them on does not re-enable them here.
        /// </summary>
        private void SetBodyContacts(bool active)
        {
            if (hitTriggers != null)
            {
                foreach (CapsuleCollider collider in hitTriggers)
                {
                    if (collider != null && collider.enabled != active)
                    {
                        collider.enabled = active;
                    }
                }
            }
            shell?.SetEnabled(active);
            if (!active)
            {
                combat?.DisableCrestSupports();
            }
        }

        internal bool IsSolidSkin(Collider collider)
        {
            // A shell is required even for crest-support or scale-vein colliders; with no shell
            // nothing counts as solid skin.
            return collider != null && shell != null &&
                (shell.IsOurSolidCollider(collider) ||
                 (combat?.IsCrestSupport(collider) ?? false) ||
                 (scaleVeins?.OwnsCollider(collider) ?? false));
        }

        internal bool CanCarryRider(Collider collider)
        {
            if (collider == null || !collider.enabled || !IsSolidSkin(collider))
            {
                return false;
            }
            // The surface detail name is preferred over the collider name; jaw parts and any name
            // containing TOOTH, TEETH or FANG, in any case, cannot carry a rider.
            bool detail = TryGetSurfaceDetailName(collider, out var candidate);
            string partName = detail ? candidate : collider.name;
            return !JormungandrHeadSurface.IsJawPart(partName) &&
                partName.IndexOf("TOOTH", StringComparison.OrdinalIgnoreCase) < 0 &&
                partName.IndexOf("TEETH", StringComparison.OrdinalIgnoreCase) < 0 &&
                partName.IndexOf("FANG", StringComparison.OrdinalIgnoreCase) < 0;
        }

        internal bool TryGetPhysicalSection(Collider collider, out int bone, out bool head)
        {
            bone = 0;
            // Scale-vein sections are checked first and never count as head. A crest support
            // counts as head with bone left at 0; only then is the shell asked.
            if (scaleVeins?.TryGetPhysicalSection(collider, out bone) == true)
            {
                head = false;
                return true;
            }
            head = collider != null && (combat?.IsCrestSupport(collider) ?? false);
            return head || (shell != null && shell.TryGetPhysicalSection(collider, out bone, out head));
        }

        internal bool IsPhysicalDetail(Collider collider)
        {
            return shell != null && shell.IsSurfaceDetail(collider);
        }

        internal bool TryGetSurfaceDetailName(Collider collider, out string? part)
        {
            part = null;
            return shell != null && shell.TryGetSurfaceDetailName(collider, out part);
        }

        /// <summary>
        /// Distance travelled after a given swim time: t²/4 while accelerating for the first 6 s,
        /// then 3 m/s linearly. Both branches give 9 m at t = 6, and the speed t/2 reaches 3 there,
        /// so position and speed are continuous. For example, t = 2 gives 1 m and t = 10 gives 21
        /// m; negative times clamp to 0.
        /// </summary>
        private static float DistanceAt(float seconds)
        {
            seconds = Mathf.Max(0f, seconds);
            return seconds < 6f
                ? 3f * seconds * seconds / 12f
                : 3f * (seconds - 3f);
        }

        private void Update()
        {
            if (!ready || SharedHealth == null || MotionFirstFramePending)
            {
                return;
            }
            // Replicas and sessions without remote simulation never move the body here; they only
            // render it in LateUpdate.
            if (JormungandrNetworkSession.IsReplica ||
                JormungandrNetworkSession.RemoteSimulationUnavailable)
            {
                return;
            }
            if (SharedHealth.Dead)
            {
                // After death the body waits 14 s for the death animation, or no time at all when
                // it is skipped. The pending reward is saved before Ragnarok begins. Setting
                // deathStart to -1 stops this branch from repeating before Destroy takes effect.
                if (deathStart >= 0f && (skipDeathAnimation ||
                    Time.time - deathStart >= 14f))
                {
                    RefreshGeometry();
                    Vector3 burst = BiteMuzzle(bones[0]);
                    if (deathRewardPath != null)
                    {
                        Plugin.SavePendingReward(
                            deathRewardPath, burst, deathRewardToken, DeathRewardFlags,
                            deathScaleLoot, 0d);
                    }
                    JormungandrRagnarok.Begin(
                        burst, deathRewardPath, deathRewardToken, DeathRewardFlags,
                        skipDeathAnimation,
                        deathRewardToken == null ? Emotes.ScaleLoot : deathScaleLoot, 0,
                        Emotes.SeaHatred, false);
                    if (JormungandrRagnarok.Active != null)
                    {
                        RecordRagnarokDialogPlayers();
                    }
                    deathStart = -1f;
                    Destroy(gameObject);
                }
                return;
            }
            // During the 15 s emergence window Update returns before any safety probe, combat or
            // motion runs.
            if (emerging)
            {
                if (Time.time - emergenceStart < 15f)
                {
                    return;
                }
                emerging = false;
                JormungandrDiagnostics.Event("EMERGENCE_END", "physics=enabled");
                // The embedded local player is resolved before physics returns, so a player
                // standing inside the body is handled before the colliders enable around them.
                ResolveEmbeddedLocalPlayer();
                SetBodyContacts(true);
                Debug.Log("[Jormungandr/v31.34 EMERGENCE] COMPLETE: sealed full-body physics enabled, patrol begins.");
            }
            rangedBlobs?.Tick();
            // Every 2 s the patrol is probed 200 m ahead of travelled. The first confirmed danger
            // depth maps to speed: none found gives 1, up to 50 gives 0 (a stop), up to 110 gives
            // 0.2, otherwise 0.65. For example, 80 gives 0.2. Without a ZoneSystem the water level
            // falls back to patrol centre height plus 1.2.
            if (Time.time >= nextSafety)
            {
                nextSafety = Time.time + 2f;
                float depth = OceanPatrolLoop.FirstConfirmedDanger(
                    patrol, travelled, 200f,
                    ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : patrol.Center.y + 1.2f);
                speedFactor = float.IsInfinity(depth) ? 1f
                    : depth <= 50f ? 0f
                    : depth <= 110f ? 0.2f : 0.65f;
                if (speedFactor < 1f)
                {
                    Debug.LogWarning("[Jormungandr/v31.34 LOOP] Confirmed shallow water " + depth.ToString("F0") + "m ahead; speedFactor=" + speedFactor);
                }
            }
            // Renderers keep updating offscreen during stagger or any posture other than the named
            // one.
            SetPostureBounds(combat != null && (combat.StaggerActive || combat.PostureName != "Keine"));
            bool posturePause = combat != null && combat.PausePatrol;
            ProbeCombatContact(posturePause);
            if (swimClipState != null)
            {
                // The swim clip freezes during a posture pause and otherwise runs at its stored
                // speed times the combat clock rate.
                swimClipState.speed = posturePause ? 0f : previousSwimClipSpeed * JormungandrCombatClock.Rate;
            }
            // The pause change is logged only on transitions, not every frame.
            if (posturePause != swimClipFrozen)
            {
                swimClipFrozen = posturePause;
                JormungandrDiagnostics.Event("POSTURE_PATROL", "paused=" + posturePause.ToString() + " distance=" + travelled.ToString("F2"));
            }
            bool observeMotion = JormungandrDiagnostics.Advanced(JormungandrDiagnostics.CaptureOption.MotionJumps);
            Vector3 frameStart = transform.position;
            string motionRoute = observeMotion ? DiagnosticMotionRoute : "";
            // A water rescue takes over the whole frame; no steering, swim time or patrol
            // placement happens.
            if (MoveWaterRescue(posturePause))
            {
                ObserveMotion(frameStart, "WaterRescue", motionRoute);
                return;
            }
            // Steering is re-evaluated every 2.5 s, and only while no pause, dive rejoin or combat
            // route is active.
            if (!posturePause && !DiveRejoinPending &&
                !CombatRouteActive && Time.time >= nextSteering)
            {
                nextSteering = Time.time + 2.5f;
                Player? steeringTargetPlayer = combat?.SteeringTarget;
                if (steeringTargetPlayer != null)
                {
                    StartCombatRoute(steeringTargetPlayer, false);
                }
            }
            float previousSwimSeconds = swimSeconds;
            if (!posturePause)
            {
                // Swim time advances by frame time scaled by the combat clock, the posture travel
                // scale and a doubling in rage; it stands still during a pause.
                swimSeconds += Mathf.Max(0f, Time.deltaTime) * JormungandrCombatClock.Rate * (float)(combat?.PostureTravelScale ?? 1.0) * (combat?.Rage == true ? 2f : 1f);
            }
            bool diveMotion = false;
            // A dive override sets travelled directly and discards any combat route, so both
            // motions cannot compete.
            if (combat?.Dive != null && combat.Dive.OverrideRoute(out float diveTravelled))
            {
                if (CombatRouteActive)
                {
                    combatRoute.Clear();
                    swimTrail.Clear();
                }
                travelled = diveTravelled;
                diveMotion = true;
            }
            else
            {
                // An active combat route moves the body itself and returns before patrol
                // placement; while paused it stays in place.
                if (CombatRouteActive)
                {
                    if (!posturePause)
                    {
                        MoveCombatRoute();
                    }
                    ObserveMotion(frameStart, "CombatRoute", motionRoute);
                    return;
                }
                // Distance added is the DistanceAt difference between old and new swim times. For
                // example, 10.0 to 10.1 s adds 0.3 m, or 0.06 m at speedFactor 0.2. When
                // speedFactor is 0 swim time still grows, so the acceleration ramp is not replayed
                // once the water deepens.
                travelled += Mathf.Max(0f, DistanceAt(swimSeconds) - DistanceAt(previousSwimSeconds)) * speedFactor * (DiveRejoinPending ? 1f : combat?.RangedCruiseScale ?? 1f);
            }
            Vector3 forward = patrol.Forward(travelled);
            transform.position = patrol.Position(travelled);
            transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
            // The swim trail is fed from patrol motion unless the dive holds its own route; a jump
            // phase clears it instead.
            if (combat?.Dive?.HoldsLiveRoute != true)
            {
                if (combat?.Dive?.Phase == JormDivePhase.Jump)
                {
                    swimTrail.Clear();
                }
                else
                {
                    RecordSwimTrail(transform.position);
                }
            }
            ObserveMotion(frameStart, diveMotion ? "DiveOverride" : "Patrol", motionRoute);
        }

        /// <summary>
        /// Acts only on a change of state; when inactive, each renderer returns to its own stored
        /// flag, which relies on originalOffscreenUpdates being parallel to postureRenderers.
        /// </summary>
        private void SetPostureBounds(bool active)
        {
            if (active == postureBoundsActive || postureRenderers == null)
            {
                return;
            }
            postureBoundsActive = active;
            for (int i = 0; i < postureRenderers.Length; i++)
            {
                if (postureRenderers[i] != null)
                {
                    postureRenderers[i].updateWhenOffscreen = active || originalOffscreenUpdates[i];
                }
            }
        }

        private void FixedUpdate()
        {
            using JormungandrDiagnostics.TimingScope timing = JormungandrDiagnostics.Measure(JormPerformanceStage.BossPhysics);
            // Unlike Update, this runs on replicas too, so the local player is pushed out of the
            // body on every peer.
            if (!ready || SharedHealth == null ||
                JormungandrNetworkSession.RemoteSimulationUnavailable)
            {
                return;
            }
            RefreshGeometry();
            RefreshPhysicalContacts();
            // A dead body still refreshes its colliders but no longer pushes anything out.
            if (SharedHealth.Dead)
            {
                return;
            }
            if (combat?.AlignCrest() == true)
            {
                // Colliders moved by crest alignment are synced so the overlap queries below see
                // their new poses.
                Physics.SyncTransforms();
            }
            ResolveAttackOverlap();
        }

        private void ResolveBoatContact()
        {
            // The owned-ship cache is rebuilt every 2 s: ships within 520 m horizontally of body
            // point 35 (270400 = 520²), each with all its child colliders.
            if (Time.time >= nextShipContacts)
            {
                nextShipContacts = Time.time + 2f;
                contactShips.Clear();
                foreach (IMonoUpdater item in Ship.Instances)
                {
                    // The cast treats every Ship.Instances entry as a Ship.
                    Ship ship = (Ship)item;
                    if (ship != null && ship.IsOwner() && Vector3.ProjectOnPlane(
                        ship.transform.position - Point(35f), Vector3.up).sqrMagnitude < 270400f)
                    {
                        contactShips[ship] = ship.GetComponentsInChildren<Collider>();
                    }
                }
            }
            foreach (KeyValuePair<Ship, Collider[]> entry in contactShips)
            {
                Ship ship = entry.Key;
                if (ship == null || !ship.IsOwner())
                {
                    continue;
                }
                Rigidbody body = ship.GetComponent<Rigidbody>();
                if (body == null || body.isKinematic)
                {
                    continue;
                }
                float nearest = float.PositiveInfinity;
                // Every third bone is sampled; ships more than 80 m horizontally (6400 = 80²) from
                // all sampled bones are skipped.
                for (int i = 0; i < BoneCount; i += 3)
                {
                    nearest = Mathf.Min(nearest, Vector3.ProjectOnPlane(
                        body.position - Point(i), Vector3.up).sqrMagnitude);
                }
                if (nearest > 6400f)
                {
                    continue;
                }
                Vector3 correction = Vector3.zero;
                float worst = 0.08f;
                foreach (Collider boat in entry.Value)
                {
                    // Only enabled, non-trigger colliders on the ship's own body are tested, and
                    // non-convex mesh colliders are excluded.
                    if (boat == null || !boat.enabled || boat.isTrigger ||
                        boat.attachedRigidbody != body ||
                        (boat is MeshCollider mesh && !mesh.convex))
                    {
                        continue;
                    }
                    Bounds volume = boat.bounds;
                    int hitCount = Physics.OverlapBoxNonAlloc(
                        volume.center, volume.extents, attackContactHits,
                        Quaternion.identity, -1, QueryTriggerInteraction.Ignore);
                    for (int h = 0; h < hitCount; h++)
                    {
                        Collider skin = attackContactHits[h];
                        // The deepest penetration beyond 0.08, starting from that floor, wins. Its
                        // push is flattened to the horizontal, so boats are slid sideways rather
                        // than lifted, and capped at 0.6 m per physics step.
                        if (!IsSolidSkin(skin) || !BlocksAttackEscapeHull(boat, skin) ||
                            !Physics.ComputePenetration(
                            boat, boat.transform.position, boat.transform.rotation,
                            skin, skin.transform.position, skin.transform.rotation,
                            out Vector3 awayFromSkin, out float depth) || depth <= worst)
                        {
                            continue;
                        }
                        Vector3 shove = Vector3.ProjectOnPlane(awayFromSkin, Vector3.up);
                        if (shove.sqrMagnitude >= ContactSkin)
                        {
                            worst = depth;
                            correction = shove.normalized *
                                Mathf.Min(0.6f, depth + ContactSkin);
                        }
                    }
                }
                if (correction.sqrMagnitude < 0.0001f)
                {
                    continue;
                }
                body.position += correction;
                // Only the velocity component heading back into the body is removed; outward and
                // sideways motion is kept.
                float closing = Vector3.Dot(body.linearVelocity, correction.normalized);
                if (closing < 0f)
                {
                    body.linearVelocity -= correction.normalized * closing;
                }
                // The log timer is shared with the player release log below, so the two throttle
                // each other.
                if (Time.time >= nextAttackReleaseLog)
                {
                    nextAttackReleaseLog = Time.time + 0.5f;
                    JormungandrDiagnostics.Event(
                        "BOAT_CONTACT_RELEASE",
                        "depth=" + worst.ToString() + " correction=" + correction);
                }
            }
        }

        /// <summary>
        /// Both the layer matrix and per-pair ignores are honoured, so the boat is only pushed by
        /// skin it can actually collide with.
        /// </summary>
        private static bool BlocksAttackEscapeHull(Collider hull, Collider skin)
        {
            return !Physics.GetIgnoreLayerCollision(hull.gameObject.layer,
                       skin.gameObject.layer) &&
                   !Physics.GetIgnoreCollision(hull, skin);
        }

        /// <summary>
        /// Pushes the local player out of the serpent. The deepest body overlap is found first; the
        /// player escapes through the mouth, by stepping along contact normals, or by a deep
        /// search. The chosen move is applied only along a capsule path clear of non-body
        /// obstacles, and a minimum outward velocity is then added.
        /// </summary>
        private void ResolveAttackOverlap()
        {
            Player target = Player.m_localPlayer;
            using JormungandrDiagnostics.TimingScope timing = JormungandrDiagnostics.Measure(JormPerformanceStage.ContactEscape);
            if (combat == null || shell == null || target == null ||
                target.GetHealth() <= 0f || target.IsDebugFlying())
            {
                return;
            }
            ResolveBoatContact();
            JormBodyResource attackSections = combat.AttackContactSections;
            // The bite owns the target while engaged with the jaw open at least 4 degrees or a
            // bite running.
            bool biteOwnsTarget = combat.State == JormCombatState.Engaged &&
                (combat.JawOpenDegrees >= 4f || combat.BiteInProgress);
            // Players more than 110 m from the body (12100 = 110²) are ignored; boats were already
            // handled above.
            if (TargetBodyDistanceSquared(target) > 12100f)
            {
                return;
            }
            if (!target.TryGetComponent<Rigidbody>(out Rigidbody rigidbody) ||
                rigidbody.isKinematic ||
                !target.TryGetComponent<CapsuleCollider>(out CapsuleCollider capsule) ||
                !capsule.enabled)
            {
                return;
            }
            FindAttackContact(capsule, Vector3.zero,
                out Vector3 normal, out float depth, out bool obstructed, out int bone);
            Vector3 contactCenter = capsule.bounds.center;
            bool mouthExit = false;
            Vector3 mouthCorrection = Vector3.zero;
            bool riderHeadSupport = rider?.HasHeadSupport(target) ?? false;
            // A mouth escape is tried only when the head is involved, the player is deep or not
            // standing on head support, and within 38 m of the head bone.
            if ((biteOwnsTarget || (attackSections & JormBodyResource.Head) != 0) &&
                (depth >= DeepAttackOverlap || !riderHeadSupport) &&
                (contactCenter - bones[0].position).sqrMagnitude <= 38f * 38f)
            {
                mouthExit = shell.TryMouthEscape(bones[0].position, contactCenter,
                    out mouthCorrection, biteOwnsTarget && !riderHeadSupport);
            }
            // A rider standing on the body tolerates 0.55 of overlap; without a mouth exit,
            // shallower overlap is left alone.
            float requiredDepth = rider?.HasRiderSupport == true
                ? 0.55f
                : DeepAttackOverlap;
            if (!mouthExit && depth < requiredDepth)
            {
                return;
            }
            Vector3 correction = Vector3.zero;
            Vector3 pushDirection = mouthExit ? mouthCorrection : normal;
            // Three mouth directions are tried: the shell's suggestion, that suggestion mirrored
            // across the head's lateral axis, and head-forward tilted slightly down. The first
            // that succeeds sets correction. If all fail, only the push direction may switch to
            // the top exit, and correction stays zero.
            if (mouthExit)
            {
                Vector3 lateral = Vector3.Cross(shell.HeadUp, shell.HeadForward).normalized;
                Vector3 fanExit = Vector3.Reflect(pushDirection, lateral);
                Vector3 topExit = (shell.HeadForward - shell.HeadUp * 0.15f).normalized;
                if (!obstructed && (TryFindMouthExit(capsule, contactCenter,
                        pushDirection, out correction) ||
                    TryFindMouthExit(capsule, contactCenter, fanExit,
                        out correction) ||
                    TryFindMouthExit(capsule, contactCenter, topExit, out correction)))
                {
                    pushDirection = correction.normalized;
                }
                else if (AttackEscapePathIsClear(capsule, topExit * 0.5f) &&
                    !AttackEscapePathIsClear(capsule, pushDirection * 0.5f))
                {
                    pushDirection = topExit;
                }
            }
            else
            {
                Vector3 accumulated = Vector3.zero;
                // At most five steps, stopping once the move exceeds 3 m (9 = 3²). Each step
                // follows the current deepest normal by its depth plus 0.065; for example, depth
                // 0.3 moves 0.365. A full buffer or an obstruction aborts, leaving correction at
                // zero.
                for (int step = 0; step < 5 && accumulated.sqrMagnitude <= 9f; step++)
                {
                    if (FindAttackContact(capsule, accumulated,
                            out Vector3 pass, out float stepDepth,
                            out bool stepObstructed, out _) | stepObstructed)
                    {
                        break;
                    }
                    if (stepDepth <= ContactSkin)
                    {
                        correction = accumulated;
                        break;
                    }
                    accumulated += pass * (stepDepth + 0.065f);
                }
            }
            bool riderContact = rider?.HasRiderSupport == true || (rider?.IsJumpReturning(target) ?? false);
            // If neither the mouth nor stepping found a spot, the wider deep search runs, biased
            // upward for riders.
            if (!mouthExit && correction.sqrMagnitude <= 0.001f)
            {
                TryDeepBodyEscape(capsule, normal, depth, riderContact, out correction);
            }
            // Attack pickup is blocked whenever the mouth releases the player or any attack
            // section is active while the player is not riding.
            if (mouthExit || ((int)attackSections != 0 &&
                rider?.HasRiderSupport != true))
            {
                rider?.PreventAttackPickup(target);
            }
            // A mouth correction was already path-checked inside TryFindMouthExit; other
            // corrections need a clear capsule path here.
            bool canRelease = correction.sqrMagnitude > 0.001f &&
                (mouthExit || AttackEscapePathIsClear(capsule, correction));
            if (canRelease)
            {
                rigidbody.position += correction;
                pushDirection = correction.normalized;
            }
            // Velocity is topped up only to the target outward speed: 6 for a mouth exit, 0.8
            // after a release, otherwise 3. For example, a closing speed of -2 with no release
            // adds 5 m/s. VelocityChange ignores mass.
            float closingSpeed = Vector3.Dot(rigidbody.linearVelocity, pushDirection);
            float outwardVelocity = mouthExit ? 6f : canRelease ? 0.8f : 3f;
            if (closingSpeed < outwardVelocity)
            {
                rigidbody.AddForce(pushDirection * (outwardVelocity - closingSpeed), ForceMode.VelocityChange);
            }
            if (Time.time >= nextAttackReleaseLog)
            {
                nextAttackReleaseLog = Time.time + 0.35f;
                JormungandrDiagnostics.Event(mouthExit ? "MOUTH_CONTACT_RELEASE" : "BODY_CONTACT_RELEASE",
                    "bone=" + bone + " depth=" + depth.ToString("F2") +
                    " correction=" + (canRelease ? correction.magnitude : 0f).ToString("F2") +
                    " headSupport=" + riderHeadSupport +
                    " blocked=" + obstructed + " direction=" + pushDirection);
            }
        }

        /// <summary>
        /// Up to three directions are searched in 0.5 m steps out to EscapeLimit: up, normal,
        /// reverse normal for riders, and normal, up, reverse normal otherwise. For example, a
        /// limit of 2.2 tests 0.5, 1.0, 1.5 and 2.0. A zero normal is skipped. The first candidate
        /// clear of the skin with a clear path wins, and an obstruction ends only that direction.
        /// </summary>
        private bool TryDeepBodyEscape(CapsuleCollider capsule, Vector3 normal, float depth, bool riderContact, out Vector3 correction)
        {
            correction = Vector3.zero;
            float required = JormungandrPolishRules.EscapeLimit(depth, capsule.bounds.size.y);
            for (int index = 0; index < 3; index++)
            {
                Vector3 direction = index == 0 ? (riderContact ? Vector3.up : normal) :
                    index == 1 ? (riderContact ? normal : Vector3.up) : -normal;
                if (direction.sqrMagnitude < 0.01f)
                {
                    continue;
                }
                direction.Normalize();
                for (float distance = 0.5f;
                    distance <= required; distance += 0.5f)
                {
                    Vector3 candidate = direction * distance;
                    if (FindAttackContact(
                            capsule, candidate,
                            out _, out float candidateDepth,
                            out bool candidateObstructed, out _) | candidateObstructed)
                    {
                        break;
                    }
                    if (candidateDepth <= ContactSkin &&
                        AttackEscapePathIsClear(capsule, candidate))
                    {
                        correction = candidate;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Walks outward in 0.5 m steps up to 14 m, 28 candidates. It gives up at the first
        /// obstruction or full buffer rather than looking further. The first spot both clear of the
        /// skin and outside the mouth must also have a clear path, or the search fails.
        /// </summary>
        private bool TryFindMouthExit(CapsuleCollider capsule, Vector3 center, Vector3 direction, out Vector3 correction)
        {
            correction = Vector3.zero;
            for (float distance = 0.5f;
                distance <= 14f;
                distance += 0.5f)
            {
                Vector3 candidate = direction * distance;
                bool blocked = FindAttackContact(
                    capsule, candidate, out _, out float depth,
                    out bool obstructed, out _);
                if (obstructed || blocked)
                {
                    return false;
                }
                if (depth <= ContactSkin && !shell.TryMouthEscape(
                    bones[0].position, center + candidate, out _, true))
                {
                    if (!AttackEscapePathIsClear(capsule, candidate))
                    {
                        return false;
                    }
                    correction = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The overlap query uses the capsule's world bounding box, which is larger than the
        /// capsule, shifted by offset; exact penetration then filters it. Penetration above 0.065
        /// into non-body colliders sets obstructed, and the deepest body section gives normal,
        /// depth and bone. Returns true when the shared buffer filled, meaning results may be cut
        /// off; callers treat that as blocked.
        /// </summary>
        private bool FindAttackContact(CapsuleCollider capsule, Vector3 offset,
            out Vector3 normal, out float depth, out bool obstructed, out int bone)
        {
            normal = Vector3.zero;
            depth = 0f;
            obstructed = false;
            bone = -1;
            Bounds volume = capsule.bounds;
            Transform capsuleTransform = capsule.transform;
            int count = Physics.OverlapBoxNonAlloc(
                volume.center + offset, volume.extents, attackContactHits,
                Quaternion.identity, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider other = attackContactHits[i];
                if (!BlocksAttackEscape(capsule, other))
                {
                    continue;
                }
                bool physicalSection = TryGetPhysicalSection(other, out int contactBone,
                    out _);
                if (!Physics.ComputePenetration(
                    capsule, capsuleTransform.position + offset, capsuleTransform.rotation,
                    other, other.transform.position, other.transform.rotation, out Vector3 awayFromOther,
                    out float contactDepth))
                {
                    continue;
                }
                if (!physicalSection)
                {
                    obstructed |= contactDepth > 0.065f;
                    continue;
                }
                if (contactDepth <= depth)
                {
                    continue;
                }
                normal = awayFromOther;
                depth = contactDepth;
                bone = contactBone;
            }
            return count == attackContactHits.Length;
        }

        /// <summary>
        /// Rebuilds the player capsule in world space: radius scaled by the larger cross-axis
        /// scale, segment half length equal to scaled half height minus radius. For example, height
        /// 2, radius 0.5 and unit scale give endpoints 0.5 m either side of centre. The cast uses a
        /// radius shrunk by ContactSkin, at least 0.015, so touching surfaces do not count.
        /// </summary>
        private bool AttackEscapePathIsClear(CapsuleCollider capsule, Vector3 offset)
        {
            Transform transform = capsule.transform;
            Vector3 scale = transform.lossyScale;
            for (int i = 0; i < 3; i++)
            {
                scale[i] = Mathf.Abs(scale[i]);
            }
            int axis = capsule.direction;
            Vector3 localAxis = Vector3.zero;
            localAxis[axis] = 1f;
            float scaledRadius = capsule.radius * Mathf.Max(scale[(axis + 1) % 3], scale[(axis + 2) % 3]);
            float halfHeight = Mathf.Max(0f, capsule.height * scale[axis] * 0.5f - scaledRadius);
            Vector3 axisOffset = transform.TransformDirection(localAxis) * halfHeight;
            Vector3 center = transform.TransformPoint(capsule.center);
            int hits = Physics.CapsuleCastNonAlloc(
                center - axisOffset, center + axisOffset,
                Mathf.Max(0.015f, scaledRadius - ContactSkin), offset.normalized, attackEscapeHits,
                offset.magnitude, -1, QueryTriggerInteraction.Ignore);
            // A full hit buffer may hide blockers, so the path counts as blocked.
            if (hits == attackEscapeHits.Length)
            {
                return false;
            }
            for (int i = 0; i < hits; i++)
            {
                Collider other = attackEscapeHits[i].collider;
                // Serpent body sections never block the path; only other colliding geometry does.
                if (BlocksAttackEscape(capsule, other) &&
                    !TryGetPhysicalSection(other, out _, out _))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool BlocksAttackEscape(CapsuleCollider capsule, Collider? other)
        {
            // The player's own collider, colliders on the player's rigidbody, and ignored layers
            // or pairs never block.
            return other != null && other != capsule &&
                other.attachedRigidbody != capsule.attachedRigidbody &&
                !Physics.GetIgnoreLayerCollision(capsule.gameObject.layer, other.gameObject.layer) &&
                !Physics.GetIgnoreCollision(capsule, other);
        }

        private void LateUpdate()
        {
            if (!ready || bones == null || SharedHealth == null ||
                JormungandrNetworkSession.RemoteSimulationUnavailable)
            {
                return;
            }
            // Replicas only refresh and render the pose and align the crest; no audit or telemetry
            // runs there.
            if (JormungandrNetworkSession.IsReplica)
            {
                RefreshGeometry();
                ObserveExtendedPose();
                scaleVeins?.RenderPose();
                rangedBlobs?.Render();
                combat?.AlignCrest();
                return;
            }
            if (SharedHealth.Dead)
            {
                // A dead body keeps rendering only while its death animation is pending.
                if (deathStart >= 0f)
                {
                    RefreshGeometry();
                    scaleVeins?.RenderPose();
                    rangedBlobs?.Render();
                }
                return;
            }
            RefreshGeometry();
            ObserveExtendedPose();
            scaleVeins?.RenderPose();
            rangedBlobs?.Render();
            combat?.AlignCrest();
            // The rig audit runs once, at the first frame at or after the scheduled one.
            if (rigAuditPending && Time.frameCount >= rigAuditFrame)
            {
                rigAuditPending = false;
                VerifyOnlyNewBody();
            }
            if (JormungandrDiagnostics.Enabled && Time.time >= nextTelemetry)
            {
                nextTelemetry = Time.time + 5f;
                // The direction from bone 10 to the head is flattened and compared with the root's
                // forward; -1 marks a degenerate reading. Round is travelled over the patrol
                // circumference: radius 1000 gives about 6283 m per lap, so 3141.6 m reports
                // 0.500.
                Vector3 headTravel = bones[0].position - bones[10].position;
                headTravel.y = 0f;
                Vector3 course = transform.forward;
                float travelDot = headTravel.sqrMagnitude > 0.001f ? Vector3.Dot(headTravel.normalized, course) : -1f;
                Debug.Log("[Jormungandr/v31.34 LOOP] dist=" + travelled.ToString("F1") + "m round=" + (travelled / (Mathf.PI * 2f * patrol.Radius)).ToString("F3") + " speedFactor=" + speedFactor.ToString("F2") + " headTravelDot=" + travelDot.ToString("F3") + " rider=" + (rider != null && rider.IsRiding));
            }
        }
    }
}
