/*
 * Derives the serpent boss's posture, reserved body sections, attack-contact sections and patrol
 * pauses from the dive, rearing-pose sampler, scheduler and breach state, always sampled at
 * JormungandrCombatClock.Now. During a rearing finale it picks the nearest eligible player once,
 * locks a flat bite heading, then bends and shifts the front bones toward that aim. While a sealed
 * special attack runs, it checks that someone is still inside the arena and runs a per-attack
 * watchdog. It also starts and ticks rider "transit" attacks with their cooldowns and
 * announcements. TryStartTransitAttack sets transitAttack and its timers, and UpdateTransitAttack
 * dispatches each frame and clears the attack once transitEndsAt passes.
 */
using System;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent;

public sealed partial class JormungandrCombatController : MonoBehaviour
{
    /// <summary>
    /// A present dive overrides the rearing pose. Otherwise the sampled stage name is shown with
    /// underscores turned into spaces, and "Keine" is used when there is no scheduler or no stage.
    /// </summary>
    internal string PostureStage => Dive?.Present == true
        ? Dive.Phase.ToString()
        : scheduler == null
            ? "Keine"
            : rearPose.Sample(scheduler.Running, JormungandrCombatClock.Now).Stage?.Replace('_', ' ') ?? "Keine";

    internal string PostureName => Dive?.Present == true
        ? "Dive-Stance"
        : scheduler == null
            ? "Keine"
            : rearPose.Sample(scheduler.Running, JormungandrCombatClock.Now).Profile?.Id ?? "Keine";

    /// <summary>
    /// Gives 0.0 when neither a dive nor a scheduler exists, so callers never see a negative or
    /// missing hold time.
    /// </summary>
    internal double PostureHoldRemaining => Dive?.Present == true
        ? Dive.HoldRemaining
        : scheduler == null
            ? 0.0
            : rearPose.Sample(scheduler.Running, JormungandrCombatClock.Now).HoldRemaining;

    /// <summary>
    /// The Peace_Treiben test binds with &amp;&amp; before the surrounding ||, so it counts only
    /// while that action is in its Active phase. The final clause lets a present dive decide alone;
    /// otherwise the sampled rear pose is passed to JormungandrRearing.ShouldPause.
    /// </summary>
    internal bool PausePatrol =>
        HatredHold || ScenarioSettling || returningPlayer != null || rushTarget != null ||
        riseAction != null || StaggerActive ||
        rageBreaches?.Active == true || JormungandrCombatClock.Now < lastBreachReturnUntil ||
        peaceful?.Action?.Definition.Id == "Peace_Treiben" && peaceful.Action.Phase == JormActionPhase.Active ||
        (Dive?.Present == true
            ? Dive.PausePatrol
            : scheduler != null &&
              JormungandrRearing.ShouldPause(rearPose.Sample(scheduler.Running, JormungandrCombatClock.Now)));

    internal double PostureTravelScale
    {
        get
        {
            if (Dive?.Present == true)
                return Dive.TravelScale;
            if (peaceful?.Action?.Definition.Id == "Peace_Treiben")
            {
                // The age is measured from when the peaceful action started, on the combat clock
                // rather than on Unity time.
                double age = JormungandrCombatClock.Now - peaceful.Action.StartedAt;
                // The scale is one minus the product of two factors. The first depends on age over
                // a two-second span and the second on the time left before age 16 over a
                // two-second span, so the drift slowdown only acts between those two edges.
                return 1.0 - JormungandrTestMotion.Smooth(age / 2.0) *
                    JormungandrTestMotion.Smooth((16.0 - age) / 2.0);
            }
            if (scheduler == null)
                return 1.0;
            JormRearSnapshot rear = rearPose.Sample(scheduler.Running, JormungandrCombatClock.Now);
            // Without a rear profile, travel follows the boarding-window pace from the elapsed
            // time and the window length. Inside a fight coil, only 24% of the rearing deviation
            // is kept: a rear scale of 0.5 becomes 1 + 0.24 × (0.5 − 1) = 0.88.
            return rear.Profile == null
                ? JormTargetRules.BoardingPace(JormungandrCombatClock.Now - boardWindowStart,
                    boardWindowEnd - boardWindowStart, BoardingWindowActive)
                : fightCoil == null
                    ? JormungandrRearing.TravelScale(rear)
                    : 1.0 + 0.24 * (JormungandrRearing.TravelScale(rear) - 1.0);
        }
    }

