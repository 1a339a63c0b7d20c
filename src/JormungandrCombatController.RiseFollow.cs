/*
 * Bends the serpent's bones through two moves and starts two stances, sharing one set of fields
 * between them. The first move is a "rise follow" reaction to a player on the head, the back or a
 * ship. The second is a ring around a ship, with layered crack, pincer and ring-bite offsets.
 * TryStartRiseFollow picks a variant, registers a whole-body action with the scheduler and seeds
 * the rise fields. UpdateRiseFollow then resolves hits and rewards each tick until that action's
 * EndAt, and ApplyRiseFollowPose bends bones from the same elapsed time. StartCoil and
 * TryStartHatredNativeBite both store their running action in fightCoil, which
 * UpdateHatredNativeBite clears once EndAt passes.
 */
using BepInEx;
using HarmonyLib;
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrCombatController : MonoBehaviour
    {
        // Rettungsaufstieg: reaction to players on the head, the back or the ship.
        private enum RiseFollow { None, Ship, Back, Head }

        /// <summary>
        /// Builds ring goals, adds time-driven offsets to them, fits bones to the goals, then moves
        /// the ring's markers. After release, strength comes from BrokenRingStrength of the time
        /// since release and whether the ring was escaped; before release it comes from the rear
        /// snapshot.
        /// </summary>
        private void ApplyShipRing(Transform[] bones, JormRearSnapshot rear, double now)
        {
            double strength = shipRingReleased ? JormTargetRules.BrokenRingStrength(now - shipRingReleaseAt, shipRingEscaped) : rear.Strength;
            JormungandrRearing.BuildShipRing(rearBase, shipRingGoals, new System.Numerics.Vector3(shipRingCenter.x, shipRingCenter.y, shipRingCenter.z), new System.Numerics.Vector3(shipRingExit.x, 0f, shipRingExit.z), shipRingClockwise, strength);
            if (shipRingReleased && shipRingCracked)
            {
                double since = now - shipRingReleaseAt;
                // The crack centre is a goal index that starts at 59 and moves 5 per second,
                // capped at 81. For example, 2 s after release it is 69, and from 4.4 s on it
                // stays at 81.
                double crack = Math.Min(81d, 59d + since * 5d);
                // The pulse multiplies an onset, Smooth of since/0.7, by one minus a fade, Smooth
                // of since/9, so the crack swells quickly and dies out slowly.
                float pulse = (float)(JormungandrTestMotion.Smooth(since / 0.7) * (1d - JormungandrTestMotion.Smooth(since / 9d)));
                for (int i = 0; i < shipRingGoals.Length; i++)
                {
                    // Weight falls with distance from the crack index over a span of 20 goals.
                    // Goals near the crack sink by up to 9 units and push up to 6 units along the
                    // exit, both scaled by the pulse.
                    float weight = (float)(1d - JormungandrTestMotion.Smooth(Math.Abs(i - crack) / 20d)) * pulse;
                    shipRingGoals[i].Y -= 9f * weight;
                    shipRingGoals[i].X += shipRingExit.x * 6f * weight;
                    shipRingGoals[i].Z += shipRingExit.z * 6f * weight;
                }
            }
            // A positive pincerAt marks an active pincer. Each goal is passed by value as the
            // input point and by ref so the pincer pose can overwrite it.
            if (pincerAt > 0d)
            {
                for (int i = 0; i < shipRingGoals.Length; i++)
                {
                    System.Numerics.Vector3 goal = shipRingGoals[i];
                    ApplyPincerPose(new Vector3(goal.X, goal.Y, goal.Z), i, now, ref shipRingGoals[i]);
                }
            }
            if (ringBiteBaitAt > 0d)
            {
                // Bait sinks the front goals by up to 7 units over 3 s after ringBiteBaitAt. Once
                // a warning time is set, lunge ramps over the last RingBiteLungeSeconds before
                // impact, and the (1 - lunge) factor cancels the sink as the head lunges.
                float bait = (float)JormungandrTestMotion.Smooth((now - ringBiteBaitAt) / 3d);
                bool lunging = ringBiteWarningAt > 0d;
                float lunge = lunging ? (float)JormungandrTestMotion.Smooth(1d - (ringBiteImpactAt - now) / RingBiteLungeSeconds) : 0f;
                Vector3 bitePoint = ringBiteOrigin + ringBiteHeading * ringBiteLength;
                // On a flank hit the lunge aims at shipRingBreakPoint, which boss.Surface
                // refreshes further down while the rear is holding.
                if (lunging && RingBiteCanHitFlank()) bitePoint = shipRingBreakPoint;
                // Only the first WaveFront goals move, and falloff shrinks with index over a span
                // of 26, so the head end carries the bite.
                for (int i = 0; i < WaveFront; i++)
                {
                    System.Numerics.Vector3 goal = shipRingGoals[i];
                    float falloff = 1f - (float)JormungandrTestMotion.Smooth(i / 26d);
                    Vector3 shift = lunging ? (bitePoint - new Vector3(goal.X, goal.Y, goal.Z)) * lunge : Vector3.zero;
                    shift.y -= 7f * bait * (1f - lunge);
                    shipRingGoals[i] += new System.Numerics.Vector3(shift.x, shift.y, shift.z) * falloff;
                }
            }
            // Fit turns the adjusted goals into positions and rotations. The rotation is
            // multiplied onto the bone's current rotation, so it acts as a delta on whatever pose
            // the bone already has.
            shipRingPose.Fit(rearBase, shipRingGoals);
            for (int i = 0; i < bones.Length; i++)
            {
                System.Numerics.Vector3 point = shipRingPose.Points[i];
                System.Numerics.Quaternion turn = shipRingPose.Rotations[i];
                if (shipRingReleased && shipRingCracked)
                {
                    double since = now - shipRingReleaseAt;
                    // Uses the same crack centre and pulse as the goal offsets, with a 21-goal
                    // span, to add up to 24 of roll to bones near the crack.
                    LocalBodyRoll[i] += 24f * (float)(JormungandrTestMotion.Smooth(since / 0.7) * (1d - JormungandrTestMotion.Smooth(since / 9d)) * (1d - JormungandrTestMotion.Smooth(Math.Abs(i - Math.Min(81d, 59d + since * 5d)) / 21d)));
                }
                bones[i].position = new Vector3(point.X, point.Y, point.Z);
                bones[i].rotation = new Quaternion(turn.X, turn.Y, turn.Z, turn.W) * bones[i].rotation;
            }
            // The pose above is written in every call. Markers and effects are updated only
            // outside the fixed timestep and while the ring is still closed.
            if (Time.inFixedTimeStep || shipRingReleased) return;
            double untilImpact = ringBiteImpactAt - now;
            // The spiral bow appears only inside the lunge window. Its strength is SmoothStep from
            // 0.25 to 1 on the fraction of the lunge already done, so halfway through the lunge
            // the input is 0.5.
            if (untilImpact > 0d && untilImpact < RingBiteLungeSeconds)
                bodyEffects.MoveSpiralBow(boss.BiteMuzzle(bones[0]), ringBiteHeading, boss.SeaLevel, Mathf.SmoothStep(0.25f, 1f, 1f - (float)(untilImpact / RingBiteLungeSeconds)), now);
            else
                bodyEffects.HideSpiralBow();
            // Slot 9 marks the exit gap, 4 units beyond the ring radius along the exit direction
            // and 1.4 units down.
            bodyEffects.MoveSkill(9, shipRingCenter + shipRingExit * (shipRingRadius + 4f) - Vector3.up * 1.4f, 13f, new Color(0.2f, 1f, 0.72f));
            // While the rear holds, Surface writes the new break point into shipRingBreakPoint,
            // and slot 10 marks it. The lunge reads this field on later calls.
            if (rear.Holding && boss.Surface(59f, 0f, out shipRingBreakPoint, out Vector3 surfaceNormal))
                bodyEffects.MoveSkill(10, shipRingBreakPoint - Vector3.up * 2.4f, 4f, new Color(0.25f, 0.8f, 1f));
            Player focus = FocusPlayer;
            Vector3 marker = default;
            float markerRadius;
            // Slot 12 shows a boarding marker only while the rear holds, no rider is riding, and a
            // marker exists for the focus player. In every other case the slot is hidden.
            if (rear.Holding && boss.RiderDebug?.IsRiding != true && boss.RiderDebug?.TryGetCombatBoardingMarker(focus, out marker, out markerRadius, 0f) == true)
            {
                bodyEffects.MoveSkill(12, marker - Vector3.up * 2.4f, 3f, new Color(0.25f, 1f, 0.7f));
                return;
            }
            bodyEffects.HideSkill(12);
        }

        /// <summary>
        /// Outside direct debug mode, a rise needs attack tier 2 or higher and both cooldowns
        /// elapsed. Any open boarding window, counter opening, head-melee opening, non-encounter
        /// player or climbing player blocks it, debug or not.
        /// </summary>
        private bool TryStartRiseFollow(Player player, JormTarget tags, double now)
        {
            if (!debugDirectMechanic && (AttackTier < 2 || now < nextRiseFollow || now < nextOffense)
                || BoardingWindowActive || BodyCounterOpening || HeadMeleeOpening || !IsEncounterPlayer(player) || boss.Targeting.IsClimbing(player))
                return false;
            // Tags resolve with precedence head, then back, then boat.
            RiseFollow follow = (tags & JormTarget.OnHead) != 0 ? RiseFollow.Head
                : (tags & JormTarget.OnBody) != 0 ? RiseFollow.Back
                : (tags & JormTarget.OnBoat) != 0 ? RiseFollow.Ship : RiseFollow.None;
            Vector3 target = player.transform.position;
            Vector3 head = boss.Point(PincerTailRadius);
            Vector3 flat = Vector3.ProjectOnPlane(target - head, Vector3.up);
            // The ship variant also needs the player within 95 units horizontally of the head
            // (9025 is 95 squared), a placeable threat pool at the head, and a readable ship
            // heading.
            if (follow == RiseFollow.None || follow == RiseFollow.Ship && (flat.sqrMagnitude > 9025f || !boss.CanPlaceThreatPool(head) || !boss.Targeting.TryShipHeading(player, out Vector3 shipHeading)))
                return false;
            JormActionDefinition rise = new JormActionDefinition(Tests[11].Id, JormBodyResource.WholeBody, 3d, 6d, 5d, 52d);
            // If the scheduler refuses, no rise state has been touched yet. Otherwise the running
            // action is found by id so UpdateRiseFollow can read its EndAt.
            if (!scheduler.TryStart(rise, now, out string ignored, true)) return false;
            foreach (JormRunningAction action in scheduler.Running) if (action.Definition.Id == rise.Id) { riseAction = action; break; }
            riseFollow = follow; riseTarget = player;
            MarkAttackAttention(player, now, "rise_follow");
            riseStarted = now;
            riseImpact = riseSecondImpact = riseSecond = riseReward = false;
            riseSecondWarningAt = double.PositiveInfinity;
            // A successful start blocks the next rise for 75 s.
            nextRiseFollow = now + 75d;
            head.y = boss.SeaLevel + 2.2f;
            // The rise direction points flat from the head to the player. When the player is
            // nearly straight above the head (horizontal distance under 0.1), the saved head
            // forward is used instead.
            riseDirection = flat.sqrMagnitude > 0.01f ? flat.normalized : boss.SavedHeadForward;
            // Pulls the origin back until it is at least 30 units from the player. A player 12
            // units away gives an 18-unit pullback, used only for ships and only if a threat pool
            // can be placed there.
            Vector3 pulledBack = head - riseDirection * Mathf.Max(0f, 30f - flat.magnitude);
            riseOrigin = follow == RiseFollow.Ship && boss.CanPlaceThreatPool(pulledBack) ? pulledBack : head;
            // The dangerous side defaults to the flank sign and is replaced by the rider's side
            // whenever rider data can be read.
            riseDangerousSide = flankSign < 0f ? -1 : 1;
            float riderLength, riderSide = 0f;
            if (boss.RiderDebug?.TryReadRider(player, out riderLength, out riderSide) == true) riseDangerousSide = riderSide < 0f ? -1 : 1;
            if (follow == RiseFollow.Ship && AttackTier >= 4 && boss.Targeting.TryShipHeading(player, out Vector3 heading))
            {
                // The second surfacing point sits 29 units to the side of the ship's heading, on
                // the side opposite the head: offset is negative when the head lies on the minus
                // side, and the point then goes to the plus side.
                Vector3 side = Vector3.Cross(Vector3.up, heading);
                float offset = Vector3.Dot(head - target, side);
                riseSecondPoint = target + side * (offset < 0f ? 29f : -29f);
                riseSecondPoint.y = boss.SeaLevel;
                Vector3 headFlat = boss.SavedHeadPosition;
                headFlat.y = boss.SeaLevel;
                // A second surfacing is allowed only within 110 units of the saved head (12100 is
                // 110 squared), and only if all six evenly spaced samples from head to point, ends
                // included, can hold a threat pool.
                riseSecond = (riseSecondPoint - headFlat).sqrMagnitude <= 12100f;
                for (int step = 0; step <= 5 && riseSecond; step++)
                    riseSecond = boss.CanPlaceThreatPool(Vector3.Lerp(headFlat, riseSecondPoint, step / 5f));
            }
            string banner;
            switch (follow)
            {
                case RiseFollow.Back: banner = "Wandernde Bruchstelle · Seite wechseln"; break;
                case RiseFollow.Ship: banner = "Fallender Bogen · Bug zur Wellenfront drehen"; break;
                default: banner = "Letzter Halt · Stirnschuppe treffen oder zurück zum Rücken"; break;
            }
            // The head variant pulls the next crest break forward to now unless a crest break
            // window is still running.
            if (follow == RiseFollow.Head && now >= crestBreakUntil) nextCrestBreak = Math.Min(nextCrestBreak, now);
            Announce(banner, now + 5d);
            JormungandrDiagnostics.Event("FIGHT_REAR_FOLLOW", "type=" + follow + " phase=" + Mood + " second=" + riseSecond);
            return true;
        }

        /// <summary>
        /// Returns false when no rise is running or when it ends this tick, and true while it runs.
        /// It still returns true if the target is no longer an encounter player, but then skips all
        /// checks.
        /// </summary>
        private bool UpdateRiseFollow(double now)
        {
            if (riseAction == null) return false;
            double elapsed = now - riseStarted;
            if (now >= riseAction.EndAt)
            {
                // Values are copied before ClearRiseFollow nulls them. A rewarded ship rise
                // immediately opens a 14 s boarding window for that player.
                RiseFollow ended = riseFollow;
                Player rewarded = riseTarget;
                bool reward = riseReward;
                ClearRiseFollow();
                if (ended == RiseFollow.Ship && reward)
                {
                    nextBoardWindow = Math.Min(nextBoardWindow, now);
                    OpenBoardingWindow(rewarded, now, "falling_arc", false, 14d, false, 0f, 0, false);
                }
                return false;
            }
            Player player = riseTarget;
            if (!IsEncounterPlayer(player)) return true;
            if (riseFollow == RiseFollow.Ship)
            {
                Vector3 across = Vector3.Cross(Vector3.up, riseDirection).normalized;
                // The wave front is a warning until 3.25 s, then travels 114 units from the origin
                // over 3 s: at 4.75 s it is 57 units out. It is hidden after 6.25 s.
                float travel = Mathf.Clamp01((float)((elapsed - 3.25) / 3d)) * 114f;
                Vector3 front = riseOrigin + riseDirection * travel;
                if (elapsed < 6.25) bodyEffects.MoveWaveFront(front, across, 35f, elapsed < 3.25 ? new Color(1f, 0.65f, 0.12f) : new Color(0.86f, 0.95f, 1f), 13);
                else bodyEffects.HideSkill(13);
                Vector3 offset = player.transform.position - front;
                // Hits at most once per rise, when the player lies inside a box around the front:
                // 11 units along the direction, 35 across and 11 vertically.
                if (!riseImpact && elapsed >= 3.25 && elapsed <= 6.25 && Mathf.Abs(Vector3.Dot(offset, riseDirection)) <= 11f && Mathf.Abs(Vector3.Dot(offset, across)) <= 35f && Mathf.Abs(offset.y) <= 11f)
                {
                    riseImpact = true;
                    // A bow facing the wave earns the reward and takes no push or damage;
                    // otherwise the ship is pushed along the wave and the player is hit.
                    bool bowAligned = boss.Targeting.TryShipHeading(player, out Vector3 heading) && JormTargetRules.BowFacesWave(Vector3.Dot(heading, -riseDirection));
                    riseReward = bowAligned;
                    if (!bowAligned)
                    {
                        boss.Targeting.PushShip(player, riseDirection * 2.6f);
                        FightHit(player, front, TransitZone + 2 * Mood, "Fight_Fallender_Bogen", riseStarted, false, false, "Wellenfront");
                    }
                    JormungandrDiagnostics.Event("FIGHT_FALLING_ARC", "bowAligned=" + bowAligned);
                }
                if (riseSecond && elapsed >= 6.4 && !riseSecondImpact)
                {
                    // The warning time is set on the first tick past 6.4 s. Impact waits until
                    // EarliestImpact of riseStarted + 9.35 and warning + 1.2 is reached, and the
                    // warning marker shows until then.
                    if (double.IsPositiveInfinity(riseSecondWarningAt)) riseSecondWarningAt = now;
                    if (now < JormTargetRules.EarliestImpact(riseStarted + 9.35, riseSecondWarningAt, 1.2))
                    {
                        bodyEffects.MoveSkill(14, riseSecondPoint - Vector3.up, PincerTailRadius, new Color(1f, 0.52f, 0.1f));
                        Announce("Fallender Bogen · Zweites Auftauchen", now + 0.25);
                    }
                    else
                    {
                        riseSecondImpact = true;
                        bodyEffects.HideSkill(14);
                        bodyEffects.SurfaceSplash(riseSecondPoint, boss.SeaLevel, PincerTailRadius, now);
                        Vector3 fromImpact = player.transform.position - riseSecondPoint;
                        // A player inside the second impact loses the reward, even one granted
                        // earlier.
                        if (JormTargetRules.InsideImpact(fromImpact.x * fromImpact.x + fromImpact.z * fromImpact.z, fromImpact.y, PincerTailRadius, 9f)) riseReward = false;
                        DamageAt(riseSecondPoint, PincerTailRadius, PincerLateralOffset, "Fight_Fallender_Bogen_Auftauchen", riseSecondWarningAt, 9f, 0f, null);
                    }
                }
                // Dodging the front without any hit after 6.25 s grants the reward, which a later
                // second impact can still remove.
                if (!riseImpact && !riseSecondImpact && elapsed > 6.25) riseReward = true;
            }
            else if (riseFollow == RiseFollow.Back)
            {
                // The fracture lane moves along the body from 22 to 67 between 3 s and 7 s, so at
                // 5 s it is 44.5. The marker spans 6 either side of it, clamped to 22 to 70;
                // before 3 s it shows the whole span.
                float lane = Mathf.Lerp(22f, 67f, Mathf.Clamp01((float)((elapsed - 3d) / 4d)));
                if (elapsed < 7d)
                    bodyEffects.MoveRiderLane(boss, elapsed < 3d ? 22f : Mathf.Max(22f, lane - 6f), elapsed < 3d ? 67f : Mathf.Min(70f, lane + 6f), 0.46f, elapsed < 3d ? new Color(1f, 0.67f, 0.1f) : new Color(1f, 0.16f, RageThreshold), riseDangerousSide);
                else
                    bodyEffects.HideRiderLane();
                float riderLength = 0f, riderSide = 0f;
                // Hits once, when the rider is within 6 of the lane and on the fracture side.
                if (!riseImpact && elapsed >= 3d && elapsed < 7d && boss.RiderDebug?.TryReadRider(player, out riderLength, out riderSide) == true
                    && Mathf.Abs(riderLength - lane) <= 6f && JormTargetRules.OnFractureSide(riderSide, riseDangerousSide))
                {
                    riseImpact = true;
                    FightHit(player, player.transform.position, 19 + Mood, "Fight_Wandernde_Bruchstelle", riseStarted, false, false, "Rückenbahn");
                }
                // A rider still on the body at 7 s without being hit opens a 7 s counter window
                // and holds offense back until that window ends.
                if (!riseReward && elapsed >= 7d && !riseImpact && boss.RiderDebug?.IsBodyRider(player) == true)
                {
                    riseReward = true;
                    bodyCounterUntil = now + 7d;
                    nextOffense = Math.Max(nextOffense, bodyCounterUntil);
                    Announce("Rippen frei · Gegenangriff", now + 4d);
                }
            }
            else if (riseFollow == RiseFollow.Head)
            {
                // Announces the free crest while it is exposed between 2.6 s and 5.2 s.
                if (elapsed >= 2.6 && elapsed <= 5.2 && crestExposed) Announce("Letzter Halt · Stirnschuppe ist frei", now + 0.3);
                // Resolves once at 6.1 s. A crest recoil since the rise started opens a 7 s neck
                // window; otherwise a player standing on the head is hit.
                if (!riseImpact && elapsed >= 6.1)
                {
                    riseImpact = true;
                    if (crestRecoilAt >= riseStarted)
                    {
                        riseHeadUntil = now + 7d;
                        Announce("Nacken frei · Gegenangriff", now + 4d);
                    }
                    else if (boss.RiderDebug?.HasHeadSupport(player) == true)
                        FightHit(player, player.transform.position, ShipRushMarker + Mood, "Fight_Letzter_Halt", riseStarted, false, false, "Kopf");
                }
            }
            return true;
        }

        /// <summary>
        /// Action and target are always cleared. Markers are hidden only when a variant was active,
        /// so calling this again does nothing further.
        /// </summary>
        private void ClearRiseFollow()
        {
            riseAction = null; riseTarget = null;
            if (riseFollow == RiseFollow.None) return;
            riseFollow = RiseFollow.None;
            bodyEffects.HideSkill(13); bodyEffects.HideSkill(14);
            bodyEffects.HideRiderLane();
        }

        /// <summary>
        /// Takes the current bone positions as both the basis and the starting goals, so the
        /// offsets stack on whatever pose was written earlier in the frame.
        /// </summary>
        private void ApplyRiseFollowPose(Transform[] bones, double now)
        {
            if (riseAction == null) return;
            double elapsed = now - riseStarted;
            // Lift ramps over 1.5 s and fades from 10 s over 4 s. Fall starts at 3.1 s and fades
            // from 5.2 s. Reach and dip exist only when a second surfacing is planned.
            float lift = (float)(JormungandrTestMotion.Smooth(elapsed / 1.5) * (1d - JormungandrTestMotion.Smooth((elapsed - 10d) / 4d)));
            float fall = (float)(JormungandrTestMotion.Smooth((elapsed - 3.1) / StaggerFall) * (1d - JormungandrTestMotion.Smooth((elapsed - 5.2) / 1.5)));
            float reach = riseSecond ? (float)(JormungandrTestMotion.Smooth((elapsed - 6.75) / 2.6) * (1d - JormungandrTestMotion.Smooth((elapsed - 9.4) / 4.55))) : 0f;
            float dip = riseSecond ? (float)(JormungandrTestMotion.Smooth((elapsed - 5.9) / 1.15) * (1d - JormungandrTestMotion.Smooth((elapsed - 8.2) / 1.1))) : 0f;
            Vector3 toSecond = riseSecondPoint - bones[0].position;
            toSecond.y = 0f;
            // Above measures how far the head is over sea level minus 7, and below how far it is
            // under sea level plus 7. Dip pulls the head down by "above", and reach lifts it by
            // "below" while dip is inactive.
            float above = Mathf.Max(0f, bones[0].position.y - (boss.SeaLevel - 7f));
            float below = Mathf.Max(0f, boss.SeaLevel + 7f - bones[0].position.y);
            for (int i = 0; i < bones.Length; i++)
            {
                Vector3 point = bones[i].position;
                riseBasis[i] = new System.Numerics.Vector3(point.x, point.y, point.z);
                if (riseFollow == RiseFollow.Ship)
                {
                    // In the ship variant, weight shrinks over the first 34 bones. The pull toward
                    // the second point is clamped to 110 units.
                    float weight = 1f - (float)JormungandrTestMotion.Smooth(i / 34d);
                    Vector3 side = Vector3.Cross(Vector3.up, riseDirection);
                    point += (side * (12f * fall) - Vector3.up * (17f * fall) + Vector3.ClampMagnitude(toSecond, 110f) * reach - Vector3.up * (above * dip) + Vector3.up * (below * reach * (1f - dip))) * weight;
                }
                else if (riseFollow == RiseFollow.Back)
                {
                    float lane = Mathf.Lerp(22f, 67f, Mathf.Clamp01((float)((elapsed - 3d) / 4d)));
                    // In the back variant, a bulge of up to 6 units rises around the moving lane
                    // index, within about 10 bones of it.
                    float weight = 1f - (float)JormungandrTestMotion.Smooth(Mathf.Abs(i - lane) / 10f);
                    point += Vector3.up * (6f * weight * lift * fall);
                }
                else
                {
                    // In the head variant, the front bones are lowered by up to 8 units, weighted
                    // over a span of 17.
                    float weight = 1f - (float)JormungandrTestMotion.Smooth(i / 17d);
                    point -= Vector3.up * (8f * weight * lift);
                }
                riseGoals[i] = new System.Numerics.Vector3(point.x, point.y, point.z);
            }
            risePose.Fit(riseBasis, riseGoals);
            for (int i = 0; i < bones.Length; i++)
            {
                System.Numerics.Vector3 point = risePose.Points[i];
                System.Numerics.Quaternion turn = risePose.Rotations[i];
                bones[i].position = new Vector3(point.X, point.Y, point.Z);
                bones[i].rotation = new Quaternion(turn.X, turn.Y, turn.Z, turn.W) * bones[i].rotation;
            }
        }

        private bool HatredNativeBiteActive { get { return fightCoil != null && boss.Emotes.SeaHatred; } }

        private bool TryStartHatredNativeBite(Player player, JormTarget tags, double now)
        {
            string ignored;
            return TryStartHatredNativeBite(player, tags, now, out ignored);
        }

        /// <summary>
        /// Runs its checks in order and returns the reason from the first one that fails. The range
        /// check reports the horizontal distance against the 190 m limit.
        /// </summary>
        private bool TryStartHatredNativeBite(Player player, JormTarget tags, double now, out string reason)
        {
            reason = "";
            if (!HeavyReady(JormHeavyStance.Bite)) { reason = "Feste Haltungs-Pause aktiv."; return false; }
            if (now < nextHatredNativeBite) { reason = "Bisssturz lädt noch auf."; return false; }
            if (HatredBusy) { reason = "Eine andere Hass-Bewegung klingt noch ab."; return false; }
            if (!IsEncounterPlayer(player)) { reason = "Kein lebendes Ziel im Ozean der Kampfarena."; return false; }
            if (boss.RiderDebug?.HasHeadSupport(player) == true) { reason = "Das Ziel steht auf dem Kopf; Bisssturz benötigt ein Ziel vor dem Maul."; return false; }
            Vector3 bitePoint = boss.BiteMuzzle(boss.CoopBones[0]);
            Vector3 direct = player.transform.position - bitePoint;
            if (!JormHatredRules.BiteTracks(direct.x, direct.z)) { reason = "Zu weit vom Maul entfernt: " + Mathf.Sqrt(direct.x * direct.x + direct.z * direct.z).ToString("F0") + " m / maximal 190 m."; return false; }
            JormActionDefinition source = Tests[15];
            // Copies the timing of Tests[15] onto a whole-body action with zero cooldown.
            JormActionDefinition native = new JormActionDefinition(source.Id, JormBodyResource.WholeBody, source.Windup, source.Active, source.Recovery, 0.0);
            if (!scheduler.TryStart(native, now, out reason, true)) return false;
            foreach (JormRunningAction action in scheduler.Running) if (action.Definition.Id == native.Id) { fightCoil = action; break; }
            // Resets ring, pincer and finale state the same way a coil does, but starts already
            // ending, with the target chosen and the aim set to the player's current position.
            shipRing = shipRingReleased = shipRingCracked = false;
            ringBiteUsed = false; pincerUsed = false;
            finaleTargetChosen = finaleAimLocked = finaleHasAim = false;
            coilCorrection = Vector3.zero; plungeWarningAt = double.NaN;
            coilEnding = true; coilFallbackRain = false; coilTarget = player;
            hatredBiteOrigin = bitePoint; coilAim = player.transform.position;
            finaleTargetChosen = finaleHasAim = true;
            JormungandrDiagnostics.Event("POSTURE_BITE_TARGET", "selected=True committed=true range=190 target=" + player.GetPlayerID() + " point=" + coilAim);
            stanceMood = 5; nextStanceSkill = double.PositiveInfinity;
            // Fighting stays disabled for the bite, and the bite's own timer is set to now, adding
            // no extra delay.
            Threat.FightEnabled = false; nextHatredNativeBite = now;
            BeginHeavy(JormHeavyStance.Bite); MarkAttackAttention(player, now, "hatred_native_bite");
            Announce("Hass-Bisssturz", now + native.Windup);
            // Debug action 3 labels the start F6 and does not count toward main hatred uses.
            bool debug = hatredDebugAction == 3; if (!debug) hatredMainUses[NativeBiteChoice]++;
            JormungandrDiagnostics.Event("HASS_NATIVE_BITE", "target=" + player.GetPlayerID() + " windup=" + native.Windup + " origin=" + (debug ? "F6" : "automatic"));
            return true;
        }

        private bool UpdateHatredNativeBite(double now)
        {
            if (fightCoil == null) return false;
            // Until the aim locks, losing an eligible target stops the tests. Once the action
            // ends, fightCoil is cleared and the next offense waits 3 times the combat clock rate.
            if (!finaleAimLocked && !EligibleDecisionTarget(coilTarget)) { StopTests("hatred_bite_target_lost"); return true; }
            if (now < fightCoil.EndAt) return true;
            fightCoil = null; Threat.FightEnabled = false;
            nextOffense = now + 3f * JormungandrCombatClock.Rate;
            return true;
        }

        private bool StartCoil(double now, bool manual = false, int ringVariant = 0)
        {
            JormActionDefinition a = Tests[14];
            // Windup depends on tier: tier 2 uses the definition's windup, tier 3 uses 12 s, and
            // higher tiers use 11 s.
            double windup = AttackTier == 2 ? a.Windup : (AttackTier == 3 ? 12.0 : 11.0);
            JormActionDefinition native = new JormActionDefinition(a.Id, a.Resources, windup, a.Active, a.Recovery, a.Cooldown);
            bool secondRing = !manual && TryPrepareShipRing();
            // Variant 0 accepts any coil. Variants 1 and 2 require a ship ring, and variant 2 also
            // needs tier 3 or higher. Manual coils never prepare a ring.
            if (ringVariant != 0 && (!secondRing || (ringVariant == 2 && AttackTier < 3)))
                return false;
            if (!scheduler.TryStart(native, now, out string ignored, true)) return false;
            shipRing = secondRing;
            // With variant 0, ring bite eligibility alternates because preferRingBite flips on
            // every ring start; variant 1 always makes it eligible.
            ringBiteEligible = secondRing && (ringVariant == 1 || (ringVariant == 0 && !preferRingBite));
            debugManualCoil = manual; if (secondRing) preferRingBite = !preferRingBite;
            ringBiteUsed = false; ClearRingBite();
            pincerUsed = false; ClearPincer();
            shipRingReleased = shipRingCracked = shipRingEscaped = false;
            // Gap watching starts when the windup ends.
            shipRingGapWatch = now + windup;
            if (shipRing) JormungandrDiagnostics.Event("FIGHT_SHIP_RING_START", "radius=" + shipRingRadius + " exit=" + shipRingExit);
            foreach (JormRunningAction action in scheduler.Running) if (action.Definition.Id == a.Id) { fightCoil = action; break; }
            lastStanceWasDive = false;
            finaleTargetChosen = finaleAimLocked = finaleHasAim = false; coilCorrection = Vector3.zero;
            plungeWarningAt = double.NaN;
            coilEnding = false; coilFallbackRain = false; stanceMood = AttackTier;
            stanceStep = 0; coilCounterOpened = false;
            // The hold lasts the definition's Active time for manual coils, otherwise 23 s at tier
            // 2 or a per-tier value above that, counted from the end of the windup.
            coilHoldEnds = now + windup + (manual ? a.Active : (AttackTier == 2 ? 23.0 : (AttackTier == 3 ? (double)SlamWaterLeft : (double)CoilShakeMarker)));
            // The first stance skill comes 0.35 s after the windup ends.
            nextStanceSkill = now + windup + 0.35;
            Announce(shipRing ? "Drohspirale · Durch die grüne Lücke oder zur Schuppe" : "Drohspirale · Kopf richtet sich auf", now + Math.Min(7d, windup));
            Threat.FightEnabled = true;
            JormungandrDiagnostics.Event("FIGHT_STANCE", "kind=Coil phase=P" + Mood + " windup=" + windup + " hold=" + (coilHoldEnds - now - windup));
            return true;
        }
    }
}
