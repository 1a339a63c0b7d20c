/*
 * Runs the serpent's extra attacks that happen alongside its main fight action, and poses its body
 * for hatred casts. Parallel strikes and regional hatred casts each use three lanes, and each lane
 * is tied to the body section that JormParallelRules.Section gives for it. A lane starts only when
 * that section is free of scheduler reservations and of other casts' reservations. Each lane picks
 * players and moves in turn, starting from its own cursors. The hatred properties all read and
 * write whichever HatredCast is current, so the shared hatred code runs once per cast through
 * InHatredContext or a manual swap. The end of the file holds bounded binary read and write
 * helpers for timers, counters and recent-attention tables.
 */
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using UnityEngine;
using UnityEngine.Rendering;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrCombatController : MonoBehaviour
    {
        private void ApplyLastMawPose(Transform[] bones, double now)
        {
            // Age is measured in clock-rate units from the active cast's start, so every curve
            // below runs at the combat clock's speed.
            double age = (now - hatredStarted) / JormungandrCombatClock.Rate;
            // The first Smooth argument reaches 1 at age 5, and the fade-out argument runs from 0
            // at age 8 to 1 at age 14, so the body lift rises first and then releases.
            float severed = (float)JormHatredRules.Smooth(age / 5d)
                * (1f - (float)JormHatredRules.Smooth((age - 8d) / 6d));
            // Same shape as severed, but held longer: the rise argument reaches 1 at age 3 and the
            // fade starts at age 21, ending at 25; this weights both the yaw turn and the tail
            // alignment.
            float guide = (float)JormHatredRules.Smooth(age / 3d) * (1f - (float)JormHatredRules.Smooth((age - 21d) / 4d));
            Vector3 shotDirection = JormLastMawRules.ShotDirection(mawDirection, age);
            Vector3 horizontalDirection = Vector3.ProjectOnPlane(shotDirection, Vector3.up).normalized;
            // Horizontal direction from bone 5 to bone 0; the yaw below turns this onto the shot
            // direction.
            Vector3 source = Vector3.ProjectOnPlane(bones[0].position - bones[5].position, Vector3.up).normalized;
            // Signed yaw in degrees from atan2 of the cross product's y and the dot product. For
            // example, source (1,0,0) and target (0,0,1) give cross.y = -1 and dot = 0, so yaw is
            // -90, and AngleAxis(-90, up) turns +x onto +z.
            float yaw = (float)(Math.Atan2(Vector3.Cross(source, horizontalDirection).y, Vector3.Dot(source, horizontalDirection)) * 180.0 / Math.PI);
            for (int bone = 0; bone < 82; bone++)
            {
                Vector3 position = bones[bone].position;
                // mawBasis takes a copy of the current pose so the fit works from the posed
                // positions, not from the transforms it will overwrite.
                mawBasis[bone] = new System.Numerics.Vector3(position.x, position.y, position.z);
            }
            // Segment lengths are put back to mawSourceArc before the goals are built, so goals
            // measured against this basis keep the body's length.
            JormUnderwaterFreedom.RestoreLengths(mawBasis, mawSourceArc);
            // The chain yaws about the NapeMarker bone.
            System.Numerics.Vector3 pivot = mawBasis[NapeMarker];
            var pivotPoint = new Vector3(pivot.X, pivot.Y, pivot.Z);
            System.Numerics.Vector3 tailAnchor = mawBasis[0];
            float surfaceLift = (float)JormHatredRules.Smooth((age - 8d) / 6d) * (1f - (float)JormHatredRules.Smooth((age - 21d) / 4d));
            // Lift is 55 times severed, minus how far bone 0 sits above SeaLevel + 12 while
            // surfaceLift is active. For example, with severed 0, surfaceLift 1 and bone 0 at
            // SeaLevel + 20, lift is -8, which pulls it down to 12 above the sea.
            float lift = 55f * severed - Mathf.Max(0f, tailAnchor.Y - boss.SeaLevel - 12f) * surfaceLift;
            var liftedTailAnchor = new Vector3(tailAnchor.X, tailAnchor.Y + lift, tailAnchor.Z);
            for (int bone = 0; bone < 82; bone++)
            {
                System.Numerics.Vector3 point = mawBasis[bone];
                Vector3 basis = new(point.X, point.Y, point.Z);
                // hatredPoseBase must be filled here, before ApplyFittedMawPose, because that
                // method measures each bone's delta against it.
                hatredPoseBase[bone] = bones[bone].position;
                // Weight runs from 1 at bone 0 toward the Smooth value at bone 25, so the turn and
                // lift act mostly on the low bone indices.
                float weight = 1f - (float)JormHatredRules.Smooth(bone / 25d);
                Vector3 goal = pivotPoint + Quaternion.AngleAxis(yaw * weight * guide, Vector3.up) * (basis - pivotPoint)
                    + Vector3.up * (weight * lift);
                // The first 12 bones are also drawn onto a straight line that runs back from the
                // lifted bone 0 against the shot direction, each at its mawSourceArc distance.
                // They are blended in by guide and by a per-bone falloff over StaggerHold.
                if (bone < 12)
                {
                    goal = Vector3.Lerp(goal, liftedTailAnchor - shotDirection * mawSourceArc[bone], (1f - (float)JormHatredRules.Smooth(bone / StaggerHold)) * guide);
                }
                mawGoals[bone] = new System.Numerics.Vector3(goal.x, goal.y, goal.z);
            }
            ApplyFittedMawPose(bones);
            // Uses += so this jaw opening adds to what other code has already set this frame: 65
            // degrees scaled by the rise curve until age 21, then 12 degrees fading out over four
            // units.
            JawOpenDegrees += age < 21d
                ? 65f * (float)JormHatredRules.Smooth(age / 3d)
                : 12f * (1f - (float)JormHatredRules.Smooth((age - 21d) / 4d));
        }

        private void ApplyFittedMawPose(Transform[] bones)
        {
            // Fit solves points and per-bone rotations from the basis toward mawGoals; both arrays
            // must already be filled by the caller.
            mawMotion.Fit(mawBasis, mawGoals);
            for (int bone = 0; bone < 82; bone++)
            {
                System.Numerics.Vector3 directPoint = mawMotion.Points[bone];
                System.Numerics.Quaternion directRotation = mawMotion.Rotations[bone];
                var direct = new Vector3(directPoint.X, directPoint.Y, directPoint.Z);
                // Records each bone's offset from hatredPoseBase on the active cast, so later
                // release code has the last displacement.
                hatredPoseDelta[bone] = direct - hatredPoseBase[bone];
                bones[bone].position = direct;
                // The fitted rotation is multiplied in front of the bone's existing rotation, so
                // it acts as a world-space delta and does not replace the rotation.
                bones[bone].rotation = new Quaternion(directRotation.X, directRotation.Y, directRotation.Z, directRotation.W)
                    * bones[bone].rotation;
            }
        }

        /// <summary>
        /// True only while nothing transient holds the serpent: a plain state, no scenario,
        /// stagger, roll, board or counter window, pending special, or active transit attack. Head
        /// poison must have expired and at least 7 clock units must have passed since
        /// woundRecoilAt.
        /// </summary>
        internal bool CanCheckpointSwim => scheduler != null
            && (state == JormCombatState.Roaming || state == JormCombatState.Engaged || state == JormCombatState.Suspended)
            && (!boss.Aggro || AutomaticFight) && !CoopCommitted && !PausePatrol && !HasDiagnosticMotion
            && !ScenarioActive && !ScenarioSettling && !StaggerActive && !RollSettling
            && peaceful?.Action == null && !BoardOrCounterWindow && !ForcedAchtzaehne && !RageSpecialPending
            && !postBreachGate && !AwaitingAttackRecovery(JormungandrCombatClock.Now)
            && headPoisonUntil <= JormungandrCombatClock.Now && JormungandrCombatClock.Now >= woundRecoilAt + 7d
            && hatredDebugAction < 0 && transitAttack == TransitAttack.None;

        private bool ParallelRunning(JormRunningAction action)
        {
            foreach (ParallelStrike strike in parallelStrikes)
            {
                // The null-conditional lets empty lanes compare as null without throwing.
                if (strike?.Action == action) return true;
            }
            return false;
        }

        private bool ParallelOwnTargetBusy(Player player)
        {
            // Checks only this controller's parallel strike lanes, unlike ParallelTargetBusy,
            // which also counts the main fight and hatred targets.
            foreach (ParallelStrike strike in parallelStrikes) if (strike != null && strike.Target == player) return true;
            return false;
        }

        private bool ParallelTargetBusy(Player player)
        {
            // A player is busy if the main fight action or the active hatred cast targets them, or
            // if any parallel lane does.
            if ((fightAction != null && fightTarget == player) || (hatredAttack.HasValue && hatredTarget == player)) return true;
            foreach (ParallelStrike strike in parallelStrikes) if (strike != null && strike.Target == player) return true;
            return false;
        }

        private JormBodyResource ParallelReserved(double now)
        {
            // Combines scheduler reservations with those of regional casts other than the active
            // one, plus the active cast's release resources while it is releasing.
            var reservations = scheduler.Reserved | RegionalHatredReservations;
            if (HatredReleasing) reservations |= hatredReleaseResources;
            // Running intent is a body reservation in the same variable the
            // scheduler checks, so parallel and custodian actions share one
            // physical queue even when nothing has reached the move's marker.
            foreach (JormRunningAction running in scheduler.Running)
            {
                // Wave, slam and roll move the whole serpent, so while any of them runs no
                // parallel lane can claim a section.
                if (running.Definition.Id == FightWaveSpec.Id || running.Definition.Id == FightSlamSpec.Id
                    || running.Definition.Id == FightRollSpec.Id) reservations |= JormBodyResource.WholeBody;
            }
            return reservations;
        }

        /// <summary>
        /// Parallel attacks need the remote controller session, an engaged automatic fight, and no
        /// dive, breach, rescue, rise, coil or other whole-body sequence in progress.
        /// </summary>
        private bool ParallelAllowed => JormungandrNetworkSession.RemoteController
            && state == JormCombatState.Engaged && AutomaticFight && !JormungandrCombatDebugMenu.IsOpen
            && !ScenarioActive && !ScenarioSettling && !StaggerActive && !boss.SharedHealth.Dead
            && !boss.SpawnEmergenceActive && !boss.WaterRescueClosing && !Dive.Present
            && !Threat.Busy && !rageBreaches.Active && !ForcedAchtzaehne && !AchtzaehneActive
            && !postBreachGate && !RageSpecialPending && !BoardOrCounterWindow && !awaitingReturn
            && transitAttack == TransitAttack.None && riseAction == null && fightCoil == null;

        private void SelectParallelAttacks(double now)
        {
            if (JormungandrNetworkSession.DrainRegular) return;
            // During sea hatred, lanes run hatred casts instead of situational moves.
            if (boss.Emotes.SeaHatred)
            {
                SelectRegionalHatred(now);
                return;
            }
            if (!ParallelAllowed || now < parallelDecision) return;
            // Decisions are throttled to one every 0.35 clock units.
            parallelDecision = now + .35;
            // When no main fight or hatred action is active, the scheduler has a running action
            // and the next offense is due, this decision is skipped.
            if (fightAction == null && !hatredAttack.HasValue && scheduler.Running.Count > 0 && now >= nextOffense) return;
            parallelPlayers.Clear();
            foreach (Player player in Player.GetAllPlayers()) if (IsEncounterPlayer(player)) parallelPlayers.Add(player);
            // Sorting by player ID gives the lane cursors a stable order to index, whatever order
            // GetAllPlayers returns.
            parallelPlayers.Sort((a, b) => a.GetPlayerID().CompareTo(b.GetPlayerID()));
            // Parallel strikes are only a multi-player feature; a single player gets none.
            if (parallelPlayers.Count < 2) return;
            for (int lane = 0; lane < 3; lane++)
            {
                JormBodyResource bodyPart = JormParallelRules.Section(lane);
                // A lane is skipped while it holds a strike, while its cooldown runs, or while its
                // body section is reserved.
                if (parallelStrikes[lane] != null || now < parallelReady[lane]
                    || !JormParallelRules.Free(bodyPart, ParallelReserved(now))) continue;
                bool started = false;
                for (int offset = 0; offset < parallelPlayers.Count && !started; offset++)
                {
                    // The search starts from the lane's player cursor. After a start, the cursor
                    // moves just past the chosen player so the next strike favours someone else.
                    int playerIndex = JormParallelRules.FairIndex(parallelPlayers.Count, parallelPlayerCursor[lane], offset);
                    Player player = parallelPlayers[playerIndex];
                    JormTarget tags = boss.Targeting.Classify(player);
                    // Prefer unclaimed targets, but a busy match still logs its
                    // true reason before the fair search moves to the next one.
                    bool targetBusy = ParallelTargetBusy(player);
                    for (int move = 0; move < SituationalMoves.Length; move++)
                    {
                        int definitionIndex = JormParallelRules.FairIndex(SituationalMoves.Length, parallelMoveCursor[lane], move);
                        var (definition, _, _, relativeRadius, _, _, _, _) = SituationalMoves[definitionIndex];
                        // Only moves whose resources match this lane's body section exactly are
                        // candidates.
                        if (definition.Resources != bodyPart) continue;
                        // A busy target logs target_busy for every matching move and never starts
                        // one, so the outer loop moves on to the next player.
                        string verdict = targetBusy ? "target_busy" : SituationalCandidateReason(SituationalMoves[definitionIndex], player, tags, now);
                        if (verdict != "eligible") { Choice("parallel", definition.Id, player, verdict + " lane=" + bodyPart.ToString()); continue; }
                        Choice("parallel", definition.Id, player, "eligible lane=" + bodyPart.ToString());
                        // After TryStart succeeds, the new action is found again by its Id in
                        // scheduler.Running; if several match, the last one is used.
                        if (!scheduler.TryStart(definition, now, out _, true)) continue;
                        JormRunningAction running = null;
                        foreach (JormRunningAction candidate in scheduler.Running)
                            if (candidate.Definition.Id == definition.Id) running = candidate;
                        if (running == null) continue;
                        running.LocalizedMotion = true;
                        // Side is -1 when the player lies behind the surface normal at the move's
                        // relative radius, and 1 otherwise, including when Surface returns false.
                        running.Side = boss.Surface(relativeRadius, 0f, out Vector3 surface, out Vector3 normal) && Vector3.Dot(player.transform.position - surface, normal) < 0f ? -1 : 1;
                        var strike = new ParallelStrike { Action = running, Target = player, Move = definitionIndex,
                            Point = player.transform.position, WarnedAt = now };
                        // For a target on the boss, the impact point is tied to the nearest rune
                        // bone by squared distance and stored in that bone's local space, so the
                        // strike rides along as the body moves.
                        if (JormTargetRules.OnBoss(tags)) {
                            float nearestBone = float.PositiveInfinity;
                            for (int bone = 0; bone < 82; bone++) {
                                Transform rune = boss.RuneBone(bone);
                                float bonePointDistance = (rune.position - strike.Point).sqrMagnitude;
                                if (bonePointDistance < nearestBone) {
                                    nearestBone = bonePointDistance;
                                    strike.Anchor = bone;
                                    strike.Local = rune.InverseTransformPoint(strike.Point);
                                }
                            }
                        }
                        parallelStrikes[lane] = strike;
                        // zoneUseOrder is a rising counter, so a higher zoneLastUsed value means
                        // the zone was used more recently.
                        zoneLastUsed[definitionIndex] = ++zoneUseOrder;
                        MarkAttackAttention(player, now, "parallel_" + definition.Id);
                        parallelPlayerCursor[lane] = (playerIndex + 1) % parallelPlayers.Count;
                        parallelMoveCursor[lane] = (definitionIndex + 1) % SituationalMoves.Length;
                        // The lane cools down until the action ends plus 6 units in rage or 8
                        // otherwise.
                        parallelReady[lane] = running.EndAt + (Rage ? 6d : 8d);
                        JormungandrAudio.Telegraph(definition.Id, bodyPart, boss);
                        DrawParallelWarning(lane, strike);
                        JormungandrDiagnostics.Event("COOP_REGION_START", "part=" + bodyPart.ToString() + " id=" + definition.Id + " player=" + player.GetPlayerID().ToString() + " tags=" + tags.ToString() + " impact=" + (now + definition.Windup + definition.Active).ToString());
                        // Setting started and breaking ends both the move and player loops, so
                        // each lane starts at most one strike per decision.
                        started = true;
                        break;
                    }
                }
            }
        }

        private void DrawParallelWarning(int lane, ParallelStrike strike)
        {
            var move = SituationalMoves[strike.Move];
            // Each lane owns two effect slots: lane*2 for the outer ring (orange, radius Item6)
            // and lane*2+1 for the inner ring. Lane 2 uses slots 4 and 5. Both rings are drawn 1.8
            // below the strike point.
            parallelEffects.MoveSkill(lane * 2, strike.Point - Vector3.up * 1.8f, move.Item6, new Color(1f, .46f, .1f));
            float innerRadius = ZoneInnerRadius(move.Item1.Id, move.Item6);
            // The inner ring is drawn only when the move has an inner radius greater than zero.
            if (innerRadius > 0f) parallelEffects.MoveSkill(lane * 2 + 1, strike.Point - Vector3.up * 1.8f, innerRadius, new Color(.2f, 1f, .73f));
        }

        private void HideParallelWarning(int lane)
        {
            parallelEffects.HideSkill(lane * 2); parallelEffects.HideSkill(lane * 2 + 1);
        }

        private void TickParallelAttacks(double now)
        {
            // Warning markers are redrawn at most every 0.1 clock units, not every frame.
            bool markerTick = now >= parallelMarkerAt;
            if (markerTick) parallelMarkerAt = now + .1;
            for (int lane = 0; lane < 3; lane++)
            {
                ParallelStrike strike = parallelStrikes[lane];
                if (strike == null) continue;
                bool stillRunning = false;
                foreach (JormRunningAction running in scheduler.Running) if (running == strike.Action) { stillRunning = true; break; }
                // A strike is cancelled and its lane freed if the scheduler has dropped its
                // action, if parallel attacks are no longer allowed, or if the target has left the
                // encounter or is climbing.
                if (!stillRunning || !ParallelAllowed || !IsEncounterPlayer(strike.Target) || boss.Targeting.IsClimbing(strike.Target))
                {
                    scheduler.Cancel(strike.Action.Definition.Id, now, "regional_cancel");
                    HideParallelWarning(lane); parallelStrikes[lane] = null; continue;
                }
                // Anchored strikes recompute the world point from the stored bone-local offset
                // every tick.
                if (strike.Anchor >= 0) strike.Point = boss.RuneBone(strike.Anchor).TransformPoint(strike.Local);
                var definition = strike.Action.Definition;
                // Impact happens once, at the time EarliestImpact gives from the scheduled
                // windup-plus-active end, the warning time and 1.2.
                if (!strike.Fired && now >= JormTargetRules.EarliestImpact(strike.Action.StartedAt + definition.Windup
                    + definition.Active, strike.WarnedAt, 1.2))
                {
                    strike.Fired = true;
                    HideParallelWarning(lane);
                    var move = SituationalMoves[strike.Move];
                    foreach (Player player in Player.GetAllPlayers())
                    {
                        if (!IsEncounterPlayer(player) || boss.Targeting.IsClimbing(player)) continue;
                        // An anchored strike hits only players whose classification shares a tag
                        // with the move's Item3 mask.
                        if (strike.Anchor >= 0 && (boss.Targeting.Classify(player) & move.Item3) == 0) continue;
                        Vector3 delta = player.transform.position - strike.Point;
                        // Vertical tolerance is 6 for anchored strikes and 10 for surface strikes.
                        // The horizontal squared distance must fall in the band between the inner
                        // radius and Item6.
                        if (Mathf.Abs(delta.y) > (strike.Anchor >= 0 ? 6 : 10)
                            || !JormTargetRules.InImpactBand(delta.x * delta.x + delta.z * delta.z,
                                move.Item6, ZoneInnerRadius(move.Item1.Id, move.Item6))) continue;
                        // Damage is Item7 plus 2 for each Mood step above Item2. For example,
                        // Item7 = 10, Item2 = 3 and Mood = 5 give 14; Mood at or below Item2 adds
                        // nothing.
                        FightHit(player, strike.Point, move.Item7 + 2 * Math.Max(0, Mood - move.Item2), move.Item1.Id,
                            strike.WarnedAt, false, false, "Parallel " + JormParallelRules.Section(lane).ToString());
                    }
                    // Only unanchored strikes, which sit in the water, make a surface splash.
                    if (strike.Anchor < 0) parallelEffects.SurfaceSplash(strike.Point, boss.SeaLevel, move.Item6, now);
                    JormungandrDiagnostics.Event("COOP_REGION_IMPACT", "part=" + JormParallelRules.Section(lane).ToString() + " id=" + move.Item1.Id + " player=" + strike.Target.GetPlayerID().ToString());
                }
                // The lane stays claimed until the action's end even after impact; warnings are
                // refreshed only before the strike fires.
                if (now >= strike.Action.EndAt) { HideParallelWarning(lane); parallelStrikes[lane] = null; }
                else if (!strike.Fired && markerTick) DrawParallelWarning(lane, strike);
            }
            parallelEffects.Tick(now);
        }

        private void ClearParallelAttacks()
        {
            // Clears the lane slots and effects only; it makes no scheduler calls.
            for (int lane = 0; lane < 3; lane++) parallelStrikes[lane] = null;
            parallelEffects.Clear();
        }

        /// <summary>
        /// With no current cast set, the main hatred cast is the context.
        /// </summary>
        private HatredCast ActiveHatred => currentHatred ?? mainHatred;

        /// <summary>
        /// The finally block restores the previous context even if the action throws, so nested
        /// contexts unwind in order.
        /// </summary>
        private void InHatredContext(HatredCast context, Action action)
        {
            HatredCast previous = currentHatred;
            try
            {
                currentHatred = context;
                action();
            }
            finally
            {
                currentHatred = previous;
            }
        }

        /// <summary>
        /// Each of these properties forwards to ActiveHatred, so shared hatred code reads and
        /// writes whichever cast is current.
        /// </summary>
        private JormHateSkill? hatredAttack { get => ActiveHatred.Skill; set => ActiveHatred.Skill = value; }
        private Player hatredTarget { get => ActiveHatred.Target; set => ActiveHatred.Target = value; }
        private double hatredStarted { get => ActiveHatred.Started; set => ActiveHatred.Started = value; }
        private double hatredWindup { get => ActiveHatred.Windup; set => ActiveHatred.Windup = value; }
        private double hatredActive { get => ActiveHatred.Active; set => ActiveHatred.Active = value; }
        private double hatredFxAt { get => ActiveHatred.FxAt; set => ActiveHatred.FxAt = value; }
        private int hatredBeat { get => ActiveHatred.Beat; set => ActiveHatred.Beat = value; }
        private int hatredSide { get => ActiveHatred.Side; set => ActiveHatred.Side = value; }
        private bool hatredSpecialAttack { get => ActiveHatred.Special; set => ActiveHatred.Special = value; }
        private Vector3 hatredAim { get => ActiveHatred.Aim; set => ActiveHatred.Aim = value; }
        private Vector3 hatredHeading { get => ActiveHatred.Heading; set => ActiveHatred.Heading = value; }
        private Vector3 hatredSweepDirection { get => ActiveHatred.Sweep; set => ActiveHatred.Sweep = value; }
        private double hatredReleaseAt { get => ActiveHatred.ReleaseAt; set => ActiveHatred.ReleaseAt = value; }
        private float hatredReleaseRoll { get => ActiveHatred.ReleaseRoll; set => ActiveHatred.ReleaseRoll = value; }
        private JormBodyResource hatredReleaseResources { get => ActiveHatred.ReleaseResources; set => ActiveHatred.ReleaseResources = value; }
        private bool mawRelease { get => ActiveHatred.MawRelease; set => ActiveHatred.MawRelease = value; }
        private JormungandrDiveEffects hatredEffects => ActiveHatred.Effects;
        private List<HatredImpact> hatredImpacts => ActiveHatred.Impacts;
        private Vector3[] hatredPoseBase => ActiveHatred.PoseBase;
        private Vector3[] hatredPoseDelta => ActiveHatred.PoseDelta;
        private Vector3[] hatredReleaseDelta => ActiveHatred.ReleaseDelta;

        /// <summary>
        /// The main cast releases over 6 clock-rate units and regional casts over 2.
        /// </summary>
        private double HatredReleaseDuration => (ActiveHatred == mainHatred ? 6 : 2) * JormungandrCombatClock.Rate;

        /// <summary>
        /// For example, a regional cast with ReleaseAt 100 at rate 1 counts as releasing until 102.
        /// Setting ReleaseAt to -1000 puts it far outside that window.
        /// </summary>
        private bool CastReleasing(HatredCast cast, double now) =>
            now < cast.ReleaseAt + (cast == mainHatred ? 6 : 2) * JormungandrCombatClock.Rate;

        private bool AnyRegionalHatredBusy
        {
            get
            {
                foreach (HatredCast cast in regionalHatred)
                {
                    if (cast.Skill.HasValue || CastReleasing(cast, JormungandrCombatClock.Now)) return true;
                }
                return false;
            }
        }

        private JormBodyResource RegionalHatredReservations
        {
            get
            {
                var result = JormBodyResource.None;
                double now = JormungandrCombatClock.Now;
                foreach (HatredCast cast in regionalHatred)
                {
                    // The active cast is skipped so that it is not blocked by its own reservation
                    // while it is being selected or ticked.
                    if (cast == ActiveHatred) continue;
                    if (cast.Skill.HasValue) result |= cast.ReleaseResources;
                    if (CastReleasing(cast, now)) result |= cast.ReleaseResources;
                }
                return result;
            }
        }

        private bool RegionalHatredTargetBusy(Player player)
        {
            // The main cast is counted only when a regional cast is the active context.
            if (ActiveHatred != mainHatred && mainHatred.Skill.HasValue && mainHatred.Target == player) return true;
            foreach (HatredCast cast in regionalHatred)
                if (cast != ActiveHatred && cast.Skill.HasValue && cast.Target == player) return true;
            return false;
        }

        private void PrepareHatredReservations(double now)
        {
            if (scheduler == null || boss?.Emotes.SeaHatred != true) return;
            foreach (JormRunningAction running in scheduler.Running)
            {
                // Scheduler actions are matched to casts by the "Hass_" prefix plus the skill
                // name. Each call extends the match's reservation by one clock-rate unit from now,
                // so reservations lapse if calls stop.
                if (mainHatred.Skill.HasValue && running.Definition.Id == "Hass_" + mainHatred.Skill.Value.ToString())
                    running.ReserveUntil(now + JormungandrCombatClock.Rate);
                foreach (HatredCast cast in regionalHatred)
                    if (cast.Skill.HasValue && running.Definition.Id == "Hass_" + cast.Skill.Value.ToString())
                        running.ReserveUntil(now + JormungandrCombatClock.Rate);
            }
        }

        private void CancelRegionalHatred(string reason)
        {
            // Every lane is reset, including idle ones, so no release pose or effect is left over.
            for (int lane = 0; lane < regionalHatred.Length; lane++)
            {
                HatredCast cast = regionalHatred[lane];
                if (cast.Skill.HasValue)
                {
                    var skill = cast.Skill.Value;
                    scheduler?.Cancel("Hass_" + skill.ToString(), JormungandrCombatClock.Now, reason);
                    // The skill cooldown is pushed to at least two rate units from now; an
                    // existing later ready time is kept.
                    hatredReady[skill] = Math.Max(hatredReady.TryGetValue(skill, out double stored) ? stored : 0,
                        JormungandrCombatClock.Now + 2f * JormungandrCombatClock.Rate);
                    JormungandrDiagnostics.Event("HASS_REGION_END", "id=" + skill.ToString()
                        + " part=" + JormParallelRules.Section(lane).ToString() + " reason=" + reason);
                }
                cast.Skill = null;
                cast.Target = null;
                cast.Impacts.Clear();
                // Moves ReleaseAt far into the past so CastReleasing reports false at once.
                cast.ReleaseAt = -1000;
                cast.ReleaseRoll = 0;
                Array.Clear(cast.PoseDelta, 0, 82);
                Array.Clear(cast.ReleaseDelta, 0, 82);
                cast.Effects.Clear();
                // Every lane waits 1.5 rate units before it can start a new cast.
                regionalHatredReady[lane] = JormungandrCombatClock.Now + 1.5 * JormungandrCombatClock.Rate;
            }
        }

        private void TickRegionalHatred(double now)
        {
            if (boss?.Emotes.SeaHatred != true) return;
            // Any shared action, a hatred special or a pending rider dive stops all regional casts
            // together.
            if (!ParallelAllowed || hatredSpecial || hatredRiderDiveAt > 0)
            {
                if (AnyRegionalHatredBusy) CancelRegionalHatred("shared_action_or_interrupt");
                return;
            }
            for (int lane = 0; lane < regionalHatred.Length; lane++)
            {
                HatredCast cast = regionalHatred[lane];
                if (cast.Skill.HasValue)
                {
                    if (!IsEncounterPlayer(cast.Target))
                    {
                        scheduler.Cancel("Hass_" + cast.Skill.Value.ToString(), now, "regional_target_lost");
                        cast.Skill = null; cast.Target = null; cast.Impacts.Clear(); cast.Effects.Clear();
                        // Instead of a hard reset, a lost target starts a release now, seeded with
                        // the last pose offset copied from PoseDelta.
                        cast.ReleaseAt = now; Array.Copy(cast.PoseDelta, cast.ReleaseDelta, 82);
                    }
                    else
                    {
                        HatredCast previous = currentHatred;
                        // The cast is made current only for the tick, so TickHatredAttack's hatred
                        // properties act on this lane.
                        try { currentHatred = cast; TickHatredAttack(now); }
                        finally { currentHatred = previous; }
                    }
                }
                // Effects tick for every lane, idle ones included, so fading effects can finish.
                cast.Effects.Tick(now);
            }
        }

        private void SelectRegionalHatred(double now)
        {
            if (!ParallelAllowed || !boss.Emotes.SeaHatred || hatredSpecial || hatredRiderDiveAt > 0 || now < regionalHatredDecision) return;
            // Regional decisions are throttled to one every 0.25 clock-rate units.
            regionalHatredDecision = now + .25 * JormungandrCombatClock.Rate;
            if (!mainHatred.Skill.HasValue && AnyRegionalHatredBusy && now >= hatredNextDecision) return;
            hatredCandidates.Clear();
            foreach (Player player in Player.GetAllPlayers())
                if (IsEncounterPlayer(player)) hatredCandidates.Add(player);
            hatredCandidates.Sort((a, b) => a.GetPlayerID().CompareTo(b.GetPlayerID()));
            if (hatredCandidates.Count < 2) return;
            for (int lane = 0; lane < 3; lane++)
            {
                HatredCast cast = regionalHatred[lane];
                JormBodyResource bodyPart = JormParallelRules.Section(lane);
                var reservations = scheduler.Reserved | RegionalHatredReservations;
                // A main cast that is still releasing keeps its body resources off limits.
                if (CastReleasing(mainHatred, now)) reservations |= mainHatred.ReleaseResources;
                if (cast.Skill.HasValue || CastReleasing(cast, now) || now < regionalHatredReady[lane]
                    || (reservations & bodyPart) != 0) continue;
                bool started = false;
                for (int offset = 0; offset < hatredCandidates.Count && !started; offset++)
                {
                    int playerIndex = JormParallelRules.FairIndex(hatredCandidates.Count, regionalHatredPlayer[lane], offset);
                    Player player = hatredCandidates[playerIndex];
                    JormTarget tags = boss.Targeting.Classify(player);
                    // Players already targeted by another hatred cast or by a parallel lane, and
                    // players who are climbing, are passed over.
                    if (RegionalHatredTargetBusy(player) || ParallelOwnTargetBusy(player) || (tags & JormTarget.Climbing) != 0)
                        continue;
                    int checkedMask = 0;
                    // Each pass picks the highest-scoring eligible skill not yet tried. If
                    // StartHatredAttack rejects it, the skill is marked in checkedMask and the
                    // next pass tries the runner-up.
                    for (int pass = 0; pass < NativeBiteChoice; pass++)
                    {
                        int definitionIndex = -1; int best = int.MinValue;
                        float distance = Vector3.Distance(boss.Point(0), player.transform.position);
                        for (int skillOffset = 0; skillOffset < NativeBiteChoice; skillOffset++)
                        {
                            int index = JormParallelRules.FairIndex(NativeBiteChoice, regionalHatredSkill[lane], skillOffset);
                            // One bit per skill index, so this mask covers only indices below 32.
                            if ((checkedMask & (1 << index)) != 0) continue;
                            var candidate = (JormHateSkill)index;
                            if (JormParallelRules.HatredResources(candidate, false) != bodyPart) continue;
                            // Zornadern is offered only to players on the serpent's body.
                            if (candidate == JormHateSkill.Zornadern && (tags & JormTarget.OnBody) == 0) continue;
                            string verdict = HatredCandidateReason(candidate, player, tags, distance, now);
                            if (verdict != "eligible") { Choice("hatred_region", candidate.ToString(), player, verdict); continue; }
                            int score = HatredScore(index, tags);
                            // A strict greater-than keeps the earliest candidate in fair order
                            // when scores tie.
                            if (score > best) { definitionIndex = index; best = score; }
                        }
                        if (definitionIndex < 0) break;
                        checkedMask |= 1 << definitionIndex;
                        var skill = (JormHateSkill)definitionIndex;
                        Choice("hatred_region", skill.ToString(), player, "eligible");
                        HatredCast previous = currentHatred;
                        try
                        {
                            currentHatred = cast;
                            started = StartHatredAttack(skill, player, now, false);
                        }
                        finally
                        {
                            currentHatred = previous;
                        }
                        if (!started) continue;
                        // Records the lane's body section so other lanes see it as reserved for as
                        // long as the cast runs or releases.
                        cast.ReleaseResources = bodyPart;
                        regionalHatredReady[lane] = now + 1.5 * JormungandrCombatClock.Rate;
                        regionalHatredPlayer[lane] = (playerIndex + 1) % hatredCandidates.Count;
                        regionalHatredSkill[lane] = (definitionIndex + 1) % NativeBiteChoice;
                        JormungandrDiagnostics.Event("HASS_REGION_START", "id=" + skill.ToString()
                            + " part=" + bodyPart.ToString() + " player=" + player.GetPlayerID().ToString() + " tags=" + tags.ToString());
                        break;
                    }
                }
            }
        }

        private void ApplyHatredPose(Transform[] bones, double now)
        {
            HatredCast previous = currentHatred;
            try
            {
                currentHatred = mainHatred;
                // The main cast is posed first; each busy or releasing regional cast then applies
                // its pose over the same bones in lane order.
                ApplyHatredContextPose(bones, now);
                foreach (HatredCast cast in regionalHatred)
                    if (cast.Skill.HasValue || CastReleasing(cast, now))
                    {
                        currentHatred = cast;
                        ApplyHatredContextPose(bones, now);
                    }
            }
            finally
            {
                currentHatred = previous;
            }
        }

        internal bool HatredFlankOpening(int bone, Vector3 point)
        {
            bool opening = false;
            // Checks the main cast first, then each regional cast, and returns at the first that
            // reports an opening for the bone.
            InHatredContext(mainHatred, () => { opening = ActiveHatredFlankOpening(bone, point); });
            if (opening) return true;
            foreach (HatredCast cast in regionalHatred)
            {
                InHatredContext(cast, () => { opening = ActiveHatredFlankOpening(bone, point); });
                if (opening) return true;
            }
            return false;
        }

        private void DisposeRegionalHatred()
        {
            foreach (HatredCast cast in regionalHatred) cast.Effects.DisposeCombatAudio();
        }

        /// <summary>
        /// Time left until the deadline, never negative.
        /// </summary>
        private static double Remaining(double deadline, double now) => Math.Max(0, deadline - now);

        private static double ReadBounded(BinaryReader r, double max)
        {
            double value = r.ReadDouble();
            // Rejects NaN, infinities and values outside 0..max, so a corrupt stream cannot set a
            // timer beyond its horizon.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > max) throw new InvalidDataException("regular time");
            return value;
        }

        /// <summary>
        /// Writes no length; the reader must be given the same array length.
        /// </summary>
        private static void WriteInts(BinaryWriter w, int[] values) { foreach (int value in values) w.Write(value); }

        /// <summary>
        /// The length comes from the caller, not the stream, because WriteInts writes no count.
        /// Both ends must agree on the array length or every later field is misread.
        /// </summary>
        private static int[] ReadInts(BinaryReader r, int length)
        {
            var values = new int[length];
            // Counters are never negative, so a negative value means the stream is misaligned or
            // corrupt.
            for (int index = 0; index < length; index++) { values[index] = r.ReadInt32(); if (values[index] < 0) throw new InvalidDataException("regular counter"); }
            return values;
        }

        private static void WriteAttention(BinaryWriter w, Dictionary<long, double> values, double now, double horizon)
        {
            var ordered = new List<KeyValuePair<long, double>>();
            // Keeps entries with a non-zero key, a time not later than now and an age under the
            // horizon. For example, with now 50 and horizon 30, times 50, 45 and 10 give ages 0, 5
            // and 40, so the last is dropped.
            foreach (var value in values) if (value.Key != 0 && value.Value <= now && now - value.Value < horizon) ordered.Add(value);
            // Most recent first, with the lower key first on a tie, so the same table always
            // serialises the same way.
            ordered.Sort((a, b) => { int recent = b.Value.CompareTo(a.Value); return recent != 0 ? recent : a.Key.CompareTo(b.Key); });
            int count = Math.Min(SlamWaterRight, ordered.Count);
            w.Write(count);
            // Writes ages relative to now rather than absolute times, so the data stays the same
            // whatever the reader's clock reads.
            for (int index = 0; index < count; index++) { w.Write(ordered[index].Key); w.Write(now - ordered[index].Value); }
        }

        private static void ReadAttention(BinaryReader r, Dictionary<long, double> values, double horizon)
        {
            int count = r.ReadInt32();
            // The count is capped at the same SlamWaterRight limit the writer uses.
            if (count < 0 || count > SlamWaterRight) throw new InvalidDataException("regular attention count");
            for (int index = 0; index < count; index++)
            {
                long key = r.ReadInt64(); double age = ReadBounded(r, horizon);
                // A zero key, or a key already in the dictionary from this stream or from before,
                // is treated as corrupt data.
                if (key == 0 || values.ContainsKey(key)) throw new InvalidDataException("regular attention ID");
                // The dictionary receives the ages as read, not absolute times.
                values.Add(key, age);
            }
        }
    }
}
