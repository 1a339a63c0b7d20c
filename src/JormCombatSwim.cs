/*
 * Stateless rules for the serpent's combat swimming. They decide when a route may be replanned or
 * contact renewed, derive arena and route limits from the patrol radius, and scale speed with body
 * radius and phase. Two geometry helpers give a point on a cubic Bezier curve and the radius of
 * the circle through three points.
 */
using System;
using System.Numerics;

namespace JormungandrWorldSerpent
{
    internal static class JormCombatSwim
    {
        internal const float ArenaWallWidth = 50f, ArenaEscapeWidth = 150f;
        internal const float MinimumRadius = 47f;
        internal static bool NeedsRecontact(float seconds, float distanceSquared)
        {
            // Needs at least 2 seconds and strictly more than 96 units of distance (96² = 9216);
            // an infinite or NaN distance never triggers.
            return seconds >= 2f && distanceSquared > 96f * 96f &&
                !float.IsInfinity(distanceSquared) && !float.IsNaN(distanceSquared);
        }
        internal static bool CanRecontactDuringRoute(int completed,
            float distancePastPass, bool committed, bool guarded)
        {
            return completed < 2 && distancePastPass >= 28f && !committed && !guarded;
        }
        internal static float ArenaLimit(float patrolRadius)
        {
            // Patrol radius 300 gives the 450 floor, and 400 gives 520.
            return Math.Max(450f, patrolRadius + 120f);
        }
        internal static float RouteLimit(float patrolRadius)
        {
            return Math.Max(800f, ArenaLimit(patrolRadius) * 4f + 600f);
        }
        internal static bool CanFarReplan(bool far, bool committed, bool guarded)
        {
            return far && !committed && !guarded;
        }
        internal static float ChaseSpeed(float current, float radius, float headDistance)
        {
            if (headDistance <= 160f) {
                return current;
            }
            // far ramps from 0 at distance 160 to 1 at 360. Distance 260 and radius 90 give far
            // 0.5, a radius term near 0.51 and an intent near 10.0, and the result never drops
            // below current.
            float far = Math.Max(0f, Math.Min(1f, (headDistance - 160f) / 200f));
            float smallRadius = Math.Max(0f,
                Math.Min(1f, (radius - MinimumRadius) / 85f));
            float intent = 7f + (4f + 4f * smallRadius) * far;
            return Math.Max(current, intent);
        }
        internal static bool CanReplan(int completed, float distanceBeforePass,
            bool committed)
        {
            return completed < 2 && distanceBeforePass > 72f && !committed;
        }
        internal static float PhasePace(int phase, float radius, bool nearPlayer,
            bool gentleTurn)
        {
            if (gentleTurn) {
                return .73f;
            }
            if (phase <= 1) {
                return .87f;
            }
            return phase >= 4 && radius >= 100f && !nearPlayer ? 1.14f : 1;
        }
        internal static float Speed(float radius)
        {
            float size = Math.Max(0f,
                Math.Min(1f, (radius - MinimumRadius) / 133f));
            // Smoothstep of size between radius 47 and 180: 4.1 at or below 47, 11.5 at or above
            // 180, and 7.8 at radius 113.5.
            return 4.1f + 7.4f * size * size * (3f - 2f * size);
        }
        internal static Vector2 Bezier(Vector2 a, Vector2 b, Vector2 c,
            Vector2 d, float t)
        {
            float r = 1f - t;
            return a * (r * r * r) + b * (3f * r * r * t) +
                c * (3f * r * t * t) + d * (t * t * t);
        }
        internal static float TurnRadius(Vector2 a, Vector2 b, Vector2 c)
        {
            Vector2 first = b - a;
            Vector2 second = c - b;
            float cross = Math.Abs(first.X * second.Y - first.Y * second.X);
            // The cross product is twice the triangle's area, so the product of the three sides
            // over twice the cross is the circumradius; nearly collinear points give infinity.
            return cross < .001f ? float.PositiveInfinity :
                first.Length() * second.Length() * (c - a).Length() /
                (2f * cross);
        }
    }
}
