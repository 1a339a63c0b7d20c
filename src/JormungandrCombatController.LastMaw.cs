/*
 * Handles the hatred phase of the serpent fight. It answers geometry queries against the 82 spine
 * points (0 to 81), runs the alternating crest-horn attack with its warning-then-impact timing,
 * and layers per-skill pose offsets, roll and jaw motion onto the spine bones each frame,
 * including a fade-out after an attack releases. Debug entry points start support tests or single
 * skills by index, and TickHatredDebug follows them until they finish. The LetzterSchlund sequence
 * gathers player damage into a weakening value during its windup, then locks a beam direction,
 * spawns rain orbs and ends itself. Times scale with JormungandrCombatClock.Rate, and the start,
 * tick and pose methods share fields such as hatredStarted, hatredWindup, hatredPoseBase,
 * hatredPoseDelta and the maw collections.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JormungandrWorldSerpent;

public sealed partial class JormungandrCombatController : MonoBehaviour
{
    /// <summary>Distance to a finite capsule segment.</summary>
    private static float DistanceHatredSegment(Vector3 at, Vector3 a, Vector3 b)
    {
        // Projects the point onto the segment and clamps the fraction to 0..1. For a=(0,0,0),
        // b=(10,0,0) and at=(4,3,0), u is 0.4, the closest point is (4,0,0) and the distance is 3.
        // The 0.001 floor keeps a zero-length segment from dividing by zero: the dot is then 0, u
        // is 0, and the result is the distance to a.
        Vector3 delta = b - a;
        float u = Mathf.Clamp01(Vector3.Dot(at - a, delta) / Mathf.Max(0.001f, delta.sqrMagnitude));
        return Vector3.Distance(at, a + delta * u);
    }

    /// <summary>Straight visibility through environment, transparent past the avatar.</summary>
    private bool HatredLineOfSight(Vector3 a, Vector3 b)
    {
        // The start moves 3 units toward b, so colliders right at the origin are not tested. A hit
        // within 3 units of b still counts as visible. When a equals b the direction is zero and
        // nothing moves.
        Vector3 direction = (b - a).normalized;
        a += direction * 3f;
        return !Physics.Linecast(a, b, out RaycastHit hit, -1, QueryTriggerInteraction.Ignore) ||
            Vector3.Distance(hit.point, b) < 3f;
    }

    /// <summary>Keeps the body's right side aligned as the spine turns.</summary>
    private Vector3 HatredBodyRight(int bone)
    {
        // Tangent from the next point to the previous one, with indices clamped to 0..81 at the
        // ends. It is flattened to the horizontal. If it is nearly zero, the saved head forward is
        // used, so the cross product stays defined.
        Vector3 tangent = boss.Point(Mathf.Max(0, bone - 1)) - boss.Point(Mathf.Min(81, bone + 1));
        tangent.y = 0f;
        if (tangent.sqrMagnitude < 0.001f) tangent = boss.SavedHeadForward;
        return Vector3.Cross(Vector3.up, tangent.normalized).normalized;
    }

    /// <summary>Hook anchors must be finite and within the encounter boundary.</summary>
    internal static bool ValidHatredAnchor(Vector3 candidate, Vector3 center, float maximum)
    {
        // NaN and infinity are rejected per component before the range test. The range test
        // compares squared lengths, so no square root is needed.
        return !float.IsNaN(candidate.x) && !float.IsNaN(candidate.y) && !float.IsNaN(candidate.z) &&
            !float.IsInfinity(candidate.x) && !float.IsInfinity(candidate.y) && !float.IsInfinity(candidate.z) &&
            (candidate - center).sqrMagnitude <= maximum * maximum;
    }

    /// <summary>
    /// Linear scan over all 82 points by squared distance. A tie keeps the lower index, and if
    /// every distance is NaN the result is bone 0.
    /// </summary>
    private int NearestHatredBone(Vector3 at)
    {
        int best = 0; float bestDistance = float.PositiveInfinity;
        for (int i = 0; i < 82; i++)
        {
            float distance = (boss.Point(i) - at).sqrMagnitude;
            if (distance < bestDistance) { bestDistance = distance; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Only records the bone, clamped to 0..81, and restarts the Wundenzorn cooldown. The call is
    /// ignored when the emote flag or aggro is off, when ForcedAchtzaehne is set, or while the
    /// cooldown runs.
    /// </summary>
    internal void OnHatredRuneHit(int bone)
    {
        double now = JormungandrCombatClock.Now;
        if (!boss.Emotes.SeaHatred || !boss.Aggro || ForcedAchtzaehne || now < hatredRuneReady) return;
        hatredRuneBone = Mathf.Clamp(bone, 0, 81);
        hatredRuneReady = now + JormHatredRules.Cooldown(JormHateSkill.Wundenzorn);
        JormungandrDiagnostics.Event("HASS_WOUND_QUEUED", "bone=" + hatredRuneBone);
    }

    /// <summary>
    /// True only during the TruegerischeRuhe windup, for bones 22 to 69, when the point lies on the
    /// side picked by hatredSide's sign relative to that bone's body-right vector.
    /// </summary>
    private bool ActiveHatredFlankOpening(int bone, Vector3 point)
    {
        return hatredAttack == JormHateSkill.TruegerischeRuhe && bone >= 22 && bone <= 69 &&
            JormungandrCombatClock.Now - hatredStarted < hatredWindup &&
            Vector3.Dot(point - boss.Point(bone), HatredBodyRight(bone)) * hatredSide > 0f;
    }

    /// <summary>
    /// Runs in two phases. While a strike is pending it shows the warning and then deals the
    /// impact. Otherwise it waits for hatredHornAt and arms the next crest.
    /// </summary>
    private void TickHatredCrown(double now)
    {
        double rate = JormungandrCombatClock.Rate;
        if (hatredHornPending)
        {
            // If the chosen crest is gone or inactive mid-warning, the strike is dropped without
            // damage.
            if (hatredHorn == null || !hatredHorn.Active)
            {
                hatredHornPending = false; hatredEffects.Clear(); return;
            }
            hatredHornPoint = hatredHorn.transform.position;
            // The warning lasts 2.5 × Rate. During it the beams are redrawn at most every 0.1 ×
            // Rate and nothing is hit.
            if (now < hatredHornWarning + 2.5 * rate)
            {
                if (now >= hatredFxAt)
                {
                    hatredFxAt = now + 0.1 * rate;
                    // Three 60-unit beams in effect slots 0 to 2, at −28°, 0° and +28° around the
                    // aim direction.
                    for (int slot = -1; slot <= 1; slot++)
                        hatredEffects.MoveHatredBeam(slot + 1, hatredHornPoint, hatredHornPoint +
                            Quaternion.AngleAxis(slot * 28, Vector3.up) * hatredHornDirection * 60f,
                            1f, new Color(.55f, .8f, .04f, .8f));
                }
                return;
            }
            // On impact, a player is hit for 25 if it is within 60 units horizontally (3600 is
            // 60²) and inside the cone where the dot exceeds 0.87, roughly 29.5° from the aim.
            foreach (Player candidate in Player.GetAllPlayers())
            {
                if (!IsEncounterPlayer(candidate)) continue;
                Vector3 offset = candidate.transform.position - hatredHornPoint; offset.y = 0f;
                if (offset.sqrMagnitude <= 3600f && Vector3.Dot(offset.normalized, hatredHornDirection) > .87f)
                    FightHit(candidate, candidate.transform.position, 25f, "Hass_BrechendeKrone",
                        hatredHornWarning, true, false, hatredHorn.SideLabel);
            }
            // Clears the pending state and the beams, splashes the water 35 units ahead, and
            // schedules the next strike 3 × Rate later.
            hatredHornPending = false; hatredEffects.Clear();
            hatredEffects.SurfaceSplash(hatredHornPoint + hatredHornDirection * 35f, boss.SeaLevel, PincerTailRadius, now);
            hatredHornAt = now + 3.0 * rate;
            JormungandrDiagnostics.Event("HASS_CROWN_IMPACT", "side=" + hatredHorn.SideLabel);
            return;
        }
        if (now < hatredHornAt || !IsEncounterPlayer(FocusPlayer)) return;
        // Sides alternate each strike. If the crest for that side is inactive the other is tried,
        // and with neither active the method waits for a later tick.
        hatredHornSide = -hatredHornSide;
        hatredHorn = hatredHornSide > 0 ? rightCrest : leftCrest;
        if (hatredHorn?.Active != true) hatredHorn = hatredHornSide > 0 ? leftCrest : rightCrest;
        if (hatredHorn?.Active != true) return;
        hatredHornPoint = hatredHorn.transform.position;
        // Aims at the focus player on the horizontal plane. A player straight above or below gives
        // a near-zero vector, so the head forward replaces it.
        hatredHornDirection = Vector3.ProjectOnPlane(FocusPlayer!.transform.position - hatredHornPoint, Vector3.up).normalized;
        if (hatredHornDirection.sqrMagnitude < .1f) hatredHornDirection = boss.SavedHeadForward;
        hatredHornWarning = now; hatredHornPending = true;
        for (int slot = -1; slot <= 1; slot++)
            hatredEffects.MoveHatredBeam(slot + 1, hatredHornPoint, hatredHornPoint +
                Quaternion.AngleAxis(slot * 28, Vector3.up) * hatredHornDirection * 60f,
                1f, new Color(.55f, .8f, .04f, .8f));
        JormungandrDiagnostics.Event("HASS_CROWN_WARNING", "side=" + hatredHorn.SideLabel + " lead=" + (2.5 * rate));
    }

    private void ApplyHatredContextPose(Transform[] bones, double now)
    {
        // With no attack running, only a release in progress changes the pose: the saved release
        // delta is scaled down as time passes.
        if (hatredAttack == null)
        {
            if (!HatredReleasing) return;
            // The factor is 1 minus Smooth of the elapsed fraction of HatredReleaseDuration, and
            // it multiplies every saved bone offset.
            float release = 1f - (float)JormHatredRules.Smooth((now - hatredReleaseAt) / HatredReleaseDuration);
            for (int i = 0; i < 82; i++)
            {
                hatredPoseBase[i] = bones[i].position;
                hatredPoseDelta[i] = hatredReleaseDelta[i] * release;
            }
            // Wraps the saved roll into [−180, 180). For example, 270 becomes 270 −
            // 360·floor(450/360) = −90, so the fade unwinds the short way.
            float releasedRoll = hatredReleaseRoll - 360f * Mathf.Floor((hatredReleaseRoll + 180f) / 360f);
            // A release from the maw pose goes through the fitted solver, using each bone's
            // current position as the basis and that position plus the faded delta as the goal.
            if (mawRelease)
            {
                for (int bone = 0; bone < 82; bone++)
                {
                    Vector3 oldWorld = bones[bone].position;
                    mawBasis[bone] = new(oldWorld.x, oldWorld.y, oldWorld.z);
                    Vector3 goal = oldWorld + hatredPoseDelta[bone];
                    mawGoals[bone] = new(goal.x, goal.y, goal.z);
                }
                ApplyFittedMawPose(bones);
            }
            else ApplyHatredOffsets(bones, releasedRoll * release);
            return;
        }
        // LetzterSchlund has its own pose routine and skips all the offsets below.
        if (hatredAttack == JormHateSkill.LetzterSchlund) { ApplyLastMawPose(bones, now); return; }
        double delta = now - hatredStarted;
        // progress goes over the windup, and swell is clamped to 0..1 over the active span after
        // it. releaseFade then goes down over 2 × Rate once windup plus active have passed.
        float progress = (float)JormHatredRules.Smooth(delta / hatredWindup);
        float swell = Mathf.Clamp01((float)((delta - hatredWindup) / hatredActive));
        float releaseFade = 1f - (float)JormHatredRules.Smooth((delta - hatredWindup - hatredActive) / (2 * JormungandrCombatClock.Rate));
        // sin(swell·4π) gives two full oscillations across the active span.
        float convulsion = Mathf.Sin(swell * Mathf.PI * 4f);
        float roll = 0f;
        JormHateSkill special = hatredAttack.Value;
        if (special == JormHateSkill.Schraubenzorn) roll = (float)JormHatredRules.Roll(swell) * hatredSide;
        if (special == JormHateSkill.Zornbruch) roll = hatredSide * FoldedHeadMarker * progress * Mathf.Sin(swell * Mathf.PI) * releaseFade;
        for (int bone = 0; bone < 82; bone++)
        {
            hatredPoseBase[bone] = bones[bone].position;
            // head weighs bone 0 most and fades over the first 23 bones. root rises from bone 59
            // toward bone 81.
            float head = 1f - (float)JormHatredRules.Smooth(bone / 23d);
            float root = (float)JormHatredRules.Smooth((bone - 59) / 22d);
            // up is right crossed with world up. For a horizontal tangent this lies level along
            // the tangent toward bone 0, so offsets on it move bones along the body rather than
            // vertically.
            Vector3 right = HatredBodyRight(bone),
                up = Vector3.Cross(right, Vector3.up).normalized, offset = Vector3.zero;
            // Vertical lift at the head, 44 for Meeresgift or 32 for BlindeWut, plus a sideways
            // shake of up to 10.
            if (special == JormHateSkill.Meeresgift || special == JormHateSkill.BlindeWut)
                offset = Vector3.up * (head * progress * (special == JormHateSkill.Meeresgift ? 44 : 32) * releaseFade) +
                    right * (head * convulsion * progress * 10f * releaseFade);
            // During windup the head draws back by 6 along that vector. Afterward it oscillates by
            // 8, with a sideways shake of 8.
            if (special == JormHateSkill.Nachbiss || special == JormHateSkill.Hauptangriff ||
                special == JormHateSkill.Zornblick || special == JormHateSkill.Zornatem)
                offset = up * (head * progress * (delta < hatredWindup ? -6f : 8f *
                    Mathf.Sin(swell * Mathf.PI * 4f)) * releaseFade) + right * (head * convulsion * 8f * releaseFade);
            // Lifts the tail end by 20 ± 18 as convulsion swings.
            if (special == JormHateSkill.Geissel)
                offset = Vector3.up * (root * progress * (20f + 18f * convulsion) * releaseFade);
            if (special == JormHateSkill.Gegenstrom)
            {
                // A crest runs from bone 5 to 79 in the first half of the active span and back in
                // the second. At swell 0.25 it sits at bone 42, and bones within 11 of the crest
                // are raised by up to 10.
                float wave = swell < .5f ? Mathf.Lerp(5f, 79f, swell * 2f) : Mathf.Lerp(79f, 5f, (swell - .5f) * 2f);
                offset = Vector3.up * ((1f - (float)JormHatredRules.Smooth(Math.Abs(bone - wave) / 11f)) * 10f * progress * releaseFade);
            }
            // Bows the body sideways, strongest mid-spine where sin(bone/81·π) peaks. The
            // amplitude is 3 during windup and convulsion × 7 afterward.
            if (special == JormHateSkill.Zornflanke || special == JormHateSkill.TruegerischeRuhe)
                offset = right * (Mathf.Sin(bone / 81f * Mathf.PI) * hatredSide * progress *
                    (delta < hatredWindup ? 3 : convulsion * 7) * releaseFade);
            // On a remote controller, each bone's offset is scaled by the weight of the body
            // resources it holds.
            if (JormungandrNetworkSession.RemoteController)
                offset *= (float)JormParallelRules.MotionWeight(hatredReleaseResources, bone);
            hatredPoseDelta[bone] = offset;
        }
        if (special == JormHateSkill.Nachbiss)
        {
            // Nachbiss steers the muzzle toward hatredAim. The pull is capped at 50 units, is full
            // at bone 0 and is faded out over the first 18 bones, and the fitted solver applies
            // it.
            Vector3 correction = hatredAim - boss.BiteMuzzle(bones[0]);
            if (correction.magnitude > 50f) correction = correction.normalized * 50f;
            for (int bone = 0; bone < 82; bone++)
            {
                Vector3 oldWorld = hatredPoseBase[bone];
                mawBasis[bone] = new(oldWorld.x, oldWorld.y, oldWorld.z);
                Vector3 goal = oldWorld + correction *
                    (1f - (float)JormHatredRules.Smooth(bone / 18.0)) * progress * releaseFade;
                mawGoals[bone] = new(goal.x, goal.y, goal.z);
            }
            ApplyFittedMawPose(bones);
        }
        else ApplyHatredOffsets(bones, roll);
        // Jaw motion is added only locally or when the Head resource is held.
        if (!JormungandrNetworkSession.RemoteController ||
            (hatredReleaseResources & JormBodyResource.Head) != 0)
        {
            // Base jaw opening: 55° for Meeresgift and Zornatem, 45° for Nachbiss, 15° for the
            // rest, scaled by progress and fade.
            JawOpenDegrees += progress * releaseFade *
                (special == JormHateSkill.Meeresgift || special == JormHateSkill.Zornatem ? 55f :
                special == JormHateSkill.Nachbiss ? 45f : 15f);
        }
        // Extra snapping for Nachbiss. cos² peaks at swell 0, 0.5 and 1, and the last 20% of the
        // active span fades it out.
        if (special == JormHateSkill.Nachbiss)
            JawOpenDegrees += 30f * progress * releaseFade * Mathf.Pow(
                Mathf.Cos(swell * Mathf.PI * 2f), 2f) *
                (1f - (float)JormHatredRules.Smooth((swell - .8) / .2));
        // Sweeps head yaw by ±10° once across the active span.
        if (special == JormHateSkill.Meeresgift)
            HeadYawDegrees += 10f * Mathf.Sin(swell * Mathf.PI * 2f);
    }

    /// <summary>
    /// Moves each bone to base plus delta. It rotates the bone by how the chord between its
    /// neighbours turned, then rolls it about the new chord.
    /// </summary>
    private void ApplyHatredOffsets(Transform[] bones, float roll)
    {
        for (int bone = 0; bone < 82; bone++)
        {
            // Neighbours are read from hatredPoseBase and hatredPoseDelta, not from bones already
            // moved in this loop, so the result does not depend on iteration order.
            int previous = Mathf.Max(0, bone - 1), next = Mathf.Min(81, bone + 1);
            Vector3 oldVector = hatredPoseBase[previous] - hatredPoseBase[next];
            Vector3 newVector = oldVector + hatredPoseDelta[previous] - hatredPoseDelta[next];
            // Falls back to identity when either chord is nearly zero, so FromToRotation never
            // gets a degenerate vector.
            Quaternion tangent = oldVector.sqrMagnitude > .001f && newVector.sqrMagnitude > .001f ?
                Quaternion.FromToRotation(oldVector, newVector) : Quaternion.identity;
            bones[bone].position = hatredPoseBase[bone] + hatredPoseDelta[bone];
            bones[bone].rotation = Quaternion.AngleAxis(roll, newVector.normalized) * tangent * bones[bone].rotation;
        }
        RollDegrees += roll;
    }

    /// <summary>
    /// Validates the index and readiness, then turns off the automatic fight and stores the index
    /// so TickHatredDebug can follow the test until it ends.
    /// </summary>
    internal bool DebugHatredSupport(int index, out string reason)
    {
        if (index < 0 || index >= HatredSupportTests.Length)
            return RejectHatredSupport(index, "Unbekannter Hass-Supporttest.", out reason);
        if (!DebugHatredReady(out string detail))
            return RejectHatredSupport(index, detail, out reason);
        AutomaticFight = false; hatredDebugAction = index; awaitingReturn = false;
        double now = JormungandrCombatClock.Now;
        bool started = false; string technicalReason = "";
        switch (index)
        {
            case 0:
                started = rageBreaches.Start(now, FocusPlayer!.transform.position);
                if (!started) technicalReason = "Achtzähne: " + rageBreaches.LastStartFailure;
                break;
            case 1:
                if (FocusPlayer == null || !boss.ArenaContains(FocusPlayer.transform.position, 0f))
                    technicalReason = "Betritt zuerst die Domäne.";
                else
                {
                    started = Dive.Start(false, out technicalReason, true);
                    // Configures the dive and snapshots CompletedFinales, so a later change shows
                    // that a new finale landed.
                    if (started) { Dive.ConfigureFight(5); Dive.ConfigureWorldGrip(4); Dive.RequestFightFinale(); fightDive = true; hatredDebugLanded = Dive.CompletedFinales; }
                }
                break;
            case 2:
                OpenHatredBarrier(now); started = true; break;
            case 3:
                // Clears the bite timer and the scheduler cooldown so the bite can start at once.
                nextHatredNativeBite = now;
                scheduler.DebugClearCooldown(Tests[15].Id);
                started = TryStartHatredNativeBite(FocusPlayer, boss.Targeting.Classify(FocusPlayer!), now, out technicalReason);
                break;
            case 4:
                started = StartFightDive(out technicalReason); break;
        }
        // Clearing the action on failure keeps TickHatredDebug from following a test that never
        // began.
        if (!started) CancelHatredDebug();
        reason = started ? HatredSupportTests[index] + " gestartet. Echter Schaden; kein HP-Fortschritt." :
            string.IsNullOrEmpty(technicalReason) ? "Kein sicherer Start möglich. Dive benötigt freien Ozean." : technicalReason;
        JormungandrDiagnostics.Event("HASS_F6_SUPPORT", "index=" + index + " started=" + started + " reason=" + reason + " state=" + hatredSequence.Encode);
        return started;
    }

    private bool RejectHatredSupport(int index, string detail, out string reason)
    {
        reason = detail;
        JormungandrDiagnostics.Event("HASS_F6_SUPPORT",
            "index=" + index + " started=False reason=" + reason + " state=" + hatredSequence.Encode);
        return false;
    }

    /// <summary>
    /// Each active test ends on its own condition. Case 2 only drives the crown each tick and never
    /// completes from here.
    /// </summary>
    private void TickHatredDebug(double now)
    {
        switch (hatredDebugAction)
        {
            case 0 when !rageBreaches.Active: CompleteHatredDebug(); break;
            // This case must come before the next one: a landing is logged first, and the test
            // closes only once the dive is gone.
            case 1 when Dive.CompletedFinales != hatredDebugLanded:
                hatredDebugLanded = Dive.CompletedFinales;
                JormungandrDiagnostics.Event("HASS_F6_GRIP_LANDING", "landed=" + hatredDebugLanded);
                if (!Dive.Present) CompleteHatredDebug(Dive.CompletedRun);
                break;
            case 1 when !Dive.Present: CompleteHatredDebug(Dive.CompletedRun); break;
            case 2: TickHatredCrown(now); break;
            case 3 when !UpdateHatredNativeBite(now): CompleteHatredDebug(); break;
            case 4 when !Dive.Present: CompleteHatredDebug(Dive.CompletedRun); break;
        }
    }

    private void CancelHatredDebug()
    {
        // The crown test also resets the gate, the queued crest health and both crests' test
        // state.
        if (hatredDebugAction == 2)
        {
            postBreachGate = false; queuedCrestHealth = null;
            rightCrest?.ResetHatredTest(); leftCrest?.ResetHatredTest();
        }
        hatredDebugAction = -1;
    }

    private void CompleteHatredDebug(bool completed = true)
    {
        JormungandrDiagnostics.Event(completed ? "HASS_F6_COMPLETE" : "HASS_F6_ABORTED",
            "index=" + hatredDebugAction + " state=" + hatredSequence.Encode);
        // Delays the next decision and offense by 3 × Rate so the fight does not act right after a
        // test.
        CancelHatredDebug(); hatredEffects.Clear(); fightDive = false;
        hatredNextDecision = nextOffense = JormungandrCombatClock.Now + 3 * JormungandrCombatClock.Rate;
    }

    internal bool DebugHatredSkill(int index, out string reason)
    {
        // Accepts indices up to the count of JormHateSkill values and casts them to the enum
        // directly.
        if (index < 0 || index >= Enum.GetValues(typeof(JormHateSkill)).Length)
        { reason = "Unbekannter Hass-Skill."; return false; }
        if (!DebugHatredReady(out reason)) return false;
        AutomaticFight = false;
        scheduler.DebugClearCooldown("Hass_" + (JormHateSkill)index);
        bool started = StartHatredAttack((JormHateSkill)index, FocusPlayer, JormungandrCombatClock.Now, true, true);
        // Cleared after the start so a debug cast does not continue the hatred sequence when it
        // ends.
        hatredSpecialAttack = false;
        JormungandrDiagnostics.Event("HASS_F6_SKILL", "index=" + index + " started=" + started + " hpProgress=false");
        reason = started ? JormHatredRules.Name((JormHateSkill)index) + " gestartet." : "Skill konnte nicht starten.";
        return started;
    }

    internal bool LastMawCharging => hatredAttack == JormHateSkill.LetzterSchlund &&
        JormungandrCombatClock.Now - hatredStarted < hatredWindup;
    /// <summary>
    /// Weakening is damage over a threshold of 1200 scaled by maximum health over 57400, never
    /// below 1200. With maximum 114800 the threshold is 2400, so 600 damage gives 0.25.
    /// </summary>
    internal float LastMawWeakening => Mathf.Clamp01(mawDamage / Mathf.Max(1200f,
        1200f * boss.SharedHealth.Maximum / 57400f));
    private Vector3 LastMawCore => boss.BiteMuzzle(boss.CoopBones[0]) + Vector3.up * 4f;

    private void ClearLastMawState()
    {
        // Resets the per-cast orb, position and beam-hit records and the sweep flag.
        mawOrbs.Clear(); mawPreviousPlayers.Clear(); mawLaserHits.Clear(); mawOceanSweep = false;
    }

    private void BeginLastMaw()
    {
        // The beam direction runs from point 5 to point 0, flattened, with the head forward as
        // fallback.
        mawDirection = Vector3.ProjectOnPlane(boss.Point(0) - boss.Point(5), Vector3.up).normalized;
        if (mawDirection.sqrMagnitude < .1f) mawDirection = boss.SavedHeadForward;
        mawDirectionLocked = mawFired = false; mawDamage = 0f; mawPreviousAge = 0; mawContacts = new();
        ClearLastMawState(); mawRelease = false; mawRainCenter = boss.CombatArenaCenter;
        // The rain centres on the arena at sea level. Finish age starts at 42 and only grows when
        // orbs are built.
        mawRainCenter.y = boss.SeaLevel; mawArenaRadius = boss.ArenaRadius; mawFinishAge = 42; mawOrbCount = 0;
        mawPreviousCore = LastMawCore;
        for (int bone = 0; bone < 82; bone++) mawSourceArc[bone] = boss.SourceSpineArc(bone);
        JormungandrAudio.Emit("tidal_rumble", boss.Point(0), 1f, 1);
    }

    internal bool DamageLastMaw(HitData hit)
    {
        // Damage counts only while simulating, during the charge, from an encounter player, with
        // the hit within 9 units of the core (81 is 9²), and once per HitData instance.
        if (!JormungandrNetworkSession.CanSimulate || !LastMawCharging || hit == null ||
            hit.GetAttacker() is not Player player || !IsEncounterPlayer(player) ||
            !boss.ArenaAllowsDamage(hit) || Vector3.SqrMagnitude(hit.m_point - LastMawCore) > 81f ||
            mawContacts!.TryGetValue(hit, out _)) return false;
        // Half the hit's total times the weapon bonus. Values that are not finite, not positive or
        // above one million are dropped.
        float damage = hit.GetTotalDamage() * JormungandrCombatRunes.WeaponBonus(hit) * .5f;
        if (float.IsNaN(damage) || float.IsInfinity(damage) || damage <= 0f || damage > 1000000f) return false;
        // The strike limiter must also accept this player and hit scope at the current time.
        if (!mawStrikes.Accept(player.GetPlayerID(), JormungandrHitScopes.Current, JormungandrCombatClock.Now)) return false;
        mawContacts.Add(hit, new()); mawDamage += damage;
        DamageText.instance?.ShowText(DamageText.TextType.Normal, hit.m_point, damage, false);
        JormungandrDiagnostics.Event("HASS_MAW_WEAKEN", "damage=" + damage + " weakening=" +
            LastMawWeakening + " rainOrbs=" + JormLastMawRules.OrbCount(LastMawWeakening));
        return true;
    }

    private bool MawPlayer(Player? player) => player != null && player.gameObject.activeInHierarchy &&
        player.GetHealth() > 0 && boss.IsInsideCombatArena(player.transform.position, true);

    /// <summary>
    /// Orb count follows weakening. Up to 8 living players in the arena each get one orb aimed near
    /// them; the remaining orbs use the rule's rain points.
    /// </summary>
    private void BuildMawRain(double age)
    {
        mawOrbCount = JormLastMawRules.OrbCount(LastMawWeakening);
        List<Player> targets = [];
        foreach (Player player in Player.GetAllPlayers())
            if (MawPlayer(player) && targets.Count < 8) targets.Add(player);
        double ripple = Math.Max(0, age - 8);
        for (int slot = 0; slot < mawOrbCount; slot++)
        {
            float radius = 11f + JormLastMawVisual.Noise(slot, 5) * 5f;
            Vector3 point = JormLastMawRules.RainPoint(mawRainCenter, mawArenaRadius - radius, slot, mawOrbCount);
            if (slot < targets.Count)
            {
                // Jitter is up to ±9 on x and z. The point is then pulled back inside the arena,
                // less the orb radius.
                point = targets[slot].transform.position +
                    new Vector3((JormLastMawVisual.Noise(slot, 2) - .5f) * 18f, 0,
                    (JormLastMawVisual.Noise(slot, 3) - .5f) * 18f);
                Vector3 arena = Vector3.ProjectOnPlane(point - mawRainCenter, Vector3.up);
                if (arena.magnitude > mawArenaRadius - radius) point = mawRainCenter + arena.normalized * (mawArenaRadius - radius);
            }
            // The orb centre sits one radius above sea level, so it rests on the surface.
            point.y = boss.SeaLevel + radius;
            Vector3 sky = new(point.x, boss.SeaLevel + 235f + JormLastMawVisual.Noise(slot, 8) * 18f, point.z);
            // Births stagger by 0.12 per slot from age 10, delayed by however far past age 8 the
            // rain was built. Slot 3 with ripple 0.5 is born at 10.86.
            double born = 10 + slot * .12 + ripple, radialTime = PincerTailRadius + JormLastMawVisual.Noise(slot, 7) * 4f;
            mawOrbs.Add(new(slot, sky, point, radius, born, radialTime));
            // Finish age stretches so every orb can land, fade for 1.5 and linger 2 more.
            mawFinishAge = Math.Max(mawFinishAge, born + radialTime + 1.5 + 2.0);
        }
        JormungandrDiagnostics.Event("HASS_MAW_RAIN", "count=" + mawOrbCount + " weakening=" + LastMawWeakening +
            " radius=" + mawArenaRadius + " targeted=" + targets.Count);
    }

    private void TickLastMaw(double now)
    {
        // Age is in Rate-scaled seconds since the attack started. The direction locks at 4, the
        // rain fires at 8, and the sweep flag sets at 14.
        double age = (now - hatredStarted) / JormungandrCombatClock.Rate;
        if (age >= 4 && !mawDirectionLocked)
        {
            mawDirectionLocked = true;
            JormungandrDiagnostics.Event("HASS_MAW_LOCK", "direction=" + mawDirection + " noticeSeconds=4");
        }
        if (age >= 8 && !mawFired)
        {
            mawFired = true; BuildMawRain(age);
            JormungandrAudio.Emit("ragnarok_boom", LastMawCore, 1f, 1);
            JormungandrDiagnostics.Event("HASS_MAW_FIRE", "weakening=" + LastMawWeakening +
                " orbs=" + mawOrbCount + " skyRift=true");
        }
        Vector3 core = LastMawCore;
        if (age >= 14 && !mawOceanSweep)
        {
            mawOceanSweep = true;
            JormungandrDiagnostics.Event("HASS_MAW_OCEAN_SWEEP", "start=14 end=21 damageBase=80 width=14");
        }
        foreach (Player player in Player.GetAllPlayers())
        {
            // The beam hits each player at most once per cast. Contact is swept from the previous
            // tick's position and core to the current ones.
            if (!MawPlayer(player) || mawLaserHits.Contains(player.GetPlayerID())) continue;
            long id = player.GetPlayerID();
            Vector3 feet = player.transform.position + Vector3.up;
            if (JormLastMawRules.BeamContact(mawPreviousPlayers.TryGetValue(id, out var previous) ? previous : feet,
                feet, mawPreviousAge, age, mawPreviousCore, core, mawDirection, boss.SeaLevel))
            {
                mawLaserHits.Add(id);
                FightHit(player, feet, 80f, "Hass_Schlund_Meeresstrahl", hatredStarted,
                    false, false, "Meeresstrahl");
                JormungandrDiagnostics.Event("HASS_MAW_LASER_CONTACT",
                    "player=" + id + " age=" + age + " core=" + core + " endpoint=" +
                    JormLastMawRules.BeamEnd(core, mawDirection, age, boss.SeaLevel));
            }
        }
        // Visual updates are throttled to one per 0.12 × Rate, while damage checks run every tick.
        bool visual = now >= hatredFxAt; if (visual) hatredFxAt = now + .12 * JormungandrCombatClock.Rate;
        foreach (var orb in mawOrbs)
        {
            // Orbs are skipped before their birth age and after their fade completes.
            if (age < orb.Born || orb.VisualFinished) continue;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (!MawPlayer(player)) continue;
                long id = player.GetPlayerID(); Vector3 feet = player.transform.position + Vector3.up;
                Vector3 oldFeet = mawPreviousPlayers.TryGetValue(id, out var old) ? old : feet;
                if (orb.Contact(id, oldFeet, feet, mawPreviousAge, age))
                {
                    FightHit(player, feet, 65f, "Hass_Schlund_VoidOrb", hatredStarted +
                        orb.Born * JormungandrCombatClock.Rate, false, false, "Void-Orb/" + orb.Slot);
                    JormungandrDiagnostics.Event("HASS_MAW_ORB_CONTACT",
                        "orb=" + orb.Slot + " player=" + id + " age=" + age);
                }
            }
            if (visual)
            {
                // Alpha goes from 1 to 0 over 1.5 after the orb's end age, and at 0 the orb is
                // marked finished.
                float alpha = 1f - Mathf.Clamp01((float)((age - orb.End) / 1.5));
                hatredEffects.MoveMawOrb(orb.Slot, orb.Position(age), orb.Radius, alpha, alpha > 0f);
                if (alpha <= 0f) orb.VisualFinished = true;
            }
        }
        // Positions are stored after all checks, so the next tick sweeps from this tick's
        // positions.
        mawPreviousPlayers.Clear();
        foreach (Player player in Player.GetAllPlayers())
            if (MawPlayer(player)) mawPreviousPlayers[player.GetPlayerID()] = player.transform.position + Vector3.up;
        mawPreviousAge = age; mawPreviousCore = core;
        if (visual)
            hatredEffects.MoveLastMaw(boss, LastMawCore, JormLastMawRules.ShotDirection(mawDirection, age),
                age, LastMawWeakening, mawRainCenter, mawArenaRadius, mawFinishAge, now);
        if (age < mawFinishAge) return;
        // Read before the reset clears it, so a sequence continuation still runs after cleanup.
        bool continuation = hatredSpecialAttack;
        scheduler.Cancel("Hass_" + JormHateSkill.LetzterSchlund, now, "completed");
        hatredAttack = null; hatredTarget = null; hatredSpecialAttack = false; hatredEffects.Clear(); ClearLastMawState();
        // The next decision and offense wait 2 × Rate after the maw ends.
        nextOffense = hatredNextDecision = now + 2 * JormungandrCombatClock.Rate;
        JormungandrDiagnostics.Event("HASS_SKILL_END", "id=LetzterSchlund reason=completed orbs=" + mawOrbCount);
        if (continuation) FinishHatredStep(now);
    }
}
