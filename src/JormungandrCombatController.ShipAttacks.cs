/*
 * Runs the boss's rage-phase attack choice, a warned dive against riders, and the timed attacks
 * inside the ship ring: the spiral bite, the head-and-tail pincer, and the ring's release.
 * UpdateRage is the per-tick selector. It tries stances and special moves in a fixed priority and
 * otherwise hands a definition to StartFight, which starts it on the scheduler and then fills the
 * shared per-attack fields (fightAction, fightTarget, fightDamage, flankSign, nextOffense,
 * nextBodyAttack). The ring attacks keep their progress in timestamps such as ringBiteBaitAt and
 * pincerAt, where zero means idle, and each tick compares now against them to move to the next
 * stage. ReleaseShipRing clears both ring attacks before finishing the coil hold, and all times
 * are seconds on the combat clock passed in as now.
 */
using System;
using System.Numerics;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using ValheimVector3 = System.Numerics.Vector3;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrCombatController : MonoBehaviour
    {
        /// <summary>
        /// Works in two stages: the first accepted call arms a 5-second warning and returns true,
        /// and later calls keep returning true until the warning runs out, then try the dive; a
        /// true result makes UpdateRage skip every other stance and attack that tick.
        /// </summary>
        bool TryTelegraphRiderDive(Player player, JormTarget tags, double now)
        {
            // A set diveWarningTarget means a warning is already showing, so this call only checks
            // it or finishes it.
            if (diveWarningTarget)
            {
                if (player != diveWarningTarget || !IsEncounterPlayer(player) ||
                    (tags & JormTarget.Climbing) != 0)
                {
                    // The victim left/dismounted/died during the visible fan.
                    // Do not fall into another stance this frame; retry later.
                    diveWarningTarget = null;
                    // Returns false with a 12-second stance hold, so the caller skips the other
                    // stances this frame and does not chain straight into another one.
                    nextStance = now + 12d;
                    return false;
                }
                // While the warning is visible, report the tick as used so nothing else starts
                // under the warning.
                if (now < diveWarningEnd)
                    return true;

                // When the warning ends it is cleared before the dive is tried; if StartFightDive
                // refuses (heavy cooldown or Dive.Start failure), stances wait 18 seconds instead.
                diveWarningTarget = null;
                if (StartFightDive()) return true;
                nextStance = now + 18d;
                return false;
            }

            // A new warning needs both stance timers and the offense timer to have passed, and
            // JormTargetRules must accept this tier and these target tags.
            if (now < Math.Max(nextStance, interruptedStanceUntil) ||
                now < nextOffense || !JormTargetRules.ShouldWarnRiderDive(AttackTier, tags))
                return false;

            diveWarningTarget = player;
            // For example, a warning armed at now = 100 ends at 105, and the announcement is kept
            // until that same moment.
            diveWarningEnd = now + 5d;
            Announce("Abtauchen · Rücken verlassen", diveWarningEnd);
            JormungandrDiagnostics.Event("FIGHT_DIVE_WARNING",
                "phase=P" + Mood + " seconds=5");
            return true;
        }

        /// <summary>
        /// True only when the player is on no part of the body and not climbing, and is either near
        /// the head or far away; NearHead combined with OnTail gives false.
        /// </summary>
        static bool CanUseFightLook(JormTarget tags) =>
            (tags & (JormTarget.OnHead | JormTarget.OnBody | JormTarget.Climbing | JormTarget.OnTail)) == 0 &&
            (tags & (JormTarget.NearHead | JormTarget.PlayerFar)) != 0;

        /// <summary>
        /// Switches to rage for good: drops any boarding target and dive warning, resets the rage
        /// rotation, and makes the next offense and decision due at once so the following
        /// UpdateRage can act without waiting.
        /// </summary>
        void EnterRage(double now)
        {
            Rage = true;
            boardingTarget = diveWarningTarget = null;
            bodyEffects.HideSkill(5);
            incomingAttackUntil = 0d;
            rageStep = 0;
            nextOffense = now;
            nextDecision = now;
            if (Dive.Present)
                Dive.Cancel("rage_priority", 1.5);
            // Ring-only teardown: the rear pose is released over 1.5 s and the coil is cancelled
            // on the scheduler, and clearing shipRing makes UpdateRingBite, UpdatePincer and
            // ReleaseShipRing all see no active ring.
            if (fightCoil != null)
            {
                rearPose.Release(scheduler.Running, now, 1.5);
                scheduler.Cancel(fightCoil.Definition.Id, now, "rage_priority");
                fightCoil = null;
                shipRing = shipRingReleased = false;
                bodyEffects.HideSkill(9);
                bodyEffects.HideSkill(10);
                bodyEffects.HideSkill(12);
                ClearPincer(); ClearRingBite();
                Threat.Shutdown();
            }
            InitializeRageSkills();
            JormungandrAudio.Emit("roar_phase", boss.Point(0f), 1f, 1f);
            JormungandrDiagnostics.Event("FIGHT_RAGE", "permanent=true speed=2 cooldownFactor=0.1");
        }

        void InitializeRageSkills()
        {
            // Builds the gift attack for the head resource from the RageGift value and the numbers
            // given here.
            JormActionDefinition gift = new JormActionDefinition(RageGift, JormBodyResource.Head, 2.4, 0.4, 1.7, 4d);
            // The rotation has 16 entries; FightSpitSpec and gift each appear twice, so they come
            // up twice per full cycle.
            JormActionDefinition[] order =
            {
                FightSpitSpec, gift, Tests[23], FightFlankSpec, FightWaveSpec, Tests[TransitZone],
                FightSpitSpec, gift, FightBiteSpec, FightSlamSpec, RageVolley, RageSnap,
                FightRollSpec, RageBurst, RageWhip, RageSweeps
            };
            // Every entry is sped up with the same Faster arguments. UpdateRage also uses the slot
            // index to read RageDamage, so that array must follow this order and hold at least as
            // many entries.
            rageSkills = Array.ConvertAll(order, spec => spec.Faster(2d, 0.1, 1.25));
        }

        /// <summary>
        /// Per-tick rage selector. Order of priority: the arena breach, final flank and boarding
        /// checks, a climber reaction, stances under SeaHatred, transit attacks, head-target
        /// attacks, situational moves, and last the round-robin rotation.
        /// </summary>
        void UpdateRage(double now)
        {
            // Nothing is chosen while the fight is not engaged, automatic fighting is off or the
            // debug menu is open (unless ForcedAchtzaehne), a dive or any scheduled action is
            // running, a pose is still settling, or the offense timer has not passed.
            if (state != JormCombatState.Engaged ||
                (!ForcedAchtzaehne && (!AutomaticFight || JormungandrCombatDebugMenu.IsOpen)) ||
                Dive.Present || scheduler.Running.Count != 0 || testPose.HasResidual(now) ||
                rearPose.IsSettling(now) || now < nextOffense)
                return;

            Player target = SelectDecisionTarget(now, boss.Emotes.SeaHatred);
            // A spitArrives value of zero or more holds every choice.
            if (!EligibleDecisionTarget(target) || spitArrives >= 0d) return;
            JormTarget tags = boss.Targeting.Classify(target);

            // The breach is tried before the DrainRegular check, so it can still start while
            // regular attacks are drained. A success blocks further breaches for 112 s; a failure
            // retries after 5 s, logs why, and lets this tick go on to normal selection.
            if (RageSpecialPending && now >= nextRageBreach && !target.IsTeleporting() &&
                !target.InInterior() && boss.ArenaContains(target.transform.position, 0f))
            {
                if (rageBreaches.Start(now, target.transform.position))
                {
                    nextRageBreach = now + 112d;
                    return;
                }
                nextRageBreach = now + 5d;
                JormungandrDiagnostics.Event("FIGHT_RAGE_BREACH_RETRY",
                    "reason=" + rageBreaches.LastStartFailure);
            }
            if (JormungandrNetworkSession.DrainRegular) return;

            UpdateFinalFlank(target, tags, now);
            // && binds tighter than ||: return if the boarding window is active, or if the final
            // flank window is open and the target is on the body.
            if (BoardingWindowActive || FinalFlankWindow && (tags & JormTarget.OnBody) != 0) return;
            if ((tags & JormTarget.Climbing) != 0)
            {
                ReactToClimber(now);
                return;
            }

            if (boss.Emotes.SeaHatred && !RageSpecialPending && !postBreachGate)
            {
                if (TryStartShipRush(target, tags, now) || TryStartRiseFollow(target, tags, now) ||
                    TryTelegraphRiderDive(target, tags, now))
                    return;
                if (now >= Math.Max(nextStance, interruptedStanceUntil) &&
                    (tags & (JormTarget.OnHead | JormTarget.OnBody | JormTarget.Climbing | JormTarget.OnTail)) == 0)
                {
                    // Alternates stance kinds: after a dive, try the coil first, otherwise the
                    // dive first, with the other as fallback; if neither starts, stances wait
                    // StaggerHold seconds.
                    bool started = lastStanceWasDive
                        ? StartCoil(now, false, 0) || StartFightDive()
                        : StartFightDive() || StartCoil(now, false, 0);
                    if (started) return;
                    nextStance = now + StaggerHold;
                }
            }

            if (TryStartTransitAttack(target, tags, now, TransitAttack.None)) return;

            // A target on the head gets head poison at tier 2 or higher when the 40 s hazard timer
            // allows, then a situational move, and otherwise a rage volley with damage 30; it
            // never reaches the rotation.
            if ((tags & JormTarget.OnHead) != 0)
            {
                if (AttackTier >= 2 && now >= nextHeadHazard && StartFight(HeadPoisonSpec, target, 12f, now))
                {
                    nextHeadHazard = now + 40d;
                    return;
                }
                if (!TrySituationalMove(target, tags, now))
                    StartFight(RageVolley, target, 30f, now);
                return;
            }

            // Targets off the body can always use a situational move, while body targets can use
            // one only once the body-attack timer has passed.
            if (((tags & JormTarget.OnBody) == 0 || now >= nextBodyAttack) &&
                TrySituationalMove(target, tags, now))
                return;

            // rageStep persists between ticks and advances for every skill tried, so each tick
            // tries at most one full cycle starting where the last one stopped; with 16 skills,
            // rageStep = 17 gives slot 1, the gift.
            for (int tried = 0; tried < rageSkills.Length; tried++)
            {
                int slot = rageStep++ % rageSkills.Length;
                JormActionDefinition skill = rageSkills[slot];
                // Wave, slam and roll are rider attacks; they need the target on the body or tail
                // and the body-attack timer expired.
                bool riderSkill = skill.Id == FightWaveSpec.Id || skill.Id == FightSlamSpec.Id ||
                    skill.Id == FightRollSpec.Id;
                if (skill.Id == FightBiteSpec.Id && (tags & JormTarget.NearHead) == 0) continue;
                if (skill.Id == FightFlankSpec.Id && (tags & JormTarget.NearBody) == 0) continue;
                if (skill.Resources == JormBodyResource.Tail &&
                    (tags & (JormTarget.NearTailNear | JormTarget.NearTailFar | JormTarget.OnTail)) == 0)
                    continue;
                if (riderSkill && ((tags & (JormTarget.OnBody | JormTarget.OnTail)) == 0 || now < nextBodyAttack))
                    continue;
                if (StartFight(skill, target, RageDamage[slot], now)) return;
            }
            // When no skill started, the next attempt comes 0.35 s later.
            nextOffense = now + 0.35;
        }

        /// <summary>
        /// Checks the target, range and cooldown, starts the definition on the scheduler, and on
        /// success loads the shared per-attack state that the hit, hint and timing code reads. A
        /// rejection returns false after only logging the reason through Choice.
        /// </summary>
        bool StartFight(JormActionDefinition definition, Player player, float damage, double now)
        {
            if (ParallelOwnTargetBusy(player) || !IsEncounterPlayer(player) ||
                definition.Id == FightRollSpec.Id && now < nextRoll)
            {
                Choice("main", definition.Id, player, "busy_invalid_or_roll_cooldown");
                return false;
            }
            // Outside rage, spit and volley need the target within 300 m of the saved head
            // position; 90000 is 300 squared.
            if (!Rage && (definition.Id == FightSpit || definition.Id == RageVolley.Id) &&
                (boss.SavedHeadPosition - player.transform.position).sqrMagnitude > 90000f)
            {
                Choice("main", definition.Id, player, "out_of_range");
                return false;
            }
            // In rage, definitions without a MotionSource are sped up here; attacks that deal no
            // damage get 0 as the last Faster argument instead of 1.25.
            if (Rage && definition.MotionSource == null)
                definition = definition.Faster(2d, 0.1, damage > 0f ? 1.25 : 0d);
            // In rage, the cooldown check runs only for definitions that have a MotionSource.
            if ((!Rage || definition.MotionSource == null) &&
                scheduler.CooldownRemaining(definition.Id, now) > 0d)
            {
                Choice("main", definition.Id, player, "cooldown");
                return false;
            }
            if (!scheduler.TryStart(definition, now, out string failure, true))
            {
                Choice("main", definition.Id, player, failure);
                return false;
            }
            Choice("main", definition.Id, player, "started");

            // Finds the scheduler's running instance of this definition so later fields such as
            // RollDirection and EndAt are set on the live action.
            foreach (JormRunningAction running in scheduler.Running)
            {
                if (running.Definition.Id == definition.Id)
                {
                    fightAction = running;
                    break;
                }
            }
            fightTarget = player;
            if (damage > 0f)
                MarkAttackAttention(player, now, definition.Id);
            // On a remote controller, zone, head and tail attacks are marked as localized motion.
            if (JormungandrNetworkSession.RemoteController &&
                (definition.Id.StartsWith("Fight_Zone_", StringComparison.Ordinal) ||
                 definition.Resources == JormBodyResource.Head || definition.Resources == JormBodyResource.Tail))
                fightAction.LocalizedMotion = true;
            zoneAttack = -1;
            // Tracks which body part pressed last. previousPressure keeps the earlier part only if
            // it pressed within 42 s; for example, head at 100 then tail at 130 gives previous
            // Head, and a third attack at 180 resets previous to default.
            if (damage > 0f && definition.Resources != JormBodyResource.WholeBody)
            {
                previousPressure = now - lastPressureAt <= 42d ? recentPressure : default(JormBodyResource);
                recentPressure = definition.Resources;
                lastPressureAt = now;
            }
            ResetLegacyAttack();
            JormTarget tags = boss.Targeting.Classify(player);
            attackStartedOnBoss = damage > 0f && JormTargetRules.OnBoss(tags);
            attackDismounted = false;

            // For roll and slam, the refuge side is the sign of the rider's lateral offset, with 0
            // counting as +1; the roll also spins toward that side.
            if (definition.Id == FightRollSpec.Id || definition.Id == FightSlamSpec.Id)
            {
                float lateral = 0f;
                if (boss.RiderDebug?.TryReadRider(player, out _, out lateral) ?? false)
                {
                    slamRefugeSide = lateral >= 0f ? 1 : -1;
                    if (definition.Id == FightRollSpec.Id)
                        fightAction.RollDirection = slamRefugeSide;
                }
            }
            if (definition.Id == FightWaveSpec.Id)
            {
                // A wave is reversed only at tier 3 or higher and only when nextWaveReversed is
                // set, and each wave flips the flag. Below tier 3 ReverseWave stays false, so the
                // flag always ends up true.
                fightAction.ReverseWave = AttackTier >= 3 && nextWaveReversed;
                nextWaveReversed = !fightAction.ReverseWave;
            }
            if (definition.Id == HeadPoison)
                headPoisonPreview = false;
            fightDamage = damage;
            JormungandrAudio.Telegraph(definition.Id, definition.Resources, boss);
            fightFired = biteLocked = false;
            swimBiteWarningAt = double.NaN;
            if (definition.Id == HeadPoison)
                poisonFieldWarningAt = double.NaN;
            rageVolleyShots = 0;
            // flankSign is +1 for the head butt. For the flank strike it takes the side of the
            // surface normal at 45 on which the player stands, and it keeps its old value if
            // Surface fails.
            if (definition.Id == "Head_Kopfstoss")
                flankSign = 1f;
            if (definition.Id == "Body_Flankenschlag" &&
                boss.Surface(45f, 0f, out Vector3 flankPoint, out Vector3 flankNormal))
                flankSign = Vector3.Dot(player.transform.position - flankPoint, flankNormal) < 0f ? -1f : 1f;
            // Only damaging attacks push the offense timer, to the action's end plus the tier- and
            // tag-based recovery.
            if (damage > 0f)
                nextOffense = fightAction.EndAt + JormTargetRules.OffenseRecovery(AttackTier, Rage, tags);
            if (definition.Id == FightRollSpec.Id)
                nextRoll = now + 85d;
            // After any rider attack, rider attacks are locked until 8 s past this action's end,
            // and the roll alone also waits 85 s.
            if (definition.Id == FightRollSpec.Id || definition.Id == FightWaveSpec.Id ||
                definition.Id == FightSlamSpec.Id)
            {
                lastRiderAttack = definition.Id;
                nextBodyAttack = fightAction.EndAt + 8d;
            }

            // The first matching test wins. For example, a damaging tail attack that is not the
            // roll, wave, slam, poison or flank strike gets the tail hint, and attacks that match
            // nothing get no announcement.
            string hint =
                definition.Id == FightRollSpec.Id ? "Fassrolle · Seitlich ins Wasser abspringen" :
                definition.Id == FightWaveSpec.Id ? (fightAction.ReverseWave
                    ? "Rückenwelle vom Schwanz · Seitlich ausweichen"
                    : "Rückenwelle vom Kopf · Seitlich ausweichen") :
                definition.Id == FightSlamSpec.Id ? "Bodyslam · Zur blauen Rückenkante" :
                definition.Id == HeadPoison ? "Kopfgift · Kopf verlassen" :
                definition.Id == FightFlankSpec.Id ? "Flankenschlag · Abstand halten" :
                definition.Resources == JormBodyResource.Tail && damage > 0f ? "Schwanzangriff · Abstand halten" :
                definition.Id == RageBurst.Id ? "Kopfdurchbruch · Abstand halten" :
                definition.Id == RageSnap.Id || definition.Id == "Head_Kopfstoss" ? "Kopfangriff · Ausweichen" :
                definition.Id == RageGift ? "Giftregen · Grüne Felder meiden" :
                null;
            if (hint != null)
                Announce(hint, now + definition.Windup + 1d);
            JormungandrDiagnostics.Event("FIGHT_START",
                "phase=P" + Mood + " id=" + definition.Id + " damage=" + damage);
            return true;
        }

        bool StartFightDive() => StartFightDive(out _);

        /// <summary>
        /// Needs the heavy dive stance to be ready and Dive.Start to succeed; only then does it
        /// mark the fight dive, configure the dive for the current tier, begin the heavy cooldown,
        /// and flag the focus player.
        /// </summary>
        bool StartFightDive(out string reason)
        {
            if (!HeavyReady(JormHeavyStance.Dive))
            {
                reason = "Dive-Haltungs-Cooldown";
                return false;
            }
            if (!Dive.Start(false, out reason, false)) return false;
            fightDive = lastStanceWasDive = true;
            stanceMood = AttackTier;
            Dive.ConfigureFight(AttackTier);
            JormungandrDiagnostics.Event("FIGHT_STANCE", "kind=Dive phase=P" + Mood);
            BeginHeavy(JormHeavyStance.Dive);
            MarkAttackAttention(FocusPlayer, JormungandrCombatClock.Now, "dive_stance");
            return true;
        }

        /// <summary>
        /// True for 6 s after a ring released through the escape gap, while the fight is still
        /// engaged.
        /// </summary>
        internal bool RingEscapeOpening =>
            state == JormCombatState.Engaged && shipRing && shipRingEscaped &&
            JormungandrCombatClock.Now < shipRingReleaseAt + 6d;

        /// <summary>
        /// Zeroing all three timestamps sends UpdateRingBite back to its bait stage; ringBiteUsed
        /// stays set here, so a cleared bite is not re-baited.
        /// </summary>
        void ClearRingBite()
        {
            ringBiteBaitAt = ringBiteWarningAt = ringBiteImpactAt = 0d;
            bodyEffects.HideSkill(22);
            bodyEffects.HideSpiralBow();
        }

        // Player movement happens before the physics boss update. The ordinary
        // ring therefore sees the current true flank position, so an immediate
        // start would be lethal. Bait the flank, expose the real line for 3.2 s,
        // then initialize and commit the impact line in a later boss frame.
        bool UpdateRingBite(double now)
        {
            // Runs in three stages (bait, locked warning line, impact) and returns true while it
            // owns the tick. It needs a held, unreleased ring that allows the bite.
            if (!shipRing || shipRingReleased || !ThreatHolding || !ringBiteEligible) return false;
            Player player = FocusPlayer;
            if (!IsEncounterPlayer(player))
            {
                ClearRingBite();
                return false;
            }

            if (ringBiteBaitAt <= 0d)
            {
                // Baiting needs the bite unused, 1.4 s past the gap watch, no busy threat, and
                // enough coil hold time left for a 7.5-second skill.
                if (ringBiteUsed || now < shipRingGapWatch + 1.4 || Threat.Busy ||
                    !JormTargetRules.CanFitStanceSkill(now, 7.5, coilHoldEnds))
                    return false;
                JormTarget tags = boss.Targeting.Classify(player);
                // The bite is only baited against a player on a boat or in the water.
                if ((tags & (JormTarget.OnBoat | JormTarget.InWater)) == 0) return false;
                ringBiteUsed = true;
                ringBiteBaitAt = now;
                Announce("Spiralbiss · Vor die blaue Flankenschuppe locken", now + 4d);
            }

            if (ringBiteWarningAt <= 0d)
            {
                // Baiting lasts 3.5 s before the line is locked.
                if (now < ringBiteBaitAt + 3.5) return true;
                ringBiteOrigin = boss.Point(0f);
                // The origin is the boss point raised to 2 m above sea level, and the heading is
                // the flattened direction to the player.
                ringBiteOrigin.y = boss.SeaLevel + 2f;
                Vector3 unwrapped = Vector3.ProjectOnPlane(
                    player.transform.position - ringBiteOrigin, Vector3.up);
                // A player within 2 m horizontally (4 is 2 squared) has no usable heading, so the
                // bite is cancelled.
                if (unwrapped.sqrMagnitude < 4f)
                {
                    ClearRingBite();
                    return true;
                }
                ringBiteHeading = unwrapped.normalized;
                // Twice the ring radius plus 12, clamped to 65..160: radius 30 gives 72, radius 10
                // gives 32 raised to 65, and radius 80 gives 172 cut to 160.
                ringBiteLength = Mathf.Clamp(shipRingRadius * 2f + 12f, 65f, 160f);
                if (!boss.CanPlaceShipRush(ringBiteOrigin, ringBiteHeading, ringBiteLength))
                {
                    ClearRingBite();
                    Announce("Spiralbiss · Jörmungandr bricht ab", now + 2d);
                    return true;
                }
                ringBiteWarningAt = now;
                ringBiteImpactAt = now + 3.2;
                AnnounceUrgent("Spiralbiss · Jetzt aus der Linie", ringBiteImpactAt);
                JormungandrDiagnostics.Event("FIGHT_RING_BITE_LOCK",
                    "origin=" + ringBiteOrigin + " flankAligned=" + RingBiteCanHitFlank());
            }

            // Recomputed every frame because it also refreshes shipRingBreakPoint.
            bool flankAligned = RingBiteCanHitFlank();
            // When the flank is in line, the lane is cut at the break point's distance along the
            // heading, clamped to 0..ringBiteLength; otherwise it shows full length.
            float shownLength = flankAligned
                ? Mathf.Clamp(Vector3.Dot(shipRingBreakPoint - ringBiteOrigin, ringBiteHeading), 0f,
                    ringBiteLength)
                : ringBiteLength;
            if (now < ringBiteImpactAt)
            {
                // The same marker continues after its origin passes the mouth:
                // its physical tail stays visible until the full line has opened.
                bodyEffects.MoveBiteLane(ringBiteOrigin, ringBiteHeading, shownLength, 22, 13f);
                return true;
            }

            // Impact frame: the water breaks and damage applies only if the shown lane can still
            // be placed, and the hit point moves to the break point when the flank is struck.
            Vector3 hit = ringBiteOrigin + ringBiteHeading * shownLength;
            bool validPool = boss.CanPlaceShipRush(ringBiteOrigin, ringBiteHeading, shownLength);
            bool scaleContact = validPool && flankAligned;
            if (scaleContact) hit = shipRingBreakPoint;
            Vector3 delta = player.transform.position - ringBiteOrigin;
            bool playerHit = validPool && InAttackLane(delta, ringBiteHeading, shownLength);
            if (validPool)
                bodyEffects.BreakWater(hit, ringBiteHeading, boss.SeaLevel,
                    JormungandrDiveEffects.WaterMotion.SpiralImpact, now);
            if (playerHit)
                FightHit(player, hit, 36 + stanceMood * 2, "Fight_Spiralbiss",
                    ringBiteWarningAt, false, false, "Spirallinie");
            ClearRingBite();
            JormungandrDiagnostics.Event("FIGHT_RING_BITE_RESULT",
                "selfHit=" + scaleContact + " playerInLane=" + playerHit + " valid=" + validPool);
            // A self-hit releases the ring as "self_bite", which ReleaseShipRing counts as
            // cracked.
            if (scaleContact)
                ReleaseShipRing(now, "self_bite");
            return true;
        }

        /// <summary>
        /// Also writes shipRingBreakPoint (the surface point at 59), which the bite lane and
        /// TryOpenRingFromHit both read. The offset is split into a distance along the heading and
        /// a sideways part on Cross(up, heading).
        /// </summary>
        bool RingBiteCanHitFlank()
        {
            if (!boss.Surface(59f, 0f, out shipRingBreakPoint, out _)) return false;
            Vector3 offset = shipRingBreakPoint - ringBiteOrigin;
            return JormTargetRules.RingBiteHitsFlank(
                Vector3.Dot(offset, ringBiteHeading),
                Vector3.Dot(offset, Vector3.Cross(Vector3.up, ringBiteHeading)),
                ringBiteLength);
        }

        /// <summary>
        /// Zero pincerAt marks the pincer as idle for UpdatePincer and ApplyPincerPose; pincerUsed
        /// is left set.
        /// </summary>
        void ClearPincer()
        {
            pincerAt = 0d;
            bodyEffects.HideSkill(16);
            bodyEffects.HideSkill(17); bodyEffects.HideSkill(18);
        }

        // Head and tail are two separate visible signed areas. They cross to
        // opposite sides, so the bow lane and stern lane provide a safe entry;
        // the final hit is an early bite plus an even sweep of the far circle.
        bool UpdatePincer(double now)
        {
            // Returns true while the pincer runs, a 7.6-second sequence of warning circles, a head
            // impact, and then a tail impact.
            if (!shipRing || shipRingReleased || !ThreatHolding) return false;
            Player player = FocusPlayer;
            if (pincerAt <= 0d)
            {
                // Starts only once per ring, at stance mood 3 or higher, against an encounter
                // player on a boat, when the threat is not busy, the hold fits 7.6 s, and 1.4 s
                // have passed since the gap watch.
                if (pincerUsed || stanceMood < 3 || !IsEncounterPlayer(player) ||
                    (boss.Targeting.Classify(player) & JormTarget.OnBoat) == 0 || Threat.Busy ||
                    !JormTargetRules.CanFitStanceSkill(now, 7.6, coilHoldEnds) || now < shipRingGapWatch + 1.4)
                    return false;
                Vector3 offsetAxis = Vector3.Cross(Vector3.up, shipRingExit).normalized;
                Vector3 toPlayer = player.transform.position;
                // The anchor is the player's position projected onto the exit axis through the
                // ring center, clamped to 16 m behind and 38 m ahead.
                Vector3 anchor = shipRingCenter + shipRingExit *
                    Mathf.Clamp(Vector3.Dot(toPlayer - shipRingCenter, shipRingExit), -16f, 38f);
                // side is the sign of the boss's offset from the anchor, so the bow circle sits 12
                // m ahead on the boss's side and the stern circle 12 m behind on the opposite
                // side.
                float side = Vector3.Dot(boss.Point(0f) - anchor, offsetAxis) >= 0f ? 1f : -1f;
                pincerBow = anchor + shipRingExit * 12f + offsetAxis * (PincerLateralOffset * side);
                pincerStern = anchor - shipRingExit * 12f - offsetAxis * (PincerLateralOffset * side);
                pincerBow.y = pincerStern.y = boss.SeaLevel;
                // All placement checks run before any pincer state is written, so a rejected
                // layout leaves the pincer idle.
                if (!JormTargetRules.PincerCirclesLeaveLane(
                        PincerLateralOffset, PincerTailRadius, 13f) ||
                    !boss.CanPlaceThreatPool(pincerBow) || !boss.CanPlaceThreatPool(pincerStern))
                    return false;
                pincerAt = now;
                pincerUsed = true;
                // Infinity lets the Math.Min calls below record the first frame each warning
                // circle was actually shown.
                pincerHeadWarningAt = pincerTailWarningAt = double.PositiveInfinity;
                pincerTailScaleVisible = false;
                pincerHeadHit = pincerTailHit = pincerTailStopped = false;
                Announce("Kopf und Schwanz · Zwischen den Kreisen bleiben", now + 5d);
                JormungandrDiagnostics.Event("FIGHT_PINCER_START",
                    "head=" + pincerBow + " tail=" + pincerStern);
            }

            double age = now - pincerAt;
            if (age < 7.6 && !pincerHeadHit)
            {
                pincerHeadWarningAt = Math.Min(now, pincerHeadWarningAt);
                bodyEffects.MoveSkill(16, pincerBow - Vector3.up, PincerHeadRadius,
                    new Color(1f, .52f, .14f));
            }
            if (age < 7.6 && !pincerTailHit && !pincerTailStopped)
            {
                pincerTailWarningAt = Math.Min(now, pincerTailWarningAt);
                bodyEffects.MoveSkill(17, pincerStern - Vector3.up, PincerTailRadius,
                    new Color(1f, .24f, .12f));
                // The stern's own scale marker crosses through the mirrored
                // tail pattern: it stays visible while Jörmungandr climbs
                // behind the player, then rejects a settled bottom shot.
                pincerTailScaleVisible = boss.Surface(77f, 0f, out pincerTailScale, out _);
                if (pincerTailScaleVisible)
                    bodyEffects.MoveSkill(18, pincerTailScale - Vector3.up * 2.4f, 4f,
                        new Color(0.22f, 0.84f, 1f));
                else
                    bodyEffects.HideSkill(18);
            }

            // The head strikes once the time from JormTargetRules.EarliestImpact, with the 3.1 s
            // mark, the head's first warning frame and 1.2, has been reached; it hides the head
            // circle and damages the bow circle.
            if (age < 7.6 && !pincerHeadHit && now >= JormTargetRules.EarliestImpact(
                    pincerAt + 3.1, pincerHeadWarningAt, 1.2))
            {
                pincerHeadHit = true; pincerHeadImpactAt = now;
                bodyEffects.HideSkill(16);
                bodyEffects.BreakWater(pincerBow, shipRingExit, boss.SeaLevel,
                    JormungandrDiveEffects.WaterMotion.PincerJet, now);
                DamageAt(pincerBow, PincerHeadRadius, 35f, "Fight_Kopf_und_Schwanz_Kopf",
                    pincerHeadWarningAt, 9f);
            }
            // The tail waits for the head hit and for the later of the 5.2 s mark and 0.85 s after
            // the head impact, passed to EarliestImpact with the tail's warning time.
            if (age < 7.6 && pincerHeadHit && !pincerTailHit && now >= JormTargetRules.EarliestImpact(
                    Math.Max(pincerAt + 5.2, pincerHeadImpactAt + 0.85), pincerTailWarningAt, 1.2))
            {
                pincerTailHit = true;
                bodyEffects.HideSkill(17);
                bodyEffects.HideSkill(18);
                if (!pincerTailStopped)
                {
                    Vector3 swingAxis = Vector3.ProjectOnPlane(
                        pincerStern - boss.Point(81f), Vector3.up);
                    // When the stern is within 1 m horizontally of the boss point at 81, the sweep
                    // axis falls back to the stern-to-bow line.
                    if (swingAxis.sqrMagnitude < 1f) swingAxis = pincerStern - pincerBow;
                    bodyEffects.BreakWater(pincerStern, swingAxis, boss.SeaLevel,
                        JormungandrDiveEffects.WaterMotion.PincerSweep, now);
                    DamageAt(pincerStern, PincerTailRadius, 38f,
                        "Fight_Kopf_und_Schwanz_Schwanz", pincerTailWarningAt, 9f);
                }
            }
            // After 7.6 s the pincer is cleared and the ring releases as "pincer_end", which
            // counts as neither escaped nor cracked.
            if (age < 7.6) return true;
            ClearPincer();
            ReleaseShipRing(now, "pincer_end");
            return true;
        }

        // Pose only, never damage: the active action and hit pool remain the
        // server-side collision authority while the visible coils cross.
        void ApplyPincerPose(Vector3 at, int bone, double now, ref ValheimVector3 goal)
        {
            // Only adds an offset to the bone's goal; it deals no damage and does nothing while
            // the pincer is idle.
            if (pincerAt <= 0d) return;
            double age = now - pincerAt;
            // Each weight is Smooth of a rising ramp times one minus a later ramp. The head weight
            // starts at 2.4 s and fades from 3.1 s; the tail weight starts at 4.4 s and fades from
            // 5.2 s, and is zero once the tail is stopped.
            float open = (float)(JormungandrTestMotion.Smooth((age - 2.4) / .7) *
                (1d - JormungandrTestMotion.Smooth((age - 3.1) / 1.3)));
            float tailOpen = pincerTailStopped ? 0f :
                (float)(JormungandrTestMotion.Smooth((age - 4.4) / .8) *
                (1d - JormungandrTestMotion.Smooth((age - 5.2) / 1.4)));
            // The head pull is at most 22 m and fades over the first 17 bones. The tail pull is at
            // most PassingWaveHalfWidth and grows over the bones from 65 onward, so the middle of
            // the body barely moves.
            Vector3 push =
                Vector3.ClampMagnitude(pincerBow - at, 22f) * open *
                    (1f - (float)JormungandrTestMotion.Smooth(bone / 17.0)) +
                Vector3.ClampMagnitude(pincerStern - at, PassingWaveHalfWidth) * tailOpen *
                    (float)JormungandrTestMotion.Smooth((bone - 65) / 16.0);
            goal += new ValheimVector3(push.x, push.y, push.z);
        }

        // A true coil needs enough free water inside the arena to finish its
        // ordinary spiral and settle again before the normal boss update takes
        // back over. The circle is cast from the player's current wake so both
        // a flank and the free ocean beside the boat can represent the safe gap.
        bool TryPrepareShipRing()
        {
            // Requires tier 3 or higher, an encounter player on a boat, and a horizontal distance
            // from the saved head position within 170 m (28900 is 170 squared).
            Player player = FocusPlayer;
            if (AttackTier < 3 || !IsEncounterPlayer(player) ||
                (boss.Targeting.Classify(player) & JormTarget.OnBoat) == 0)
                return false;
            Vector3 center = player.transform.position; center.y = boss.SeaLevel - 1.2f;
            if (Vector3.ProjectOnPlane(center - boss.SavedHeadPosition, Vector3.up).sqrMagnitude >
                28900f)
                return false;
            // The exit follows the player's flattened facing; a nearly vertical facing leaves
            // almost no horizontal part, so the boss's saved head direction is used instead.
            Vector3 exit = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
            if (exit.sqrMagnitude < 0.01f) exit = boss.SavedHeadForward;
            // Prefer the clockwise ring, then try the opposite direction.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                bool clockwise = attempt == 0;
                // The ring fields are written only when CheckShipRing accepts a direction; if both
                // directions fail, the method returns false and the fields keep their old values.
                if (!boss.CheckShipRing(center, exit, clockwise, out float radius)) continue;
                shipRingCenter = center;
                shipRingExit = exit;
                shipRingRadius = radius;
                shipRingClockwise = clockwise;
                return true;
            }
            return false;
        }

        void ReleaseShipRing(double now, string reason)
        {
            // Guards against a second release and against rings without an active coil.
            if (!shipRing || shipRingReleased || fightCoil == null) return;
            shipRingReleased = coilEnding = true;
            ClearPincer(); ClearRingBite();
            shipRingReleaseAt = now;
            Threat.Cancel();
            // The reason string sets the outcome: "escaped_gap" marks the ring escaped and uses 17
            // for FinishHold instead of 13, and "scale_hit" or "self_bite" mark it cracked; these
            // flags choose the announcement.
            shipRingEscaped = reason == "escaped_gap";
            shipRingCracked = reason == "scale_hit" || reason == "self_bite";
            fightCoil.FinishHold(now, shipRingEscaped ? 17 : 13, true);
            bodyEffects.HideSkill(9);
            bodyEffects.HideSkill(10);
            bodyEffects.HideSkill(12);
            Announce(shipRingCracked ? "Drohspirale · Die getroffene Flanke sackt ab" :
                shipRingEscaped ? "Drohspirale · Aus der Lücke angreifen" :
                "Drohspirale · Ring öffnet sich", now + 3.5);
            JormungandrDiagnostics.Event("FIGHT_SHIP_RING_RELEASE", "reason=" + reason);
        }

        // A body rider's hit near the breaking scale opens the ring.
        internal void TryOpenRingFromHit(Player player, int bone, Vector3 point)
        {
            // Only a body rider's hit on bones 48 to 70 within 10 m of the break point (100 is 10
            // squared) opens a held ring.
            if (!shipRing || shipRingReleased || !ThreatHolding || bone < 48 || bone > 70 ||
                boss.RiderDebug?.IsBodyRider(player) != true ||
                (point - shipRingBreakPoint).sqrMagnitude > 100f)
                return;
            ReleaseShipRing(JormungandrCombatClock.Now, "scale_hit");
        }
    }
}
