/*
 * Runs the serpent's transit attacks (crown sweep, tail brace, back scissor, neck fold and passing
 * wave) and the F6 test scenarios, all on one shared set of timing fields. Each attack's update
 * shows a warning lane until transitImpactAt, then resolves exactly once, guarded by
 * transitResolved, against the rider position read through boss.RiderDebug. Tail brace and scissor
 * then arm a second strike timed from secondTransitWarning. TryInterruptTailBrace and
 * TryRedirectScissor can cancel that second strike when the player hits the shown marker, and push
 * nextOffense back as a reward. ApplyTransitPose bends the bones to match, while the scenario
 * methods save the schedule fields and restore them when a test ends.
 */
using System;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrCombatController : MonoBehaviour
    {
        /// <summary>
        /// Before impact, shows the lane on the scissorSide flank. At impact, a rider on the
        /// fracture side is hit. Otherwise the forehead scale opens for 6 s. After resolving, the
        /// marker is redrawn only while that window lasts.
        /// </summary>
        private void UpdateCrownSweep(double now)
        {
            if (now < transitImpactAt)
            {
                bodyEffects.MoveRiderLane(boss, 0f, 8f, 0.86f, new Color(1f, 0.5f, 0.13f), scissorSide);
                return;
            }
            if (!transitResolved)
            {
                // Set before the rider checks so that the early return below still counts as
                // resolved. Later frames then skip straight to the marker branch.
                transitResolved = true;
                bodyEffects.HideRiderLane();
                float side;
                // Comparing with != true also covers a null RiderDebug. A target without head
                // support, or whose position can't be read, is neither hit nor rewarded.
                if (boss.RiderDebug?.HasHeadSupport(transitTarget) != true ||
                    !boss.RiderDebug.TryReadRider(transitTarget, out _, out side))
                    return;
                bool inside = JormTargetRules.OnFractureSide(side, scissorSide);
                if (inside)
                {
                    FightHit(transitTarget, boss.Point(4f), NapeMarker + Mood * 2, "Fight_Kammhieb", transitWarningAt,
                        poison: false, debug: false, zone: "Kopfseite");
                }
                else
                {
                    crownSweepOpenUntil = now + 6d;
                    // Math.Max only ever lengthens these windows. With now = 100 the crown window
                    // ends at 106: a nextOffense of 104 becomes 106, while 110 stays 110.
                    crestNeckOpeningUntil = Math.Max(crestNeckOpeningUntil, crownSweepOpenUntil);
                    nextOffense = Math.Max(nextOffense, crownSweepOpenUntil);
                    DrawCrownMarker();
                    Announce("Kammhieb ausgewichen · Stirnschuppe offen", crownSweepOpenUntil);
                }
                JormungandrDiagnostics.Event("FIGHT_CROWN_SWEEP_RESULT", "hit=" + inside + " side=" + scissorSide);
                return;
            }
            if (now < crownSweepOpenUntil)
                DrawCrownMarker();
        }

        /// <summary>
        /// Stores whether surface point 67 could be found. TryInterruptTailBrace refuses any
        /// counter while tailBraceMarkerVisible is false, so this runs every tail brace frame.
        /// </summary>
        private void DrawTailBraceMarker()
        {
            tailBraceMarkerVisible = boss.Surface(67f, 0f, out tailBraceMarker, out _);
            if (tailBraceMarkerVisible)
                bodyEffects.MoveSkill(NapeMarker, tailBraceMarker - Vector3.up * 2f, 5f, new Color(0.2f, 0.88f, 1f));
        }

        /// <summary>
        /// Two strikes. The tip strike at transitImpactAt covers lane 73–81 and hits when the rider
        /// side is above 72. The return swing follows 3.5 s later on lane 63–76, unless
        /// TryInterruptTailBrace stopped it first.
        /// </summary>
        private void UpdateTailBrace(double now)
        {
            DrawTailBraceMarker();
            float side = 0f;
            // Read every frame before any branch, so each resolution uses the rider position of
            // the frame it happens in.
            bool hasSide = boss.RiderDebug?.TryReadRider(transitTarget, out side, out _) == true;
            if (!transitResolved && now < transitImpactAt)
            {
                bodyEffects.MoveRiderLane(boss, 73f, 81f, 0.85f,
                    new Color(1f, 0.5f, 0.12f));
                return;
            }
            if (!transitResolved)
            {
                transitResolved = true;
                bodyEffects.HideRiderLane();
                if (hasSide && side > 72f)
                {
                    transitPlayerHit = true;
                    FightHit(transitTarget, boss.Point(77f), NapeMarker + Mood * 3,
                        "Fight_Schwanzwurzel_Spitze", transitWarningAt, poison: false,
                        debug: false, zone: "Schwanzspitze");
                }
                // Starts the return swing timer. ApplyTransitPose and TryInterruptTailBrace both
                // measure from this value.
                secondTransitWarning = now;
                // 5.2 s keeps the transit alive through the 3.5 s return swing, with 1.7 s to
                // spare.
                transitEndsAt = Math.Max(transitEndsAt, now + 5.2d);
                PlayCombatCue(JormCombatCue.TailWindup, boss.Point(72f), boss.RuneBone(72));
                AnnounceUrgent("Rückhieb · Blaue Schwanzwurzel treffen oder verlassen", now + 3.5d);
                JormungandrDiagnostics.Event("FIGHT_TAIL_BRACE_WARNING", "returnSwing=3.5");
            }
            // A counter (tailBraceStopped) or an already resolved return swing ends all further
            // work here.
            if (transitSecondHit || tailBraceStopped)
                return;
            if (now < secondTransitWarning + 3.5d)
            {
                bodyEffects.MoveRiderLane(boss, 63f, 76f, 0.85f,
                    new Color(1f, 0.4f, RageThreshold));
                return;
            }
            transitSecondHit = true;
            bodyEffects.HideRiderLane();
            PlayCombatCue(JormCombatCue.TailCrack, boss.Point(76f), boss.RuneBone(76));
            // Inclusive range. Side 70 is hit and side 77 is missed. A side of 74 is inside both
            // the tip rule (above 72) and this range, so it can take both hits.
            bool returnHit = hasSide && side >= 63f && side <= 76f;
            if (returnHit)
            {
                FightHit(transitTarget, boss.Point(68f), 27 + Mood * 3, "Fight_Schwanzwurzel_Rueckhieb",
                    secondTransitWarning, poison: false, debug: false,
                    zone: "Schwanzwurzel");
            }
            JormungandrDiagnostics.Event("FIGHT_TAIL_BRACE_END", "tipHit=" + transitPlayerHit +
                " returnHit=" + returnHit);
        }

        /// <summary>
        /// Returns true only when a hit on the blue tail root counts as a counter. The hit must
        /// come from the current target, during the 3.5 s return swing warning, on bones 63 to 71,
        /// and within 11 units of the marker (squared distance at most 121). The rider must also
        /// stand in the tail brace refuge.
        /// </summary>
        private bool TryInterruptTailBrace(Player player, int bone, Vector3 point, double now)
        {
            // A secondTransitWarning of zero or less means the tip strike has not resolved yet, so
            // there is no return swing to stop.
            if (transitAttack != TransitAttack.TailBrace || transitTarget != player || tailBraceStopped ||
                secondTransitWarning <= 0d || now >= secondTransitWarning + 3.5d || !tailBraceMarkerVisible ||
                bone < 63 || bone > 71 ||
                (point - tailBraceMarker).sqrMagnitude > 11f * 11f)
                return false;
            float side = 0f;
            if (boss.RiderDebug?.TryReadRider(player, out side, out _) != true ||
                !JormTargetRules.TailBraceRefuge(side))
                return false;
            // This flag makes UpdateTailBrace skip the return swing. It also zeroes the tail
            // motion in ApplyTransitPose's second phase.
            tailBraceStopped = true;
            bodyEffects.HideRiderLane();
            tailBraceOpenUntil = now + 7d;
            // Rewards the counter by holding off the next offense for at least the 7 s opening.
            nextOffense = Math.Max(nextOffense, tailBraceOpenUntil);
            Announce("Rückhieb gestoppt · Schwanzwurzel offen", tailBraceOpenUntil);
            JormungandrDiagnostics.Event("FIGHT_TAIL_BRACE_COUNTER", "bone=" + bone);
            return true;
        }

        /// <summary>
        /// First cut on scissorSide at transitImpactAt. A second cut on the opposite side follows
        /// 3.6 s later. Between them a blue counter scale is shown, which TryRedirectScissor can
        /// use to cancel the second cut.
        /// </summary>
        private void UpdateScissor(double now)
        {
            if (!transitResolved && now < transitImpactAt)
            {
                // Art progress runs from 0 to 1 over 3.8 s of warning. With the warning at 10 s
                // and now at 11.9 s it is 0.5.
                boss.ScaleArt?.SetScissorArt(scissorSide,
                    Mathf.Clamp01((float)((now - transitWarningAt) / 3.8d)));
                bodyEffects.MoveRiderLane(boss, 24f, 61f, 0.88f, new Color(1f, 0.53f, 0.13f), scissorSide);
                return;
            }
            if (!transitResolved)
            {
                transitResolved = true;
                ResolveScissorCut(scissorSide, transitWarningAt);
                float current = 0f;
                // The counter scale sits at the rider's rounded position, clamped to 27–56. A
                // reading of 60.4 gives 56. If the rider can't be read it falls back to 42.
                scissorCounterBone = boss.RiderDebug?.TryReadRider(transitTarget, out current, out _) == true
                    ? Mathf.Clamp(Mathf.RoundToInt(current), 27, 56) : 42;
                secondTransitWarning = now;
                transitEndsAt = Math.Max(transitEndsAt, now + 5.2d);
                AnnounceUrgent("Rückenschere · Blaue Schuppe treffen oder Seite wechseln", now + 3.6d);
                JormungandrDiagnostics.Event("FIGHT_SCISSOR_SWAP", "nextSide=" + (-scissorSide));
            }

            // Also set by TryRedirectScissor, so a successful redirect means the second cut never
            // resolves here.
            if (transitSecondHit)
                return;
            if (now < secondTransitWarning + 3.6d)
            {
                boss.ScaleArt?.SetScissorArt(-scissorSide, Mathf.Clamp01((float)((now - secondTransitWarning) / 3.6d)));
                bodyEffects.MoveRiderLane(boss, 24f, 61f, 0.88f,
                    new Color(1f, 0.39f, 0.12f), -scissorSide);
                // The marker is offset toward the second cut's side (-0.65 × scissorSide).
                // TryRedirectScissor requires scissorCounterVisible and measures against
                // scissorCounterPoint.
                scissorCounterVisible = boss.Surface(scissorCounterBone, -0.65f * scissorSide,
                    out scissorCounterPoint, out _);
                if (scissorCounterVisible)
                    bodyEffects.MoveSkill(NapeMarker, scissorCounterPoint - Vector3.up * 2.3f, 4f,
                        new Color(0.21f, 0.84f, 1f));
                return;
            }
            transitSecondHit = true;
            bodyEffects.HideRiderLane();
            bodyEffects.HideSkill(NapeMarker);
            // Side 0 with weight 0 clears the scissor art once both cuts are done.
            boss.ScaleArt?.SetScissorArt(0, 0f);
            ResolveScissorCut(-scissorSide, secondTransitWarning);
            float returnSide = 0f;
            // Evaluated after the second cut, so a hit from either cut sets transitPlayerHit and
            // forfeits the reward. A rider still inside the scissor span who escaped both cuts
            // opens the runes.
            bool redirected = !transitPlayerHit && boss.RiderDebug?.TryReadRider(transitTarget, out returnSide, out _) == true && JormTargetRules.InScissorSpan(returnSide);

            if (redirected)
            {
                bodyCounterUntil = now + 7d;
                nextOffense = Math.Max(nextOffense, bodyCounterUntil);
                nextBodyAttack = Math.Max(nextBodyAttack, bodyCounterUntil);
                Announce("Rückenschere ausgewichen · Runen offen", bodyCounterUntil);
            }
            JormungandrDiagnostics.Event("FIGHT_SCISSOR_END", "hit=" + transitPlayerHit + " reward=" + redirected);
        }

        /// <summary>
        /// Called with the damage a player dealt. Any failed condition leaves the attack unchanged.
        /// On success, the second cut is cancelled and the neck and body openings are granted.
        /// </summary>
        internal void TryRedirectScissor(Player player, int bone, Vector3 point, float dealt)
        {
            double now = JormungandrCombatClock.Now;
            float currentSide = 0f, currentHeight = 0f;
            // dealt must be positive, and the first cut must already be resolved while the second
            // is still pending. The bone and elapsed time have to pass ScissorCounterOpen, the hit
            // must land within 10 units of the marker, and the rider must be in the span on the
            // fracture side of the second cut.
            if (dealt <= 0f || transitAttack != TransitAttack.Scissor || player != transitTarget ||
                !scissorCounterVisible || transitSecondHit || !transitResolved ||
                !JormTargetRules.ScissorCounterOpen(now - secondTransitWarning, bone, scissorCounterBone) ||
                (point - scissorCounterPoint).sqrMagnitude > 10f * 10f ||
                boss.RiderDebug?.TryReadRider(player, out currentSide, out currentHeight) != true ||
                !JormTargetRules.InScissorSpan(currentSide) ||
                !JormTargetRules.OnFractureSide(currentHeight, -scissorSide))
                return;
            transitSecondHit = true;
            // A nonzero scissorRedirectAt switches ApplyTransitPose to the redirect pose.
            scissorRedirectAt = now;
            boss.ScaleArt?.SetScissorArt(0, 0f);
            // Assigned directly rather than through Math.Max, so the transit ends 4.2 s after the
            // redirect, whatever end was set before.
            transitEndsAt = now + 4.2d;
            bodyCounterUntil = now + 8d;
            crestNeckOpeningUntil = Math.Max(crestNeckOpeningUntil, now + 10d);
            nextOffense = Math.Max(nextOffense, now + 10d);
            // Ordinal prefix match. Only urgent warnings about the back scissor are expired. Other
            // urgent warnings keep their times.
            if (urgentWarning?.StartsWith("Rückenschere", StringComparison.Ordinal) == true) urgentWarningUntil = 0d;
            if (nextUrgentWarning?.StartsWith("Rückenschere", StringComparison.Ordinal) == true) nextUrgentWarningUntil = 0d;
            bodyEffects.HideRiderLane();
            bodyEffects.HideSkill(NapeMarker);
            bodyEffects.SurfaceSplash(scissorCounterPoint, boss.SeaLevel, 13f, now);
            Announce("Rückenschere umgelenkt · Zum Nacken vor", now + 6d);
            JormungandrDiagnostics.Event("FIGHT_SCISSOR_REDIRECT", "bone=" + bone);
        }

        /// <summary>
        /// Hits the target only if it can be read, sits inside the scissor span and has a height on
        /// the fracture side of the given side. The hit lands at the bone nearest the rider, and a
        /// positive side is labelled as the right back.
        /// </summary>
        private void ResolveScissorCut(int side, double warningAt)
        {
            float currentSide = 0f, height = 0f;
            if (boss.RiderDebug?.TryReadRider(transitTarget, out currentSide, out height) != true ||
                !JormTargetRules.InScissorSpan(currentSide) ||
                !JormTargetRules.OnFractureSide(height, side))
                return;
            transitPlayerHit = true;
            FightHit(transitTarget, boss.Point(Mathf.RoundToInt(currentSide)), 18 + Mood * 2,
                "Fight_Rueckenschere", warningAt, poison: false, debug: false,
                zone: side > 0 ? "Rechter Rücken" : "Linker Rücken");
        }

        /// <summary>
        /// Draws the blue nape scale at surface point 12, when that point can be found.
        /// </summary>
        private void DrawNapeMarker()
        {
            if (boss.Surface(12, 0f, out Vector3 marker, out _))
                bodyEffects.MoveSkill(NapeMarker, marker - Vector3.up * 2f, 5f, new Color(0.26f, 0.85f, 1f));
        }

        /// <summary>
        /// The nape marker is drawn every frame. At impact, a rider in the nape refuge gets a 7 s
        /// opening. A rider outside it is hit when there is head support, or when the segment lies
        /// in the fold's threat range.
        /// </summary>
        private void UpdateNeckFold(double now)
        {
            DrawNapeMarker();
            if (now < transitImpactAt)
            {
                bodyEffects.MoveSkill(TransitZone, boss.Point(4f) - Vector3.up * 2f, 8f, new Color(1f, 0.52f, 0.15f));
                return;
            }
            // After the single resolution, later frames do nothing beyond the marker draw above.
            if (transitResolved) return;
            transitResolved = true;
            bodyEffects.HideSkill(TransitZone);
            float segment = 0f;
            bool hasSegment = boss.RiderDebug?.TryReadRider(transitTarget, out segment, out _) == true;
            bool nape = hasSegment && JormTargetRules.NapeRefuge(segment);
            // Head support alone is enough for a hit, even when no segment could be read. A rider
            // in the refuge is never hit.
            if (!nape && (boss.RiderDebug?.HasHeadSupport(transitTarget) == true || hasSegment && JormTargetRules.NeckFoldThreatens(segment)))
                FightHit(transitTarget, boss.Point(4f), TransitZone + Mood * 2, "Fight_Nackenfalte", transitWarningAt,
                    poison: false, debug: false, zone: "Kopf/oberer Hals");
            if (nape)
            {
                napeOpenUntil = now + 7d;
                nextOffense = Math.Max(nextOffense, napeOpenUntil);
                Announce("Nacken frei · Blaue Schuppe angreifen", napeOpenUntil);
            }
            else
                bodyEffects.HideSkill(NapeMarker);
            // A segment is logged with one decimal, and "none" when it couldn't be read.
            JormungandrDiagnostics.Event("FIGHT_NECK_FOLD_RESULT", "nape=" + nape + " segment=" + (hasSegment ? segment.ToString("F1") : "none"));
        }

        /// <summary>
        /// The lane is shown from the start. The wave front is held at the origin in warning colour
        /// until impact. After impact it sweeps PassingWaveLength over 3.2 s and can hit the target
        /// at most once.
        /// </summary>
        private void UpdatePassingWave(double now)
        {
            bodyEffects.MoveBiteLane(waveOrigin, waveDirection, PassingWaveLength, TransitZone, PassingWaveHalfWidth);
            // Horizontal vector perpendicular to the travel direction, used for lateral distance
            // and for the width of the front.
            Vector3 side = Vector3.Cross(Vector3.up, waveDirection);
            // The value is clamped, so it stays 0 before impact. For example, 1.6 s after impact
            // the progress is 0.5 and the front sits halfway along the lane.
            float progress = Mathf.Clamp01((float)((now - transitImpactAt) / 3.2d));
            float front = PassingWaveLength * progress;
            Vector3 frontPoint = waveOrigin + waveDirection * front;
            bodyEffects.MoveWaveFront(frontPoint, side, PassingWaveHalfWidth,
                now >= transitImpactAt ? new Color(1f, 0.9f, 0.55f) : new Color(1f, 0.52f, 0.15f), WaveFront);
            if (now < transitImpactAt) return;
            if (!transitResolved)
            {
                transitResolved = true;
                // If the rush can't be placed at impact, waveHit is set to block any hit and the
                // transit ends in the same frame.
                if (!boss.CanPlaceShipRush(waveOrigin, waveDirection, PassingWaveLength, PassingWaveHalfWidth))
                {
                    waveHit = true;
                    transitEndsAt = now;
                    return;
                }
            }
            bodyEffects.MovePassingSurf(frontPoint, waveDirection, boss.SeaLevel, PassingWaveHalfWidth, progress);

            if (!waveHit)
            {
                Vector3 offset = transitTarget.transform.position - waveOrigin;
                JormTarget role = boss.Targeting.Classify(transitTarget);
                // Only targets on a boat or in the water count. Anyone who is also on the
                // serpent's head, body or tail, or climbing it, is spared.
                bool exposed = (role & (JormTarget.OnBoat | JormTarget.InWater)) != 0 &&
                    (role & (JormTarget.OnHead | JormTarget.OnBody | JormTarget.Climbing | JormTarget.OnTail)) == 0;
                // Given both last frame's front and this frame's front, along with the target's
                // forward distance, lateral distance and height.
                if (exposed && JormTargetRules.PassingWaveTouches(Vector3.Dot(offset, waveDirection),
                    Vector3.Dot(offset, side), offset.y, wavePreviousFront, front, PassingWaveHalfWidth))
                {
                    waveHit = true;
                    if ((role & JormTarget.OnBoat) != 0)
                        boss.Targeting.PushShip(transitTarget, waveDirection * 1.1f);
                    FightHit(transitTarget, waveOrigin + waveDirection * front, DiveWakeMarker + Mood * 2,
                        "Fight_Seitliche_Bugwelle", transitWarningAt, poison: false, debug: false,
                        zone: "Wellenfront");
                    JormungandrDiagnostics.Event("FIGHT_PASSING_WAVE_HIT", "front=" + front.ToString("F1"));
                }
            }
            // Kept for the next frame's touch test, and updated whether or not a hit occurred.
            wavePreviousFront = front;
            if (now >= transitEndsAt)
                JormungandrDiagnostics.Event("FIGHT_PASSING_WAVE_END", "hit=" + waveHit);
        }

        /// <summary>
        /// Builds a goal position for each bone from warning, strike and fold weights. risePose
        /// fits the goals, and the resulting position and rotation are written back. Each attack
        /// bends a different bone range. riseBasis, riseGoals and LocalBodyRoll must hold at least
        /// bones.Length entries.
        /// </summary>
        private void ApplyTransitPose(Transform[] bones, double now)
        {
            if (transitAttack == TransitAttack.None) return;
            bool neckFold = transitAttack == TransitAttack.NeckFold;
            // For tail brace and scissor, the pose switches to the second strike 1.4 s into its
            // warning. Until then the first strike's motion keeps playing.
            bool second = secondTransitWarning > 0d && now >= secondTransitWarning + 1.4d &&
                (transitAttack == TransitAttack.TailBrace || transitAttack == TransitAttack.Scissor);
            double secondImpact = secondTransitWarning + (transitAttack == TransitAttack.TailBrace
                ? 3.5d : 3.6d);
            // The argument runs from 0 at transitWarningAt to 1 at transitImpactAt.
            float amount = (float)JormungandrTestMotion.Smooth((now - transitWarningAt) / (transitImpactAt - transitWarningAt));
            double impactAt = second ? secondImpact : transitImpactAt;
            if (second)
                amount = (float)JormungandrTestMotion.Smooth((now - secondTransitWarning) / 3.5d);
            // The rise argument goes from 0 to 1 over the 0.5 s before impact. The decay runs over
            // 3.2 s while the passing wave is active and 1.7 s otherwise.
            float strike = (float)(JormungandrTestMotion.Smooth((now - impactAt + 0.5d) / 0.5d) *
                (1d - JormungandrTestMotion.Smooth((now - impactAt) / (PassingWaveActive ? 3.2d : 1.7d))));
            // The fold builds with the warning and is released from 0.5 s before impact, over 0.8
            // s.
            float fold = amount * (1f - (float)JormungandrTestMotion.Smooth((now - impactAt + 0.5d) / 0.8d));
            for (int index = 0; index < bones.Length; index++)
            {
                Vector3 point = bones[index].position;
                riseBasis[index] = new System.Numerics.Vector3(point.x, point.y, point.z);
                if (neckFold)
                {
                    // Neck fold weights fall off over the first 17 bones from the head, pushing
                    // them up while folding and down and back on the strike.
                    float influence = 1f - (float)JormungandrTestMotion.Smooth(index / 17d);
                    point += (Vector3.up * (6f * fold - 7f * strike) -
                        bones[index].forward * (4f * strike)) * influence;
                }
                else if (transitAttack == TransitAttack.CrownSweep)
                {
                    float influence = 1f - (float)JormungandrTestMotion.Smooth(index / 15d);
                    point += (bones[index].right * (8f * strike - 3f * fold) * scissorSide +
                        Vector3.up * (4f * fold)) * influence;
                    // Adds roll toward scissorSide on top of the position swing, scaled by the
                    // same head-weighted influence.
                    LocalBodyRoll[index] += 19 * scissorSide * influence * strike;
                }
                else if (transitAttack == TransitAttack.TailBrace)
                {
                    // Weight rises from bone 62 over 19 bones toward the tail. The second phase
                    // swings to the other side, and it is zeroed when the return swing was
                    // stopped.
                    float influence = (float)JormungandrTestMotion.Smooth((index - 62) / 19d);
                    float direction = second && tailBraceStopped ? 0f : 1f;
                    point += (Vector3.up * (5f * fold - 6f * strike) +
                        bones[index].right * (second ? -7f : 7f) * strike) * (influence * direction);
                }
                else if (transitAttack == TransitAttack.Scissor)
                {
                    // Centred on bone 42 and fading over 24 bones to either side. The direction
                    // flips to the second cut's side once the second phase starts.
                    float influence = 1f - (float)JormungandrTestMotion.Smooth(Math.Abs(index - 42) / 24d);
                    float direction = second ? -scissorSide : scissorSide;
                    if (scissorRedirectAt > 0d)
                    {
                        double age = now - scissorRedirectAt;
                        // The redirect pose rises over 0.8 s, holds, then fades out from 2.6 s to
                        // 4.2 s after the redirect. Bones near the head are pressed down the most.
                        float reward = (float)(JormungandrTestMotion.Smooth(age / 0.8d) *
                            (1d - JormungandrTestMotion.Smooth((age - 2.6d) / 1.6d)));
                        float stop = 1f - (float)JormungandrTestMotion.Smooth(index / 29d);
                        point += (bones[index].right * (5f * direction) * influence - Vector3.up * (7f * stop + 2f * influence)) * reward;
                    }
                    else
                        point += (bones[index].right * (6f * strike * direction) + Vector3.up * (4f * fold)) * influence;
                }
                else
                {
                    // Any other attack is centred on bone index TransitZone with a 23-bone falloff
                    // and pushes along waveDirection.
                    float influence = 1f - (float)JormungandrTestMotion.Smooth(Math.Abs(index - TransitZone) / 23d);
                    point += (waveDirection * (5f * strike) + Vector3.up * (4f * fold - 3f * strike)) * influence;
                }
                riseGoals[index] = new System.Numerics.Vector3(point.x, point.y, point.z);
            }
            risePose.Fit(riseBasis, riseGoals);
            for (int index = 0; index < bones.Length; index++)
            {
                System.Numerics.Vector3 point = risePose.Points[index];
                System.Numerics.Quaternion rotation = risePose.Rotations[index];
                bones[index].position = new Vector3(point.X, point.Y, point.Z);
                // The fitted rotation is multiplied in front of the existing rotation, adding the
                // fit's turn on top of the animated pose.
                bones[index].rotation = new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W) * bones[index].rotation;
            }
            // Only the neck fold opens the jaw, by up to 30 degrees scaled with the fold.
            if (neckFold) JawOpenDegrees += 30f * fold;
        }

        internal bool ScenarioActive => scenario != FightScenario.None;
        internal string ScenarioStatus => !ScenarioActive ? null :
            (scenarioStarted ? "Läuft: " : "Startet: ") + scenario;
        /// <summary>
        /// True during the release blend that CancelFightScenario starts.
        /// </summary>
        private bool ScenarioSettling => JormungandrCombatClock.Now < scenarioReleaseUntil;

        /// <summary>
        /// Looks for a finale approach 28 units to the right of the player's ship heading, then 28
        /// units to the left. The boss's saved head direction is used when no ship heading can be
        /// measured.
        /// </summary>
        private bool TryScenarioApproach(Player player, out Vector3 approach)
        {
            Vector3 playerPosition = player.transform.position;
            Vector3 shipHeading = boss.Targeting.TryShipHeading(player, out Vector3 measured)
                ? measured
                : boss.SavedHeadForward;
            Vector3 side = Vector3.Cross(Vector3.up, shipHeading).normalized * 28f;
            return boss.TryFinaleNearShip(playerPosition + side, out approach) ||
                boss.TryFinaleNearShip(playerPosition - side, out approach);
        }

        /// <summary>
        /// While a scenario runs, records how the three recovery passes move each bone during the
        /// frame, skipping fixed steps. After a debug cancel, those last recorded deltas are faded
        /// out through the release weight, so the bones ease back to their normal pose.
        /// </summary>
        private void ApplyScenarioAwareRecovery(Transform[] bones, double now)
        {
            bool captureTestPose = ScenarioActive && scenarioStarted && !Time.inFixedTimeStep;
            if (captureTestPose)
            {
                for (int index = 0; index < bones.Length; index++)
                {
                    // Snapshot taken before the passes. It is turned into a position offset and a
                    // rotation delta below.
                    scenarioOffsets[index] = bones[index].position;
                    scenarioTurns[index] = bones[index].rotation;
                }
            }
            ApplyBreachRecovery(bones, now);
            ApplyLastBite(bones, now);
            ApplyBoatAndWoundPose(bones, now);
            if (captureTestPose)
            {
                for (int index = 0; index < bones.Length; index++)
                {
                    scenarioOffsets[index] = bones[index].position - scenarioOffsets[index];
                    // after × inverse(before), so multiplying this delta onto a rotation repeats
                    // the passes' turn.
                    scenarioTurns[index] = bones[index].rotation * Quaternion.Inverse(scenarioTurns[index]);
                }
                scenarioPoseCaptured = true;
                return;
            }
            if (ScenarioSettling)
            {
                // Weight computed from the current time, the release end and
                // ScenarioReleaseLength. At 1 the full recorded delta is applied again, and at 0
                // nothing is.
                float releaseWeight = (float)JormTargetRules.ScenarioReleaseWeight(
                    now, scenarioReleaseUntil, ScenarioReleaseLength);
                for (int index = 0; index < bones.Length; index++)
                {
                    bones[index].position += scenarioOffsets[index] * releaseWeight;
                    // Slerp from identity scales the recorded turn by the weight.
                    bones[index].rotation = Quaternion.Slerp(Quaternion.identity,
                        scenarioTurns[index], releaseWeight) * bones[index].rotation;
                }
            }
        }

        /// <summary>
        /// Accepts a scenario only in the local debug lab, with the focus player in an open fight,
        /// and with no attack, dive, boarding, stagger or recovery running. It then saves the
        /// schedule fields that CancelFightScenario restores and starts 2.5 s later. reason is
        /// always set, for success and refusal alike.
        /// </summary>
        internal bool QueueFightScenario(FightScenario choice, out string reason, bool realDamage = false)
        {
            if (choice == FightScenario.None || !JormungandrCombatDebugMenu.IsOpen ||
                !Plugin.TestActionsEnabled || Plugin.Instance?.IsManagedLocalBoss(boss) != true)
            {
                reason = "Nur im lokalen F6-Animationslabor verfügbar.";
                return false;
            }
            Player player = FocusPlayer;
            double now = JormungandrCombatClock.Now;
            if ((state != JormCombatState.Roaming && state != JormCombatState.Engaged) ||
                !IsEncounterPlayer(player))
            {
                reason = "Zum Boss ins offene Kampfgebiet fahren.";
                return false;
            }
            if (ScenarioActive || ScenarioSettling || scheduler.Running.Count != 0 || StaggerActive ||
                Dive.Present || rearPose.IsSettling(now) || testPose.HasResidual(now) ||
                ForcedAchtzaehne || RageSpecialPending ||
                transitAttack != TransitAttack.None || fightAction != null ||
                AwaitingAttackRecovery(now) || BoardingWindowActive || Threat.Busy ||
                spitArrives >= 0d || headPoisonUntil > now || now < woundRecoilAt + 7d)
            {
                reason = "Laufende Bewegung oder Kampfphase erst beenden lassen.";
                return false;
            }
            // Both finale variants need a free route and a valid approach spot. The spot is stored
            // in scenarioApproach for the start.
            if (choice is FightScenario.FinaleBite or FightScenario.FinaleFolded)
            {
                if (boss.CombatRouteActive)
                {
                    reason = "Finalprobe nach dem laufenden Anlauf starten.";
                    return false;
                }
                if (!TryScenarioApproach(player, out scenarioApproach))
                {
                    reason = "Für die Finalprobe näher an den Kopf und in tieferes Wasser fahren.";
                    return false;
                }
            }
            // Horizontal distance only. The squared form is compared with 6400, so a player 79 m
            // from the head is refused.
            if (choice == FightScenario.Recontact && Vector3.ProjectOnPlane(
                    player.transform.position - boss.SavedHeadPosition, Vector3.up).sqrMagnitude < 80f * 80f)
            {
                reason = "Für den Rückanlauf mindestens 80 m Abstand zum Kopf nehmen.";
                return false;
            }

            scenario = choice;
            scenarioRealDamage = realDamage;
            scenarioStarted = false;
            scenarioPoseCaptured = false;
            scenarioStart = now + 2.5d;
            // These copies are written back in CancelFightScenario whatever way the scenario ends.
            originalOffense = nextOffense;
            originalBoard = nextBoardWindow;
            originalHeadHazard = nextHeadHazard;
            originalCrest = crestBreakUntil;
            originalNextCrest = nextCrestBreak;
            originalAwaitingReturn = awaitingReturn;
            originalNeck = crestNeckOpeningUntil;
            originalBody = nextBodyAttack;
            reason = "Probe startet nach 2,5 Sekunden.";
            JormungandrDiagnostics.Event("F6_SCENARIO_QUEUED", "scenario=" + choice);
            return true;
        }

        /// <summary>
        /// Ends an active scenario and puts the saved schedule back. It also clears return,
        /// boarding, finale and warning timers and hides their markers.
        /// </summary>
        internal void CancelFightScenario(string reason)
        {
            if (!ScenarioActive) return;
            FightScenario finished = scenario;
            // Only a debug cancel after a captured pose fades out. Completion, timeout, death or a
            // lost start position snap straight back.
            bool released = scenarioStarted && scenarioPoseCaptured && reason == "debug_cancel";
            scenarioReleaseUntil = released
                ? JormungandrCombatClock.Now + ScenarioReleaseLength : 0d;
            scenario = FightScenario.None;
            scenarioRealDamage = false;
            nextOffense = originalOffense;
            nextBoardWindow = originalBoard;
            nextHeadHazard = originalHeadHazard;
            crestBreakUntil = originalCrest;
            nextCrestBreak = originalNextCrest;
            awaitingReturn = originalAwaitingReturn;
            crestNeckOpeningUntil = originalNeck;
            nextBodyAttack = originalBody;
            boss.EndScenarioRecontact();
            ClearReturnBite();
            boardingTarget = null;
            boss.ReleaseBoardingHold();
            lastBreachReturnUntil = lastBreachOpeningUntil = 0d;
            lastBiteAt = lastBiteThrowAt = lastBiteOpeningUntil = foldedHeadOpeningUntil = 0d;
            foldedFinale = false;
            incomingAttackUntil = urgentWarningUntil = nextUrgentWarningUntil = boardingHintUntil = 0d;
            bodyEffects.HideSkill(5);
            bodyEffects.HideSkill(FoldedHeadMarker);
            bodyEffects.HideSkill(19);
            JormungandrDiagnostics.Event("F6_SCENARIO_END", "scenario=" + finished + " reason=" + reason);
        }

        /// <summary>
        /// Returns true for the whole time a scenario is active, and false otherwise. The start
        /// waits for its time and for the debug menu to close, then rechecks the position. Each
        /// type has its own completion test, with a 50 s deadline overall.
        /// </summary>
        private bool UpdateFightScenario(double now)
        {
            if (!ScenarioActive) return false;
            if (!scenarioStarted)
            {
                if (now < scenarioStart || JormungandrCombatDebugMenu.IsOpen) return true;
                Player player = FocusPlayer;
                if (!IsEncounterPlayer(player) ||
                    (scenario is FightScenario.FinaleBite or FightScenario.FinaleFolded &&
                    (boss.CombatRouteActive || !TryScenarioApproach(player, out scenarioApproach))))
                {
                    CancelFightScenario("start_position_changed");
                    Announce("F6 · Startposition für die Probe verloren", now + 4d);
                    return true;
                }
                scenarioStarted = true;
                scenarioDeadline = now + 50d;
                // Recontact counts as complete only once RecontactRevision has moved past this
                // starting value.
                scenarioRoute = boss.RecontactRevision;
                if (scenario == FightScenario.FinaleBite || scenario == FightScenario.FinaleFolded)
                    RecoverAfterBreaches(now, scenarioApproach, scenario == FightScenario.FinaleFolded);
                else if (scenario == FightScenario.Return)
                {
                    awaitingReturn = true;
                    boss.RequestScenarioRecontact();
                }
                else if (scenario == FightScenario.Recontact)
                {
                    boss.RequestScenarioRecontact();
                    Announce("F6 · Rückanlauf zum Spieler", now + 4d);
                }
                JormungandrDiagnostics.Event("F6_SCENARIO_START", "scenario=" + scenario);
            }
            bool complete;
            if (scenario == FightScenario.Return)
            {
                UpdateReturn(now);
                complete = !awaitingReturn && returningPlayer == null;
            }
            else if (scenario == FightScenario.Recontact)
            {
                complete = boss.RecontactRevision > scenarioRoute && boss.CombatRouteNearPass;
            }
            else
            {
                UpdateBoardingWindow(now);
                complete = now >= lastBreachReturnUntil;
            }
            if (complete || now >= scenarioDeadline)
                CancelFightScenario(complete ? "completed" : "timeout");
            return true;
        }

        internal void RecordPlayerDeath()
        {
            // Cancelling comes first because it restores awaitingReturn from the saved copy.
            // Setting it afterwards ensures the return bite is still owed.
            CancelFightScenario("player_dead");
            awaitingReturn = true;
            ClearReturnBite();
            JormungandrDiagnostics.Event("FIGHT_RETURN_WAIT", "reason=player_death");
        }

        private void ClearReturnBite()
        {
            returningPlayer = null;
            returnWarningAt = returnImpactAt = returnRecoverUntil = 0d;
            bodyEffects.HideSkill(23);
        }

        /// <summary>
        /// The return bite, used after a death or a Return scenario. The lane is placed from the
        /// head toward the player at sea level, with a 4 s warning, a single strike and 1.6 s of
        /// recovery. It returns true while it owns the turn, including the frames where it waits
        /// for a valid lane.
        /// </summary>
        private bool UpdateReturn(double now)
        {
            if (returnRecoverUntil > 0d)
            {
                if (now < returnRecoverUntil) return true;
                ClearReturnBite();
            }
            if (!awaitingReturn || ((state != JormCombatState.Engaged || !AutomaticFight) &&
                scenario != FightScenario.Return) || JormungandrCombatDebugMenu.IsOpen)
                return false;
            Player player = FocusPlayer;
            if (!IsEncounterPlayer(player))
            {
                ClearReturnBite();
                return true;
            }
            if (returningPlayer != player)
            {
                Vector3 origin = boss.SavedHeadPosition;
                origin.y = boss.SeaLevel + 2f;
                Vector3 offset = Vector3.ProjectOnPlane(player.transform.position - origin, Vector3.up);
                // Within 1 unit horizontally the player direction is unreliable, so the saved head
                // forward is used instead.
                Vector3 direction = offset.sqrMagnitude < 1f ? boss.SavedHeadForward : offset.normalized;
                // Reaches 7 units past the player, clamped between 20 and PassingWaveLength. A
                // player 30 units away gives a 37-unit lane if PassingWaveLength allows it.
                float length = Mathf.Clamp(offset.magnitude + 7f, 20f, PassingWaveLength);
                // Farther than 59 units, or with no placeable rush, the bite keeps waiting and
                // tries again next frame.
                if (offset.sqrMagnitude > 59f * 59f || !boss.CanPlaceShipRush(origin, direction, length, 13f))
                    return true;
                returningPlayer = player;
                returnOrigin = origin;
                returnDirection = direction;
                returnLength = length;
                returnWarningAt = now;
                returnImpactAt = now + 4d;
                AnnounceUrgent("Jörmungandr setzt neu an · Raus aus der Linie", returnImpactAt);
                JormungandrDiagnostics.Event("FIGHT_RETURN_WARNING", "origin=" + origin + " seconds=4");
            }
            if (now < returnImpactAt)
            {
                bodyEffects.MoveBiteLane(returnOrigin, returnDirection, returnLength, 23, 13f);
                return true;
            }
            Vector3 playerPosition = player.transform.position;
            Vector3 offsetFromHead = playerPosition - returnOrigin;
            // Rechecked at impact, so a lane that can no longer be placed misses everyone.
            bool inside = boss.CanPlaceShipRush(returnOrigin, returnDirection, returnLength, 13f) &&
                InAttackLane(offsetFromHead, returnDirection, returnLength);
            awaitingReturn = false;
            returnRecoverUntil = now + 1.6d;
            bodyEffects.HideSkill(23);
            if (inside)
                FightHit(player, playerPosition, BiteApproachMarker + Mood, ReturnBite,
                    returnWarningAt, poison: false, debug: false, zone: "Wasserlinie");
            JormungandrDiagnostics.Event("FIGHT_RETURN_END", "inside=" + inside);
            // Leaves at least 4 s after the return bite before the next offense.
            nextOffense = Math.Max(nextOffense, now + 4d);
            return true;
        }

        /// <summary>
        /// Splits the offset into distance along the lane and lateral distance (the right-hand
        /// perpendicular), and passes both with height to InBiteLane.
        /// </summary>
        private static bool InAttackLane(Vector3 offset, Vector3 direction, float length)
        {
            float ahead = Vector3.Dot(offset, direction);
            float side = Vector3.Dot(offset, Vector3.Cross(Vector3.up, direction));
            return JormTargetRules.InBiteLane(ahead, side, offset.y, length);
        }

        /// <summary>
        /// True until finalPassUntil on the combat clock.
        /// </summary>
        private bool FinalFlankWindow => JormungandrCombatClock.Now < finalPassUntil;
    }
}