    /// <summary>
    /// Returns the scheduler's reservations combined with sections that other systems are holding.
    /// An active breach or roll settling blocks the whole body, and a busy threat blocks the head.
    /// </summary>
    internal JormBodyResource EffectiveReserved
    {
        get
        {
            if (scheduler == null)
                return JormBodyResource.None;
            JormBodyResource resources = scheduler.Reserved;
            if (rageBreaches?.Active == true)
                resources |= JormBodyResource.WholeBody;
            if (Dive != null)
                resources |= Dive.Reserved;
            if (Threat?.Busy == true)
                resources |= JormBodyResource.Head;
            JormRearSnapshot rear = rearPose.Sample(scheduler.Running, JormungandrCombatClock.Now);
            // A rearing profile that is not in its hold phase claims head and body, and a coiled
            // profile additionally claims the tail.
            if (rear.Profile != null && !rear.Holding)
                resources |= JormBodyResource.Head | JormBodyResource.Body;
            if (rear.Profile?.Coiled == true)
                resources |= JormBodyResource.Tail;
            if (RollSettling)
                resources |= JormBodyResource.WholeBody;
            return resources;
        }
    }

    internal bool HeadMeleeOpening =>
        state == JormCombatState.Engaged && Dive?.Present != true &&
        (JormungandrCombatClock.Now < riseHeadUntil || StandardHeadMeleeOpening);

    /// <summary>
    /// Opens a ten-second head window that starts when headPoisonUntil is reached, and only while
    /// the poison attack is not the current fight action. Example: headPoisonUntil = 100 gives an
    /// opening for 100 ≤ now &lt; 110, and a value of 0 disables it.
    /// </summary>
    private bool StandardHeadMeleeOpening =>
        headPoisonUntil > 0.0 && JormungandrCombatClock.Now >= headPoisonUntil &&
        JormungandrCombatClock.Now < headPoisonUntil + 10.0 &&
        fightAction?.Definition.Id != HeadPoison;

    internal bool BiteInProgress =>
        fightAction?.Definition.Id == "Head_Biss" ||
        fightAction?.Definition.Id == "Head_Scheinbiss";

    internal JormBodyResource AttackContactSections
    {
        get
        {
            // Replicas do not run the scheduler, so they use the section mask the host sent in the
            // latest replica frame, cast back from its integer form.
            if (JormungandrNetworkSession.IsReplica)
            {
                var frame = JormungandrCoopRuntime.ReplicaFrame;
                return frame == null ? JormBodyResource.None : (JormBodyResource)frame.AttackSections;
            }
            if (scheduler == null)
                return JormBodyResource.None;
            double now = JormungandrCombatClock.Now;
            JormBodyResource resources = JormBodyResource.None;
            foreach (JormRunningAction running in scheduler.Running)
            {
                string id = running.Definition.Id;
                // The listed slam, wave, strip and bite ids mark their sections in every phase,
                // including Telegraph. Any other action counts only outside Telegraph, and only if
                // it is the fight action, runs in parallel, or has a Body_ or Tail_ id.
                if (id == FightRollSpec.Id || id == "Body_Bodyslam" || id == "Body_Rueckenwelle" ||
                    id == "Body_Abstreifen")
                    resources |= JormBodyResource.WholeBody;
                else if (id == "Head_Biss" || id == "Head_Scheinbiss" || id == "Head_Kopfstoss")
                    resources |= JormBodyResource.Head;
                else if ((ReferenceEquals(running, fightAction) || ParallelRunning(running) ||
                    id.StartsWith("Body_", StringComparison.Ordinal) || id.StartsWith("Tail_", StringComparison.Ordinal)) &&
                    running.Phase != JormActionPhase.Telegraph)
                    resources |= running.Definition.Resources;
            }
            // -1 means the dive has no solid attack section, 0 maps to the head, and any other
            // value maps to the tail.
            int diveSection = Dive?.SolidAttackSection ?? -1;
            if (diveSection >= 0)
                resources |= diveSection == 0 ? JormBodyResource.Head : JormBodyResource.Tail;
            if (Dive?.Phase == JormDivePhase.Jump || Dive?.Phase == JormDivePhase.Recovery || AchtzaehneActive ||
                riseAction != null || transitAttack != TransitAttack.None)
                resources |= JormBodyResource.WholeBody;
            if (ringBiteWarningAt > 0.0 || rushTarget != null || returningPlayer != null)
                resources |= JormBodyResource.Head;
            if (pincerAt > 0.0)
                resources |= JormBodyResource.Head | JormBodyResource.Tail;
            // Any plunge in the rear pose makes the whole body dangerous, whatever the scheduler
            // reports.
            if (rearPose.Sample(scheduler.Running, now).Plunge > 0.0)
                resources |= JormBodyResource.WholeBody;
            return resources;
        }
    }

