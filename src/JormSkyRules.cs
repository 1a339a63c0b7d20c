/*
 * Computes sky-effect geometry as unit direction vectors, along with fade curves over time.
 * JormHateSkyGraph traces branching crack paths from rim points that the caller supplies.
 * JormCelestialDesign and JormHorizonInterior give the outline of a sky opening, with its drifting
 * veil, streaks and a periodic structure. JormSkyUploadClock limits updates to 30 per second.
 * Every function except the clock is pure in age, angle and radius, so a frame can be rebuilt from
 * the age alone; only the clock keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Parent is -1 for a trunk; otherwise it is the trunk's list index, and Attachment is the
    /// point on that trunk where this branch starts.
    /// </summary>
    internal sealed class JormHateSkyBranch
    {
        internal readonly System.Numerics.Vector3[] Points;
        internal readonly int Parent, Attachment, RootRow;
        internal readonly float Width;
        internal JormHateSkyBranch(System.Numerics.Vector3[] points, int parent, int attachment, int row, float width) { Points = points; Parent = parent; Attachment = attachment; RootRow = row; Width = width; }
    }
    internal static class JormHateSkyGraph
    {
        internal const int Trunks = 8, Steps = 33; internal const float TravelSeconds = 13, GrowthSeconds = 3;
        /// <summary>
        /// Trunks sit at list indices 0, 3, 6, ..., so index/3 is the trunk number, and each trunk
        /// starts 1.1 s after the one before, beginning at 3 s. A child starts 3 s after growth
        /// reaches its attachment point; e.g. trunk 0's child at point 13 starts at 3 + 13/32·13 +
        /// 3 ≈ 11.28.
        /// </summary>
        internal static float Born(JormHateSkyBranch[] paths, int index) { return paths[index].Parent < 0 ? 3 + index / 3 * 1.1f : Born(paths, paths[index].Parent) + paths[index].Attachment / 32f * TravelSeconds + 3; }
        /// <summary>
        /// rim(row, reverse) returns a rim point, and radial points trunks away from straight up
        /// instead of along the rim. Eight trunks with two children each give 24 branches.
        /// </summary>
        internal static JormHateSkyBranch[] Build(Func<int, bool, System.Numerics.Vector3> rim, bool radial = false)
        {
            var list = new List<JormHateSkyBranch>(24);
            for (int t = 0; t < Trunks; t++)
            {
                // Trunks share rows in pairs (40, 66, 92, 118), and odd trunks read the rim
                // reversed.
                int row = 40 + t / 2 * 26; bool reverse = t % 2 != 0;
                var root = System.Numerics.Vector3.Normalize(rim(row, reverse)); var tangentPoint = System.Numerics.Vector3.Normalize(rim(row, !reverse));
                // The heading is made perpendicular to the root, so Trace rotates along the
                // sphere's surface.
                var tangent = radial ? root - System.Numerics.Vector3.UnitY : root - tangentPoint; tangent = System.Numerics.Vector3.Normalize(tangent - root * System.Numerics.Vector3.Dot(tangent, root));
                var nextRow = System.Numerics.Vector3.Normalize(rim(row + 1, reverse) - rim(row - 1, reverse));
                // t % 3 bends the heading by -0.22, 0 or +0.22 of the rim direction. It also sets
                // the arc length (48, 55 or 62 degrees) and the width.
                var heading = System.Numerics.Vector3.Normalize(tangent + nextRow * ((t % 3 - 1) * .22f));
                int parent = list.Count; var main = Trace(root, heading, 48 + t % 3 * 7, t); float width = .008f + t % 3 * .0028f;
                list.Add(new JormHateSkyBranch(main, -1, 0, row, width));
                for (int child = 0; child < 2; child++)
                {
                    // Children leave at points 13 and 23, starting along the trunk's local
                    // direction projected onto the tangent plane there.
                    int at = child == 0 ? 13 : 23; var start = main[at]; var traveling = System.Numerics.Vector3.Normalize(main[at + 1] - main[at - 1]); traveling = System.Numerics.Vector3.Normalize(traveling - start * System.Numerics.Vector3.Dot(traveling, start));
                    var across = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(start, traveling));
                    // The two children split to opposite sides, each partly forward, with 0.42 of
                    // the trunk's width.
                    var ideal = System.Numerics.Vector3.Normalize(traveling * .66f + across * (child == 0 ? .8f : -.8f));
                    list.Add(new JormHateSkyBranch(Trace(start, ideal, 24 + t % 3 * 4, t * 7 + child + 11), parent, at, row, width * .42f));
                }
            }
            return list.ToArray();
        }
        private static System.Numerics.Vector3[] Trace(System.Numerics.Vector3 root, System.Numerics.Vector3 heading, float degrees, int seed)
        {
            var pts = new System.Numerics.Vector3[Steps]; var axis = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(root, heading));
            // Each point rotates root toward heading by its share of the arc and adds a sideways
            // wobble that grows along the path. Y is held at 0.045 or more before normalizing.
            for (int i = 0; i < Steps; i++) { float f = i / (float)(Steps - 1), a = degrees * f * Mathf.Deg2Rad; float d = (float)(Math.Sin(f * 23 + seed) * .016 + Math.Sin(f * 61 + seed * 2.31) * .007) * f; var p = root * (float)Math.Cos(a) + heading * (float)Math.Sin(a) + axis * d; p.Y = Math.Max(.045f, p.Y); pts[i] = System.Numerics.Vector3.Normalize(p); }
            // The first point is reset to the exact root, because the Y clamp and normalizing
            // could move it.
            pts[0] = root; return pts;
        }
    }
    internal static class JormCelestialDesign
    {
        internal const int Segments = 192, DustCount = 96;
        /// <summary>
        /// Smoothstep from 0 to 1 over the first three seconds.
        /// </summary>
        internal static double Opening(double age) { double t = Math.Max(0, Math.Min(1, age / 3)); return t * t * (3 - 2 * t); }
        internal static double EdgeDrift(double age, double along, double across) { return .012 * Math.Sin(age * .31 + along * 7 + across * 5) + .005 * Math.Sin(age * .47 - along * 11); }
        /// <summary>
        /// The outline radius stays near 0.93, with small 3- and 7-lobe ripples.
        /// </summary>
        internal static double Radius(double angle) { return .93 * (1 + .016 * Math.Sin(angle * 3 + .4) + .009 * Math.Sin(angle * 7 + 1.7)); }
        internal static System.Numerics.Vector3 Hole(double angle, double radial = 1)
        {
            // An ellipse 1.08 wide and 0.88 deep is turned in the horizontal plane and set at
            // height 1 before normalizing, so the opening is centred on straight up.
            double r = Radius(angle) * radial, lx = Math.Cos(angle) * r * 1.08, lz = Math.Sin(angle) * r * .88;
            return System.Numerics.Vector3.Normalize(new System.Numerics.Vector3((float)((lx + lz) * .70710678118654752), 1, (float)((lx - lz) * .70710678118654752)));
        }
        internal static System.Numerics.Vector3 Disk(double angle, double radial)
        {
            double lx = Math.Cos(angle) * radial * 1.24, lz = Math.Sin(angle) * radial * .38;
            // A flatter ellipse whose height rises and falls with the sine of the angle, which
            // tilts the disk.
            return System.Numerics.Vector3.Normalize(new System.Numerics.Vector3((float)((lx + lz) * .70710678118654752), (float)(1 + Math.Sin(angle) * radial * .26), (float)((lx - lz) * .70710678118654752)));
        }
        /// <summary>
        /// Brightness ranges from 0.06 to 0.90, with bright arcs coming from the two sine terms.
        /// </summary>
        internal static double RingGlow(double angle) { double arcs = Math.Max(0, .5 + .32 * Math.Sin(angle * 3 + .8) + .18 * Math.Sin(angle * 5 - 1.2)); return .06 + .84 * Math.Pow(arcs, 1.5); }
        /// <summary>
        /// Depth loops through 0..1 about every 28.6 s, so the radius shrinks from 1.76 to 0.6 and
        /// then jumps back.
        /// </summary>
        internal static double DustRadius(double age, int id) { double depth = (age * .035 + id * .61803398875) % 1; return .6 + 1.16 * (1 - depth); }
    }
    internal sealed class JormSkyUploadClock
    {
        internal const double Interval = 1d / 30;
        private double next = double.NegativeInfinity, last = double.NegativeInfinity;
        /// <summary>
        /// Returns true at most once per 1/30 s of age, and also at once when age moves backward,
        /// which counts as a restart.
        /// </summary>
        internal bool Step(double age)
        {
            // Invalid or negative ages never trigger and leave the state unchanged.
            if (double.IsNaN(age) || double.IsInfinity(age) || age < 0) return false;
            // The 1e-8 margin lets an age that lands on the next slot, give or take rounding,
            // still trigger.
            bool restarted = age < last || age + 1e-8 >= next; last = age; if (!restarted) return false; next = age + Interval; return true;
        }
        /// <summary>
        /// After Reset, the next valid age triggers.
        /// </summary>
        internal void Reset() { next = last = double.NegativeInfinity; }
    }
    internal static class JormHorizonInterior
    {
        internal const int VeilSegments = 96, VeilBands = 7, Streaks = 8, StreakPoints = 10, StructureRows = 33;
        internal const double StructureFirst = 45, StructurePeriod = 96, StructureDuration = 18, StructureFade = 4;
        internal const int StructureRepeats = 7;
        /// <summary>
        /// Each streak runs for 1.8 s in every 29 s, offset by id, and returns progress 0..1 while
        /// active or -1 otherwise.
        /// </summary>
        internal static double Streak(double age, int id) { double p = (age + id * 3.731) % 29; return !(p >= 0 && p < 1.8) ? -1 : p / 1.8; }
        internal static int StructureCycle(double age)
        {
            // Cycles start at 45 s, repeat every 96 s and each last 18 s, up to seven times. Age
            // 150 gives cycle 1 at local time 9, while age 170 falls past that cycle's window.
            if (double.IsNaN(age) || double.IsInfinity(age) || age < StructureFirst) return -1;
            double n = Math.Floor((age - StructureFirst) / StructurePeriod);
            if (n < 0 || n >= StructureRepeats) return -1;
            double local = age - StructureFirst - n * StructurePeriod;
            return local >= 0 && local < StructureDuration ? (int)n : -1;
        }
        internal static double Structure(double age)
        {
            int cycle = StructureCycle(age);
            if (cycle < 0) return 0;
            double local = age - StructureFirst - cycle * StructurePeriod;
            // Smoothstep fades over 4 s at each end, so the value reaches 1 only from local time 4
            // to 14.
            double in_ = Math.Max(0, Math.Min(1, local / StructureFade)), out_ = Math.Max(0, Math.Min(1, (StructureDuration - local) / StructureFade));
            return in_ * in_ * (3 - 2 * in_) * out_ * out_ * (3 - 2 * out_);
        }
        /// <summary>
        /// Zero outside radius 0.28..0.82 and peaking mid-band, multiplied by a slowly moving swirl
        /// between 0.045 and 0.275.
        /// </summary>
        internal static double Veil(double angle, double radius, double age) { double edge = Math.Sin(Math.Max(0, Math.Min(1, (radius - .28) / .54)) * Math.PI); return edge * (.045 + .23 * Math.Pow(.5 + .5 * Math.Sin(angle * 2 + radius * 11 - age * .19), 2)); }
        /// <summary>
        /// Rotates slowly with age and warps both angle and radius before mapping through Hole.
        /// </summary>
        internal static System.Numerics.Vector3 VeilPoint(double angle, double radius, double age) { return JormCelestialDesign.Hole(angle + age * .021 + .09 * Math.Sin(radius * 9 - age * .12), radius * (1 + .025 * Math.Sin(angle * 3 + age * .17))); }
        /// <summary>
        /// As phase runs from 0 to 1 the streak head moves inward from radius 0.68 to 0.16, and the
        /// tail lies outward by 0.15 per unit of tail.
        /// </summary>
        internal static System.Numerics.Vector3 StreakPoint(double phase, int id, double tail, double age) { double r = .68 - .52 * phase + tail * .15; return JormCelestialDesign.Hole(id * 2.399963 + age * .025 + (1 - r) * .6, r); }
    }
}
