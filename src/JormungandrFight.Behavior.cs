/*
 * Runs several parts of the serpent fight that share the controller's timers, all read from
 * JormungandrCombatClock.Now. UpdateCrest exposes a weak point on the head and shows its marker.
 * TryBreakCrest uses up that exposure and opens a neck window and a damage debuff, which
 * ApplyCrestDebuff later spends on one heavy hit. TrySituationalMove ranks the eligible zone
 * attacks and starts one, UpdateZoneAttack moves the body and resolves the hit once through
 * ResolveZone, and the boarding methods open a window, track its marker, and may arm a single
 * retry that UpdateBoardingRetry later consumes. Urgent cues use one active slot and one queued
 * slot, and the finale crest objects are created on demand and posed on the head.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JormungandrWorldSerpent;

public sealed partial class JormungandrCombatController
{
    internal void TryBreakCrest(Player player, int bone, Vector3 point, float dealt)
    {
        // 144 is 12 squared, so the hit must land within 12 units of the last crest point. Bone
        // indices above 10 never count.
        if (!crestExposed || dealt <= 0f || bone > 10 || (point - crestPoint).sqrMagnitude > 144f
            || boss.RiderDebug?.HasHeadSupport(player) != true) return;
        double now = JormungandrCombatClock.Now;
        // Clearing the flag first means one hit uses up the exposure. UpdateCrest needs now >=
        // nextCrestBreak and now >= crestBreakUntil, so the crest comes back no sooner than 70 s,
        // and not before 110 s unless ApplyCrestDebuff has already spent and zeroed the debuff.
        crestExposed = false;
        crestBreakUntil = now + 110;
        nextCrestBreak = now + 70;
        // Starts the 1.25 s recoil that ApplyCrestReaction plays.
        crestRecoilAt = now;
        // The last bite counts as disrupted when it has started and is unresolved, and either it
        // has not been warned yet or its throw time is still ahead.
        bool toothDisrupted = lastBiteAt > 0 && !lastBiteResolved
                              && (lastBiteWarnedAt <= 0 || now < lastBiteThrowAt);
        if (toothDisrupted)
        {
            FinishLastBite(now, "crest_interrupt", true);
            // With the throw time at 0, the boarding hint check lastBiteThrowAt <= now no longer
            // holds the hint back.
            lastBiteThrowAt = 0;
        }
        // Read by CrestNeckOpening. Math.Max below can only push the next attack later, never
        // sooner.
        crestNeckOpeningUntil = now + 7;
        nextOffense = Math.Max(nextOffense, now + 1.5);
        // Skill slot 7 is the crest marker that UpdateCrest moves.
        bodyEffects.HideSkill(7);
        Announce(toothDisrupted
            ? "Stirnschuppe getroffen · Letzter Biss unterbrochen"
            : "Stirnschuppe getroffen · Nächster Großtreffer abgeschwächt", now + 4);
        JormungandrAudio.Emit("crest_break", point, 1f, 1f);
        JormungandrDiagnostics.Event("FIGHT_CREST_BREAK", "phase=P" + Mood + " point=" + point);
    }
    /// <summary>
    /// True only for bones 2 through 9, during the 7 s after a crest break, while the player still
    /// has head support. A null RiderDebug gives false.
    /// </summary>
    internal bool CrestNeckOpening(int bone, Player player) =>
        bone >= 2 && bone <= 9 && JormungandrCombatClock.Now < crestNeckOpeningUntil
        && (boss.RiderDebug?.HasHeadSupport(player) ?? false);

    /// <summary>
    /// Plays a 1.25 s recoil on the first 12 bones, so the array must hold at least 12. At age
    /// 0.625 the normalised time is 0.5 and wave is sin(π/2) = 1: the head rises 4 units, moves 2
    /// back along bone 0's forward axis and tilts -10°. Bone i gets 1 − i/12 of that, so bone 11
    /// gets 1/12.
    /// </summary>
    private void ApplyCrestReaction(Transform[] bones, double now)
    {
        double age = now - crestRecoilAt;
        // A recoil time in the future gives a negative age and leaves the pose unchanged, as does
        // any age past the end.
        if (age < 0 || age >= 1.25) return;
        float wave = Mathf.Sin(Mathf.PI * Mathf.Clamp01((float)(age / 1.25)));
        Vector3 back = (Vector3.up * 4f - bones[0].forward * 2f) * wave;
        for (int i = 0; i < 12; i++)
        {
            float response = 1f - i / 12f;
            bones[i].position += back * response;
            // Multiplying on the left turns each bone about its own right axis as it is in world
            // space.
            bones[i].rotation = Quaternion.AngleAxis(-10f * wave * response, bones[i].right)
                                * bones[i].rotation;
        }
    }
    /// <summary>
    /// Works out exposure from scratch on each call, so if any condition lapses the marker hides at
    /// once.
    /// </summary>
    private void UpdateCrest(double now)
    {
        Player player = FocusPlayer;
        // Under head poison the crest can only open while HeadMeleeOpening holds.
        crestExposed = state == JormCombatState.Engaged && !postBreachGate && !Dive.Present
            && fightCoil == null && !AchtzaehneActive && !StaggerActive
            && now >= nextCrestBreak && now >= crestBreakUntil
            && (boss.RiderDebug?.HasHeadSupport(player) ?? false)
            && (now >= headPoisonUntil || HeadMeleeOpening);
        if (!crestExposed) { bodyEffects.HideSkill(7); return; }
        // If the head lookup fails, crestPoint keeps its previous value and TryBreakCrest measures
        // against that, while crestExposed stays true.
        if (boss.TryHeadDeck(-1.9f, out crestPoint, out _, out _, 2.4f))
            bodyEffects.MoveSkill(7, crestPoint - Vector3.up * 2.4f, 3.8f, new Color(0.3f, 0.86f, 1f));
    }
    /// <summary>
    /// While the break window lasts, the first damage from a listed heavy move is cut to 65% (40
    /// becomes 26). Zeroing crestBreakUntil then ends the window, so only one hit is weakened.
    /// Other ids pass unchanged and leave the window open.
    /// </summary>
    private float ApplyCrestDebuff(float damage, string id)
    {
        if (JormungandrCombatClock.Now >= crestBreakUntil) return damage;
        // The ordinal prefix check covers every id that starts with Fight_Weltenbrecher.
        if (!id.StartsWith("Fight_Weltenbrecher", StringComparison.Ordinal) &&
            id != "Fight_Bisssturz" && id != "Fight_Achtzaehne" && id != FightSlamSpec.Id && id != FightRollSpec.Id) return damage;
        crestBreakUntil = 0;
        JormungandrDiagnostics.Event("FIGHT_CREST_USED", "id=" + id + " multiplier=.65");
        return damage * .65f;
    }
    /// <summary>
    /// Builds one situational-move row with fixed timing values. The last constructor argument
    /// grows by 2 per phase: phase 1 gives 21, phase 3 gives 25.
    /// </summary>
    private static (JormActionDefinition Definition, int Phase, JormTarget Targets, int Bone, float Reach, float Radius, float Damage, string Label)
        Move(string id, JormBodyResource resource, int phase, JormTarget targets, int bone, float reach, float radius, float damage, string label) =>
            (new JormActionDefinition("Fight_Zone_" + id, resource, 2.6, .45, 2.1, 19 + phase * 2),
                phase, targets, bone, reach, radius, damage, label);
    /// <summary>
    /// Sets attackDismounted once for an attack that began with its target on the boss. That
    /// happens when the target is no longer on the boss and EarlyDismount accepts the attack's age
    /// against its windup. Nothing here clears the flag.
    /// </summary>
    private void ObserveAttackDismount(double now)
    {
        if (!attackStartedOnBoss || attackDismounted || !IsEncounterPlayer(fightTarget)) return;
        JormTarget targets = boss.Targeting.Classify(fightTarget);
        if (JormTargetRules.OnBoss(targets)) return;
        JormActionDefinition definition = fightAction.Definition;
        double age = now - fightAction.StartedAt;
        if (JormTargetRules.EarlyDismount(targets, age, definition.Windup))
        {
            attackDismounted = true;
        }
    }
    private bool TrySituationalMove(Player player, JormTarget tags, double now)
    {
        // Choice records why candidates were rejected or picked.
        if (now < nextZoneAttack || BoardOrCounterWindow)
        {
            Choice("situational", "all", player, "zone_cooldown_or_board_window");
            return false;
        }
        List<int> eligible = [];
        // A random start turns the scan order around, and each index is still visited exactly
        // once. With 5 moves and first = 3 the order is 3, 4, 0, 1, 2. Best only changes when
        // PreferPositionMove returns true, so ties go to the candidate scanned earlier, and the
        // random start breaks those ties.
        int first = UnityEngine.Random.Range(0, SituationalMoves.Length);
        for (int offset = 0; offset < SituationalMoves.Length; offset++)
        {
            int index = (offset + first) % SituationalMoves.Length;
            var action = SituationalMoves[index];
            string reason = SituationalCandidateReason(action, player, tags, now);
            Choice("situational", action.Definition.Id, player, reason);
            if (reason == "eligible") eligible.Add(index);
        }
        // Each pass picks a winner by pairwise comparison, removes it and tries to start it. If
        // starting fails, the next best is tried, so each candidate is tried at most once.
        while (eligible.Count > 0)
        {
            int best = 0;
            for (int step = 1; step < eligible.Count; step++)
            {
                int candidate = eligible[step], incumbent = eligible[best];
                var cd = SituationalMoves[candidate];
                var ii = SituationalMoves[incumbent];
                if (JormTargetRules.PreferPositionMove(
                        AttackTier,
                        tags,
                        cd.Definition.Resources,
                        zoneLastUsed[candidate],
                        cd.Phase,
                        ii.Definition.Resources,
                        zoneLastUsed[incumbent],
                        ii.Phase,
                        (JormBodyResource)(now - lastPressureAt <= 42 ? (int)recentPressure : 0),
                        previousPressure))
                {
                    best = step;
                }
            }
            int selected = eligible[best];
            eligible.RemoveAt(best);
            Choice("situational", SituationalMoves[selected].Definition.Id, player, "selected_by_position_preference");
            if (StartSelectedZone(selected, player, tags, now)) return true;
        }
        Choice("situational", "all", player, "no_startable_candidate");
        return false;
    }
    /// <summary>
    /// The impact point is the player's position when the attack starts. Damage gains 2 per mood
    /// step above the move's phase: base 20, phase 1, Mood 3 gives 24. Math.Max keeps it from going
    /// below the base.
    /// </summary>
    private bool StartSelectedZone(int selected, Player player, JormTarget tags, double now)
    {
        Vector3 spawn = player.transform.position;
        var chosen = SituationalMoves[selected];
        if (!StartFight(chosen.Definition, player, chosen.Damage + 2f * Math.Max(0, Mood - chosen.Phase), now)) return false;
        zoneAttack = selected;
        // A rising counter, so a larger value means used more recently. PreferPositionMove
        // compares these values.
        zoneLastUsed[selected] = ++zoneUseOrder;
        zoneImpact = spawn;
        // NaN means the warning has not been shown yet. UpdateZoneAttack stamps the time on its
        // first warning call.
        zoneWarningAt = double.NaN;
        zoneEscapeOffersBoarding = false;
        // If Surface fails, flankSign keeps its previous value.
        if (boss.Surface(chosen.Bone, 0, out Vector3 surface, out Vector3 tangent))
            flankSign = Vector3.Dot(spawn - surface, tangent) < 0 ? -1 : 1;
        // A zone aimed at a player on the serpent is anchored to the nearest bone.
        zoneAnchorBone = -1;
        JormTarget situation = zoneSituation = JormTargetRules.CombatSituation(tags);
        if (situation is JormTarget.OnHead or JormTarget.OnBody or JormTarget.OnTail)
        {
            float nearest = float.PositiveInfinity;
            // Linear search over bones 0 to 81 by squared distance. Strict < makes the lowest
            // index win ties. The impact is stored in the anchor's local space so UpdateZoneAttack
            // can follow that bone as the body moves.
            for (int i = 0; i <= 81; i++)
            {
                Transform anchor = boss.RuneBone(i);
                float distance = (anchor.position - zoneImpact).sqrMagnitude;
                if (distance >= nearest) continue;
                nearest = distance;
                zoneAnchorBone = i;
                zoneAnchorLocal = anchor.InverseTransformPoint(zoneImpact);
            }
        }
        fightAction.Side = flankSign < 0 ? -1 : 1;
        // Cooldown is 6.5 s in Rage and 13 s otherwise.
        nextZoneAttack = now + (Rage ? 6.5 : 13);
        Announce(chosen.Label,
            now + fightAction.Definition.Windup + fightAction.Definition.Active);
        JormungandrDiagnostics.Event("FIGHT_SITUATION_MOVE",
            "phase=P" + Mood + " situation=" + zoneSituation + " id=" + chosen.Definition.Id +
            " point=" + zoneImpact + " radius=" + chosen.Radius + " anchorBone=" + zoneAnchorBone);
        return true;
    }
    private bool CanUseSwimMove(string id)
    {
        if (id is "Fight_Zone_Bugschwall" or "Fight_Zone_Flankenbrecher")
            return boss.CombatRouteNearPass;
        if (id == TurnWake) return boss.CombatRouteActive && boss.CombatRouteTurning;
        return id != PassBite && id != PassTail || boss.CombatRouteActive && boss.CombatRouteNearPass;
    }
    bool BoardOrCounterWindow => BoardingWindowActive || BodyCounterOpening || HeadMeleeOpening;
    /// <summary>
    /// First moves the zone or the body, then resolves the hit once the impact time arrives.
    /// </summary>
    private void UpdateZoneAttack(Transform[] bones, double now, double age)
    {
        var chosen = SituationalMoves[zoneAttack];
        JormActionDefinition definition = fightAction.Definition;
        float clearance = ZoneInnerRadius(chosen.Definition.Id, chosen.Radius);
        // A zone aimed at the body follows its anchor bone. Any other zone stays in place and
        // pulls the body toward it.
        bool onBody = (chosen.Targets & (JormTarget.OnHead | JormTarget.OnBody | JormTarget.OnTail)) != 0
                      && zoneAnchorBone >= 0;
        if (onBody)
        {
            zoneImpact = bones[zoneAnchorBone].TransformPoint(zoneAnchorLocal);
        }
        else
        {
            // The product of a ramp that starts when the windup ends and an inverse ramp that
            // starts when the active phase ends, so the pull rises and then fades during recovery.
            float moveWeight = (float)(JormungandrTestMotion.Smooth((age - definition.Windup) / definition.Active) *
                                       (1 - JormungandrTestMotion.Smooth((age - definition.Windup - definition.Active) / definition.Recovery)));
            // Horizontal pull from the chosen bone toward the impact, capped at 24 units.
            Vector3 shift = Vector3.ClampMagnitude(
                Vector3.ProjectOnPlane(zoneImpact - bones[chosen.Bone].position, Vector3.up), 24f);
            // Reaches up to 12 bones on each side, clamped to 0–81, with a linear falloff: 6 bones
            // away gets half, 12 away gets none. LocalizedMotion further scales each bone by its
            // MotionWeight.
            for (int i = Mathf.Max(0, chosen.Bone - 12); i <= Mathf.Min(81, chosen.Bone + 12); i++)
                bones[i].position += shift * (moveWeight * (1 - Mathf.Abs(i - chosen.Bone) / 12f) *
                                               (fightAction.LocalizedMotion ? (float)JormParallelRules.MotionWeight(definition.Resources, i) : 1));
        }
        // Resolution is skipped during fixed-timestep calls and after the zone has fired, so it
        // happens only once.
        if (Time.inFixedTimeStep || fightFired) return;
        bool anyOnSegment = IsEncounterPlayer(fightTarget) && !boss.Targeting.IsClimbing(fightTarget);
        zoneWarningAt = double.IsNaN(zoneWarningAt) ? now : zoneWarningAt;
        // The impact time comes from EarliestImpact, using the scheduled end of the active phase
        // and the time of the first warning.
        double impactAt = JormTargetRules.EarliestImpact(
            fightAction.StartedAt + definition.Windup + definition.Active, zoneWarningAt, 1.2);
        if (now < impactAt)
        {
            // Until impact, slot 6 shows the outer radius and slot 8 shows the inner ring when
            // clearance is above zero.
            bodyEffects.MoveSkill(6, zoneImpact - Vector3.up * 1.8f, chosen.Radius, new Color(1f, .46f, .1f));
            if (clearance > 0) bodyEffects.MoveSkill(8, zoneImpact - Vector3.up * 1.8f, clearance, new Color(.2f, 1f, .73f));
            return;
        }
        // A target that is missing or climbing gets a zero offset and anyOnSegment false, so
        // insideZone is false.
        Vector3 offset = anyOnSegment ? fightTarget.transform.position - zoneImpact : Vector3.zero;
        // Squared distance on the ground plane. Height is checked on its own: 6 units for body
        // zones, 10 for others.
        float planarZone = offset.x * offset.x + offset.z * offset.z;
        int verticalBand = onBody ? 6 : 10;
        bool insideZone = anyOnSegment && Mathf.Abs(offset.y) <= verticalBand
                           && JormTargetRules.InImpactBand(planarZone, chosen.Radius, clearance);
        zoneEscapeOffersBoarding = anyOnSegment &&
            JormTargetRules.CanBoardAfterZoneEscape(zoneSituation, insideZone, Rage);
        // In Rage, a target who dodged and could still be offered boarding is recorded as a clean
        // evade.
        if (anyOnSegment && Rage && !insideZone &&
            JormTargetRules.CanOfferBoarding(boss.Targeting.Classify(fightTarget)))
        {
            RecordCleanEvade(fightTarget, definition.Id, now);
        }
        // A tail rider who escaped a tail zone gets a short melee opening.
        if (anyOnSegment && !insideZone && zoneSituation == JormTarget.OnTail &&
            (boss.RiderDebug?.IsTailRider(fightTarget) ?? false))
        {
            tailOpeningUntil = now + 6;
            Announce("Schwanzschuppe frei · Nahkampf", tailOpeningUntil);
            JormungandrDiagnostics.Event("FIGHT_TAIL_COUNTER", "seconds=6");
        }
        // The outcome only describes the focus target. The loop below then checks every encounter
        // player the same way.
        ResolveZone(insideZone ? "inside_zone" : "escaped_zone");
        // Each non-climbing encounter player inside the vertical band and the impact ring takes
        // fightDamage.
        foreach (Player candidate in Player.GetAllPlayers())
        {
            if (!IsEncounterPlayer(candidate) || boss.Targeting.IsClimbing(candidate)) continue;
            Vector3 candidateOffset = candidate.transform.position - zoneImpact;
            if (Mathf.Abs(candidateOffset.y) > verticalBand) continue;
            float candidatePlanar = candidateOffset.x * candidateOffset.x + candidateOffset.z * candidateOffset.z;
            if (!JormTargetRules.InImpactBand(candidatePlanar, chosen.Radius, clearance)) continue;
            FightHit(candidate, zoneImpact, fightDamage, chosen.Definition.Id, zoneWarningAt, false, false, "Zielzone");
        }
        // The splash is only played for zones not anchored to the body.
        if (!onBody)
            bodyEffects.SurfaceSplash(zoneImpact, boss.SeaLevel, chosen.Radius, now);
    }
    private void ResolveZone(string outcome)
    {
        // Does nothing when no zone is active or it has already fired. Setting fightFired also
        // stops further resolution in UpdateZoneAttack.
        if (zoneAttack < 0 || fightFired) return;
        fightFired = true;
        bodyEffects.HideSkill(6); bodyEffects.HideSkill(8);
        JormungandrDiagnostics.Event("FIGHT_SITUATION_RESULT",
            "id=" + SituationalMoves[zoneAttack].Definition.Id + " phase=P" + Mood +
            " situation=" + zoneSituation + " outcome=" + outcome + " point=" + zoneImpact);
    }
    /// <summary>
    /// Ring zones leave a centre hole of 42% of the radius: radius 20 leaves 8.4. Every other id
    /// returns 0.
    /// </summary>
    private static float ZoneInnerRadius(string id, float radius) => id switch
    {
        "Fight_Zone_Rippenbogen" or "Fight_Zone_Flutring" or "Fight_Zone_Augensturm"
            or "Fight_Zone_Brecherkranz" => radius * .42f,
        _ => 0,
    };
    /// <summary>
    /// Runs at most once every 10 s and delays the next attack by at least 2 s. AttackTier 3 or
    /// higher gets a different cue.
    /// </summary>
    private void ReactToClimber(double now)
    {
        if (now < nextClimbReaction) return;
        nextClimbReaction = now + 10;
        nextOffense = Math.Max(nextOffense, now + 2);
        Announce(AttackTier >= 3
            ? "Aufstieg beenden · Danach Abstand zur Rückenmitte"
            : "Aufstieg · Bis zum Rücken weiterklettern", now + 2);
        JormungandrDiagnostics.Event("FIGHT_CLIMB_REACTION", "phase=P" + Mood);
    }
    internal bool BodyCounterOpening => state == JormCombatState.Engaged
        && !StaggerActive && !Dive.Present && fightCoil == null
        && !AchtzaehneActive && JormungandrCombatClock.Now < bodyCounterUntil;
    private void AnnounceBoarding(string label, double until)
    {
        boardingHint = label;
        boardingHintUntil = until;
    }
    /// <summary>
    /// Promotes the queued cue only when the current one has expired and the queued one has not,
    /// then empties the queue slot.
    /// </summary>
    private void AdvanceUrgentWarning(double now)
    {
        if (now < urgentWarningUntil || now >= nextUrgentWarningUntil) return;
        urgentWarning = nextUrgentWarning;
        urgentWarningUntil = nextUrgentWarningUntil;
        nextUrgentWarningUntil = 0;
    }
    // Urgent cues carry their own countdown; one further cue may wait in a single queued slot.
    private void AnnounceUrgent(string label, double until)
    {
        double now = JormungandrCombatClock.Now;
        // Promoting first means the checks below compare against the cue that is really active.
        AdvanceUrgentWarning(now);
        // Repeating the active label can only extend its deadline, never shorten it.
        if (urgentWarning == label && urgentWarningUntil > now)
        {
            urgentWarningUntil = Math.Max(urgentWarningUntil, until);
            return;
        }
        // A cue that does not outrank the active one may still take the queue slot if it outranks
        // what is waiting there. Otherwise it is dropped.
        if (!JormTargetRules.PrioritizeImpact(now, urgentWarningUntil, until))
        {
            if (JormTargetRules.PrioritizeImpact(now, nextUrgentWarningUntil, until))
            {
                nextUrgentWarning = label;
                nextUrgentWarningUntil = until;
            }
            return;
        }
        // A displaced active cue moves into the queue so it can come back. Whatever was queued
        // before is overwritten.
        if (urgentWarningUntil > now)
        {
            nextUrgentWarning = urgentWarning;
            nextUrgentWarningUntil = urgentWarningUntil;
        }
        urgentWarning = label;
        urgentWarningUntil = until;
    }
    /// <summary>
    /// One-line debug snapshot. transitAttack stands in when no fight action is running.
    /// </summary>
    internal string ExtremeFrameStatus => "phase=" + Mood +
        " state=" + state +
        " action=" + (fightAction?.Definition.Id ?? transitAttack.ToString()) +
        " step=" + (fightAction?.Phase.ToString() ?? "-") +
        " posture=" + PostureName + " stage=" + PostureStage + " dive=" + Dive.Phase +
        " urgent=" + urgentWarning + " urgentUntil=" + urgentWarningUntil.ToString("F3") +
        " hint=" + incomingAttack + " boarding=" + boardReason +
        " boardingActive=" + BoardingWindowActive +
        " boardUntil=" + boardWindowEnd.ToString("F3") +
        " retry=" + (retryPlayer != null) +
        " scenario=" + scenario + " route=" + boss.CombatRouteActive +
        " nearPass=" + boss.CombatRouteNearPass;
    internal bool TryGetPressableBoardingAnchor(Player candidate, out JormungandrClimbAnchors.Anchor anchor,
        out float distance)
    {
        // Outputs are set before the checks, so callers always get defaults on false.
        anchor = default;
        distance = float.PositiveInfinity;
        if (!BoardingWindowActive || candidate != boardingTarget) return false;
        return boss.RiderDebug?.TryGetCombatBoardingMarker(candidate, out _, out distance, out anchor,
            boardWindowMinimumSpine, boardWindowSide) ?? false;
    }
    internal bool BoardingWindowActive => boardingTarget != null && JormungandrCombatClock.Now < boardWindowEnd;
    internal bool CommittedApproach => BoardingWindowActive || fightAction?.Definition.Id == FightBiteSpec.Id;
    /// <summary>
    /// Ends the retry when it expires, the target is lost, or a rage special is pending. It then
    /// waits for a near pass with no window, scenario, dive, transit attack, scheduled action or
    /// pose settling in progress. afterBreaches lets the 13 s window ignore Rage and the cooldown.
    /// The retry is only used up once the window actually opened; otherwise it is tried again
    /// later.
    /// </summary>
    private bool UpdateBoardingRetry(double now)
    {
        if (retryPlayer == null) return false;
        if (now >= retryExpires || !IsEncounterPlayer(retryPlayer) || RageSpecialPending)
        {
            JormungandrDiagnostics.Event("FIGHT_BOARDING_RETRY_END", "reason=expired_or_target_lost");
            retryPlayer = null;
            return false;
        }
        if (now < retryEligibleAt || !boss.CombatRouteNearPass || BoardOrCounterWindow || ScenarioActive ||
            Dive.Present || transitAttack != default ||
            scheduler.Running.Count != 0 || testPose.HasResidual(now) || rearPose.IsSettling(now))
            return false;
        if (!JormTargetRules.CanOfferBoarding(boss.Targeting.Classify(retryPlayer))) return false;
        OpenBoardingWindow(retryPlayer, now, "earned_second_pass", afterBreaches: true, seconds: 13,
            earned: true, minimumSpine: retryMinimumSpine, requiredSide: retrySide, isRetry: true);
        if (!BoardingWindowActive) return false;
        retryPlayer = null;
        JormungandrDiagnostics.Event("FIGHT_BOARDING_RETRY_USED", "side=" + retrySide);
        return true;
    }
    private void OpenBoardingWindow(Player player, double now, string reason, bool afterBreaches = false,
        double seconds = 16, bool earned = false, float minimumSpine = 0, int requiredSide = 0,
        bool isRetry = false)
    {
        // afterBreaches skips both the Rage and cooldown checks. earned only skips the cooldown.
        if ((!afterBreaches && (Rage || (!earned && now < nextBoardWindow))) || !IsEncounterPlayer(player)) return;
        if (!JormTargetRules.CanOfferBoarding(boss.Targeting.Classify(player))) return;
        // An earned window needs a reachable marker up front, or it is deferred. The log for this
        // is throttled to once every 4 s.
        if (earned && boss.RiderDebug?.TryGetCombatBoardingMarker(player, out _, out _,
                out _, minimumSpine, requiredSide) != true)
        {
            if (now >= nextBoardingDeclineLog)
            {
                nextBoardingDeclineLog = now + 4;
                JormungandrDiagnostics.Event("FIGHT_BOARDING_DEFER", "source=" + reason +
                    " minimumSpine=" + minimumSpine);
            }
            return;
        }
        boardReason = reason;
        boardingEarned = earned;
        boardingIsRetry = isRetry;
        // Negative infinity means the fold spine has not been recorded yet. UpdateBoardingWindow
        // fills it in when the marker is first seen.
        if (isRetry) retryFoldAt = double.NegativeInfinity;
        boardLastSide = boardWindowSide = requiredSide;
        boardMarkerSeen = false; boardMarkerMissingSince = now;
        boardWindowMinimumSpine = minimumSpine;
        // Each window that opens sets a 40 s cooldown before the next one that is not earned.
        boardWindowStart = now; boardWindowEnd = now + seconds; nextBoardWindow = now + 40;
        boardingTarget = player;
        boss.HoldNearShip(player, minimumSpine, requiredSide);
        AnnounceBoarding(isRetry ? "Zweite Chance · Dieselbe Flanke"
                             : Rage && reason.StartsWith("rage_evade_", StringComparison.Ordinal)
                                 ? "Angriff ausgewichen · Aufstieg an der markierten Flankenschuppe"
                                 : "Aufstieg · Zur markierten Flankenschuppe",
            boardWindowEnd);
        JormungandrDiagnostics.Event("FIGHT_BOARDING_OPEN", "reason=" + reason +
                                                            " seconds=" + seconds);
    }
    private void CloseBoardingWindow(string reason, double now, bool missed)
    {
        // A retry is armed at most once. Never for rage-evade windows, only when
        // CanQueueBoardingRetry agrees (it is told whether the close was a timeout or an
        // out-of-reach marker), outside scenarios and with no retry already pending. The retry
        // becomes eligible 5 s later and expires after 55 s.
        if (boardReason?.StartsWith("rage_evade_", StringComparison.Ordinal) != true &&
            JormTargetRules.CanQueueBoardingRetry(boardingEarned, boardingIsRetry, boardLastSide,
                reason is "timeout" or "marker_out_of_reach") &&
            !ScenarioActive && retryPlayer == null)
        {
            retryPlayer = boardingTarget;
            retrySide = boardLastSide;
            retryMinimumSpine = boardWindowMinimumSpine;
            retryEligibleAt = now + 5;
            retryExpires = now + 55;
            boss.ShortenRetreat();
            JormungandrDiagnostics.Event("FIGHT_BOARDING_RETRY_ARMED",
                "side=" + retrySide + " source=" + boardReason);
        }
        // Boarding cancels a retry that was just armed for the same player.
        if (reason == "boarded" && retryPlayer == boardingTarget) retryPlayer = null;
        boardingTarget = null;
        boss.ReleaseBoardingHold();
        bodyEffects.HideSkill(5); boardingHintUntil = 0;
        // A missed window brings the cooldown down to at most 14 s from now.
        if (missed) nextBoardWindow = Math.Min(nextBoardWindow, now + 14);
        JormungandrDiagnostics.Event("FIGHT_BOARDING_CLOSE", "reason=" + reason +
            " source=" + boardReason + " seconds=" + (now - boardWindowStart).ToString("F1") +
            " markerSeen=" + boardMarkerSeen);
    }
    /// <summary>
    /// Returns true while the window stays open. Checks run in order: timeout or lost target, then
    /// boarded, then marker tracking.
    /// </summary>
    private bool UpdateBoardingWindow(double now)
    {
        if (boardingTarget == null) return false;
        if (now >= boardWindowEnd || !IsEncounterPlayer(boardingTarget))
        {
            // A timeout counts as missed only if the marker was never seen.
            CloseBoardingWindow(now >= boardWindowEnd ? "timeout" : "target_lost", now, !boardMarkerSeen);
            return false;
        }
        JormTarget targets = boss.Targeting.Classify(boardingTarget);
        if ((targets & (JormTarget.OnHead | JormTarget.OnBody | JormTarget.OnTail)) != 0)
        {
            CloseBoardingWindow("boarded", now, false);
            // After boarding, body attacks wait at least 8 s and any offense at least 5 s.
            nextBodyAttack = Math.Max(nextBodyAttack, now + 8);
            nextOffense = Math.Max(nextOffense, now + 5);
            return false;
        }
        if (boss.RiderDebug?.TryGetCombatBoardingMarker(boardingTarget, out Vector3 marker, out float distance,
                out JormungandrClimbAnchors.Anchor markerAnchor, boardWindowMinimumSpine, boardWindowSide) ?? false)
        {
            // NaN means the marker is visible right now.
            boardMarkerMissingSince = double.NaN;
            if (!boardMarkerSeen)
                JormungandrDiagnostics.Event("FIGHT_BOARDING_MARKER", "source=" + boardReason +
                    " distance=" + distance.ToString("F1"));
            boardMarkerSeen = true;
            boardLastSide = (int)markerAnchor.Side;
            if (boardingIsRetry && double.IsNegativeInfinity(retryFoldAt))
            {
                retryFoldSpine = markerAnchor.Spine;
                retryFoldAt = now;
            }
            bodyEffects.MoveSkill(5, marker - Vector3.up * 2.4f, 3.5f, new Color(.25f, 1f, .7f));
            // The hint lives 0.3 s and is refreshed on each call, so it lapses soon after updates
            // stop. It is held back while the player climbs or while a warned last bite has not
            // been thrown yet.
            if ((targets & JormTarget.Climbing) == 0 && (lastBiteThrowAt <= now || lastBiteWarnedAt <= 0))
                AnnounceBoarding(distance <= 8.5f ? "Aufstieg · E an der Schuppe"
                                     : boardWindowMinimumSpine > 0f ? "Aufstieg · Zur Schuppe an der Schwanzwurzel"
                                                                       : "Aufstieg · Zur markierten Flankenschuppe", now + 0.3);
        }
        else
        {
            bodyEffects.HideSkill(5);
            // Climbing pauses the missing-marker timer.
            if ((targets & JormTarget.Climbing) != 0)
                boardMarkerMissingSince = double.NaN;
            else
            {
                // The timer starts at the first miss. BoardingMarkerExpired decides, with
                // boardMarkerSeen, when the window closes.
                if (double.IsNaN(boardMarkerMissingSince)) boardMarkerMissingSince = now;
                if (JormTargetRules.BoardingMarkerExpired(now - boardMarkerMissingSince,
                        boardMarkerSeen))
                {
                    CloseBoardingWindow("marker_out_of_reach", now, true);
                    return false;
                }
            }
        }
        return true;
    }
    internal void ShowBreachWarning(int wave, int total, double until) =>
        AnnounceUrgent("Achtzähne " + wave + "/" + total + " · Einschlagzone verlassen", until);
    /// <summary>
    /// Debug action 2 hides the finale crest health.
    /// </summary>
    internal (float, float)? FinaleCrestHealth => hatredDebugAction != 2 ? CoopFinaleCrestHealth : null;
    internal (float, float)? CoopFinaleCrestHealth
    {
        get
        {
            if (!postBreachGate) return null;
            // An active crest reports its own health; otherwise the value queued by
            // RestoreFinaleCrest is used, or 0 if nothing is queued.
            float right = (rightCrest?.Active ?? false) ? rightCrest.Health : queuedCrestHealth?.Item1 ?? 0f;
            float left = (leftCrest?.Active ?? false) ? leftCrest.Health : queuedCrestHealth?.Item2 ?? 0f;
            return (right, left);
        }
    }
    /// <summary>
    /// Turns on the post-breach gate and stores the health that CoopFinaleCrestHealth reports while
    /// a crest is not active.
    /// </summary>
    internal void RestoreFinaleCrest((float, float) health)
    {
        postBreachGate = true;
        queuedCrestHealth = health;
    }
    internal bool AlignCrest()
    {
        // Unless debug action 2 is set, both crests are hidden once Achtzähne is completed, or
        // during sea-hatred rounds before the gate with no special or Achtzähne running.
        if (hatredDebugAction != 2 &&
            ((boss.SharedHealth?.AchtzaehneCompleted ?? false) ||
             boss.Emotes.SeaHatred && boss.Emotes.HatredRounds > 0 && !postBreachGate && !RageSpecialPending && !AchtzaehneActive))
        {
            rightCrest?.HideBroken();
            leftCrest?.HideBroken();
            return false;
        }
        bool right = AlignCrestSide(ref rightCrest, 1);
        bool left = AlignCrestSide(ref leftCrest, -1);
        // The single & means both sides are always aligned, and the result is true only if both
        // were placed.
        return right & left;
    }
    /// <summary>
    /// Creates the crest object under the boss on the first successful head lookup, offset 2.4
    /// units to the side (+1 right, −1 left), then poses it 0.3 below the deck point.
    /// </summary>
    private bool AlignCrestSide(ref JormungandrFinaleCrest crest, int side)
    {
        if (!boss.TryHeadDeck(-1.9f, out Vector3 point, out Vector3 up, out Vector3 forward, side * 2.4f)) return false;
        if (crest == null)
        {
            GameObject holder = new GameObject(side > 0 ? "Jörmungandrs rechtes Stirnhorn" : "Jörmungandrs linkes Stirnhorn");
            holder.transform.SetParent(boss.transform, false);
            crest = holder.AddComponent<JormungandrFinaleCrest>();
            crest.Initialize(boss, side);
        }
        crest.Pose(point - up * 0.3f, forward, up);
        return true;
    }
    internal bool TryGetHeadPerch(out Vector3 position, out Vector3 up, out Vector3 forward)
    {
        // The outputs are zero whenever the crest is missing or has no perch.
        position = up = forward = Vector3.zero;
        return rightCrest != null && rightCrest.TryGetPerch(out position, out up, out forward);
    }
    internal bool TryGetMuninPerch(out Vector3 position, out Vector3 up, out Vector3 forward)
    {
        position = up = forward = Vector3.zero;
        return leftCrest != null && leftCrest.TryGetPerch(out position, out up, out forward);
    }
}