    internal static bool AttackSectionContains(JormBodyResource sections, int bone, bool head)
    {
        // Bones 0–17, or any hit flagged as head, map to Head, bones 18–69 map to Body, and 70 and
        // up map to Tail. For example, bone 69 is Body and bone 70 is Tail.
        JormBodyResource resource = head || bone < 18
            ? JormBodyResource.Head
            : bone < 70
                ? JormBodyResource.Body
                : JormBodyResource.Tail;
        return (sections & resource) != 0;
    }

    internal bool Rage { get; private set; }
    internal bool RageSpecialPending { get; private set; }
    /// <summary>
    /// -1 signals that no breach sequence exists.
    /// </summary>
    internal int RageSolidSection => rageBreaches?.SolidSection ?? -1;
    internal bool BlobRewardProtected => postBreachGate || ForcedAchtzaehne || AchtzaehneActive;
    internal bool ForcedAchtzaehne => boss?.SharedHealth?.AchtzaehneProtected == true;
    internal bool StandaloneBreachDebug => debugNormalBreaches && !ForcedAchtzaehne && !RageSpecialPending;
    internal bool AchtzaehneActive => rageBreaches?.Active == true;
    internal string BreachMotionDiagnostic => rageBreaches?.MotionDiagnostic ?? "breach=none";
    /// <summary>
    /// Returns a seal code that SealParticipantPresent uses to pick its watchdog length. The checks
    /// run in order, so an active, non-returning breach (1) wins over the dive-bound hatred attacks
    /// (2) and the hate skills (3 to 5). A missing health object counts as dead here, because Dead
    /// != false is also true for null.
    /// </summary>
    internal int ArenaSealAttack
    {
        get
        {
            if (boss == null || boss.SharedHealth?.Dead != false || state != JormCombatState.Engaged)
                return 0;
            if (rageBreaches?.Active == true && !rageBreaches.Returning)
                return 1;
            if ((hatredBreakerRunning && Dive?.Present == true) ||
                (hatredDebugAction == 1 && Dive?.Present == true))
                return 2;
            if (hatredAttack == JormHateSkill.Meeresgift)
                return 3;
            if (hatredAttack == JormHateSkill.Haeutung)
                return 4;
            if (hatredAttack == JormHateSkill.LetzterSchlund)
                return 5;
            return 0;
        }
    }
    /// <summary>
    /// Returns false when the sealed attack should be suspended and retried. A change of seal code
    /// restarts the watchdog. The check uses Time.unscaledTime, so game time scaling does not
    /// stretch the limits.
    /// </summary>
    private bool SealParticipantPresent()
    {
        int attack = ArenaSealAttack;
        if (attack == 0)
        {
            sealedAbsentSince = -1f;
            observedSeal = 0;
            return true;
        }
        if (observedSeal != attack)
        {
            observedSeal = attack;
            sealedStartedAt = Time.unscaledTime;
            sealedAbsentSince = -1f;
        }
        // The watchdog allows 480 s for code 2, 300 s for codes 1 and 5, and 180 s for codes 3 and
        // 4.
        float seconds = attack == 2 ? 480f : attack is 1 or 5 ? 300f : 180f;
        if (Time.unscaledTime - sealedStartedAt > seconds)
        {
            JormungandrDiagnostics.Event("ARENA_SEAL_WATCHDOG",
                "attack=" + attack + " action=suspend_retry seconds=" + seconds);
            return false;
        }
        // A participant must be alive, not in an interior, and inside the arena on the horizontal
        // test with zero margin. Any one match resets the absence timer.
        foreach (Player remote in Player.GetAllPlayers())
            if (remote != null && remote.GetHealth() > 0f && remote.gameObject.activeInHierarchy &&
                !remote.InInterior() && boss.ArenaContains(remote.transform.position, 0f))
            {
                sealedAbsentSince = -1f;
                return true;
            }
        Player local = Player.m_localPlayer;
        if (local != null && local.GetHealth() > 0f && !local.InInterior() &&
            boss.ArenaContains(local.transform.position, 0f))
        {
            sealedAbsentSince = -1f;
            return true;
        }
        // When another machine controls the fight, the party positions sent over the network stand
        // in for players that are not simulated here.
        if (JormungandrNetworkSession.RemoteController &&
            JormungandrNetworkSession.LivingParty.Select(kv => kv.Value).Any(position =>
                boss.ArenaContains(position, 0f)))
        {
            sealedAbsentSince = -1f;
            return true;
        }
        // -1 is the "nobody missing" sentinel. The first empty check stamps the time, and the seal
        // holds for 2.5 s of continuous absence before giving up.
        if (sealedAbsentSince < 0f)
            sealedAbsentSince = Time.unscaledTime;
        if (Time.unscaledTime - sealedAbsentSince < 2.5f)
            return true;
        JormungandrDiagnostics.Event("ARENA_SEAL_EMPTY",
            "attack=" + attack + " action=suspend_retry");
        return false;
    }
    internal string RageSpecialStatus => rageBreaches?.Active == true
        ? rageBreaches.Status
        : null;

