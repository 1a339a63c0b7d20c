/*
 * Drives the serpent boss's dive as a phase machine. Start enters Diving, Tick advances the phases
 * (Diving, Underwater, Warning, Jump, Recovery, then Idle, with Abort and Surfacing as exits), and
 * Apply poses the 82 spine bones every frame. Apply copies the live bone positions into basis,
 * builds a pose with a JormungandrDiveMotion, and writes the result to last and back onto the
 * bones. While Underwater, Skill places head or tail attacks, either as an eased offset or as a
 * hidden rigid teleport, and UpdateAttack resolves their hits. PrepareFinale plans the breach that
 * Warning, Jump and Recovery play out; a world grip chains several breaches. Skills and finales
 * need a captured pose (havePose), so Apply must run before them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using NVector3 = System.Numerics.Vector3;
using NQuaternion = System.Numerics.Quaternion;

namespace JormungandrWorldSerpent
{
internal sealed class JormungandrDiveController
{
	readonly JormungandrWorldBoss boss;
	readonly JormungandrCombatController owner;
	/// <summary>
	/// attackOffset is the horizontal shift of a placed skill, attackPivot the head bone it rotates
	/// about, and finaleOffset the small shift eased into the pose during Warning and Jump.
	/// </summary>
	NVector3 attackOffset, finaleOffset, attackPivot;
	/// <summary>
	/// attackTeleport marks a placement done as a hidden rotate-and-shift jump. finaleTeleport is
	/// latched from Freedom when the finale is prepared. The other three flags track whether a
	/// hidden return has happened yet.
	/// </summary>
	bool attackTeleport, finaleTeleport, recoveryReturned, hiddenAbort, abortReturned;
	/// <summary>
	/// Phase age at which the hidden abort teleport succeeded; the rise back to the swim pose is
	/// timed from it.
	/// </summary>
	double abortReturnAge;
	/// <summary>
	/// Drop, in metres, that pushes the highest bone at cancel time 42 m below sea level before the
	/// hidden abort return.
	/// </summary>
	float abortLowering;
	/// <summary>
	/// hiddenBlockLogAt throttles the deferred-teleport log to one event per second;
	/// recoveryReturnAge is the phase age of the finale return teleport.
	/// </summary>
	double hiddenBlockLogAt, recoveryReturnAge;
	float recoveryRouteDistance;
	bool attackPlaced;
	/// <summary>
	/// placementAt and placementLead time the eased approach of an offset skill; extraRecoveryBlend
	/// adds seconds to the recovery when the finale route starts far from the current body.
	/// </summary>
	double placementAt, placementLead, extraRecoveryBlend;
	int demoIndex;
	/// <summary>
	/// Demo sequencing times. A zero in any of them means "not set yet" to the demo branch of Tick.
	/// </summary>
	double demoNext, demoRetryUntil, demoDeadline, manualHoldUntil;
	JormDivePlan plan;
	bool planAttackExcursion;
	/// <summary>
	/// phaseAt is the time of the last Change. logAt throttles both the pose log and finale
	/// retries. correctionUsed counts metres of the 35 m correction budget.
	/// </summary>
	double phaseAt, depth, planDistance, logAt, correctionUsed;
	float planRouteStart;
	/// <summary>
	/// demo runs the scripted showcase, havePose says Apply has captured bones, exitEmitted keeps
	/// the exit impact to one per jump, and fightFinale is a requested early finale.
	/// </summary>
	bool demo, havePose, exitEmitted, fightFinale;
	int fightMood, fightSkill;
	double nextFightSkill;
	bool shipCombo;
	int planAttempts;
	double finaleWarningAt;
	Vector3? finaleTarget;
	/// <summary>
	/// Looping rumble cue for the pending breach. Tick slides it toward the exit during Warning,
	/// and it is stopped on cancel or shutdown.
	/// </summary>
	AudioSource breachRumble;
	/// <summary>
	/// worldGrip chains several breaches and singleBreach marks a lone finale; both switch timing
	/// to body-length-aware rules. holdLiveRoute leaves the live swim route in control.
	/// </summary>
	bool worldGrip, singleBreach, holdLiveRoute;
	/// <summary>
	/// runStartFinales snapshots CompletedFinales at Start, so the end of a run can count only the
	/// breaches it landed.
	/// </summary>
	int runStartFinales, worldGripExpected;
	readonly JormungandrDiveEffects effects;
	/// <summary>
	/// Radii of the surfacing ring: a target between the inner and the outer radius is hit, and one
	/// inside the inner green circle is spared.
	/// </summary>
	const float SurfaceBandOuter = 36f;
	const float SurfaceBandInner = 11f;
	Vector3 surfaceBandPoint;
	Player surfaceBandTarget;
	double surfaceBandWarningAt;
	bool surfaceBandChecked, surfaceBandResolved;
	/// <summary>
	/// Size of the lane left behind the landing point: it runs 59 m along the landing direction and
	/// 14 m to each side.
	/// </summary>
	const float LandingCurrentLength = 59f;
	const float LandingCurrentHalfWidth = 14f;
	Vector3 landingCurrentOrigin, landingCurrentHeading;
	Player landingCurrentRider;
	/// <summary>
	/// Times of the ride: when the rider entered, when the last push was given, and when a possible
	/// exit began (0 means none pending).
	/// </summary>
	double landingCurrentEnteredAt, lastCurrentTick, currentExitAt;
	/// <summary>
	/// Total push already handed out along the current, capped at 2.4.
	/// </summary>
	float currentBoostGiven;
	bool landingCurrentActive;
	Vector3 wakeOrigin, wakeHeading;
	Player wakeFollower;
	/// <summary>
	/// A teleported placement rotates the point about the head pivot and then adds the offset;
	/// otherwise only the offset is added. Example: pivot at origin, point (10,0,0), a 90° turn
	/// about Y and offset (5,0,0) give (5,0,-10).
	/// </summary>
	NVector3 AttackPoint(NVector3 point)
		=> attackTeleport ? attackPivot + NVector3.Transform(point - attackPivot, attackRotation) + attackOffset : point + attackOffset;
	/// <summary>
	/// Directions get only the rotation, never the offset, so strike vectors stay unit-free of the
	/// translation.
	/// </summary>
	NVector3 AttackDirection(NVector3 direction)
		=> attackTeleport ? NVector3.Transform(direction, attackRotation) : direction;
	/// <summary>
	/// Returns -1 when no skill is placed, 1 when the head slot is empty (so the tail holds the
	/// placement), and 0 otherwise.
	/// </summary>
	internal int SolidAttackSection => !attackPlaced ? -1 : attacks[0] == null ? 1 : 0;
	/// <summary>
	/// Arms the fight for this dive. It steps to the next of the four patterns (the -1 start makes
	/// the first call use 0) and sets the first skill to be due at phase age 1 s.
	/// </summary>
	internal void ConfigureFight(int mood)
	{
		fightMood = mood; fightSkill = 0; nextFightSkill = 1;
		fightPattern = (fightPattern + 1) % FightPatterns.Length;
		// The boat combo is chosen only at mood 3 or higher, on an even pattern index, and while
		// the focused player classifies as on a boat.
		shipCombo = mood >= 3 && fightPattern % 2 == 0 && (boss.Targeting.Classify(JormungandrCoopRuntime.Focus(boss)) & JormTarget.OnBoat) != 0;
		JormungandrDiagnostics.Event("DIVE_PATTERN", "phase=" + mood + " index=" + fightPattern + " sequence=" + (shipCombo ? "ring_tail_head" : "standard"));
	}
	/// <summary>
	/// The request is only taken while diving or underwater. The fight branch of Tick then starts
	/// the bait and finale once the body can reposition.
	/// </summary>
	internal void RequestFightFinale()
	{
		if (Phase == JormDivePhase.Diving || Underwater) fightFinale = true;
	}
	internal bool HoldsLiveRoute => Present && holdLiveRoute;
	/// <summary>
	/// Both the chained grip and a single breach use the JormWorldGripRules timing, which depends
	/// on body length, instead of the fixed dive timings.
	/// </summary>
	bool LengthAwareBreach => worldGrip || singleBreach;
	internal bool CompletedRun { get; private set; }
	/// <summary>
	/// A present dive with real damage takes the hidden-teleport branches in placement, finale and
	/// recovery.
	/// </summary>
	internal bool Freedom => Present && RealDamage;
	internal bool WorldGripActive => worldGrip;
	/// <summary>
	/// True only while a real-damage grip sits in Recovery between breaches. completed must be 1 to
	/// 3 and match CompletedFinales, the chain must have exactly 4 - completed breaches left
	/// (completed 2 needs 2 left), its prepare time must be finite, and the body must pass the
	/// hidden-pose check.
	/// </summary>
	internal bool TransferGripBoundary(int completed, int observed)
		=> worldGrip && RealDamage && Phase == JormDivePhase.Recovery && completed >= 1 && completed <= 3 && observed == CompletedFinales
			&& worldGripChain.Remaining == 4 - completed && !double.IsInfinity(worldGripChain.PrepareAt) && !double.IsNaN(worldGripChain.PrepareAt)
			&& boss.HiddenDivePose(last, false);
	internal int WorldGripPlanVariant => worldGripChain.Variants;
	/// <summary>
	/// Starts a chained breach run of count jumps. Under sea hatred the tempo is the combat clock
	/// rate, and the logged real durations are the nominal seconds divided by it; tempo 2 gives a 7
	/// s entry and a 2 s warning.
	/// </summary>
	internal void ConfigureWorldGrip(int count)
	{
		worldGrip = true;
		singleBreach = false;
		worldGripTempo = boss.Emotes.SeaHatred ? JormungandrCombatClock.Rate : 1;
		worldGripChain.Begin(count);
		worldGripExpected = count;
		worldGripBodyLength = boss.SourceBodyLength;
		JormungandrDiagnostics.Event("HASS_GRIP_TIMING", "tempo=" + worldGripTempo + " entryReal=" + 14d / worldGripTempo + " warningReal=" + 4d / worldGripTempo
			+ " flightReal=" + 4.6 / worldGripTempo + " pauseReal=" + 4d / worldGripTempo + " bodyLength=" + worldGripBodyLength);
	}
	/// <summary>
	/// Phase age in the seconds the phase timers expect. Without a grip it is plain elapsed time;
	/// with a grip it goes through JormWorldGripRules.Seconds and is multiplied by the tempo.
	/// </summary>
	double PhaseAge(double now)
	{
		var age = now - phaseAt;
		if (!worldGrip) return age;
		var scaled = JormWorldGripRules.Seconds(age, JormungandrCombatClock.Rate) * worldGripTempo;
		// The Diving, Warning and Jump ratios are each 1, so those phases use the scaled age
		// unchanged; Abort and Surfacing multiply it by 3, so a scaled 2 s reads as 6 s.
		if (Phase == JormDivePhase.Diving) return scaled * 14d / 14d;
		if (Phase == JormDivePhase.Warning) return scaled * 4d / 4d;
		if (Phase == JormDivePhase.Jump) return scaled * 4.6 / 4.6;
		if (Phase == JormDivePhase.Abort || Phase == JormDivePhase.Surfacing) return scaled * 12d / 4d;
		return scaled;
	}
	/// <summary>
	/// Route distance travelled after landing. Length-aware breaches also use the body length;
	/// others use only the plan length.
	/// </summary>
	double RecoveryTravel(double age) => LengthAwareBreach
		? JormWorldGripRules.RecoveryTravel(age, plan.Length, worldGripBodyLength)
		: JormDiveRules.PostEntryTravel(age, plan.Length);
	/// <summary>
	/// Ordinary recovery ends at a fixed 15 s; length-aware breaches take their end from the grip
	/// rules. Either way the extra blend seconds are added.
	/// </summary>
	double RecoveryEnd => (LengthAwareBreach ? JormWorldGripRules.RecoveryEnd(plan.Length, worldGripBodyLength) : 15) + extraRecoveryBlend;
	internal int CompletedFinales { get; private set; }
	/// <summary>
	/// Unlike Change, this neither resets phaseAt nor logs, so phase ages keep running across a
	/// co-op phase sync.
	/// </summary>
	internal void SetCoopPhase(JormDivePhase phase)
	{
		Phase = phase;
	}
	internal JormDivePhase Phase { get; private set; }
	internal bool Present => Phase != JormDivePhase.Idle;
	/// <summary>
	/// Correction metres still allowed out of 35, never below zero.
	/// </summary>
	internal double CorrectionRemaining => Math.Max(0, 35 - correctionUsed);
	/// <summary>
	/// Repositioning is allowed only underwater with both slots free and no placement still easing
	/// back.
	/// </summary>
	internal bool CanReposition => Underwater && attacks[0] == null && attacks[1] == null && !attackPlaced;
	internal bool FanTestDamage { get; set; }
	internal bool ManualDamage { get; set; }
	internal bool ManualSelection => Present && fightMood == 0 && !demo;
	/// <summary>
	/// &amp;&amp; binds tighter than ||, so any fight mood above zero counts as real damage;
	/// otherwise manual damage also needs test actions enabled and simulation authority.
	/// </summary>
	bool RealDamage => fightMood > 0 || ManualDamage && Plugin.TestActionsEnabled && JormungandrNetworkSession.CanSimulate;
	internal bool Underwater => Phase == JormDivePhase.Underwater;
	internal double Jaw => motion.Jaw;
	/// <summary>
	/// The underwater hold lasts 51 s from entering Underwater and can be stretched by a manual
	/// hold. Entered at 100 with now at 130 and no manual hold leaves 21 s. Skill can push phaseAt
	/// forward, which also lengthens the hold.
	/// </summary>
	internal double HoldRemaining => Underwater ? Math.Max(0, Math.Max(phaseAt + 51, manualHoldUntil) - Now) : 0;
	internal void KeepManualHold(double seconds)
	{
		// The request is clamped to 0..20 s and can only extend an existing hold, never shorten
		// it.
		if (Underwater && fightMood == 0 && Plugin.TestActionsEnabled) manualHoldUntil = Math.Max(manualHoldUntil, Now + Math.Min(20, Math.Max(0, seconds)));
	}
	/// <summary>
	/// Switches an idle manual dive into the showcase. On its next Underwater tick, Tick walks
	/// every skill kind in order.
	/// </summary>
	internal bool StartManualDemo(out string reason)
	{
		if (!ManualSelection || !Plugin.TestActionsEnabled || !JormungandrCombatDebugMenu.CanDispatch || Phase != JormDivePhase.Diving && !Underwater)
		{
			reason = "Manuelle Dive-Haltung muss abtauchen oder unter Wasser sein.";
			return false;
		}
		if (Underwater && !CanReposition) { reason = "Laufenden Dive-Skill erst beenden."; return false; }
		demo = true;
		demoIndex = 0;
		// Zeroed timers make Tick set a fresh 240 s deadline and first-skill time on its next demo
		// tick.
		demoNext = demoRetryUntil = demoDeadline = 0;
		JormungandrDiagnostics.Event("DIVE_DEMO_BEGIN", "reuse=true skills=" + JormDiveRules.SkillDurations.Length);
		reason = "Komplettdemo in vorhandener Dive-Haltung gestartet.";
		return true;
	}
	/// <summary>
	/// Body parts the dive claims. Idle claims none, every phase except Underwater claims the whole
	/// body, and underwater claims the body plus the head or tail for each running slot.
	/// </summary>
	internal JormBodyResource Reserved
	{
		get
		{
			if (!Present) return JormBodyResource.None;
			if (!Underwater) return JormBodyResource.WholeBody;
			var result = JormBodyResource.Body;
			for (var i = 0; i < 2; i++) if (attacks[i] != null) result |= i == 0 ? JormBodyResource.Head : JormBodyResource.Tail;
			return result;
		}
	}
	double Now => JormungandrCombatClock.Now;
	readonly JormungandrDiveMotion motion = new JormungandrDiveMotion();
	readonly JormungandrDiveMotion placementPreview = new JormungandrDiveMotion();
	NQuaternion attackRotation = NQuaternion.Identity;
	/// <summary>
	/// Snapshot of basis taken when a hidden placement is searched. While that placement is active,
	/// previews and poses start from it instead of the live basis.
	/// </summary>
	readonly NVector3[] attackBasis = new NVector3[82];
	/// <summary>
	/// -1 means the placement has not started easing back yet.
	/// </summary>
	double placementReturnAt = -1, placementReturnDuration = 2;
	/// <summary>
	/// basis holds the bone positions Apply captured this frame, plus any eased finale offset; last
	/// holds the pose Apply actually wrote to the bones.
	/// </summary>
	readonly NVector3[] basis = new NVector3[82], last = new NVector3[82];
	/// <summary>
	/// abortSeed is the pose at cancel that Abort and Surfacing blend away from, jumpSeed the pose
	/// when Jump begins, and jumpGoals a scratch target array handed to motion.Fit.
	/// </summary>
	readonly NVector3[] abortSeed = new NVector3[82], jumpSeed = new NVector3[82], jumpGoals = new NVector3[82];
	/// <summary>
	/// Slot 0 is the head attack and slot 1 the tail attack.
	/// </summary>
	readonly JormDiveAttack[] attacks = new JormDiveAttack[2];
	/// <summary>
	/// Speed factor for the Abort and Surfacing blend back to the swim pose; set by
	/// CaptureReturnSeed.
	/// </summary>
	double abortRate = 1;
	int fightPattern = -1;
	/// <summary>
	/// -1 means the finale bait warning has not been shown for this run.
	/// </summary>
	double baitStarted = -1;
	string lastPlanReason = "";
	readonly JormWorldGripChain worldGripChain = new JormWorldGripChain();
	/// <summary>
	/// Fallback body length, replaced by the boss's source length when a grip or single breach is
	/// configured.
	/// </summary>
	double worldGripBodyLength = 411;
	double worldGripTempo = 1;
	/// <summary>
	/// Arc length of each bone along the source spine. PrepareFinale samples the plan that far
	/// behind the head, and Apply restores segment lengths from it.
	/// </summary>
	readonly float[] sourceArc = new float[82];
	internal JormungandrDiveController(JormungandrWorldBoss b, JormungandrCombatController c)
	{ boss = b; owner = c; effects = new JormungandrDiveEffects("dive"); for (var i = 0; i < 82; i++) sourceArc[i] = b.SourceSpineArc(i); }
	internal string Status => Phase + " | Tiefe " + depth.ToString("F1") + $" m | Haltezeit {HoldRemaining:F1} s | Korrektur-Rest {CorrectionRemaining:F1} m";
	/// <summary>
	/// Refuses when already present or when the boss cannot supply a depth. Unless the live route
	/// is preserved, the boss must also be ready to leave patrol. It then wipes all per-run state
	/// and enters Diving. Fight mood starts at 0, so ConfigureFight must follow for a fight.
	/// </summary>
	internal bool Start(bool showcase, out string reason, bool preserveLiveRoute = false)
	{
		if (Present) { reason = "Dive-Haltung laeuft bereits"; return false; }
		if (!preserveLiveRoute && !boss.PreparePatrolDive()) { reason = "Warte auf kontinuierliche Rueckkehr zur Schwimmroute"; return false; }
		if (!boss.TryDiveDepth(out depth, out reason)) return false;
		holdLiveRoute = preserveLiveRoute;
		if (holdLiveRoute) boss.HoldLiveRouteForDive();
		runStartFinales = CompletedFinales; worldGripExpected = 0;
		CompletedRun = false;
		wakeFollower = null; wakeHeading = Vector3.zero;
		surfaceBandChecked = surfaceBandResolved = EscapedSurfaceBand = false;
		EscapedLandingCurrent = landingCurrentActive = false;
		landingCurrentRider = null;
		currentBoostGiven = 0;
		currentExitAt = 0;
		ClearSurfaceBand();
		extraRecoveryBlend = 0;
		attackTeleport = finaleTeleport = recoveryReturned = hiddenAbort = abortReturned = false;
		hiddenBlockLogAt = 0;
		attackPlaced = false;
		ManualDamage = false;
		worldGrip = singleBreach = false;
		demo = showcase; baitStarted = -1; finaleTarget = null; abortRate = 1; fightMood = 0; fightFinale = false; finaleOffset = NVector3.Zero; correctionUsed = 0;
		havePose = false; plan = null; planAttackExcursion = false; exitEmitted = false; planAttempts = 0; demoIndex = 0; demoNext = demoRetryUntil = demoDeadline = manualHoldUntil = 0;
		Change(JormDivePhase.Diving);
		reason = "Dive-Stance gestartet; damage=0"; return true;
	}
	/// <summary>
	/// Every phase change resets phaseAt, so PhaseAge restarts at zero for the new phase.
	/// </summary>
	void Change(JormDivePhase next) { Phase = next; phaseAt = Now; JormungandrDiagnostics.Event("DIVE_PHASE", "phase=" + next + " depth=" + depth.ToString("F2") + " damage=0"); }
	internal bool Skill(JormDiveSkill kind, JormTarget allowed, out string reason, bool debugIgnoreCooldown = false)
	{
		// Body zone: 0 head, 1 tail.
		int zone = kind == JormDiveSkill.TailWhip || kind == JormDiveSkill.TailSweeps || kind == JormDiveSkill.TailSurge || kind == JormDiveSkill.TailDouble ? 1 : 0;
		if (!Underwater) { reason = "Sub-Skills brauchen die Unterwasser-Haltephase"; return false; }
		// Nominal skill length, indexed by the skill's enum value; the demo also uses this table's
		// length as its skill count.
		double held = JormDiveRules.SkillDurations[(int)kind];
		// The skill plus a 1.5 s margin must fit in the remaining hold.
		if (!JormDiveRules.CanSkill(HoldRemaining, held + 1.5)) { reason = "Dive-Stance endet bald; Skill passt nicht mehr vollstaendig hinein"; return false; }
		if (attacks[zone] != null) { reason = "Koerperteil fuehrt noch einen Dive-Skill aus"; return false; }
		if (!CanReposition) { reason = "Der laufende Dive-Skill belegt die Austrittsposition"; return false; }
		// Placement starts from last and basis, so a captured pose is required, and the body must
		// be fully hidden and free to move.
		if (!havePose || !boss.HiddenDivePose(last, true) || !boss.CanMoveHiddenDiveBody())
			{ reason = "Dive-Koerper muss vor dem Versetzen ganz unter Wasser und ohne Reiter sein"; return false; }
		var definition = JormDiveAttack.Definitions[(int)kind];
		Player target = null;
		// Spit needs a player: it picks from the allowed groups with Self removed and Random
		// added. SpitFan aims at the focus player, and every other kind takes a random player if
		// one exists, else no target.
		if (kind == JormDiveSkill.Spit)
		{
			if (allowed == JormTarget.Self) { reason = "Spucken braucht Spielerziele; Self ist der Boss"; return false; }
			var selection = boss.Targeting.SelectTargets(Player.GetAllPlayers(), (allowed & ~JormTarget.Self) | JormTarget.Random);
			if (selection.Players.Count == 0) { reason = "Kein lebender Spieler in der gewaehlten Random-Zielgruppe"; return false; }
			target = selection.Players[0];
		}
		if (kind == JormDiveSkill.SpitFan) target = JormungandrCoopRuntime.Focus(boss);
		else if (target == null)
		{
			var selection = boss.Targeting.SelectTargets(Player.GetAllPlayers(), (allowed & ~JormTarget.Self) | JormTarget.Random);
			if (selection.Players.Count > 0) target = selection.Players[0];
		}
		// Placement may switch these on; clearing them first keeps a previous skill's rotation out
		// of the new search.
		attackTeleport = false;
		attackRotation = NQuaternion.Identity;
		if (!TryAttackPlacement(kind, zone, target, out var offset, out var exit, out var yaw))
			{ reason = "Kein freier Wasseraustritt fuer diesen Dive-Skill"; return false; }
		// A teleport needs a fixed 1.5 s lead; an offset approach needs the larger of the polish
		// lead and distance/50. The return eases over at least 2 s or distance/40, so 100 m gives
		// 2.5 s.
		placementLead = attackTeleport ? 1.5 : Math.Max(JormFinalPolishRules.HiddenLead(offset.Length()), offset.Length() / 50d);
		placementReturnDuration = attackTeleport ? 2 : Math.Max(2, offset.Length() / 40d);
		// Outside Freedom, the approach, the skill and the return must all fit inside the hold.
		if (!Freedom && !JormDiveRules.CanSkill(HoldRemaining, held + placementLead + placementReturnDuration))
			{ reason = "Zu wenig Zeit fuer verdeckten Anmarsch"; return false; }
		// The scheduler sees the windup stretched by the lead beyond the standard 1.5 s and the
		// recovery stretched by the return. A 2 s lead adds 0.5 s of windup.
		var timed = new JormActionDefinition(definition.Id, definition.Resources, definition.Windup + placementLead - 1.5, definition.Active, definition.Recovery + placementReturnDuration, definition.Cooldown);
		var operatorCommand = demo && fightMood == 0 && Plugin.DevelopmentToolsEnabled && JormungandrNetworkSession.CanSimulate && Plugin.Instance?.IsManagedLocalBoss(boss) == true;
		if (debugIgnoreCooldown && Plugin.TestActionsEnabled && (JormungandrCombatDebugMenu.CanDispatch || operatorCommand)) owner.Scheduler.DebugClearCooldown(timed.Id);
		if (!owner.Scheduler.TryStart(timed, Now, out reason, true)) return false;
		// Under Freedom the lead beyond 1.5 s is added to phaseAt, so the approach does not count
		// against the phase's commit and skill timers.
		if (Freedom) phaseAt += Math.Max(0, placementLead - 1.5);
		placementAt = Now; placementReturnAt = -1;
		attackOffset = offset; attackPlaced = true;
		if (attackTeleport)
		{
			// For a rotation about Y only, 2·atan2(y, w) converted to degrees is the turn angle,
			// logged with how far the head jumps.
			boss.RecordHiddenDiveTeleport("skill_" + kind,
				NVector3.Distance(last[0], AttackPoint(last[0])),
				(float)(2 * Math.Atan2(attackRotation.Y, attackRotation.W) * 180 / Math.PI));
		}
		JormungandrDiagnostics.Event("DIVE_SKILL_PLACEMENT", "skill=" + kind + " shift=" + offset.Length().ToString("F1") + " exit=" + exit);
		// The attack's clock starts after the lead, so UpdateAttack sees a negative local age
		// until the body has arrived.
		attacks[zone] = new JormDiveAttack(kind, Now + placementLead, target) { Yaw = yaw, WarningPoint = exit, WarningAt = Now };
		effects.HideSkill(zone);
		if (TryWaterImpact(kind, out var waterRadius)) effects.ShowSkill(zone, exit, boss.SeaLevel, waterRadius);
		// Ring current adds a green inner circle in effect slot 2 with the 11 m safe radius that
		// WaterImpact leaves undamaged.
		if (kind == JormDiveSkill.RingCurrent) effects.ShowSkill(2, exit, boss.SeaLevel, SurfaceBandInner, new Color(0.25f, 1, 0.72f));
		var multiImpacts = MultiImpactTimes(kind);
		if (multiImpacts != null)
		{
			// Lock where each source strike will commit before the boss commits,
			// so later movement cannot teleport the already-painted danger away.
			var battlePoints = new Vector3[multiImpacts.Length];
			// Each strike point is the preview head (bone 0) or tail (bone 81) at that impact
			// time, mapped through AttackPoint.
			for (var i = 0; i < battlePoints.Length; i++) { PreviewAttack(kind, zone, multiImpacts[i], yaw); battlePoints[i] = U(AttackPoint(placementPreview.Points[zone == 0 ? 0 : 81])); }
			attacks[zone].SweepPoints = battlePoints;
		}
		if (zone == 1)
		{
			// Each body whip derives its committed direction from the
			// authored hit pose minus the preceding attack pose.
			var tipTimes = multiImpacts ?? new[] { kind == JormDiveSkill.TailSurge ? 3d : 2.65 };
			var strikeDirections = new Vector3[tipTimes.Length];
			for (var i = 0; i < tipTimes.Length; i++)
			{
				// Sampling 0.16 s before the hit and at the hit gives the tip's horizontal motion.
				// If that motion is nearly still (squared length 0.05 or less), the last tail
				// segment, bone 76 to 81, gives the direction instead.
				PreviewAttack(kind, zone, tipTimes[i] - 0.16, yaw);
				var before = placementPreview.Points[81];
				PreviewAttack(kind, zone, tipTimes[i], yaw);
				var direction = Vector3.ProjectOnPlane(U(AttackDirection(placementPreview.Points[81] - before)), Vector3.up);
				strikeDirections[i] = direction.sqrMagnitude > 0.05f ? direction : U(AttackDirection(placementPreview.Points[81] - placementPreview.Points[76]));
			}
			attacks[zone].StrikeDirections = strikeDirections;
		}
		// The warning ends at 4.6 s; these banners appear only when damage is real.
		if (RealDamage && kind == JormDiveSkill.RingCurrent) owner.ShowDiveWarning("Ringströmung · In die Mitte oder ganz raus", Now + 4.6);
		if (RealDamage && (kind == JormDiveSkill.HeadCross || kind == JormDiveSkill.TailDouble)) owner.ShowDiveWarning(kind == JormDiveSkill.HeadCross ? "Kreuzgischt · Zwei Einschläge" : "Schweifdoppel · Zwei Einschläge", Now + placementLead + 4.6);
		if (RealDamage && kind == JormDiveSkill.TailSurge) owner.ShowDiveWarning("Tiefenpeitsche · Einschlagzone verlassen", Now + 4.6);
		JormungandrDiagnostics.Event("DIVE_SKILL_START", "skill=" + kind + " target=" + (target != null ? target.GetPlayerName() : "none") + " damage=0");
		return true;
	}
	/// <summary>
	/// Finds where a skill can surface. Under Freedom it searches rigid turns and shifts that bring
	/// the head or tail to a spot near the target with every sampled pose in bounds; otherwise it
	/// tries nine offset passes. offset, exit and yaw are set on every path.
	/// </summary>
	bool TryAttackPlacement(JormDiveSkill kind, int slot, Player target, out NVector3 offset, out Vector3 exit, out float yaw)
	{
		var checkpoint = slot == 0 ? 0 : 81;
		// Impact times match those used in UpdateAttack; multi-hit kinds use their first impact.
		var impact = kind == JormDiveSkill.Spit || kind == JormDiveSkill.SpitFan
			? 2d
			: kind == JormDiveSkill.HeadBurst
				? 2.25
				: kind == JormDiveSkill.TailSurge ? 3 : kind == JormDiveSkill.RingCurrent ? 2.8 : kind == JormDiveSkill.TailWhip ? 2.65
				: MultiImpactTimes(kind)?[0] ?? 1.4;
		PreviewAttack(kind, slot, impact);
		var native = U(placementPreview.Points[checkpoint]);
		var targetPoint = target != null ? target.transform.position : native;
		// The target is flattened to the checkpoint's height, so the away vector and distances are
		// horizontal.
		targetPoint.y = native.y;
		var awayFromTarget = native - targetPoint;
		// When the target is within 1 m of the checkpoint, the boss's saved head direction stands
		// in for the away direction.
		if (awayFromTarget.sqrMagnitude < 1) awayFromTarget = boss.SavedHeadForward;
		// Spit attacks stand off 150 m or 75 m. Real fights keep melee exits close (19 m ring, 12
		// m head, 20 m tail); test runs use 42 m or 55 m.
		float impactDistance = kind == JormDiveSkill.SpitFan
			? 150
			: kind == JormDiveSkill.Spit
				? 75
				: RealDamage
					? kind == JormDiveSkill.RingCurrent ? 19 : slot == 0 ? 12 : 20
					: slot == 0 ? 42 : 55;
		if (Freedom)
		{
			offset = NVector3.Zero; exit = native; yaw = 0;
			if (target == null) return false;
			// Only for an encounter player inside the arena does the search get a second, looser
			// pass that lets poses reach outside.
			var targetOnArena = owner.IsEncounterPlayer(target) && boss.ArenaContains(target.transform.position, 0);
			Array.Copy(basis, attackBasis, 82);
			attackPivot = basis[0];
			var poses = new List<NVector3[]>();
			var duration = JormDiveRules.SkillDurations[(int)kind];
			// Poses are sampled every 0.2 s over the whole skill, so a 5 s skill gives 25 steps
			// and 26 poses.
			var steps = (int)Math.Ceiling(duration / 0.2);
			for (var step = 0; step <= steps; step++)
			{
				PreviewAttack(kind, slot, duration * step / steps);
				poses.Add((NVector3[])placementPreview.Points.Clone());
			}
			PreviewAttack(kind, slot, impact);
			var checkpointPoint = placementPreview.Points[checkpoint];
			// Horizontal head direction from bone 1 to bone 0, used to aim spit attacks.
			var antennae = placementPreview.Points[0] - placementPreview.Points[1];
			antennae.Y = 0;
			antennae = NVector3.Normalize(antennae);
			var spitting = kind == JormDiveSkill.Spit || kind == JormDiveSkill.SpitFan;
			TryWaterImpact(kind, out var surfaceRadius);
			// Melee candidates are scanned around the direction from the target toward the arena
			// centre, with forward as the fallback when the target sits on the centre.
			var safeCenter = Vector3.ProjectOnPlane(boss.CombatArenaCenter - targetPoint, Vector3.up).normalized;
			if (safeCenter.sqrMagnitude < 0.01f) safeCenter = Vector3.forward;
			// Spit tries the full, three-quarter and half stand-off; ring current tries 19, 24 and
			// 14 m; other kinds try the target itself, then 45% and 85% of the splash radius.
			var radii = spitting
				? new[] { impactDistance, impactDistance * 0.75f, impactDistance * 0.5f }
				: kind == JormDiveSkill.RingCurrent ? new[] { 19f, 24f, 14f }
				: new[] { 0f, surfaceRadius * 0.45f, surfaceRadius * 0.85f };
			var impactPoses = new NVector3[82];
			// Search order: radius first, then the strict pass before the excursion pass, then 24
			// directions 15° apart, then 12 body yaws 30° apart. Spit and zero radius try only one
			// yaw.
			foreach (var distance in radii)
				for (var excursion = 0; excursion < (targetOnArena ? 2 : 1); excursion++)
					for (var scan = 0; scan < 24; scan++)
					{
						var angle = scan * 15f;
						var spitRotation = NQuaternion.CreateFromAxisAngle(NVector3.UnitY, angle * Mathf.Deg2Rad);
						// For spit, the head is put behind the target along the rotated head
						// direction, so after the same rotation the mouth faces the target.
						var direction = spitting ? -U(NVector3.Transform(antennae, spitRotation)) : Quaternion.AngleAxis(angle, Vector3.up) * safeCenter;
						var candidate = targetPoint + direction * distance;
						for (var phase = 0; phase < (spitting || distance == 0 ? 1 : 12); phase++)
						{
							var rotation = spitting
								? spitRotation
								: NQuaternion.CreateFromAxisAngle(NVector3.UnitY, (angle + phase * 30) * Mathf.Deg2Rad);
							// The shift that lands the rotated checkpoint on the candidate. Y is
							// zeroed so the body keeps its depth.
							var groundedTranslation = N(candidate) - attackPivot - NVector3.Transform(checkpointPoint - attackPivot, rotation);
							groundedTranslation.Y = 0;
							var ok = true;
							var maximumPolishDistance = 0f;
							// Every sampled pose must fit the arena, and the first pose must be
							// fully hidden so the jump cannot be seen.
							for (var pose = 0; pose < poses.Count && ok; pose++)
							{
								var source = poses[pose];
								for (var index = 0; index < 82; index++)
								{
									var rotatedPoint = attackPivot + NVector3.Transform(source[index] - attackPivot, rotation) + groundedTranslation;
									impactPoses[index] = rotatedPoint;
								}
								if (!boss.ArenaFitsDivePose(impactPoses, excursion == 1)) ok = false;
								if (ok && targetOnArena) maximumPolishDistance = Mathf.Max(maximumPolishDistance, boss.AttackPoseOutside(impactPoses));
								if (pose == 0 && ok && !boss.HiddenDivePose(impactPoses, false))
									ok = false;
							}
							// The exit must take a threat pool. A coarser pass over every second
							// pose and every third bone then requires a pool-able spot wherever a
							// bone comes within 20 m of the surface.
							if (ok && boss.CanPlaceThreatPool(candidate))
							{
								for (var pose = 0; pose < poses.Count && ok; pose += 2)
									for (var index = 0; index < 82; index += 3)
									{
										var point = attackPivot + NVector3.Transform(poses[pose][index] - attackPivot, rotation) + groundedTranslation;
										if (point.Y > boss.SeaLevel - 20 && !boss.CanPlaceThreatPool(U(point)))
										{
											ok = false; break;
										}
									}
								if (ok)
								{
									attackRotation = rotation;
									attackTeleport = true;
									offset = groundedTranslation;
									exit = candidate;
									if (excursion == 1) JormungandrDiagnostics.Event("ARENA_ATTACK_EXCURSION", "kind=dive_skill skill=" + kind + " target=" + targetPoint + " maxBoneOutside=" + maximumPolishDistance + " return=strict");
									JormungandrDiagnostics.Event("ARENA_PATH_ACCEPT", "kind=dive_skill skill=" + kind + " target=" + targetPoint + " impact=" + exit + " targetDistance=" + distance + " yaw=" + (angle + phase * 30) + " hiddenTeleport=true");
									return true;
								}
							}
						}
					}
			JormungandrDiagnostics.Event("ARENA_ROUTE_REJECT", "kind=dive_skill skill=" + kind + " reason=no_target_anchored_pose");
			return false;
		}
		for (var pass = 0; pass <= 8; pass++)
		{
			// Sideways angles by pass: 0, +45, -45, +90, -90, +135, -135, +180. Pass 8 then falls
			// back to the native spot with no shift.
			float sideways = pass == 0 ? 0 : (pass + 1) / 2 * 45 * (pass % 2 == 0 ? -1 : 1);
			var desired = pass == 8 || target == null ? native : targetPoint + Quaternion.AngleAxis(sideways, Vector3.up) * awayFromTarget.normalized * impactDistance;
			// The shift never exceeds 220 m.
			var delta = Vector3.ClampMagnitude(desired - native, 220);
			var yawPlan = 0f;
			if (kind == JormDiveSkill.Spit && target != null)
			{
				var toTarget = target.transform.position - native - delta;
				toTarget.y = 0;
				// Spit turns its head toward the target, but by no more than 55° either way.
				yawPlan = Mathf.Clamp(Vector3.SignedAngle(boss.SavedHeadForward, toTarget, Vector3.up), -55, 55);
			}
			// Every 0.5 s of the skill the shifted pose must fit the arena, and head bones 0-24 or
			// tail bones 57-81 within 12 m of the surface must allow threat pools.
			var ok = boss.ArenaFitsPose(basis, N(delta));
			for (var time = 0.5; time <= JormDiveRules.SkillDurations[(int)kind] && ok; time += 0.5)
			{
				PreviewAttack(kind, slot, time, yawPlan);
				if (!boss.ArenaFitsPose(placementPreview.Points, N(delta))) { ok = false; break; }
				for (var index = slot == 0 ? 0 : 57; index <= (slot == 0 ? 24 : 81); index += 3)
				{
					var point = U(placementPreview.Points[index]) + delta;
					if (point.y >= boss.SeaLevel - 12 && !boss.CanPlaceThreatPool(point)) { ok = false; break; }
				}
			}
			if (ok) { offset = N(delta); exit = native + delta; yaw = yawPlan; return true; }
		}
		offset = NVector3.Zero; exit = native; yaw = 0; return false;
	}
	/// <summary>
	/// Renders one skill pose into placementPreview. It starts from the teleport snapshot when one
	/// is active, and passes the kind only on the slot being tested.
	/// </summary>
	void PreviewAttack(JormDiveSkill kind, int slot, double elapsed, float yaw = 0)
	{
		var pose = attackPlaced && attackTeleport ? attackBasis : basis;
		placementPreview.Underwater(pose, depth, 14, slot == 0 ? kind : (JormDiveSkill?)null, elapsed, yaw, 1, slot == 1 ? kind : (JormDiveSkill?)null, elapsed, 1);
	}
	/// <summary>
	/// Starts the breaker finale on demand, but only underwater and with no skill running.
	/// </summary>
	internal bool EndNow(out string reason)
	{
		if (!Underwater) { reason = "Weltenbrecher ist nur aus der Unterwasserhaltung startbar"; return false; }
		if (attacks[0] != null || attacks[1] != null) { reason = "Laufende Skills zuerst sauber beenden lassen"; return false; }
		return PrepareFinale(out reason);
	}
	/// <summary>
	/// Plans the breach, shows its warning fields and enters Warning. Each failure adds to
	/// planAttempts, which callers compare against their own retry caps (2, 5 or 6).
	/// </summary>
	bool PrepareFinale(out string reason)
	{
		if (!havePose) { reason = "Geometrie noch nicht bereit"; return false; }
		if (Freedom && !boss.HiddenDivePose(last, true))
			{ reason = "body_not_fully_hidden"; lastPlanReason = reason; planAttempts++; return false; }
		// The finale target is taken once per breach from the focus player. The grip chain clears
		// it before each next breach.
		if (RealDamage && finaleTarget == null)
		{
			var focus = JormungandrCoopRuntime.Focus(boss);
			if (owner.IsEncounterPlayer(focus)) finaleTarget = focus.transform.position;
		}
		if (!boss.TryDivePlan(basis, last, depth, out plan, out planRouteStart, out var shift, out reason, out var excursion, RealDamage, finaleTarget))
		{
			lastPlanReason = reason;
			planAttempts++;
			JormungandrDiagnostics.Event("DIVE_PLAN_REJECT", "reason=" + reason + " attempt=" + planAttempts);
			return false;
		}
		planAttackExcursion = excursion;
		var maximumDisplacement = 0f;
		// Largest horizontal gap between each bone and the planned trail point one arc length
		// behind the head; it sizes the extra recovery blend.
		for (var i = 0; i < 82; i++)
		{
			var gap = plan.At(-sourceArc[i]) - basis[i];
			gap.Y = 0;
			maximumDisplacement = Math.Max(maximumDisplacement, gap.Length());
		}
		finaleTeleport = Freedom;
		recoveryReturned = false;
		// Offset finales get (gap/35 - 2.5) s of extra blend, never negative. A 140 m gap adds 1.5
		// s; 87.5 m or less adds none.
		extraRecoveryBlend = finaleTeleport
			? 0
			: Math.Max(0, maximumDisplacement / 35d - 2.5);
		JormungandrDiagnostics.Event("DIVE_RECOVERY_BLEND", "gap=" + maximumDisplacement + " extra=" + extraRecoveryBlend);
		if (!worldGrip)
		{
			singleBreach = true;
			worldGripBodyLength = boss.SourceBodyLength;
			worldGripTempo = boss.Emotes.SeaHatred ? JormungandrCombatClock.Rate : 1; // single breach obeys the global tempo
			JormungandrDiagnostics.Event("BREAKER_SINGLE_TIMING", "hatred=" + boss.Emotes.SeaHatred + " tempo=" + worldGripTempo + " bodyLength=" + worldGripBodyLength + " pathLength=" + plan.Length + " tailClear=" + JormWorldGripRules.TailClear(plan.Length, worldGripBodyLength) + " recoveryEnd=" + RecoveryEnd);
		}
		// Only a plain applied shift with no route offset is eased into the pose during Warning;
		// otherwise the offset is zero.
		finaleOffset = !finaleTeleport && shift.Applied && shift.RouteOffset == 0 ? shift.Delta : NVector3.Zero;
		if (finaleTeleport)
		{
			// For a teleport finale, the head's jump to the start of the trail is logged.
			placementPreview.Trail(basis, plan, 0);
			boss.RecordHiddenDiveTeleport("finale_prepare",
				NVector3.Distance(last[0], placementPreview.Points[0]));
		}
		else ApplyCorrection(shift);
		finaleWarningAt = Now;
		planAttempts = 0;
		exitEmitted = false;
		effects.ShowFinale(plan, boss.SeaLevel);
		Change(JormDivePhase.Warning);
		// The banner covers the 4 s warning plus the 4.6 s jump; for grips it is stretched by
		// rate/tempo.
		if (RealDamage) owner.ShowDiveWarning(worldGrip ? "Weltengriff · Ziel festgelegt – ausweichen!" : "Weltenbrecher · Ziel festgelegt – ausweichen!", Now + (worldGrip ? 8.6 * JormungandrCombatClock.Rate / worldGripTempo : 8.6));
		// The rumble starts 54 m behind the exit along the route; Tick slides it to the exit
		// during Warning.
		if (RealDamage) breachRumble = owner.PlayCombatCue(JormCombatCue.BreakerRumble,
			U(plan.At(plan.Length * plan.ExitFraction - 54)), null);
		reason = "Weltenbrecher vorbereitet: Warnfelder sichtbar"; return true;
	}
	/// <summary>
	/// Moves both the captured basis and the written pose, so the next Apply starts from the
	/// corrected body. Only non-Freedom corrections use up the 35 m budget.
	/// </summary>
	void ApplyCorrection(JormDiveShift shift)
	{
		if (!shift.Applied) return;
		if (!Freedom) correctionUsed += shift.MaximumDisplacement;
		else JormungandrDiagnostics.Event("DIVE_UNDERWATER_MOVE", "distance=" + shift.MaximumDisplacement + " sourceLength=" + boss.SourceBodyLength + " terrainVeto=false");
		for (var i = 0; i < 82; i++) { basis[i] = shift.Transform(basis[i]); last[i] = shift.Transform(last[i]); }
	}
	internal bool TestCorrection(out string reason)
	{
		if (!CanReposition || !havePose) { reason = "Korrektur nur ohne laufende Skills in der Unterwasserhaltung"; return false; }
		if (!boss.TryDiveCorrection(last, depth, 10, out var shift, out reason)) return false;
		ApplyCorrection(shift); return true;
	}
	internal bool EscapedSurfaceBand { get; private set; }
	/// <summary>
	/// Effect slots 27 and 28 hold the outer and inner surfacing rings.
	/// </summary>
	void ClearSurfaceBand()
	{
		surfaceBandTarget = null;
		effects.HideSkill(27);
		effects.HideSkill(28);
	}
	/// <summary>
	/// Runs while surfacing. On the first tick it picks the focus player if they are on a boat or
	/// in water 9 to 49 m from the head; then it shows the rings for 4.2 s and resolves exactly
	/// once.
	/// </summary>
	void UpdateSurfaceBand(double now)
	{
		if (!RealDamage) return;
		if (!surfaceBandChecked)
		{
			surfaceBandChecked = true;
			var target = JormungandrCoopRuntime.Focus(boss);
			if (!owner.IsEncounterPlayer(target)) return;
			var classification = boss.Targeting.Classify(target);
			if ((classification & (JormTarget.OnBoat | JormTarget.InWater)) == 0) return;
			var center = boss.SavedHeadPosition;
			center.y = boss.SeaLevel + 1;
			var rangeFromBoss = Vector3.ProjectOnPlane(target.transform.position - center, Vector3.up).magnitude;
			if (rangeFromBoss < 9 || rangeFromBoss > 49 || !boss.CanPlaceSurfaceBand(center, SurfaceBandOuter)) return;
			surfaceBandTarget = target; surfaceBandPoint = center; surfaceBandWarningAt = now;
			owner.ShowDiveWarning("Auftauchring · Ins grüne Zentrum oder ganz raus", now + 4.2);
			JormungandrDiagnostics.Event("DIVE_SURFACE_BAND_WARNING", "point=" + center + " seconds=4.2");
		}
		if (surfaceBandTarget == null || surfaceBandResolved) return;
		if (!owner.IsEncounterPlayer(surfaceBandTarget)) { ClearSurfaceBand(); return; }
		if (now < surfaceBandWarningAt + 4.2)
		{
			effects.MoveSkill(27, surfaceBandPoint - Vector3.up, SurfaceBandOuter, new Color(1, 0.56f, 0.16f));
			effects.MoveSkill(28, surfaceBandPoint - Vector3.up, SurfaceBandInner, new Color(0.27f, 1, 0.65f));
			return;
		}
		surfaceBandResolved = true;
		var victim = surfaceBandTarget;
		ClearSurfaceBand();
		if (!boss.CanPlaceSurfaceBand(surfaceBandPoint, SurfaceBandOuter)) return;
		var offset = victim.transform.position - surfaceBandPoint;
		// The check gets the squared horizontal distance and the height offset from the ring
		// centre.
		var hit = JormTargetRules.InSurfaceBand(offset.x * offset.x + offset.z * offset.z, offset.y, SurfaceBandInner, SurfaceBandOuter);
		var victimState = boss.Targeting.Classify(victim);
		// Only a target on a boat or in water and not riding or climbing the boss can be hit.
		hit = hit && (victimState & (JormTarget.OnBoat | JormTarget.InWater)) != 0 && (victimState & (JormTarget.OnHead | JormTarget.OnBody | JormTarget.Climbing | JormTarget.OnTail)) == 0;
		effects.SurfaceSplash(surfaceBandPoint, boss.SeaLevel, SurfaceBandOuter, now);
		if (hit)
		{
			var direction = Vector3.ProjectOnPlane(offset, Vector3.up).normalized;
			if ((victimState & JormTarget.OnBoat) != 0) boss.Targeting.PushShip(victim, direction * 1.25f);
			// Damage is 24 plus three per tier, so mood 3 deals 33.
			owner.FightHit(victim, surfaceBandPoint, 24 + (fightMood > 0 ? fightMood : owner.AttackTier) * 3, "Fight_Auftauchring", surfaceBandWarningAt, false, false, "Auftauchring");
		}
		else EscapedSurfaceBand = true;
		JormungandrDiagnostics.Event("DIVE_SURFACE_BAND_RESULT", "hit=" + hit);
	}
	internal bool EscapedLandingCurrent { get; private set; }
	/// <summary>
	/// After landing, opens a lane from the landing point along the last 24 m of the route. It
	/// needs real damage, a plan, a usable direction and room for a ship rush.
	/// </summary>
	void PrepareLandingCurrent(double now)
	{
		landingCurrentActive = false;
		if (!RealDamage || plan == null) return;
		var origin = U(plan.Landing);
		var direction = Vector3.ProjectOnPlane(U(plan.Landing - plan.At(plan.Length - 24)), Vector3.up).normalized;
		if (direction.sqrMagnitude < 0.5f) return;
		origin.y = boss.SeaLevel + 0.4f;
		if (!boss.CanPlaceShipRush(origin, direction, LandingCurrentLength, LandingCurrentHalfWidth)) return;
		landingCurrentOrigin = origin;
		landingCurrentHeading = direction;
		landingCurrentActive = true;
		lastCurrentTick = now;
		owner.ShowDiveWarning("Strömung · Parallel mitfahren, am Ende ausscheren", now + 6);
		JormungandrDiagnostics.Event("DIVE_CURRENT_OPEN", "point=" + origin + " direction=" + direction);
	}
	void UpdateLandingCurrent(double now, double age)
	{
		if (!landingCurrentActive || EscapedLandingCurrent) return;
		// The lane closes on its own at a recovery age of 14.75 s.
		if (age >= 14.75) { landingCurrentActive = false; effects.HideSkill(36); effects.HideSkill(37); return; }
		effects.MoveBiteLane(landingCurrentOrigin, landingCurrentHeading, LandingCurrentLength, 36, LandingCurrentHalfWidth, new Color(0.12f, 0.88f, 1));
		effects.MoveDiveWake(37, landingCurrentOrigin + landingCurrentHeading * 37, landingCurrentHeading, Mathf.Clamp01((float)(age / 15)));
		var target = JormungandrCoopRuntime.Focus(boss);
		if (!owner.IsEncounterPlayer(target) || !boss.Targeting.TryShipHeading(target, out var course)) { landingCurrentRider = null; currentExitAt = 0; return; }
		var offset = target.transform.position - landingCurrentOrigin;
		var across = Vector3.Cross(Vector3.up, landingCurrentHeading);
		var along = Vector3.Dot(offset, landingCurrentHeading);
		var side = Vector3.Dot(offset, across);
		var alignment = Vector3.Dot(course, landingCurrentHeading);
		// Riding needs the ship inside the lane and its course within roughly 40° of the lane (dot
		// 0.76 or more).
		if (JormTargetRules.InLandingCurrent(along, side, LandingCurrentLength, LandingCurrentHalfWidth) && alignment >= 0.76f)
		{
			currentExitAt = 0;
			if (landingCurrentRider != target) { landingCurrentRider = target; landingCurrentEnteredAt = now; lastCurrentTick = now; JormungandrDiagnostics.Event("DIVE_CURRENT_RIDE", "along=" + along.ToString("F0")); }
			// Every 0.5 s the ship gets up to 0.45 of push until 2.4 is reached: five full pushes
			// and a last one of 0.15.
			if (now >= lastCurrentTick + 0.5 && currentBoostGiven < 2.4f)
			{ lastCurrentTick = now; var push = Mathf.Min(0.45f, 2.4f - currentBoostGiven); currentBoostGiven += push; boss.Targeting.PushShip(target, landingCurrentHeading * push); }
			return;
		}
		// Positive when the ship's course points away from the centre line on its side of the
		// lane.
		var outbound = Mathf.Sign(side) * Vector3.Dot(course, across);
		if (landingCurrentRider == target && JormTargetRules.LeftLandingCurrent(along, side, outbound, now - landingCurrentEnteredAt, LandingCurrentLength, LandingCurrentHalfWidth))
		{
			// The exit counts only after it has held for 0.35 s; leaving the condition resets the
			// timer.
			if (currentExitAt <= 0) currentExitAt = now;
			if (now >= currentExitAt + 0.35)
			{
			EscapedLandingCurrent = true;
			effects.HideSkill(36); effects.HideSkill(37);
			owner.ShowDiveWarning("Strömung verlassen · Zur Flanke drehen", now + 5);
			JormungandrDiagnostics.Event("DIVE_CURRENT_EXIT", "along=" + along.ToString("F0"));
			}
		}
		else currentExitAt = 0;
	}
	/// <summary>
	/// A held course counts as following the wake when it is from the recorded follower, held 1 s
	/// or more, and within about 33° of the wake in either direction.
	/// </summary>
	internal bool TryFollowedWake(Player player, Vector3 course, double held)
	{
		return player != null && player == wakeFollower && held >= 1
			&& Mathf.Abs(Vector3.Dot(course, wakeHeading)) >= 0.84f;
	}
	/// <summary>
	/// Moves the wake shown by the owner. A zeroed heading (reset in Start) marks the first call as
	/// opening, and the focus player becomes the follower when their held course fits.
	/// </summary>
	void ShowWake(Vector3 origin, Vector3 heading, double age, bool launch)
	{
		if (!RealDamage || heading.sqrMagnitude < 0.5f) return;
		var opening = wakeHeading.sqrMagnitude < 0.5f;
		wakeOrigin = origin; wakeHeading = heading;
		owner.UpdateDiveWake(wakeOrigin, wakeHeading, Mathf.Clamp01((float)(age / 4)), opening, launch);
		var target = JormungandrCoopRuntime.Focus(boss);
		if (!owner.TryGetHeldCourse(target, out var course)) return;
		var lateral = Vector3.ProjectOnPlane(target.transform.position - wakeOrigin, Vector3.up).magnitude;
		var alignment = Mathf.Abs(Vector3.Dot(course, wakeHeading));
		if (JormTargetRules.CanFollowDiveWake(lateral, alignment, launch)) wakeFollower = target;
	}
	/// <summary>
	/// Per-update driver. It ticks effects, expires attacks, finishes placement returns, then runs
	/// at most one phase branch, each of which returns early. Effects tick even when idle.
	/// </summary>
	internal void Tick()
	{
		var now = Now;
		effects.Tick(now);
		if (!Present) return;
		for (var zone = 0; zone < 2; zone++)
		{
			var attack = attacks[zone];
			// A slot is freed 2 s after its cancel, or when its nominal duration has passed.
			if (attack != null && (attack.CancelledAt >= 0 && now - attack.CancelledAt >= 2 || now - attack.Started >= JormDiveRules.SkillDurations[(int)attack.Kind]))
			{
				attacks[zone] = null; effects.HideSkill(zone); if (zone == 0) effects.HideSkill(2);
			}
		}
		// With both slots empty, a placement is undone before anything else. A teleport snaps back
		// once source and destination both pass the hidden checks, and retries each tick
		// otherwise; an offset eases back over placementReturnDuration.
		if (attackPlaced && attacks[0] == null && attacks[1] == null)
		{
			if (attackTeleport)
			{
				placementPreview.Underwater(basis, depth, 14, null, 0, 0, 1, null, 0, 1);
				if (!boss.HiddenDivePose(last, true)
					|| !boss.HiddenDivePose(placementPreview.Points, false)
					|| !boss.ArenaFitsDivePose(placementPreview.Points, false)
					|| !boss.CanMoveHiddenDiveBody())
				{
					if (now >= hiddenBlockLogAt)
					{
						hiddenBlockLogAt = now + 1;
						JormungandrDiagnostics.Event("DIVE_HIDDEN_TELEPORT_DEFER",
							"kind=skill_return reason=source_or_destination_not_safe");
					}
					return;
				}
				boss.RecordHiddenDiveTeleport("skill_return",
					NVector3.Distance(last[0], placementPreview.Points[0]));
				attackTeleport = false;
				attackPlaced = false;
				placementReturnAt = -1;
				return;
			}
			if (placementReturnAt < 0) { placementReturnAt = now; JormungandrDiagnostics.Event("DIVE_HIDDEN_RETURN", "seconds=" + placementReturnDuration + " distance=" + attackOffset.Length()); }
			if (now - placementReturnAt < placementReturnDuration) return;
			attackPlaced = false; placementReturnAt = -1;
			// Dropping havePose makes the next skill wait for Apply to capture the returned body.
			havePose = false; // The returned body becomes the next skill's native start.
			return;
		}
		var age = PhaseAge(now);
		// A hidden abort lowers the body for 3 s, then teleports back once it is safe; until then
		// no other branch runs.
		if (Phase == JormDivePhase.Abort && hiddenAbort && !abortReturned)
		{
			if (age >= 3)
			{
				placementPreview.Underwater(basis, depth, 14, null, 0, 0, 1, null, 0, 1);
				if (boss.HiddenDivePose(last, true)
					&& boss.HiddenDivePose(placementPreview.Points, false)
					&& boss.ArenaFitsDivePose(placementPreview.Points, false)
					&& boss.CanMoveHiddenDiveBody())
				{
					abortReturnAge = age;
					abortReturned = true;
					boss.RecordHiddenDiveTeleport("abort_return",
						NVector3.Distance(last[0], placementPreview.Points[0]));
				}
				else if (now >= hiddenBlockLogAt)
				{
					hiddenBlockLogAt = now + 1;
					JormungandrDiagnostics.Event("DIVE_HIDDEN_TELEPORT_DEFER",
						"kind=abort_return reason=source_or_destination_not_safe");
				}
			}
			return;
		}
		if (Phase == JormDivePhase.Warning && plan != null)
		{
			var finalLength = plan.Length * plan.ExitFraction;
			// The wake faces along the last 25 m before the exit.
			var face = Vector3.ProjectOnPlane(U(plan.Exit - plan.At(finalLength - 25)), Vector3.up).normalized;
			ShowWake(U(plan.Exit), face, age, true);
			if (breachRumble != null) breachRumble.transform.position = U(plan.At(finalLength - Mathf.Lerp(54f, 0, Mathf.Clamp01((float)(age / 4)))));
		}
		else if (Phase == JormDivePhase.Surfacing && age < 6)
			ShowWake(boss.SavedHeadPosition, Vector3.ProjectOnPlane(boss.SavedHeadForward, Vector3.up).normalized, age, false);
		else owner.ClearDiveWake();
		if (Phase == JormDivePhase.Surfacing) UpdateSurfaceBand(now);
		if (Phase == JormDivePhase.Recovery) UpdateLandingCurrent(now, age);
		// Diving lasts 14 s of phase age.
		if (Phase == JormDivePhase.Diving && age >= 14) { Change(JormDivePhase.Underwater); return; }
		if (Underwater && fightMood > 0)
		{
			// Boat combo beats everything; mood 2 uses the two-skill mild sets, mood 4 and up the
			// deep sets, and other moods the standard sets.
			var pool = shipCombo ? BoatCombo : fightMood == 2 ? MildPatterns[fightPattern] : fightMood >= 4 ? DeepPatterns[fightPattern] : FightPatterns[fightPattern];
			// Phase age at which the finale commits: 22 s at mood 2, 33 s at mood 3, 37 s
			// otherwise.
			double commitTime = fightMood == 2 ? 22 : fightMood == 3 ? 33 : 37;
			if (CanReposition && (fightFinale || age >= commitTime))
			{
				// Mood 2 surfaces without a breach unless a finale was requested.
				if (fightMood == 2 && !fightFinale)
				{
					CaptureReturnSeed(1); Change(JormDivePhase.Surfacing);
					return;
				}
				// logAt spaces finale attempts 2 s apart.
				if (now < logAt) return;
				var focus = JormungandrCoopRuntime.Focus(boss);
				// The bait phase lasts 3.25 s, marking the focus player's spot 1.3 m below the
				// surface before planning.
				if (baitStarted < 0) { baitStarted = now; owner.ShowDiveWarning("Weltenbrecher · Druckwelle ködern", now + 3.25); JormungandrDiagnostics.Event("DIVE_FINALE_BAIT", "seconds=3.25"); }
				if (now - baitStarted < 3.25 && owner.IsEncounterPlayer(focus))
				{
					var visibleTarget = focus.transform.position;
					visibleTarget.y = boss.SeaLevel - 1.3f;
					effects.MoveSkill(3, visibleTarget, 18f, new Color(0.25f, 0.75f, 1));
				} else
				{
					effects.HideSkill(3); logAt = now + 2;
					// Two failed plans give up and surface.
					if (!PrepareFinale(out var finaleReason) && planAttempts >= 2) { CaptureReturnSeed(1); Change(JormDivePhase.Surfacing); JormungandrDiagnostics.Event("DIVE_FINALE_SURFACE", "reason=" + lastPlanReason); }
				}
				return;
			}
			if (!fightFinale && CanReposition && fightSkill < pool.Length && age >= nextFightSkill)
			{
				var intended = pool[fightSkill];
				// Set before trying, so a skipped skill still waits 0.7 s (deep) or 1.5 s before
				// the next one.
				nextFightSkill = age + (fightMood >= 4 ? 0.7 : 1.5);
				if (Freedom)
				{
					if (!havePose || !boss.HiddenDivePose(last, true))
						return;
				}
				if (JormTargetRules.CanFitStanceSkill(age, JormDiveRules.SkillDurations[(int)intended] + 1.5, commitTime, 0.25)
					&& TryFightSkill(intended, age, commitTime, out var actual))
				{
					fightSkill++;
					// The next skill waits for this one's length plus 1.5 s and a gap of 0.9 s
					// (boat), 0.7 s (deep) or 1.5 s.
					nextFightSkill = age + JormDiveRules.SkillDurations[(int)actual] + 1.5 + (shipCombo ? 0.9 : fightMood >= 4 ? 0.7 : 1.5);
				} else { fightSkill++; JormungandrDiagnostics.Event("DIVE_SKILL_SKIPPED", "kind=" + intended + " reason=no_safe_fit"); }
			}
			return;
		}
		if (Underwater)
		{
			if (demo)
			{
				// The demo gets 240 s in total, tries one skill per second, and gives each skill 6
				// s of retries before logging a skip.
				if (demoDeadline <= 0) { demoDeadline = now + 240; demoNext = now + 1; JormungandrDiagnostics.Event("DIVE_DEMO_SEQUENCE", "count=" + JormDiveRules.SkillDurations.Length); }
				if (demoIndex < JormDiveRules.SkillDurations.Length && now < demoDeadline)
				{
					KeepManualHold(18);
					if (CanReposition && now >= demoNext)
					{
						var skill = (JormDiveSkill)demoIndex;
						if (demoRetryUntil <= 0) demoRetryUntil = now + 6;
						if (Skill(skill, JormTarget.All, out var bossReason, true)) { demoIndex++; demoRetryUntil = 0; demoNext = now + 1; }
						else if (now >= demoRetryUntil) { JormungandrDiagnostics.Event("DIVE_DEMO_SKIP", "skill=" + skill + " reason=" + bossReason); demoIndex++; demoRetryUntil = 0; demoNext = now + 1; }
						else demoNext = now + 1;
					}
					return;
				}
				if (!CanReposition) return;
				JormungandrDiagnostics.Event("DIVE_DEMO_END", "processed=" + demoIndex + " count=" + JormDiveRules.SkillDurations.Length);
				demo = false;
				manualHoldUntil = 0;
				// When the demo ends, the finale is tried; if planning fails, the manual hold
				// branch below retries it.
				if (PrepareFinale(out var start)) return;
			}
			// When the hold runs out with both slots free, the finale is retried every 2 s, and
			// the dive is cancelled after five failed plans.
			if (HoldRemaining <= 0 && attacks[0] == null && attacks[1] == null && now >= logAt)
			{
				logAt = now + 2;
				if (!PrepareFinale(out var manualReason) && planAttempts >= 5) Cancel("kein_gepruefter_Sprungkorridor: " + lastPlanReason);
			}
			return;
		}
		// After 4 s of warning the plan is checked again, since the world may have changed during
		// the warning.
		if (Phase == JormDivePhase.Warning && age >= 4)
		{
			var accepted = boss.ValidateDivePlan(plan, out var rejectReason, planAttackExcursion);
			JormungandrDiagnostics.Event("DIVE_PLAN_RECHECK", "attackExcursion=" + planAttackExcursion + " accepted=" + accepted + " reason=" + rejectReason);
			if (!accepted) Cancel("Korridor vor Sprung ungueltig: " + rejectReason);
			else
			{
				Array.Copy(last, jumpSeed, 82);
				planDistance = 0;
				Change(JormDivePhase.Jump);
			}
			return;
		}
		if (Phase == JormDivePhase.Jump)
		{
			// Head distance along the route from the jump's progress curve. The exit impact fires
			// once, when the head passes the exit fraction.
			planDistance = plan.Length * JormDiveRules.JumpProgress(age);
			var travel = U(plan.Landing) - U(plan.Exit);
			if (!exitEmitted && planDistance >= plan.Length * plan.ExitFraction)
			{
				exitEmitted = true;
				var exitPoint = U(plan.Exit);
				effects.BreakWater(exitPoint, travel, boss.SeaLevel, JormungandrDiveEffects.WaterMotion.BreakerExit, now);
				if (RealDamage)
				{
					owner.PlayCombatCue(JormCombatCue.BreakerSplash, exitPoint, null);
					owner.DamageAt(exitPoint, 35, 60, "Fight_Weltenbrecher_Austritt", finaleWarningAt, 9, 0, null);
				}
				JormungandrDiagnostics.Event("DIVE_EXIT_IMPACT", "baseDamage=" + (RealDamage ? 60 : 0) + " position=" + plan.Exit);
			}
			// The jump lands at 4.6 s of phase age.
			if (age >= 4.6)
			{
				effects.BreakWater(U(plan.Landing), travel, boss.SeaLevel, JormungandrDiveEffects.WaterMotion.BreakerEntry, now);
				if (RealDamage) owner.PlayCombatCue(JormCombatCue.BreakerSplash, U(plan.Landing), null);
				if (RealDamage) owner.DamageAt(U(plan.Landing), 45, 64, "Fight_Weltenbrecher_Eintritt", finaleWarningAt, 9, 0, null);
				effects.HideFinale();
				JormungandrDiagnostics.Event("DIVE_ENTRY_IMPACT", "baseDamage=" + (RealDamage ? 64 : 0) + " position=" + plan.Landing);
				CompletedFinales++;
				// A grip records the landing time in the chain, which paces the next breach.
				if (worldGrip) worldGripChain.Land(now, JormungandrCombatClock.Rate);
				Change(JormDivePhase.Recovery);
				PrepareLandingCurrent(now);
			}
			return;
		}
		// A teleport finale (on a grip, only after its last breach) waits until the tail is clear
		// plus 2.5 s and both poses pass the hidden checks, then snaps back to the swim route.
		if (Phase == JormDivePhase.Recovery && finaleTeleport && !recoveryReturned && (!worldGrip || worldGripChain.Remaining <= 0))
		{
			if (age < JormWorldGripRules.TailClear(plan.Length, worldGripBodyLength) + 2.5) return;
			placementPreview.Underwater(basis, depth, 14, null, 0, 0, 1, null, 0, 1);
			if (!boss.HiddenDivePose(last, true)
				|| !boss.HiddenDivePose(placementPreview.Points, false)
				|| !boss.ArenaFitsDivePose(placementPreview.Points, false)
				|| !boss.CanMoveHiddenDiveBody())
				return;
			recoveryRouteDistance = boss.SwimDistance;
			recoveryReturnAge = age;
			recoveryReturned = true;
			boss.RecordHiddenDiveTeleport("finale_return",
				NVector3.Distance(last[0], placementPreview.Points[0]));
			return;
		}
		// Between grip breaches the chain is told when the body is hidden. After its pause it lets
		// PrepareFinale run; on failure the previous plan is restored so recovery keeps its trail.
		if (Phase == JormDivePhase.Recovery && worldGrip && worldGripChain.Remaining > 0)
		{
			var hidden = age >= JormWorldGripRules.TailClear(plan.Length, worldGripBodyLength) + 2.5 + extraRecoveryBlend
				&& (!finaleTeleport || boss.HiddenDivePose(last, true));
			var previousPrepareAt = worldGripChain.PrepareAt;
			worldGripChain.ObserveHidden(now, JormungandrCombatClock.Rate / worldGripTempo, hidden);
			if (double.IsPositiveInfinity(previousPrepareAt) && !double.IsPositiveInfinity(worldGripChain.PrepareAt))
				JormungandrDiagnostics.Event("HASS_GRIP_HIDDEN_PAUSE", "seconds=" + 4d / worldGripTempo + " remaining=" + worldGripChain.Remaining);
			if (worldGripChain.CanPrepare(now))
			{
				var previousPlan = plan;
				var previousRouteStart = planRouteStart;
				var previousOffset = finaleOffset;
				var previousBlend = extraRecoveryBlend;
				finaleTarget = null;
				baitStarted = -1;
				if (!PrepareFinale(out var gripReason))
				{
					plan = previousPlan;
					planRouteStart = previousRouteStart;
					finaleOffset = previousOffset;
					extraRecoveryBlend = previousBlend;
					worldGripChain.Rejected(now, JormungandrCombatClock.Rate / worldGripTempo);
					// Six failed plans end the chain.
					if (planAttempts >= 6) Cancel("worldgrip_no_safe_target");
					else JormungandrDiagnostics.Event("HASS_GRIP_RETRY", "variant=" + worldGripChain.Variants + " reason=" + gripReason);
				}
			}
			return;
		}
		// Recovery ends at RecoveryEnd, or 4 s after a finale return. Abort and Surfacing end 4 s
		// after a hidden return, or when age times abortRate reaches 12.
		if (Phase == JormDivePhase.Recovery && age >= (finaleTeleport ? recoveryReturnAge + 4 : RecoveryEnd)
			|| (Phase == JormDivePhase.Abort || Phase == JormDivePhase.Surfacing)
				&& (hiddenAbort ? abortReturned && age >= abortReturnAge + 4 : age * abortRate >= 12))
		{
			var aborted = Phase == JormDivePhase.Abort;
			var landed = CompletedFinales - runStartFinales;
			// A grip expects its configured count; a single breach, a requested finale or mood 3
			// and up expects one; anything else expects none.
			var expected = worldGrip ? worldGripExpected : singleBreach || fightFinale || fightMood >= 3 ? 1 : 0;
			CompletedRun = JormUnderwaterFreedom.Complete(aborted, expected, landed);
			Change(JormDivePhase.Idle);
			worldGrip = singleBreach = false;
			effects.Clear();
			JormungandrDiagnostics.Event("DIVE_END", "completed=" + CompletedRun + " aborted=" + aborted + " landed=" + landed + " expected=" + expected + " damage=0");
		}
	}
	/// <summary>
	/// Gives the patrol route distance the boss should use during the finale phases; false leaves
	/// the route alone.
	/// </summary>
	internal bool OverrideRoute(out float distance)
	{
		if (HoldsLiveRoute) { distance = 0; return false; }
		var age = PhaseAge(Now);
		switch (Phase)
		{
			case JormDivePhase.Warning: distance = planRouteStart; break;
			case JormDivePhase.Jump: distance = planRouteStart + (float)(plan.Advance * JormDiveRules.JumpProgress(age)); break;
			// After a teleport return the route resumes from the distance saved at the return;
			// otherwise it runs from the plan start plus the plan advance and recovery travel.
			case JormDivePhase.Recovery: distance = finaleTeleport && recoveryReturned ? recoveryRouteDistance : planRouteStart + (float)(plan.Advance + RecoveryTravel(age)); break;
			default: distance = 0; return false;
		}
		return true;
	}
	/// <summary>
	/// Route travel runs three times faster while diving or underwater.
	/// </summary>
	internal double TravelScale => Phase == JormDivePhase.Diving || Underwater
		? 3 : 1;
	internal bool PausePatrol
	{
		get => HoldsLiveRoute || attackPlaced || Phase == JormDivePhase.Warning || Phase == JormDivePhase.Jump
			|| Phase == JormDivePhase.Recovery || Phase == JormDivePhase.Abort || Phase == JormDivePhase.Surfacing;
	}
	/// <summary>
	/// Cancels the running skill whose definition id matches, in either slot; Tick frees the slot 2
	/// s later.
	/// </summary>
	internal void CancelSkill(string id)
	{
		for (var zone = 0; zone < 2; zone++)
		{
			if (attacks[zone] != null && JormDiveAttack.Definitions[(int)attacks[zone].Kind].Id == id)
			{
				attacks[zone].CancelledAt = Now;
				owner.Scheduler.Cancel(id, Now, "dive_skill_cancel");
				effects.HideSkill(zone);
				if (zone == 0) effects.HideSkill(2);
			}
		}
	}
	/// <summary>
	/// Ignored when idle or already aborting. A jump in flight can be cancelled only by reasons
	/// starting with "debug_".
	/// </summary>
	internal void Cancel(string reason, double rate = 1)
	{
		if (!Present || Phase == JormDivePhase.Abort) return;
		if (Phase == JormDivePhase.Jump
			&& !reason.StartsWith("debug_", StringComparison.Ordinal)) return;
		StopBreachRumble();
		wakeFollower = null;
		owner.ClearDiveWake();
		ClearSurfaceBand();
		landingCurrentActive = EscapedLandingCurrent = false;
		for (var zone = 0; zone < 2; zone++) if (attacks[zone] != null)
		{
			owner.Scheduler.Cancel(JormDiveAttack.Definitions[(int)attacks[zone].Kind].Id, Now, "dive_cancel");
			attacks[zone] = null;
		}
		// If the body may sit at a teleported spot, it first sinks and then returns out of sight
		// instead of visibly blending back.
		if (havePose && (attackPlaced && attackTeleport || finaleTeleport))
		{
			Array.Copy(last, abortSeed, 82);
			var highest = float.NegativeInfinity;
			foreach (var point in abortSeed) highest = Math.Max(highest, point.Y);
			// Lowering puts the highest bone 42 m under the sea; a bone at sea level + 5 m gives
			// 47 m.
			abortLowering = Math.Max(0f, highest - boss.SeaLevel + 42f);
			hiddenAbort = true;
			abortReturned = false;
			abortRate = 1;
			attackPlaced = attackTeleport = false;
			effects.Clear();
			Change(JormDivePhase.Abort);
			JormungandrDiagnostics.Event("DIVE_CANCEL", "reason=" + reason + " hiddenReturn=true");
			return;
		}
		CaptureReturnSeed(rate);
		attackPlaced = false;
		effects.Clear();
		// Without a captured pose there is nothing to blend from, so the dive goes straight to
		// Idle.
		Change(havePose ? JormDivePhase.Surfacing : JormDivePhase.Idle);
		JormungandrDiagnostics.Event("DIVE_CANCEL", "reason=" + reason + " smoothReturn=" + havePose);
	}
	/// <summary>
	/// Stores the current pose as the blend start and picks a return speed from the largest bone
	/// gap, including the pending finale offset during Warning.
	/// </summary>
	void CaptureReturnSeed(double rate)
	{
		var gap = 0f;
		if (havePose) for (var i = 0; i < 82; i++) gap = Math.Max(gap, NVector3.Distance(last[i], basis[i]));
		if (Phase == JormDivePhase.Warning) gap += finaleOffset.Length();
		// Bounded closure: a modest gap returns at the committed body speed; a
		// larger one is stretched by slowing the normalized return.
		abortRate = Math.Min(rate, 12d / Math.Max(12d, gap / 18d));
		Array.Copy(last, abortSeed, 82);
		JormungandrDiagnostics.Event("DIVE_RETURN_PACE", "gap=" + gap + " rate=" + abortRate);
	}
	void StopBreachRumble() { if (breachRumble != null) breachRumble.Stop(); breachRumble = null; }
	internal void DisposeEffects() => effects?.DisposeCombatAudio();
	/// <summary>
	/// Ends the dive at once with no blend back.
	/// </summary>
	internal void Shutdown()
	{
		ManualDamage = false;
		worldGrip = singleBreach = false;
		StopBreachRumble();
		wakeFollower = null; owner.ClearDiveWake();
		ClearSurfaceBand();
		landingCurrentActive = EscapedLandingCurrent = false;
		for (var zone = 0; zone < 2; zone++) attacks[zone] = null;
		attackPlaced = false;
		Phase = JormDivePhase.Idle;
		effects.Clear();
	}
	/// <summary>
	/// Builds and writes the dive pose for this frame. It captures the bones into basis, restores
	/// segment lengths, and lets the current phase set the motion pose. It then applies any
	/// placement and writes the bones; outside fixed steps it also updates attacks and the pose
	/// log.
	/// </summary>
	internal void Apply(Transform[] bones, double now)
	{
		var age = PhaseAge(now);
		// The finale offset eases in over the 4 s warning and stays full through the jump.
		var smallCorrection = Phase == JormDivePhase.Warning
			? (float)JormDiveRules.Smooth(age / 4)
			: 1f;
		for (var i = 0; i < 82; i++)
			basis[i] = N(bones[i].position)
				+ (Phase == JormDivePhase.Warning || Phase == JormDivePhase.Jump
					? finaleOffset * smallCorrection
					: NVector3.Zero);
		JormUnderwaterFreedom.RestoreLengths(basis, sourceArc);
		havePose = true;
		if (Phase == JormDivePhase.Warning)
		{
			if (finaleTeleport) motion.Trail(basis, plan, 0);
			else motion.PrepareJump(basis, plan, age / 4);
		}
		else if (Phase == JormDivePhase.Jump)
		{
			motion.Trail(basis, plan, plan.Length * JormDiveRules.JumpProgress(age));
			// For the first 0.33 s of an offset jump, the pose blends from the start pose, shifted
			// with the head, onto the trail so the body does not snap.
			if (!finaleTeleport && age < 0.33)
			{
				var delta = motion.Points[0] - jumpSeed[0]; delta.Y = 0;
				for (var i = 0; i < 82; i++) jumpGoals[i] = NVector3.Lerp(jumpSeed[i] + delta, motion.Points[i], (float)JormDiveRules.Smooth(age / 0.33));
				jumpGoals[0] = motion.Points[0];
				motion.Fit(basis, jumpGoals);
			}
		}
		else if (Phase == JormDivePhase.Recovery && finaleTeleport)
		{
			if (recoveryReturned)
			{
				// After the hidden return the body starts depth below the swim pose and rises into
				// it over 4 s.
				var amount = (float)(1 - JormDiveRules.Smooth((age - recoveryReturnAge) / 4));
				for (var i = 0; i < 82; i++) jumpGoals[i] = basis[i] - NVector3.UnitY * (float)depth * amount;
			}
			else
			{
				// Before the return the body keeps running past the landing and sinks over 2.5 s
				// after the tail clears, until its highest bone is 42 m down.
				motion.Trail(basis, plan, plan.Length + RecoveryTravel(age));
				var clear = JormWorldGripRules.TailClear(plan.Length, worldGripBodyLength);
				var amount = (float)JormDiveRules.Smooth((age - clear) / 2.5);
				var highest = float.NegativeInfinity;
				for (var i = 0; i < 82; i++) highest = Math.Max(highest, motion.Points[i].Y);
				var submergeBy = Math.Max(0f, highest - boss.SeaLevel + 42f) * amount;
				for (var i = 0; i < 82; i++) jumpGoals[i] = motion.Points[i] - NVector3.UnitY * submergeBy;
			}
			motion.Fit(basis, jumpGoals);
		}
		else if (Phase == JormDivePhase.Recovery)
		{
			// Fixed recovery times are 4 s (whole body in), 8 s (resurface) and 11 s (quiet), plus
			// the extra blend, ending at 15 s.
			var whole = LengthAwareBreach ? JormWorldGripRules.TailClear(plan.Length, worldGripBodyLength) : 4;
			var resurface = (LengthAwareBreach ? whole + 2.5 : 8) + extraRecoveryBlend;
			var quiet = LengthAwareBreach ? resurface + 2 : 11 + extraRecoveryBlend;
			var travel = RecoveryTravel(age);
			motion.Trail(basis, plan, plan.Length + travel);
			var currentHighest = float.NegativeInfinity;
			for (var i = 0; i < basis.Length; i++) currentHighest = Math.Max(currentHighest, basis[i].Y);
			var submerge = LengthAwareBreach ? (float)depth : 18f;
			var recoveryTarget = Math.Max(submerge, currentHighest - boss.SeaLevel + submerge);
			// While grip breaches remain, clear stays 0, so the body holds its full submergence.
			var clear = worldGrip && worldGripChain.Remaining > 0 ? 0 : JormDiveRules.Smooth((age - quiet) / (RecoveryEnd - quiet));
			var submergenceOffset = NVector3.UnitY * (recoveryTarget * (float)(1 - clear));
			// Between "whole" and "resurface" the pose blends from the trail onto the submerged
			// swim pose.
			var blend = (float)JormDiveRules.Smooth((age - whole) / (resurface - whole));
			for (var i = 0; i < basis.Length; i++)
				jumpGoals[i] = NVector3.Lerp(motion.Points[i], basis[i] - submergenceOffset, blend);
			motion.Fit(basis, jumpGoals);
		}
		else if (Phase == JormDivePhase.Abort && hiddenAbort)
		{
			if (abortReturned)
			{
				var amount = (float)(1 - JormDiveRules.Smooth((age - abortReturnAge) / 4));
				for (var i = 0; i < 82; i++) jumpGoals[i] = basis[i] - NVector3.UnitY * (float)depth * amount;
			}
			else
			{
				var lowering = abortLowering * (float)JormDiveRules.Smooth(age / 3);
				for (var i = 0; i < 82; i++) jumpGoals[i] = abortSeed[i] - NVector3.UnitY * lowering;
			}
			motion.Fit(basis, jumpGoals);
		}
		else if (Phase == JormDivePhase.Abort || Phase == JormDivePhase.Surfacing)
			motion.BlendToSwim(basis, abortSeed, age * abortRate / 12);
		else
		{
			var first = attacks[0]; var second = attacks[1];
			var firstAge = first != null ? now - first.Started : 0;
			var secondAge = second != null ? now - second.Started : 0;
			// A cancelled attack fades out over 2 s instead of stopping at once.
			var firstBlend = first == null ? 0 : first.CancelledAt < 0 ? 1 : 1 - JormDiveRules.Smooth((now - first.CancelledAt) / 2);
			var secondBlend = second == null ? 0 : second.CancelledAt < 0 ? 1 : 1 - JormDiveRules.Smooth((now - second.CancelledAt) / 2);
			var firstYaw = first != null ? first.Yaw : 0;
			var skillBasis = attackPlaced && attackTeleport ? attackBasis : basis;
			// During Diving the body sinks with phase age, reaching the 14 used underwater.
			var skillBodyDepth = Phase == JormDivePhase.Diving ? age : 14;
			motion.Underwater(skillBasis, depth, skillBodyDepth, first?.Kind, firstAge, firstYaw, firstBlend, second?.Kind, secondAge, secondBlend);
		}
		for (var i = 0; i < 82; i++)
		{
			// A teleported placement maps the whole pose through AttackPoint. An offset placement
			// adds attackOffset scaled by the polish weight, which rises during the lead and falls
			// during the return.
			last[i] = attackPlaced && attackTeleport ? AttackPoint(motion.Points[i])
				: motion.Points[i] + (attackPlaced ? attackOffset * (float)JormFinalPolishRules.HiddenWeight(now - placementAt, placementLead, placementReturnAt < 0 ? -1 : now - placementReturnAt, placementReturnDuration) : NVector3.Zero);
			var localRotation = motion.Rotations[i]; bones[i].position = U(last[i]);
			var rotation = new Quaternion(localRotation.X, localRotation.Y, localRotation.Z, localRotation.W);
			// A teleport also turns every bone by the placement rotation.
			if (attackPlaced && attackTeleport) rotation = new Quaternion(
				attackRotation.X, attackRotation.Y,
				attackRotation.Z, attackRotation.W) * rotation;
			// The motion rotation is applied on top of the bone's own rotation.
			bones[i].rotation = rotation * bones[i].rotation;
		}
		boss.CommitHiddenDiveTeleport();
		// Time.inFixedTimeStep is true inside physics steps, so hits and logs run only in the
		// regular update.
		if (!Time.inFixedTimeStep)
		{
			for (var zone = 0; zone < 2; zone++) UpdateAttack(zone, now);
			// The log is throttled to once a second and is skipped when underwater with no hold
			// left.
			if (now >= logAt && Phase != JormDivePhase.Underwater || now >= logAt && HoldRemaining > 0)
			{
				var snakeLength = 0.0;
				for (var index = 1; index < 82; index++) snakeLength += Vector3.Distance(bones[index - 1].position, bones[index].position);
				logAt = now + 1;
				JormungandrDiagnostics.Event("DIVE_POSE", "sourceLength=" + boss.SourceBodyLength
					+ " posedLength=" + snakeLength + " phase=" + Phase + " elapsed=" + age.ToString("F2")
					+ " hold=" + HoldRemaining.ToString("F2") + " head=" + bones[0].position
					+ " body=" + bones[39].position + " tail=" + bones[81].position
					+ " depth=" + depth + " patrolDistance=" + boss.SwimDistance.ToString("F2")
					+ " travelScale=" + TravelScale.ToString("F2")
					+ " jumpProgress=" + (Phase == JormDivePhase.Jump ? JormDiveRules.JumpProgress(age).ToString("F3") : "-")
					+ " headSpeed=" + (Phase == JormDivePhase.Jump ? (plan.Length * JormDiveRules.JumpRate(age)).ToString("F2") : "-") + " damage=0");
			}
		}
	}
	/// <summary>
	/// Tries the planned skill, then one fallback on the other end of the body: Spit and HeadBurst
	/// fall back to TailWhip, every other kind to HeadBurst, if it still fits before the commit
	/// time.
	/// </summary>
	bool TryFightSkill(JormDiveSkill intended, double age, double end, out JormDiveSkill executed)
	{
		executed = intended;
		if (Skill(intended, JormTarget.All, out var reason)) return true;
		var zone = intended == JormDiveSkill.Spit || intended == JormDiveSkill.HeadBurst ? JormDiveSkill.TailWhip : JormDiveSkill.HeadBurst;
		if (!JormTargetRules.CanFitStanceSkill(age, JormDiveRules.SkillDurations[(int)zone] + 1.5, end, 0.25)
			|| !Skill(zone, JormTarget.All, out reason)) return false;
		executed = zone;
		JormungandrDiagnostics.Event("DIVE_SKILL_FALLBACK", "planned=" + intended + " used=" + executed);
		return true;
	}
	/// <summary>
	/// Resolves one slot's hits from the attack's local age.
	/// </summary>
	void UpdateAttack(int zone, double now)
	{
		var attack = attacks[zone];
		if (attack == null) return;
		var local = now - attack.Started;
		// By default a hit lands at the head or tail bone; water skills hit the warning point
		// fixed at placement.
		var predicted = U(last[zone == 0 ? 0 : 81]);
		if (attack.CancelledAt >= 0 || local < 0) return;
		var waterFamily = TryWaterImpact(attack.Kind, out var kindRadius);
		if (waterFamily) predicted = attack.WarningPoint;
		// The venom charge counts down to firing: 2.8 s for the fan, 3.6 s for a single spit.
		if (!attack.Fired && (attack.Kind == JormDiveSkill.Spit || attack.Kind == JormDiveSkill.SpitFan))
		{
			var mouth = boss.BiteMuzzle(boss.HeadBone);
			var tracked = attack.Target != null ? attack.Target.GetCenterPoint() : mouth + boss.HeadBone.forward;
			var fan = attack.Kind == JormDiveSkill.SpitFan;
			effects.MoveVenomCharge(mouth, tracked,
				(fan ? 2.8 : 3.6) - local, now, fan);
		}
		// A single spit fires once at 3.6 s at the target's spot locked at that moment, and does
		// not retarget if the target is gone.
		if (attack.Kind == JormDiveSkill.Spit && !attack.Fired && local >= 3.6)
		{
			attack.Fired = true;
			if (attack.Target == null || !attack.Target.gameObject.activeInHierarchy || attack.Target.GetHealth() <= 0)
			{ JormungandrDiagnostics.Event("DIVE_SPIT_SKIP", "reason=target_invalid no_retarget=true"); return; }
			var destination = attack.Target.transform.position + Vector3.up;
			var projectileSeconds = effects.Projectile(boss.BiteMuzzle(boss.HeadBone), destination, now,
				RealDamage ? 2.8f : 8f, 2f,
				4f,
				RealDamage ? 1.25f : 0.35f, 0, boss.SeaLevel);
			if (RealDamage)
			{
				attack.FanShots.Add((destination, now + projectileSeconds, now));
				effects.WarnImpact(destination, boss.SeaLevel, 7,
					now, projectileSeconds);
			}
			JormungandrDiagnostics.Event("DIVE_SPIT_FIRE", "target=" + attack.Target.GetPlayerName() + " lockedPoint=" + destination + " damage=0 homing=false");
		}
		if (attack.Kind == JormDiveSkill.SpitFan) UpdateFan(attack, predicted, local, now);
		// The spit's damage lands when its projectile arrives.
		if (attack.Kind == JormDiveSkill.Spit && attack.FanShots.Count > 0 && now >= attack.FanShots[0].Land)
		{
			if (RealDamage) owner.DamageAt(attack.FanShots[0].Position, 7,
				34, "Fight_Dive_Spit", attack.FanShots[0].Warning, 0, 0, attack.Target);
			attack.FanShots.Clear();
		}
		// Single-hit times; they must match TryAttackPlacement so the warning sits where the hit
		// happens.
		var impact = attack.Kind == JormDiveSkill.HeadBurst ? 2.25 : attack.Kind == JormDiveSkill.TailWhip ? 2.65 : attack.Kind == JormDiveSkill.RingCurrent ? 2.8
			: attack.Kind == JormDiveSkill.TailSurge ? 3 : -1;
		if (impact > 0 && !attack.Fired && local >= impact)
		{
			attack.Fired = true; effects.HideSkill(zone); if (attack.Kind == JormDiveSkill.RingCurrent) effects.HideSkill(2);
			// Damage: ring 30, surge 35, other head kinds 32, other tail kinds 40.
			WaterImpact(attack, predicted, kindRadius,
				attack.Kind == JormDiveSkill.RingCurrent ? 30
					: attack.Kind == JormDiveSkill.TailSurge ? 35
					: zone == 0 ? 32 : 40, now, 0);
		}
		var multiImpacts = MultiImpactTimes(attack.Kind);
		// Each later strike waits at least 1.21 s after the previous one and moves the warning to
		// its own locked point first.
		if (multiImpacts != null && attack.Hits < multiImpacts.Length && local >= multiImpacts[attack.Hits])
			if (attack.Hits == 0 || now >= attack.NextImpactNotBefore)
			{
				var point = attack.SweepPoints[attack.Hits];
				attack.Hits++;
				effects.HideSkill(zone);
				WaterImpact(attack, point, kindRadius, attack.Kind == JormDiveSkill.TailDouble ? 28 : 24, now, attack.Hits - 1);
				if (attack.Hits < multiImpacts.Length)
				{
					effects.ShowSkill(zone, attack.SweepPoints[attack.Hits], boss.SeaLevel, kindRadius);
					attack.WarningAt = now;
					attack.NextImpactNotBefore = now + 1.21;
				}
			}
	}
	static double[] MultiImpactTimes(JormDiveSkill kind)
		=> kind == JormDiveSkill.TailSweeps ? SweepImpacts
			: kind == JormDiveSkill.TailDouble || kind == JormDiveSkill.HeadCross ? PairedImpacts : null;
	// Water-reaching skills share one splash radius; zero means no water impact.
	static bool TryWaterImpact(JormDiveSkill kind, out float radius)
	{
		// Water-reaching skills and their splash radii in metres; zero means no water impact.
		radius = kind == JormDiveSkill.TailDouble ? 22
			: kind == JormDiveSkill.HeadCross ? 18
			: kind == JormDiveSkill.TailSurge ? 24
			: kind == JormDiveSkill.RingCurrent ? 29
			: kind == JormDiveSkill.TailSweeps ? 30
			: kind == JormDiveSkill.TailWhip ? 36
			: kind == JormDiveSkill.HeadBurst ? 26 : 0f;
		return radius > 0;
	}
	/// <summary>
	/// Places the splash at sea level and applies area damage; a directed whip effect replaces the
	/// round splash when strike directions exist.
	/// </summary>
	void WaterImpact(JormDiveAttack attack, Vector3 point, float radius, float damage, double now, int strike)
	{
		var family = attack.Kind;
		point.y = boss.SeaLevel;
		if (attack.StrikeDirections != null)
		{
			var motion = family == JormDiveSkill.TailSurge
				? JormungandrDiveEffects.WaterMotion.SideWhipShort
				: JormungandrDiveEffects.WaterMotion.FinWhipBroad;
			effects.BreakWater(point, attack.StrikeDirections[strike], boss.SeaLevel, motion, now);
		}
		else effects.Impact(N(point), boss.SeaLevel, radius);
		var safeCenter = family == JormDiveSkill.RingCurrent
			? 11f : 0f;
		if (RealDamage) owner.DamageAt(point, radius, damage, "Fight_Dive_" + family,
			attack.WarningAt, 9,
			safeCenter, attack.Target);
		JormungandrDiagnostics.Event("DIVE_SKILL_IMPACT",
			"skill=" + family + " center=" + point + " radius=" + radius
			+ " safeCenter=" + safeCenter
			+ " baseDamage=" + (RealDamage ? damage : 0));
	}
	/// <summary>
	/// At 2.8 s the fan fires one shot at each living player within 220 m; in real fights only
	/// encounter players count. Each shot's landing is then checked, and warned players who were
	/// never hit are credited with evasion.
	/// </summary>
	void UpdateFan(JormDiveAttack attack, Vector3 head, double elapsed, double now)
	{
		if (!attack.Fired && elapsed >= 2.8)
		{
			attack.Fired = true;
			var mouth = boss.BiteMuzzle(boss.HeadBone);
			foreach (var candidate in Player.GetAllPlayers())
			{
				if (candidate == null || !candidate.gameObject.activeInHierarchy || candidate.GetHealth() <= 0) continue;
				if (RealDamage && !owner.IsEncounterPlayer(candidate)) continue;
				var position = candidate.transform.position + Vector3.up;
				if ((position - mouth).sqrMagnitude > 220f * 220f) continue;
				var index = attack.FanShots.Count;
				// Shots spread sideways in the order 0, +0.76, -0.76, +1.52, -1.52, then 2.28,
				// clamped to 2.25.
				var horizontal = index == 0 ? 0f : (index + 1) / 2 * 0.76f * (index % 2 == 0 ? -1f : 1f);
				var land = effects.Projectile(mouth, position, now, 2.8f,
					1.65f, 4f,
					1.25f,
					Mathf.Clamp(horizontal, -2.25f, 2.25f), boss.SeaLevel);
				if (RealDamage) effects.WarnImpact(position, boss.SeaLevel, 7, now, land);
				attack.FanShots.Add((position, now + land, now));
				attack.FanWarnedPlayers.Add(candidate);
			}
			JormungandrDiagnostics.Event("DIVE_FAN_FIRE", "simultaneous=" + attack.FanShots.Count + " range=" + 220f);
		}
		// Going backwards keeps the indexes valid while landed shots are removed.
		for (var index = attack.FanShots.Count - 1; index >= 0; index--)
		{
			var shot = attack.FanShots[index];
			if (now < shot.Land) continue;
			attack.FanShots.RemoveAt(index);
			effects.Impact(N(shot.Position), boss.SeaLevel, 7);
			foreach (var candidate in Player.GetAllPlayers())
			{
				if (candidate == null || !candidate.gameObject.activeInHierarchy || candidate.GetHealth() <= 0) continue;
				if ((candidate.transform.position + Vector3.up - shot.Position).sqrMagnitude > 7f * 7f) continue;
				// A player is hit at most once per fan, even when several shots land near them.
				if (!attack.FanHitPlayers.Add(candidate)) continue;
				JormungandrDiagnostics.Event("DIVE_FAN_HIT", "target=" + candidate.GetPlayerName() + " damage=" + (RealDamage ? 36 : FanTestDamage ? 20 : 0));
					if (RealDamage || FanTestDamage) owner.FightHit(candidate, shot.Position, RealDamage ? 36 : 20,
						"Fight_Dive_Spuckfaecher", shot.Warning, false, !RealDamage && FanTestDamage, "Spuckfächer");
			}
		}
		// Once every shot has landed, warned players never hit count as clean evades, and the list
		// is emptied so this runs once.
		if (attack.FanShots.Count == 0 && attack.FanWarnedPlayers.Count > 0)
		{
			if (RealDamage) foreach (var warned in attack.FanWarnedPlayers)
				if (!attack.FanHitPlayers.Contains(warned)) owner.RecordCleanEvade(warned, "Fight_Dive_Spuckfaecher", now);
			attack.FanWarnedPlayers.Clear();
		}
	}
	static NVector3 N(Vector3 v) => new NVector3(v.x, v.y, v.z);
	static Vector3 U(NVector3 v) => new Vector3(v.X, v.Y, v.Z);
	/// <summary>
	/// Each set table has four entries, one per fightPattern value; mild sets hold two skills and
	/// the others three.
	/// </summary>
	static readonly JormDiveSkill[][] MildPatterns = { new[] { JormDiveSkill.HeadBurst, JormDiveSkill.TailWhip }, new[] { JormDiveSkill.TailDouble, JormDiveSkill.Spit }, new[] { JormDiveSkill.HeadCross, JormDiveSkill.TailWhip }, new[] { JormDiveSkill.Spit, JormDiveSkill.RingCurrent } };
	static readonly JormDiveSkill[][] DeepPatterns = { new[] { JormDiveSkill.HeadCross, JormDiveSkill.TailDouble, JormDiveSkill.SpitFan }, new[] { JormDiveSkill.TailSurge, JormDiveSkill.HeadCross, JormDiveSkill.RingCurrent }, new[] { JormDiveSkill.SpitFan, JormDiveSkill.TailDouble, JormDiveSkill.HeadBurst }, new[] { JormDiveSkill.RingCurrent, JormDiveSkill.HeadCross, JormDiveSkill.TailSurge } };
	static readonly JormDiveSkill[][] FightPatterns = { new[] { JormDiveSkill.RingCurrent, JormDiveSkill.TailSweeps, JormDiveSkill.SpitFan }, new[] { JormDiveSkill.TailSurge, JormDiveSkill.Spit, JormDiveSkill.HeadBurst }, new[] { JormDiveSkill.SpitFan, JormDiveSkill.TailWhip, JormDiveSkill.TailSweeps }, new[] { JormDiveSkill.TailSweeps, JormDiveSkill.RingCurrent, JormDiveSkill.TailSurge } };
	static readonly JormDiveSkill[] BoatCombo = { JormDiveSkill.RingCurrent, JormDiveSkill.TailDouble, JormDiveSkill.HeadCross };
	/// <summary>
	/// Impact times for the three-hit sweep and the two-hit double and cross; only the first hit is
	/// used for placement.
	/// </summary>
	static readonly double[] SweepImpacts = { 1.4, 2.4, 4d };
	static readonly double[] PairedImpacts = { 2.35, 4.45 };
}
}
