/*
 * Models the final beam-and-orb attack as pure timing and geometry functions of attack age in
 * seconds. JormLastMawRules turns that age into a beam direction and end point, tests whether a
 * player's move between two samples crossed the beam, and places orb targets on a disk.
 * JormMawFallingOrb tracks one orb's straight fall and the players it has already struck. Both
 * contact tests take the player's previous and current positions with their times, and reject
 * samples more than one second apart.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// One orb falling in a straight line from From to To over Duration seconds, starting at Born.
    /// </summary>
    internal sealed class JormMawFallingOrb
    {
        internal readonly int Slot;
        internal readonly Vector3 From, To;
        internal readonly float Radius;
        internal readonly double Born, Duration;
        internal double End { get { return Born + Duration; } }
        /// <summary>
        /// Players already struck; Contact adds to it, so each player is hit at most once per orb.
        /// </summary>
        private readonly HashSet<long> hits = new HashSet<long>();
        /// <summary>
        /// HandoverHits exposes the set read-only, and RestoreHandoverHit refills it, returning
        /// false for an id already present.
        /// </summary>
        internal IReadOnlyCollection<long> HandoverHits { get { return hits; } }
        internal bool RestoreHandoverHit(long id) { return hits.Add(id); }
        internal bool VisualFinished;
        internal JormMawFallingOrb(int slot, Vector3 from, Vector3 to, float radius, double born, double duration) { Slot = slot; From = from; To = to; Radius = radius; Born = born; Duration = duration; }
        /// <summary>
        /// Progress is clamped to 0..1, so the orb sits at From before Born and stays at To after
        /// End.
        /// </summary>
        internal Vector3 Position(double age) { return Vector3.Lerp(From, To, Mathf.Clamp01((float)((age - Born) / Duration))); }
        internal bool Contact(long player, Vector3 previous, Vector3 current, double before, double age) {
            // No contact within 1.6 s of Born, after End, across a gap over one second, or for a
            // player already hit.
            if (age < Born + 1.6 || before >= End || age - before > 1 || hits.Contains(player)) return false;
            // An interval that starts before the 1.6 s arming point is trimmed to it; e.g. before
            // = Born+1.2 and age = Born+2.0 gives a factor of 0.5 along the player's segment.
            if (before < Born + 1.6) { previous = Vector3.Lerp(previous, current, (float)((Born + 1.6 - before) / (age - before))); before = Born + 1.6; }
            // a is the player's offset from the orb at the start and a+d the offset at the end;
            // the clamped factor minimises |a + d·t|, the closest approach if both move linearly.
            Vector3 a = previous - Position(Math.Max(Born, before));
            Vector3 d = current - Position(Math.Min(End, age)) - a;
            float min = d.sqrMagnitude > 0.0001f ? Mathf.Clamp01(-Vector3.Dot(a, d) / d.sqrMagnitude) : 0;
            // A hit needs the player within the orb radius plus 1.5 units.
            if ((a + d * min).sqrMagnitude > (Radius + 1.5f) * (Radius + 1.5f)) return false;
            hits.Add(player);
            return true;
        }
    }
    internal static class JormLastMawRules
    {
        /// <summary>
        /// The beam starts 65 degrees above level and flattens between 8 and 14 s, then sweeps
        /// across the sea from 14 to 21 s.
        /// </summary>
        internal const double Charge = 8, Sweep = 6, OceanStart = 14, OceanSweep = 7, ShotEnd = 21, Dissolve = 1.5, Total = 42;
        internal const int MaximumOrbs = 56, MinimumOrbs = 24;
        /// <summary>
        /// weak 0 gives 56 orbs and weak 1 gives 24; 0.5 gives 40.
        /// </summary>
        internal static int OrbCount(float weak) { return (int)Math.Round(Mathf.Lerp(MaximumOrbs, MinimumOrbs, Mathf.Clamp01(weak))); }
        internal static Vector3 ShotDirection(Vector3 forward, double age) {
            float sweep = Mathf.Clamp01((float)((age - Charge) / Sweep));
            float ocean = Mathf.Clamp01((float)((age - OceanStart) / OceanSweep));
            // Yaw runs from -65 to +65 degrees about forward during the ocean sweep.
            float yaw = -65 + 130 * (float)JormHatredRules.Smooth(ocean);
            float tilt = 65 * (1 - (float)JormHatredRules.Smooth(sweep)) * Mathf.Deg2Rad;
            return (Quaternion.AngleAxis(yaw, Vector3.up) * forward * Mathf.Cos(tilt) + Vector3.up * Mathf.Sin(tilt)).normalized;
        }
        internal static Vector3 BeamEnd(Vector3 core, Vector3 forward, double age, float sea) { return BeamEndFromDirection(core, ShotDirection(forward, age), age, sea); }
        internal static Vector3 BeamEndFromDirection(Vector3 core, Vector3 direction, double age, float sea) {
            // Before the ocean phase the beam is a fixed 560-unit ray.
            if (age < OceanStart) return core + direction * 560;
            Vector3 flat = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            // Reach is eight times the core's height above the sea, clamped to 180..560; a core 40
            // above the sea reaches 320.
            float distance = Mathf.Clamp(Mathf.Abs(core.y - sea) * 8, 180, 560);
            Vector3 end = core + flat * distance; end.y = sea + 0.8f;
            return end;
        }
        internal static bool BeamContact(Vector3 previous, Vector3 current, double before, double age, Vector3 previousCore, Vector3 core, Vector3 forward, float sea) {
            if (age < OceanStart || before >= ShotEnd || age <= before || age - before > 1) return false;
            double start = Math.Max(before, OceanStart), end = Math.Min(age, ShotEnd);
            // Samples every 25 ms; a 0.5 s overlap gives 20 steps and 21 samples, both ends
            // included.
            int steps = Math.Max(1, (int)Math.Ceiling((end - start) / 0.025));
            for (int step = 0; step <= steps; step++) {
                double when = start + (end - start) * step / steps;
                float local = (float)((when - before) / (age - before));
                Vector3 player = Vector3.Lerp(previous, current, local), origin = Vector3.Lerp(previousCore, core, local);
                Vector3 beam = BeamEnd(origin, forward, when, sea) - origin;
                float along = beam.sqrMagnitude > 0.001f ? Mathf.Clamp01(Vector3.Dot(player - origin, beam) / beam.sqrMagnitude) : 0;
                // 72.25 is 8.5 squared, so the player must pass within 8.5 units of the beam
                // segment.
                if ((player - origin - beam * along).sqrMagnitude <= 72.25f) return true;
            }
            return false;
        }
        internal static Vector3 RainPoint(Vector3 center, float radius, int index, int count) {
            // Scaling distance by the square root of (index+0.5)/count gives each point an equal
            // share of the disk's area.
            float distance = radius * Mathf.Sqrt((index + 0.5f) / count), angle = index * 2.399963f + 0.731f;
            return center + new Vector3(Mathf.Cos(angle) * distance, 0, Mathf.Sin(angle) * distance);
        }
    }
    internal static class JormLastMawVisual
    {
        /// <summary>
        /// Returns a repeatable pseudo-random value in [0,1), taken as the fractional part of a
        /// scaled sine.
        /// </summary>
        internal static float Noise(float x, float seed) { float s = Mathf.Sin(x * 12.9898f + seed * 78.233f) * 43758.5453f; return s - Mathf.Floor(s); }
    }
}
