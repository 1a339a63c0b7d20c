/*
 * Builds the serpent's pose for each frame over an 82-bone chain, with bone 0 at the head and bone
 * 81 at the tail. A stagger, a rage breach, a dive or idle recovery can each own the whole pose;
 * otherwise scheduled test and rear offsets are layered bone by bone before the later pose passes
 * run. Outside the fixed timestep it also drives warnings, water effects and bite impacts.
 * PlayBodyEvents turns running tail and body actions into impacts and rider releases, firing each
 * action once by remembering its reference. The co-op members mirror a replicated frame into local
 * state, and the diagnostic and scoring helpers feed target and attack choice.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrCombatController : MonoBehaviour
    {
            /// <summary>
            /// Needs exactly 82 bones and a ready, living boss that is not emerging; otherwise it
            /// returns and leaves the bones untouched. Each branch below returns early, so the
            /// order of the checks sets the priority: stagger, then rage breach, then dive, then
            /// idle, then the layered scheduled pose.
            /// </summary>
            internal void ApplyDiagnosticPose(Transform[] bones)
            {
                if (scheduler == null || bones == null || bones.Length != 82 ||
                    boss == null || !boss.Ready || boss.SharedHealth == null || boss.SharedHealth.Dead ||
                    boss.SpawnEmergenceActive)
                    return;
                double now = JormungandrCombatClock.Now;
                Array.Clear(LocalBodyRoll, 0, LocalBodyRoll.Length);
                if (StaggerActive)
                {
                    ApplyStaggerPose(bones, now);
                    return;
                }
                if (rageBreaches.Active)
                {
                    rageBreaches.Apply(bones, now);
                    rageBreaches.CapturePose(bones);
                    HeadYawDegrees = JawOpenDegrees = RollDegrees = 0f;
                    // Head poison, effects and logging are updated only outside FixedUpdate, so a
                    // pose applied during a physics step does not update them a second time.
                    if (!Time.inFixedTimeStep) UpdateHeadPoison(bones, now);
                    return;
                }
                if (Dive != null && Dive.Present)
                {
                    Dive.Apply(bones, now);
                    RollDegrees = 0f;
                    HeadYawDegrees = 0f;
                    JawOpenDegrees = (float)Dive.Jaw;
                    if (!Time.inFixedTimeStep) UpdateHeadPoison(bones, now);
                    return;
                }
                // The idle path runs only when nothing is scheduled, no hatred attack is active or
                // releasing, and neither the test pose nor the rear pose is still easing out.
                if (scheduler.Running.Count == 0 && !hatredAttack.HasValue && !HatredReleasing &&
                    !testPose.HasResidual(now) && !rearPose.IsSettling(now))
                {
                    RollDegrees = JawOpenDegrees = HeadYawDegrees = 0f;
                    if (!Time.inFixedTimeStep) UpdateHeadPoison(bones, now);
                    ApplyCrestReaction(bones, now);
                    ApplyScenarioAwareRecovery(bones, now);
                    ApplyTransitPose(bones, now);
                    return;
                }
                // Bone index 0 with sign 1 gives the head's offset, and the global roll, jaw and
                // yaw angles are taken from it.
                JormTestOffset offset = testPose.At(scheduler.Running, now, 0, 1f);
                RollDegrees = (float)offset.Roll;
                JawOpenDegrees = (float)offset.Jaw;
                HeadYawDegrees = (float)offset.Yaw;
                JormRearSnapshot rear = rearPose.Sample(scheduler.Running, now);
                // A null stage is replaced with "Keine" so that the change check against
                // lastSequence has a string to compare.
                string stage = rear.Stage ?? "Keine";
                bool whiplash = false;
                // Whiplash is set only on the non-fixed frame where the stage moves away from
                // "Bisssturz" while the rear follow is active. lastSequence is updated only there,
                // so fixed steps never consume the transition.
                if (!Time.inFixedTimeStep && stage != lastSequence)
                {
                    if (rear.FollowActive && lastSequence == "Bisssturz") whiplash = true;
                    lastSequence = stage;
                    JormungandrDiagnostics.Event("POSTURE_SEQUENCE", "stage=" + stage + " posture=" + (rear.Profile?.Id ?? "Keine"));
                }
                JawOpenDegrees += (float)rear.Jaw;
                if (rear.Profile != null)
                {
                    // rearBase records the bone positions before the rear pose is applied. It is
                    // the input to rearPose.Build and later gives the headRise value in the
                    // posture log.
                    for (int index = 0; index < 82; index++)
                        rearBase[index] = new System.Numerics.Vector3(bones[index].position.x, bones[index].position.y, bones[index].position.z);
                    // Zwei Bühnen dürfen nicht gleichzeitig die Skelettpose besitzen.
                    if (shipRing && fightCoil != null) ApplyShipRing(bones, rear, now);
                    else
                    {
                        // The ship ring and the rear builder are exclusive here; only one of them
                        // writes the bone transforms in a frame.
                        rearPose.Build(rearBase, rear);
                        for (int index = 0; index < 82; index++)
                        {
                            System.Numerics.Vector3 p = rearPose.Points[index];
                            System.Numerics.Quaternion q = rearPose.Rotations[index];
                            bones[index].position = new Vector3(p.X, p.Y, p.Z);
                            // The rear rotation is pre-multiplied, so it turns the bone's existing
                            // world rotation rather than replacing it.
                            bones[index].rotation = new Quaternion(q.X, q.Y, q.Z, q.W) * bones[index].rotation;
                        }
                    }
                    HeadYawDegrees += (float)rear.HeadYaw;
                }
                ApplyCoilOpeningLook(bones, rear);
                if (rear.Holding && Threat.Busy) JawOpenDegrees += Threat.Apply(bones, now);
                // highest holds the largest offset magnitude of any bone and gates the test-pose
                // log further down.
                float highest = 0f;
                for (int index = 0; index < bones.Length; index++)
                {
                    // The snapshot is taken after the rear, coil-look and threat passes, so the
                    // test offsets are layered on top of them.
                    basePositions[index] = bones[index].position;
                    baseRotations[index] = bones[index].rotation;
                }
                for (int index = 0; index < bones.Length; index++)
                {
                    JormTestOffset o = testPose.At(scheduler.Running, now, index, flankSign);
                    // previous minus next points toward the head; at the ends the index is
                    // clamped, so bone 0 uses bone 0 minus bone 1. The direction is flattened, and
                    // if the segment is nearly vertical (squared length under 0.001) the saved
                    // head forward is used instead.
                    Vector3 forward = basePositions[Mathf.Max(0, index - 1)] - basePositions[Mathf.Min(81, index + 1)];
                    forward.y = 0f;
                    if (forward.sqrMagnitude < 0.001f) forward = boss.SavedHeadForward;
                    forward.Normalize();
                    // flank is the horizontal perpendicular to forward; Side offsets move along
                    // it, and flankSign mirrors them to the other side.
                    Vector3 flank = Vector3.Cross(Vector3.up, forward).normalized;
                    offsets[index] = forward * (float)o.Forward + Vector3.up * (float)o.Up + flank * (float)o.Side;
                    pitches[index] = (float)o.Pitch;
                    highest = Mathf.Max(highest, offsets[index].magnitude);
                }
                for (int index = 0; index < bones.Length; index++)
                {
                    // alignment turns the bone by the same amount its neighbour segment turned
                    // when the offsets were added. Either segment shorter than about 0.03 (squared
                    // 0.001) leaves it at identity, which avoids unstable FromToRotation results.
                    int previous = Mathf.Max(0, index - 1), next = Mathf.Min(81, index + 1);
                    Vector3 baseDir = basePositions[previous] - basePositions[next];
                    Vector3 poseDir = (basePositions[previous] + offsets[previous]) - (basePositions[next] + offsets[next]);
                    Quaternion alignment = baseDir.sqrMagnitude > .001f && poseDir.sqrMagnitude > .001f ? Quaternion.FromToRotation(baseDir, poseDir) : Quaternion.identity;
                    Vector3 flatBase = baseDir; flatBase.y = 0f;
                    // Pitch rotates about the horizontal axis across the segment; a vertical
                    // segment gives no usable axis, and the pitch is then skipped.
                    Vector3 extensionAxis = Vector3.Cross(Vector3.up, flatBase.normalized);
                    Quaternion extension = extensionAxis.sqrMagnitude > .001f ? Quaternion.AngleAxis(pitches[index], extensionAxis) : Quaternion.identity;
                    bones[index].position = basePositions[index] + offsets[index];
                    Vector3 localRoll = poseDir.normalized;
                    JormTestOffset o = testPose.At(scheduler.Running, now, index, flankSign);
                    // The rear head yaw is weighted toward the head: the weight is 1 -
                    // Smooth((index - 2) / 16), where the argument is 0 up to index 2, 0.5 at
                    // index 10 and 15/16 at index 17. From index 18 the weight is 0.
                    double headRise = index < 18 ? 1.0 - JormungandrTestMotion.Smooth(Math.Max(0.0, (index - 2) / 16.0)) : 0.0;
                    Quaternion yaw = Quaternion.AngleAxis((float)(o.Yaw + rear.HeadYaw * headRise), Vector3.up);
                    LocalBodyRoll[index] += (float)o.BodyRoll;
                    Quaternion roll = localRoll.sqrMagnitude > .001f ? Quaternion.AngleAxis(RollDegrees + LocalBodyRoll[index], localRoll) : Quaternion.identity;
                    // Reading right to left, the base rotation is followed by alignment, pitch and
                    // world yaw, and then by roll about the posed segment direction.
                    bones[index].rotation = roll * yaw * extension * alignment * baseRotations[index];
                }
                // Each later pass reads the bones the previous pass left behind, so reordering
                // these calls changes which effect wins.
                ApplyRiseFollowPose(bones, now);
                ApplyHatredPose(bones, now);
                AimFinale(bones, rear, whiplash);
                peaceful.Apply(bones, now);
                // Spirale, Ableitung, Wasserbrand und Sprung bleiben über der frischen Echtpose.
                FightPose(bones, now);
                ApplyCrestReaction(bones, now);
                ApplyScenarioAwareRecovery(bones, now);
                ApplyTransitPose(bones, now);
                if (!Time.inFixedTimeStep)
                {
                    UpdateHeadPoison(bones, now);
                    // A bow wave runs while the finale plunges. Its strength is Clamp01(plunge *
                    // 1.8), so a plunge of 0.3 gives 0.54 and any plunge from about 0.56 gives 1.
                    if (rear.Finale && rear.Plunge > 0.05 && !rear.FollowActive && !rear.Settling)
                    {
                        Vector3 biteMouth = boss.BiteMuzzle(bones[0]);
                        Vector3 biteDir = finaleHasAim ? coilAim - bones[0].position : boss.SavedHeadForward;
                        bodyEffects.MoveBiteBow(biteMouth, biteDir, boss.SeaLevel, Mathf.Clamp01((float)rear.Plunge * 1.8f), now);
                    }
                    if (fightCoil != null && (rear.Threat > .2 || rear.Plunge > 0) && !rear.FollowActive)
                        boss.RiderDebug?.PrepareBossLanding();
                    // With a locked aim, the first frame records plungeWarningAt and plays the
                    // inhale cue; after that a size 20 marker and an urgent notice show every
                    // frame. Without a lock, a faint size 5 marker shows once threat reaches 0.35.
                    if (finaleHasAim && rear.Finale && !rear.FollowActive && !rear.Settling && !whiplash)
                    {
                        if (finaleAimLocked)
                        {
                            if (double.IsNaN(plungeWarningAt))
                            {
                                plungeWarningAt = now;
                                PlayCombatCue(JormCombatCue.BiteInhale, boss.BiteMuzzle(bones[0]), bones[0]);
                            }
                            bodyEffects.MoveSkill(2, coilAim, 20f, new Color(1f, .35f, .1f));
                            AnnounceUrgent("Bisssturz · Markierten Bereich verlassen", now + .2);
                        }
                        else if (rear.Threat >= .35) bodyEffects.MoveSkill(2, coilAim, 5f, new Color(1f, .72f, .31f, .45f));
                        else bodyEffects.HideSkill(2);
                    }
                    else { bodyEffects.HideSkill(2); if (!whiplash) plungeWarningAt = double.NaN; }
                    // The warning time is kept on a whiplash frame because the impact below passes
                    // plungeWarningAt to DamageAt.
                    UpdateRiderLane(now);
                    PlayBodyEvents(bones, now);
                }
                // The impact always breaks water. Damage is dealt only in a real fight with a
                // locked aim and the muzzle within 24 units of the aim point; the check compares
                // squared distances.
                if (whiplash)
                {
                    Vector3 mouth = boss.BiteMuzzle(bones[0]), dir = finaleHasAim ? coilAim - bones[0].position : boss.SavedHeadForward;
                    bodyEffects.BreakWater(mouth, dir, boss.SeaLevel, JormungandrDiveEffects.WaterMotion.BiteImpact, now);
                    if (fightCoil != null && finaleHasAim && finaleAimLocked &&
                        (boss.BiteMuzzle(bones[0]) - coilAim).sqrMagnitude < 24f * 24f)
                        DamageAt(coilAim, 20f, 64f, "Fight_Bisssturz", plungeWarningAt, 8f, 0f, coilTarget);
                    JormungandrDiagnostics.Event("POSTURE_BITE_IMPACT", "head=" + bones[0].position + " combat=" + (fightCoil != null));
                }
                // The posture log is throttled to once per 0.5 s of unscaled time, so time scaling
                // does not change how often it fires.
                if (!Time.inFixedTimeStep && rear.Profile != null && Time.unscaledTime >= nextPostureLog)
                {
                    nextPostureLog = Time.unscaledTime + .5f;
                    JormungandrDiagnostics.Event("POSTURE_POSE", "id=" + rear.Profile.Id + " stage=" + rear.Stage + " load=" + rear.Load.ToString("F3") + " followTime=" + rear.FollowTime.ToString("F2") + " followActive=" + rear.FollowActive + " threat=" + rear.Threat.ToString("F3") + " plunge=" + rear.Plunge.ToString("F3") + " strength=" + rear.Strength.ToString("F3") + " holdRemaining=" + rear.HoldRemaining.ToString("F2") + " settling=" + rear.Settling + " patrolPaused=" + PausePatrol + " travelScale=" + PostureTravelScale.ToString("F2") + " headRise=" + (bones[0].position.y - rearBase[0].Y).ToString("F2") + " shape=" + (rear.Profile.Coiled ? "spiral" : "rear") + " heightMode=" + (rear.Profile.Coiled ? "length_driven" : rearPose.HeightCalibrated.ToString()) + " head=" + bones[0].position);
                }
                // The test-pose log fires only when some bone moved more than 0.001 or diagnostic
                // motion is flagged, and at most every 0.5 s.
                if (!Time.inFixedTimeStep && (highest > 0.001f || HasDiagnosticMotion) && Time.unscaledTime >= nextPoseLog)
                {
                    nextPoseLog = Time.unscaledTime + 0.5f;
                    JormungandrDiagnostics.Event("COMBAT_TEST_POSE",
                        "maxOffset=" + highest.ToString("F2") + " reserved=" + scheduler.Reserved + " active=" + scheduler.Running.Count +
                        " rollSettling=" + RollSettling + " rollDegrees=" + RollDegrees.ToString("F2") + " jawDegrees=" + JawOpenDegrees.ToString("F2") +
                        " yawDegrees=" + HeadYawDegrees.ToString("F2") + " head=" + bones[0].position + " body=" + bones[39].position + " tail=" + bones[81].position +
                        " rider=" + (boss.RiderDebug != null ? boss.RiderDebug.DiagnosticState : "none"));
                }
            }
        /// <summary>
        /// The splash direction uses the tail's recent horizontal travel only when it was sampled
        /// within 0.2 s and its speed is over 2 (squared 4); otherwise it uses the tail bone's
        /// right axis. Tail_Hammerschlag picks the hammer splash and any other id the sweep.
        /// </summary>
        private void TailWaterImpact(Vector3 point, Transform tail, string id, double now)
        {
            Vector3 dir = now - tailSampleAt < .2 && tailTravel.sqrMagnitude > 4 ? tailTravel : tail.right;
            bodyEffects.BreakWater(point, dir, boss.SeaLevel,
                id == "Tail_Hammerschlag" ? JormungandrDiveEffects.WaterMotion.TailHammer : JormungandrDiveEffects.WaterMotion.TailSweep, now);
        }
        /// <summary>
        /// Converts running tail, roll and body actions into effects. Reference fields such as
        /// tailImpact and bodyImpact remember the last action that fired, so each impact fires once
        /// per action instance.
        /// </summary>
        private void PlayBodyEvents(Transform[] bones, double now)
        {
            // Bone 79, near the tail end, is sampled for the tail's travel.
            Vector3 tailTip = bones[79].position;
            double elapsed = now - tailSampleAt;
            if (elapsed > 0)
            {
                // Gaps of 0.2 s or more sample as zero velocity. The sample is blended in by
                // Clamp01(elapsed * 18): a 0.02 s frame blends 0.36 of it, and any gap over about
                // 0.056 s replaces the old value completely.
                Vector3 sampled = elapsed < .2 ? Vector3.ProjectOnPlane(tailTip - previousTailTip, Vector3.up) / (float)elapsed : Vector3.zero;
                tailTravel = Vector3.Lerp(tailTravel, sampled, Mathf.Clamp01((float)elapsed * 18)); previousTailTip = tailTip; tailSampleAt = now;
            }
            float waveCenter;
            foreach (JormRunningAction action in scheduler.Running)
            {
                string id = action.Definition.Id;
                // A tail impact fires once, the first frame after windup plus active time has
                // passed.
                if ((id == "Tail_Hammerschlag" || id == "Tail_Abschuetteln") && !ReferenceEquals(tailImpact, action) && now >= action.StartedAt + action.Definition.Windup + action.Definition.Active)
                {
                    tailImpact = action;
                    // The live fight action skips the preview splash and rider release; only the
                    // diagnostic event below is logged for it.
                    if (!ReferenceEquals(action, fightAction))
                    {
                        // A splash is made only when the tail tip is within 19 units of sea level.
                        if (Mathf.Abs(tailTip.y - boss.SeaLevel) < 19f) TailWaterImpact(tailTip, bones[79], id, now);
                        if (id == "Tail_Abschuetteln") boss.RiderDebug?.ReleaseBodyRider(71f, 81f, bones[79].right * 4 + Vector3.up * 2, "tail twist preview");
                    }
                    JormungandrDiagnostics.Event("TAIL_TEST_IMPACT", "id=" + id + " damage=0");
                }
                else if (id == FightRollSpec.Id)
                {
                    // Roll foam follows every roll action, but the combat roll update runs only
                    // for the live fight action.
                    bodyEffects.MoveRollFoam(boss, bones, RollDegrees, action.Definition.Active, now);
                    if (ReferenceEquals(action, fightAction)) UpdateCombatRoll(now, action, bones);
                }
                else if (id.StartsWith("Body_", StringComparison.Ordinal))
                {
                    double started = now - action.StartedAt;
                    // Body actions do nothing during their windup.
                    if (started < action.Definition.Windup)
                        continue;
                    if (id == "Body_Rueckenwelle")
                    {
                        // For the live fight, the previous crest (7 before any crest is recorded)
                        // and the new crest are both passed to the touch test. Hits are allowed
                        // until 0.25 s after the active phase and only while the legacy notice
                        // holds. A reversed wave mirrors the rider's spine, so spine 20 is tested
                        // as 61. For preview actions, riders near the crest are released once per
                        // action through bodyRiderRelease.
                        waveCenter = (float)JormungandrTestMotion.WaveCenter(started * action.Definition.MotionRate);
                        if (ReferenceEquals(action, fightAction))
                        {
                            float previousWaveCenter = lastCombatWaveCrest < 0f ? 7 : lastCombatWaveCrest;
                            lastCombatWaveCrest = waveCenter;
                            if (started <= action.Definition.Windup + action.Definition.Active + .25 &&
                                JormTargetRules.HasLegacyNotice(now, legacyWarningAt))
                            foreach (Player mortal in Player.GetAllPlayers())
                                if (IsEncounterPlayer(mortal) && !legacyBodyHits.Contains(mortal.GetPlayerID()) && !boss.Targeting.IsClimbing(mortal) &&
                                    boss.RiderDebug?.TryReadRider(mortal, out float preSpine, out float preSide) == true &&
                                    JormTargetRules.LegacyWaveTouches(action.ReverseWave ? 81f - preSpine : preSpine, preSide,
                                        previousWaveCenter, waveCenter) &&
                                    legacyBodyHits.Add(mortal.GetPlayerID()))
                                {
                                    // Marks the fight as fired when the player hit is the fight
                                    // target. legacyBodyHits, checked above, stops the same player
                                    // from being hit twice.
                                    fightFired |= ReferenceEquals(mortal, fightTarget);
                                    // Releases the rider over a span of 4 either side of their own
                                    // spine position.
                                    ReleaseCombatRider(mortal, preSpine - 4, preSpine + 4, Vector3.up * 1.6f, .46f);
                                    FightHit(mortal, mortal.transform.position, fightDamage, id, legacyWarningAt, false, false,
                                        action.ReverseWave ? "Schwanz zum Kopf" : "Kopf zum Schwanz");
                                    JormungandrDiagnostics.Event("FIGHT_LEGACY_WAVE_HIT",
                                        "player=" + mortal.GetPlayerID() + " spine=" + preSpine + " reversed=" + action.ReverseWave);
                                }
                        }
                        else if (started < action.Definition.Windup + action.Definition.Active && !ReferenceEquals(bodyRiderRelease, action) &&
                            boss.RiderDebug?.ReleaseBodyRider(waveCenter - 4, waveCenter + 4, Vector3.up * 1.6f, "back wave") == true) bodyRiderRelease = action;
                    }
                    else if (!ReferenceEquals(bodyImpact, action) && started >= action.Definition.Windup + action.Definition.Active)
                    {
                        // The other body actions fire once, as soon as their active phase ends.
                        bodyImpact = action;
                        // The push direction is the horizontal normal of the mid-body segment from
                        // bone 46 to bone 44.
                        Vector3 normal = Vector3.Cross(Vector3.up, bones[44].position - bones[46].position).normalized;
                        if (id == "Body_Abstreifen")
                            boss.RiderDebug?.ReleaseBodyRider(14f, 76f, normal * 5 + Vector3.up, "body scrape");
                        if (id == "Body_Bodyslam")
                        {
                            // Only the live fight slam hits riders in the lane, with a 0.6 margin;
                            // a preview slam just releases riders. The slam water visual plays in
                            // both cases.
                            bool actualAttack = ReferenceEquals(action, fightAction);
                            if (!actualAttack)
                                boss.RiderDebug?.ReleaseBodyRider(PincerTailRadius, 72f, Vector3.up * 1.4f + normal * 4, "body slam");
                            else if (JormTargetRules.HasLegacyNotice(now, legacyWarningAt))
                                foreach (Player mortal in Player.GetAllPlayers())
                                    if (IsEncounterPlayer(mortal) && !boss.Targeting.IsClimbing(mortal) &&
                                        boss.RiderDebug?.TryReadRider(mortal, out float pre, out float side) == true &&
                                        JormTargetRules.InRiderLane(pre, side, PincerTailRadius, 72f, .6f) && legacyBodyHits.Add(mortal.GetPlayerID()))
                                    {
                                        fightFired |= ReferenceEquals(mortal, fightTarget);
                                        ReleaseCombatRider(mortal, PincerTailRadius, 72f, Vector3.up * 1.4f + normal * 4, .6f);
                                        FightHit(mortal, mortal.transform.position, fightDamage, id, legacyWarningAt, false, false, "Rückenmitte");
                                    }
                            if (actualAttack)
                            {
                                // Slam water damage and clearing the legacy markers are limited to
                                // the live fight slam.
                                HitSlamWater(now, action);
                                ClearLegacyMarkers();
                            }
                            bodyEffects.SlamWater(boss, bones, now);
                        }
                        JormungandrDiagnostics.Event("BODY_TEST_IMPACT", "id=" + id + " damage=0 center=" + bones[45].position);
                    }
                }
            }
        }
        private void OnDisable() { StopTests("controller_disabled"); }
        /// <summary>
        /// Teardown stops the tests and releases audio and effects; the optional helpers are
        /// reached through null-conditional calls.
        /// </summary>
        private void OnDestroy() { StopTests("controller_destroyed"); hatredEffects.Clear(); hatredEffects.DisposeCombatAudio(); DisposeRegionalHatred(); bodyEffects.DisposeCombatAudio(); parallelEffects.DisposeCombatAudio(); Dive?.DisposeEffects(); Threat?.DisposeEffects(); rageBreaches?.DisposeEffects(); peaceful?.Dispose(); }
            private Player FocusPlayer { get { return JormungandrCoopRuntime.Focus(boss); } }
            /// <summary>
            /// 0 stands for no boarding player.
            /// </summary>
            internal long CoopBoardingPlayer => boardingTarget?.GetPlayerID() ?? 0L;
            /// <summary>
            /// Converts the absolute window end back into remaining seconds, clamped at 0 once the
            /// window has passed.
            /// </summary>
            internal float CoopBoardingSeconds => (float)System.Math.Max(0, boardWindowEnd - JormungandrCombatClock.Now);
            internal float CoopBoardingSpine => boardWindowMinimumSpine;
            internal int CoopBoardingSide => boardWindowSide;
            /// <summary>
            /// True while any attack, movement, dive, threat, breach, boarding window or pending
            /// return is under way.
            /// </summary>
            internal bool CoopCommitted =>
                HatredBusy || fightAction != null || transitTarget != null ||
                (Dive?.Present ?? false) || (Threat?.Busy ?? false) || (rageBreaches?.Active ?? false) ||
                fightCoil != null || fightDive || rushTarget != null || riseAction != null ||
                returningPlayer != null || diveWarningTarget != null || spitArrives >= 0 || awaitingReturn ||
                BoardingWindowActive;
            /// <summary>
            /// Covers a narrower set than CoopCommitted: only hatred, fight, transit, dive, threat
            /// and breach motion.
            /// </summary>
            internal bool RescueMotionCommitted =>
                hatredAttack.HasValue || HatredReleasing || AnyRegionalHatredBusy || fightAction != null || transitTarget != null ||
                (Dive?.Present ?? false) || (Threat?.Busy ?? false) || (rageBreaches?.Active ?? false);
            /// <summary>
            /// Copies a replicated frame into local state so that the local pose code renders what
            /// the frame describes.
            /// </summary>
            internal void ApplyCoopState(JormungandrCoopProtocol.Frame f)
            {
                if (boss.Emotes.SeaHatred)
                {
                    // A crest value of -1 or below means no crest data, so the gate opens when
                    // either crest value is 0 or more.
                    postBreachGate = f.CrestRight >= 0 || f.CrestLeft >= 0;
                    // The hatred sequence is restored only when the replicated string changes. The
                    // prefix is stripped, and a string without it restores from an empty value.
                    if (replicaHatredState != f.Hatred)
                    {
                        RestoreHatredSequence(f.Hatred.StartsWith("~HATE166=", StringComparison.Ordinal) ?
                            f.Hatred.Substring("~HATE166=".Length) : "", postBreachGate);
                        replicaHatredState = f.Hatred;
                    }
                }
                state = (JormCombatState)f.CombatState;
                stateKnown = true;
                Mood = f.Mood;
                RollDegrees = f.Roll;
                Rage = f.Rage;
                // When no player matches the id, Find returns null and CoopBoardingPlayer then
                // reads 0.
                boardingTarget = Player.GetAllPlayers().Find(p => p != null && p.GetPlayerID() == f.BoardingPlayer);
                // The remaining seconds become a local absolute end time on the combat clock.
                boardWindowEnd = JormungandrCombatClock.Now + f.BoardingSeconds;
                boardWindowMinimumSpine = f.BoardingSpine;
                boardWindowSide = f.BoardingSide;
                for (int i = 0; i < 82; i++) LocalBodyRoll[i] = f.LocalRoll[i];
                Dive?.SetCoopPhase((JormDivePhase)f.DivePhase);
                // The crest is aligned before the replicated health values are applied.
                AlignCrest();
                if (f.CrestRight >= 0) rightCrest?.SetCoopHealth(f.CrestRight);
                if (f.CrestLeft >= 0) leftCrest?.SetCoopHealth(f.CrestLeft);
            }
            internal void CoopDamageCrest(int side, HitData hit)
            {
                // The sign of side picks the right or left crest; 0 damages neither.
                if (side > 0) rightCrest?.Damage(hit);
                else if (side < 0) leftCrest?.Damage(hit);
            }
            internal void RequestCoopFeed(Player player, string prefab)
            {
                feeding.TrackCoopSeats(JormungandrCombatClock.Now);
                // When the request is refused, or the swallow fails to start, the throw is
                // cancelled and the player is told.
                if (feeding.RemoteRequest(player, prefab, JormungandrCombatClock.Now) && StartSwallow()) return;
                feeding.CancelThrow();
                JormungandrCoopRuntime.SendPlayerEffect(player, "feedingCancel", "");
            }
            internal void ApplyCoopFeeding(string value) { feeding.RestoreCoop(value); }
            internal bool ConsumeCoopFish(string prefab) { return feeding.ConsumeCoopFish(prefab); }
            internal void CancelCoopFish() { feeding.CancelThrow(); }
            private void ObserveTargetChoices()
            {
                // Runs only with player-target capture on, at most every 0.25 s of unscaled time.
                // Exceptions are logged rather than thrown, so a probe failure cannot break the
                // update.
                if (!JormungandrDiagnostics.Advanced(JormungandrDiagnostics.CaptureOption.PlayerTargets) || Time.unscaledTime < diagNextTargets) return;
                diagNextTargets = Time.unscaledTime + .25f;
                try
                {
                    Player cached = boss.DiagnosticCachedFocus;
                    foreach (Player player in Player.GetAllPlayers())
                    {
                        if (player == null) continue;
                        JormTarget tags = boss.Targeting.Classify(player); float spineDistance = float.PositiveInfinity;
                        // Spine distance is the nearest of all 82 spine points to the player.
                        for (int i = 0; i < 82; i++) spineDistance = Mathf.Min(spineDistance, Vector3.Distance(boss.Point(i), player.transform.position));
                        JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.PlayerTargets, "DIAG_TARGET", "player=" + player.GetPlayerID() + " cachedFocus=" + ReferenceEquals(player, cached) + " activeFightTarget=" +
                            ReferenceEquals(player, fightTarget) + " eligible=" + IsEncounterPlayer(player) + " hp=" + player.GetHealth() + " tags=" + tags +
                            " headDistance=" + Vector3.Distance(boss.SavedHeadPosition, player.transform.position) + " spineDistance=" + spineDistance +
                            " position=" + player.transform.position + " posture=" + PostureName + " state=" + state);
                    }
                }
                catch (Exception exception) { JormungandrDiagnostics.LogException("TARGET_PROBE", exception); }
            }
            private void Choice(string branch, string id, Player target, string reason)
            {
                if (JormungandrDiagnostics.Advanced(JormungandrDiagnostics.CaptureOption.AttackChoices))
                    JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.AttackChoices, "DIAG_ATTACK_CHOICE", "branch=" + branch + " id=" + id +
                        " player=" + (target?.GetPlayerID() ?? 0) + " reason=" + reason + " phase=" + Mood + " reserved=" + scheduler.Reserved);
            }
            private void ObserveHatredGate(double now, string gate)
            {
                if (now < nextHatredGateAudit) return;
                // The throttle uses the combat clock, with a spacing of twice its rate.
                nextHatredGateAudit = now + 2 * JormungandrCombatClock.Rate;
                JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.AttackChoices, "HASS_AUTO_GATE",
                    "reason=" + gate + " auto=" + AutomaticFight + " debugMenu=" + JormungandrCombatDebugMenu.IsOpen +
                    " reserved=" + scheduler.Reserved);
            }
            private int HatredScore(int index, JormTarget tags)
            {
                // The native bite has a base of 2 and other skills use their priority; the base is
                // doubled, and each earlier use costs 5. Priority 3 with one use scores 6 - 5 = 1.
                return (index == NativeBiteChoice ? 2 : HatredPriority((JormHateSkill)index, tags)) * 2 - hatredMainUses[index] * 5;
            }
            /// <summary>
            /// Returns the first failing check as a reason string; "eligible" only when every check
            /// passes.
            /// </summary>
            private string NativeBiteCandidateReason(Player player, JormTarget tags, double now)
            {
                if (!EligibleDecisionTarget(player) || boss.RiderDebug?.HasHeadSupport(player) == true) return "target";
                if (!HeavyReady(JormHeavyStance.Bite) || now < nextHatredNativeBite || HatredBusy) return "heavy_or_busy";
                Vector3 difference = player.transform.position - boss.BiteMuzzle(boss.CoopBones[0]);
                if (!JormHatredRules.BiteTracks(difference.x, difference.z)) return "mouth_range";
                return "eligible";
            }
            private bool EligibleDecisionTarget(Player player)
            {
                return IsEncounterPlayer(player) && !player.InInterior() && !player.IsTeleporting();
            }
            private double AttentionAge(Player player, double now)
            {
                // A player never marked counts as 120 seconds old, and ages are clamped to the
                // range 0 to 120.
                if (!attackAttention.TryGetValue(player.GetPlayerID(), out double at)) return 120;
                return Math.Max(0, Math.Min(120, now - at));
            }
            internal void MarkAttackAttention(Player player, double now, string source)
            {
                // Ineligible players are never recorded, so their age stays at 120.
                if (!EligibleDecisionTarget(player)) return;
                attackAttention[player.GetPlayerID()] = now;
                JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.PlayerTargets, "DIAG_ATTACK_ATTENTION", "player=" + player.GetPlayerID() + " source=" + source);
            }
            /// <summary>
            /// Scores a player from 0 to 4, with higher meaning a better attack. A climbing player
            /// always scores 1. In hatred mode, 4 means the native bite is eligible, 3 means a
            /// skill indexed below NativeBiteChoice is eligible, and 0 means none. Otherwise the
            /// checks run from situational moves (4) through head, body, tail and bite approach (3)
            /// to nearby or stance fallbacks (2).
            /// </summary>
            private int AttackOpportunity(Player player, JormTarget tags, double now, bool hatred)
            {
                if ((tags & JormTarget.Climbing) != 0) return 1;
                Vector3 target = player.transform.position;
                if (hatred)
                {
                    float distance = Vector3.Distance(boss.Point(0), target);
                    if (NativeBiteCandidateReason(player, tags, now) == "eligible") return 4;
                    for (int i = 0; i < NativeBiteChoice; i++)
                        if (HatredCandidateReason((JormHateSkill)i, player, tags, distance, now) == "eligible") return 3;
                    return 0;
                }
                if (now >= nextZoneAttack && !BoardOrCounterWindow)
                    foreach (var move in SituationalMoves)
                        if (SituationalCandidateReason(move, player, tags, now) == "eligible") return 4;
                if ((tags & JormTarget.OnHead) != 0 && AttackTier >= 2 && (now >= nextHeadHazard || now >= nextNeckFold)) return 3;
                if (((tags & JormTarget.OnBody) != 0 && now >= nextBodyAttack) ||
                    (tags & JormTarget.OnTail) != 0) return 3;
                if ((tags & JormTarget.NearHead) != 0)
                {
                    Vector3 delta = Vector3.ProjectOnPlane(target - boss.SavedHeadPosition, Vector3.up);
                    if (JormTargetRules.IsBiteApproach(delta.magnitude, target.y - boss.SeaLevel)) return 3;
                }
                if ((tags & (JormTarget.NearBody | JormTarget.NearTailNear | JormTarget.NearTailFar)) != 0 ||
                    (target - boss.SavedHeadPosition).sqrMagnitude <= 300 * 300) return 2;
                if (AttackTier >= 2 && now >= Math.Max(nextStance, interruptedStanceUntil)) return 2;
                return 0;
            }
    }
}
