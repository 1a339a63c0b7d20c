/*
 * Stateless rules for whom the serpent attacks and how, built on the JormTarget flag set that tags
 * where a player is relative to the serpent and boats. CombatSituation reduces a tag set to one
 * dominant situation by a fixed priority, and the boarding, coil-skill and situational-move rules
 * build on it. The other methods are range checks along spine positions and lanes, timing windows,
 * smoothstep ramps and tie-breaking selectors for targets and moves. Callers pass in all state and
 * random draws, so every result depends only on the arguments.
 */
using System;
using System.Collections.Generic;

namespace JormungandrWorldSerpent
{
    internal static class JormTargetRules
    {
        internal const float BackWaveLane = 0.46f, BodySlamLane = 0.60f,
            SlamFirst = 16f, SlamLast = 72f, WaveHalfWidth = 4f;
        /// <summary>
        /// CombatSituation returns the first flag present, so any on-serpent tag outranks boat or
        /// water, and those outrank every proximity tag.
        /// </summary>
        private static readonly JormTarget[] SituationPriority =
        {
            JormTarget.Climbing, JormTarget.OnHead, JormTarget.OnTail,
            JormTarget.OnBody, JormTarget.OnBoat, JormTarget.InWater,
            JormTarget.NearHead, JormTarget.NearTailNear,
            JormTarget.NearTailFar, JormTarget.NearBody,
            JormTarget.PlayerNear, JormTarget.PlayerFar
        };
        internal static bool CanOfferBoarding(JormTarget tags)
        {
            // Needs a nearness tag plus a boat or water tag, with no on-serpent tag.
            // NearHead|InWater qualifies; NearHead|InWater|OnTail does not.
            return (tags & (JormTarget.NearHead | JormTarget.NearBody |
                JormTarget.PlayerNear)) != 0 &&
                (tags & (JormTarget.OnBoat | JormTarget.InWater)) != 0 &&
                (tags & (JormTarget.OnHead | JormTarget.OnBody |
                    JormTarget.Climbing | JormTarget.OnTail)) == 0;
        }
        internal static bool ShouldWarnRiderDive(int phase, JormTarget tags)
        {
            return phase >= 3 && (tags & (JormTarget.OnHead | JormTarget.OnBody |
                JormTarget.OnTail)) != 0 &&
                (tags & JormTarget.Climbing) == 0;
        }
        internal static bool InClassicRiderSection(float support, int markedBone)
        {
            // Support must lie in 0..81 and within 4 of the marked bone; support 40 with bone 43
            // passes.
            return support >= 0f && support <= 81f &&
                Math.Abs(support - markedBone) <= 4f;
        }
        internal static bool HasRiderFootContact(float gap, float normalUp)
        {
            return gap >= -0.16f && gap <= 0.48f && normalUp >= 0.38f;
        }
        internal static bool HasLegacyNotice(double now, double firstVisible)
        {
            return !double.IsNaN(firstVisible) && now - firstVisible >= 1.2;
        }
        internal static bool InLegacyBiteZone(float planarSquared, float height)
        {
            return planarSquared <= 64f && Math.Abs(height) <= 6f;
        }
        internal static bool InSlamWaterBand(float distanceSquared, float height)
        {
            return distanceSquared <= 169f && Math.Abs(height) <= 7f;
        }
        internal static bool LegacyWaveTouches(float support, float flank,
            float previousCrest, float crest)
        {
            // Covers the whole span from the previous crest to the current one, padded by 4 and
            // clamped to 0..81, so a crest moving several units per frame still touches what it
            // passed.
            return Math.Abs(flank) <= BackWaveLane &&
                support >= Math.Max(0f, previousCrest - 4f) &&
                support <= Math.Min(81f, crest + 4f);
        }
        internal static bool IsBiteApproach(float horizontal, float aboveWater)
        {
            return horizontal >= 0f && horizontal <= 44f &&
                aboveWater >= -4f && aboveWater <= 12f;
        }
        internal static double BoardingPace(double elapsed, double length, bool active)
        {
            if (!active || elapsed < 0 || elapsed >= length) {
                return 1;
            }
            // toward is the time to the nearer end over 2, capped at 1, then smoothstepped. Pace
            // sinks to 0.26 mid-boarding and eases back to 1 near either end; elapsed 1 of 6 gives
            // toward 0.5 and pace 0.63.
            double toward = Math.Min(1d, Math.Min(elapsed, length - elapsed) / 2);
            return 1 - 0.74 * toward * toward * (3 - 2 * toward);
        }
        internal static int ChooseBreachTarget(IReadOnlyList<long> players,
            IDictionary<long, int> assigned, Func<int, int> randomIndex)
        {
            // Players with two or more assignments are skipped; best tracks the lowest count seen,
            // and a lower count resets the tie counter.
            int best = 2, matches = 0, selected = -1;
            for (int index = 0; index < players.Count; index++) {
                int assignments = assigned.TryGetValue(players[index],
                    out int known) ? known : 0;
                if (assignments >= 2 || assignments > best) {
                    continue;
                }
                if (assignments < best) {
                    best = assignments;
                    matches = 0;
                }
                matches++;
                // The first tie is taken, and the k-th tie replaces it when randomIndex(k) returns
                // 0; if randomIndex is uniform below its argument, each tie has equal odds. An
                // empty list, or one where every player has two, returns -1.
                if (matches == 1 || randomIndex(matches) == 0) {
                    selected = index;
                }
            }
            return selected;
        }
        internal static int NextFocusIndex<T>(IReadOnlyList<T> candidates,
            Func<T, long> playerId, long? previous)
        {
            int lowest = -1, next = -1;
            long lowestId = 0, nextId = 0;
            // Round robin by id: next is the smallest id above previous, and lowest is the
            // wrap-around. Ids 5, 9, 3 pick 9 after 5 and wrap to 3 after 9; an empty list gives
            // -1.
            for (int index = 0; index < candidates.Count; index++) {
                long id = playerId(candidates[index]);
                if (lowest < 0 || id < lowestId) {
                    lowest = index;
                    lowestId = id;
                }
                if ((!previous.HasValue || id > previous.Value) &&
                    (next < 0 || id < nextId)) {
                    next = index;
                    nextId = id;
                }
            }
            return next >= 0 ? next : lowest;
        }
        internal static double DecisionScore(double now, double lastAttack,
            double lastAttempt, int opportunity)
        {
            // Boredom grows with time since the last attack, capped at 120. A fresh attempt costs
            // up to 20, fading out over 2 seconds. Now 100, last attack 40, last attempt 99 and
            // opportunity 2 give 60 + 16 - 10 = 66.
            double boredom = Math.Max(0, Math.Min(120, now - lastAttack));
            double anti = 20 * Math.Max(0,
                1 - Math.Max(0, now - lastAttempt) / 2);
            return boredom + opportunity * 8 - anti;
        }
        internal static bool PreferDecisionTarget(bool inner, bool ready,
            double score, long id, bool bestInner, bool bestReady,
            double bestScore, long bestId)
        {
            // Lexicographic: inner beats outer, then ready beats not ready, then the higher score,
            // then the lower id on an exact tie.
            return inner != bestInner ? inner :
                ready != bestReady ? ready :
                score > bestScore || score == bestScore && id < bestId;
        }
        internal static bool LeavesEscapeLane(float alignment)
        {
            return alignment < 0.66f;
        }
        internal static bool InRiderLane(float spine, float flank, float first,
            float last, float width)
        {
            return spine >= first && spine <= last && Math.Abs(flank) <= width;
        }
        internal static bool CanCounter(JormTarget tags, bool wasHit)
        {
            return !wasHit && (tags & JormTarget.OnBody) != 0 &&
                (tags & JormTarget.Climbing) == 0;
        }
        internal static JormTarget CombatSituation(JormTarget tags)
        {
            // Climbing|OnBody gives Climbing, and OnBoat|NearHead gives OnBoat; qualifier bits
            // alone give None.
            foreach (JormTarget situation in SituationPriority) {
                if ((tags & situation) != 0) {
                    return situation;
                }
            }
            return JormTarget.None;
        }
        internal static bool CanUseSituationalMove(int phase, int minimumPhase,
            JormTarget tags, JormTarget allowedSituations)
        {
            // Only the dominant situation is tested, so a lower-priority tag in the set cannot
            // unlock a move.
            return phase >= minimumPhase &&
                (CombatSituation(tags) & allowedSituations) != 0;
        }
        internal static bool CanBoardAfterZoneEscape(JormTarget situation,
            bool inside, bool rage)
        {
            return !inside && !rage &&
                (situation == JormTarget.OnBoat ||
                 situation == JormTarget.InWater);
        }
        internal static bool CanQueueBoardingRetry(bool earned, bool isRetry,
            int side, bool missed)
        {
            return earned && !isRetry && side != 0 && missed;
        }
        internal static bool PrioritizeImpact(double now, double activeUntil,
            double candidateUntil)
        {
            // A still-live candidate wins when nothing is active or it ends no later than the
            // active one, so the sooner impact comes first.
            return candidateUntil > now &&
                (activeUntil <= now || candidateUntil <= activeUntil);
        }
        internal static bool ScissorCounterOpen(double age, int bone, int markerBone)
        {
            return age >= .55 && age < 3.6 && Math.Abs(bone - markerBone) <= 2;
        }
        internal static double ScenarioReleaseWeight(double now, double releaseUntil,
            double duration)
        {
            double remaining = Math.Max(0,
                Math.Min(1, (releaseUntil - now) / duration));
            // Smoothstep of the fraction left: 1 with the full duration remaining, 0.5 halfway, 0
            // once releaseUntil has passed.
            return remaining * remaining * (3 - 2 * remaining);
        }
        internal static bool BoardingMarkerExpired(double secondsMissing,
            bool previouslyVisible)
        {
            return secondsMissing >= (previouslyVisible ? 3.5 : 6);
        }
        internal static bool OnBoss(JormTarget tags)
        {
            return (tags & (JormTarget.OnHead | JormTarget.OnBody |
                JormTarget.Climbing | JormTarget.OnTail)) != 0;
        }
        internal static bool EarlyDismount(JormTarget tags, double age, double windup)
        {
            return !OnBoss(tags) && (tags & (JormTarget.OnBoat | JormTarget.InWater)) != 0 &&
                age >= .35 && age + .4 < windup;
        }
        internal static double OffenseRecovery(int phase, bool rage, JormTarget tags)
        {
            if (rage) {
                // Recovery in seconds: rage is shortest, phase 1 is longest at 4.5, phases 2 and 3
                // take longer against a boat, and later phases take 1.3.
                return (tags & JormTarget.OnBoat) != 0 ? 1.45 : 1.15;
            }
            if (phase <= 1) {
                return 4.5;
            }
            if (phase <= 3) {
                return (tags & JormTarget.OnBoat) != 0 ? 3.0 : 2.3;
            }
            return 1.3;
        }
        internal static bool PreferPositionMove(int phase, JormTarget tags,
            JormBodyResource candidate, int candidateUsed, int candidatePhase,
            JormBodyResource incumbent, int incumbentUsed, int incumbentPhase,
            JormBodyResource recent = JormBodyResource.None,
            JormBodyResource previous = JormBodyResource.None)
        {
            // position is Body when the player is on the body, or Ship on a boat up to phase 3.
            // Otherwise it is None and gets no reuse bonus.
            JormBodyResource position = (tags & JormTarget.OnBody) != 0 ?
                JormBodyResource.Body :
                phase <= 3 && (tags & JormTarget.OnBoat) != 0 ?
                    JormBodyResource.Ship : JormBodyResource.None;
            int equalReuse = position == JormBodyResource.None ? 0 : 2;
            int PressurePenalty(JormBodyResource resource)
            {
                if (resource != recent) {
                    return 0;
                }
                // Repeating the most recent resource costs 4, or 12 when the one before was the
                // same.
                return resource != previous ? 4 : 12;
            }
            // Lower scores win. On the body, a Body candidate used 5 scores 5 - 2 = 3, plus 12 if
            // recent and previous were both Body, giving 15; ties go to the higher phase.
            int candidateScore = candidateUsed - (candidate == position ? equalReuse : 0) +
                PressurePenalty(candidate);
            int incumbentScore = incumbentUsed - (incumbent == position ? equalReuse : 0) +
                PressurePenalty(incumbent);
            return PreferSituationalMove(candidateScore, candidatePhase,
                incumbentScore, incumbentPhase);
        }
        internal static string ShipApproachDirection(float ahead, float right)
        {
            // ahead decides only when it is at least 1.25 times the side component, and its sign
            // picks one of the first two labels; otherwise the sign of right picks one of the
            // other two.
            if (Math.Abs(ahead) >= Math.Abs(right) * 1.25f) {
                return ahead >= 0 ? "vor dem Bug" : "achtern";
            }
            return right >= 0 ? "an Steuerbord" : "an Backbord";
        }
        internal static bool PreferSituationalMove(int lastUse, int phase,
            int selectedLastUse, int selectedPhase)
        {
            return lastUse < selectedLastUse ||
                lastUse == selectedLastUse && phase > selectedPhase;
        }
        internal static bool InsideImpact(float horizontalSquared, float height,
            float radius, float vertical)
        {
            return horizontalSquared <= radius * radius && Math.Abs(height) <= vertical;
        }
        internal static double EarliestImpact(double planned,
            double firstWarning, double minimumNotice)
        {
            return Math.Max(planned, firstWarning + minimumNotice);
        }
        internal static bool InImpactBand(float distanceSquared, float radius,
            float safeCenter)
        {
            // A ring inside radius but outside safeCenter; a safeCenter of zero or less removes
            // the inner hole.
            return distanceSquared <= radius * radius &&
                (safeCenter <= 0 ||
                 distanceSquared >= safeCenter * safeCenter);
        }
        internal static bool InArena(float planarDistanceSquared, float patrolRadius,
            bool engaged)
        {
            // Squared distances skip a square root; patrol radius 400 gives a boundary of 520,
            // compared as 270400.
            float boundary = JormCombatSwim.ArenaLimit(patrolRadius);
            return planarDistanceSquared < boundary * boundary;
        }
        internal static bool InInfluence(float planarDistanceSquared, float patrolRadius,
            bool engaged)
        {
            // While engaged, the influence boundary sits 150 units beyond the arena limit.
            float boundary = JormCombatSwim.ArenaLimit(patrolRadius) +
                (engaged ? 150f : 0f);
            return planarDistanceSquared < boundary * boundary;
        }
        internal static bool KeepEngaged(bool inArena, bool ocean, double secondsSinceOcean)
        {
            // Leaving the ocean keeps an in-arena fight for a 2.25-second grace period.
            return inArena && (ocean || secondsSinceOcean <= 2.25);
        }
        internal static double InterruptedStanceReady(double now,
            double previous, bool dive)
        {
            // Never moves readiness earlier: 65 seconds out after a dive, 42 otherwise, or the
            // previous time if that is later.
            return Math.Max(previous, now + (dive ? 65 : 42));
        }
        internal static double DiveRecoveryBlend(double elapsed, double duration)
        {
            // Ramps from 0 at 59% to 1 at 96% of duration; with duration 10, elapsed 7.75 gives
            // 0.5.
            return Math.Max(0, Math.Min(1, (elapsed - duration * 0.59) / (duration * 0.37)));
        }
        internal static int CoilSkillPriority(int skill, JormTarget tags, int phase)
        {
            // -1 marks a skill as unavailable; otherwise higher means preferred. On a boat at
            // phase 3, skills 8 and 6 both score 9.
            JormTarget situation = CombatSituation(tags);
            if (situation == JormTarget.OnHead) {
                return skill == 9 && phase >= 3 ? 8 : skill == 4 ? 7 : -1;
            }
            if (situation == JormTarget.Climbing) {
                return -1;
            }
            if (situation == JormTarget.OnBody ||
                situation == JormTarget.OnTail) {
                return skill == 7 && phase >= 2 || skill == 9 && phase >= 3 ? 8 : -1;
            }
            // Off the serpent, skills 4, 7 and 9 are never available, and skill 8 only from a boat
            // at phase 3.
            if (skill == 4 || skill == 7 || skill == 9) {
                return -1;
            }
            if (skill == 8) {
                return situation == JormTarget.OnBoat && phase >= 3 ? 9 : -1;
            }
            if (skill == 5 && phase < 3) {
                return -1;
            }
            if (situation == JormTarget.OnBoat) {
                return skill == 6 ? 9 : skill == 2 ? 6 : 1;
            }
            if (situation == JormTarget.InWater) {
                return skill == 6 ? 5 : skill == 3 ? 8 : 2;
            }
            // Any other situation rates skill 1 at 7 and the rest at 3; None rejects every skill.
            return situation != JormTarget.None ? skill == 1 ? 7 : 3 : -1;
        }
        internal static bool CanFitStanceSkill(double now, double duration,
            double end, double reserve = 0d)
        {
            return now + duration + reserve <= end;
        }
        internal static int CoilOpeningSkill(JormTarget tags)
        {
            // One opening skill per dominant situation; Climbing, proximity-only tags and None
            // return -1.
            switch (CombatSituation(tags)) {
                case JormTarget.OnHead:
                    return 4;
                case JormTarget.OnBody:
                case JormTarget.OnTail:
                    return 7;
                case JormTarget.OnBoat:
                    return 6;
                case JormTarget.InWater:
                    return 3;
                default:
                    return -1;
            }
        }
        internal static float LimitCoilYaw(float degrees)
        {
            return Math.Max(-67f, Math.Min(67f, degrees));
        }
        internal static bool EscapedShipRing(float distance, float radius, float alignment)
        {
            return distance >= radius + 12f && alignment >= .62f;
        }
        internal static bool BowFacesWave(float alignment)
        {
            return alignment >= .68f;
        }
        internal static bool OnFractureSide(float flank, int dangerousSide)
        {
            return flank * dangerousSide >= -.08f;
        }
        internal static double BrokenRingStrength(double elapsed, bool escaped)
        {
            double start = escaped ? 4 : 0;
            double travel = Math.Max(0, Math.Min(1, (elapsed - start) / 13));
            // Strength falls from 1 to 0 by smoothstep over 13 seconds, starting 4 seconds later
            // after an escape; unescaped at 6.5 seconds it is 0.5.
            return 1 - travel * travel * (3 - 2 * travel);
        }
        internal static bool InSurfaceBand(float distanceSquared, float height,
            float inner, float outer)
        {
            return Math.Abs(height) <= 8 && distanceSquared > inner * inner &&
                distanceSquared <= outer * outer;
        }
        /// <summary>
        /// Spine support spans: scissor 24..61, tail brace 59..72, nape 9..24 and neck fold 0 up to
        /// 9; tail brace and scissor share 59..61, and nape and scissor share 24.
        /// </summary>
        internal static bool InScissorSpan(float support)
        {
            return support >= 24 && support <= 61;
        }
        internal static bool TailBraceRefuge(float support)
        {
            return support >= 59 && support <= SlamLast;
        }
        internal static bool NapeRefuge(float support)
        {
            return support >= 9 && support <= 24;
        }
        internal static bool NeckFoldThreatens(float support)
        {
            return support >= 0 && support < 9;
        }
        internal static bool PassingWaveTouches(float forward, float lateral,
            float vertical, float previousFront, float currentFront, float halfWidth)
        {
            // The front's travel since the last frame is covered with 4 units of slack, as in
            // LegacyWaveTouches, plus lateral and vertical limits.
            return forward >= Math.Max(0f, previousFront - 4f) &&
                forward <= currentFront + 4f && Math.Abs(lateral) <= halfWidth &&
                Math.Abs(vertical) <= 8f;
        }
        internal static bool RingBiteHitsFlank(float forward, float lateral, float reach)
        {
            return forward >= 32 && forward <= reach && Math.Abs(lateral) <= 11;
        }
        internal static bool CanFlankFinale(float across, double secondsSinceGuard)
        {
            return across >= 8f && secondsSinceGuard >= 0 &&
                secondsSinceGuard <= 18;
        }
        internal static bool IsSailing(float speed)
        {
            return speed >= 2.5f && speed <= SlamFirst;
        }
        internal static bool CanCommitShipRush(float distance, float alignment)
        {
            return distance >= 24f && distance <= 60f && alignment >= .65f;
        }
        internal static bool CanFollowDiveWake(float distance, float alignment,
            bool launch)
        {
            // A launch needs at least 38 units of separation instead of 14, at most 70, and
            // alignment of 0.84 or more.
            return distance >= (launch ? 38f : 14f) && distance <= 70f &&
                alignment >= .84f;
        }
        internal static bool LastBiteReaches(float playerAlong, float muzzleAlong)
        {
            return muzzleAlong >= 0f && playerAlong <= muzzleAlong + 9f;
        }
        internal static bool InBiteLane(float forward, float lateral,
            float vertical, float length)
        {
            return forward >= -3f && forward <= length && Math.Abs(lateral) <= 13f &&
                Math.Abs(vertical) <= 10f;
        }
        internal static bool InLandingCurrent(float along, float across,
            float length, float halfWidth)
        {
            return along >= 6f && along <= length && Math.Abs(across) <= halfWidth;
        }
        internal static bool LeftLandingCurrent(float along, float across,
            float peel, double rideAge, float length, float halfWidth)
        {
            // Counts only beyond 48% of the length, at most 8 past its end, and up to 15 units
            // outside the half width, with enough peel and ride age.
            return along >= length * .48f && along <= length + 8f &&
                Math.Abs(across) > halfWidth && Math.Abs(across) <= halfWidth + 15f &&
                peel >= .48f && rideAge >= 1.2;
        }
        internal static bool CanDeepenWound(double now, double window,
            double previousWindow)
        {
            // The window must still be open and later than the previous one by more than 0.05
            // seconds.
            return window > now && window > previousWindow + .05;
        }
        internal static bool CanReleaseFinale(bool folded, bool biteResolved, double age)
        {
            return folded ? age >= 6.3 : age >= 7.2 && biteResolved;
        }
        internal static bool FinaleBuckles(int deepWounds)
        {
            return deepWounds >= 2;
        }
        internal static bool IsWoundedFlank(int bone, float across, int side)
        {
            return bone >= 33 && bone <= 54 && across * side >= 0;
        }
        internal static bool PincerCirclesLeaveLane(float lateralOffset,
            float radius, float laneHalfWidth)
        {
            return lateralOffset - radius >= laneHalfWidth;
        }
        internal static bool MatchesPlayer(JormTarget allowedPlus, JormTarget actual)
        {
            // All matches anyone, and Random with no other situation bits does too; otherwise
            // allowed and actual must share a situation bit. Using is not a qualifier and counts
            // as a situation bit; an empty mask never matches.
            JormTarget qualifiers = JormTarget.All | JormTarget.Self |
                JormTarget.Random;
            return allowedPlus != 0 && ((allowedPlus & JormTarget.All) != 0 ||
                (allowedPlus & JormTarget.Random) != 0 &&
                (allowedPlus & ~qualifiers) == 0 ||
                ((allowedPlus & ~qualifiers) & (actual & ~qualifiers)) != 0);
        }
        internal static int RandomIndex(int count, int draw)
        {
            // The uint cast keeps the modulo non-negative: draw -1 with count 10 gives 4294967295
            // % 10 = 5.
            return count <= 0 ? -1 : (int)((uint)draw % (uint)count);
        }
        internal static bool IncludesSelf(JormTarget allowedPlus)
        {
            return (allowedPlus & JormTarget.Self) != 0;
        }
    }

    /// <summary>
    /// Bits 0-11 tag a player's position; bits 12-15 are All, Self, Random and Using.
    /// </summary>
    [Flags]
    internal enum JormTarget
    {
        None = 0, OnBoat = 1, InWater = 1 << 1, OnHead = 1 << 2, OnBody = 1 << 3, OnTail = 1 << 4, Climbing = 1 << 5,
        NearHead = 1 << 6, NearBody = 1 << 7, NearTailNear = 1 << 8, NearTailFar = 1 << 9, PlayerNear = 1 << 10,
        PlayerFar = 1 << 11, All = 1 << 12, Self = 1 << 13, Random = 1 << 14, Using = 1 << 15
    }
}
