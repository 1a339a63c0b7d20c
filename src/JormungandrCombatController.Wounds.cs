/*
 * Runs the serpent's wounded-flank phase and its boat-focused attacks. It samples the supporting
 * boat's course and starts a ship rush once a steady heading has been held. Rushes and the last
 * bite are resolved against players standing in a lane, and a dodge is rewarded with a boarding
 * window or an opening. Armor shedding at half shared health picks a wound side, which then gates
 * wound hits, deep wounds, recoils and the guarded tail pass. Timestamps from
 * JormungandrCombatClock.Now carry state between per-frame updates, and the pose methods add
 * offsets to the current bone positions and fit them through risePose using the shared riseBasis
 * and riseGoals buffers.
 */
using System;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrCombatController : MonoBehaviour
    {
        /// <summary>
        /// Offers a one-off 8-second boarding window at the wounded flank during a near pass of the
        /// combat route. It needs a recent sighting of the player on the far side of the body and a
        /// valid boarding marker.
        /// </summary>
        private void UpdateFinalFlank(Player player, JormTarget tags, double now)
        {
            // If any gate fails, the guard sighting is cleared, so a sighting from an earlier pass
            // can never unlock this one.
            if (WoundedSide == 0 || RageSpecialPending || !boss.CombatRouteActive
                || !boss.CombatRouteNearPass || !JormTargetRules.CanOfferBoarding(tags)
                || !boss.Surface(43f, 0f, out Vector3 body, out Vector3 up))
            {
                finalGuardSeenAt = double.NegativeInfinity;
                return;
            }

            Vector3 toTarget = player.transform.position - body;
            // Signed offset along the surface normal, multiplied by woundSide so that positive
            // means the wound side. With woundSide -1 and the player 12 units against up, the dot
            // is -12 and wound is +12.
            float wound = Vector3.Dot(toTarget, up) * woundSide;
            // A guard sighting needs the player within 105 units (squared distance in 3D) and more
            // than 9 units on the side opposite the wound.
            if (toTarget.sqrMagnitude < 105f * 105f && wound < -9f)
                finalGuardSeenAt = now;
            // CanFlankFinale receives the current offset and the seconds since the last sighting,
            // which are infinite when no sighting exists; the 36-second cooldown applies first.
            if (now < nextFinalPass || !JormTargetRules.CanFlankFinale(wound,
                    now - finalGuardSeenAt)
                || boss.RiderDebug?.TryGetCombatBoardingMarker(player, out _,
                    out _, 0f) != true)
                return;
            finalPassUntil = now + 8d;
            nextFinalPass = now + 36d;
            // The sighting is used up, so the next offer needs the player to be seen guarding
            // again.
            finalGuardSeenAt = double.NegativeInfinity;
            OpenBoardingWindow(player, now, "final_wounded_flank",
                true, 8d, true, 0f, 0, false);
            Announce("Verwundete Flanke frei · Jetzt aufsteigen", now + 5d);
            JormungandrDiagnostics.Event("FIGHT_FINAL_FLANK_OPEN",
                "seconds=8 side=" + woundSide);
        }

        /// <summary>
        /// Once per half second, measures how long the focus player's supporting boat has kept a
        /// steady sailing heading. TryGetHeldCourse and BowPassApproach read the result.
        /// </summary>
        private void SampleBoatCourse(double now)
        {
            Player player = FocusPlayer;
            // A change of focus player skips the 0.5-second throttle, so the new player is sampled
            // at once.
            if (coursePlayer == player
                && now - courseSampleAt < 0.5)
                return;
            // A boat counts only while engaged in an automatic fight with an encounter player.
            // Otherwise all course state resets and the held time drops to zero.
            Ship boat = state == JormCombatState.Engaged && AutomaticFight
                        && IsEncounterPlayer(player)
                ? boss.Targeting.SupportingShip(player) : null;
            if (boat == null)
            {
                coursePlayer = null;
                courseShip = null;
                courseHeld = 0d;
                return;
            }
            Vector3 point = boat.transform.position;
            double age = now - courseSampleAt;
            // Only horizontal motion counts, so bobbing on waves does not change the speed or
            // heading.
            Vector3 delta = Vector3.ProjectOnPlane(
                point - coursePoint, Vector3.up);
            // A non-positive age gives zero speed instead of dividing by zero. For example, 6
            // units over 0.5 s gives a speed of 12.
            float speed = age <= 0d
                ? 0f : delta.magnitude / (float)age;
            // Continuity needs the same player and boat, a gap of at most 1.5 s and a speed that
            // IsSailing accepts. Any break falls to the reset branch.
            if (coursePlayer == player
                && courseShip == boat && age <= 1.5
                && JormTargetRules.IsSailing(speed))
            {
                Vector3 heading = delta.normalized;
                // A dot of .94 or more (within about 20 degrees of the last heading) adds the
                // elapsed time. A sharper turn restarts the count at this interval, so 2.5 s held
                // plus 0.5 s reaches the 3-second threshold.
                courseHeld = Vector3.Dot(courseHeading, heading) >= .94f
                    ? courseHeld + age : age;
                courseHeading = heading;
            }
            else
            {
                courseHeld = 0d;
                courseHeading = Vector3.zero;
            }
            coursePlayer = player;
            courseShip = boat;
            coursePoint = point;
            courseSampleAt = now;
        }
        /// <summary>
        /// Always hands out the last heading, but returns true only for the sampled player after at
        /// least 3 s of steady course.
        /// </summary>
        internal bool TryGetHeldCourse(Player player, out Vector3 heading)
        {
            heading = courseHeading;
            return coursePlayer == player && courseHeld >= 3d;
        }
        /// <summary>
        /// A rush lure needs attack tier 2 or higher and an expired rush cooldown. During rage it
        /// also needs the SeaHatred emote flag.
        /// </summary>
        internal bool LureAvailable => AttackTier >= 2
                                       && (!Rage || boss.Emotes.SeaHatred)
                                       && JormungandrCombatClock.Now >= nextRush;
        internal bool BowPassApproach => LureAvailable && courseHeld >= 3d
                                         && !BoardingWindowActive;
        /// <summary>
        /// Shows the bruised flank pose for 13 s after an evaded rush, and only once armor has been
        /// shed.
        /// </summary>
        internal bool ShowWoundedFlank => WoundedSide != 0
                                          && rushEvaded
                                          && JormungandrCombatClock.Now
                                              < rushImpactAt + 13d;

        /// <summary>
        /// Commits a ship rush from the head toward a point 12 units ahead of the boarded player
        /// along the held course. debugDirectMechanic bypasses only the lure check; the route, boat
        /// and held-course gates still apply.
        /// </summary>
        private bool TryStartShipRush(Player player, JormTarget tags,
            double now)
        {
            if ((!debugDirectMechanic && !LureAvailable)
                || !boss.CombatRouteActive
                || (tags & JormTarget.OnBoat) == 0
                || !TryGetHeldCourse(player, out Vector3 heading))
                return false;
            Vector3 head = boss.SavedHeadPosition;
            // The rush origin is fixed 2 units above sea level, so the lane runs along the water
            // whatever the head's height.
            head.y = boss.SeaLevel + 2f;
            Vector3 toCourse = Vector3.ProjectOnPlane(
                player.transform.position + heading * 12f - head, Vector3.up);
            if (!JormTargetRules.CanCommitShipRush(toCourse.magnitude,
                    Vector3.Dot(toCourse.normalized, boss.SavedHeadForward)))
                return false;
            // Lane length is the distance plus 8, clamped to 30–67. A distance of 40 gives 48, and
            // a distance of 15 clamps up to 30.
            float length = Mathf.Clamp(toCourse.magnitude + 8f, 30f, 67f);
            if (!boss.CanPlaceShipRush(head, toCourse.normalized, length, 13f))
                return false;
            rushOrigin = head;
            rushHeading = toCourse.normalized;
            rushLength = length;
            rushStarted = now;
            // Impact comes 3.6 s after start. Both result flags are cleared so UpdateShipRush
            // resolves this rush exactly once.
            rushImpactAt = now + 3.6d;
            rushResolved = rushEvaded = false;
            rushTarget = player;
            MarkAttackAttention(player, now, "ship_rush");
            // A successful commit also blocks LureAvailable for 58 s.
            nextRush = now + 58d;
            DrawRush();
            AnnounceUrgent("Vorstoß · Jetzt abdrehen", rushImpactAt);
            JormungandrDiagnostics.Event("FIGHT_SHIP_RUSH_START",
                "origin=" + rushOrigin + " length=" + length);
            return true;
        }

        private void DrawRush()
        {
            bodyEffects.MoveBiteLane(rushOrigin, rushHeading, rushLength,
                ShipRushMarker, 13f);
        }
        /// <summary>
        /// Advances an active rush through three stages: it draws the lane until impact, resolves
        /// hits on the first frame after impact, then holds for 1.8 s before handing out the evade
        /// reward. It returns true while the rush still owns the frame, and at the end it returns
        /// whether a boarding window is open.
        /// </summary>
        private bool UpdateShipRush(double now)
        {
            if (rushTarget == null)
            {
                bodyEffects.HideSkill(ShipRushMarker);
                return false;
            }
            // If the target leaves the encounter, the rush is cancelled with no hit and no reward.
            if (!IsEncounterPlayer(rushTarget))
            {
                rushTarget = null;
                bodyEffects.HideSkill(ShipRushMarker);
                return false;
            }
            if (now < rushImpactAt)
            {
                DrawRush();
                return true;
            }
            if (!rushResolved)
            {
                rushResolved = true;
                bodyEffects.HideSkill(ShipRushMarker);
                Vector3 impact = rushOrigin + rushHeading * rushLength;
                // If the lane can no longer be placed, the rush resolves without damage.
                // rushEvaded stays false from the start, so no reward follows.
                if (!boss.CanPlaceShipRush(rushOrigin, rushHeading,
                        rushLength, 13f))
                    return true;
                bodyEffects.SurfaceSplash(impact, boss.SeaLevel, 13f, now);
                bool hitTarget = false;
                // The lateral axis for the lane test is up crossed with the heading.
                Vector3 right = Vector3.Cross(Vector3.up, rushHeading);
                foreach (Player candidate in Player.GetAllPlayers())
                {
                    if (!IsEncounterPlayer(candidate)
                        || (boss.RiderDebug?.HasHeadSupport(candidate) == true))
                        continue;
                    Vector3 delta = candidate.transform.position - rushOrigin;
                    if (!JormTargetRules.InBiteLane(Vector3.Dot(delta, rushHeading),
                            Vector3.Dot(delta, right), delta.y, rushLength))
                        continue;
                    // Damage grows with Mood. For example, Mood 2 deals 28 + 6 = 34.
                    FightHit(candidate, impact, 28f + 3f * Mood,
                        "Fight_Schiffsvorstoss", rushStarted,
                        false, false, "Wasserlinie");
                    if (candidate == rushTarget)
                        hitTarget = true;
                }
                // Only the rush target decides the evade. Hits on other players in the lane do not
                // cancel the reward.
                rushEvaded = !hitTarget;
                JormungandrDiagnostics.Event("FIGHT_SHIP_RUSH_RESULT",
                    "evaded=" + rushEvaded);
                if (rushEvaded)
                    boss.ShortenRetreat();
            }
            // The 1.8-second hold after impact keeps the strike pose visible before the target is
            // released.
            if (now < rushImpactAt + 1.8d) return true;

            // The target is cached before clearing, because OpenBoardingWindow needs the player
            // once rushTarget is already null.
            Player passed = rushTarget;
            rushTarget = null;
            if (rushEvaded)
            {
                OpenBoardingWindow(passed, now, "ship_rush_evaded",
                    false, StaggerHold, true, 0f, 0, false);
                // The message reports either a flank hint or whether the boarding window actually
                // opened.
                Announce(WoundedSide != 0
                        ? "Vorstoß verfehlt · Verwundete Flanke suchen"
                        : BoardingWindowActive
                        ? "Vorstoß verfehlt · Aufstieg möglich"
                        : "Vorstoß verfehlt", now + 5d);
            }
            // Postpones the next offense to at least 3 s from now without shortening a later one
            // that is already set.
            nextOffense = Math.Max(nextOffense, now + 3d);
            return BoardingWindowActive;
        }
        internal bool GuardedTailPending => guardedTailPending && !RageSpecialPending;
        /// <summary>
        /// Deepens the flank wound, up to two levels, when a body rider lands a wounded hit during
        /// a body counter or final pass opening. Each deepening sets guardedTailPending.
        /// </summary>
        internal void RecordDeepWound(Player player, int bone,
            Vector3 point, float dealt)
        {
            double now = JormungandrCombatClock.Now;
            // The window is the later end time of the body counter opening (used only while it is
            // active) and the final pass. CanDeepenWound compares it with the last window that
            // already deepened the wound.
            double window = Math.Max(BodyCounterOpening
                    ? bodyCounterUntil : 0d, finalPassUntil);
            if (dealt <= 0f
                || !JormTargetRules.CanDeepenWound(now, window,
                    lastDeepWoundWindow)
                || !(boss.RiderDebug?.IsBodyRider(player) == true
                     && IsWoundedHit(bone, point)))
                return;
            lastDeepWoundWindow = window;
            // The wound count is capped at 2, so later qualifying hits redraw the same art and
            // repeat the heavier announcement.
            deepWoundCount = Math.Min(deepWoundCount + 1, 2);
            boss.ScaleArt?.SetWoundArt(woundSide, deepWoundCount);
            if (boss.Surface(43f, .6f * woundSide, out Vector3 scale,
                    out Vector3 up))
                bodyEffects.ShedScaleFragments(scale,
                    up * woundSide, now);
            // The flag is consumed by BeginGuardedTailPass and hidden by GuardedTailPending while
            // a rage special is pending.
            guardedTailPending = true;
            Announce(deepWoundCount >= 2
                    ? "Flanke schwer beschädigt · Jörmungandr schützt die Wunde"
                    : "Schuppenbruch vertieft · Jörmungandr schützt die Wunde",
                now + 4d);
            JormungandrDiagnostics.Event("FIGHT_WOUND_DEEPEN", "windows="
                + deepWoundCount + " side=" + woundSide);
        }
        /// <summary>
        /// Resets the tail pose and window timestamps, so the next UpdateGuardedTailPass starts a
        /// fresh two-stage sequence.
        /// </summary>
        internal void BeginGuardedTailPass()
        {
            guardedTailPending = false;
            guardedTailPoseAt = 0d;
            guardedTailWindowUntil = 0d;
            JormungandrDiagnostics.Event("FIGHT_WOUND_GUARDED_PASS",
                "side=" + woundSide);
        }
        /// <summary>
        /// Lowers the tail, then opens a 14-second rear boarding window. The first eligible frame
        /// only starts the pose and announces it; the window opens 1.2 s later. Returning true
        /// tells the caller this frame was used.
        /// </summary>
        private bool UpdateGuardedTailPass(double now)
        {
            if (state != JormCombatState.Engaged || !AutomaticFight
                || !boss.GuardedTailRouteActive || RageSpecialPending
                || fightAction != null || AwaitingAttackRecovery(now)
                || Dive.Present || transitAttack != TransitAttack.None
                || riseAction != null || fightCoil != null
                || guardedTailWindowUntil > 0d) return false;
            Player player = FocusPlayer;
            if (!IsEncounterPlayer(player)
                || !JormTargetRules.CanOfferBoarding(
                    boss.Targeting.Classify(player)))
                return false;
            if (boss.RiderDebug?.TryGetCombatBoardingMarker(player,
                    out _, out _, RearBoardingSpine) != true)
                return false;
            if (guardedTailPoseAt <= 0d)
            {
                guardedTailPoseAt = now;
                Announce("Geschützte Flanke · Schwanz senkt sich zum Aufstieg",
                    now + 4d);
                return true;
            }
            if (now < guardedTailPoseAt + 1.2d) return true;
            OpenBoardingWindow(player, now, "wound_guarded_tail",
                true, 14d, true, RearBoardingSpine, 0, false);
            // If the window failed to open, guardedTailWindowUntil stays zero, so the next
            // eligible frame tries again without restarting the pose.
            if (!BoardingWindowActive) return false;
            guardedTailWindowUntil = now + 14d;
            PlayCombatCue(JormCombatCue.Boarding,
                boss.Point(PassingWaveLength), boss.RuneBone(66));
            JormungandrDiagnostics.Event("FIGHT_WOUND_TAIL_BOARDING",
                "seconds=14");
            return true;
        }
        /// <summary>
        /// True while any attack is still resolving or its counter opening is still running.
        /// </summary>
        private bool AwaitingAttackRecovery(double now)
            => rushTarget != null || returningPlayer != null
               || lastBreachReturnUntil > now || napeOpenUntil > now
               || tailBraceOpenUntil > now || crownSweepOpenUntil > now;
        /// <summary>
        /// Allows head melee on bones 0–9 from 6 s after the finale pose until
        /// foldedHeadOpeningUntil. Head riders always qualify; players on a boat qualify within 10
        /// units (squared distance 100) of the struck bone.
        /// </summary>
        internal bool FoldedHeadMeleeOpening(Player player, int bone)
        {
            double now = JormungandrCombatClock.Now;
            if (!foldedFinale || now < finalePoseAt + 6d
                || now >= foldedHeadOpeningUntil || bone > 9)
                return false;
            if (boss.RiderDebug?.HasHeadSupport(player) == true)
                return true;
            JormTarget tags = boss.Targeting.Classify(player);
            return (tags & JormTarget.OnBoat) != 0
                   && (player.transform.position
                       - boss.Point(bone)).sqrMagnitude <= 100f;
        }
        /// <summary>
        /// During the folded head opening, keeps the head marker 2.3 units below the surface point
        /// and offers one 14-second boarding window.
        /// </summary>
        private void UpdateFoldedFinale(double now)
        {
            if (!foldedFinale || now >= foldedHeadOpeningUntil
                || now < finalePoseAt + 6d)
            {
                bodyEffects.HideSkill(FoldedHeadMarker);
                return;
            }
            if (boss.Surface(4f, 0f, out Vector3 head, out Vector3 up))
                bodyEffects.MoveSkill(FoldedHeadMarker,
                    head - Vector3.up * 2.3f, 5f,
                    new Color(.23f, .86f, 1f));
            Player player = FocusPlayer;
            if (foldedBoardOffered || BoardingWindowActive
                || boss.RiderDebug?.TryGetCombatBoardingMarker(player,
                    out _, out _, 0f) != true)
                return;
            OpenBoardingWindow(player, now, "folded_finale",
                true, 14d, true, 0f, 0, false);
            // The offer counts as made only if the window really opened, so a failed attempt is
            // retried on later frames.
            foldedBoardOffered = BoardingWindowActive;
        }

        /// <summary>
        /// Starts the neck recoil pose when a body rider hits the wounded flank while no other
        /// attack, dive, rise, coil or scheduled action is running.
        /// </summary>
        internal void TryBendWoundedFlank(Player player, int bone,
            Vector3 point, float dealt)
        {
            double now = JormungandrCombatClock.Now;
            if (dealt <= 0f || now < nextWoundRecoil
                || (Rage && RageSpecialPending) || riseAction != null
                || fightCoil != null || Dive.Present
                || rushTarget != null
                || scheduler.Running.Count != 0
                || boss.RiderDebug?.IsBodyRider(player) != true
                || !IsWoundedHit(bone, point))
                return;
            woundRecoilAt = now;
            nextWoundRecoil = now + 32d;
            // The recoil has a 32-second cooldown and pushes body attacks back by at least 7 s so
            // the lowered neck is not interrupted.
            nextBodyAttack = Math.Max(nextBodyAttack, now + 7d);
            Announce("Verwundete Flanke · Nacken senkt sich", now + 5d);
            JormungandrDiagnostics.Event("FIGHT_WOUND_RECOIL",
                "side=" + woundSide + " bone=" + bone);
        }
        /// <summary>
        /// Adds rush, return strike, recoil, bruised flank, guarded tail and retry fold offsets to
        /// each bone's current position. It then fits the chain through risePose and adds a writhe
        /// twist about each bone's forward axis.
        /// </summary>
        private void ApplyBoatAndWoundPose(Transform[] bones, double now)
        {
            double age = now - woundRecoilAt;
            bool recoiling = age >= 0d && age < 7d;
            double tailArtAge = now - guardedTailPoseAt;
            // The tail pose counts only after BeginGuardedTailPass has set a pose time, and only
            // while the guarded tail route or its window is active. It uses Smooth of age over
            // StaggerRise times one minus Smooth of age past 13 s over 3 s.
            float tailArt = guardedTailPoseAt > 0d
                && (boss.GuardedTailRouteActive
                    || guardedTailWindowUntil > now)
                ? (float)(JormungandrTestMotion.Smooth(
                              tailArtAge / StaggerRise)
                          * (1d - JormungandrTestMotion.Smooth(
                                (tailArtAge - 13d) / 3d)))
                : 0f;
            double retryFoldAge = now - retryFoldAt;
            float retryFold = (float)(JormungandrTestMotion.Smooth(
                                          retryFoldAge / 1.4d)
                                      * (1d - JormungandrTestMotion.Smooth(
                                            (retryFoldAge - 8.5d) / 2.5d)));
            // When nothing is active, the bones are left untouched and risePose is not fitted this
            // frame.
            if (rushTarget == null && returningPlayer == null && !recoiling
                && !ShowWoundedFlank && tailArt <= 0f && retryFold <= 0f) return;
            float recoilArt = recoiling
                ? (float)(JormungandrTestMotion.Smooth(
                              age / 1.8d)
                          * (1d - JormungandrTestMotion.Smooth(
                                (age - 4.5d) / 2.5d)))
                : 0f;
            float bruisedSide = ShowWoundedFlank
                ? (float)(JormungandrTestMotion.Smooth(
                              (now - rushImpactAt) / 2.3d)
                          * (1d - JormungandrTestMotion.Smooth(
                                (now - rushImpactAt - 9d) / 4d)))
                : 0f;
            float windup = rushTarget != null
                ? (float)JormungandrTestMotion.Smooth((now - rushStarted) / 2.5d)
                : 0f;
            float strike = rushTarget != null
                ? (float)(JormungandrTestMotion.Smooth(
                              (now - rushImpactAt + .65d) / .65d)
                          * (1d - JormungandrTestMotion.Smooth(
                                (now - rushImpactAt) / 1.8d)))
                : 0f;
            float returnWindup = returningPlayer != null
                ? (float)JormungandrTestMotion.Smooth(
                    (now - returnWarningAt) / 3.2d)
                : 0f;
            float returnStrike = returningPlayer != null
                ? (float)JormungandrTestMotion.Smooth(
                    (now - returnImpactAt + .7d) / .7d)
                : 0f;
            float returnRecover = returnRecoverUntil > 0d
                ? (float)JormungandrTestMotion.Smooth(
                    (returnRecoverUntil - now) / 1.6d)
                : 1f;
            for (int i = 0; i < bones.Length; i++)
            {
                Vector3 beforePose = bones[i].position;
                // riseBasis keeps the positions from before the offsets. riseGoals holds the
                // targets, and Fit maps one onto the other.
                riseBasis[i] = new System.Numerics.Vector3(
                    beforePose.x, beforePose.y, beforePose.z);
                float influence = 1f - (float)JormungandrTestMotion.Smooth(
                                      i / 30d);
                // The Smooth argument is zero at bone 40 and reaches 1 at 37 bones away, which
                // sets how far along the spine the lateral bow reaches.
                float bowProfile = 1f
                                   - (float)JormungandrTestMotion.Smooth(
                                       Math.Abs(i - 40) / 37d);
                Vector3 point = beforePose
                                + (rushHeading * (rushLength * .88f * strike)
                                   - Vector3.up * (4f * windup * (1f - strike)))
                                * influence;
                point += (returnDirection
                          * (returnLength * .88f * returnStrike)
                          - Vector3.up * (5f * returnWindup
                                          * (1f - returnStrike)))
                         * (influence * returnRecover);
                point -= Vector3.up * (8f * recoilArt * influence);
                // The lateral push goes against the bone's right vector, scaled by woundSide, so
                // the body bends the same way for the recoil and for the bruised flank.
                point -= bones[i].right * (woundSide * (13f * recoilArt
                                                        + 8f * bruisedSide)
                                           * bowProfile);
                // The tail raise argument starts at bone 50. The tail mark centers on bone 66, the
                // bone the guarded tail cue follows.
                float tailRaise = (float)JormungandrTestMotion.Smooth(
                    (i - 50) / 31d);
                float tailMark = 1f - (float)JormungandrTestMotion.Smooth(
                    Math.Abs(i - 66) / 16d);
                point += (-bones[i].right * (10f * woundSide) * tailRaise
                          - Vector3.up * (3.2f * tailMark))
                         * tailArt;
                float coilLift = 1f - (float)JormungandrTestMotion.Smooth(
                    Math.Abs(i - retryFoldSpine) / 14d);
                point -= Vector3.up * (2.8f * coilLift * retryFold);
                riseGoals[i] = new System.Numerics.Vector3(
                    point.x, point.y, point.z);
            }
            risePose.Fit(riseBasis, riseGoals);
            for (int i = 0; i < bones.Length; i++)
            {
                System.Numerics.Vector3 p = risePose.Points[i];
                System.Numerics.Quaternion r = risePose.Rotations[i];
                bones[i].position = new Vector3(p.X, p.Y, p.Z);
                Vector3 fore = bones[i].forward;
                float strain = 1f - (float)JormungandrTestMotion.Smooth(
                                   Math.Abs(i - 43) / 27d);
                Quaternion writhe = Quaternion.AngleAxis(
                    -18f * strain * woundSide * recoilArt, fore);
                // The writhe is applied on top of the fitted rotation. It scales with recoilArt,
                // so it is zero except during a recoil.
                bones[i].rotation = writhe
                                    * new Quaternion(r.X, r.Y,
                                        r.Z, r.W)
                                    * bones[i].rotation;
            }
            // The jaw opens with the rush windup and closes as the strike takes over.
            JawOpenDegrees += 34f * windup * (1f - strike);
        }
        internal void UpdateDiveWake(Vector3 origin, Vector3 direction,
            float progress, bool announce, bool breach)
        {
            // The wake is pinned 0.25 units above sea level whatever origin height is passed in.
            origin.y = boss.SeaLevel + .25f;
            bodyEffects.MoveDiveWake(DiveWakeMarker, origin,
                direction, progress);
            if (announce && !breach)
                Announce("Kielspur · Auftauchen voraus",
                    JormungandrCombatClock.Now + 4d);
        }

        internal void ClearDiveWake()
            => bodyEffects.HideSkill(DiveWakeMarker);
        /// <summary>
        /// Boarding cues are suppressed, returning null, while an urgent warning is still running.
        /// </summary>
        internal AudioSource PlayCombatCue(JormCombatCue cue, Vector3 at,
            Transform follow = null)
        {
            if (cue == JormCombatCue.Boarding
                && JormungandrCombatClock.Now < urgentWarningUntil)
                return null;
            return bodyEffects.PlayCombatCue(cue, at, follow);
        }
        /// <summary>
        /// Reads zero until armor has been shed, and the sign of woundSide afterwards.
        /// </summary>
        internal int WoundedSide => armorShed ? woundSide : 0;
        internal bool IsWoundedHit(int bone, Vector3 point)
        {
            if (!armorShed || state != JormCombatState.Engaged)
                return false;
            // A hit must land within 21 units of the wound marker. IsWoundedFlank then judges the
            // bone and the hit's signed height along the surface normal against woundSide.
            return (point - woundMarker).sqrMagnitude <= 21f * 21f
                   && boss.Surface(43f, 0f, out Vector3 body, out Vector3 up)
                   && JormTargetRules.IsWoundedFlank(
                       bone, Vector3.Dot(point - body, up), woundSide);
        }
        /// <summary>
        /// Sheds armor once, when an engaged fight at half shared health or less is in a rise or
        /// coil. Afterwards it moves the wound marker with the body every frame.
        /// </summary>
        private void UpdateWoundedArmor(double now)
        {
            if (!armorShed
                && state == JormCombatState.Engaged
                && boss.SharedHealth.Current <= boss.SharedHealth.Maximum * .5f
                && (riseAction != null || fightCoil != null)
                && boss.Surface(43f, 0f, out Vector3 body, out Vector3 up))
            {
                Player player = FocusPlayer;
                // The wound faces away from the focus player: a player on the up side gives -1,
                // and a null player gives 1.
                woundSide = player != null
                            && Vector3.Dot(player.transform.position - body, up) >= 0f
                    ? -1 : 1;
                if (boss.Surface(43f, .6f * woundSide, out woundMarker,
                        out Vector3 scaleUp))
                    bodyEffects.ShedScaleFragments(
                        woundMarker, up * woundSide, now);
                armorShed = true;
                boss.ScaleArt?.SetWoundArt(woundSide, 0);
                Announce("Schuppen brechen · Flanke verwundbar", now + 4d);
                JormungandrDiagnostics.Event("FIGHT_ARMOR_SHED",
                    "side=" + woundSide);
            }
            // woundMarker is refreshed from the surface each frame, so both the marker and
            // IsWoundedHit follow the moving body. The marker is hidden during dives and while
            // AchtzaehneActive is set.
            if (armorShed && state == JormCombatState.Engaged && !Dive.Present
                && !AchtzaehneActive
                && boss.Surface(43f, .6f * woundSide, out woundMarker,
                    out _))
                bodyEffects.MoveSkill(15,
                    woundMarker - Vector3.up * 2.3f, 7f,
                    new Color(1f, .28f, .1f));
            else
                bodyEffects.HideSkill(15);
        }

        /// <summary>
        /// Ends the last bite once, whatever the cause. A success opens a 7-second ranged opening
        /// and extends the crest neck opening to at least as long.
        /// </summary>
        private void FinishLastBite(double now, string reason, bool success)
        {
            if (lastBiteResolved) return;
            lastBiteResolved = true;
            bodyEffects.HideSkill(19);
            if (success)
            {
                lastBiteOpeningUntil = now + 7d;
                crestNeckOpeningUntil = Math.Max(crestNeckOpeningUntil,
                    lastBiteOpeningUntil);
                Announce("Jörmungandr offen · Letzter Gegenangriff", now + 4d);
            }
            JormungandrDiagnostics.Event("FIGHT_LAST_BITE_RESULT",
                "reason=" + reason + " reward=" + success);
        }
        /// <summary>
        /// Runs the last bite as lock, warning and snap. The first due frame fixes the lane, the
        /// lane is drawn for 3.2 s, then the jaw snaps.
        /// </summary>
        private void UpdateLastBite(double now)
        {
            if (lastBiteAt <= 0d || lastBiteResolved || now < lastBiteAt)
                return;
            Player player = FocusPlayer;
            if (!IsEncounterPlayer(player))
            {
                FinishLastBite(now, "target_unavailable", false);
                return;
            }
            if (lastBiteWarnedAt <= 0d)
            {
                Vector3 targetPosition = player.transform.position;
                Vector3 head = boss.SavedHeadPosition;
                Vector3 delta = Vector3.ProjectOnPlane(
                    targetPosition - head, Vector3.up);
                // A target more than 76 units away horizontally ends the bite unresolved, with no
                // reward.
                if (delta.sqrMagnitude > 76f * 76f)
                {
                    FinishLastBite(now, "out_of_reach", false);
                    return;
                }
                // Within 8 units the direction is unreliable, so the head's forward is used
                // instead.
                lastBiteDirection = delta.sqrMagnitude > 8f * 8f
                    ? delta.normalized : boss.SavedHeadForward;
                lastBiteOrigin = head;
                lastBiteOrigin.y = boss.SeaLevel + 2f;
                // Length is the distance plus 7, clamped to 36–83. A distance of 50 gives 57, and
                // a distance of 20 clamps up to 36.
                lastBiteLength = Mathf.Clamp(
                    delta.magnitude + 7f, 36f, 83f);
                lastBiteWarnedAt = now;
                lastBiteThrowAt = now + 3.2d;
                PlayCombatCue(JormCombatCue.BiteInhale,
                    boss.BiteMuzzle(boss.HeadBone), boss.HeadBone);
                AnnounceUrgent("Letzter Biss · Aus der Linie oder Stirnschuppe treffen",
                    now + 3.2d);
                JormungandrDiagnostics.Event("FIGHT_LAST_BITE_LOCK",
                    "origin=" + lastBiteOrigin + " length=" + lastBiteLength);
            }
            if (now < lastBiteThrowAt)
            {
                bodyEffects.MoveBiteLane(lastBiteOrigin, lastBiteDirection,
                    lastBiteLength, 19, 13f);
                return;
            }

            Vector3 targetDelta = player.transform.position - lastBiteOrigin;
            float targetAlong = Vector3.Dot(targetDelta, lastBiteDirection);
            Vector3 muzzle = boss.BiteMuzzle(boss.HeadBone);
            float muzzleAlong = Vector3.Dot(
                muzzle - lastBiteOrigin, lastBiteDirection);
            bool targetInLane = JormTargetRules.InBiteLane(
                targetAlong, Vector3.Dot(targetDelta,
                    Vector3.Cross(Vector3.up, lastBiteDirection)),
                targetDelta.y, lastBiteLength);
            // Head-supported players are always caught. Others must be in the lane and within
            // muzzle reach as judged by LastBiteReaches.
            bool jawReaches = boss.RiderDebug?.HasHeadSupport(player) == true
                              || (targetInLane && JormTargetRules.LastBiteReaches(
                                  targetAlong, muzzleAlong));
            PlayCombatCue(JormCombatCue.BiteSnap, muzzle, boss.HeadBone);
            // The reward goes to the player when the jaw misses, whether they left the lane or the
            // muzzle fell short.
            FinishLastBite(now, jawReaches ? "inside_lane"
                : (targetInLane ? "muzzle_short" : "evaded"),
                !jawReaches);
            if (jawReaches)
                FightHit(player, player.transform.position, 52f, "Fight_Letzter_Biss",
                    lastBiteWarnedAt, false, false, "Bisslinie");
        }
        /// <summary>
        /// Poses the head and neck for the last bite from the warning until 1.6 s after the throw.
        /// It pulls back with coil, lunges with lunge, and scales both by settle.
        /// </summary>
        private void ApplyLastBite(Transform[] bones, double now)
        {
            if (lastBiteThrowAt <= 0d
                || now > lastBiteThrowAt + 1.6d
                || now < lastBiteWarnedAt
                || (lastBiteResolved && now < lastBiteThrowAt))
                return;
            float coil = (float)JormungandrTestMotion.Smooth(
                (now - lastBiteWarnedAt) / 2.1d);
            float lunge = (float)JormungandrTestMotion.Smooth(
                (now - lastBiteThrowAt + RingBiteLungeSeconds)
                / RingBiteLungeSeconds);
            float settle = 1f - (float)JormungandrTestMotion.Smooth(
                (now - lastBiteThrowAt) / 1.6d);
            // The drive combines a 4-unit pull back from coil with a 36-unit lunge, both faded by
            // settle.
            Vector3 drive = lastBiteDirection
                            * ((-4f * coil
                                + 36f * lunge) * settle);
            for (int i = 0; i < 17; i++) // head and neck only
            {
                float influence = 1f - (float)JormungandrTestMotion.Smooth(i / 17d);
                bones[i].position += drive * influence;
                // Each bone aims using its parent-side neighbour's forward vector, which has
                // already been turned earlier in this loop. Bone 0 uses its own.
                Vector3 currentFore = bones[Mathf.Max(0, i - 1)].forward;
                // RotateTowards from identity caps the turn at 32 degrees weighted by influence,
                // coil and settle.
                bones[i].rotation = Quaternion.RotateTowards(Quaternion.identity,
                    Quaternion.FromToRotation(currentFore, lastBiteDirection),
                    32f * influence * coil * settle) * bones[i].rotation;
            }
            JawOpenDegrees += 42f * coil * (1f - lunge) * settle;
        }

        /// <summary>
        /// True while engaged and either the last breach opening or the last bite reward opening is
        /// still running.
        /// </summary>
        internal bool FinaleRangedOpening
            => state == JormCombatState.Engaged
               && (JormungandrCombatClock.Now < lastBreachOpeningUntil
                   || JormungandrCombatClock.Now < lastBiteOpeningUntil);

        /// <summary>
        /// Tries three tail counters in order: interrupting a tail brace, cancelling the pincer's
        /// second strike, then using the tail opening. Each needs a tail rider hitting bone 70 or
        /// above within 12 units of the marked point.
        /// </summary>
        internal void TryHitTailOpening(Player player, int bone, Vector3 point)
        {
            if (TryInterruptTailBrace(player, bone, point,
                    JormungandrCombatClock.Now)) return;
            if (pincerAt > 0d && pincerTailScaleVisible && !pincerTailHit
                && !pincerTailStopped && bone >= 70
                && (point - pincerTailScale).sqrMagnitude <= 12f * 12f
                && (boss.RiderDebug?.IsTailRider(player) ?? false))
            {
                // Marks the pincer tail as stopped, so the same pincer cannot be cancelled twice,
                // and hides its two markers.
                pincerTailStopped = true;
                bodyEffects.HideSkill(17);
                bodyEffects.HideSkill(18);
                boss.ShortenRetreat();
                Announce("Schwanzschuppe getroffen · Zweiter Hieb unterbrochen",
                    JormungandrCombatClock.Now + 4d);
                JormungandrDiagnostics.Event("FIGHT_PINCER_TAIL_CANCEL",
                    "bone=" + bone);
                return;
            }
            if (JormungandrCombatClock.Now >= tailOpeningUntil || bone < 70
                || (point - tailOpeningPoint).sqrMagnitude > 12f * 12f
                || boss.RiderDebug?.IsTailRider(player) != true) return;
            // Zeroing the end time uses up the opening, so a second hit is rejected.
            tailOpeningUntil = 0d;
            boss.ShortenRetreat();
            bodyEffects.HideSkill(11);
            Announce("Schwanzschuppe getroffen · Rückzug gebremst",
                JormungandrCombatClock.Now + 4d);
            JormungandrDiagnostics.Event("FIGHT_TAIL_COUNTER_USED",
                "bone=" + bone);
        }

        /// <summary>
        /// Refreshes tailOpeningPoint from the surface while the opening lasts; TryHitTailOpening
        /// tests hits against that point. If Surface fails, the marker hides and the point keeps
        /// its last value.
        /// </summary>
        private void UpdateTailOpening(double now)
        {
            if (now < tailOpeningUntil
                && boss.Surface(77f, 0f, out tailOpeningPoint, out _))
                bodyEffects.MoveSkill(11, tailOpeningPoint
                    - Vector3.up * 2.4f, 3.6f,
                    new Color(.24f, .85f, 1f));
            else
                bodyEffects.HideSkill(11);
        }

        /// <summary>
        /// Undoes the last breach shift, at full strength until lastBreachFadeAt and then fading
        /// over 6 s. It then layers the finale rise pose, lasting 13 s or 22 s when folded, through
        /// risePose.
        /// </summary>
        private void ApplyBreachRecovery(Transform[] bones, double now)
        {
            if (now >= lastBreachReturnUntil) return;
            float undo = now <= lastBreachFadeAt
                ? 1f
                : 1f - (float)JormungandrTestMotion.Smooth(
                    (now - lastBreachFadeAt)
                    / 6d);
            for (int i = 0; i < bones.Length; i++)
                bones[i].position += lastBreachShift * undo;
            double age = now - finalePoseAt;
            double artSeconds = foldedFinale ? 22d : 13d;
            // The finale rise pose is skipped outside its 13-second or 22-second span, so only the
            // breach shift applies then.
            if (age < 0d || age > artSeconds) return;
            float rise = (float)JormungandrTestMotion.Smooth(age / 5.1d);
            float hold = foldedFinale
                ? (float)JormungandrTestMotion.Smooth((age - 3.3d) / 2.7d)
                : 0f;
            float exit = foldedFinale
                ? (float)(1d - JormungandrTestMotion.Smooth((age - 19d) / 3d))
                : (float)(1d - JormungandrTestMotion.Smooth((age - 8.4d) / 4.6d));
            // Clamps bone 0, after the shift, toward 4 units above sea level. For example, a head
            // at sea+10 gives -6, and a head at sea-20 clamps to +12.
            float limitedRise = Mathf.Clamp(
                boss.SeaLevel + 4f - bones[0].position.y, -22f, 12f);
            for (int i = 0; i < bones.Length; i++)
            {
                Vector3 beforePose = bones[i].position;
                riseBasis[i] = new System.Numerics.Vector3(
                    beforePose.x, beforePose.y, beforePose.z);
                float influence = 1f - (float)JormungandrTestMotion.Smooth(i / 24d);
                float strain = 1f - (float)JormungandrTestMotion.Smooth(
                                   Math.Abs(i - 43) / 24d);
                // Hold blends from the rising lift of up to 23 units to the clamped lift. It is
                // zero when not folded, so an unfolded finale only rises.
                float lift = Mathf.Lerp(23f * rise, limitedRise, hold);
                Vector3 point = beforePose
                                + (Vector3.up * (lift * influence
                                                  - 5f * hold * strain)) * exit;
                // The folded finale bends the middle of the body around bone 43 to the wound side
                // and dips it by up to 5 units.
                point -= bones[i].right * (woundSide * 10f * hold * strain * exit);
                riseGoals[i] = new System.Numerics.Vector3(
                    point.x, point.y, point.z);
            }
            risePose.Fit(riseBasis, riseGoals);
            for (int i = 0; i < bones.Length; i++)
            {
                System.Numerics.Vector3 p = risePose.Points[i];
                System.Numerics.Quaternion r = risePose.Rotations[i];
                bones[i].position = new Vector3(p.X, p.Y, p.Z);
                bones[i].rotation = new Quaternion(r.X, r.Y, r.Z, r.W)
                                    * bones[i].rotation;
            }
        }
    }
}
