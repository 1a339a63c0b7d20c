/*
 * Holds the combat controller's fields and its F6 test-menu entry points, along with the hooks
 * that decide when the running attack state may be released, checkpointed or restored over the
 * network. Each debug entry first runs a chain of guards. DebugCanAbortActions handles the
 * local-test and mandatory-sequence checks, and DebugAttackReady or DebugHatredReady add the busy
 * checks. Only then does an entry clear the scheduler cooldown for the chosen action id, turn off
 * AutomaticFight, start the real attack and log a diagnostics event. CaptureBreachResume and
 * RestoreBreachResume both go through BreachResumeAllowed and build the same hatred round and step
 * arguments, so a checkpoint taken on one side is checked against the same phase on the other.
 * CanReleaseAttack gives breaches priority over specials, and specials priority over the general
 * busy test.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace JormungandrWorldSerpent
{
    [DefaultExecutionOrder(600)]
    public sealed partial class JormungandrCombatController : MonoBehaviour
    {
        /// <summary>
        /// debugNormalBreaches is set only by DebugRealMechanic case 8 and keeps
        /// BreachResumeAllowed false. debugDirectMechanic is true only while DebugRealMechanic's
        /// switch runs and is reset in a finally block. DebugFinishManualCoil refuses to run unless
        /// debugManualCoil is true.
        /// </summary>
        private bool debugNormalBreaches, debugManualCoil, debugDirectMechanic;
        private JormungandrWorldBoss boss;
        private JormungandrPeaceful peaceful;
        private JormungandrFeeding feeding;
        private double nextPeace;
        /// <summary>
        /// Its Running count must be zero before a debug attack starts, a hatred test runs or a
        /// breach checkpoint is released, and DebugClearCooldown lets the menu bypass an action's
        /// cooldown by id.
        /// </summary>
        private JormungandrActionScheduler scheduler;
        private float nextPostureLog, nextPoseLog;
        /// <summary>
        /// Fall, hold and rise lengths of a stagger; together they add up to 15.0 on the same
        /// clock.
        /// </summary>
        private const double StaggerFall = 1.35;
        private const double StaggerHold = 12.0;
        private const double StaggerRise = 1.65;
        private const float RageThreshold = 0.08f;
        /// <summary>
        /// A non-null fightAction or fightCoil counts as busy in DebugAttackReady, DebugHatredReady
        /// and CanReleaseAttack.
        /// </summary>
        private JormRunningAction fightAction;
        private Player fightTarget;
        private Vector3 bitePoint;
        private JormRunningAction fightCoil;
        private int stanceMood, stanceStep;
        private bool lastStanceWasDive, fightDive, coilEnding, coilFallbackRain;
        private double nextStance, nextStanceSkill;
        private int rageStep;
        /// <summary>
        /// Started directly by DebugRealMechanic case 8. Its Active and HasPendingResume flags send
        /// CanReleaseAttack into the breach-checkpoint path.
        /// </summary>
        private JormungandrRageBreaches rageBreaches;
        private double nextRageBreach;
        private float sealedStartedAt;
        private int observedSeal;
        private JormActionDefinition[] rageSkills;
        private int rageVolleyShots;
        /// <summary>
        /// Id of the action that DebugRealClassic builds inline on the Head resource; the same id
        /// is used to clear its cooldown.
        /// </summary>
        private const string RageGift = "Fight_RageGift";
        private bool attackStartedOnBoss, attackDismounted, staggerSplash;
        private double firstPhaseTurnUntil;
        private int coilUseOrder;
        private double coilHoldEnds;
        private bool coilCounterOpened, fightFired, biteLocked, nextPassiveIsFeint;
        private double nextPassive, headPoisonUntil, headPoisonTick;
        private bool headPoisonPreview;
        private Vector3 coilAim, coilCorrection;
        private bool finaleTargetChosen, finaleAimLocked, finaleHasAim;
        private const float FinaleTargetRange = 95f;
        private Vector3 hatredBiteOrigin;
        private Player coilTarget;
        private const string HeadPoison = "Fight_Kopfgift";
        private float staggerDamage, fightDamage;
        private double nextDecision, nextOffense;
        private const string FightLook = "Fight_Blick";
        private const string FightSpit = "Fight_Spucken";
        private Player spitTarget;
        private string spitSource;
        private int staggerSpent;
        /// <summary>
        /// Static, so one set of these textures is shared by every controller instance, while the
        /// GUIStyles are per instance.
        /// </summary>
        private static Texture2D bossFrame, bossGrayFrame, bossFill;
        private GUIStyle bossPhase, bossNumbers;
        private double nextPaceSample;
        private bool shipRing, shipRingClockwise, shipRingReleased;
        private Vector3 shipRingCenter, shipRingExit, shipRingBreakPoint;
        private float shipRingRadius;
        private double shipRingReleaseAt, shipRingGapWatch;
        private bool shipRingEscaped, shipRingCracked;
        private bool ringBiteUsed, preferRingBite, ringBiteEligible;
        private double ringBiteBaitAt, ringBiteWarningAt, ringBiteImpactAt;
        private Vector3 ringBiteOrigin, ringBiteHeading;
        private float ringBiteLength;
        private const double RingBiteLungeSeconds = 0.6;
        private bool pincerUsed, pincerHeadHit, pincerTailHit, pincerTailStopped;
        private double pincerAt, pincerHeadWarningAt, pincerTailWarningAt, pincerHeadImpactAt;
        private bool pincerTailScaleVisible;
        private Vector3 pincerBow, pincerStern, pincerTailScale;
        private const float PincerHeadRadius = 15f, PincerTailRadius = 16f, PincerLateralOffset = 29f;
        private RiseFollow riseFollow;
        private JormRunningAction riseAction;
        private Player riseTarget;
        private double nextRiseFollow, riseStarted, riseHeadUntil, riseSecondWarningAt;
        private bool riseImpact, riseSecondImpact, riseSecond, riseReward;
        private Vector3 riseOrigin, riseDirection, riseSecondPoint;
        private int riseDangerousSide;
        /// <summary>
        /// These marker numbers do not overlap with the other marker constants declared here (2–7,
        /// 20–21, 24–26, 29–35).
        /// </summary>
        private const int ClassicStrikeMarker = 33;
        private const int CoilShakeMarker = 34;
        private double classicStrikeWarningAt, plungeWarningAt, cleanEvadeUntil, nextCleanEvade;
        private bool classicStrikeRider, classicStrikeAimed;
        private Vector3 classicStrikePoint;
        private Player cleanEvadePlayer;
        private string cleanEvadeSource;
        private const int BiteApproachMarker = 29, BodyRefugeMarker = 30, SlamWaterLeft = 31, SlamWaterRight = 32;
        private double legacyWarningAt, slamWaterWarningAt;
        private float lastCombatWaveCrest;
        private Vector3 slamLeftPoint, slamRightPoint;
        private bool biteDodged, rollWentClear, slamLeftWet, slamRightWet, nextWaveReversed;
        private double nextRecontactHint;
        private Player poisonEvadePlayer;
        private float diagNextTargets;
        private const int NativeBiteChoice = 16;
        private double nextHatredGateAudit, nextDynamicPick;
        private static Texture2D hateFrame, hateGlow;
        private double hatredNextDecision, hatredNextStance, hatredRuneReady, hatredHornAt, hatredHornWarning;
        private int hatredChoice, hatredStanceOpportunity, hatredDiveLanded, hatredDebugLanded;
        private bool hatredSpecial, hatredBreakerRunning, hatredHornPending;
        private double hatredSpecialRetry, hatredRiderDiveAt;
        private JormungandrFinaleCrest hatredHorn;
        private Vector3 hatredHornPoint, hatredHornDirection;
        private Vector3 hatredPlayerVelocity, hatredLastPlayerPoint;
        private Player hatredLastPlayer;
        private double hatredLastPlayerAt;
        private bool hatredTransitVisible;
        private Vector3 mawDirection, mawRainCenter, mawPreviousCore;
        private bool mawOceanSweep;
        private float mawDamage, mawArenaRadius;
        private double mawPreviousAge, mawFinishAge;
        private int mawOrbCount;
        private bool mawFired, mawDirectionLocked;
        private double parallelDecision, parallelMarkerAt;
        private HatredCast currentHatred;
        private double regionalHatredDecision;

        internal const string RegularTag = "~REGULAR457=";
        private const int RegularPayloadLimit = 5200;
        private const int RegularTimers = 30;

        internal const string SpecialTag = "~SPECIAL456=";
        private SpecialRecord pendingSpecial;
        private double specialHoldEnd, specialHoldAt;

        /// <summary>
        /// Upper bound for the index that DebugZoneName and DebugRealZone accept.
        /// </summary>
        internal static int DebugZoneCount { get { return SituationalMoves.Length; } }
        /// <summary>
        /// The index must lie between 0 and DebugZoneCount - 1, because SituationalMoves is indexed
        /// with no check. For an Item1 id of "Fight_Zone_Vorbeibiss" the label starts "Vorbeibiss |
        /// P", followed by Item2, " | " and the target flags in Item3.
        /// </summary>
        internal static string DebugZoneName(int i)
        {
            return SituationalMoves[i].Item1.Id.Replace("Fight_Zone_", "") + " | P"
                + SituationalMoves[i].Item2 + " | " + SituationalMoves[i].Item3;
        }

        /// <summary>
        /// Base gate used by every debug start. It returns false with a user-facing reason and sets
        /// reason to an empty string only on success.
        /// </summary>
        internal bool DebugCanAbortActions(out string reason)
        {
            // Both null-conditional comparisons fail closed. A null Plugin.Instance makes the
            // first test true and rejects, and SharedHealth?.Dead != false rejects a dead boss and
            // a missing SharedHealth alike.
            if (!Plugin.TestActionsEnabled || !JormungandrCombatDebugMenu.CanDispatch ||
                Plugin.Instance?.IsManagedLocalBoss(boss) != true ||
                !JormungandrNetworkSession.CanSimulate || boss.SharedHealth?.Dead != false)
            {
                reason = "Nur im lokalen F6-Test am lebenden Boss.";
                return false;
            }
            // A forced or pending HP-driven sequence blocks the menu. After a breach, only
            // hatredDebugAction value 2 is let through the gate.
            if (ForcedAchtzaehne || RageSpecialPending || hatredSpecial ||
                (postBreachGate && hatredDebugAction != 2))
            {
                reason = "Echte HP-Pflichtsequenz hat Vorrang; F6 darf sie nicht überspringen.";
                return false;
            }
            reason = "";
            return true;
        }
        /// <summary>
        /// Drops a queued return bite so that a manually chosen skill can take its place. This is
        /// skipped while a scenario runs, because the scenario owns that state.
        /// </summary>
        private void DebugReleasePendingReturn()
        {
            if (awaitingReturn && !ScenarioActive)
            {
                awaitingReturn = false;
                ClearReturnBite();
                JormungandrDiagnostics.Event("F6_RETURN_REPLACED", "reason=manual_skill_selection");
            }
        }

        /// <summary>
        /// Stance requests accept Roaming or Engaged, but a damaging one needs Engaged plus a valid
        /// encounter player. Nothing is changed until every check has passed, and then automatic
        /// fighting is switched off and any pending return is released.
        /// </summary>
        internal bool DebugPrepareStanceRequest(bool damage, out string reason)
        {
            if (!DebugCanAbortActions(out reason)) return false;
            if (state != JormCombatState.Roaming && state != JormCombatState.Engaged)
            {
                reason = "Bosscontroller nicht bereit: " + state;
                return false;
            }
            if (damage && (state != JormCombatState.Engaged || !IsEncounterPlayer(FocusPlayer)))
            {
                reason = "Echter Schaden braucht einen aktiven Kampf und einen gültigen Spieler in der Domäne.";
                return false;
            }
            AutomaticFight = false;
            DebugReleasePendingReturn();
            reason = "";
            return true;
        }

        /// <summary>
        /// Hatred-only readiness check. Any running action, dive, breach, transit, coil, rise,
        /// rush, scenario, stagger or leftover rear or test pose blends makes it refuse, so a
        /// hatred test starts from a fully idle rig.
        /// </summary>
        private bool DebugHatredReady(out string reason)
        {
            if (!DebugCanAbortActions(out reason)) return false;
            if (!boss.Emotes.SeaHatred || state != JormCombatState.Engaged || !IsEncounterPlayer(FocusPlayer))
            {
                reason = "Lebender Hassboss im aktiven Kampf mit gültigem Spieler erforderlich.";
                return false;
            }
            if (HatredBusy || hatredDebugAction >= 0 || HatredNativeBiteActive || Dive.Present ||
                rageBreaches.Active || scheduler.Running.Count != 0 || fightAction != null ||
                transitAttack != TransitAttack.None || fightCoil != null || riseAction != null ||
                rushTarget != null || ScenarioActive || StaggerActive || rearPose.IsSettling(JormungandrCombatClock.Now) ||
                testPose.HasResidual(JormungandrCombatClock.Now))
            {
                reason = "Vorherige Aktion / Rückblendung erst abschließen.";
                return false;
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Refresh runs first so that every later check sees current state. The local-test check is
        /// repeated here so that it reports its shorter message before DebugCanAbortActions runs.
        /// </summary>
        private bool DebugAttackReady(out string reason)
        {
            Refresh();
            if (!Plugin.TestActionsEnabled || !JormungandrCombatDebugMenu.CanDispatch ||
                Plugin.Instance?.IsManagedLocalBoss(boss) != true ||
                !JormungandrNetworkSession.CanSimulate)
            {
                reason = "Nur im lokalen F6-Test.";
                return false;
            }
            if (!DebugCanAbortActions(out reason)) return false;
            // Hatred bosses are rejected here because they go through DebugHatredReady instead.
            if (state != JormCombatState.Engaged || !IsEncounterPlayer(FocusPlayer) || boss.Emotes.SeaHatred)
            {
                reason = "Normalen Boss im aktiven Kampf und in Reichweite testen; Hass hat eigene Tests.";
                return false;
            }
            // Runs before the busy test. A pending return outside a scenario is therefore cleared
            // and does not block, while one inside a scenario is caught by ScenarioActive. The
            // release still happens even if the busy test below then rejects.
            DebugReleasePendingReturn();
            if (ForcedAchtzaehne || RageSpecialPending || StaggerActive || ScenarioActive || Dive.Present ||
                Threat.Busy || scheduler.Running.Count != 0 || fightAction != null ||
                transitAttack != TransitAttack.None || awaitingReturn || BoardOrCounterWindow ||
                rageBreaches.Active || rushTarget != null || riseAction != null || fightCoil != null ||
                AwaitingAttackRecovery(JormungandrCombatClock.Now) || spitArrives >= 0d ||
                testPose.HasResidual(JormungandrCombatClock.Now) || rearPose.IsSettling(JormungandrCombatClock.Now))
            {
                reason = "Vorherige Aktion / Spezialphase / Erholung erst abschließen.";
                return false;
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Starts one SituationalMoves entry for the focus player after the same situation and
        /// range checks as a normal pick.
        /// </summary>
        internal bool DebugRealZone(int index, out string reason)
        {
            if (!DebugAttackReady(out reason)) return false;
            if (index < 0 || index >= SituationalMoves.Length)
            {
                reason = "Unbekannter Angriff";
                return false;
            }
            Player target = FocusPlayer;
            JormTarget situation = boss.Targeting.Classify(target);
            var move = SituationalMoves[index];
            // The target's situation flags must overlap the move's Item3. It must also lie within
            // Item5 of boss.Point(Item4), compared as squares: with Item5 at 20, a target 15 away
            // gives 225, which is under 400 and passes.
            if ((situation & move.Item3) == 0 ||
                (boss.Point(move.Item4) - target.transform.position).sqrMagnitude > move.Item5 * move.Item5)
            {
                reason = "Passende Zielposition/Reichweite erforderlich: " + move.Item3;
                return false;
            }
            scheduler.DebugClearCooldown(move.Item1.Id);
            // Automatic fighting is switched off before the start attempt, so it stays off even
            // when StartSelectedZone returns false.
            AutomaticFight = false;
            bool started = StartSelectedZone(index, target, situation, JormungandrCombatClock.Now);
            reason = started ? "Echter Angriff gestartet: " + move.Item1.Id
                : "Angriff durch aktuelle Reichweite oder Ressourcen blockiert.";
            JormungandrDiagnostics.Event("F6_REAL_ATTACK", "id=" + move.Item1.Id +
                " started=" + started + " situation=" + situation);
            return started;
        }

        /// <summary>
        /// Starts one of the classic or rage actions with a per-action value passed as StartFight's
        /// third argument. The index is bounded by DebugClassicNames, so that list must not be
        /// longer than the 17 entries of definitions and timing.
        /// </summary>
        internal bool DebugRealClassic(int index, out string reason)
        {
            if (!DebugAttackReady(out reason)) return false;
            if (index < 0 || index >= DebugClassicNames.Length)
            {
                reason = "Unbekannter Angriff";
                return false;
            }
            var definitions = new JormActionDefinition[]
            {
                FightBiteSpec, Tests[21], FightFlankSpec, FightWaveSpec, FightSlamSpec,
                FightRollSpec, Tests[23], Tests[24], Tests[25], FightSpitSpec, HeadPoisonSpec,
                new JormActionDefinition(RageGift, JormBodyResource.Head, 2.4, 0.4, 1.7, 4.0),
                RageVolley, RageSnap, RageBurst, RageWhip, RageSweeps
            };
            // Parallel to definitions, entry for entry. The zero entries used below are
            // overwritten from Mood before use, and the others are fixed.
            float[] timing = { 0f, 32f, 0f, 0f, 0f, 24f, 34f, 28f, 0f, 0f, 12f, 9f, 30f, 38f, 36f, 42f, 34f };
            // Mood is clamped into BiteDamage's range, so Mood 0 or below uses the first entry and
            // a Mood above the array length uses the last.
            timing[0] = BiteDamage[Mathf.Clamp(Mood - 1, 0, BiteDamage.Length - 1)];
            // With Mood 2, entries 2, 3 and 4 each become 18 and entry 9 becomes 26. Entry 8 is 24
            // at AttackTier 3 or above and otherwise also 18.
            timing[2] = timing[3] = 14f + 2f * Mood;
            timing[4] = 12f + 3f * Mood;
            timing[8] = AttackTier >= 3 ? 24f : 14f + 2f * Mood;
            timing[9] = 20f + 3f * Mood;
            float age = timing[index];
            AutomaticFight = false;
            JormActionDefinition definition = definitions[index];
            scheduler.DebugClearCooldown(definition.Id);
            // The roll keeps a separate timer besides the scheduler cooldown, so that timer is
            // zeroed as well, or the roll could still be refused.
            if (definition.Id == FightRollSpec.Id) nextRoll = 0d;
            bool started = StartFight(definition, FocusPlayer, age, JormungandrCombatClock.Now);
            reason = started ? "Echter Angriff gestartet: " + definition.Id
                : "Angriff durch aktuelle Reichweite oder Ressourcen blockiert.";
            JormungandrDiagnostics.Event("F6_REAL_ATTACK", "id=" + definition.Id + " started=" + started);
            return started;
        }

        /// <summary>
        /// Maps a menu index to a mechanic. Transit cases only try when the target has the matching
        /// situation flag, so started stays false otherwise. An unknown index starts nothing and
        /// reports the generic reason.
        /// </summary>
        internal bool DebugRealMechanic(int index, out string reason)
        {
            if (!DebugAttackReady(out reason)) return false;
            Player target = FocusPlayer;
            JormTarget situation = boss.Targeting.Classify(target);
            double now = JormungandrCombatClock.Now;
            bool started = false;
            string localReason = "";
            debugDirectMechanic = true;
            try
            {
            switch (index)
            {
            case 0: if ((situation & JormTarget.OnHead) != 0) started = TryStartTransitAttack(target, situation, now, TransitAttack.NeckFold); break;
            case 1: if ((situation & JormTarget.OnTail) != 0) started = TryStartTransitAttack(target, situation, now, TransitAttack.TailBrace); break;
            case 2: if ((situation & JormTarget.OnBody) != 0) started = TryStartTransitAttack(target, situation, now, TransitAttack.Scissor); break;
            case 3: if ((situation & (JormTarget.OnBoat | JormTarget.InWater)) != 0) started = TryStartTransitAttack(target, situation, now, TransitAttack.PassingWave); break;
            case 4: started = TryStartShipRush(target, situation, now); break;
            case 5: scheduler.DebugClearCooldown(Tests[11].Id); started = TryStartRiseFollow(target, situation, now); break;
            case 6: started = StartFightDive(out localReason); break;
            // Cases 7, 10 and 11 differ only in StartCoil's third argument (0, 1 or 2), and each
            // clears the Tests[14] cooldown first.
            case 7: scheduler.DebugClearCooldown(Tests[14].Id); started = StartCoil(now, false, 0); break;
            case 8:
                started = rageBreaches.Start(now, target.transform.position);
                // Marks these breaches as menu-started, which keeps BreachResumeAllowed false
                // for them.
                debugNormalBreaches = started;
                // Reason order is success text first, then localReason from the dive or breach
                // start, then the generic text.
                if (!started) localReason = "Achtzähne: " + rageBreaches.LastStartFailure;
                break;
            case 9: if ((situation & JormTarget.OnHead) != 0) started = TryStartTransitAttack(target, situation, now, TransitAttack.CrownSweep); break;
            case 10: scheduler.DebugClearCooldown(Tests[14].Id); started = StartCoil(now, false, 1); break;
            case 11: scheduler.DebugClearCooldown(Tests[14].Id); started = StartCoil(now, false, 2); break;
            }
            }
            finally { debugDirectMechanic = false; }
            // Unlike DebugRealZone, AutomaticFight is turned off only when something actually
            // started.
            if (started) AutomaticFight = false;
            reason = started ? "Kampfmechanik gestartet." : !string.IsNullOrEmpty(localReason) ? localReason
                : "Reale Reiter-, Positions-, Routen- oder Sicherheitsbedingung nicht erfüllt.";
            JormungandrDiagnostics.Event("F6_REAL_MECHANIC", "index=" + index +
                " started=" + started + " tags=" + situation);
            return started;
        }

        /// <summary>
        /// Same coil start as DebugRealMechanic case 7, but with StartCoil's second argument set to
        /// true.
        /// </summary>
        internal bool DebugStartManualCoil(out string reason)
        {
            if (!DebugAttackReady(out reason)) return false;
            scheduler.DebugClearCooldown(Tests[14].Id);
            bool started = StartCoil(JormungandrCombatClock.Now, true, 0);
            if (started) AutomaticFight = false;
            reason = started ? "Manuelle Drohspirale mit echtem Schaden." : "Drohspirale konnte nicht gestartet werden.";
            return started;
        }

        /// <summary>
        /// Ends a standing manual coil with a bite onto a player chosen from the bite muzzle. The
        /// coil must be held, Threat must be idle and coilEnding must still be false.
        /// </summary>
        internal bool DebugFinishManualCoil(out string reason)
        {
            if (!Plugin.TestActionsEnabled || !JormungandrCombatDebugMenu.CanDispatch ||
                Plugin.Instance?.IsManagedLocalBoss(boss) != true || ForcedAchtzaehne ||
                RageSpecialPending || !debugManualCoil || fightCoil == null || !ThreatHolding ||
                Threat.Busy || coilEnding)
            {
                reason = "Manuelle Drohspirale muss stehen, Kopf muss frei sein.";
                return false;
            }
            Vector3 muzzle = boss.BiteMuzzle(boss.HeadBone);
            if (SelectFinaleTarget(muzzle) == null)
            {
                reason = "Bisssturz benötigt ein gültiges Spielerziel vor dem Maul.";
                return false;
            }
            // coilEnding is set before FinishHold, and because the guard above tests it, a second
            // call during the same ending is refused.
            coilEnding = true;
            fightCoil.FinishHold(JormungandrCombatClock.Now, 36.6, false);
            JormungandrDiagnostics.Event("F6_REAL_ATTACK", "id=Fight_Bisssturz started=true");
            reason = "Echter Bisssturz vorbereitet.";
            return true;
        }

        /// <summary>
        /// Deals one damage profile to the local player and nobody else. The player must be alive,
        /// in the encounter and not inside a scenario.
        /// </summary>
        internal bool DebugDamageProbe(int index, Player target, out string reason)
        {
            if (!Plugin.TestActionsEnabled || Plugin.Instance?.IsManagedLocalBoss(boss) != true ||
                !JormungandrNetworkSession.CanSimulate || target == null ||
                target != Player.m_localPlayer || ((Character)target).IsDead() ||
                index < 0 || index >= JormungandrAttackDamage.Profiles.Length ||
                !IsEncounterPlayer(target) || ScenarioActive)
            {
                reason = "Schadensprobe abgebrochen: lokaler Charakter/Boss/Arena nicht bereit.";
                return false;
            }
            var profile = JormungandrAttackDamage.Profiles[index];
            // The hit point is fixed at 3 units in front of the player's center, with no attack
            // shape behind it, which the logged geometry=false records.
            Vector3 sample = ((Character)target).GetCenterPoint() + target.transform.forward * 3f;
            JormungandrDiagnostics.Event("F6_DAMAGE_PROBE", "source=" + profile.Id +
                " sample=" + profile.Sample + " geometry=false");
            // Damage is profile.Sample scaled by the boss's PlayerDamage. For example, a Sample of
            // 40 at 1.5 gives 60.
            FightHit(target, sample, profile.Sample * boss.Emotes.PlayerDamage, profile.Id,
                double.NaN, profile.Poison, true, "F6_DamageProbe");
            reason = "Schadensprobe ausgeführt: " + profile.Id;
            return true;
        }

        /// <summary>
        /// True only during a forced Achtzaehne outside the post-breach gate and outside
        /// menu-started breaches or hatred debug actions. On a hatred boss it also requires the
        /// hatred sequence to be at the Achtzaehne step.
        /// </summary>
        internal bool BreachResumeAllowed => ForcedAchtzaehne && !postBreachGate &&
            !debugNormalBreaches && hatredDebugAction < 0 && (!boss.Emotes.SeaHatred ||
            hatredSequence.Current == JormHateSpecial.Achtzaehne);
        /// <summary>
        /// Returns an empty string whenever a resume is not allowed, and CanReleaseAttack treats
        /// that as no checkpoint. A normal boss records round and step as 0.
        /// </summary>
        internal string CaptureBreachResume()
        {
            // A null rageBreaches also yields the empty string.
            if (!BreachResumeAllowed || rageBreaches == null) return "";
            bool hatred = boss.Emotes.SeaHatred;
            return rageBreaches.CaptureResume(hatred, hatred ? hatredSequence.Round : 0,
                hatred ? hatredSequence.Step : 0);
        }
        /// <summary>
        /// An empty payload is ignored. Only a remote controller applies a resume. A rejected
        /// payload is logged rather than thrown. The round and step arguments are built the same
        /// way as in CaptureBreachResume.
        /// </summary>
        internal void RestoreBreachResume(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return;
            bool hatred = boss.Emotes.SeaHatred;
            // Short-circuiting means QueueResume runs only on a remote controller with resume
            // allowed. All three failure paths log the same event.
            if (!JormungandrNetworkSession.RemoteController || !BreachResumeAllowed ||
                !rageBreaches.QueueResume(payload, hatred, hatred ? hatredSequence.Round : 0,
                    hatred ? hatredSequence.Step : 0))
                JormungandrDiagnostics.Event("NET_BREACH_RESTORE_REJECT", "reason=invalid_payload_or_phase");
        }
        /// <summary>
        /// Both out flags and reason are reset first, so every return leaves them defined. A true
        /// result with neither flag set means the controller is idle enough to release without a
        /// checkpoint.
        /// </summary>
        internal bool CanReleaseAttack(out bool requiresBreach, out bool requiresSpecial, out string reason)
        {
            requiresBreach = requiresSpecial = false;
            reason = "";
            if (boss == null || !boss.Ready || boss.MotionFirstFramePending || boss.SpawnEmergenceActive)
            {
                reason = "rig_not_stable";
                return false;
            }
            // The null-conditional guards mean that the unguarded rageBreaches uses below are
            // reached only when rageBreaches exists.
            if ((rageBreaches?.Active ?? false) || (rageBreaches?.HasPendingResume ?? false))
            {
                // A live breach may only be checkpointed at a committed boundary with nothing else
                // running. A queued resume skips the boundary requirement.
                if (!BreachResumeAllowed || scheduler == null || scheduler.Running.Count != 0 ||
                    Dive.Present || hatredAttack.HasValue || AnyRegionalHatredBusy || fightAction != null ||
                    fightCoil != null || BoardOrCounterWindow ||
                    (!rageBreaches.HasPendingResume && !rageBreaches.AtCommittedBoundary))
                {
                    reason = "breach_wait_committed_boundary";
                    return false;
                }
                // BreachResumeAllowed already held above, so an empty string here means
                // rageBreaches itself produced no checkpoint.
                if (CaptureBreachResume().Length == 0)
                {
                    reason = "breach_checkpoint_unavailable";
                    return false;
                }
                requiresBreach = true;
                return true;
            }
            // CanReleaseSpecial sets requiresSpecial. A false result with a non-empty reason stops
            // here, while an empty reason falls through to the general busy test.
            if (CanReleaseSpecial(out requiresSpecial, out reason)) return true;
            if (reason.Length > 0) return false;
            // Any in-flight action, window, recovery, head poison or transit blocks a plain
            // release.
            if (RegularLanesBusy || CoopCommitted || HasDiagnosticMotion || PausePatrol ||
                (Threat?.Active ?? false) || BoardOrCounterWindow || peaceful?.Action != null ||
                cleanEvadePlayer != null || ScenarioActive || ScenarioSettling || StaggerActive ||
                RollSettling || AwaitingAttackRecovery(JormungandrCombatClock.Now) ||
                headPoisonUntil > JormungandrCombatClock.Now || transitAttack != TransitAttack.None)
            {
                reason = "unsupported_active_action";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Uses the chosen crest's position, or boss.Point(0f) when that crest does not exist.
        /// </summary>
        internal Vector3 CrestAudioPoint(bool right)
        {
            JormungandrFinaleCrest crest = right ? rightCrest : leftCrest;
            return crest != null ? crest.transform.position : boss.Point(0f);
        }
        /// <summary>
        /// Empty when no feeding component exists, and RestoreFeeding then does nothing.
        /// </summary>
        internal string FeedingState => feeding?.Encode() ?? "";
        internal void RestoreFeeding(string state)
        {
            feeding?.Restore(state);
        }
        internal JormungandrDiveController Dive { get; private set; }
        internal JormungandrThreatTest Threat { get; private set; }
        private const int SituationalWarning = 6;
        private const int CrestMarker = 7;
        /// <summary>
        /// Only the Near flags and InWater, with none of the On flags, so a target riding the body
        /// never matches it.
        /// </summary>
        private const JormTarget OpenWater = JormTarget.NearHead | JormTarget.NearBody | JormTarget.NearTailNear | JormTarget.NearTailFar | JormTarget.InWater;
        private int zoneUseOrder;
        private JormBodyResource recentPressure, previousPressure;
        private double lastPressureAt, zoneWarningAt, spitWarningAt, swimBiteWarningAt, poisonFieldWarningAt;
        private bool zoneEscapeOffersBoarding;
        private JormTarget zoneSituation;
        private Vector3 zoneImpact;
        private double nextZoneAttack;
        private double nextClimbReaction;
        private Vector3 zoneAnchorLocal;
        private double tailOpeningUntil, lastBreachOpeningUntil, lastBreachReturnUntil, bodyCounterUntil;
        private Vector3 tailOpeningPoint, lastBreachShift;
        private bool armorShed, lastBiteResolved;
        private int woundSide;
        private Vector3 woundMarker;
        private Vector3 lastBiteOrigin, lastBiteDirection;
        private float lastBiteLength;
        private double lastBiteAt, lastBiteWarnedAt, lastBiteThrowAt, lastBiteOpeningUntil, lastBreachFadeAt;
        private double boardWindowStart, boardWindowEnd, nextBoardWindow;
        private double diveWarningEnd;
        private float boardWindowMinimumSpine;
        /// <summary>
        /// TransitAttack.None means idle. Any other value blocks debug starts, hatred tests and
        /// CanReleaseAttack.
        /// </summary>
        private TransitAttack transitAttack;
        private Player transitTarget;
        private double transitWarningAt, transitImpactAt, transitEndsAt, nextNeckFold, nextPassingWave, crownSweepOpenUntil;
        private double nextRoll;
        private double napeOpenUntil, tailBraceOpenUntil;
        private const int TransitZone = 24, NapeMarker = 25, WaveFront = 26;
        private const float PassingWaveLength = 66f, PassingWaveHalfWidth = 21f;
        private double nextTailBrace, nextScissor, secondTransitWarning;
        private bool transitSecondHit, transitPlayerHit, tailBraceStopped, preferCrownSweep;
        private int scissorSide;
        private int scissorCounterBone;
        private double scissorRedirectAt, nextHeadHazard;
        private double nextBodyAttack;
        private Vector3 scissorCounterPoint;
        private bool scissorCounterVisible;
        private Vector3 tailBraceMarker;
        private bool tailBraceMarkerVisible;
        private Vector3 waveOrigin, waveDirection;
        private float wavePreviousFront;
        private bool transitResolved, waveHit;
        private FightScenario scenario;
        private bool scenarioStarted, originalAwaitingReturn, scenarioRealDamage;
        private double scenarioStart, scenarioDeadline;
        private double originalOffense, originalBoard, originalHeadHazard, originalCrest, originalNextCrest, originalNeck, originalBody;
        private int scenarioRoute;
        private Vector3 scenarioApproach;
        private const double ScenarioReleaseLength = 2.2;
        private double scenarioReleaseUntil;
        private bool scenarioPoseCaptured;
        private const string ReturnBite = "Fight_Wiedereinstieg";
        /// <summary>
        /// Cleared by DebugReleasePendingReturn outside scenarios. While it is set,
        /// DebugAttackReady refuses.
        /// </summary>
        private bool awaitingReturn;
        private Player returningPlayer;
        private Vector3 returnOrigin, returnDirection;
        private float returnLength;
        private double returnWarningAt, returnImpactAt, returnRecoverUntil;
        private double finalPassUntil, nextFinalPass;
        private const int ShipRushMarker = 20, DiveWakeMarker = 21;
        private Player coursePlayer, rushTarget;
        private Ship courseShip;
        private Vector3 coursePoint, courseHeading, rushOrigin, rushHeading;
        private double courseSampleAt, courseHeld, rushStarted, rushImpactAt, nextRush;
        private float rushLength;
        private bool rushResolved, rushEvaded;
        private double nextWoundRecoil;
        private int deepWoundCount;
        private double lastDeepWoundWindow;
        private double guardedTailPoseAt, guardedTailWindowUntil, finalePoseAt, foldedHeadOpeningUntil;
        private bool guardedTailPending, foldedFinale, foldedBoardOffered;
        private const int FoldedHeadMarker = 35;
        private const float RearBoardingSpine = 62f;
        private string boardReason;
        private Player boardingTarget;
        private Player diveWarningTarget;
        /// <summary>
        /// These ids carry the "Fight_Zone_" prefix that DebugZoneName strips for display.
        /// </summary>
        private const string PassBite = "Fight_Zone_Vorbeibiss", TurnWake = "Fight_Zone_Wendegischt", PassTail = "Fight_Zone_Kielwirbel";
        private string lastRiderAttack;
        private string incomingAttack, urgentWarning, nextUrgentWarning, boardingHint;
        private double incomingAttackUntil, urgentWarningUntil, nextUrgentWarningUntil, boardingHintUntil;
        private const int BoardMarker = 5, LandingWarning = 2, SpitWarning = 3, BiteWarning = 4;
        private int boardWindowSide, boardLastSide;
        private int retrySide;
        private bool boardingEarned, boardingIsRetry;
        private Player retryPlayer;
        private float retryMinimumSpine;
        private double retryExpires;
        private double retryEligibleAt, boardMarkerMissingSince, nextBoardingDeclineLog;
        private float retryFoldSpine;
        /// <summary>
        /// While set, DebugCanAbortActions refuses unless hatredDebugAction is 2, and
        /// BreachResumeAllowed is false.
        /// </summary>
        private bool postBreachGate;
        private JormungandrFinaleCrest rightCrest, leftCrest;
        /// <summary>
        /// Null means no crest health values are queued.
        /// </summary>
        private (float right, float left)? queuedCrestHealth;
        private double crestBreakUntil, nextCrestBreak, crestNeckOpeningUntil;
        private Vector3 crestPoint;
        private bool crestExposed;
        private bool boardMarkerSeen;
        private double interruptedStanceUntil;
        private float nextRangedPaceCheck;
        private bool rangedOnlyParty;
        private Vector3 spitPoint;
        private float spitDamage;
        private JormRunningAction bodyImpact, tailImpact;
        private Vector3 previousTailTip;
        private Vector3 tailTravel;
        private JormRunningAction bodyRiderRelease;
        private bool stateKnown, suspendedCleanup;
        /// <summary>
        /// Stance requests accept Roaming or Engaged, while attack and hatred tests need Engaged.
        /// </summary>
        private JormCombatState state;
    }

    /// <summary>
    /// Engaged is pinned to 3, which matches its implicit position after Waiting 0, Emerging 1 and
    /// Roaming 2; Suspended and Defeated follow as 4 and 5.
    /// </summary>
    internal enum JormCombatState { Waiting, Emerging, Roaming, Engaged = 3, Suspended, Defeated }
}
