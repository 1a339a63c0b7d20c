/*
 * Runs the combat controller's per-frame fight actions and the local F6 test commands. FightPose
 * poses the head, jaw and neck bones by the elapsed time of the current fightAction and fires that
 * action's effect once: spit, bite, head poison, rage poison or a classic strike. UpdateHeadPoison
 * then ticks the poison field that FightPose arms, through headPoisonUntil and headPoisonTick.
 * StartTest, StartThreatSkill and StartDive refuse to run unless the boss is idle enough for the
 * request, and they set up the shared fields that FightPose reads. StopTests and StopTest clear
 * that shared state and cancel running actions.
 */
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrCombatController : MonoBehaviour
    {
        /// <summary>
        /// Pushes horizontally away from the impact point. If the player's centre is within 0.1
        /// units of that point, the push is measured from fallbackSource instead, and failing that
        /// it points opposite the player's facing. For example, a centre of (3,5,4) and a point at
        /// the origin give a flattened vector of (3,0,4), which normalizes to (0.6,0,0.8). A poison
        /// hit can't be dodged or blocked and puts the damage in the poison channel; any other hit
        /// puts it in the blunt channel.
        /// </summary>
        internal static HitData BuildPlayerImpact(Player player, Vector3 point, Vector3 fallbackSource,
            float damage, bool poison)
        {
            Vector3 away = Vector3.ProjectOnPlane(player.GetCenterPoint() - point, Vector3.up);
            if (away.sqrMagnitude < 0.01f)
            {
                away = Vector3.ProjectOnPlane(player.GetCenterPoint() - fallbackSource, Vector3.up);
            }
            if (away.sqrMagnitude < 0.01f)
            {
                away = -player.transform.forward;
            }
            HitData hit = new HitData
            {
                m_point = point,
                m_dir = away.normalized,
                m_dodgeable = !poison,
                m_blockable = !poison
            };
            if (poison)
            {
                hit.m_damage.m_poison = damage;
            }
            else
            {
                hit.m_damage.m_blunt = damage;
            }
            return hit;
        }
        /// <summary>
        /// Spit fires only at a valid encounter player. It aims at the spot where the target stands
        /// now, not at where the target will be.
        /// </summary>
        private void FireSpit(Transform head, double now, float flight, string source)
        {
            if (!IsEncounterPlayer(fightTarget))
            {
                return;
            }
            spitTarget = fightTarget;
            spitSource = source;
            spitPoint = fightTarget.transform.position;
            spitDamage = fightDamage;
            spitWarningAt = now;
            // Projectile's return value is added to now to give the landing time. A non-negative
            // spitArrives marks a spit in flight: the rage volley waits on it and StartDive
            // refuses while it is set. StopTests resets it to -1.
            spitArrives = now + bodyEffects.Projectile(boss.BiteMuzzle(head), spitPoint, now, flight, 2f, 4f, 1.25f,
                0f, boss.SeaLevel);
            // Marker slot 3 shows a 6-unit impact zone at the locked spot.
            bodyEffects.MoveSkill(3, spitPoint, 6f, new Color(1f, 0.48f, RageThreshold));
            Announce(source == RageVolley.Id ? "Spucksalve · Einschlagzone verlassen" :
                "Spucken · Einschlagzone verlassen", spitArrives);
        }

        /// <summary>
        /// Each call poses the bones from e, the time since the current action started, and then,
        /// outside the fixed step, fires the action's one-shot effect once fightFired is still
        /// false. The bones array must hold at least 18 entries, because the bite lunge moves bones
        /// 0 to 17.
        /// </summary>
        private void FightPose(Transform[] bones, double now)
        {
            // Outside the Engaged state, this runs only for the head-poison preview that StartTest
            // sets up.
            if (fightAction == null || state != JormCombatState.Engaged && !headPoisonPreview)
            {
                return;
            }
            JormActionDefinition d = fightAction.Definition;
            double e = now - fightAction.StartedAt;
            // No posing before the action starts or once its duration has run out.
            if (e < 0d || e >= d.Duration)
            {
                return;
            }
            // A zone attack takes over the whole pose and its timing.
            if (zoneAttack >= 0)
            {
                UpdateZoneAttack(bones, now, e);
                return;
            }
            bool hasTarget = fightTarget != null && fightTarget.gameObject.activeInHierarchy && fightTarget.GetHealth() > 0f;
            // With no live target, no locked bite point and no aimed classic strike, there is
            // nothing to aim at.
            if (!hasTarget && !biteLocked && !classicStrikeAimed)
            {
                return;
            }
            // The aim point is chosen in order: the live target's position, then the locked bite
            // point, then the classic strike point.
            Vector3 p = hasTarget ? fightTarget.transform.position : biteLocked ? bitePoint : classicStrikePoint, dir, axis;
            // Only actions whose resources are exactly Head, and that are not head poison, turn
            // the head toward the aim.
            if (d.Resources == JormBodyResource.Head && d.Id != HeadPoison)
            {
                dir = (biteLocked ? bitePoint + Vector3.up : hasTarget ? fightTarget.GetEyePoint() : classicStrikePoint + Vector3.up) - bones[0].position;
                axis = bones[0].position - bones[1].position;
                // This weight is the product of two Smooth factors. One grows with time since the
                // start, scaled by MotionRate/0.75, and the other with time left, scaled by
                // MotionRate/1.3, so the aim fades in and fades out.
                float purpose = (float)(JormungandrTestMotion.Smooth(e * d.MotionRate / 0.75) * JormungandrTestMotion.Smooth((d.Duration - e) * d.MotionRate / 1.3));
                if (dir.sqrMagnitude > 0.001f && axis.sqrMagnitude > 0.001f)
                {
                    // The turn is capped at 48 degrees, then applied at up to 85% of the weight.
                    // It is multiplied on the left, on top of the bone's existing rotation.
                    Quaternion aim = Quaternion.RotateTowards(Quaternion.identity, Quaternion.FromToRotation(axis, dir), 48f);
                    bones[0].rotation = Quaternion.Slerp(Quaternion.identity, aim, purpose * 0.85f) * bones[0].rotation;
                }
            }
            // During the spit windup the jaw opens by up to 34 degrees and the head draws back up
            // to 3 units along the neck axis. Over the 0.3 s after the windup the jaw closes and
            // the head lunges forward 5 units. Both motions fade over Recovery.
            if (d.Id == FightSpit)
            {
                float w = (float)JormungandrTestMotion.Smooth(e / d.Windup), sn = (float)JormungandrTestMotion.Smooth((e - d.Windup) / 0.3);
                JawOpenDegrees += 34f * w * (1f - sn);
                bones[0].position += (bones[0].position - bones[1].position).normalized * (-3f * w + 5f * sn) *
                    (float)JormungandrTestMotion.Smooth((d.Duration - e) / d.Recovery);
            }
            // The head-butt offset follows sin(pi·snap), so it peaks halfway through Active and is
            // capped at 42 units. It spreads over bones 0 to 13, with the weight falling as the
            // bone index rises.
            if (d.Id == "Head_Kopfstoss")
            {
                float snap = (float)JormungandrTestMotion.Smooth((e - d.Windup) / d.Active);
                float settle = (float)JormungandrTestMotion.Smooth((d.Duration - e) / d.Recovery);
                Vector3 blow = Vector3.ClampMagnitude(p - boss.BiteMuzzle(bones[0]), 42f) * (Mathf.Sin(Mathf.PI * snap) * settle);
                for (int n = 0; n < 14; n++)
                {
                    bones[n].position += blow * (float)(1d - JormungandrTestMotion.Smooth(n / 14d));
                }
                JawOpenDegrees += 22f * Mathf.Sin(Mathf.PI * snap);
            }
            // The jaw traces one sine arch over the whole head-poison action. Once e passes
            // Windup, the field is armed a single time.
            if (d.Id == HeadPoison)
            {
                float open = Mathf.Sin(Mathf.PI * Mathf.Clamp01((float)(e / d.Duration)));
                JawOpenDegrees += 26f * open;
                if (!Time.inFixedTimeStep && !fightFired && e >= d.Windup)
                {
                    fightFired = true;
                    // Setting the tick to 0 makes UpdateHeadPoison deal its first damage on its
                    // next call. The field lasts 9 s.
                    headPoisonUntil = now + 9d;
                    headPoisonTick = 0d;
                    // In preview no player is tracked, so no clean-evade credit is given when the
                    // field ends.
                    poisonEvadePlayer = headPoisonPreview ? null : fightTarget;
                    bodyEffects.HideSkill(0);
                    JormungandrDiagnostics.Event("HEAD_POISON_FIELD", "duration=9 nativePoison=42 refresh=5");
                }
                else if (!Time.inFixedTimeStep && !fightFired)
                {
                    // NaN marks the warning time as unset, so only the first warning frame is
                    // recorded as the notice start.
                    if (double.IsNaN(poisonFieldWarningAt))
                    {
                        poisonFieldWarningAt = now;
                    }
                    bodyEffects.MoveSkill(0, Vector3.Lerp(bones[0].position, boss.BiteMuzzle(bones[0]), 0.5f),
                        30f, new Color(1f, 0.65f, .1f));
                }
                // Head poison never goes on to the strike logic below.
                return;
            }
            // Once the bite is locked, bones 0 to 17 lunge toward a point 2 units above bitePoint,
            // capped at 40 units. The lunge starts 0.55/MotionRate seconds before Windup, grows
            // through Active and then falls back over Recovery after the strike moment ss.
            if (d.Id == "Head_Biss" && biteLocked)
            {
                double ss = d.Windup + d.Active;
                float s = (float)(JormungandrTestMotion.Smooth((e - d.Windup + 0.55 / d.MotionRate) / (0.55 / d.MotionRate + d.Active)) *
                    (1d - JormungandrTestMotion.Smooth((e - ss) / d.Recovery)));
                Vector3 lock0 = Vector3.ClampMagnitude(bitePoint + Vector3.up * 2f -
                    boss.BiteMuzzle(bones[0]), 40f) * s;
                for (int n = 0; n < 18; n++)
                {
                    bones[n].position += lock0 * (float)(1d - JormungandrTestMotion.Smooth(n / 18d));
                }
            }
            // The venom-charge effect is shown before the single spit fires, or before each
            // pending volley shot. The volley's shots are spaced 1.25 s apart, and t0 - e is the
            // time left until the next shot.
            if (hasTarget && !Time.inFixedTimeStep && (d.Id == FightSpit && !fightFired ||
                d.Id == RageVolley.Id && rageVolleyShots < 3 && spitArrives < 0d))
            {
                double t0 = d.Windup + (d.Id == RageVolley.Id ? rageVolleyShots * 1.25 : 0d);
                bodyEffects.MoveVenomCharge(boss.BiteMuzzle(bones[0]), fightTarget.GetEyePoint(), t0 - e, now);
            }
            // The rage volley fires up to three shots. Each one needs its scheduled time to have
            // passed and spitArrives to be below zero again. With a Windup of 2, the shots are due
            // no earlier than 2, 3.25 and 4.5 s.
            if (!Time.inFixedTimeStep && d.Id == RageVolley.Id && rageVolleyShots < 3 &&
                e >= d.Windup + rageVolleyShots * 1.25 && spitArrives < 0d)
            {
                rageVolleyShots++;
                FireSpit(bones[0], now, 1.35f, d.Id);
                JormungandrDiagnostics.Event("FIGHT_RAGE_VOLLEY", "shot=" + rageVolleyShots);
            }
            // The volley's shot count drives its firing, so it never uses fightFired or the
            // one-shot gates below.
            if (d.Id == RageVolley.Id)
            {
                return;
            }
            // The one-shot effects below run only in the frame pass, only once, and only when the
            // action carries damage.
            if (Time.inFixedTimeStep || fightFired || fightDamage <= 0f)
            {
                return;
            }
            // The bite locks at max(0.18, strike moment − ScenarioReleaseLength). For example, a
            // Windup of 1.2, an Active of 0.4 and a release length of 1 lock it at 0.6 s. The bite
            // resolves at the strike moment.
            if (d.Id == "Head_Biss")
            {
                double s = d.Windup + d.Active;
                if (!biteLocked && e >= System.Math.Max(0.18, s - ScenarioReleaseLength))
                {
                    biteLocked = true;
                    swimBiteWarningAt = now;
                    PlayCombatCue(JormCombatCue.BiteInhale, boss.BiteMuzzle(bones[0]), bones[0]);
                    bitePoint = p;
                    Vector3 mouth = boss.BiteMuzzle(bones[0]);
                    mouth.y = boss.SeaLevel + 2f;
                    // The lane direction is flattened onto the horizontal plane from a mouth point
                    // set at sea level + 2. A near-zero result falls back to the saved head
                    // forward.
                    Vector3 commit = Vector3.ProjectOnPlane(bitePoint - mouth, Vector3.up).normalized;
                    if (commit.sqrMagnitude < .5f)
                    {
                        commit = boss.SavedHeadForward;
                    }
                    bodyEffects.MoveSkill(4, bitePoint, 8f, new Color(1f, 0.48f, RageThreshold));
                    float dist = Vector3.ProjectOnPlane(bitePoint - mouth, Vector3.up).magnitude;
                    bodyEffects.MoveBiteLane(mouth, commit, dist, BiteApproachMarker, 4f,
                        new Color(1f, 0.78f, 0.44f));
                    AnnounceUrgent("Biss · Seitlich aus dem orangefarbenen Kreis",
                        now + System.Math.Max(1.2, s - e));
                }
                else if (e >= s)
                {
                    fightFired = true;
                    bodyEffects.HideSkill(4);
                    bodyEffects.HideSkill(BiteApproachMarker);
                    // The bite lands only if the warning gave enough notice and the jaw ended
                    // within 10 units of bitePoint. Otherwise a miss is logged with the reason.
                    bool warned = JormTargetRules.HasLegacyNotice(now, swimBiteWarningAt);
                    Vector3 mouth = boss.BiteMuzzle(bones[0]);
                    if (warned)
                    {
                        PlayCombatCue(JormCombatCue.BiteSnap, mouth, bones[0]);
                    }
                    bool jawReachedTarget = (mouth - bitePoint).sqrMagnitude <= 10f * 10f;
                    if (!warned || !jawReachedTarget)
                    {
                        JormungandrDiagnostics.Event("FIGHT_MISS", "id=" + d.Id + " reason=" +
                            (!warned ? "short_warning" : "out_of_reach"));
                    }
                    else
                    {
                        // Dodging is condition-driven, not roll-driven: leaving the lethal
                        // aperture while still within jaw reach avoids the bite.
                        Vector3 offset = hasTarget ? fightTarget.transform.position - bitePoint : Vector3.zero;
                        // Whether the bite was dodged is judged from the target's squared
                        // horizontal offset and its vertical offset from bitePoint. Without a live
                        // target, biteDodged is false.
                        biteDodged = hasTarget && !JormTargetRules.InLegacyBiteZone(offset.x * offset.x + offset.z * offset.z, offset.y);
                        bodyEffects.SurfaceSplash(bitePoint, boss.SeaLevel, 8f, now);
                        DamageAt(bitePoint, 8f, fightDamage, d.Id, swimBiteWarningAt, 6f, 0f, null);
                        JormungandrDiagnostics.Event("FIGHT_LEGACY_BITE_RESULT", "evaded=" + biteDodged +
                            " target=" + bitePoint);
                    }
                    return;
                }
                return;
            }
            // The rage gift throws one pool at the centre, at sea level + 0.3. It then tries six
            // more on a 34-unit ring at 60-degree steps, starting perpendicular to the saved head
            // forward, and places only those that CanPlaceThreatPool accepts.
            if (d.Id == RageGift && e >= d.Windup)
            {
                fightFired = true;
                Vector3 apart0 = Vector3.Cross(Vector3.up, boss.SavedHeadForward).normalized, center = p;
                center.y = boss.SeaLevel + .3f;
                Threat.LaunchRagePoison(boss.BiteMuzzle(bones[0]), center, now, "Fight_Wutgift");
                // Large toxic distraction in a wide ring around the same lethal volume.
                for (int i = 0; i < 6; i++)
                {
                    Vector3 target = center + Quaternion.AngleAxis(i * 60f, Vector3.up) * apart0 * 34f;
                    if (boss.CanPlaceThreatPool(target))
                    {
                        Threat.LaunchRagePoison(boss.BiteMuzzle(bones[0]), target, now, "Fight_Wutgift");
                    }
                }
            }
            else if (d.Id == FightSpit && e >= d.Windup)
            {
                fightFired = true;
                // The spit flies for 1.65 s in rage and 2.8 s otherwise.
                FireSpit(bones[0], now, Rage ? 1.65f : 2.8f, d.Id);
            }
            else if (d.Id != "Body_Rueckenwelle" && d.Id != "Body_Bodyslam" && d.Id != FightRollSpec.Id)
            {
                UpdateClassicStrike(bones, d, now, e);
            }
        }

        /// <summary>
        /// While the field lasts, marker slot 1 and the mist follow the midpoint between the head
        /// bone and the muzzle. Every 5 s, starting right after FightPose arms the field, 42 poison
        /// damage goes to each encounter player classified OnHead within 30 units of that midpoint,
        /// including exactly 30 units. The preview draws the field but deals no damage.
        /// </summary>
        private void UpdateHeadPoison(Transform[] bones, double now)
        {
            Player focus = FocusPlayer;
            if (now < headPoisonUntil)
            {
                Vector3 pool = Vector3.Lerp(bones[0].position, boss.BiteMuzzle(bones[0]), .5f);
                bodyEffects.MoveSkill(1, pool, 30f, new Color(0.36f, 1f, RageThreshold));
                bodyEffects.MoveMist(pool);
                if (!headPoisonPreview && now >= headPoisonTick)
                {
                    headPoisonTick = now + 5d;
                    foreach (Player player in Player.GetAllPlayers())
                    {
                        if (IsEncounterPlayer(player) &&
                            (boss.Targeting.Classify(player) & JormTarget.OnHead) != 0)
                        {
                            if (!((player.transform.position - pool).sqrMagnitude > 30f * 30f))
                            {
                                // A hit player loses any pending clean-evade credit.
                                poisonEvadePlayer = null;
                                FightHit(player, player.transform.position, 42f, HeadPoison, poisonFieldWarningAt,
                                    true, false, "Kopfgift");
                            }
                        }
                    }
                }
            }
            else
            {
                bodyEffects.HideSkill(1);
                bodyEffects.HideMist();
                // When the field expires, clean evasion is credited only if no tick hit and the
                // warning gave enough notice.
                if (poisonEvadePlayer != null && JormTargetRules.HasLegacyNotice(now, poisonFieldWarningAt))
                {
                    RecordCleanEvade(poisonEvadePlayer, HeadPoison, now);
                }
                poisonEvadePlayer = null;
            }
        }
        /// <summary>
        /// True only during the Test_Drohspirale posture while the rear-pose sample reports it is
        /// holding.
        /// </summary>
        private bool ThreatHolding
        {
            get
            {
                return PostureName == "Test_Drohspirale" && rearPose.Sample(scheduler.Running, JormungandrCombatClock.Now).Holding;
            }
        }
        /// <summary>
        /// With realDamage, the threat's FightEnabled flag is switched on before the start attempt.
        /// If the skill fails to start, the earlier value is put back; if it starts, the flag stays
        /// on. Threat.Start receives the hold state, the remaining hold time and whether the head
        /// is already reserved.
        /// </summary>
        internal bool StartThreatSkill(int index, JormTarget rule, out string reason, bool realDamage = false)
        {
            Refresh();
            if (!JormungandrCombatDebugMenu.CanDispatch || !Plugin.TestActionsEnabled || Plugin.Instance == null || !Plugin.Instance.IsManagedLocalBoss(boss))
            {
                reason = "Nur lokaler F6-Test";
                return false;
            }
            if (realDamage && state != JormCombatState.Engaged)
            {
                reason = "Echter Drohhaltungs-Schaden benötigt aktiven Kampf.";
                return false;
            }

            bool previous = Threat.FightEnabled;
            if (realDamage)
            {
                Threat.FightEnabled = true;
            }
            bool started = Threat.Start(index, rule, ThreatHolding, PostureHoldRemaining, (scheduler.Reserved &
                JormBodyResource.Head) != 0, out reason);
            if (!started)
            {
                Threat.FightEnabled = previous;
            }
            return started;
        }
        /// <summary>
        /// The checks run in order, and the first one that fails sets reason and returns false. A
        /// passing request clears the action's cooldown, starts it, records its target selection
        /// and then sets up the state each action needs.
        /// </summary>
        internal bool StartTest(int index, JormTarget allowed, out string reason)
        {
            Refresh();
            if (index < 0 || index >= Tests.Length || scheduler == null)
            {
                reason = "Testaktion fehlt";
                return false;
            }
            if (!JormungandrCombatDebugMenu.CanDispatch || !Plugin.TestActionsEnabled || Plugin.Instance == null ||
                !Plugin.Instance.IsManagedLocalBoss(boss))
            {
                reason = "Nur im lokalen F6-Testmenue verfuegbar";
                return false;
            }
            if (StaggerActive)
            {
                reason = "Boss ist betaeubt";
                return false;
            }
            if (peaceful.Action != null)
            {
                reason = "Friedliche Bewegung laeuft";
                return false;
            }
            if (rageBreaches.Active || ForcedAchtzaehne)
            {
                reason = "Achtzaehne hat Vorrang";
                return false;
            }
            if (state != JormCombatState.Roaming && state != JormCombatState.Engaged)
            {
                reason = "Controller nicht bereit: " + state;
                return false;
            }
            if (Dive != null && Dive.Present)
            {
                reason = "Erst Dive-Stance beenden oder abbrechen";
                return false;
            }
            if (Threat.Busy && (Tests[index].Resources & JormBodyResource.Head) != 0)
            {
                reason = "Drohhaltungs-Skill belegt den Kopf";
                return false;
            }
            if (RollSettling)
            {
                reason = "Fassrolle richtet sich noch auf; bitte kurz warten";
                JormungandrDiagnostics.Event("ANIMATION_REJECT", "id=" + Tests[index].Id + " reason=roll_settling");
                return false;
            }
            // A bite-drop request during a running coil posture (one that is not the fight coil)
            // does not start a new action. Instead it ends that coil's hold at the later of now
            // and 2 s past its windup, and reports success. For example, a coil started at 10 with
            // a 1.5 s windup and a request at 12 ends at 13.5.
            if (Tests[index].Id == "Test_Bisssturz")
            {
                // F6 is a direct operator test. A running threat spiral is released into
                // the bite drop instead of blocking it.
                double n = JormungandrCombatClock.Now;
                foreach (JormRunningAction r in scheduler.Running)
                {
                    if (r == fightCoil || r.Definition.Id != "Test_Drohspirale")
                    {
                        continue;
                    }
                    JormRearSnapshot p = rearPose.Sample(scheduler.Running, n);
                    if (!p.Finale && !p.Settling)
                    {
                        double cut = r.StartedAt + r.Definition.Windup + 2d;
                        r.FinishHold(System.Math.Max(n, cut), 36.6, false);
                        JormungandrDiagnostics.Event("F6_BITE_FROM_COIL", "scheduled=true");
                        reason = "Bisssturz aus laufender Drohspirale eingeplant";
                        return true;
                    }
                    // A coil that is already in its finale or settling means the drop is under
                    // way, so this also returns true.
                    reason = "Bisssturz läuft bereits";
                    return true;
                }
            }
            if (!JormungandrRearing.CanStart(Tests[index], scheduler.Running, JormungandrCombatClock.Now,
                rearPose.IsSettling(JormungandrCombatClock.Now),
                out reason, rearPose.Sample(scheduler.Running, JormungandrCombatClock.Now).Profile?.Coiled == true)) { JormungandrDiagnostics.Event("ANIMATION_REJECT", "id=" + Tests[index].Id + " reason=" + reason); return false; }
            if (boss.Targeting == null)
            {
                reason = "Zielservice fehlt";
                return false;
            }
            JormTargetSelection t = boss.Targeting.SelectTargets(Player.GetAllPlayers(), allowed);
            if (!t.HasTargets)
            {
                reason = "Keine gueltigen Ziele fuer " + allowed;
                return false;
            }
            // Clearing the cooldown lets the same test be repeated at once.
            scheduler.DebugClearCooldown(Tests[index].Id);
            if (!scheduler.TryStart(Tests[index], JormungandrCombatClock.Now, out reason))
            {
                return false;
            }
            // Starting a posture in rage turns off automatic fighting.
            if (Rage && JormungandrRearing.IsPosture(Tests[index].Id))
            {
                AutomaticFight = false;
            }
            targets[Tests[index].Id] = t;
            if (Tests[index].Id == HeadPoison)
            {
                // Pointing fightAction at the new run, with preview on, lets FightPose drive head
                // poison outside combat, and UpdateHeadPoison then skips damage.
                foreach (JormRunningAction a in scheduler.Running) if (a.Definition.Id == HeadPoison) { fightAction = a; break; }
                fightTarget = FocusPlayer;
                fightFired = false;
                headPoisonPreview = true;
            }
            if (Tests[index].Id == "Body_Flankenschlag")
            {
                flankSign = 1f;
                // flankSign becomes -1 when the first selected player is behind the surface normal
                // of boss.Surface's sample point. It stays 1 when there is no player or no surface
                // hit.
                if (t.Players.Count > 0 && boss.Surface(45f, 0f, out var tp, out var tn))
                {
                    flankSign = Vector3.Dot(t.Players[0].transform.position - tp, tn) < 0f ? -1 : 1;
                }
            }
            JormungandrDiagnostics.Event("COMBAT_TARGETS", "id=" + Tests[index].Id + " whitelist=" + allowed +
                " players=" + t.Players.Count + " self=" + (t.SelfBoss != null));
            return true;
        }

        /// <summary>
        /// The dive demo starts only from a fully idle body. Every running action, pending attack,
        /// spit, settling pose and leftover pose blocks it.
        /// </summary>
        internal bool StartDive(bool demo, out string reason, bool realDamage = false)
        {
            Refresh();
            if (!JormungandrCombatDebugMenu.CanDispatch || !Plugin.TestActionsEnabled || Plugin.Instance == null ||
                !Plugin.Instance.IsManagedLocalBoss(boss))
            {
                reason = "Nur lokaler F6-Test";
                return false;
            }
            if (!DebugCanAbortActions(out reason))
            {
                return false;
            }
            if (state != JormCombatState.Roaming && state != JormCombatState.Engaged)
            {
                reason = "Boss noch nicht bereit";
                return false;
            }
            // An active rest/peaceful rider cycle owns the body pose; must be wound down
            // first (F6) rather than overlaid by a dive demo.
            if (peaceful.Action != null || fightAction != null || fightCoil != null ||
                transitAttack != TransitAttack.None || rushTarget != null || riseAction != null || awaitingReturn || BoardOrCounterWindow || Threat.Busy ||
                HatredBusy || hatredDebugAction >= 0 || rageBreaches.Active || ScenarioActive || spitArrives >= 0d ||
                scheduler.Running.Count > 0 || RollSettling ||
                rearPose.IsSettling(JormungandrCombatClock.Now) || testPose.HasResidual(JormungandrCombatClock.Now))
            {
                reason = "Vorherige Bewegung erst beenden lassen";
                return false;
            }
            if (StaggerActive)
            {
                reason = "Boss ist betaeubt";
                return false;
            }
            // While the rage fight runs automatically, a dive is refused unless the sea-hatred
            // emote is active.
            if (rageBreaches.Active || ForcedAchtzaehne || (Rage && AutomaticFight && !boss.Emotes.SeaHatred))
            {
                reason = "Rage hat Vorrang vor anderen Haltungen";
                return false;
            }
            if (realDamage)
            {
                // Real dive damage requires an Engaged fight with a valid focus player.
                if (state != JormCombatState.Engaged || !IsEncounterPlayer(FocusPlayer))
                {
                    reason = "Echter Dive-Schaden benötigt aktiven Kampf.";
                    return false;
                }
            }
            bool started = Dive.Start(demo, out reason);
            if (started)
            {
                // A started dive takes manual damage selection when realDamage is set, and it
                // always turns off automatic fighting.
                Dive.ManualDamage = realDamage;
                AutomaticFight = false;
                if (realDamage)
                {
                    reason = "Dive-Stance: echte Treffer, manuelle Auswahl";
                }
            }
            return started;
        }

        /// <summary>
        /// Parallel attacks are always cleared first. A debug stop while a forced Achtzaehne breach
        /// is active returns right after that, leaving the breach and all other state untouched.
        /// </summary>
        internal void StopTests(string reason)
        {
            ClearParallelAttacks();
            if (ForcedAchtzaehne && ((rageBreaches?.Active ?? false) && reason.StartsWith("debug_",
                    System.StringComparison.Ordinal)))
            {
                return;
            }
            CancelHatredAttack(reason);
            CancelFightScenario(reason);
            // Only stops that are not debug stops clear the scenario release window.
            if (!reason.StartsWith("debug_", System.StringComparison.Ordinal))
            {
                scenarioReleaseUntil = 0d;
            }
            ClearRiseFollow();
            riseHeadUntil = 0d;
            ResolveZone("interrupted_" + reason);
            // An interrupted dive or coil pushes nextStance out to a retry time, so a stance
            // cannot restart at once.
            if (fightDive || fightCoil != null)
            {
                interruptedStanceUntil = JormTargetRules.InterruptedStanceReady(JormungandrCombatClock.Now, interruptedStanceUntil, fightDive);
                nextStance = System.Math.Max(nextStance, interruptedStanceUntil);
                JormungandrDiagnostics.Event("FIGHT_STANCE_INTERRUPTED", "reason=" + reason + " retryAt=" + nextStance);
            }
            // Suspension also resets ocean contact and the crest timers.
            if (reason == "Suspended")
            {
                lastOceanContact = double.NegativeInfinity;
                crestBreakUntil = crestNeckOpeningUntil = 0d;
                crestRecoilAt = double.NegativeInfinity;
            }
            fightAction = null;
            zoneAttack = -1;
            fightCoil = null;
            plungeWarningAt = double.NaN;
            poisonEvadePlayer = null;
            cleanEvadePlayer = null;
            cleanEvadeUntil = 0d;
            shipRing = shipRingReleased = false;
            finaleTargetChosen = finaleAimLocked = finaleHasAim = false;
            fightDive = false;
            spitArrives = -1d;
            peaceful?.End();
            // This is read before rageBreaches.Stop, so it sees the breach state from before the
            // stop. It then re-arms the special attack 3 s later.
            bool releasingDefensiveSweep = ForcedAchtzaehne && (rageBreaches?.Active ?? false) &&
                !postBreachGate;
            rageBreaches?.Stop();
            if (releasingDefensiveSweep)
            {
                RageSpecialPending = true;
                nextRageBreach = JormungandrCombatClock.Now + 3d;
                JormungandrDiagnostics.Event("ACHTZAEHNE_RETRY_ARMED", "reason=" + reason);
            }
            debugNormalBreaches = false;
            debugManualCoil = false;
            Threat?.Shutdown();
            bodyEffects.Clear();
            crestExposed = false;
            tailOpeningUntil = 0d;
            lastBreachOpeningUntil = lastBreachReturnUntil = 0d;
            foldedFinale = false;
            foldedHeadOpeningUntil = guardedTailPoseAt = guardedTailWindowUntil = 0d;
            lastBiteAt = lastBiteWarnedAt = lastBiteThrowAt = lastBiteOpeningUntil = 0d;
            ClearPincer();
            ClearRingBite();
            ClearReturnBite();
            ClearTransitAttack();
            ClearLegacyMarkers();
            ResetLegacyAttack();
            napeOpenUntil = tailBraceOpenUntil = crownSweepOpenUntil = 0d;
            firstPhaseTurnUntil = 0d;
            attackStartedOnBoss = attackDismounted = false;
            finalPassUntil = 0d;
            finalGuardSeenAt = double.NegativeInfinity;
            rushTarget = null;
            coursePlayer = null;
            courseShip = null;
            courseHeld = 0d;
            rushEvaded = false;
            woundRecoilAt = double.NegativeInfinity;
            headPoisonUntil = headPoisonTick = incomingAttackUntil = urgentWarningUntil = nextUrgentWarningUntil =
                boardingHintUntil = bodyCounterUntil = 0d;
            retryPlayer = null;
            retryFoldAt = double.NegativeInfinity;
            // The boarding hold is released while boardingTarget still holds its value, before the
            // next lines clear it.
            if (boardingTarget != null)
            {
                boss?.ReleaseBoardingHold();
            }
            diveWarningTarget = null;
            fightTarget = spitTarget = coilTarget = boardingTarget = null;
            if (Dive != null)
            {
                // Suspension, and debug cancels while roaming or fighting, get a short
                // exit handoff; everything else shuts the dive down at once.
                if (reason == "Suspended" || reason.StartsWith("debug_") &&
                    (state == JormCombatState.Roaming || state == JormCombatState.Engaged))
                {
                    Dive.Cancel(reason, 1d);
                }
                else
                {
                    Dive.Shutdown();
                }
            }
            // Poses are released from the still-populated Running list before CancelAll runs.
            if (scheduler != null)
            {
                rearPose.Release(scheduler.Running, JormungandrCombatClock.Now, 1d);
                testPose.Release(scheduler.Running, JormungandrCombatClock.Now, flankSign);
                scheduler.CancelAll(JormungandrCombatClock.Now, reason);
            }
            targets.Clear();
        }

        /// <summary>
        /// Ids starting with Dive_ go to the dive. Otherwise the first running action with a
        /// matching id is cancelled, and any controller field that points at it is cleared first.
        /// </summary>
        internal void StopTest(string id)
        {
            if (scheduler == null)
            {
                return;
            }
            if (id.StartsWith("Dive_"))
            {
                Dive?.CancelSkill(id);
                return;
            }
            JormRunningAction action = null;
            foreach (JormRunningAction running in scheduler.Running)
            {
                if (running.Definition.Id == id)
                {
                    action = running;
                    break;
                }
            }
            if (action == null)
            {
                return;
            }
            if (action == peaceful.Action)
            {
                peaceful.End();
            }
            if (action == fightAction)
            {
                fightAction = null;
                ClearLegacyMarkers();
                bodyEffects.HideRiderLane();
                ResolveZone("interrupted_debug");
                zoneAttack = -1;
            }
            if (action == fightCoil)
            {
                Threat.FightEnabled = false;
                debugManualCoil = false;
                fightCoil = null;
                shipRing = shipRingReleased = false;
                bodyEffects.HideSkill(9);
                bodyEffects.HideSkill(10);
                bodyEffects.HideSkill(12);
                ClearPincer();
                // Cancelling the fight coil schedules the next stance from the StanceGap entry for
                // the current tier, which needs AttackTier to be at least 1.
                nextStance = JormungandrCombatClock.Now + StanceGap[AttackTier - 1];
            }
            if (id == "Test_Drohspirale")
            {
                Threat?.Shutdown();
            }
            List<JormRunningAction> cancelled = new List<JormRunningAction> { action };
            // Cancelling a posture also cancels every other running action that uses the head.
            if (JormungandrRearing.IsPosture(id))
            {
                foreach (JormRunningAction running in scheduler.Running)
                {
                    if (running != action && (running.Definition.Resources &
                        JormBodyResource.Head) != 0)
                    {
                        cancelled.Add(running);
                    }
                }
            }
            rearPose.Release(cancelled, JormungandrCombatClock.Now, 1d);
            testPose.Release(cancelled, JormungandrCombatClock.Now, flankSign);
            foreach (JormRunningAction item in cancelled)
            {
                scheduler.Cancel(item.Definition.Id, JormungandrCombatClock.Now,
                    "debug_cancel_single");
                targets.Remove(item.Definition.Id);
            }
        }
        /// <summary>
        /// Writes one diagnostic line. Each running action appears as id:phase:remaining seconds
        /// with two decimals, and a missing threat, rider or targeting reports "none" or 0.
        /// </summary>
        internal void LogSnapshot(string reason)
        {
            List<string> ids = new List<string>();
            if (scheduler != null)
            {
                foreach (JormRunningAction action in scheduler.Running)
                {
                    ids.Add(action.Definition.Id + ":" + action.Phase + ":" +
                        action.Remaining(JormungandrCombatClock.Now).ToString("F2"));
                }
            }
            JormungandrDiagnostics.Event("ANIMATION_SNAPSHOT", "reason=" + reason + " state=" + state +
                " actions=" + string.Join(",", ids.ToArray()) + " roll=" + RollDegrees.ToString("F2") +
                " posture=" + PostureName + " holdRemaining=" + PostureHoldRemaining.ToString("F2") +
                " patrolPaused=" + PausePatrol + " travelScale=" + PostureTravelScale.ToString("F2") +
                " threat=" + (Threat?.Status ?? "none") +
                " poison=" + (Threat?.PoisonRemaining ?? 0d).ToString("F1") +
                " jaw=" + JawOpenDegrees.ToString("F2") + " headYaw=" + HeadYawDegrees.ToString("F2") +
                " rider=" + ((boss != null && boss.RiderDebug != null) ? boss.RiderDebug.DiagnosticStatus : "none") +
                " playerTags=" + (boss != null && boss.Targeting != null ? boss.Targeting.Classify(FocusPlayer).ToString() : "none"));
        }
    }
}
