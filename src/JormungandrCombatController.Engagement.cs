/*
 * Runs the authoritative engagement loop for the serpent fight and the rules it depends on. Update
 * calls Refresh on the authoritative side, while replicas only tick feeding. Refresh advances the
 * timed systems, derives the combat state from CurrentState and, when roaming or engaged, drives
 * fight, crest, finale and post-breach gate updates in a fixed order. Breach recovery either opens
 * the two-crest barrier or picks a finale branch. The barrier keeps its state in postBreachGate
 * and queuedCrestHealth. Stagger builds up per health phase, and its state is saved as a
 * "~STAGGER=spent,phase,damage" suffix on a save string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrCombatController : MonoBehaviour
    {
        internal bool IsCrestSupport(Collider collider)
        {
            // A null collider never matches, and a missing crest side is skipped by the
            // null-conditional rather than compared.
            return collider != null && (collider == rightCrest?.SolidContact
                || collider == leftCrest?.SolidContact);
        }

        // Stopping a committed crest removes its reusable support collider.
        internal void DisableCrestSupports()
        {
            // Each side is disabled on its own, so a missing right crest does not stop the left
            // one.
            rightCrest?.DisableSolidContact();
            leftCrest?.DisableSolidContact();
        }

        /// <summary>
        /// Runs last in every roaming or engaged Refresh and does nothing unless the gate is open
        /// and AlignCrest succeeds. Queued health is applied before anything else. If either side
        /// fails to restore, the queue is kept and retried on the next tick, and neither the broken
        /// check nor poison runs until both sides succeed.
        /// </summary>
        private void UpdatePostBreachGate(double now)
        {
            if (!postBreachGate || !AlignCrest()) return;
            if (queuedCrestHealth.HasValue)
            {
                var h = queuedCrestHealth.Value;
                // The || short-circuits, so a failed right side skips the left side on this tick.
                // Both must succeed in the same tick before the queue is cleared.
                if (!RestoreCrestSide(rightCrest, now, h.Item1)
                    || !RestoreCrestSide(leftCrest, now, h.Item2)) return;
                queuedCrestHealth = null;
            }
            // Both sides confirmed broken runs the barrier-end path. rightCrest is passed only
            // because OnFinaleCrestBroken needs some crest for its horn check and queue update.
            if (rightCrest?.ConfirmedBroken == true && leftCrest?.ConfirmedBroken == true)
            {
                JormungandrDiagnostics.Event("ACHTZAEHNE_BARRIER_RECOVERY", "source=both_confirmed_broken");
                OnFinaleCrestBroken(rightCrest);
            }
            else { TickCrestPoison(rightCrest); TickCrestPoison(leftCrest); }
        }

        // Restores a pending hit or a finale checkpoint; a side without health is shown broken.
        private static bool RestoreCrestSide(JormungandrFinaleCrest crest, double now, float health)
        {
            // A crest that is already active counts as restored without calling Activate again.
            // Zero or negative health hides the side as broken and still reports success, so a
            // queued (1000, 0) activates the right side and hides the left.
            if (health > 0f) return crest.Active || crest.Activate(now, health);
            crest.HideBroken();
            return true;
        }

        // Recurring crest poison.
        private void TickCrestPoison(JormungandrFinaleCrest crest)
        {
            // The double combat clock is narrowed to float for PoisonDue.
            if (!crest.PoisonDue((float)JormungandrCombatClock.Now)) return;
            Vector3 point = crest.transform.position;
            foreach (var player in Player.GetAllPlayers())
            {
                // Comparing squared distance against 121 selects players within 11 units of the
                // crest without a square root. The crest's own position is passed as the hit's
                // source point.
                if (player != null && (player.transform.position - point).sqrMagnitude <= 121f)
                    FightHit(player, point, 7f, "Fight_Achtzaehne_Giftstachel", crest.OpenedAt, true, false, "Giftnebel/" + crest.SideLabel);
            }
        }

        // Crest broken.
        internal void OnFinaleCrestBroken(JormungandrFinaleCrest crest)
        {
            // The hatred horn is cancelled even when the gate is closed, because this check runs
            // before the gate test.
            if (boss.Emotes.SeaHatred && hatredHorn == crest)
            {
                hatredHornPending = false;
                hatredEffects.Clear();
            }
            if (!postBreachGate) return;
            if (queuedCrestHealth.HasValue)
            {
                var h = queuedCrestHealth.Value;
                // A break that arrives before the queued health is applied zeroes that side of the
                // queue. RestoreCrestSide then hides it instead of reviving it, so (1000, 1000)
                // with the left side breaking becomes (1000, 0).
                queuedCrestHealth = crest == rightCrest ? (0f, h.Item2) : (h.Item1, 0f);
            }
            var complete = CoopFinaleCrestHealth;
            // If either side of the co-op crest health is still positive, the barrier stands.
            // Progress is only saved, except in hatred debug action 2, and the gate stays open.
            if (complete.HasValue && (complete.Value.Item1 > 0f || complete.Value.Item2 > 0f))
            {
                if (hatredDebugAction != 2) Plugin.Instance?.SaveResourceProgress(boss);
                return;
            }
            // Debug action 2 ends through CompleteHatredDebug instead of marking Achtzaehne
            // complete.
            if (hatredDebugAction == 2)
            {
                CompleteHatredDebug(true);
                return;
            }
            // Closing the gate and dropping the queue stops UpdatePostBreachGate from running its
            // crest logic again.
            postBreachGate = false;
            queuedCrestHealth = null;
            boss.SharedHealth.CompleteAchtzaehne();
            if (boss.Emotes.SeaHatred) boss.Emotes.HatredRounds = boss.SharedHealth.HatredRounds;
            // The hatred sequence is aligned after the rounds are copied, so in SeaHatred mode it
            // uses the count taken from shared health.
            hatredSequence.Align(boss.Emotes.HatredRounds);
            // The next rage breach becomes due immediately once the barrier ends; in the normal
            // fight it is armed here, and its recovery opens the finale branch.
            if (!boss.Emotes.SeaHatred) RageSpecialPending = true;
            nextRageBreach = JormungandrCombatClock.Now;
            // Completion has its own save call, separate from the resource-progress save used
            // while the barrier stands.
            Plugin.Instance?.SaveAchtzaehneCompletion(boss);
            JormungandrDiagnostics.Event("ACHTZAEHNE_BARRIER_END", "source=both_crests remainingHp=" + boss.SharedHealth.Current);
        }

        // Retry or re-arm any interrupted arena attack.
        internal void RetryArenaBreaches(double now, double returnSeconds)
        {
            // Only a forced Achtzaehne outside the barrier re-arms the rage special. The breach
            // time is set outright, while the hatred retry and offense times can only move later.
            // With now 100 and returnSeconds 8, all three become at least 111.
            if (ForcedAchtzaehne && !postBreachGate) RageSpecialPending = true;
            nextRageBreach = now + returnSeconds + 3d;
            hatredSpecialRetry = Math.Max(hatredSpecialRetry, now + returnSeconds + 3d);
            nextOffense = Math.Max(nextOffense, now + returnSeconds + 3d);
        }
        internal void RecoverAfterBreaches(double now, UnityEngine.Vector3 approach, bool? scenarioFolded = null)
        {
            // The debug flag is used up once. When nothing forces or awaits Achtzaehne, the route
            // simply resumes with no barrier or finale setup.
            if (debugNormalBreaches)
            {
                debugNormalBreaches = false;
                if (!ForcedAchtzaehne && !RageSpecialPending)
                {
                    JormungandrDiagnostics.Event("F6_REAL_ATTACK_COMPLETE", "id=Fight_Achtzaehne hpProgress=false");
                    JormungandrDiagnostics.Event("ACHTZAEHNE_DEBUG_RECOVERY", "mode=resume_route shift=" + approach);
                    return;
                }
            }
            // Without a scenario override, a finished hatred breach sequence handles the recovery
            // itself.
            if (scenarioFolded == null && HatredBreachesFinished(now)) return;
            if (scenarioFolded == null)
            {
                RageSpecialPending = false;
                // The barrier opens only if Achtzaehne is not yet complete. In that case both
                // crests are queued at 1000, one gate update runs at once, and offense and
                // decision become due now before returning without any finale setup.
                postBreachGate = !boss.SharedHealth.AchtzaehneCompleted;
                if (postBreachGate)
                {
                    if (boss.Emotes.SeaHatred) { rightCrest?.RearmHatred(); leftCrest?.RearmHatred(); }
                    queuedCrestHealth = (1000f, 1000f);
                    UpdatePostBreachGate(now);
                    Plugin.Instance?.SaveResourceProgress(boss);
                    nextOffense = nextDecision = now;
                    return;
                }
            }
            lastBreachShift = approach;
            finalePoseAt = now;
            // A scenario value overrides the choice. Otherwise FinaleBuckles, fed with
            // deepWoundCount, picks the buckled flank (folded) or the last bite.
            foldedFinale = scenarioFolded ?? JormTargetRules.FinaleBuckles(deepWoundCount);
            foldedBoardOffered = false;
            // Folded uses fixed windows: head opening at 22 s and breach opening at 19 s, with no
            // bite time. Last bite uses StaggerHold for both the breach opening and the bite time.
            // With now 200 and folded, the openings end at 219 and 222, the fade starts at 223 and
            // the return window ends at 229.
            foldedHeadOpeningUntil = foldedFinale ? now + 22d : 0d;
            lastBreachOpeningUntil = foldedFinale ? now + 19d : now + StaggerHold;
            lastBiteAt = foldedFinale ? 0d : now + StaggerHold;
            lastBiteOpeningUntil = lastBiteThrowAt = lastBiteWarnedAt = 0d;
            lastBiteResolved = false;
            lastBreachFadeAt = now + 23d;
            lastBreachReturnUntil = now + 29d;
            // Offense and head hazards are pushed back to these window ends and are never pulled
            // earlier.
            nextOffense = Math.Max(nextOffense, lastBreachReturnUntil);
            nextHeadHazard = Math.Max(nextHeadHazard, lastBreachOpeningUntil);
            crestBreakUntil = 0d;
            nextCrestBreak = 0d;
            // Only the last-bite branch opens a boarding window, for the focus player and lasting
            // StaggerHold.
            if (!foldedFinale) OpenBoardingWindow(FocusPlayer, now, "achtzaehne_end", true, StaggerHold, false, 0f, 0, false);
            Announce(foldedFinale ? "Achtzähne · Die beschädigte Flanke gibt nach" : "Achtzähne · Jörmungandr bäumt sich zum letzten Biss auf", now + 6d);
            JormungandrDiagnostics.Event("FIGHT_FINALE_BRANCH", "branch=" + (foldedFinale ? "buckled_flank" : "last_bite")
                + " woundWindows=" + deepWoundCount + " scenario=" + scenarioFolded.HasValue);
        }

        internal void OpenWaterRescue(Player player)
        {
            // Null players and non-encounter players are ignored. Anyone else gets a 14-second
            // boarding window tagged water_rescue.
            if (player == null || !IsEncounterPlayer(player)) return;
            OpenBoardingWindow(player, JormungandrCombatClock.Now, "water_rescue", true, 14d, false, 0f, 0, false);
        }

        internal Player SteeringTarget
        {
            get
            {
                // Returns the focus player only when nothing else owns the body's motion. In a
                // scenario, steering is allowed only after it has started, in Return or Recontact,
                // with no returning player and no debug menu open.
                var player = FocusPlayer;
                if (ScenarioActive)
                {
                    if (!scenarioStarted || JormungandrCombatDebugMenu.IsOpen || returningPlayer != null
                        || (scenario != FightScenario.Return && scenario != FightScenario.Recontact) || !IsEncounterPlayer(player))
                        return null;
                    return player;
                }
                // && binds tighter than ||, so a pending rage special blocks steering only while
                // no return is awaited. Any other busy flag, or a non-encounter focus player,
                // yields null.
                if (state != JormCombatState.Engaged || !AutomaticFight || StaggerActive || transitAttack != TransitAttack.None
                    || HatredBusy || riseAction != null || fightCoil != null || Dive.Present
                    || AchtzaehneActive || JormungandrCombatDebugMenu.IsOpen
                    || boss.RiderDebug?.IsRiding == true
                    || RageSpecialPending && !awaitingReturn
                    || BoardingWindowActive || CommittedApproach || fightAction != null || !IsEncounterPlayer(player)) return null;
                return player;
            }
        }

        // Ranged weapons are bows, crossbows and both magic schools.
        internal static bool HasRangedWeapon(Player player)
        {
            // A null player or a missing weapon yields a null skill, which matches none of the
            // four types, so the result is false.
            var skill = player?.GetCurrentWeapon()?.m_shared?.m_skillType;
            return skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows
                || skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic;
        }

        // Ranged-only party pace.
        internal float RangedCruiseScale
        {
            get
            {
                // Any running attack, posture, scenario, dive or riding returns normal pace (1),
                // and the cached ranged flag is not refreshed.
                if (state != JormCombatState.Engaged || !AutomaticFight || ScenarioActive
                    || PausePatrol || Dive.Present || AchtzaehneActive || HatredBusy || CommittedApproach
                    || transitAttack != TransitAttack.None || fightAction != null || fightCoil != null
                    || Threat.Busy || scheduler.Running.Count != 0 || RollSettling || awaitingReturn
                    || spitArrives >= 0d || RageSpecialPending || PostureName != "Keine"
                    || (boss.RiderDebug?.IsRiding ?? false)) return 1f;
                // Character tags are polled sparsely rather than in every frame's test.
                if (Time.time >= nextRangedPaceCheck)
                {
                    // The scan runs at most every 0.75 s of Unity time, and between scans the
                    // cached rangedOnlyParty value is reused.
                    nextRangedPaceCheck = Time.time + 0.75f;
                    bool any = false, allRanged = true;
                    foreach (var player in Player.GetAllPlayers())
                    {
                        if (!IsEncounterPlayer(player)) continue;
                        any = true;
                        var kind = boss.Targeting.Classify(player);
                        // The local player is judged by the weapon in hand. A remote player counts
                        // as ranged only if co-op tags exist and contain "weapon_ranged,", so a
                        // remote player without tags ends the scan as not ranged.
                        bool ranged = player == Player.m_localPlayer
                            ? HasRangedWeapon(player)
                            : JormungandrCoopRuntime.RemoteTags(player, out string tags) && tags.Contains("weapon_ranged,");
                        // One player on the head, body or tail, climbing, or not ranged is enough
                        // to clear allRanged, and the loop stops there.
                        if ((kind & (JormTarget.OnHead | JormTarget.OnBody | JormTarget.Climbing | JormTarget.OnTail)) != 0 || !ranged)
                        {
                            allRanged = false;
                            break;
                        }
                    }
                    // The party needs at least one encounter player, so an empty arena keeps the
                    // pace at 1. The event is logged only when the result changes.
                    bool rangedOnly = any && allRanged;
                    if (rangedOnly != rangedOnlyParty)
                        JormungandrDiagnostics.Event("RANGED_PARTY_PACE", "allRanged=" + rangedOnly
                            + " factor=" + (rangedOnly ? 0.78f : 1f));
                    rangedOnlyParty = rangedOnly;
                }
                return rangedOnlyParty ? 0.78f : 1f;
            }
        }

        internal bool IsEncounterPlayer(Player player)
        {
            // Null, inactive or dead players are rejected, and so is everyone while the boss is
            // missing or not ready.
            if (player == null || !player.gameObject.activeInHierarchy || player.GetHealth() <= 0f
                || boss == null || !boss.Ready) return false;
            Vector3 point = player.transform.position;
            bool inArena = boss.IsInsideCombatArena(point, true);
            // While an arena seal attack is set, any player inside the arena who is not in an
            // interior counts, whatever the combat influence says.
            if (ArenaSealAttack != 0)
                return inArena && !player.InInterior();
            if (!boss.IsInsideCombatInfluence(point, boss.Aggro))
                return false;
            // Inside the influence, a player counts if the boss has aggro and the player is
            // outside the arena, or if dive freedom or the arena-wide finale applies, or if the
            // player is a water participant.
            return (boss.Aggro && !inArena) || (Dive?.Freedom ?? false) || ArenaWideFinale
                || boss.IsWaterParticipant(player);
        }

        /// <summary>
        /// Used by CurrentState for the focus player, with checks in priority order. The
        /// sealed-arena case returns before lastOceanContact is updated. That time is refreshed
        /// only while in water, so the time since the last ocean contact grows while the player is
        /// ashore, and KeepEngaged decides from it. Without aggro, only water participants keep the
        /// engagement.
        /// </summary>
        private bool CanMaintainEngagement(Player player)
        {
            Vector3 point = player.transform.position;
            bool aggro = boss.Aggro;
            bool inFight = boss.IsInsideCombatInfluence(point, aggro);
            if (ArenaSealAttack != 0 && aggro && boss.ArenaContains(point, 0f) && !player.InInterior())
                return true;
            if (aggro && inFight && !boss.IsInsideCombatArena(point, true)) return true;
            bool inWater = inFight && boss.IsWaterParticipant(player);
            double now = JormungandrCombatClock.Now;
            if (inWater) lastOceanContact = now;
            // A swim into shallows is forgiven during the force-dive freedom and during
            // the arena-wide finale.
            if (aggro && ((Dive?.Freedom ?? false) || ArenaWideFinale) && inFight) return true;
            return aggro ? JormTargetRules.KeepEngaged(inFight, inWater, now - lastOceanContact) : inWater;
        }

        // True while the body is levelling after a roll.
        internal bool RollSettling
        { get { return testPose.IsRollSettling(JormungandrCombatClock.Now); } }

        internal float RollDegrees { get; private set; }
        internal float JawOpenDegrees { get; private set; }
        internal float HeadYawDegrees { get; private set; }

        internal JormCombatState State => state;

        // Every diagnostic motion path.
        internal bool HasDiagnosticMotion
        {
            get
            {
                // Returns false before Initialize because the scheduler is still null.
                return scheduler != null
                    && ((rageBreaches?.Active ?? false) || (Dive?.Present ?? false) || scheduler.Running.Count > 0
                    || testPose.HasResidual(JormungandrCombatClock.Now)
                    || rearPose.IsSettling(JormungandrCombatClock.Now));
            }
        }

        internal JormungandrActionScheduler Scheduler => scheduler;

        /// <summary>
        /// Must run before Refresh does any work, since Refresh returns while the scheduler is
        /// null. Threat is built before rageBreaches because it is passed to it. The first peaceful
        /// pose is delayed 15 s.
        /// </summary>
        internal void Initialize(JormungandrWorldBoss owner)
        {
            boss = owner;
            peaceful = new JormungandrPeaceful(owner);
            feeding = new JormungandrFeeding(owner);
            nextPeace = JormungandrCombatClock.Now + 15d;
            Threat = new JormungandrThreatTest(owner);
            rageBreaches = new JormungandrRageBreaches(owner, Threat);
            Dive = new JormungandrDiveController(owner, this);
            scheduler = new JormungandrActionScheduler(JormungandrDiagnostics.Event);
            JormungandrDiagnostics.Event("COMBAT_INIT", "scheduler=ready automaticAttacks=P1_P5_local diagnosticMotion=true animationTests=26 damage=0");
            Refresh();
        }

        private JormCombatState CurrentState()
        {
            // The order of checks sets priority. A dead boss reports Defeated even with no focus
            // player, and emergence is reported before the seal and aggro checks.
            if (boss == null || !boss.Ready || boss.SharedHealth == null) return JormCombatState.Waiting;
            if (boss.SharedHealth.Dead) return JormCombatState.Defeated;
            if (!JormungandrNetworkSession.CanSimulate || FocusPlayer == null || FocusPlayer.GetHealth() <= 0f)
                return JormCombatState.Suspended;
            if (boss.SpawnEmergenceActive) return JormCombatState.Emerging;
            if (!SealParticipantPresent()) return JormCombatState.Suspended;
            if (!boss.Aggro && !ForcedAchtzaehne) return JormCombatState.Roaming;
            if (!FocusPlayer.gameObject.activeInHierarchy || !CanMaintainEngagement(FocusPlayer))
                return JormCombatState.Suspended;
            return JormCombatState.Engaged;
        }

        private void Update()
        {
            if (JormungandrNetworkSession.IsReplica)
            {
                // Replicas simulate nothing but feeding. It may start only when the boss is
                // roaming without aggro or a dive, and its start callback always accepts.
                feeding?.Tick(JormungandrCombatClock.Now, !boss.Aggro && State == JormCombatState.Roaming && !Dive.Present, () => true);
                return;
            }
            Refresh();
        }

        // Authoritative combat tick.
        internal void Refresh()
        {
            // Waits for the first motion frame, for authority and for Initialize before ticking
            // anything.
            if (boss?.MotionFirstFramePending == true) return;
            if (JormungandrNetworkSession.IsReplica || JormungandrNetworkSession.RemoteSimulationUnavailable) return;
            if (scheduler == null) return;
            AdvanceUrgentWarning(JormungandrCombatClock.Now);
            PrepareHatredReservations(JormungandrCombatClock.Now);
            TickRegionalHatred(JormungandrCombatClock.Now);
            TickParallelAttacks(JormungandrCombatClock.Now);
            scheduler.Tick(JormungandrCombatClock.Now);
            peaceful.Tick(JormungandrCombatClock.Now);
            // Target entries whose action id is no longer running are collected into a reused list
            // and removed afterwards, so the dictionary is never changed while it is being
            // iterated.
            expired.Clear();
            foreach (var pair in targets)
            {
                bool running = false;
                foreach (var action in scheduler.Running)
                {
                    if (action.Definition.Id == pair.Key)
                    {
                        running = true;
                        break;
                    }
                }
                if (!running) expired.Add(pair.Key);
            }
            foreach (string id in expired) targets.Remove(id);

            var current = CurrentState();
            // Runs on the first tick and on every state change. Entering Engaged locks emotes,
            // delays offense by at least 3 s and, if a dive return is awaited, requests recontact.
            if (!stateKnown || state != current)
            {
                if (current == JormCombatState.Suspended)
                {
                    var reasonPlayer = FocusPlayer;
                    bool alive = reasonPlayer != null;
                    JormungandrDiagnostics.Event("COMBAT_SUSPEND_REASON",
                        "alive=" + (alive && reasonPlayer.GetHealth() > 0f)
                        + " active=" + (alive && reasonPlayer.gameObject.activeInHierarchy)
                        + " inArena=" + (alive && boss.IsInsideCombatArena(reasonPlayer.transform.position, true))
                        + " ocean=" + (alive && boss.CanPlaceThreatPool(reasonPlayer.transform.position))
                        + " actualWater=" + (alive && JormungandrTargeting.IsInWater(reasonPlayer))
                        + " boat=" + (alive && boss.Targeting.IsOnBoat(reasonPlayer))
                        + " oceanAgeReal=" + JormWorldGripRules.Seconds(JormungandrCombatClock.Now - lastOceanContact, JormungandrCombatClock.Rate)
                        + " worldGrip=" + (Dive?.WorldGripActive ?? false) + " dive=" + Dive?.Phase);
                }
                state = current;
                stateKnown = true;
                if (state == JormCombatState.Engaged)
                {
                    boss.Emotes.Lock();
                    nextOffense = Math.Max(nextOffense, JormungandrCombatClock.Now + 3d);
                    if (awaitingReturn) boss.RequestDiveRecontact();
                }
                JormungandrDiagnostics.Event("COMBAT_STATE", "state=" + state);
            }
            // Outside Roaming and Engaged, feeding may finish but not start a new roaming feed.
            // While suspended, an active rage breach that is not already returning is aborted. A
            // forced Achtzaehne then re-arms its special for 3 s after the breach's return time.
            if (state != JormCombatState.Roaming && state != JormCombatState.Engaged)
            {
                double now = JormungandrCombatClock.Now;
                feeding.Tick(now, false, StartSwallow);
                if (state == JormCombatState.Suspended)
                {
                    if (rageBreaches?.Active == true)
                    {
                        if (!rageBreaches.Returning)
                        {
                            double breachReturn = rageBreaches.AbortForEscape(now, "all_players_escaped");
                            if (ForcedAchtzaehne && !postBreachGate)
                            {
                                RageSpecialPending = true;
                                nextRageBreach = now + breachReturn + 3d;
                            }
                        }
                        rageBreaches.Tick(now);
                    }
                    else
                    {
                        // suspendedCleanup makes StopTests run once per suspension rather than
                        // every tick. It is reset below when combat resumes.
                        if (!suspendedCleanup) { suspendedCleanup = true; StopTests("Suspended"); }
                        if (Dive?.Present == true)
                        {
                            if (Dive.Phase == JormDivePhase.Recovery) Dive.Cancel("Suspended", 1d);
                            Dive.Tick();
                        }
                    }
                    return;
                }
                // Waiting, Defeated and Emerging stop tests once, with the state name as the
                // reason, and then return.
                if (!suspendedCleanup) { suspendedCleanup = true; StopTests(state.ToString()); }
                return;
            }
            // Reaching this line means Roaming or Engaged, so the next suspension or halt runs its
            // cleanup again.
            suspendedCleanup = false;
            Dive?.Tick();
            bodyEffects.Tick(JormungandrCombatClock.Now);
            hatredEffects.Tick(JormungandrCombatClock.Now);
            rageBreaches?.Tick(JormungandrCombatClock.Now);
            // During a stagger only dive, effects, breaches and feeding tick, and all fight
            // updates wait.
            if (StaggerActive)
            {
                feeding.Tick(JormungandrCombatClock.Now, false, StartSwallow);
                return;
            }
            // A staggerAt above -99 marks a stagger that has happened. A forced Achtzaehne clears
            // it to -100 once and makes decisions due now, so it is not held back by the stagger
            // timings.
            if (staggerAt > -99d && ForcedAchtzaehne)
            {
                staggerAt = -100d;
                nextDecision = nextOffense = JormungandrCombatClock.Now;
            }
            feeding.Tick(JormungandrCombatClock.Now, state == JormCombatState.Roaming && !Dive.Present && !ForcedAchtzaehne, StartSwallow);
            // A swallow pose with no pending feed and no resolved feed is stopped rather than left
            // playing.
            if (peaceful.Action?.Definition == JormungandrPeaceful.Swallow && !feeding.Pending
                && !peaceful.FeedResolved) StopTest(JormungandrPeaceful.Swallow.Id);
            if (Threat.Active) Threat.Tick(ThreatHolding, PostureHoldRemaining, (scheduler.Reserved & JormBodyResource.Head) != 0);
            if (!ScenarioActive) UpdatePeace(JormungandrCombatClock.Now);
            SampleBoatCourse(JormungandrCombatClock.Now);
            ObserveTargetChoices();
            // Fight decisions run before parallel attack selection and the crest and finale
            // updates, and the post-breach gate runs last on this tick.
            UpdateFight(JormungandrCombatClock.Now);
            SelectParallelAttacks(JormungandrCombatClock.Now);
            UpdateCrest(JormungandrCombatClock.Now);
            UpdateTailOpening(JormungandrCombatClock.Now);
            UpdateWoundedArmor(JormungandrCombatClock.Now);
            UpdateLastBite(JormungandrCombatClock.Now);
            UpdateFoldedFinale(JormungandrCombatClock.Now);
            UpdatePostBreachGate(JormungandrCombatClock.Now);
        }

        private void UpdatePeace(double now)
        {
            if (state == JormCombatState.Engaged)
            {
                // Feeding belongs to the Roaming/Suspended machine. Drop a pending
                // pose the moment combat resumes so it remains one body-and-mouth
                // action and cannot play over a strike.
                if (peaceful.Action != null && peaceful.Index != 1)
                    StopTest(peaceful.Action.Definition.Id);
                return;
            }
            // Idle poses wait until nothing runs, nothing settles and no threat or debug menu is
            // active.
            if (JormungandrNetworkSession.DrainRegular || !PeacefulAuto || Dive.Present || (scheduler.Running.Count != 0 || Threat.Active || JormungandrCombatDebugMenu.IsOpen)
                || testPose.HasResidual(now) || rearPose.IsSettling(now)) return;
            var player = FocusPlayer;
            if (feeding.ReadyToFeed(player, now) && feeding.IsSittingOnHead(player)) return;
            var delta = player.transform.position - boss.SavedHeadPosition;
            // Beyond 260 units from the saved head position, the boat timer resets and no pose is
            // chosen.
            if (delta.sqrMagnitude > 260f * 260f) { boatSince = -1d; return; }
            if ((boss.Targeting.Classify(player) & JormTarget.OnBoat) != 0 && delta.sqrMagnitude < 95f * 95f)
            {
                if (boatSince < 0d) boatSince = now;
            }
            else boatSince = -1d;
            if (now < nextPeace) return;
            nextPeace = now + 5d;
            // A player on a boat within 95 units for 5 s gets pose 3, unless it just played or is
            // cooling down. The 5 s pose interval is already reserved before the choice, so a
            // failed pick still waits.
            int selected = boatSince >= 0d && now - boatSince >= 5d
                && previousPeace != 3 && scheduler.CooldownRemaining(JormungandrPeaceful.Definition(3).Id, now) <= 0d ? 3 : -1;
            if (selected < 0)
            {
                // Index 1 appears twice, so a random starting offset reaches it first more often.
                // With offset 3 the order tried is 2, 3, 4 … 8, 0, 1, 1. Poses 1 and 5 are skipped
                // while a player sits on the head.
                var order = new[] { 0, 1, 1, 2, 3, 4, 5, 6, 7, 8 };
                int offset = UnityEngine.Random.Range(0, order.Length);
                for (int i = 0; i < order.Length; i++)
                {
                    int candidate = order[(offset + i) % order.Length];
                    if ((candidate == 1 || candidate == 5) && feeding.IsSittingOnHead(player)) continue;
                    if (candidate != previousPeace && scheduler.CooldownRemaining(JormungandrPeaceful.Definition(candidate).Id, now) <= 0d) { selected = candidate; break; }
                }
            }
            if (selected >= 0) StartPeace(selected, false, out _);
        }

        private bool StartSwallow()
        {
            // A swallow starts only in calm roaming with an idle scheduler and no pose residue.
            if (state != JormCombatState.Roaming || boss.Aggro || scheduler.Running.Count != 0
                || testPose.HasResidual(JormungandrCombatClock.Now) || rearPose.IsSettling(JormungandrCombatClock.Now)) return false;
            double now = JormungandrCombatClock.Now;
            if (!scheduler.TryStart(JormungandrPeaceful.Swallow, now, out _, false)) return false;
            // The scheduler was empty before TryStart, so Running[0] is the swallow just started.
            // The feed goes to the requesting player, or to the local player when there is none.
            peaceful.BeginFeed(scheduler.Running[0], feeding.RequestingPlayer ?? Player.m_localPlayer, feeding);
            return true;
        }

        // Stagger and recovery.
        internal bool StaggerActive
        {
            get
            {
                // A stagger lasts 15 s from staggerAt while the boss is alive. The -100 reset
                // value keeps it inactive, and a forced Achtzaehne suppresses it.
                return JormungandrCombatClock.Now - staggerAt < 15d && !ForcedAchtzaehne
                    && boss?.SharedHealth?.Dead == false;
            }
        }
        internal bool StaggerVulnerable
        {
            get
            {
                double elapsed = JormungandrCombatClock.Now - staggerAt;
                // Damage is allowed only between the fall time and 13.35 s into the stagger.
                return StaggerActive && elapsed >= StaggerFall && elapsed < 13.35;
            }
        }

        /// <summary>
        /// Takes a health fraction and checks the lowest band first, so a fraction at or below
        /// PhaseUpper[4] is phase 5 and anything above PhaseUpper[1] is phase 1.
        /// </summary>
        private static int PhaseAt(float hp) { return hp <= PhaseUpper[4] ? 5 : hp <= PhaseUpper[3] ? 4 : hp <= PhaseUpper[2] ? 3 : hp <= PhaseUpper[1] ? 2 : 1; }
        private float StaggerThreshold(int phase) { return boss.SharedHealth.Maximum * StaggerCosts[phase - 1]; }
        /// <summary>
        /// Phase n uses bit n-1 of staggerSpent, so each phase can stagger once.
        /// </summary>
        private bool IsStaggerSpent(int phase) { return (staggerSpent & (1 << (phase - 1))) != 0; }
        internal void BuildStagger(float before, float after, float credit)
        {
            // Only damage that lowers health without killing the boss counts, and only with aggro
            // and outside emergence.
            if (after <= 0f || before <= after || !boss.Aggro || boss.SpawnEmergenceActive) return;
            float maximum = boss.SharedHealth.Maximum;
            int phase = boss.Emotes.SeaHatred ? 5 : PhaseAt(after / maximum);
            // SeaHatred fixes the phase at 5. Changing phase discards damage built toward the old
            // phase.
            if (phase != staggerPhase) { staggerPhase = phase; staggerDamage = 0f; }
            if (IsStaggerSpent(phase) || StaggerActive || ForcedAchtzaehne || AchtzaehneActive) return;
            float full = before - after;
            // Only the part of a hit below the phase's upper bound counts. With a 1000 maximum, a
            // bound of 600 and health going from 650 to 550, full is 100 and the credit share is
            // (600-550)/100 = 0.5.
            float phaseCredit = Mathf.Clamp01((maximum * PhaseUpper[phase - 1] - after) / full);
            staggerDamage += credit * phaseCredit;
            if (staggerDamage < StaggerThreshold(phase)) return;
            TriggerBuiltStagger(phase);
        }
        internal void AddRangedBlobStagger(float fraction)
        {
            // A missing SharedHealth also fails the != false test, as does a dead boss. The
            // fraction must lie in (0, 1].
            if (boss.SharedHealth?.Dead != false || !boss.Aggro || fraction <= 0f || fraction > 1f) return;
            int phase = boss.Emotes.SeaHatred ? 5 : PhaseAt(boss.SharedHealth.Current / boss.SharedHealth.Maximum);
            if (phase != staggerPhase) { staggerPhase = phase; staggerDamage = 0f; }
            if (IsStaggerSpent(phase) || StaggerActive || ForcedAchtzaehne || AchtzaehneActive) return;
            // The fraction is taken of the current phase threshold, so four calls at 0.25 reach it
            // unless the phase changes in between.
            staggerDamage += StaggerThreshold(phase) * fraction;
            if (staggerDamage >= StaggerThreshold(phase)) TriggerBuiltStagger(phase);
        }
        private void TriggerBuiltStagger(int phase)
        {
            // Marks the phase as spent and resets damage so the same phase cannot stagger again.
            // Decisions wait through fall, hold and rise before resuming.
            boss.CaptureStaggerPose(staggerStart, staggerRotation);
            staggerSpent |= 1 << (phase - 1);
            staggerDamage = 0f;
            staggerAt = JormungandrCombatClock.Now;
            staggerSplash = false;
            StopTests("stagger_interrupt");
            nextDecision = nextOffense = staggerAt + StaggerFall + StaggerHold + StaggerRise;
            Plugin.Instance?.SaveResourceProgress(boss);
            JormungandrAudio.Emit("roar_pain", boss.Point(0f), 1f, 1f);
            JormungandrDiagnostics.Event("BOSS_STAGGER", "phase=P" + phase + " hold=12");
        }
        /// <summary>
        /// "R" with the invariant culture writes a float that parses back to the same value.
        /// </summary>
        internal string StaggerState => "~STAGGER=" + staggerSpent + "," + staggerPhase + "," + staggerDamage.ToString("R", CultureInfo.InvariantCulture);
        internal static string ExtractStagger(ref string state)
        {
            // Uses the last marker and cuts it and everything after it from state. 9 is the
            // marker's length. With no marker, state is left unchanged and "" is returned.
            int start = state.LastIndexOf("~STAGGER=", StringComparison.Ordinal); if (start < 0) return "";
            string value = state.Substring(start + 9); state = state.Substring(0, start); return value;
        }
        internal void RestoreStagger(string saved, float healthScale)
        {
            var values = (saved ?? "").Split(',');
            // Any field count other than three, or any parse failure, leaves the current stagger
            // values untouched.
            if (values.Length != 3 || !int.TryParse(values[0], out int spent) || !int.TryParse(values[1], out int phase)
                || !float.TryParse(values[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float damage)) return;
            const int validFlags = (1 << 5) - 1;
            // Only the five phase bits are kept, so "5,2,30" marks phases 1 and 3 as spent.
            staggerSpent = spent & validFlags;
            staggerPhase = Mathf.Clamp(phase, 1, 5);
            // Saved damage is scaled to the current health and clamped to [0, threshold], and NaN
            // or infinity become 0.
            staggerDamage = float.IsNaN(damage) || float.IsInfinity(damage) ? 0f : Mathf.Clamp(damage * healthScale, 0f, StaggerThreshold(staggerPhase));
        }
    }
}
