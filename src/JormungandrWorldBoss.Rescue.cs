/*
 * Steers the serpent through a water rescue and back onto its patrol. MoveWaterRescue starts a
 * rescue when the steering target is a live swimmer inside the arena and at least 100 units from
 * every body point. It follows a planned path toward that swimmer and may hold there and open the
 * combat rescue. It then returns to the patrol circle along a path from PlanRescueReturn, or
 * creeps inward with MoveRescueFallback when no path is found. The rescue fields, patrol,
 * travelled and nextSteering are shared by these steps and are reset at start, on arrival and by a
 * two-second stall watchdog; the other members probe combat contact, open recontact windows, test
 * whether poses, ship rings and attack shapes fit deep water inside the arena, and expose health,
 * blob and scale-vein state.
 */
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrWorldBoss : MonoBehaviour
    {
        /// <summary>
        /// Turns the head's angle around the patrol centre into an arc distance, then samples
        /// rejoin points around that estimate in 15-degree arc steps. Each point is tried heading
        /// both with and against the patrol direction. The shortest length accepted so far is
        /// passed to TryOrientedRescue as its bound, and each accepted path replaces the previous
        /// one. The search stops at the first path shorter than 100 units; otherwise all 48 tries
        /// run.
        /// </summary>
        private bool PlanRescueReturn()
        {
            Vector3 delta = transform.position - patrol.Center;
            // Dividing by Sign gives distance in the patrol's travel direction. For example,
            // radius 200, an angle 0.5 rad past StartAngle and Sign 1 give an estimate of 100.
            float estimate = (Mathf.Atan2(delta.z, delta.x) -
                patrol.StartAngle) * patrol.Radius / patrol.Sign;
            JormRescuePath best = null;
            float bestOffset = 0f;
            bool bestReverse = false;
            bool found = false;
            for (int step = 0; step < 24 && !found; step++)
                for (int side = 1; side >= -1 && !found; side -= 2)
                {
                    // n runs 0, 1, -1, 2, -2 and so on up to 12, so nearer rejoin points are tried
                    // first; one unit of n is π·R/12 of arc, 15 degrees of the circle.
                    int n = step == 0 ? 0 : (step + 1) / 2 * (step % 2 == 0 ? -1 : 1);
                    float candidate = estimate + n * Mathf.PI * patrol.Radius / 12f;
                    Vector3 point = patrol.Position(candidate);
                    // side -1 reverses the heading so the path may arrive travelling against the
                    // patrol; bestReverse records this so the patrol can be flipped on arrival.
                    Vector3 heading = patrol.Forward(candidate) * side;
                    if (TryOrientedRescue(
                        point, heading, out JormRescuePath path, best?.Length ?? double.PositiveInfinity))
                    {
                        best = path;
                        bestOffset = candidate;
                        bestReverse = side < 0;
                        if (best.Length < 100.0) found = true;
                    }
                }
            if (best == null)
                return false;
            // Installing the path with travel 0 and rescueReturning set makes the return branch of
            // MoveWaterRescue follow it; rescueRejoinDistance becomes travelled once the path
            // completes.
            rescuePath = best;
            rescueTravel = 0.0;
            rescueStallSeconds = 0f;
            rescueRejoinDistance = bestOffset;
            rescueReturning = true;
            rescueRejoinReverse = bestReverse;
            JormungandrDiagnostics.Event("ARENA_PATH_ACCEPT",
                "kind=rescue_rejoin length=" + best.Length +
                " reverse=" + bestReverse);
            return true;
        }
        /// <summary>
        /// Accepts any point that passes the normal route sample. Otherwise it accepts the point
        /// only as recovery: the start must already lie horizontally beyond ArenaRadius minus the
        /// route clearance, and the point must be strictly closer to the centre than the start.
        /// With water set, DiveTerrain must also succeed with a floor value of at least 20 at the
        /// point and 21 units to each side across the heading.
        /// </summary>
        private bool ArenaRecoverySample(
            Vector3 point, Vector3 heading, Vector3 start, bool water)
        {
            if (ArenaRouteSample(point, heading, water))
                return true;
            Vector3 oldDelta = start - patrol.Center;
            Vector3 newDelta = point - patrol.Center;
            // Heights are dropped so only horizontal distance from the centre counts.
            oldDelta.y = newDelta.y = 0f;
            if (oldDelta.magnitude <= ArenaRadius - ArenaRouteClearance ||
                newDelta.sqrMagnitude >= oldDelta.sqrMagnitude)
                return false;
            if (!water)
                return true;
            Vector3 wing = Vector3.Cross(Vector3.up, heading.normalized) * 21f;
            foreach (Vector3 probe in new[] { point, point - wing, point + wing })
                if (!DiveTerrain(probe, out float floor, out bool shallow,
                    out string reason) || floor < 20f)
                    return false;
            return true;
        }
        /// <summary>
        /// Moves toward the patrol centre without a path. Every 0.35 s it simulates three arcs
        /// (turn -1, 0, +1) and keeps the clear one that scores lowest; 2 marks that no arc was
        /// clear. Between checks the last choice is reused: each frame the heading turns at 6/72
        /// radians per second of scaled time and the head moves 6 units per second. If that step
        /// fails, or no arc was clear, the head only turns in place toward the centre. Always
        /// returns true.
        /// </summary>
        private bool MoveRescueFallback(float seconds)
        {
            Vector3 position = transform.position;
            Vector3 toward = patrol.Center - position;
            toward.y = 0f;
            Vector3 next = position;
            Vector3 heading = transform.forward;
            if (Time.time >= rescueFallbackCheck)
            {
                rescueFallbackCheck = Time.time + 0.35f;
                rescueFallbackTurn = 2;
                float best = float.PositiveInfinity;
                foreach (int candidate in new[] { -1, 0, 1 })
                {
                    Vector3 aim = transform.forward;
                    Vector3 cursor = position;
                    bool clear = true;
                    const float turnRate = 6f;
                    // Each simulated step turns by 6·0.25/72 rad, about 1.2 degrees, moves 1.5
                    // units, and widens the body-crossing test radius from 1.5 up to 12.
                    for (int step = 0; step < 8; step++)
                    {
                        aim = Quaternion.AngleAxis(
                            candidate * turnRate * 0.25f / 72f * Mathf.Rad2Deg,
                            Vector3.up) * aim;
                        cursor += aim * 1.5f;
                        if (!ArenaRecoverySample(
                            cursor, aim, position, true) ||
                            RouteCrossesBody(cursor, 12f * (step + 1) / 8f))
                        {
                            clear = false;
                            break;
                        }
                    }
                    if (!clear)
                        continue;
                    // The score is distance to the centre plus 0.15 per degree still off the
                    // centre direction; an arc ending 50 units away while aimed 20 degrees off
                    // scores 50 + 3 = 53.
                    float remaining =
                        Vector3.Distance(cursor, patrol.Center) + Vector3.Angle(aim, toward) *
                        0.15f;
                    if (remaining < best)
                    {
                        best = remaining;
                        rescueFallbackTurn = candidate;
                    }
                }
            }
            if (rescueFallbackTurn != 2)
            {
                heading = Quaternion.AngleAxis(
                    rescueFallbackTurn * 6f * seconds / 72f * Mathf.Rad2Deg,
                    Vector3.up) * transform.forward;
                // The step follows the average of the old and new heading. Its sample uses
                // water=false, so only the route rule or the inward-progress rule applies, without
                // depth probes.
                next = position + (transform.forward + heading).normalized * 6f * seconds;
                if (!ArenaRecoverySample(next, heading, position, false))
                {
                    // A failed step leaves the head in place and forces turning in place until the
                    // next 0.35 s check.
                    next = position;
                    rescueFallbackTurn = 2;
                }
            }
            if (rescueFallbackTurn == 2)
            {
                // next is still the current position here, so the serpent rotates toward the
                // centre without moving. The blocked event is logged at most every 3 s.
                var turned = JormFinalPolishRules.TurnHeading(
                    Planar(transform.forward), Planar(toward), 6.0, seconds);
                heading = new Vector3(turned.X, 0f, turned.Y);
                if (Time.time >= rescueBlockedLog)
                {
                    rescueBlockedLog = Time.time + 3f;
                    JormungandrDiagnostics.Event("ARENA_PATH_BLOCKED",
                        "kind=recovery no_safe_arc=true root=" + position);
                }
            }
            transform.SetPositionAndRotation(next, Quaternion.LookRotation(heading));
            RecordSwimTrail(next);
            return true;
        }
        /// <summary>
        /// True while a rescue is steering toward a still-valid swimmer, no hold is running (a hold
        /// time of 0 counts as none), and every body point is more than 38 units horizontally from
        /// them.
        /// </summary>
        internal bool WaterRescueClosing
        {
            get
            {
                return rescueSteering && IsRescueCandidate(rescuePlayer) &&
                    rescueHoldUntil <= Time.time &&
                    TargetBodyDistanceSquared(rescuePlayer) > 38f * 38f;
            }
        }
        /// <summary>
        /// A rescue target must be alive, not debug-flying, inside the engaged arena, in water, and
        /// not reported on a boat; with no Targeting component the boat check does not block.
        /// </summary>
        private bool IsRescueCandidate(Player p)
        {
            return p != null && p.GetHealth() > 0f && !p.IsDebugFlying() &&
                IsInsideCombatArena(p.transform.position, true) &&
                JormungandrTargeting.IsInWater(p) &&
                Targeting?.IsOnBoat(p) != true;
        }
        /// <summary>
        /// Per-frame rescue driver. When no rescue is running and none may start, it returns false
        /// and changes nothing; once a rescue starts it returns true every frame, holding still
        /// included. Starting requires no pause, no pending dive rejoin, no active combat route and
        /// a passed retry time. The steering target must also be a rescue candidate at least 100
        /// units from every body point.
        /// </summary>
        private bool MoveWaterRescue(bool paused)
        {
            if (!rescueSteering)
            {
                Player target = combat?.SteeringTarget;
                if (paused || DiveRejoinPending || CombatRouteActive ||
                    Time.time < arenaRescueRetry || !IsRescueCandidate(target) ||
                    TargetBodyDistanceSquared(target) < 100f * 100f)
                    return false;
                rescueSteering = true;
                rescuePlayer = target;
                rescueHoldUntil = 0f;
                rescuePath = null;
                rescueReturning = false;
                rescueStallSeconds = 0f;
                rescueFallbackCheck = 0f;
                rescueFallbackTurn = 2;
                // The combat route and guarded tail route are dropped so they do not compete with
                // rescue steering.
                combatRoute.Clear();
                GuardedTailRouteActive = false;
                SeedPatrolTrail();
                JormungandrDiagnostics.Event("WATER_RESCUE_START",
                    "player=" + target.GetPlayerID() + " distance=" +
                    Vector3.Distance(transform.position, target.transform.position));
            }
            // While a dive is present the head is left where it is.
            if (combat?.Dive?.Present == true)
                return true;
            // Pauses and committed rescue motion also freeze the head; clearing the stall timer
            // keeps these frames from tripping the watchdog.
            if (paused || combat?.RescueMotionCommitted == true)
            {
                rescueStallSeconds = 0f;
                return true;
            }
            // wantsTarget chooses between swimming to the player and returning to the patrol. It
            // turns false once the player stops qualifying, the path reaches them, or the watchdog
            // drops them.
            bool wantsTarget = !rescueReturning && !DiveRejoinPending &&
                IsRescueCandidate(rescuePlayer);
            // Frame time is capped at 0.1 s before the combat clock rate scales it, so one long
            // frame cannot jump far along the path.
            float seconds = Mathf.Min(Time.deltaTime, 0.1f) * (float)JormungandrCombatClock.Rate;
            Vector3 next;
            Vector3 look;
            if (wantsTarget)
            {
                float targetSurface = Vector3.ProjectOnPlane(
                    rescuePlayer.transform.position - transform.position,
                    Vector3.up).magnitude;
                // The hold opens once per approach, only while rescueHoldUntil is 0. It needs some
                // body point within 28 of the player while the head is more than 40 away
                // horizontally, meaning the body is near but the head is not. The hold lasts 14 s.
                if (TargetBodyDistanceSquared(rescuePlayer) < 28f * 28f &&
                    targetSurface > 40f && rescueHoldUntil == 0f)
                {
                    rescueHoldUntil = Time.time + 14f;
                    combat.OpenWaterRescue(rescuePlayer);
                }
                // While the hold runs and the body is within 45 of the player, the serpent stays
                // still.
                if (rescueHoldUntil > Time.time &&
                    TargetBodyDistanceSquared(rescuePlayer) < 45f * 45f)
                    return true;
                Vector3 head = transform.position;
                Vector3 target = rescuePlayer.transform.position;
                // Replans when there is no path or the player has moved more than 35 units
                // horizontally from the last aimed point.
                if (rescuePath == null ||
                    Vector3.ProjectOnPlane(target - rescueAim, Vector3.up)
                    .sqrMagnitude > 35f * 35f)
                {
                    // If planning fails and no path exists, the player is dropped and retry is set
                    // to now, so the next frame plans the return at once. If a path is still set,
                    // it keeps being followed and the aim updates anyway, so no replan happens
                    // until the player moves another 35 units.
                    if (!PlanRescueApproach(target) && rescuePath == null)
                    {
                        rescuePlayer = null;
                        rescueReturning = false;
                        arenaRescueRetry = Time.time;
                        JormungandrDiagnostics.Event("ARENA_ROUTE_REJECT",
                            "kind=rescue fallback=continuous_rejoin");
                        return true;
                    }
                    rescueAim = target;
                }
                float speed = (float)JormFinalPolishRules.RescueSpeed(targetSurface);
                rescueTravel = rescuePath.Advance(
                    rescueTravel, speed * seconds);
                // The path is two-dimensional: its X and Y map to world x and z, and the head
                // keeps its current height.
                System.Numerics.Vector2 sample = rescuePath.At(rescueTravel, out System.Numerics.Vector2 heading);
                next = new Vector3(sample.X, head.y, sample.Y);
                look = new Vector3(heading.X, 0f, heading.Y);
                // On arrival the player is cleared but rescueSteering stays true, so later frames
                // plan the return to patrol. A different candidate within 45 units gets the combat
                // rescue opened at once.
                if (rescuePath.Complete(rescueTravel))
                {
                    JormungandrDiagnostics.Event("ARENA_PATH_END",
                        "kind=rescue length=" + rescuePath.Length + " reached=true");
                    rescuePath = null;
                    rescueHoldUntil = 0f;
                    rescuePlayer = null;
                    rescueReturning = false;
                    Player after = combat?.SteeringTarget;
                    if (IsRescueCandidate(after) && TargetBodyDistanceSquared(after) < 45f * 45f)
                        combat.OpenWaterRescue(after);
                }
            }
            else
            {
                // A return path is planned only when none is active. A retry time set by a failed
                // plan sends frames to MoveRescueFallback for 2 s.
                if (!rescueReturning || rescuePath == null)
                {
                    if (Time.time < arenaRescueRetry)
                        return MoveRescueFallback(seconds);
                    if (!PlanRescueReturn())
                    {
                        arenaRescueRetry = Time.time + 2f;
                        JormungandrDiagnostics.Event("ARENA_ROUTE_REJECT",
                            "kind=rescue_rejoin retry=2");
                        return MoveRescueFallback(seconds);
                    }
                }
                // Return travel is a fixed 12 units per second of scaled time.
                rescueTravel = rescuePath.Advance(
                    rescueTravel, 12f * seconds);
                System.Numerics.Vector2 sample = rescuePath.At(rescueTravel, out System.Numerics.Vector2 heading);
                next = new Vector3(sample.X, transform.position.y, sample.Y);
                look = new Vector3(heading.X, 0f, heading.Y);
                if (rescuePath.Complete(rescueTravel))
                {
                    // Completion snaps the head onto the patrol at the chosen rejoin distance. For
                    // a reverse rejoin the patrol is rebased at that distance, its Sign is flipped
                    // and travelled restarts at 0, so the patrol runs in the direction the path
                    // arrived in.
                    travelled = rescueRejoinDistance;
                    if (rescueRejoinReverse)
                    {
                        patrol = patrol.Rebase(travelled);
                        patrol.Sign = -patrol.Sign;
                        travelled = 0f;
                    }
                    next = patrol.Position(travelled);
                    look = patrol.Forward(travelled);
                    rescueReturning = rescueSteering = false;
                    rescuePlayer = null;
                    rescuePath = null;
                    // Steering waits 0.5 s after rejoining, and a pending dive rejoin gets a 5 s
                    // window.
                    nextSteering = Time.time + 0.5f;
                    if (DiveRejoinPending)
                        diveRejoinUntil = Time.time + 5f;
                    JormungandrDiagnostics.Event("WATER_RESCUE_END",
                        "reason=continuous_rejoin");
                }
            }
            // Watchdog: if a path is active but the head moves less than 1 mm per frame (squared
            // 1e-6) for more than 2 s of scaled time, the path and player are dropped. Retry is
            // set to now, so the next frame replans the return.
            if (rescueSteering && rescuePath != null && seconds > 0f)
            {
                rescueStallSeconds = (next - transform.position).sqrMagnitude < 0.000001f
                    ? rescueStallSeconds + seconds
                    : 0f;
                if (rescueStallSeconds > 2f)
                {
                    JormungandrDiagnostics.Event("ARENA_PATH_WATCHDOG",
                        "kind=rescue pathDistance=" + rescueTravel +
                        " length=" + rescuePath.Length);
                    rescuePath = null;
                    rescuePlayer = null;
                    rescueReturning = false;
                    rescueStallSeconds = 0f;
                    arenaRescueRetry = Time.time;
                }
            }
            transform.SetPositionAndRotation(next, Quaternion.LookRotation(look, Vector3.up));
            RecordSwimTrail(next);
            // Pace is logged at most every 2 s.
            if (Time.time >= rescueNextLog)
            {
                rescueNextLog = Time.time + 2f;
                JormungandrDiagnostics.Event("WATER_RESCUE_PACE",
                    "swimmer=" + wantsTarget + " pathDistance=" + rescueTravel +
                    " held=" + (rescueHoldUntil > Time.time));
            }
            return true;
        }
        /// <summary>
        /// Starts 48 s of tail pressure and moves the next steering decision to at most 0.75 s from
        /// now, never later than it already was.
        /// </summary>
        internal void ShortenRetreat()
        {
            tailPressureUntil = Time.time + 48f;
            nextSteering = Mathf.Min(nextSteering, Time.time + 0.75f);
        }
        /// <summary>
        /// Opens a 28 s dive recontact window and makes steering run on the next update.
        /// </summary>
        internal void RequestDiveRecontact()
        {
            diveRecontactUntil = Time.time + 28f;
            nextSteering = Time.time;
            JormungandrDiagnostics.Event("SWIM_DIVE_RECONTACT", "window=28");
        }
        /// <summary>
        /// Marks the recontact as owned by a scenario and also forces an immediate route check.
        /// </summary>
        internal void RequestScenarioRecontact()
        {
            scenarioRecontact = true;
            RequestDiveRecontact();
            nextRouteCheck = Time.time;
        }
        /// <summary>
        /// Clears the window only when a scenario opened it, so ending a scenario does not cut
        /// short a recontact that a dive requested.
        /// </summary>
        internal void EndScenarioRecontact()
        {
            if (scenarioRecontact)
            {
                scenarioRecontact = false;
                diveRecontactUntil = 0f;
            }
        }
        /// <summary>
        /// Returns the smallest squared horizontal distance from the player to any body point. A
        /// null player gives infinity, which fails every "within" test and passes every "farther
        /// than" test. Callers compare the result against squared limits such as 38·38.
        /// </summary>
        private float TargetBodyDistanceSquared(Player target)
        {
            if (target == null) return float.PositiveInfinity;
            Vector3 target_point = target.transform.position;
            float best = float.PositiveInfinity;
            for (int i = 0; i < BoneCount; i++)
            {
                Vector3 d = target_point - Point(i);
                best = Mathf.Min(best, d.x * d.x + d.z * d.z);
            }
            return best;
        }
        /// <summary>
        /// Keeps a chase point horizontally within max(48, ArenaLimit − 72) of the patrol centre
        /// and leaves its height alone. An ArenaLimit of 300 gives 228, while one of 100 falls to
        /// the floor of 48.
        /// </summary>
        private Vector3 ClampChasePoint(Vector3 point)
        {
            Vector3 offset = point - patrol.Center;
            offset.y = 0f;
            float limit = Mathf.Max(48f, JormCombatSwim.ArenaLimit(patrol.Radius) - 72f);
            if (offset.sqrMagnitude > limit * limit)
            {
                Vector3 clamped = patrol.Center + offset.normalized * limit;
                point.x = clamped.x;
                point.z = clamped.z;
            }
            return point;
        }
        /// <summary>
        /// Runs once per second and times how long the focused player has stayed more than 96 units
        /// from the body during an engaged automatic fight. The first probe of a newly focused
        /// player only records them. When NeedsRecontact accepts the far time and distance and the
        /// player is the steering target, it opens a 22 s chase recontact window, at most once per
        /// 4 s, and pulls steering and route checks forward.
        /// </summary>
        private void ProbeCombatContact(bool pausePatrol)
        {
            float now = Time.time;
            if (now < nextContactProbe) return;
            nextContactProbe = now + 1f;
            Player player = JormungandrCoopRuntime.Focus(this);
            // A null combat also returns here, because its State compares unequal, so later lines
            // can use combat directly.
            if (pausePatrol || combat?.State != JormCombatState.Engaged ||
                !combat.AutomaticFight || combat.Dive.Present ||
                !combat.IsEncounterPlayer(player))
            {
                contactPlayer = null;
                farContactSince = -1f;
                return;
            }
            if (player != contactPlayer)
            {
                contactPlayer = player;
                farContactSince = -1f;
                return;
            }
            // distance holds the squared value: it is compared with 96·96 and square-rooted only
            // for the log.
            float distance = TargetBodyDistanceSquared(player);
            if (distance <= 96f * 96f)
            {
                // Regaining contact is logged only when the player had been far for at least 2 s.
                if (farContactSince >= 0f && now - farContactSince >= 2f)
                    JormungandrDiagnostics.Event("SWIM_RECONTACT_REACHED",
                        "seconds=" + (now - farContactSince).ToString("F1"));
                farContactSince = -1f;
                chaseRecontactUntil = 0f;
                return;
            }
            if (farContactSince < 0f) farContactSince = now;
            if (combat.SteeringTarget != player || now < nextChaseRecontact ||
                !JormCombatSwim.NeedsRecontact(now - farContactSince, distance)) return;
            chaseRecontactUntil = now + 22f;
            nextChaseRecontact = now + 4f;
            nextSteering = Mathf.Min(nextSteering, now);
            nextRouteCheck = Mathf.Min(nextRouteCheck, now);
            JormungandrDiagnostics.Event("SWIM_RECONTACT_REQUEST",
                "secondsWithoutContact=" + (now - farContactSince).ToString("F1") +
                " distance=" + Mathf.Sqrt(distance).ToString("F0"));
        }
        /// <summary>
        /// Accepts a horizontal shift of up to 240 units from the saved head position to site.
        /// Every third bone from 0 to 81 must stay in deep combat water at 0, 25, 50, 75 and 100
        /// percent of the shift, so the whole slide is checked, not just its end.
        /// </summary>
        internal bool TryFinaleNearShip(Vector3 site, out Vector3 offset)
        {
            offset = Vector3.ProjectOnPlane(site - SavedHeadPosition, Vector3.up);
            if (offset.sqrMagnitude > 240f * 240f) return false;
            for (int i = 0; i <= 81; i += 3)
                for (int r = 0; r <= 4; r++)
                    if (!DeepCombatWater(Point(i) + offset * (r / 4f))) return false;
            return true;
        }
        /// <summary>
        /// Same sweep as TryFinaleNearShip, but for a supplied pose measured from its first point;
        /// the shifted pose must also fit the arena with a 20-unit margin.
        /// </summary>
        internal bool TryFinaleNearBasis(
            Vector3 site, System.Numerics.Vector3[] basis, out Vector3 offset)
        {
            var p0 = basis[0];
            offset = Vector3.ProjectOnPlane(site - new Vector3(p0.X, p0.Y, p0.Z), Vector3.up);
            if (offset.sqrMagnitude > 240f * 240f ||
                !ArenaFitsPose(basis, new System.Numerics.Vector3(offset.x, 0f, offset.z))) return false;
            for (int i = 0; i < BoneCount; i += 3)
                for (int r = 0; r <= 4; r++)
                    if (!DeepCombatWater(
                        new Vector3(basis[i].X, basis[i].Y, basis[i].Z) + offset * (r / 4f))) return false;
            return true;
        }
        internal void ReleaseBoardingHold()
        {
            boardingHoldUntil = 0f;
        }
        internal bool IsHoldingNearShip
        {
            get { return CombatRouteActive && Time.time < boardingHoldUntil; }
        }
        /// <summary>
        /// Holds near the ship for 8 s when a combat route is active on its near pass and the rider
        /// finds a boarding marker for the player within 28 units horizontally. horizontal starts
        /// at 0 because the rider lookup may be skipped.
        /// </summary>
        internal void HoldNearShip(Player player, float minimumSpine = 0f,
            int requiredSide = 0)
        {
            float horizontal = 0f;
            if (!CombatRouteNearPass || !CombatRouteActive || player == null ||
                rider?.TryGetCombatBoardingMarker(player, out Vector3 marker,
                out horizontal, out JormungandrClimbAnchors.Anchor anchor,
                minimumSpine, requiredSide) != true || horizontal > 28f) return;
            boardingHoldUntil = Time.time + 8f;
            JormungandrDiagnostics.Event("SWIM_ROUTE_BOARDING_HOLD",
                "seconds=8 scaleDistance=" + horizontal);
        }
        internal bool GuardedTailRouteActive { get; private set; }
        internal int RecontactRevision { get; private set; }
        /// <summary>
        /// A combat route counts as active whenever it has any entries; MoveWaterRescue clears it
        /// when a rescue starts.
        /// </summary>
        internal bool CombatRouteActive
        {
            get { return combatRoute.Count != 0; }
        }
        internal bool CombatRouteNearPass { get; private set; }
        internal bool CombatRouteTurning { get; private set; }
        internal string ScaleVeinState
        {
            // Concatenates the three encodings; a missing component adds nothing, since
            // concatenating null yields an empty string.
            get { return scaleVeins?.Encode() + rangedBlobs?.Encode() + combat?.HeavyStanceState; }
        }
        internal void RestoreScaleVeins(string suffix)
        {
            // Each Extract takes the suffix by ref before the remainder goes to scaleVeins; an
            // empty extracted part skips that restore.
            string blobs = JormRangedBlobs.Extract(ref suffix);
            string stance = JormHeavyStanceBudget.Extract(ref suffix);
            scaleVeins?.Restore(suffix);
            if (blobs.Length > 0) rangedBlobs?.Restore(blobs);
            if (stance.Length > 0) combat?.RestoreHeavyStance(stance);
        }
        internal bool DebugSpawnBlob()
        {
            return rangedBlobs?.DebugSpawn() == true;
        }
        internal bool BlobAim(Vector3 origin, out Vector3 point)
        {
            // point is default whenever no blob component exists.
            point = default;
            return rangedBlobs != null && rangedBlobs.Aim(origin, out point);
        }
        internal void CoopBlobHit(string key, HitData hit)
        {
            rangedBlobs?.CoopHit(key, hit);
        }
        internal void RangedBlobReward(Vector3 point)
        {
            // Only the simulating side pays, and only while the health pool exists, is not dead
            // and is not under Achtzaehne protection; a null pool fails the Dead check and
            // returns.
            if (!JormungandrNetworkSession.CanSimulate || SharedHealth?.Dead != false || SharedHealth.AchtzaehneProtected)
                return;
            combat?.ConfigureHatred();
            LockParticipantHealth();
            float before = SharedHealth.Current;
            // strikeNumber advances before each attempt, so each reward gets its own strike id.
            // Stagger and damage text require the damage to be paid, and the text shows the actual
            // drop in health.
            bool paid = SharedHealth.TryFixedDamage(
                ++strikeNumber, JormRangedBlobRules.Damage(Emotes.SeaHatred));
            if (paid)
            {
                combat?.AddRangedBlobStagger(JormRangedBlobRules.Stagger(Emotes.SeaHatred));
                DamageText.instance?.ShowText(DamageText.TextType.Weak, point,
                    before - SharedHealth.Current, false);
            }
            JormungandrDiagnostics.Event("RANGED_BLOB_REWARD",
                "fixedDamage=" + (before - SharedHealth.Current) +
                " staggerFraction=" + JormRangedBlobRules.Stagger(Emotes.SeaHatred) +
                " paid=" + paid);
        }
        internal JormungandrCombatController Combat { get { return combat; } }
        internal JormungandrTargeting Targeting { get { return targeting; } }
        internal JormungandrRider RiderDebug { get { return rider; } }
        internal JormungandrClimbAnchors ScaleArt { get; private set; }
        public SerpentHealthPool SharedHealth { get; private set; }
        public bool Aggro { get { return aggro; } }
        public bool SpawnEmergenceActive { get { return emerging; } }
        public bool Ready { get { return ready; } }
        /// <summary>
        /// Sets radius to max(56, body length / 4.65); a 400-unit body gives about 86. It then fits
        /// the body to the ship ring at eight progress fractions from 1/8 to 1, each time starting
        /// from the current bone pose. It rejects if any third fitted bone leaves deep combat water
        /// or comes within 22 units of a sampled bone at least 12 further along. radius is set
        /// before the checks, so callers get it even on false, except 0 when no bones exist.
        /// </summary>
        internal bool CheckShipRing(Vector3 center, Vector3 exit, bool clockwise, out float radius)
        {
            radius = 0f;
            if (bones == null) return false;
            var x = new System.Numerics.Vector3[BoneCount];
            var target = new System.Numerics.Vector3[BoneCount];
            var motion = new JormungandrDiveMotion();
            float length = 0f;
            for (int i = 0; i < BoneCount; i++)
            {
                x[i] = new System.Numerics.Vector3(bones[i].position.x, bones[i].position.y, bones[i].position.z);
                if (i > 0) length += System.Numerics.Vector3.Distance(x[i], x[i - 1]);
            }
            radius = Mathf.Max(56f, length / 4.65f);
            for (int step = 1; step <= 8; step++)
            {
                JormungandrRearing.BuildShipRing(x, target,
                    new System.Numerics.Vector3(center.x, center.y, center.z),
                    new System.Numerics.Vector3(exit.x, 0f, exit.z), clockwise, step / 8d);
                motion.Fit(x, target);
                for (int i = 0; i < BoneCount; i += 3)
                {
                    var point = motion.Points[i];
                    var world = new Vector3(point.X, point.Y, point.Z);
                    if (!DeepCombatWater(world)) return false;
                    for (int other = i + 12; other < BoneCount; other += 3)
                        if (System.Numerics.Vector3.DistanceSquared(point,
                            motion.Points[other]) < 22f * 22f) return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Places an eye side × 9 units to the right of the neck direction, 7 units up and 4 units
        /// along the head's forward; side 1 and -1 give the two eyes.
        /// </summary>
        internal UnityEngine.Vector3 HatredEyePoint(int side)
        {
            Vector3 right = Vector3.Cross(Vector3.up, bones[0].position - bones[1].position).normalized;
            return bones[0].position + right * (side * 9f) + Vector3.up * 7f + bones[0].forward * 4f;
        }
        /// <summary>
        /// Out-of-range bone indices clamp to the first or last arc value.
        /// </summary>
        internal float SourceSpineArc(int bone)
        {
            return arc[Mathf.Clamp(bone, 0, BoneCount - 1)];
        }
        internal float SourceBodyLength { get { return arc[BoneCount - 1]; } }
        internal Vector3 CombatArenaCenter { get { return patrol.Center; } }
        internal float ArenaRadius { get { return JormCombatSwim.ArenaLimit(patrol.Radius); } }
        internal bool ArenaAllowsDamage(HitData hit)
        {
            return JormungandrArena.AllowHit(this, hit);
        }
        /// <summary>
        /// The margin shrinks the radius but never below zero.
        /// </summary>
        internal bool ArenaContains(Vector3 point, float margin = 0f)
        {
            return JormungandrArena.Inside(point, CombatArenaCenter,
                Mathf.Max(0f, ArenaRadius - margin));
        }
        /// <summary>
        /// Every pose point, once shifted, must lie within ArenaRadius − 20.
        /// </summary>
        internal bool ArenaFitsPose(
            System.Numerics.Vector3[] pose, System.Numerics.Vector3 offset)
        {
            foreach (var source in pose)
                if (!ArenaContains(new Vector3(
                    source.X + offset.X, source.Y + offset.Y, source.Z + offset.Z), 20f))
                    return false;
            return true;
        }
        internal bool TryArenaPoseOffset(IList<System.Numerics.Vector3> pose,
            System.Numerics.Vector3 requested, out System.Numerics.Vector3 offset,
            float margin = 25f)
        {
            // Shift the whole pose inward while any point lies beyond the
            // arena limit. Keep the requested offset when the pose already fits.
            var center = Planar(CombatArenaCenter);
            // limit never drops below 1, and the requested height is ignored because offsets are
            // horizontal. With limit 100, a point 110 from the centre shifts the candidate 10.03
            // toward the centre. Points are pushed one after another, so a later push can move an
            // earlier point out again; that is why up to 24 passes are allowed.
            float limit = Mathf.Max(1f, ArenaRadius - margin);
            var candidate = new System.Numerics.Vector2(
                requested.X, requested.Z);
            for (int pass = 0; pass < 24; pass++)
            {
                bool clipped = false;
                foreach (var source in pose)
                {
                    var point = new System.Numerics.Vector2(
                        source.X + candidate.X - center.X,
                        source.Z + candidate.Y - center.Y);
                    float distance = point.Length();
                    if (distance <= limit) continue;
                    candidate -= point * ((distance - limit + 0.03f) / distance);
                    clipped = true;
                }
                if (!clipped) break;
            }
            offset = new System.Numerics.Vector3(candidate.X, 0f, candidate.Y);
            // The final test uses ArenaContains with the margin eased by 0.1 and fails when the
            // passes did not bring every point inside.
            foreach (var pieceSource in pose)
                if (!ArenaContains(new Vector3(pieceSource.X + offset.X,
                    pieceSource.Y, pieceSource.Z + offset.Z), margin - 0.1f))
                    return false;
            return true;
        }
        internal int RegrowHatredCovers(int count)
        {
            return runeSurfaces?.RegrowHatredCovers(count) ?? 0;
        }
        internal float ThreatArenaRadius { get { return patrol.Radius; } }
        /// <summary>
        /// Both tests pass the squared horizontal distance from the patrol centre, ignoring height.
        /// </summary>
        internal bool IsInsideCombatInfluence(Vector3 point, bool engaged)
        {
            Vector3 d = point - patrol.Center;
            return JormTargetRules.InInfluence(d.x * d.x + d.z * d.z, patrol.Radius, engaged);
        }
        internal bool IsInsideCombatArena(Vector3 point, bool engaged)
        {
            Vector3 d = point - patrol.Center;
            return JormTargetRules.InArena(d.x * d.x + d.z * d.z, patrol.Radius, engaged);
        }
        /// <summary>
        /// distance is measured along the patrol, ahead of the current travelled position.
        /// </summary>
        internal Vector3 AchtzaehnePatrolPoint(float distance)
        {
            return patrol.Position(travelled + distance);
        }
        /// <summary>
        /// Swimming or riding the serpent counts at once. Otherwise the water evidence depends on
        /// not being on a boat and standing where a threat pool could be placed.
        /// </summary>
        internal bool IsWaterParticipant(Player player)
        {
            if (player == null) return false;
            if (JormungandrTargeting.IsInWater(player) || (rider?.TryReadRider(player, out float rider_arc,
                out float rider_side) ?? false)) return true;
            bool on_ship = Targeting?.IsOnBoat(player) == true;
            return JormFinalPolishRules.WaterEvidence(
                !on_ship && CanPlaceThreatPool(player.transform.position),
                false, on_ship, false);
        }
        /// <summary>
        /// Needs DiveTerrain to succeed with a floor value above 2.
        /// </summary>
        internal bool CanPlaceThreatPool(Vector3 point)
        {
            return DiveTerrain(point, out float floor, out bool shallow,
                out string reason) && floor > 2f;
        }
        /// <summary>
        /// Probes the origin plus eight directions at 45-degree steps, at both the outer radius and
        /// 55 percent of it: 17 probes in all.
        /// </summary>
        internal bool CanPlaceSurfaceBand(Vector3 origin, float outer)
        {
            if (!DeepAttackWater(origin)) return false;
            for (int angle = 0; angle < 360; angle += 45)
            {
                Vector3 heading = Quaternion.AngleAxis(angle, Vector3.up) * Vector3.forward;
                if (!DeepAttackWater(origin + heading * outer) ||
                    !DeepAttackWater(origin + heading * (outer * 0.55f))) return false;
            }
            return true;
        }
        /// <summary>
        /// Samples nine points from 3 units behind the origin to length ahead; each is checked on
        /// the centre line and halfWidth to either side.
        /// </summary>
        internal bool CanPlaceShipRush(Vector3 origin, Vector3 heading,
            float length, float halfWidth = 13f)
        {
            Vector3 wing = Vector3.Cross(Vector3.up, heading) * halfWidth;
            for (int step = 0; step <= 8; step++)
            {
                Vector3 point = origin + heading * Mathf.Lerp(-3f, length, step / 8f);
                if (!DeepAttackWater(point) || !DeepAttackWater(point + wing) ||
                    !DeepAttackWater(point - wing)) return false;
            }
            return true;
        }
    }
}
