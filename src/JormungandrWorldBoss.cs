/*
 * Keeps the world serpent's co-op play in step: it chooses which player the serpent focuses on,
 * packs its live pose and combat state into frames, applies those frames on replicas, and checks
 * and routes hits reported by remote players. On the authority, CaptureCoopFrame reads the bones,
 * the head and jaw controls and the combat controller into one frame. ApplyCoopState on a replica
 * drops stale frames and restores the armor, vein, emote and feeding strings only when they
 * change. ValidateCoopHit screens a remote hit before ApplyCoopHit sends it to the part it names.
 * Motion and pose probes trace route jumps and broken spine geometry only while their capture
 * options are on.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using System.Text;

namespace JormungandrWorldSerpent
{
    [DefaultExecutionOrder(250)]
    public sealed partial class JormungandrWorldBoss : MonoBehaviour
    {
        /// <summary>
        /// The cached focus player, shared by SelectCoopFocus, CommitAttackFocus and
        /// DiagnosticCachedFocus; nextCoopFocus is the Time.time until which a valid cached focus
        /// is kept.
        /// </summary>
        Player coopFocus;
        float nextCoopFocus;
        /// <summary>
        /// Highest frame sequence applied so far; ApplyCoopState ignores any frame whose sequence
        /// is equal to or lower than this.
        /// </summary>
        long lastReplicaSequence;
        /// <summary>
        /// Root and head positions from the previous pose sample; ObserveExtendedPose compares
        /// against them only while diagPoseValid is true.
        /// </summary>
        Vector3 diagPreviousRoot, diagPreviousHead;
        bool diagPoseValid;
        /// <summary>
        /// Hidden-dive teleport epoch already accounted for by the pose probe, so each teleport
        /// epoch can approve at most one jump.
        /// </summary>
        long diagHiddenEpoch;
        /// <summary>
        /// diagPoseAt is the unscaled time of the last pose sample, diagGeometryAt holds routine
        /// geometry traces to one per 0.25 s, and diagLastAnomaly holds the early suspect path to
        /// one per 0.5 s.
        /// </summary>
        float diagPoseAt, diagGeometryAt, diagLastAnomaly;

        const string MotionTag = "~MOTION454=";
        const int MotionMaxBytes = 32768;
        const int MotionMaxPoints = 512;
        /// <summary>
        /// Stays true until MotionFirstFramePublished runs; while it is set,
        /// MotionFirstFramePending reports true.
        /// </summary>
        bool motionFirstFrame;

        /// <summary>
        /// Spine bone count; the bone loops here and the frame's Positions, Rotations and LocalRoll
        /// arrays are indexed up to this value, so each array needs at least 82 entries.
        /// </summary>
        const int BoneCount = 82;
        const float EmergenceHeadSeconds = 7f;
        const float EmergenceTailDelay = 8f;
        const float EmergenceDepth = 30f;
        const float AccelerationSeconds = 6f;
        const float Cruise = 3f;

        Transform alignment, visual;
        Transform headControl;
        Transform jawControl;
        Quaternion jawControlRotationRest;
        Vector3 headControlLocalRest;
        Quaternion headControlRotationRest;
        float nextHeadFollowLog;
        /// <summary>
        /// bones[0] is read as the head in the pose probe; rotationRest holds rest rotations that
        /// the probe compares with live neighbor rotations.
        /// </summary>
        Transform[] bones;
        Vector3[] localRest;
        Quaternion[] rotationRest;
        Vector3[] samplePositions;
        Quaternion[] sampleRotations;
        float[] arc;
        Animation clip;
        AnimationState swimClipState;
        float previousSwimClipSpeed;
        bool swimClipFrozen;
        SkinnedMeshRenderer[] postureRenderers;
        bool[] originalOffscreenUpdates;
        bool postureBoundsActive;

        OceanPatrolLoop.Course patrol;
        Vector3 initialForward;
        Vector3 headGuideLocal;
        Vector3 headGuideOffset;
        float travelled, swimSeconds;
        float pursuitDistance, pursuitEnd, pursuitSpeed, trailDistance, nextSteering, routeReportAt;
        Player routeTargetPlayer;
        Vector3 trailPosition, routeTargetPosition, routeTargetVelocity;
        float routeTargetSampleAt, nextRouteCheck, passApproachDistance, boardingHoldUntil;
        int routeReplans;
        int combatPassNumber, activeApproachPattern;
        float tailPressureUntil;
        float diveRecontactUntil;
        float nextContactProbe, nextChaseRecontact, chaseRecontactUntil;
        Player contactPlayer;
        bool rescueSteering;
        Player rescuePlayer;
        JormRescuePath rescuePath;
        Vector3 rescueAim;
        double rescueTravel;
        float rescueStallSeconds, rescueBlockedLog, rescueFallbackCheck;
        const float ArenaRouteClearance = 25f;
        float rescueHoldUntil, rescueNextLog, arenaRescueRetry;
        bool rescueReturning;
        bool rescueRejoinReverse;
        float rescueRejoinDistance, diveRejoinUntil;
        bool scenarioRecontact, reverseAtRejoin;
        Player previousSteeringPlayer;
        Vector3 lastSteeringTarget;
        float lastSteeringSample;

        float emergenceStart;
        bool emerging, ready, aggro, rigAuditPending;
        int rigAuditFrame;
        float nextSafety, nextTelemetry;
        CapsuleCollider[] hitTriggers;
        JormungandrRuneSurfaces runeSurfaces;
        JormungandrScaleVeins scaleVeins;
        JormRangedBlobs rangedBlobs;
        JormungandrSolidShell shell;
        Transform colliderRoot;
        int importedRemovedColliders, importedRemovedBodies, importedRemovedAudio;
        int rendererCount, skinnedRendererCount;
        JormungandrRider rider;
        JormungandrTargeting targeting;
        JormungandrCombatController combat;
        long strikeNumber;
        Vector3[] deathPositions;
        Quaternion[] deathRotations;
        Vector3 deathForward;
        int routePassIndex;
        /// <summary>
        /// Source and destination of an approved hidden-dive teleport; the pose probe accepts a
        /// recorded jump as hidden only if both ends lie within 5 units of these points.
        /// </summary>
        System.Numerics.Vector3? hiddenDiveApprovedSource;
        System.Numerics.Vector3? hiddenDiveApprovedDestination;
        bool hiddenDiveTeleportPending;
        /// <summary>
        /// Sent in each frame as HiddenPoseEpoch, and compared with diagHiddenEpoch to spot a
        /// teleport the probe has not yet accounted for.
        /// </summary>
        long hiddenDiveTeleportEpoch;
        string deathRewardPath;
        string deathRewardToken;
        int deathScaleLoot;
        bool skipDeathAnimation;
        const float ContactSkin = 0.04f;
        const float DeepAttackOverlap = 0.22f;
        const float MaxAttackCorrection = 3f;
        float nextAttackReleaseLog;
        float nextShipContacts;
        internal const float CrestDeckIndex = -1.9f;
        internal const float CrestRightOffset = 2.4f;
        internal const float SeatDeckIndex = -2.8f;

        /// <summary>
        /// A replica takes the rune mask from the latest replicated frame, and the authority reads
        /// it live from runeSurfaces; if either source is null the result is an empty string.
        /// </summary>
        internal string AudioRuneMask => JormungandrNetworkSession.IsReplica
            ? JormungandrCoopRuntime.ReplicaFrame?.RuneState ?? ""
            : runeSurfaces?.CoopRuneState() ?? "";

        /// <summary>
        /// Returns the live bone array itself, so callers see later pose changes and can change its
        /// entries.
        /// </summary>
        internal Transform[] CoopBones => bones;

        /// <summary>
        /// A dead, inactive, indoor or teleporting player is never eligible. Once combat is ready,
        /// eligibility depends only on encounter membership. Before that, the player must be inside
        /// the combat influence and either count as a water participant or, under aggro, stand
        /// outside the arena.
        /// </summary>
        bool EligibleCoopFocus(Player player)
        {
            if (player == null || player.GetHealth() <= 0f ||
                !player.gameObject.activeInHierarchy || player.InInterior() ||
                player.IsTeleporting())
            {
                return false;
            }
            if (combat != null && ready)
            {
                return combat.IsEncounterPlayer(player);
            }
            return IsInsideCombatInfluence(player.transform.position, Aggro) &&
                   (IsWaterParticipant(player) ||
                    (Aggro && !IsInsideCombatArena(player.transform.position, true)));
        }

        internal Player SelectCoopFocus()
        {
            // The cached focus counts only if it is still eligible and, while ForcedAchtzaehne is
            // set, still inside the arena.
            bool cached = EligibleCoopFocus(coopFocus) &&
                          (combat?.ForcedAchtzaehne != true ||
                           ArenaContains(coopFocus.transform.position, 0f));
            // A committed co-op attack keeps its target, even ahead of rescue steering.
            if (cached && combat?.CoopCommitted == true) return coopFocus;
            // A valid rescue player overrides every choice below and becomes the cached focus.
            if (rescueSteering && IsRescueCandidate(rescuePlayer))
            {
                coopFocus = rescuePlayer;
                return coopFocus;
            }
            // A cached focus inside the arena is kept until its 8 second hold runs out, without
            // rebuilding the candidate list.
            if (cached && Time.time < nextCoopFocus &&
                IsInsideCombatArena(coopFocus.transform.position, true))
            {
                return coopFocus;
            }

            // The focusCandidates list is cleared and refilled on each rebuild rather than
            // allocated anew.
            List<Player> candidates = focusCandidates;
            candidates.Clear();
            foreach (Player player in Player.GetAllPlayers())
            {
                if (EligibleCoopFocus(player)) candidates.Add(player);
            }
            // With no eligible player the cache is cleared, so later calls stop returning a stale
            // focus.
            if (candidates.Count == 0)
            {
                coopFocus = null;
                return null;
            }
            // Players inside the arena win: if even one is inside, all outside players are
            // dropped. For example, three candidates with one inside the arena leave only that
            // one.
            if (candidates.Exists(p => IsInsideCombatArena(p.transform.position, true)))
            {
                candidates.RemoveAll(p => !IsInsideCombatArena(p.transform.position, true));
            }
            // This catches a cached focus that survived the arena filter, such as one standing
            // outside when nobody is inside, while its hold still runs.
            if (cached && candidates.Contains(coopFocus) && Time.time < nextCoopFocus)
            {
                return coopFocus;
            }
            // The rotation is driven by stable player IDs, and the previous ID is null when there
            // was no cached focus.
            long? previous = coopFocus?.GetPlayerID();
            int index = JormTargetRules.NextFocusIndex(candidates, p => p.GetPlayerID(), previous);
            coopFocus = candidates[index];
            // A newly chosen focus is held for 8 seconds before the rotation is allowed to move
            // on.
            nextCoopFocus = Time.time + 8f;
            JormungandrDiagnostics.Trace(
                JormungandrDiagnostics.CaptureOption.CombatDecisions,
                "DIAG_FOCUS_CHOICE",
                "player=" + coopFocus.GetPlayerID() +
                " candidates=" + candidates.Count +
                " previous=" + previous +
                " reason=stable_id_rotation", false);
            return coopFocus;
        }

        /// <summary>
        /// A valid rescue player replaces the requested player. An ineligible result returns null
        /// and leaves the cached focus as it was; otherwise the chosen player is cached and the 8
        /// second hold restarts.
        /// </summary>
        internal Player CommitAttackFocus(Player player)
        {
            if (rescueSteering && IsRescueCandidate(rescuePlayer)) player = rescuePlayer;
            if (!EligibleCoopFocus(player)) return null;
            coopFocus = player;
            nextCoopFocus = Time.time + 8f;
            return player;
        }

        /// <summary>
        /// Snapshots the authoritative state for replicas. It reads headControl, jawControl and all
        /// 82 bones directly, so these must be assigned before any frame is captured.
        /// </summary>
        internal JormungandrCoopProtocol.Frame CaptureCoopFrame(long sequence)
        {
            (float right, float left)? crest = combat?.CoopFinaleCrestHealth;
            JormungandrCoopProtocol.Frame frame = new JormungandrCoopProtocol.Frame
            {
                HiddenPoseEpoch = hiddenDiveTeleportEpoch,
                ArenaCenter = CombatArenaCenter,
                ArenaRadius = ArenaRadius,
                ArenaHatred = Emotes.SeaHatred,
                ArenaSeal = combat?.ArenaSealAttack ?? 0,
                Home = OceanSighting.ExportCoopHome(),
                Sequence = sequence,
                Root = transform.position,
                Heading = transform.forward,
                Health = SharedHealth.Current,
                Maximum = SharedHealth.Maximum,
                Aggro = aggro,
                Emerging = emerging,
                Dead = SharedHealth.Dead,
                CrestsCompleted = SharedHealth.AchtzaehneCompleted,
                CombatState = (int)(combat?.State ?? JormCombatState.Waiting),
                Mood = combat?.Mood ?? 1,
                Roll = combat?.RollDegrees ?? 0f,
                SolidSection = combat?.RageSolidSection >= 0
                    ? combat.RageSolidSection
                    : combat?.Dive?.SolidAttackSection ?? -1,
                HeadPosition = headControl.position,
                HeadRotation = headControl.rotation,
                JawPosition = jawControl.position,
                JawRotation = jawControl.rotation,
                Armor = ArmorState,
                Veins = ScaleVeinState,
                Feeding = combat?.FeedingState ?? "",
                Emotes = Emotes.Encode(),
                RuneState = runeSurfaces?.CoopRuneState() ?? "",
                Hatred = combat?.HatredState ?? "",
                CrestRight = crest?.right ?? -1f,
                CrestLeft = crest?.left ?? -1f,
                DivePhase = (int)(combat?.Dive?.Phase ?? default(JormDivePhase)),
                Rage = combat?.Rage ?? false,
                BoardingPlayer = combat?.CoopBoardingPlayer ?? 0,
                BoardingSeconds = combat?.CoopBoardingSeconds ?? 0f,
                BoardingSpine = combat?.CoopBoardingSpine ?? 0f,
                BoardingSide = combat?.CoopBoardingSide ?? 0,
                AttackSections = (int)(combat?.AttackContactSections ??
                                       JormBodyResource.None),
                HeadOpening = combat?.HeadMeleeOpening ?? false,
                BodyOpening = combat?.BodyCounterOpening ?? false
            };
            // Lets the combat controller add its stagger HUD fields to the frame before the bone
            // data is filled in.
            combat?.CaptureStaggerHud(frame);
            // Copies world-space bone poses; the local roll is 0 when there is no combat
            // controller.
            for (int i = 0; i < BoneCount; i++)
            {
                frame.Positions[i] = bones[i].position;
                frame.Rotations[i] = bones[i].rotation;
                frame.LocalRoll[i] = combat?.LocalBodyRoll[i] ?? 0f;
            }
            return frame;
        }

        /// <summary>
        /// Ignored until the rig is ready and for stale or repeated frames. For example, with 10
        /// applied last, frames 9 and 10 are dropped and 11 is applied.
        /// </summary>
        internal void ApplyCoopState(JormungandrCoopProtocol.Frame f)
        {
            if (!ready || lastReplicaSequence >= f.Sequence) return;
            lastReplicaSequence = f.Sequence;
            SharedHealth.ApplyReplica(f.Health, f.Maximum, f.CrestsCompleted);
            aggro = f.Aggro;
            emerging = f.Emerging;
            // Armor, veins, emotes and feeding arrive as whole strings and are restored only when
            // they differ from the last applied string, so unchanged frames cost no rebuild.
            if (replicaArmor != f.Armor)
            {
                RestoreArmor(f.Armor, true);
                replicaArmor = f.Armor;
            }
            if (replicaVeins != f.Veins)
            {
                RestoreScaleVeins(f.Veins);
                replicaVeins = f.Veins;
            }
            if (replicaEmotes != f.Emotes)
            {
                // The emotes are restored before ConfigureHatred runs, so hatred is configured
                // with the new emote state.
                Emotes.Restore(f.Emotes);
                combat?.ConfigureHatred();
                replicaEmotes = f.Emotes;
            }
            if (replicaFeeding != f.Feeding)
            {
                combat?.ApplyCoopFeeding(f.Feeding);
                replicaFeeding = f.Feeding;
            }
            combat?.ApplyCoopState(f);
            // Body contacts stay off while the serpent is emerging and turn on once it is not.
            SetBodyContacts(!f.Emerging);
            // On death the veins and rune surfaces are hidden; the rider is enabled whether or not
            // the serpent is dead.
            if (f.Dead)
            {
                scaleVeins?.Hide();
                runeSurfaces?.HideForDeath();
                if (rider != null) rider.enabled = true;
            }
            else if (rider != null)
            {
                rider.enabled = true;
            }
        }

        /// <summary>
        /// Rejects a missing player or hit, a dead or missing health record, and hits the arena
        /// disallows. Damage must be finite and in the range (0, 1000000].
        /// </summary>
        internal bool ValidateCoopHit(Player player, HitData hit, int bone)
        {
            if (player == null || hit == null || SharedHealth?.Dead != false ||
                !ArenaAllowsDamage(hit))
            {
                return false;
            }
            float damage = hit.GetTotalDamage();
            if (float.IsNaN(damage) || float.IsInfinity(damage) ||
                damage <= 0f || damage > 1000000f)
            {
                return false;
            }
            // The player may stand up to 650 units from the hit point for ranged hits and 18 for
            // others, compared squared. A melee hit 20 units away gives 400 > 324 and is rejected.
            float allowance = JormungandrCombatRunes.Ranged(hit) ? 650f : 18f;
            if ((player.transform.position - hit.m_point).sqrMagnitude > allowance * allowance)
            {
                return false;
            }
            // The hit point must lie within 50 units of at least one bone (2500 is 50 squared),
            // checked over all 82 bones.
            float best = float.PositiveInfinity;
            for (int i = 0; i < BoneCount; i++)
            {
                best = Mathf.Min(best, (bones[i].position - hit.m_point).sqrMagnitude);
            }
            return best <= 2500f;
        }

        /// <summary>
        /// Dispatches an already validated hit by kind. Kinds not listed here are ignored, and a
        /// crest or ore key that is not an invariant-culture integer matches no case and does
        /// nothing.
        /// </summary>
        internal void ApplyCoopHit(HitData hit, string kind, string key, int bone,
                                    JormRune rune)
        {
            switch (kind)
            {
                case "armor":
                    // Searches every armor piece, inactive ones included; the first with a
                    // matching key takes the damage, and an unknown key is only logged.
                    foreach (JormungandrBreakableArmor item in
                             GetComponentsInChildren<JormungandrBreakableArmor>(true))
                    {
                        if (item.Key == key)
                        {
                            float dealt = item.DamageFromCoop(hit);
                            JormungandrDiagnostics.Event(
                                "NET_ARMOR_HIT_RESULT",
                                "key=" + key + " dealt=" + dealt + " hp=" + item.Health);
                            return;
                        }
                    }
                    JormungandrDiagnostics.Event("NET_ARMOR_HIT_RESULT", "key=" + key +
                        " reason=unknown_key");
                    break;
                case "crest" when int.TryParse(
                    key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int crest):
                    combat?.CoopDamageCrest(crest, hit);
                    break;
                case "blob":
                    CoopBlobHit(key, hit);
                    break;
                case "ore" when int.TryParse(
                    key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int vein):
                    scaleVeins?.CoopMine(vein, hit);
                    break;
                case "maw":
                    combat?.DamageLastMaw(hit);
                    break;
                case "body":
                    Damage(hit, bone, rune);
                    break;
            }
        }

        /// <summary>
        /// A remote controller reports its rescue target or cached co-op focus; any other session
        /// reports the local player.
        /// </summary>
        internal Player DiagnosticCachedFocus =>
            JormungandrNetworkSession.RemoteController
                ? (rescueSteering && rescuePlayer != null ? rescuePlayer : coopFocus)
                : Player.m_localPlayer;

        /// <summary>
        /// Route summary appended to the motion traces, so each jump or switch shows the rescue,
        /// route, dive and trail state.
        /// </summary>
        string DiagnosticMotionRoute =>
            "rescue=" + rescueSteering +
            " combatRoute=" + CombatRouteActive +
            " travel=" + travelled +
            " dive=" + combat?.Dive?.Phase +
            " submerged=" + (combat?.Dive?.Underwater ?? false) +
            " trail=" + swimTrail.Count;

        /// <summary>
        /// Compares the root position before and after a movement branch. It logs a jump or a
        /// branch switch and never lets an exception escape.
        /// </summary>
        void ObserveMotion(Vector3 before, string branch, string previous)
        {
            if (!JormungandrDiagnostics.Advanced(
                    JormungandrDiagnostics.CaptureOption.MotionJumps)) return;
            try
            {
                Vector3 delta = transform.position - before;
                float horizontal = new Vector2(delta.x, delta.z).magnitude;
                string current = DiagnosticMotionRoute;
                // The limit is 12 units or 120 units per second times the frame time, whichever is
                // larger. At 60 fps that is 12, and at dt 0.2 it is 24. NaN and infinity are
                // checked separately because comparisons with NaN are false.
                if (horizontal > Mathf.Max(12f, Time.deltaTime * 120f) ||
                    float.IsNaN(horizontal) || float.IsInfinity(horizontal))
                {
                    JormungandrDiagnostics.Trace(
                        JormungandrDiagnostics.CaptureOption.MotionJumps,
                        "DIAG_ROUTE_JUMP",
                        "branch=" + branch + " from=" + before +
                        " to=" + transform.position + " horizontal=" + horizontal +
                        " dt=" + Time.deltaTime + " before=" + previous +
                        " after=" + current, true);
                }
                else if (diagRoute != branch)
                {
                    JormungandrDiagnostics.Trace(
                        JormungandrDiagnostics.CaptureOption.MotionJumps,
                        "DIAG_ROUTE_SWITCH", "branch=" + branch +
                        " before=" + previous + " after=" + current, false);
                    diagRoute = branch;
                }
            }
            catch (Exception exc)
            {
                JormungandrDiagnostics.LogException("MOTION_PROBE", exc);
            }
        }

        /// <summary>
        /// Runs two probes: a root and head jump check under the motion-jump option, and a spine
        /// geometry audit under the body-geometry option.
        /// </summary>
        void ObserveExtendedPose()
        {
            bool diag = JormungandrDiagnostics.Advanced(
                JormungandrDiagnostics.CaptureOption.MotionJumps);
            bool deep = JormungandrDiagnostics.Advanced(
                JormungandrDiagnostics.CaptureOption.BodyGeometry);
            // With both options off the previous sample is marked invalid, so turning them back on
            // does not compare against a stale pose.
            if (!diag && !deep)
            {
                diagPoseValid = false;
                return;
            }
            try
            {
                if (bones == null || bones.Length < BoneCount ||
                    bones[0] == null) return;
                // Unscaled time keeps the jump rate independent of Time.timeScale.
                float now = Time.unscaledTime;
                Vector3 root = transform.position;
                Vector3 head = bones[0].position;
                if (diag && diagPoseValid)
                {
                    // The elapsed time is clamped to at least 1 ms so the rate limit never
                    // collapses to zero.
                    float dt = Mathf.Max(0.001f, now - diagPoseAt);
                    float rootHop = Vector3.Distance(root, diagPreviousRoot);
                    float headHop = Vector3.Distance(head, diagPreviousHead);
                    // A hop counts when it exceeds 15 units or 140 units per second; after 0.5 s
                    // the limit is 70 units.
                    if (rootHop > Mathf.Max(15f, dt * 140f) ||
                        headHop > Mathf.Max(15f, dt * 140f))
                    {
                        // A jump is approved as hidden only under a new teleport epoch, within 0.5
                        // s of the teleport, and with the head more than 3 units below sea level
                        // both before and after. When endpoints are recorded, both ends must also
                        // match within 5 units.
                        bool approvedHidden =
                            hiddenDiveTeleportEpoch != diagHiddenEpoch &&
                            now - hiddenDiveTeleportAt < 0.5f &&
                            diagPreviousHead.y < SeaLevel - 3d && head.y < SeaLevel - 3d;
                        if (approvedHidden && hiddenDiveApprovedSource.HasValue &&
                            hiddenDiveApprovedDestination.HasValue)
                        {
                            System.Numerics.Vector3 auditedFrom = hiddenDiveApprovedSource.Value;
                            System.Numerics.Vector3 auditedTo = hiddenDiveApprovedDestination.Value;
                            approvedHidden = Vector3.Distance(
                                diagPreviousHead,
                                new Vector3(auditedFrom.X, auditedFrom.Y, auditedFrom.Z)) < 5f &&
                                Vector3.Distance(
                                    head,
                                    new Vector3(auditedTo.X, auditedTo.Y, auditedTo.Z)) < 5f;
                        }
                        // Consuming the epoch here stops the same teleport from approving a second
                        // jump.
                        if (approvedHidden) diagHiddenEpoch = hiddenDiveTeleportEpoch;
                        JormungandrDiagnostics.Trace(
                            JormungandrDiagnostics.CaptureOption.MotionJumps,
                            approvedHidden ? "DIAG_HIDDEN_POSE_JUMP" : "DIAG_POSE_JUMP",
                            "replica=" + JormungandrNetworkSession.IsReplica +
                            " rootBefore=" + diagPreviousRoot + " rootAfter=" + root +
                            " headBefore=" + diagPreviousHead + " headAfter=" + head +
                            " rootDelta=" + rootHop + " headDelta=" + headHop +
                            " dt=" + dt +
                            " hiddenEpoch=" + hiddenDiveTeleportEpoch +
                            " combatClock=" + JormungandrCombatClock.Now + " " +
                            (combat?.BreachMotionDiagnostic ?? "breach=none") + " " +
                            DiagnosticMotionRoute, true);
                    }
                }
                // The epoch is synced when there was no previous sample or the teleport is 0.5 s
                // old or older, so an old teleport cannot approve a later jump.
                if (!diagPoseValid || now - hiddenDiveTeleportAt >= 0.5f)
                {
                    diagHiddenEpoch = hiddenDiveTeleportEpoch;
                }
                // Jump comparisons turn on only under the motion-jump option; with only geometry
                // enabled the stored pose is never compared.
                diagPoseValid = diag;
                diagPreviousRoot = root;
                diagPreviousHead = head;
                diagPoseAt = now;
                if (!deep) return;

                // Measures each adjacent bone pair for total length, length ratio, neighbor
                // rotation and bend, keeping the worst bone for each measure.
                float total = 0f, worstBend = 0f, worstRestRotation = 0f, worstRotation = 0f, worstRatio = 0f;
                float bestRatio = float.PositiveInfinity;
                int worstBendBone = -1, restRotationBone = -1, worstRotationBone = -1, worstRatioBone = -1;
                int bestRatioBone = -1, invalid = 0;
                float highestBoneY = float.NegativeInfinity;
                System.Text.StringBuilder reasons = new System.Text.StringBuilder();
                for (int i = 0; i < BoneCount; i++)
                {
                    // Missing bones and bones with non-finite coordinates count as invalid and are
                    // skipped.
                    if (bones[i] == null) { invalid++; continue; }
                    Vector3 p = bones[i].position;
                    if (float.IsNaN(p.x) || float.IsInfinity(p.x) ||
                        float.IsNaN(p.y) || float.IsInfinity(p.y) ||
                        float.IsNaN(p.z) || float.IsInfinity(p.z)) { invalid++; continue; }
                    highestBoneY = Mathf.Max(highestBoneY, p.y);
                    // The last bone, or a bone whose next neighbor is missing, has no segment to
                    // measure.
                    if (i == BoneCount - 1 || bones[i + 1] == null) continue;

                    Vector3 segment = bones[i + 1].position - p;
                    float length = segment.magnitude;
                    total += length;
                    // The expected length comes from the authored spine arc; a 3 unit segment
                    // expected to be 2 gives a ratio of 1.5. The divisor is at least 0.01.
                    float expected = SourceSpineArc(i + 1) - SourceSpineArc(i);
                    float ratio = length / Mathf.Max(0.01f, expected);
                    if (ratio > worstRatio)
                    {
                        worstRatio = ratio;
                        worstRatioBone = i;
                    }
                    if (ratio < bestRatio)
                    {
                        bestRatio = ratio;
                        bestRatioBone = i;
                    }
                    // The raw angle is the live rotation between neighbors; the rest-relative
                    // angle is how far that rotation has moved from the neighbors' rest rotation.
                    Quaternion relative = Quaternion.Inverse(bones[i].rotation) *
                                          bones[i + 1].rotation;
                    Quaternion rest = Quaternion.Inverse(rotationRest[i]) *
                                      rotationRest[i + 1];
                    float raw = Quaternion.Angle(Quaternion.identity, relative);
                    if (raw > worstRotation)
                    {
                        worstRotation = raw;
                        worstRotationBone = i;
                    }
                    float local = Quaternion.Angle(rest, relative);
                    if (local > worstRestRotation)
                    {
                        worstRestRotation = local;
                        restRotationBone = i;
                    }
                    if (float.IsNaN(ratio) || float.IsInfinity(ratio) ||
                        float.IsNaN(local) || float.IsInfinity(local)) invalid++;
                    if (i > 0 && bones[i - 1] != null)
                    {
                        // The bend is the angle between the incoming and outgoing segments; each
                        // bend above 65 degrees is added to the reasons.
                        float bend = Vector3.Angle(p - bones[i - 1].position, segment);
                        if (bend > worstBend)
                        {
                            worstBend = bend;
                            worstBendBone = i;
                        }
                        if (bend > 65f)
                            reasons.Append(" bend[").Append(i).Append("]=")
                                   .Append(bend.ToString("F1"));
                    }
                }
                // The pose is suspect on any invalid bone, a bend above 65, a rest-relative
                // rotation above 100, or a segment ratio above 1.8 or below 0.5.
                bool suspect = invalid > 0 || worstBend > 65f || worstRestRotation > 100f ||
                               worstRatio > 1.8f || bestRatio < 0.5f;
                // A routine trace fires every 0.25 s; a suspect pose can also fire once
                // diagLastAnomaly has passed.
                if (now >= diagGeometryAt || (suspect && now >= diagLastAnomaly))
                {
                    diagGeometryAt = now + 0.25f;
                    if (suspect) diagLastAnomaly = now + 0.5f;
                    // While the dive is underwater, the trace adds how many enabled solid-skin
                    // colliders exist and how far the highest one sits below sea level. With none,
                    // the highest stays negative infinity.
                    if (combat?.Dive?.Underwater == true)
                    {
                        float highestSolid = float.NegativeInfinity;
                        int submerged = 0;
                        foreach (Collider solid in GetComponentsInChildren<Collider>(true))
                        {
                            if (solid == null || !solid.enabled || !IsSolidSkin(solid)) continue;
                            highestSolid = Mathf.Max(highestSolid, solid.bounds.max.y);
                            submerged++;
                        }
                        reasons.Append(" submergedSolidCount=").Append(submerged)
                               .Append(" highestSolidY=").Append(highestSolid)
                               .Append(" solidClearance=").Append(SeaLevel - highestSolid);
                    }
                    JormungandrDiagnostics.Trace(
                        JormungandrDiagnostics.CaptureOption.BodyGeometry,
                        suspect ? "DIAG_BODY_SUSPECT" : "DIAG_BODY_GEOMETRY",
                        "replica=" + JormungandrNetworkSession.IsReplica +
                        " total=" + total + " maxBend=" + worstBend +
                        " bendBone=" + worstBendBone +
                        " maxAdjacentRotation=" + worstRotation +
                        " rawRotationBone=" + worstRotationBone +
                        " maxRestRelativeRotation=" + worstRestRotation +
                        " rotationBone=" + restRotationBone +
                        " maxRatio=" + worstRatio + " ratioBone=" + worstRatioBone +
                        " minRatio=" + bestRatio + " minRatioBone=" + bestRatioBone +
                        " reference=authored_rig invalid=" + invalid +
                        " highestBoneY=" + highestBoneY + " sea=" + SeaLevel + " " +
                        DiagnosticMotionRoute + reasons, suspect);
                }
            }
            catch (Exception exc)
            {
                JormungandrDiagnostics.LogException("POSE_PROBE", exc);
            }
        }
        internal bool MotionFirstFramePending => motionFirstFrame;

        /// <summary>
        /// One-shot: after the first call it returns at once. It restores the swim clip speed from
        /// previousSwimClipSpeed, scaled by the combat clock rate.
        /// </summary>
        internal void MotionFirstFramePublished()
        {
            if (!motionFirstFrame) return;
            motionFirstFrame = false;
            if (swimClipState != null)
                swimClipState.speed = previousSwimClipSpeed * JormungandrCombatClock.Rate;
            JormungandrDiagnostics.Event("NET_MOTION_FIRST_FRAME",
                "local_rpc_invoked=true root=" + transform.position);
        }

        static bool Fin(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        /// <summary>
        /// Vectors are written as x, y, z and quaternions as x, y, z, w, each as a single-precision
        /// float.
        /// </summary>
        static void Put(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        static void Put(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        /// <summary>
        /// Rejects non-finite or out-of-range values by throwing, so a malformed motion payload
        /// aborts decoding. Readers must use the same x, y, z (, w) order as Put.
        /// </summary>
        static float Read(BinaryReader r, float low, float high)
        {
            // The range check is inclusive, so a value equal to low or high is accepted.
            float v = r.ReadSingle();
            if (!Fin(v) || v < low || v > high) throw new InvalidDataException("motion number");
            return v;
        }
    }
}