    internal bool EasyOpeningTurn =>
        JormungandrCombatClock.Now < firstPhaseTurnUntil;

    /// <summary>
    /// The native hatred bite reaches 190 units. Every other finale bite uses FinaleTargetRange,
    /// and that range also limits target selection below.
    /// </summary>
    private float CurrentBiteRange => HatredNativeBiteActive ? 190f : FinaleTargetRange;

    private void ApplyCoilOpeningLook(Transform[] bones, JormRearSnapshot pose)
    {
        // Acts only during the Aufrichten stage of the Test_Drohspirale profile, and never while
        // it settles.
        if (pose.Stage != "Aufrichten" || pose.Profile?.Id != "Test_Drohspirale" || pose.Settling)
            return;
        Player target = FocusPlayer;
        if (target == null || target.GetHealth() <= 0f || fightCoil != null && !IsEncounterPlayer(target))
            return;

        Vector3 toPlayer = Vector3.ProjectOnPlane(target.transform.position - bones[0].position, Vector3.up);
        Vector3 bodyAxis = Vector3.ProjectOnPlane(bones[0].position - bones[5].position, Vector3.up);
        float strength = (float)pose.Strength;
        // Unity's SmoothStep clamps its input, so influence fades in over strength 0 to 0.18 and
        // fades out over 0.91 to 1.0. At strength 0.09 it is 0.5, in the middle it is 1, and at
        // 0.955 it is 0.5 again.
        float influence = Mathf.SmoothStep(0f, 1f, strength / 0.18f) *
            (1f - Mathf.SmoothStep(0f, 1f, (strength - 0.910f) / 0.09f));
        // When the player is this close or the body axis has almost no length, no yaw can be
        // measured, so only the jaw opens by up to 9°.
        if (toPlayer.sqrMagnitude < PincerTailRadius || bodyAxis.sqrMagnitude < 0.01f)
        {
            JawOpenDegrees += 9f * influence;
            return;
        }

        float desiredYaw = JormTargetRules.LimitCoilYaw(
            Vector3.SignedAngle(bodyAxis, toPlayer, Vector3.up));
        Vector3 fixedWorldPivot = bones[NativeBiteChoice].position;
        // Walks from bone 15 toward the head. Each bone is placed at the already-moved next bone
        // plus its old offset from that bone's old position, rotated by its own turn. This keeps
        // segment lengths, and the turn band grows toward index 0. The loop reads bones[16], so
        // the chain must have at least 17 bones.
        for (int index = 15; index >= 0; index--)
        {
            Vector3 oldPosition = bones[index].position;
            Vector3 relativePosition = oldPosition - fixedWorldPivot;
            float crescentBand = influence * (1f - Mathf.SmoothStep(0f, 1f, index / PincerTailRadius));
            Quaternion crescentTurn = Quaternion.AngleAxis(desiredYaw * crescentBand, Vector3.up);
            bones[index].position = bones[index + 1].position + crescentTurn * relativePosition;
            bones[index].rotation = crescentTurn * bones[index].rotation;
            fixedWorldPivot = oldPosition;
        }
        JawOpenDegrees += 10f * influence;
    }

