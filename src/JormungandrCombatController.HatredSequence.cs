/*
 * Runs the sea-hatred phase of the boss fight on each combat tick. It picks a target player, tests
 * and scores the hatred skills and a native bite, and steps through a sequence of special attacks
 * that ends in a barrier gate. UpdateHatredIntegration is the tick entry: it refreshes the transit
 * trail and any pending return, then hands off to UpdateHatredCombat. That method checks the
 * debug, crown, breaker and forced-special branches in order before it falls through to regular
 * skill choice. Timing fields such as hatredNextDecision and hatredSpecialRetry are compared
 * against JormungandrCombatClock.Now, and most delays are scaled by its Rate. Sequence progress
 * and heavy-stance cooldowns can be encoded to strings and restored, and progress is saved after
 * each step and each breaker landing.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Complete stock-limbed combat choreography.
    /// </summary>
    public sealed partial class JormungandrCombatController : MonoBehaviour
    {
        /// <summary>
        /// Returns the player the next hatred or regular decision should aim at, re-scanning all
        /// players at most once per second while the current focus stays eligible.
        /// </summary>
        private Player SelectDecisionTarget(double now, bool hatred = false)
        {
            // The current focus is kept whenever this session is not the remote controller, or
            // while any committed phase holds (dive warning, forced special, pending rage special,
            // post-breach gate, board or counter window, pending return, closing water rescue).
            if (!JormungandrNetworkSession.RemoteController || diveWarningTarget ||
                ForcedAchtzaehne || RageSpecialPending || postBreachGate ||
                BoardOrCounterWindow || awaitingReturn || boss.WaterRescueClosing)
                return FocusPlayer;
            // If the focus is no longer eligible, this check fails and a full scan runs at once,
            // even inside the one-second window.
            if (now < nextDynamicPick && EligibleDecisionTarget(FocusPlayer))
                return FocusPlayer;
            nextDynamicPick = now + 1d;
            Player best = null;
            bool reachable = false, attackReady = false;
            double bestScore = double.NegativeInfinity;
            // Candidates must be eligible, not busy with a parallel or regional hatred target, and
            // tagged near or far; a player with neither tag is ignored.
            foreach (Player player in Player.GetAllPlayers())
            {
                if (!EligibleDecisionTarget(player) || ParallelOwnTargetBusy(player) ||
                    RegionalHatredTargetBusy(player))
                    continue;
                JormTarget tags = boss.Targeting.Classify(player);
                if ((tags & (JormTarget.PlayerNear | JormTarget.PlayerFar)) == 0)
                    continue;
                bool currentReachable = boss.ArenaContains(player.transform.position, 0f);
                int offense = AttackOpportunity(player, tags, now, hatred);
                bool currentReady = offense > 0;
                long id = player.GetPlayerID();
                // Defaults for unseen players: never attacked counts as attended 120 seconds ago,
                // and never chosen counts as decided 2 seconds ago, so they enter DecisionScore
                // with long idle times.
                double attention = attackAttention.TryGetValue(id, out double attended) ? attended : now - 120d;
                double lastDecision = decisionAttention.TryGetValue(id, out double decided) ? decided : now - 2d;
                double score = JormTargetRules.DecisionScore(now, attention, lastDecision, offense);
                // The first qualifying player becomes the baseline; each later one replaces it
                // only when PreferDecisionTarget favours its reachability, readiness, score and ID
                // over the current best.
                if (best == null || JormTargetRules.PreferDecisionTarget(
                    currentReachable, currentReady, score, id,
                    reachable, attackReady, bestScore, best.GetPlayerID()))
                { best = player; reachable = currentReachable; attackReady = currentReady; bestScore = score; }
            }
            if (best == null) return FocusPlayer;
            // CommitAttackFocus may refuse the pick; on null the old focus is kept and no decision
            // time is stamped.
            Player chosen = boss.CommitAttackFocus(best);
            if (chosen == null) return FocusPlayer;
            // Stamping the decision time lowers this player's lastDecision input on the next scan.
            decisionAttention[chosen.GetPlayerID()] = now;
            JormungandrDiagnostics.Trace(
                JormungandrDiagnostics.CaptureOption.AttackChoices, "DIAG_DYNAMIC_DECISION",
                "player=" + chosen.GetPlayerID() + " hatred=" + hatred + " ready=" + attackReady +
                " score=" + bestScore.ToString("F1"));
            return chosen;
        }
        /// <summary>
        /// Returns the first gate a hatred skill fails as a short token, or "eligible" when all
        /// gates pass; callers compare the result against that exact string.
        /// </summary>
        private string HatredCandidateReason(JormHateSkill skill, Player player, JormTarget tags,
            float headDistance, double now)
        {
            if (!EligibleDecisionTarget(player)) return "invalid_target";
            // Hasspuls measures range from boss.Point(35f) rather than from the head, so its range
            // test uses a different origin from the other skills.
            float range = skill == JormHateSkill.Hasspuls ?
                Vector3.Distance(boss.Point(35f), player.transform.position) : headDistance;
            if (!HatredEligibleFor(skill, tags, range)) return "target_tags_or_range";
            // A skill with no entry in hatredReady has no cooldown.
            if (hatredReady.TryGetValue(skill, out double ready) && now < ready)
                return "cooldown";
            // BlindeWut also needs the Rise heavy stance to be ready.
            if (skill == JormHateSkill.BlindeWut && !HeavyReady(JormHeavyStance.Rise))
                return "heavy_gate";
            return "eligible";
        }

        /// <summary>
        /// Uses the same token scheme as the hatred reasons, applied to situational moves; a
        /// climbing player is always rejected.
        /// </summary>
        private string SituationalCandidateReason((JormActionDefinition Def, int Priority,
            JormTarget Preferred, int Anchor, float Distance, float Height, float Interval,
            string Tags) move, Player player, JormTarget tags, double now)
        {
            if (!EligibleDecisionTarget(player) || (tags & JormTarget.Climbing) != 0)
                return "invalid_target";
            if (!JormTargetRules.CanUseSituationalMove(AttackTier, move.Priority, tags, move.Preferred))
                return "tier_or_tags";
            if (!CanUseSwimMove(move.Def.Id)) return "route_gate";
            if (scheduler.CooldownRemaining(move.Def.Id, now) > 0d) return "cooldown";
            // Compares squared lengths, so no square root is taken: a Distance of 10 allows a
            // squared offset of at most 100 from the move's anchor point.
            if ((boss.Point(move.Anchor) - player.transform.position).sqrMagnitude > move.Distance * move.Distance)
                return "local_range";
            return "eligible";
        }
        /// <summary>
        /// Reduces the target bitmask to the flags JormHatredRules.Eligible takes: on boss, any
        /// tail tag, head near or on, near body, and on boat.
        /// </summary>
        private static bool HatredEligibleFor(JormHateSkill skill, JormTarget tags, float distance)
        {
            return JormHatredRules.Eligible(skill, JormTargetRules.OnBoss(tags),
                (tags & (JormTarget.NearTailNear | JormTarget.NearTailFar | JormTarget.OnTail)) != 0,
                (tags & (JormTarget.NearHead | JormTarget.OnHead)) != 0,
                (tags & JormTarget.NearBody) != 0,
                (tags & JormTarget.OnBoat) != 0, distance);
        }
        /// <summary>
        /// Returns 2 when the skill matches where the target is, 1 for TruegerischeRuhe near the
        /// body, and 0 otherwise. The on-boss test returns first, so a rider scores 0 for every
        /// skill outside its four listed ones, even if other tags match.
        /// </summary>
        private static int HatredPriority(JormHateSkill skill, JormTarget tags)
        {
            if (JormTargetRules.OnBoss(tags))
                return skill is JormHateSkill.Gegenstrom or
                    JormHateSkill.Schraubenzorn or JormHateSkill.Zornadern or JormHateSkill.Zornbruch ? 2 : 0;
            if ((tags & JormTarget.OnBoat) != 0 && skill == JormHateSkill.Kielbrecher) return 2;
            if ((tags & JormTarget.NearHead) != 0 &&
                skill is JormHateSkill.Nachbiss or JormHateSkill.Zornatem) return 2;
            if ((tags & (JormTarget.NearTailNear | JormTarget.NearTailFar)) != 0 &&
                skill == JormHateSkill.Geissel) return 2;
            if ((tags & JormTarget.NearBody) != 0 && skill == JormHateSkill.Zornflanke) return 2;
            if ((tags & JormTarget.NearBody) != 0 &&
                skill == JormHateSkill.TruegerischeRuhe) return 1;
            return 0;
        }

        /// <summary>
        /// Reads an embedded resource named "Jormungandr." plus the given name as raw RGBA32
        /// pixels. It must supply exactly 1024 × 144 × 4 = 589,824 bytes to match the texture size.
        /// Apply(false, true) uploads without mipmaps and drops the CPU-side copy.
        /// </summary>
        private static Texture2D HateTexture(string resource)
        {
            using var stream = typeof(Plugin).Assembly.GetManifestResourceStream("Jormungandr." + resource);
            using var reader = new BinaryReader(stream);
            var texture = new Texture2D(1024, 144, TextureFormat.RGBA32, false)
            { name = resource, wrapMode = TextureWrapMode.Clamp };
            texture.LoadRawTextureData(reader.ReadBytes(1024 * 144 * 4));
            texture.Apply(false, true);
            return texture;
        }
        /// <summary>
        /// Both textures are loaded lazily on first draw and then reused. The frame is greyed while
        /// the post-breach gate is open.
        /// </summary>
        private void DrawHatredFrame(Rect rect)
        {
            if (hateFrame == null) hateFrame = HateTexture("HassBossrahmen");
            if (hateGlow == null) hateGlow = HateTexture("HassBossglut");
            var previous = GUI.color;
            GUI.color = postBreachGate ? new Color(0.6f, 0.6f, 0.6f) : Color.white;
            GUI.DrawTexture(rect, hateFrame);
            // pulse runs from 0 to 1. Outside rage, the glow alpha swings between 0.18 and 0.38 at
            // 1.8 rad/s; in rage it swings between 0.42 and 0.85 at 4.2 rad/s; with the gate open
            // it stays at a fixed 0.2.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * (Rage ? 4.2f : 1.8f));
            GUI.color = new Color(1f, 1f, 1f, postBreachGate ? 0.2f :
                (Rage ? 0.42f : 0.18f) + pulse * (Rage ? 0.43f : 0.2f));
            GUI.DrawTexture(rect, hateGlow);
            // Restores the previous GUI.color so later IMGUI drawing is not tinted.
            GUI.color = previous;
        }
        /// <summary>
        /// Encodes stance state only while sea hatred is active; otherwise it returns an empty
        /// string.
        /// </summary>
        internal string HeavyStanceState => boss?.Emotes.SeaHatred == true ?
            heavyStances.Encode(UnityEngine.Time.timeAsDouble) : "";
        internal void RestoreHeavyStance(string state) =>
            heavyStances.Restore(state, UnityEngine.Time.timeAsDouble);
        internal void ResetHeavyStances()
        {
            heavyStances.Reset();
            nextHatredNativeBite = 0d;
            hatredNextStance = 0d;
        }
        /// <summary>
        /// Stance cooldowns are skipped outside sea hatred, during a hatred special, a forced
        /// special or any debug action.
        /// </summary>
        private bool HeavyReady(JormHeavyStance kind) =>
            !boss.Emotes.SeaHatred || hatredSpecial || ForcedAchtzaehne || hatredDebugAction >= 0 ||
            heavyStances.CanStart(kind, UnityEngine.Time.timeAsDouble);
        private void BeginHeavy(JormHeavyStance kind)
        {
            // Starts a stance only outside specials and forced specials, so those attacks do not
            // use up stance cooldowns.
            if (boss.Emotes.SeaHatred && !hatredSpecial && !ForcedAchtzaehne) heavyStances.Begin(kind);
        }
        /// <summary>
        /// True for HatredReleaseDuration after hatredReleaseAt, which CancelHatredAttack sets when
        /// it interrupts a skill.
        /// </summary>
        private bool HatredReleasing => JormungandrCombatClock.Now < hatredReleaseAt + HatredReleaseDuration;
        internal bool HatredBusy => hatredAttack.HasValue || hatredSpecial ||
            HatredReleasing || hatredRiderDiveAt > 0d || AnyRegionalHatredBusy;
        /// <summary>
        /// Four skills hold for their whole run; BlindeWut holds only until its windup plus 3
        /// seconds scaled by Rate.
        /// </summary>
        private bool HatredHold => hatredAttack is JormHateSkill.Nachbiss or
            JormHateSkill.Schraubenzorn or JormHateSkill.Meeresgift or JormHateSkill.LetzterSchlund
            || hatredAttack == JormHateSkill.BlindeWut &&
            JormungandrCombatClock.Now < hatredStarted + hatredWindup + 3f * JormungandrCombatClock.Rate;

        internal string HatredState => boss?.Emotes.SeaHatred == true ? hatredSequence.Encode : "";
        /// <summary>
        /// The post-breach gate overrides the sequence label. Weltengriff shows the next breaker
        /// out of 4, so Breakers = 1 gives "2/4". Any other special shows ACHTZÄHNE.
        /// </summary>
        internal string HatredSpecialName => postBreachGate ? "BRECHENDE KRONE" :
            hatredSequence.Current switch
            {
                JormHateSpecial.Weltengriff => "WELTENGRIFF " + (hatredSequence.Breakers + 1) + "/4",
                JormHateSpecial.LetzterSchlund => "DER LETZTE SCHLUND",
                JormHateSpecial.Meeresgift => "MEERESGIFT", JormHateSpecial.Haeutung => "HÄUTUNG",
                JormHateSpecial.Barrier => "BRECHENDE KRONE",
                _ => "ACHTZÄHNE"
            };
        internal void RestoreHatredSequence(string encoded, bool barrier)
        {
            // Restores against the boss's current round count and barrier flag, then logs the
            // re-encoded state.
            hatredSequence.Restore(encoded, boss.Emotes.HatredRounds, barrier);
            JormungandrDiagnostics.Event("HASS_SEQUENCE_RESTORE",
                "state=" + hatredSequence.Encode + " barrier=" + barrier);
        }

        /// <summary>
        /// Shows the notice only in the main hatred context or when the hatred target is the local
        /// player; during a special it is also broadcast to co-op peers.
        /// </summary>
        private void HatredNotice(string title, double until)
        {
            if (!ReferenceEquals(ActiveHatred, mainHatred) &&
                hatredTarget != Player.m_localPlayer) return;
            Announce(title, until);
            if (hatredSpecial) JormungandrCoopRuntime.BroadcastNotice(title, "");
        }

        /// <summary>
        /// Always runs in the main hatred context, re-entering itself through InHatredContext when
        /// called from another one.
        /// </summary>
        private void CancelHatredAttack(string reason)
        {
            if (!ReferenceEquals(ActiveHatred, mainHatred))
            { InHatredContext(mainHatred, () => CancelHatredAttack(reason)); return; }
            CancelRegionalHatred(reason);
            CancelHatredDebug();
            ClearLastMawState();
            ClearSpecialHold();
            // When a skill was running, copies its 82-entry pose delta and roll into the release
            // fields and stamps hatredReleaseAt. HatredReleasing then stays true while the pose
            // eases out.
            if (hatredAttack != null)
            {
                mawRelease = hatredAttack is JormHateSkill.LetzterSchlund or JormHateSkill.Nachbiss;
                Array.Copy(hatredPoseDelta, hatredReleaseDelta, 82);
                hatredReleaseRoll = RollDegrees; hatredReleaseAt = JormungandrCombatClock.Now;
            }
            if (hatredAttack != null) JormungandrDiagnostics.Event("HASS_SKILL_END",
                "id=" + hatredAttack + " reason=" + reason + " interrupted=true");
            hatredAttack = null; hatredTarget = null; hatredImpacts.Clear();
            hatredRuneBone = -1; hatredBreakerRunning = hatredHornPending = hatredSpecialAttack = false;
            hatredSpecial = false; hatredRiderDiveAt = 0d; hatredEffects.Clear();
            // After a cancel, the next regular decision waits 2 seconds scaled by Rate.
            hatredNextDecision = JormungandrCombatClock.Now + 2f * JormungandrCombatClock.Rate;
        }

        /// <summary>
        /// Returns true when the hatred logic consumed this tick. The trail and return state are
        /// always updated first, so they stay current even when a return or transit attack takes
        /// the tick.
        /// </summary>
        private bool UpdateHatredIntegration(double now)
        {
            TickHatredTransitTrail(now);
            ResolveHatredReturn();
            // Regular return and transit attacks may run only while hatred does not own the tick.
            if (!HatredOwnsTick && (UpdateReturn(now) || UpdateTransitAttack(now))) return true;
            return UpdateHatredCombat(now);
        }
        private bool ArenaWideFinale => hatredAttack == JormHateSkill.LetzterSchlund;
        private bool HatredOwnsTick => hatredAttack.HasValue || hatredSpecial ||
            ForcedAchtzaehne || postBreachGate || hatredDebugAction >= 0 || AnyRegionalHatredBusy;
        /// <summary>
        /// Releases a pending return bite when a skill is active, a forced special is due, or the
        /// focus is riding the boss; the logged reason follows that same priority.
        /// </summary>
        private void ResolveHatredReturn()
        {
            if (!awaitingReturn || !IsEncounterPlayer(FocusPlayer)) return;
            if (hatredAttack.HasValue || ForcedAchtzaehne ||
                JormTargetRules.OnBoss(boss.Targeting.Classify(FocusPlayer)))
            {
                awaitingReturn = false; ClearReturnBite();
                JormungandrDiagnostics.Event("HASS_RETURN_RELEASE",
                    "reason=" + (hatredAttack.HasValue ? "active_skill" :
                    ForcedAchtzaehne ? "special_priority" : "body_rider"));
            }
        }
        /// <summary>
        /// Draws the beam and bite trail only during a transit attack or native bite. When both
        /// end, the effects are cleared once and the visible flag stops repeat clears.
        /// </summary>
        private void TickHatredTransitTrail(double now)
        {
            if (transitAttack == TransitAttack.None && !HatredNativeBiteActive)
            {
                if (hatredTransitVisible)
                {
                    hatredEffects.Clear();
                    hatredTransitVisible = false;
                }
                return;
            }
            if (now < hatredFxAt) return;
            // Refreshes the trail at most every 0.15 seconds scaled by Rate.
            hatredFxAt = now + 0.15 * JormungandrCombatClock.Rate;
            hatredTransitVisible = true;
            hatredEffects.MoveHatredBeam(22, boss.Point(0f), boss.Point(10f),
                2f, new UnityEngine.Color(0.7f, 0.025f, 0.12f, 0.65f));
            hatredEffects.MoveBiteBow(boss.Point(0f), boss.SavedHeadForward, boss.SeaLevel,
                0.7f, now);
        }

        /// <summary>
        /// Moves to the next special, saves progress, and waits 1.5 seconds scaled by Rate before
        /// the next special may start.
        /// </summary>
        private void FinishHatredStep(double now)
        {
            hatredSequence.Advance();
            Plugin.Instance?.SaveResourceProgress(boss);
            hatredSpecialRetry = now + 1.5 * JormungandrCombatClock.Rate;
            JormungandrDiagnostics.Event("HASS_SEQUENCE_STEP",
                "state=" + hatredSequence.Encode + " next=" + hatredSequence.Current);
        }
        /// <summary>
        /// Debug action 0 ends the debug run. Otherwise it reports finished only for a forced
        /// Achtzaehne during sea hatred, and then advances the sequence.
        /// </summary>
        private bool HatredBreachesFinished(double now)
        {
            if (hatredDebugAction == 0)
            {
                CompleteHatredDebug(completed: true);
                return true;
            }
            if (boss?.Emotes.SeaHatred != true ||
                hatredSequence.Current != JormHateSpecial.Achtzaehne || !ForcedAchtzaehne) return false;
            hatredSpecial = true; FinishHatredStep(now); return true;
        }
        /// <summary>
        /// Ends the special and opens the post-breach gate. Both crests are rearmed with 1000/1000
        /// queued health, and the horn is scheduled 3 seconds out. Progress is not saved under
        /// debug action 2.
        /// </summary>
        private void OpenHatredBarrier(double now)
        {
            hatredSpecial = false; RageSpecialPending = false; hatredBreakerRunning = fightDive = false;
            postBreachGate = true; AlignCrest(); rightCrest?.RearmHatred(); leftCrest?.RearmHatred();
            queuedCrestHealth = (1000f, 1000f); UpdatePostBreachGate(now);
            hatredHornPending = false; hatredHornAt = now + 3f * JormungandrCombatClock.Rate;
            if (hatredDebugAction != 2) Plugin.Instance?.SaveResourceProgress(boss);
            HatredNotice("Brechende Krone", now + 4f * JormungandrCombatClock.Rate);
            JormungandrDiagnostics.Event("HASS_BARRIER_START",
                "round=" + hatredSequence.Round + " state=" + hatredSequence.Encode);
        }

        private bool UpdateHatredCombat(double now)
        {
            // Stance observation runs before the early returns, so stance timing continues even
            // when hatred logic does not run.
            heavyStances.Observe(hatredAttack == JormHateSkill.BlindeWut ||
                Dive.Present || fightCoil != null || rearPose.IsSettling(now) ||
                HatredReleasing, UnityEngine.Time.timeAsDouble);
            // Returns false only here, which leaves the tick to other combat logic.
            if (!boss.Emotes.SeaHatred || ScenarioActive) return false;
            hatredSequence.Align(boss.Emotes.HatredRounds);
            Player player = FocusPlayer;
            if (player)
            {
                // Estimates focus velocity from the last sample, scaled by Rate/dt and capped at
                // 12. Moving 3 units in dt = 0.1 at Rate 1 gives 30, which is clamped to 12. A new
                // player, or a gap outside 0.001 to 3, resets it to zero.
                double dt = now - hatredLastPlayerAt;
                if (player == hatredLastPlayer && dt > 0.001 && dt < 3d)
                {
                    Vector3 velocity = (player.transform.position - hatredLastPlayerPoint) *
                        (JormungandrCombatClock.Rate / (float)dt);
                    hatredPlayerVelocity = velocity.magnitude > 12f ?
                        velocity.normalized * 12f : velocity;
                }
                else hatredPlayerVelocity = Vector3.zero;
                hatredLastPlayer = player; hatredLastPlayerPoint = player.transform.position;
                hatredLastPlayerAt = now;
            }
            // Outside the engaged state the tick is still claimed but nothing else runs.
            if (state != JormCombatState.Engaged) return true;
            // Rage starts once shared health falls to 60% or less, for example 600 of 1000.
            if (boss.SharedHealth.Current / boss.SharedHealth.Maximum <= 0.6f && !Rage)
                EnterRage(now);
            // A forced special stops any running debug test before the debug branch is checked.
            if (hatredDebugAction >= 0 && ForcedAchtzaehne) StopTests("hp_special_preempts_debug");
            if (hatredDebugAction >= 0) { TickHatredDebug(now); return true; }
            if (postBreachGate) { TickHatredCrown(now); return true; }
            if (hatredBreakerRunning && Dive.Present) { TickHatredBreakers(now); return true; }
            // Forced-special branch: on first entry it stops tests, marks the special and pending
            // rage, and waits one Rate-scaled second.
            if (ForcedAchtzaehne)
            {
                if (StartPendingSpecial(now)) return true;
                if (!hatredSpecial)
                {
                    StopTests("hatred_new_threshold");
                    hatredSpecial = RageSpecialPending = true;
                    hatredSpecialRetry = now + JormungandrCombatClock.Rate;
                    JormungandrDiagnostics.Event("HASS_SEQUENCE_START",
                        "round=" + hatredSequence.Round + " state=" + hatredSequence.Encode);
                }
                if (hatredAttack.HasValue) { TickHatredAttack(now); return true; }
                if (now < hatredSpecialRetry || rageBreaches.Active || HatredReleasing) return true;
                // Every special except Barrier needs a focus inside the arena that is neither
                // indoors nor teleporting; otherwise it retries after 1.5 scaled seconds.
                if (hatredSequence.Current != JormHateSpecial.Barrier &&
                    (!FocusPlayer || FocusPlayer.InInterior() || FocusPlayer.IsTeleporting() ||
                    !boss.ArenaContains(FocusPlayer.transform.position, 0f)))
                {
                    hatredSpecialRetry = now + 1.5 * JormungandrCombatClock.Rate;
                    JormungandrDiagnostics.Event("ARENA_SEAL_DEFER",
                        "attack=" + hatredSequence.Current + " reason=target_outside");
                    return true;
                }
                switch (hatredSequence.Current)
                {
                    case JormHateSpecial.Achtzaehne:
                        // When the breach start fails, it retries after 3 scaled seconds and logs
                        // the failure reason.
                        if (!rageBreaches.Start(now, FocusPlayer.transform.position))
                        {
                            hatredSpecialRetry = now + 3f * JormungandrCombatClock.Rate;
                            JormungandrDiagnostics.Event("HASS_SPECIAL_RETRY",
                                "id=Achtzaehne reason=" + rageBreaches.LastStartFailure);
                        }
                        break;
                    case JormHateSpecial.Weltengriff: TickHatredBreakers(now); break;
                    case JormHateSpecial.LetzterSchlund: StartHatredAttack(JormHateSkill.LetzterSchlund, FocusPlayer, now, true, false); break;
                    case JormHateSpecial.Meeresgift: StartHatredAttack(JormHateSkill.Meeresgift, FocusPlayer, now, true, false); break;
                    case JormHateSpecial.Haeutung: StartHatredAttack(JormHateSkill.Haeutung, FocusPlayer, now, true, false); break;
                    case JormHateSpecial.Barrier: OpenHatredBarrier(now); break;
                }
                return true;
            }
            if (hatredAttack.HasValue) { TickHatredAttack(now); return true; }
            // Rider-dive countdown: when it expires, a fight dive is tried; if that fails, the
            // next decision waits 2 scaled seconds.
            if (hatredRiderDiveAt > 0d)
            {
                if (now < hatredRiderDiveAt) return true;
                hatredRiderDiveAt = 0d;
                if (StartFightDive()) return true;
                hatredNextDecision = now + 2f * JormungandrCombatClock.Rate;
                return true;
            }
            if (UpdateHatredNativeBite(now)) return true;
            // Automatic fighting pauses while automatic mode is off, the debug menu is open, a
            // pose is releasing or a water rescue is closing; the first of these is logged as the
            // reason.
            if (!AutomaticFight || JormungandrCombatDebugMenu.IsOpen ||
                HatredReleasing || boss.WaterRescueClosing)
            {
                ObserveHatredGate(now, AutomaticFight ? JormungandrCombatDebugMenu.IsOpen ? "menu_open" :
                    HatredReleasing ? "pose_recovery" : "water_rescue" : "automatic_off");
                return true;
            }
            if (fightDive && !Dive.Present)
            { fightDive = false; hatredNextDecision = now + 2f * JormungandrCombatClock.Rate; }
            // Waits while any motion is reserved or any decision or offense cooldown is still
            // pending.
            if (Dive.Present || scheduler.Running.Count > 0 || rearPose.IsSettling(now) ||
                testPose.HasResidual(now) || now < lastBreachReturnUntil || now < hatredNextDecision || now < nextOffense)
            { ObserveHatredGate(now, "motion_reservation_or_cooldown"); return true; }
            if (JormungandrNetworkSession.DrainRegular) return true;
            Player hatredDecisionTarget = SelectDecisionTarget(now, true);
            if (!EligibleDecisionTarget(hatredDecisionTarget)) { ObserveHatredGate(now, "no_target"); return true; }
            JormTarget tags = boss.Targeting.Classify(hatredDecisionTarget);
            bool onBoss = JormTargetRules.OnBoss(tags);
            float headDistance = Vector3.Distance(boss.Point(0f), hatredDecisionTarget.transform.position);
            // A set rune bone gives Wundenzorn first claim on the target.
            if (hatredRuneBone >= 0 &&
                StartHatredAttack(JormHateSkill.Wundenzorn, hatredDecisionTarget, now, false, false))
                return true;
            bool nativeCandidate = NativeBiteCandidateReason(hatredDecisionTarget, tags, now) == "eligible";
            // At most once per 45 seconds, unscaled, a stance opportunity is offered. It is
            // skipped when an eligible native bite scores at least as high as TruegerischeRuhe.
            if (now >= hatredNextStance && HeavyReady(JormHeavyStance.Rise) &&
                !(nativeCandidate && HatredScore(NativeBiteChoice, tags) >=
                HatredScore((int)JormHateSkill.TruegerischeRuhe, tags)))
            {
                // The opportunity index advances on every offer, whether or not a dive follows.
                bool allow = JormHatredRules.DiveOpportunity(hatredStanceOpportunity++);
                hatredNextStance = now + 45d;
                JormungandrDiagnostics.Event("HASS_DIVE_OPPORTUNITY",
                    "index=" + (hatredStanceOpportunity - 1) + " allow=" + allow);
                // A rider on the boss gets a 5-second warning and a cue before the dive starts.
                if (allow && onBoss && HeavyReady(JormHeavyStance.Dive))
                {
                    hatredRiderDiveAt = now + 5f * JormungandrCombatClock.Rate;
                    HatredNotice("Abtauchen", hatredRiderDiveAt);
                    hatredEffects.HatredCue(-1);
                    JormungandrDiagnostics.Event("HASS_RIDER_DIVE_WARNING", "seconds=5");
                    return true;
                }
                // Without a rider, a direct fight dive is tried first, then BlindeWut.
                if (allow && StartFightDive()) return true;
                if (HatredCandidateReason(JormHateSkill.BlindeWut, hatredDecisionTarget, tags, headDistance, now) == "eligible" &&
                    StartHatredAttack(JormHateSkill.BlindeWut, hatredDecisionTarget, now, false, false))
                    return true;
            }
            int used = 0;
            // The rotating start offset is masked to non-negative so counter wraparound never
            // yields a negative remainder; with 12 slots, a counter of 25 gives offset 1.
            int offset = unchecked((hatredChoice++) & 0x7fffffff) % (NativeBiteChoice + 1);
            // Candidate reasons and use counts are built only when advanced attack-choice capture
            // is on.
            if (JormungandrDiagnostics.Advanced(JormungandrDiagnostics.CaptureOption.AttackChoices))
            {
                StringBuilder candidates = new StringBuilder();
                for (int i = 0; i < NativeBiteChoice; i++)
                    candidates.Append((JormHateSkill)i).Append(':')
                        .Append(HatredCandidateReason((JormHateSkill)i, hatredDecisionTarget, tags, headDistance, now))
                        .Append('/').Append(hatredMainUses[i]).Append(' ');
                candidates.Append("NativeBite:").Append(
                    NativeBiteCandidateReason(hatredDecisionTarget, tags, now)).Append('/')
                    .Append(hatredMainUses[NativeBiteChoice]);
                JormungandrDiagnostics.Trace(
                    JormungandrDiagnostics.CaptureOption.AttackChoices, "HASS_CANDIDATES",
                    "player=" + hatredDecisionTarget.GetPlayerID() + " tags=" + tags +
                    " headDistance=" + headDistance + " candidates=" + candidates);
            }
            // Repeatedly picks the highest-scoring eligible slot not yet tried. The strict
            // comparison lets the rotated order break ties. The last slot is the native bite; the
            // others map to JormHateSkill values.
            for (int i = 0; i < NativeBiteChoice + 1; i++)
            {
                int pick = -1, pickScore = int.MinValue;
                for (int j = 0; j < NativeBiteChoice + 1; j++)
                {
                    int k = (j + offset) % (NativeBiteChoice + 1);
                    if ((used & (1 << k)) != 0) continue;
                    if ((k == NativeBiteChoice ?
                        NativeBiteCandidateReason(hatredDecisionTarget, tags, now) :
                        HatredCandidateReason((JormHateSkill)k, hatredDecisionTarget, tags, headDistance, now)) != "eligible") continue;
                    int score = HatredScore(k, tags);
                    if (score > pickScore) { pick = k; pickScore = score; }
                }
                // Stops as soon as no eligible slot remains.
                if (pick < 0) break;
                used |= 1 << pick;
                if (pick == NativeBiteChoice)
                {
                    Choice("hatred_main", "NativeBite", hatredDecisionTarget,
                        "selected_by_situation_and_usage");
                    if (TryStartHatredNativeBite(hatredDecisionTarget, tags, now, out string nativeReason))
                            return true;
                    Choice("hatred_main", "NativeBite", hatredDecisionTarget, nativeReason);
                    // A failed native bite logs its reason, and the loop moves on to the next best
                    // slot.
                    continue;
                }
                var skill = (JormHateSkill)pick;
                Choice("hatred_main", skill.ToString(), hatredDecisionTarget,
                    "selected_by_situation_and_usage");
                if (StartHatredAttack(skill, hatredDecisionTarget, now, false, false)) return true;
            }
            // When nothing started, the next decision comes 0.45 seconds later, not scaled by
            // Rate.
            hatredNextDecision = now + 0.45;
            return true;
        }

        /// <summary>
        /// While a breaker dive runs, each newly completed finale counts as one landed breaker.
        /// When the dive ends, the next special waits 1.5 scaled seconds.
        /// </summary>
        private void TickHatredBreakers(double now)
        {
            if (hatredBreakerRunning)
            {
                if (Dive.CompletedFinales > hatredDiveLanded)
                {
                    hatredDiveLanded = Dive.CompletedFinales;
                    hatredSequence.LandedBreaker();
                    Plugin.Instance?.SaveResourceProgress(boss);
                    JormungandrDiagnostics.Event("HASS_WELTENGRIFF_LANDING",
                        "state=" + hatredSequence.Encode);
                }
                if (Dive.Present) return;
                hatredBreakerRunning = false;
                hatredSpecialRetry = now + 1.5 * JormungandrCombatClock.Rate;
                return;
            }
            if (Dive.Present) return;
            // When the dive fails to start, it retries after 3 scaled seconds.
            if (!Dive.Start(false, out string failure, true))
            {
                hatredSpecialRetry = now + 3f * JormungandrCombatClock.Rate;
                JormungandrDiagnostics.Event("HASS_SPECIAL_RETRY",
                    "id=Weltengriff reason=" + failure);
                return;
            }
            Dive.ConfigureFight(5);
            // World grip gets the remaining breaker count, so with Breakers = 1 it is 3.
            Dive.ConfigureWorldGrip(4 - hatredSequence.Breakers);
            Dive.RequestFightFinale();
            // Snapshots the finale count so that only finales from this dive count as landings.
            hatredDiveLanded = Dive.CompletedFinales;
            hatredBreakerRunning = fightDive = true;
            HatredNotice("Weltengriff · " + (hatredSequence.Breakers + 1) + "/4",
                now + 5f * JormungandrCombatClock.Rate);
        }
    }
}
