/*
 * Plans and follows the serpent's combat swim routes. StartCombatRoute predicts where a player
 * will be and searches pass points and rejoin points on the patrol path. It builds each candidate
 * through BuildCombatRoute as an optional turn arc plus two cubic Bezier legs, and keeps the first
 * one that passes its turn-radius, self-crossing, arena and body-clearance checks. MoveCombatRoute
 * advances the head along combatRoute by distance each frame, replans on drift or target changes,
 * shapes the speed and hands back to the patrol at the join. Each head position goes into
 * swimTrail, which SampleBodyRoute and SmoothTailHeading read for the body and BuildCombatRoute
 * tests new routes against. HiddenDivePose separately checks that a whole pose sits below sea
 * level.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;

namespace JormungandrWorldSerpent
{
public sealed partial class JormungandrWorldBoss : MonoBehaviour
{
    /// <summary>
    /// Plans a route from the head toward a moving player and installs it only if some candidate
    /// builds; otherwise it returns false and leaves combatRoute untouched. With replace set it is
    /// a replan: the approach pattern and guarded-tail state carry over, combatPassNumber is not
    /// advanced and routeReplans counts up.
    /// </summary>
    private bool StartCombatRoute(Player target, bool replace = false)
    {
        if (target == null || combat?.IsEncounterPlayer(target) != true) return false;
        Vector3 targetPosition = target.transform.position;
        float sampleDelta = Time.time - lastSteeringSample;
        // Velocity is a finite difference against the previous call, kept only for the same player
        // sampled 0.1 to 7 seconds ago. It is flattened and capped at 11 units per second, so a
        // long gap gives zero rather than a spike.
        Vector3 velocity = target == previousSteeringPlayer && sampleDelta > .1f && sampleDelta < 7f
            ? Vector3.ClampMagnitude(Vector3.ProjectOnPlane(
                (targetPosition - lastSteeringTarget) / sampleDelta, Vector3.up), 11f)
            : Vector3.zero;
        // These samples are stored before the distance check below, so even a rejected call
        // refreshes the velocity baseline for the next one.
        previousSteeringPlayer = target;
        lastSteeringTarget = targetPosition;
        lastSteeringSample = Time.time;
        Vector3 head = transform.position, headForward = transform.forward;
        // The target is moved to head height so the distance and every derived point are planar.
        targetPosition.y = head.y;
        float distance = Vector3.Distance(head, targetPosition);
        bool recontact = scenarioRecontact
            || Time.time < diveRecontactUntil
            || Time.time < chaseRecontactUntil;
        // Closer than 32 units there is no room for a pass, so no route is planned.
        if (distance < 32f) return false;
        // Lead time is distance/11 seconds, clamped to 2..12, or to 2..6 during recontact. At 110
        // units a target moving 5 u/s is led by 10 s, which is 50 units ahead, but by only 30
        // units in a recontact window.
        Vector3 predicted = targetPosition + velocity * Mathf.Clamp(distance / 11f, 2f, recontact ? 6f : 12f);
        Vector3 lureCourse = Vector3.zero;
        // A held lure course replaces the velocity lead and is used only outside recontact: the
        // aim point goes distance/7 units along that course, clamped to 10..22.
        bool usingLureCourse = !recontact && combat?.LureAvailable == true &&
            combat.TryGetHeldCourse(target, out lureCourse);
        if (usingLureCourse)
            predicted = targetPosition + lureCourse * Mathf.Clamp(distance / 7f, 10f, 22f);
        // stern is the direction the pass runs along; for a target slower than 1 u/s it falls back
        // to the line from head to aim point.
        Vector3 stern = usingLureCourse ? lureCourse
            : velocity.sqrMagnitude >= 1f ? velocity.normalized : (predicted - head).normalized;
        predicted = ClampChasePoint(predicted);
        // With Unity's left-handed cross product, Cross(up, stern) points to the right of stern.
        // closing is +1 when the head lies on that right side of the aim point and -1 when it lies
        // on the left.
        Vector3 lateral = Vector3.Cross(Vector3.up, stern);
        int closing = Vector3.Dot(head - predicted, lateral) < 0f ? -1 : 1;
        // Patterns vary only at mood 3 or higher, without lure or recontact, cycling 0,1,2 by pass
        // number. A replan reuses the active pattern so the style does not switch mid-pass.
        // Pattern 1 shifts the pass 29 units along stern; pattern 2 shifts it 18 units back and
        // prefers the other side.
        int approachPattern = combat != null && combat.Mood >= 3 && !usingLureCourse && !recontact
            ? (replace ? activeApproachPattern : combatPassNumber % 3) : 0;
        float baseOffset = approachPattern == 2 ? -18f : approachPattern == 1 ? 29f : 13f;
        int passSign = approachPattern == 2 ? -closing : closing;
        int woundedSide = combat?.WoundedSide ?? 0;
        // On a replan guardedTail follows the route already running; on a fresh start it follows
        // the combat's pending request.
        bool guardedTail = woundedSide != 0 &&
            (replace ? GuardedTailRouteActive : combat?.GuardedTailPending == true);
        bool wantsGuardedTail = false;
        // When the wounded flank should be shown and no guarded pass is in force, the side sign is
        // inverted, so the preference below favours the other side.
        if (combat?.ShowWoundedFlank == true && !guardedTail) woundedSide = -woundedSide;
        float bestCost = float.PositiveInfinity, bestLength = float.PositiveInfinity, bestJoin = 0f, bestPassDistance = 0f;
        Vector3 bestPassPoint = Vector3.zero; bool bestReverse = false;
        replacementRoute.Clear();
        // One budget of 192 build attempts is shared by all sources; each source also has its own
        // limit of 40, or 72 for source 3.
        int candidateBudget = 192;
        using (JormungandrDiagnostics.Measure(JormPerformanceStage.RoutePlanning))
        {
            // Sources are tried in order and the search ends at the first candidate that builds,
            // so loop order sets priority. Source 0 heads straight in. Sources 1 and 2 first swing
            // 105 degrees, with and then against the sign of closing. Source 3 has more strategies
            // and doubled handles.
            for (int source = 0; source < 4 && replacementRoute.Count == 0 && candidateBudget >= 0; source++)
            {
                int turn = source == 1 ? closing * 105 : source == 2 ? -closing * 105 : 0;
                int passBudget = source == 3 ? 72 : 40;
                bool sourceOpen = true;
                for (int sizeIndex = 0; sourceOpen && sizeIndex < (source == 3 ? 16 : CombatRejoinDistances.Length); sizeIndex++)
                {
                    for (int direction = 1; sourceOpen && direction >= -1; direction -= 2)
                        foreach (int side in new[] { closing, -closing })
                        {
                            if (!sourceOpen) break;
                            // Source 3 join distances are k·π·Radius/8 with k = (5·sizeIndex mod
                            // 16) + 1. Since 5 and 16 share no factor, the 16 indices visit each k
                            // from 1 to 16 once: 1, 6, 11, 16, 5, ...
                            float joinDistance = source == 3 ? (sizeIndex * 5 % 16 + 1) * Mathf.PI * patrol.Radius / 8f
                                : CombatRejoinDistances[sizeIndex];
                            // The pass sits beside the aim point on the given side, 32 units out
                            // for a guarded tail, 29 with lure or recontact and 39 otherwise. It
                            // is shifted along stern by the pattern offset for source 0, or by 13
                            // units for the others.
                            Vector3 pass = predicted + lateral * side * (guardedTail ? 32 : usingLureCourse || recontact ? 29 : 39) +
                                stern * (source == 0 ? baseOffset : 13f);
                            // Source 3 also pulls the pass 12% of the way toward the patrol
                            // center.
                            if (source == 3)
                                pass = Vector3.Lerp(ClampChasePoint(pass), patrol.Center, .12f);
                            else pass = ClampChasePoint(pass);
                            // join is a patrol distance ahead of travelled (direction +1) or
                            // behind it (-1). finish is flipped for -1 so the route arrives
                            // heading the way the serpent will then swim.
                            float join = travelled + direction * joinDistance;
                            Vector3 end = patrol.Position(join), finish = patrol.Forward(join) * direction;
                            Vector3 outbound = (end - head).normalized;
                            // Strategies set the heading through the pass: head toward end, pass
                            // toward end, or a blend of head-to-end and head-to-pass. Source 3
                            // adds along stern and against it.
                            for (int strategy = 0; sourceOpen && strategy < (source == 3 ? 5 : 3); strategy++)
                            {
                                Vector3 toward = strategy == 0 ? outbound
                                    : strategy == 1 ? (end - pass).normalized : (outbound + (pass - head).normalized).normalized;
                                if (strategy == 3) toward = stern;
                                if (strategy == 4) toward = -stern;
                                // sign tells which side of the pass heading the aim point lies on.
                                // When it matches woundedSide, the candidate is charged 160 for a
                                // guarded tail, 115 in rage, or 60 otherwise.
                                float sign = Vector3.Dot(predicted - pass,
                                    Vector3.Cross(Vector3.up, toward));
                                float preference = sign * woundedSide > 0f
                                    ? guardedTail ? 160f : combat?.Rage == true ? 115f : 60f : 0f;
                                float patternCost = approachPattern != 0 && side != passSign ? 22f : 0f;
                                float routeCost = preference + patternCost;
                                // Both counters drop before the build, so a refused attempt still
                                // spends budget. Exhausting either one closes the current source;
                                // once the shared one is spent, later sources stop too.
                                if (--candidateBudget < 0 || --passBudget < 0)
                                {
                                    sourceOpen = false;
                                    break;
                                }
                                // The limit passed is bestCost minus this candidate's extra cost,
                                // and BuildCombatRoute refuses routes at or above it.
                                if (!BuildCombatRoute(head, headForward, pass, end, finish, toward,
                                    bestCost - routeCost, turn, source == 3 ? 2f : 1f))
                                {
                                    continue;
                                }
                                // Every build reuses routeCandidate, so an accepted route must be
                                // copied out before anything overwrites it.
                                replacementRoute.Clear();
                                replacementRoute.AddRange(routeCandidate);
                                float length = routeCandidate[routeCandidate.Count - 1].Distance,
                                    cost = length + routeCost;
                                bestLength = length; bestCost = cost; bestJoin = join;
                                bestReverse = direction < 0; bestPassPoint = routeCandidate[routePassIndex].Position;
                                // A guarded-tail route is claimed only when the aim point lies on
                                // the side away from the wound.
                                wantsGuardedTail = guardedTail && sign * woundedSide <= 0f;
                                bestPassDistance = routeCandidate[routePassIndex].Distance;
                                // Closing the source, together with replacementRoute now being
                                // non-empty, ends every loop.
                                sourceOpen = false;
                            }
                        }
                }
            }
            // With no candidate, whatever route is in force stays as it was, so a failed replan
            // keeps swimming the old path.
            if (replacementRoute.Count == 0)
            {
                JormungandrDiagnostics.Event("SWIM_ROUTE_START_REJECT",
                    "target=" + targetPosition + " head=" + head + " distance=" + distance +
                    " recontact=" + recontact + " arena=" + IsInsideCombatArena(targetPosition, true) +
                    " deepTarget=" + DeepCombatWater(targetPosition));
                return false;
            }
            combatRoute.Clear(); combatRoute.AddRange(replacementRoute);
            GuardedTailRouteActive = wantsGuardedTail;
            // Only a fresh route begins a guarded-tail pass; a replan that keeps the guarded route
            // does not begin another.
            if (wantsGuardedTail && !replace) combat.BeginGuardedTailPass();
            pursuitEnd = bestJoin; reverseAtRejoin = bestReverse; passApproachDistance = bestPassDistance;
            routeTargetPosition = targetPosition; routeTargetVelocity = velocity;
            // MoveCombatRoute extrapolates this target sample to measure drift; the first replan
            // check comes 2.5 seconds later.
            routeTargetSampleAt = Time.time; nextRouteCheck = Time.time + 2.5f;
            routeReplans = replace ? routeReplans + 1 : 0;
            activeApproachPattern = approachPattern;
            if (!replace) combatPassNumber++;
            // The body trail is seeded once from the patrol path behind the head: a point every 4
            // units from 448 back up to the head, with distances -448..0. This gives the body
            // positions to follow and gives BuildCombatRoute something to test against.
            if (swimTrail.Count == 0)
            {
                trailDistance = 0f;
                for (int i = 448; i >= 0; i -= 4)
                    swimTrail.Add(new SwimPoint { Position = patrol.Position(travelled - i), Distance = -i });
                trailPosition = head;
            }
            // Any successful route spends both recontact windows. A recontact route also bumps
            // RecontactRevision, clears the scenario flag and reports the pass and aim points.
            diveRecontactUntil = chaseRecontactUntil = 0f;
            if (recontact)
            {
                ++RecontactRevision;
                scenarioRecontact = false;
                combat?.NotifyRecontact(target, bestPassPoint, predicted);
            }
            // Speed is floored at 3 so a route never starts from a standstill.
            pursuitDistance = 0f; routeTargetPlayer = target; pursuitSpeed = Mathf.Max(3f, pursuitSpeed);
            JormungandrDiagnostics.Event(replace ? "SWIM_ROUTE_REPLAN" : "SWIM_ROUTE_START", "length=" + bestLength +
                " target=" + targetPosition + " predicted=" + predicted + " rejoin=" + pursuitEnd +
                " reverse=" + reverseAtRejoin + " pattern=" + approachPattern + " recontact=" + recontact);
            return true;
        }
    }

    /// <summary>
    /// Builds one candidate into routeCandidate and returns false as soon as any check fails. On
    /// success routePassIndex marks the pass point, each interior point carries its turn radius,
    /// and every point keeps the start's height.
    /// </summary>
    private bool BuildCombatRoute(
        Vector3 start, Vector3 heading, Vector3 pass, Vector3 end, Vector3 finish, Vector3 passHeading,
        float maximumLength, float turn, float handleScale = 1f)
    {
        if (!IsInsideCombatArena(pass, true) || passHeading.sqrMagnitude < .01f)
            return false;
        routeCandidate.Clear();
        routeCandidate.Add(new SwimPoint {
            Position = start, Radius = float.PositiveInfinity
        });
        // turn is in degrees. The arc runs around a center 72 units to the right of heading for a
        // positive turn, or to the left for a negative one. A 105-degree turn adds about 132 units
        // (72·105·π/180).
        if (turn != 0f)
        {
            Vector3 center = start + Vector3.Cross(Vector3.up, heading) * (72f * Mathf.Sign(turn));
            Vector3 radius = start - center;
            for (int step = 1; step <= 20; step++)
                AppendSwimPoint(center + Quaternion.AngleAxis(turn * step / 20f, Vector3.up) * radius);
            start = routeCandidate[routeCandidate.Count - 1].Position;
            heading = Quaternion.AngleAxis(turn, Vector3.up) * heading;
        }

        // Straight legs are a lower bound on the Bezier lengths, so this estimate rejects
        // candidates before any curve is sampled.
        float legIn = Vector3.Distance(start, pass), legOut = Vector3.Distance(pass, end),
            length = legIn + legOut + routeCandidate[routeCandidate.Count - 1].Distance;
        if (legIn < EmergenceDepth || legOut < 40f || length > JormCombatSwim.RouteLimit(patrol.Radius) || length >= maximumLength)
            return false;
        // Explicit handles keep entry and exit tangent-continuous around the
        // fixed pass.
        AddSwimLeg(start, start + heading * Mathf.Clamp(legIn * .47f, 42f, 150f) * handleScale,
            pass - passHeading * Mathf.Clamp(legIn * .34f, 28f, 120f) * handleScale, pass);
        // The pass index is taken as soon as the first leg ends on pass. With legIn 200 at scale
        // 1, the handles lie 94 units out of start and 68 units before pass.
        routePassIndex = routeCandidate.Count - 1;
        AddSwimLeg(pass, pass + passHeading * Mathf.Clamp(legOut * .34f, 28f, 120f) * handleScale,
            end - finish * Mathf.Clamp(legOut * .47f, 42f, 150f) * handleScale, end);
        // The sampled curve is longer than the straight legs, so the limit is checked again here.
        if (routeCandidate[routeCandidate.Count - 1].Distance >= maximumLength)
            return false;
        // Each interior point gets the turning radius through its neighbours, and anything under
        // 47 fails. The inner loop refuses a route that comes back within 38 units of a point more
        // than 85 units earlier along it; that check is quadratic in the point count.
        for (int i = 1; i < routeCandidate.Count - 1; i++)
        {
            SwimPoint point = routeCandidate[i];
            point.Radius = JormCombatSwim.TurnRadius(
                Planar(routeCandidate[i - 1].Position), Planar(point.Position), Planar(routeCandidate[i + 1].Position));
            if (point.Radius < 47f) return false;
            routeCandidate[i] = point;
            for (int j = 0; j < i; j++)
                if (point.Distance - routeCandidate[j].Distance > 85f &&
                    (point.Position - routeCandidate[j].Position).sqrMagnitude < 38f * 38f)
                    return false;
        }
        // Every point is checked against the arena with the false flag and its incoming step.
        // Odd-indexed points are checked again below with the true flag and a normalized
        // direction.
        for (int i = 1; i < routeCandidate.Count; i++)
        {
            Vector3 p = routeCandidate[i].Position;
            if (!ArenaRouteSample(p, p - routeCandidate[i - 1].Position, false)) return false;
        }
        for (int i = 1; i < routeCandidate.Count; i += 2)
        {
            SwimPoint point = routeCandidate[i];
            Vector3 forward = (point.Position - routeCandidate[i - 1].Position).normalized;
            if (!ArenaRouteSample(point.Position, forward, true))
                return false;
            // At indices 1, 5, 9, ... the route is tested against the body. lag is how far behind
            // the head a trail point will lie once the head reaches this route point. The route
            // fails within 36 units of trail lying 90 to 420 units back.
            if (i % 4 == 1)
            {
                foreach (SwimPoint old in swimTrail)
                {
                    float lag = trailDistance + point.Distance - old.Distance;
                    if (lag > 90f && lag < 420f && (old.Position - point.Position).sqrMagnitude < 36f * 36f)
                        return false;
                }
                // With no trail yet, the patrol path behind travelled is tested instead, sampled
                // every 12 units.
                if (swimTrail.Count == 0)
                    for (int lag = 12; lag + point.Distance < 420f; lag += 12)
                        if (lag + point.Distance > 90f &&
                            (patrol.Position(travelled - lag) - point.Position).sqrMagnitude < 36f * 36f)
                            return false;
            }
        }
        return true;
    }

    /// <summary>
    /// True only when DiveTerrain succeeds and reports a depth of at least 20.
    /// </summary>
    private bool DeepAttackWater(Vector3 point)
    {
        return DiveTerrain(point, out float depth, out _, out _) && depth >= 20f;
    }

    private bool DeepCombatWater(Vector3 point) =>
        ArenaContains(point, 20f) && DeepAttackWater(point);
    private static System.Numerics.Vector2 Planar(Vector3 v) => new System.Numerics.Vector2(v.x, v.z);

    private void AddSwimLeg(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        // The control polygon is never shorter than the curve, so points are at most about 8 units
        // apart, with 12 to MotionMaxPoints of them. Height is held at a.y.
        int steps = Mathf.Clamp(Mathf.CeilToInt((Vector3.Distance(a, b) + Vector3.Distance(b, c) + Vector3.Distance(c, d)) / 8f), 12, MotionMaxPoints);
        // i starts at 1 because point a is already the last point in routeCandidate; a 200-unit
        // control polygon gives 25 steps.
        for (int i = 1; i <= steps; i++)
        {
            var p = JormCombatSwim.Bezier(Planar(a), Planar(b), Planar(c), Planar(d), i / (float)steps);
            Vector3 point = new Vector3(p.X, a.y, p.Y);
            AppendSwimPoint(point);
        }
    }

    /// <summary>
    /// Requires at least one point already present. The new point's Distance accumulates from the
    /// previous one, and Radius stays infinite until BuildCombatRoute fills in interior points.
    /// </summary>
    private void AppendSwimPoint(Vector3 point)
    {
        SwimPoint last = routeCandidate[routeCandidate.Count - 1];
        routeCandidate.Add(new SwimPoint {
            Position = point, Distance = last.Distance + Vector3.Distance(last.Position, point),
            Radius = float.PositiveInfinity
        });
    }

    /// <summary>
    /// Binary search over ascending Distance that returns i with points[i].Distance &lt;= distance
    /// &lt; points[i+1].Distance. Distances before the start give 0 and past the end give Count-2,
    /// so callers need at least two points.
    /// </summary>
    private static int SwimSegment(List<SwimPoint> points, float distance)
    {
        int lo = 0, hi = points.Count - 1;
        while (lo + 1 < hi)
        {
            int mid = (lo + hi) / 2;
            if (points[mid].Distance <= distance) lo = mid; else hi = mid;
        }
        return lo;
    }

    /// <summary>
    /// Position is a linear blend within the segment, clamped to its ends by InverseLerp. Heading
    /// slerps from the chord over i-1..i+1 to the chord over i..i+2, with indices clamped, to
    /// smooth direction across point boundaries.
    /// </summary>
    private static Vector3 SampleSwimRoute(List<SwimPoint> points, float distance, out Vector3 heading)
    {
        int i = SwimSegment(points, distance);
        SwimPoint p0 = points[i], p1 = points[i + 1];
        float t = Mathf.InverseLerp(p0.Distance, p1.Distance, distance);
        Vector3 before = (p1.Position - points[Mathf.Max(0, i - 1)].Position).normalized;
        Vector3 after = (points[Mathf.Min(points.Count - 1, i + 2)].Position - p0.Position).normalized;
        heading = Vector3.Slerp(before, after, t).normalized;
        return Vector3.Lerp(p0.Position, p1.Position, t);
    }

    /// <summary>
    /// Does nothing until StartCombatRoute seeds the trail. A point is stored for every 2 or more
    /// units moved. Front points are dropped only while the next one is also over 455 units back,
    /// so sampling up to 455 behind stays bracketed.
    /// </summary>
    private void RecordSwimTrail(Vector3 root)
    {
        if (swimTrail.Count == 0) return;
        trailDistance += Vector3.Distance(root, trailPosition);
        trailPosition = root;
        if (trailDistance - swimTrail[swimTrail.Count - 1].Distance >= 2f)
            swimTrail.Add(new SwimPoint { Position = root, Distance = trailDistance });
        int drop = 0;
        while (drop + 1 < swimTrail.Count && swimTrail[drop + 1].Distance < trailDistance - 455f) drop++;
        if (drop > 0) swimTrail.RemoveRange(0, drop);
    }

    /// <summary>
    /// behind is measured back from the current trailPosition and needs a non-empty trail. oldest
    /// holds the last stored point; when the spot falls between it and trailPosition (under 2
    /// units), it is interpolated there with the transform's forward as heading.
    /// </summary>
    private Vector3 SampleBodyRoute(float behind, out Vector3 heading)
    {
        float distance = trailDistance - behind;
        SwimPoint oldest = swimTrail[swimTrail.Count - 1];
        if (distance >= oldest.Distance)
        {
            heading = transform.forward;
            return Vector3.Lerp(oldest.Position, trailPosition,
                Mathf.InverseLerp(oldest.Distance, trailDistance, distance));
        }
        return SampleSwimRoute(swimTrail, distance, out heading);
    }

    /// <summary>
    /// Only bones from 54 on are bent toward the trail's planar direction, measured from 12 units
    /// ahead to 12 behind. The weight rises smoothly from 0 at bone 54 to 0.9 at bone 71 and stays
    /// there; it is 0.45 at bone 62.5.
    /// </summary>
    private Vector3 SmoothTailHeading(int bone, float behind, Vector3 heading)
    {
        if (bone < 54 || swimTrail.Count < 2) return heading;
        Vector3 ahead, after, ignored;
        ahead = SampleBodyRoute(Mathf.Max(0f, behind - 12f), out ignored);
        after = SampleBodyRoute(behind + 12f, out ignored);
        Vector3 path = Vector3.ProjectOnPlane(ahead - after, Vector3.up);
        if (path.sqrMagnitude < .01f) return heading;
        float t = Mathf.SmoothStep(0f, .9f, (bone - 54) / 17f);
        return Vector3.Slerp(heading, path.normalized, t).normalized;
    }

    /// <summary>
    /// Runs each frame: it may replan, then sets the speed, advances by distance, places the head
    /// and hands back to the patrol at the end. It always returns true.
    /// </summary>
    private bool MoveCombatRoute()
    {
        bool commit = combat?.CommittedApproach == true;
        Player target = combat?.SteeringTarget;
        bool overshoot = target != null && TargetBodyDistanceSquared(target) > 96f * 96f;
        bool targetChanged = target != null && routeTargetPlayer != target;
        bool inRecontactWindow = Time.time < chaseRecontactUntil || scenarioRecontact;
        bool expedited = inRecontactWindow &&
            (JormCombatSwim.CanRecontactDuringRoute(
                routeReplans, pursuitDistance - passApproachDistance, commit, GuardedTailRouteActive) ||
             scenarioRecontact && !GuardedTailRouteActive &&
             JormCombatSwim.CanReplan(routeReplans, passApproachDistance - pursuitDistance, commit));
        // Replans never run while a dive rejoin is pending or before nextRouteCheck. A changed
        // target qualifies on its own only when the approach is uncommitted and no guarded tail is
        // running.
        if (!DiveRejoinPending && Time.time >= nextRouteCheck && combat?.SteeringTarget is Player replanTarget &&
            (expedited || targetChanged && !commit && !GuardedTailRouteActive ||
             JormCombatSwim.CanFarReplan(overshoot, commit, GuardedTailRouteActive) ||
             JormCombatSwim.CanReplan(routeReplans, passApproachDistance - pursuitDistance, commit)))
        {
            nextRouteCheck = Time.time + (overshoot || expedited ? 2.5f : 3.5f);
            // The last planning sample is extrapolated for at most 12 seconds, and drift is the
            // planar miss from that estimate.
            Vector3 expected = routeTargetPosition + routeTargetVelocity * Mathf.Min(12f, Time.time - routeTargetSampleAt);
            Vector3 drift = Vector3.ProjectOnPlane(replanTarget.transform.position - expected, Vector3.up);
            // A new route is planned only when the case is expedited, the target changed, an
            // overshoot is already 28 units past the pass, or drift reaches 24 units (overshoot)
            // or 42. A failed plan is logged and the current route continues.
            if ((expedited || targetChanged || overshoot && pursuitDistance >= passApproachDistance + 28f ||
                drift.sqrMagnitude >= (overshoot ? 24f * 24f : 42f * 42f)) && !StartCombatRoute(replanTarget, true))
                JormungandrDiagnostics.Event("SWIM_ROUTE_REPLAN_REJECT", "drift=" + drift.magnitude);
        }
        // Any successful replan above has already swapped in a new route and reset pursuitDistance
        // to 0.
        float length = combatRoute[combatRoute.Count - 1].Distance;
        int segment = SwimSegment(combatRoute, pursuitDistance);
        float localRadius = float.PositiveInfinity;
        // The tightest radius over the next 24 units of route sets turning and speed; anything
        // under 102 counts as turning.
        for (int i = segment; i < combatRoute.Count && combatRoute[i].Distance <= pursuitDistance + 24f; i++)
            localRadius = Mathf.Min(localRadius, combatRoute[i].Radius);
        CombatRouteTurning = localRadius < 102f;
        Player cameraTarget = target ?? JormungandrCoopRuntime.Focus(this);
        if (combat?.IsEncounterPlayer(cameraTarget) != true) cameraTarget = null;
        float headDistance = cameraTarget == null ? 0f :
            Vector3.ProjectOnPlane(cameraTarget.transform.position - transform.position, Vector3.up).magnitude;
        bool nearHead = cameraTarget != null && Vector3.ProjectOnPlane(
            cameraTarget.transform.position - transform.position, Vector3.up).sqrMagnitude < 84f * 84f;
        CombatRouteNearPass = nearHead;
        // Besides the head's 84-unit range, a player within 72 units of every eighth bone, or of
        // the last bone, also counts as near the pass.
        if (!CombatRouteNearPass && cameraTarget != null)
        {
            Vector3 t = cameraTarget.transform.position;
            for (int b = 8; b < BoneCount; b = Mathf.Min(BoneCount - 1, b + 8))
            {
                Vector3 f = t - Point(b); if (f.x * f.x + f.z * f.z < 72f * 72f) { CombatRouteNearPass = true; break; }
                if (b == BoneCount - 1) break;
            }
        }
        float targetSpeed = JormCombatSwim.Speed(localRadius);
        if (combat != null && combat.State == JormCombatState.Engaged && !combat.ScenarioActive)
            targetSpeed *= JormCombatSwim.PhasePace(combat.Mood, localRadius, nearHead, combat.EasyOpeningTurn);
        // Over the last 42 units the speed eases toward 3.1. With 21 units left, SmoothStep gives
        // 0.5, halfway between 3.1 and the planned speed.
        targetSpeed = Mathf.Lerp(3.1f,
            targetSpeed, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((length - pursuitDistance) / 42f)));
        // Only the first matching case applies: a boarding hold caps speed at 0.9, a committed
        // approach scales it by 0.4 or 0.65, a passing wave by 0.75, and a nearby player by 0.69
        // or 0.79.
        if (IsHoldingNearShip && combat?.BoardingWindowActive == true)
            targetSpeed = Mathf.Min(targetSpeed, .9f);
        else if (combat?.CommittedApproach == true)
            targetSpeed *= combat.BoardingWindowActive ? .4f : .65f;
        else if (combat?.PassingWaveActive == true) targetSpeed *= .75f;
        else if (nearHead) targetSpeed *= combat?.BowPassApproach == true ? .69f : .79f;
        // After the pass point both caps apply: 4.8 during tail pressure, and 3.6 on a
        // guarded-tail route with the player within 57 units of Point(66f).
        if (Time.time < tailPressureUntil && pursuitDistance >= passApproachDistance)
            targetSpeed = Mathf.Min(targetSpeed, 4.8f);
        if (GuardedTailRouteActive && cameraTarget != null && pursuitDistance >= passApproachDistance &&
            Vector3.ProjectOnPlane(cameraTarget.transform.position - Point(66f), Vector3.up).sqrMagnitude <= 57f * 57f)
            targetSpeed = Mathf.Min(targetSpeed, 3.6f);
        if (target != null && !CombatRouteNearPass && !commit)
            targetSpeed = JormCombatSwim.ChaseSpeed(targetSpeed, localRadius, headDistance);
        // Rage doubles speed only on straight stretches away from the player.
        if (combat?.State == JormCombatState.Engaged && cameraTarget != null && combat.Rage &&
            !CombatRouteTurning && !CombatRouteNearPass)
            targetSpeed *= 2f;
        if (!DiveRejoinPending) targetSpeed *= combat?.RangedCruiseScale ?? 1f;
        // Speed changes by at most 3.6 units per second each second, scaled like movement by
        // JormungandrCombatClock.Rate; pursuitDistance never passes the route end.
        pursuitSpeed = Mathf.MoveTowards(pursuitSpeed, targetSpeed,
            3.6f * Time.deltaTime * JormungandrCombatClock.Rate);
        pursuitDistance = Mathf.Min(length, pursuitDistance + pursuitSpeed * Time.deltaTime * JormungandrCombatClock.Rate);
        Vector3 root = SampleSwimRoute(combatRoute, pursuitDistance, out Vector3 rootTangent);
        // At the end the serpent resumes the patrol at the join. With reverseAtRejoin set, the
        // patrol is rebased there and its Sign flipped, restarting travelled at 0.
        if (pursuitDistance >= length)
        {
            travelled = pursuitEnd;
            if (reverseAtRejoin)
            {
                patrol = patrol.Rebase(travelled); patrol.Sign = -patrol.Sign; travelled = 0f;
            }
            root = patrol.Position(travelled); rootTangent = patrol.Forward(travelled);
            // The dive rejoin window, guarded tail, boarding hold and proximity flags are reset.
            // The next steering comes after 0.5 seconds when engaged, 2.5 otherwise.
            combatRoute.Clear();
            if (DiveRejoinPending)
                diveRejoinUntil = Time.time + 5f;
            GuardedTailRouteActive = false;
            boardingHoldUntil = 0f;
            CombatRouteTurning = false;
            CombatRouteNearPass = false;
            nextSteering = Time.time + (combat?.State == JormCombatState.Engaged ? .5f : 2.5f);
            JormungandrDiagnostics.Event("SWIM_ROUTE_END", "rejoin=" + travelled);
        }
        // The trail records each placed head position so the body follows.
        transform.SetPositionAndRotation(root, Quaternion.LookRotation(rootTangent, Vector3.up));
        RecordSwimTrail(root);
        if (Time.time >= routeReportAt && CombatRouteActive)
        { routeReportAt = Time.time + 3f; JormungandrDiagnostics.Event("SWIM_ROUTE_PACE", "speed=" +
            pursuitSpeed + " turnRadius=" + localRadius + " nearPass=" + CombatRouteNearPass +
            " routeDistance=" + pursuitDistance + " headDistance=" + headDistance + " chase=" + (target != null)); }
        return true;
    }

    /// <summary>
    /// Uses the game's water level, or 1.2 above the patrol center when ZoneSystem is absent.
    /// </summary>
    internal float SeaLevel => ZoneSystem.instance == null
        ? patrol.Center.y + 1.2f : ZoneSystem.instance.m_waterLevel;

    /// <summary>
    /// Logs a blocked check at most once every 2 unscaled seconds and always returns false, so
    /// callers can return it directly.
    /// </summary>
    private bool HiddenCheckReject(string reason)
    {
        if (Time.unscaledTime >= hiddenCheckReportAt)
        {
            hiddenCheckReportAt = Time.unscaledTime + 2f;
            JormungandrDiagnostics.Event("DIVE_HIDDEN_CHECK_BLOCK",
                "reason=" + reason + " water=" + SeaLevel + " margin=" + 3d);
        }
        return false;
    }

    /// <summary>
    /// Requires every bone plus its allowance to stay at least 3 units below sea level. With
    /// diagnose off, failures return false silently; with it on, they are logged.
    /// </summary>
    internal bool HiddenDivePose(System.Numerics.Vector3[] pose, bool diagnose = false)
    {
        if (pose == null || pose.Length != BoneCount)
            return diagnose && HiddenCheckReject("pose_missing");
        for (int bone = 0; bone < BoneCount; bone++)
        {
            System.Numerics.Vector3 skin = pose[bone];
            // Allowance is the larger of 26 (first three bones) or 22 and the target skin radius
            // plus 6. With sea level 30 and allowance 22, a bone must sit at Y 5 or lower.
            float allowance = Mathf.Max(bone < 3 ? 26f : 22f, TargetSkinRadius(bone) + 6f);
            if (!FiniteAttackPoint(skin) || skin.Y + allowance > SeaLevel - 3d)
                return diagnose && HiddenCheckReject("pose_envelope bone=" + bone +
                    " boneY=" + skin.Y + " allowance=" + allowance + " top=" + (skin.Y + allowance));
        }
        return true;
    }
}
}