    /// <summary>
    /// Compares squared horizontal distances against the squared bite range, so with a range of 190
    /// a player 150 units away (22,500 &lt; 36,100) qualifies. Players supported on the head are
    /// skipped. Equal distances go to the lower player id, so the choice does not depend on
    /// enumeration order.
    /// </summary>
    private Player SelectFinaleTarget(Vector3 muzzle)
    {
        Player selected = null;
        float bestDistance = CurrentBiteRange * CurrentBiteRange;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (!EligibleDecisionTarget(player) || boss.RiderDebug?.HasHeadSupport(player) == true)
                continue;
            Vector3 delta = Vector3.ProjectOnPlane(player.transform.position - muzzle, Vector3.up);
            float distance = delta.sqrMagnitude;
            if (distance > bestDistance || selected != null && distance == bestDistance &&
                player.GetPlayerID() >= selected.GetPlayerID())
                continue;
            bestDistance = distance;
            selected = player;
        }
        Choice("posture_finale", "bite", selected,
            selected != null ? "selected_nearest_valid" : "no_valid_player_in_range");
        return selected;
    }

    private void AimFinale(Transform[] bones, JormRearSnapshot rear, bool impact)
    {
        // Leaving the finale always clears the correction offset and the stored surface heading,
        // so the next finale starts from an unbent pose.
        if (!rear.Finale)
        {
            // Der native Biss behält die eingerastete Ziellinie bis Impact/Settling.
            if (HatredNativeBiteActive)
                coilCorrection = Vector3.zero;
            else
                finaleTargetChosen = finaleAimLocked = finaleHasAim = false;
            coilCorrection = Vector3.zero;
            rearPose.SurfaceBiteHeading = System.Numerics.Vector3.Zero;
            return;
        }
        // While settling, the aim, lock and correction stay exactly as they were last frame.
        if (rear.Settling)
            return;

        Vector3 muzzle = boss.BiteMuzzle(bones[0]);
        // A target is chosen only once per finale. If no one is found, finaleHasAim stays false
        // and the rest of the finale does no aiming.
        if (!finaleTargetChosen)
        {
            coilTarget = SelectFinaleTarget(muzzle);
            finaleTargetChosen = true;
            finaleHasAim = coilTarget != null;
            if (finaleHasAim)
            {
                coilAim = coilTarget.transform.position;               MarkAttackAttention(coilTarget, JormungandrCombatClock.Now, "posture_bite");
            }
            JormungandrDiagnostics.Event("POSTURE_BITE_TARGET", "selected=" + finaleHasAim);
        }
        if (!finaleHasAim)
            return;

        if (!finaleAimLocked)
        {
            // Before the lock, an invalid target is replaced by a new selection. The native hatred
            // bite drops the target instead, and with no target the aim and correction are
            // dropped.
            if (!EligibleDecisionTarget(coilTarget))
            {
                coilTarget = HatredNativeBiteActive ? null : SelectFinaleTarget(muzzle);
                if (coilTarget == null)
                {
                    finaleHasAim = false;
                    coilCorrection = Vector3.zero;
                    return;
                }
                MarkAttackAttention(coilTarget, JormungandrCombatClock.Now, "posture_bite_replacement_before_lock");
            }
            // The native bite moves the aim point only when BiteTracks accepts the target's
            // horizontal offset from hatredBiteOrigin. Otherwise the last aim point is kept.
            if (!HatredNativeBiteActive || JormHatredRules.BiteTracks(
                coilTarget.transform.position.x - hatredBiteOrigin.x,
                coilTarget.transform.position.z - hatredBiteOrigin.z))
                coilAim = coilTarget.transform.position;
            finaleAimLocked = JormungandrRearing.LockBiteAim(rear);
            if (finaleAimLocked)
            {
                // The locked heading is stored flat, with y set to 0, as a unit vector from the
                // head bone toward the aim point.
                Vector3 fixedHeading = Vector3.ProjectOnPlane(coilAim - bones[0].position, Vector3.up).normalized;
                rearPose.SurfaceBiteHeading = new System.Numerics.Vector3(fixedHeading.x, 0f, fixedHeading.z);
                JormungandrDiagnostics.Event("POSTURE_BITE_LOCK",
                    "point=" + coilAim + " dodgeLead=" + ScenarioReleaseLength);
            }
        }

        // At impact the full correction applies. Before impact, the share follows the smoothed
        // plunge.
        float cap = impact
            ? 1f
            : (float)JormungandrTestMotion.Smooth(rear.Plunge);
        if (!rear.FollowActive || impact)
        {
            // The correction blends two offsets. One is a flat reach toward the aim, clamped to
            // the bite range and scaled by threat. The other reaches a point 2 units above the
            // aim, clamped to 240 units for the native bite or 125 otherwise. The blend uses cap.
            Vector3 healthy = coilAim + Vector3.up * 2f;
            Vector3 toPredicted = Vector3.ClampMagnitude(
                Vector3.ProjectOnPlane(coilAim - muzzle, Vector3.up), CurrentBiteRange);
            float threat = Mathf.SmoothStep(0f, 1f, (float)rear.Threat);
            Vector3 predicted = toPredicted * threat;
            coilCorrection = Vector3.Lerp(
                predicted,
                Vector3.ClampMagnitude(healthy - muzzle, HatredNativeBiteActive ? 240f : 125f),
                cap);
            Vector3 desired = coilAim - (muzzle + coilCorrection);
            Vector3 current = bones[0].position - bones[1].position;
            if (desired.sqrMagnitude > 0.01f && current.sqrMagnitude > 0.01f)
            {
                // Der benachbarte 58°-Schritt bleibt vor der Spitze maximal.
                Quaternion exact = Quaternion.FromToRotation(current, desired);
                Quaternion local = Quaternion.RotateTowards(Quaternion.identity, exact,
                    58f);
                // The first 14 bones turn toward the aim. Each weight is threat times a falloff
                // that is 1 at the head and shrinks toward bone 13.
                for (int index = 0; index < 14; index++)
                {
                    float weight = threat * (float)(1.0 - JormungandrTestMotion.Smooth(index / 14.0));
                    bones[index].rotation = Quaternion.Slerp(Quaternion.identity, local, weight) *
                        bones[index].rotation;
                }
            }
            // Turning bone 0 moves the muzzle, so the correction is rebuilt from the new muzzle.
            // At cap 0 the Lerp would return predicted unchanged, so that case is skipped.
            if (cap > 0f)
                coilCorrection = Vector3.Lerp(predicted,
                    Vector3.ClampMagnitude(healthy - boss.BiteMuzzle(bones[0]), HatredNativeBiteActive ? 240f : 125f), cap);
        }

        // While following and before impact, the correction fades with FollowTime on a 4.8-second
        // scale. Otherwise it applies in full.
        float strikeDecay = rear.FollowActive && !impact
            ? (float)(1.0 - JormungandrTestMotion.Smooth(rear.FollowTime / 4.80))
            : 1f;
        Vector3 appliedCorrection = coilCorrection * strikeDecay;
        // For the native bite, all 82 bone positions are captured before the shift as the base
        // pose and after it as goals, and ApplyFittedMawPose then works from both. This needs at
        // least 82 bones.
        if (HatredNativeBiteActive)
            for (int index = 0; index < 82; index++)
            {
                hatredPoseBase[index] = bones[index].position;
                Vector3 position = bones[index].position;
                mawBasis[index] = new System.Numerics.Vector3(position.x, position.y, position.z);
            }
        // The shift falls off over the first 38 bones, from full at bone 0 toward zero, so the
        // head moves most and the body blends back in.
        for (int index = 0; index < 38; index++)
            bones[index].position += appliedCorrection *
                (float)(1.0 - JormungandrTestMotion.Smooth(index / 38.0));
        if (HatredNativeBiteActive)
        {
            for (int index = 0; index < 82; index++)
            {
                Vector3 target = bones[index].position;
                mawGoals[index] = new System.Numerics.Vector3(target.x, target.y, target.z);
            }
            ApplyFittedMawPose(bones);
        }
    }

    internal void ConfigureHatred()
    {
        // Without sea hatred, Mood and the health rounds are left untouched.
        if (!boss.Emotes.SeaHatred)
            return;
        Mood = 5;
        boss.SharedHealth.ConfigureHatred(boss.Emotes.HatredRounds);
    }

    internal int AttackTier => JormungandrSecretRules.AttackTier(Mood, boss.Emotes.SeaHatred);

    internal bool AutomaticFight
    {
        get { return automaticFight; }
        // Setting the same value again neither changes anything nor logs an event.
        set
        {
            if (automaticFight == value)
                return;
            automaticFight = value;
            JormungandrDiagnostics.Event("COMBAT_AUTO_STATE",
                "enabled=" + value + " hatred=" + (boss?.Emotes.SeaHatred == true) +
                " menuOpen=" + JormungandrCombatDebugMenu.IsOpen);
        }
    }
    internal bool TailBraceMeleeOpening(Player player, int bone)
    {
        // Bones 59–72 inclusive count only while the tail-brace window is open and a rider side
        // can be read. The refuge rule then decides from that side.
        if (JormungandrCombatClock.Now < tailBraceOpenUntil &&
            bone >= 59 && bone <= 72 &&
            boss.RiderDebug?.TryReadRider(player, out float side, out _) == true)
            return JormTargetRules.TailBraceRefuge(side);
        return false;
    }
    internal bool PassingWaveActive => transitAttack == TransitAttack.PassingWave;

    internal bool NapeMeleeOpening(Player player, int bone)
    {
        // Needs both an open nape window and a bone accepted by NapeRefuge, and then checks the
        // rider's side with NapeRefuge as well.
        if (JormungandrCombatClock.Now < napeOpenUntil &&
            JormTargetRules.NapeRefuge(bone) &&
            boss.RiderDebug?.TryReadRider(player, out float side, out _) == true)
            return JormTargetRules.NapeRefuge(side);
        return false;
    }

    private void ClearTransitAttack()
    {
        bodyEffects.HideSkill(TransitZone);
        bodyEffects.HideSkill(NapeMarker);
        bodyEffects.HideSkill(WaveFront);
        bodyEffects.HidePassingSurf();
        bodyEffects.HideRiderLane();
        tailBraceMarkerVisible = false;
        // The scissor art is reset before transitAttack becomes None, because the check depends on
        // the old value.
        if (transitAttack == TransitAttack.Scissor)
            boss?.ScaleArt?.SetScissorArt(0, 0f);
        transitAttack = TransitAttack.None;
        transitTarget = null;
    }

    private bool TryStartTransitAttack(Player player, JormTarget tags, double now,
        TransitAttack requested = TransitAttack.None)
    {
        // The debug flag bypasses only the tier and offense-cooldown test. A pending rage special,
        // a board or counter window, a non-encounter player, an attack already running, or an open
        // nape or tail window always refuse.
        if (!debugDirectMechanic && (AttackTier < 2 || now < nextOffense) || RageSpecialPending ||
            BoardOrCounterWindow || !IsEncounterPlayer(player) || transitAttack != TransitAttack.None ||
            now < napeOpenUntil || now < tailBraceOpenUntil)
            return false;
        // The branches are tried in order: head, then tail, then body scissor, then passing wave.
        // A requested attack limits the choice to its own branch, while None lets the first
        // matching branch win.
        if ((requested == TransitAttack.None || requested == TransitAttack.NeckFold ||
            requested == TransitAttack.CrownSweep) &&
            (tags & JormTarget.OnHead) != 0 && (debugDirectMechanic || now >= nextNeckFold) &&
            boss.RiderDebug?.HasHeadSupport(player) == true)
        {
            // A crown sweep needs either an explicit request or tier 4 or higher with
            // preferCrownSweep set, and in both cases a readable rider position. A requested sweep
            // that fails returns false without touching any cooldown.
            bool crownSweep = (requested == TransitAttack.CrownSweep ||
                requested == TransitAttack.None && AttackTier >= 4 && preferCrownSweep) &&
                boss.RiderDebug.TryReadRider(player, out _, out float crownVertical);
            if (requested == TransitAttack.CrownSweep && !crownSweep)
                return false;
            // This makes the head attacks alternate. After a crown sweep the flag is false, so the
            // next one is a neck fold, and after a neck fold it is true again.
            preferCrownSweep = !crownSweep;
            transitAttack = crownSweep ? TransitAttack.CrownSweep : TransitAttack.NeckFold;
            // The crown sweep warns 4.5 s ahead and the neck fold 7.1 s ahead. Both end 1.8 s
            // after impact and share the 51 s nextNeckFold cooldown.
            transitImpactAt = now + (crownSweep ? 4.5 : 7.1);
            transitEndsAt = transitImpactAt + 1.8;
            nextNeckFold = now + 51.0;
            if (crownSweep)
            {
                boss.RiderDebug.TryReadRider(player, out _, out float crownVertical2);
                // The sign of the rider's vertical reading picks the sweep side.
                scissorSide = crownVertical2 >= 0f ? 1 : -1;
            }
            Announce(crownSweep
                ? "Kammhieb · Kopfseite wechseln und oben bleiben"
                : "Nackenfalte · Vom Kopf zur blauen Nackenschuppe", transitImpactAt);
        }
        else if ((requested == TransitAttack.None || requested == TransitAttack.TailBrace) &&
            (debugDirectMechanic || AttackTier >= 3 && now >= nextTailBrace) &&
            (tags & JormTarget.OnTail) != 0 && boss.RiderDebug?.IsTailRider(player) == true)
        {
            // The tail brace gives 6 s of warning and runs 6 s past impact, with a 47 s cooldown.
            transitAttack = TransitAttack.TailBrace;
            transitImpactAt = now + 6.0;
            transitEndsAt = transitImpactAt + 6.0;
            nextTailBrace = now + 47.0;
            Announce("Schwanzschlag · Zur blauen Schwanzwurzel", transitImpactAt);
        }
        else if ((requested == TransitAttack.None || requested == TransitAttack.Scissor) &&
            (debugDirectMechanic || AttackTier >= 3 && now >= nextScissor) &&
            (tags & JormTarget.OnBody) != 0 &&
            boss.RiderDebug?.TryReadRider(player, out float along, out float lateral) == true &&
            JormTargetRules.InScissorSpan(along))
        {
            transitAttack = TransitAttack.Scissor;
            // The lateral sign records which side of the back the rider is on. The scissor gives
            // 3.8 s of warning, runs 5.5 s past impact and has a 49 s cooldown.
            scissorSide = lateral >= 0f ? 1 : -1;
            transitImpactAt = now + 3.8;
            transitEndsAt = transitImpactAt + 5.5;
            nextScissor = now + 49.0;
            Announce("Rückenschere · Auf die andere Rückenseite", transitImpactAt);
        }
        else if ((requested == TransitAttack.None || requested == TransitAttack.PassingWave) &&
            (debugDirectMechanic || now >= nextPassingWave) &&
            boss.CombatRouteActive && boss.CombatRouteNearPass &&
            (tags & (JormTarget.OnBoat | JormTarget.InWater)) != 0 &&
            (tags & (JormTarget.OnHead | JormTarget.OnBody | JormTarget.Climbing | JormTarget.OnTail)) == 0 &&
            boss.Surface(24f, 0f, out Vector3 headSurface, out _))
        {
            Vector3 away = Vector3.ProjectOnPlane(player.transform.position - headSurface, Vector3.up);
            // The target must be between 17 and 60 units horizontally from the head surface, since
            // 289 = 17² and 3600 = 60². Rejections here return false before any cooldown is set.
            if (away.sqrMagnitude < 289f ||
                away.sqrMagnitude > 3600f)
                return false;
            waveDirection = away.normalized;
            // The wave starts at the head's horizontal position, 2 units above sea level, and must
            // pass CanPlaceShipRush along the heading away from the head.
            waveOrigin = new Vector3(headSurface.x,
                boss.SeaLevel + 2f, headSurface.z);
            if (!boss.CanPlaceShipRush(waveOrigin, waveDirection, PassingWaveLength,
                    PassingWaveHalfWidth))
                return false;
            transitAttack = TransitAttack.PassingWave;
            transitImpactAt = now + 3.4;
            transitEndsAt = transitImpactAt + 3.2;
            nextPassingWave = now + 45.0;
            wavePreviousFront = 0f;
            waveHit = false;
            Announce("Seitliche Bugwelle · Quer aus der Bahn steuern", transitImpactAt);
        }
        else
        {
            return false;
        }
        // All branches share this setup: the target, the warning start, and cleared hit, resolve
        // and counter flags.
        transitTarget = player;
        MarkAttackAttention(player, now, transitAttack.ToString());
        transitWarningAt = now;
        transitResolved = transitSecondHit = transitPlayerHit = tailBraceStopped = false;
        scissorRedirectAt = secondTransitWarning = 0.0;
        scissorCounterVisible = false;
        JormungandrDiagnostics.Event("FIGHT_TRANSIT_START",
            "attack=" + transitAttack + " warning=" + (transitImpactAt - now).ToString("F2"));
        return true;
    }

    /// <summary>
    /// Returns true while a transit attack runs or an opening marker is up. With no attack, the
    /// nape, tail-brace and crown windows are drawn in that priority order.
    /// </summary>
    private bool UpdateTransitAttack(double now)
    {
        if (transitAttack == TransitAttack.None)
        {
            if (now < napeOpenUntil)
            {
                DrawNapeMarker();
                return true;
            }
            if (now < tailBraceOpenUntil)
            {
                DrawTailBraceMarker();
                return true;
            }
            if (now < crownSweepOpenUntil)
            {
                DrawCrownMarker();
                return true;
            }
            bodyEffects.HideSkill(NapeMarker);
            return false;
        }

        // A target that has left the encounter ends the attack at once, with no follow-up opening.
        if (!IsEncounterPlayer(transitTarget))
        {
            ClearTransitAttack();
            return false;
        }

        switch (transitAttack)
        {
            case TransitAttack.NeckFold:
                UpdateNeckFold(now);
                break;
            case TransitAttack.PassingWave:
                UpdatePassingWave(now);
                break;
            case TransitAttack.Scissor:
                UpdateScissor(now);
                break;
            case TransitAttack.TailBrace:
                UpdateTailBrace(now);
                break;
            case TransitAttack.CrownSweep:
                UpdateCrownSweep(now);
                break;
        }
        if (now < transitEndsAt)
            return true;

        // The target and the evade result are read before ClearTransitAttack, which nulls
        // transitTarget and resets transitAttack. Every finished attack delays the next offense by
        // at least 3 s. A wave that resolved without hitting opens a 10 s boarding window.
        Player target = transitTarget;
        bool waveSafeOpening = PassingWaveActive && !waveHit && transitResolved;
        ClearTransitAttack();
        nextOffense = Math.Max(nextOffense, now + 3.0);
        if (waveSafeOpening)
            OpenBoardingWindow(target, now, "passing_wave_evaded",
                false, 10.0, true, 0f, 0, false);
        return BoardingWindowActive;
    }

    private void DrawCrownMarker()
    {
        // Reuses the NapeMarker slot, placed 2 units below the sampled surface point.
        if (boss.Surface(5f, 0f, out Vector3 surface, out _))
            bodyEffects.MoveSkill(NapeMarker, surface - Vector3.up * 2f, 5f,
                new Color(0.24f, 0.85f, 1f));
    }

}
