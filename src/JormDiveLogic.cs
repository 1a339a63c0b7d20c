/*
 * Computes a serpent's dive presentation: timing, terrain and correction rules, a circular route
 * with a submerged lead-in and a leap curve that can be aimed at a target, and a solver that poses
 * an 82-point body. JormDivePlan samples Bezier curves into arc-length tables, and At reads a
 * position from them by distance. JormungandrDiveMotion builds goal positions from a caller's
 * 82-point basis pose, through skills, route trailing or blending, and every pose method ends in
 * Fit. Fit keeps the basis segment lengths, limits bends and derives rotations. Points, Rotations,
 * Jaw and the scratch arrays are overwritten by each call.
 */
namespace JormungandrWorldSerpent;

using System;
using System.Numerics;

/// <summary>A terrain sample: whether it is available, whether it is ocean, and its water depth.</summary>
internal struct JormDiveTerrainSample
{
    internal bool Available;
    internal bool Ocean;
    internal double Depth;

    internal JormDiveTerrainSample(bool available, bool ocean, double depth)
    {
        Available = available;
        Ocean = ocean;
        Depth = depth;
    }
}

/// <summary>A rotation about a pivot plus a translation, applied to points only when set.</summary>
internal struct JormDiveShift
{
    internal Vector3 Pivot;
    internal Vector3 Delta;
    internal Quaternion Rotation;
    internal double RouteOffset;
    internal double MaximumDisplacement;
    /// <summary>
    /// Transform checks this flag first; while it is false every point passes through unchanged and
    /// the other fields have no effect.
    /// </summary>
    internal bool Applied;

    internal Vector3 Transform(Vector3 point)
    {
        // The offset from Pivot is rotated, put back at Pivot and moved by Delta; with an identity
        // Rotation, point (3,0,0) and Delta (0,0,5) give (3,0,5).
        return Applied ? Pivot + Delta + Vector3.Transform(point - Pivot, Rotation) : point;
    }
}

/// <summary>All invariant calculations for the presentation, kept free of Unity and game singletons.</summary>
internal static class JormDiveRules
{
    /// <summary>
    /// Matches Underwater's sink schedule: the tail starts sinking 8 seconds after the head and
    /// takes 6 seconds, so PrepareJump passes this value to get a fully sunk body.
    /// </summary>
    internal const double EnterSeconds = 14.0;
    internal const double HoldSeconds = 51.0;
    internal const double WarningSeconds = 4.0;
    internal const double JumpSeconds = 4.6;
    internal const double RecoverSeconds = 15.0;
    internal const double AbortSeconds = 12.0;
    internal const double SkillLeadSeconds = 1.5;
    /// <summary>
    /// Default remaining budget in CanCorrect, and also a cap on a single displacement there even
    /// when a larger budget is passed.
    /// </summary>
    internal const double CorrectionLimit = 35.0;
    internal const double HiddenMargin = 3.0;
    internal const double PlayerShiftClearance = 8.0;
    internal const double JumpBlendSeconds = 0.33;

    internal static readonly double[] SkillDurations = { 6, 7, 6, 8, 8, 7, 7, 8, 8 };
    internal static readonly double[] DemoOffsets = { 1, 9.5, 19, 27.5, 37.5 };
    internal static readonly double[] CorrectionOffsets = { 10, -10, 20, -20, 30, -30 };

    /// <summary>Jump progress from 0 to 1 over the jump duration.</summary>
    internal static double JumpProgress(double elapsed)
    {
        // Negative time gives 0, anything past 4.6 seconds gives 1, and 2.3 seconds gives 0.5.
        return Math.Max(0.0, Math.Min(1.0, elapsed / JumpSeconds));
    }

    internal static double JumpRate(double elapsed)
    {
        // The reciprocal of JumpSeconds, a per-second fraction of the path; elapsed does not
        // change it.
        return 1.0 / 4.6;
    }

    /// <summary>Distance travelled along the path: linear for 2.8 seconds, then easing out over 4.7 seconds.</summary>
    internal static double PostEntryTravel(double elapsed, double pathLength)
    {
        double hostSeconds = Math.Max(0.0, Math.Min(4.7, elapsed - 2.8));
        // The eased term h - h²/9.4 has slope 1 - h/4.7, so speed falls to zero at h = 4.7, where
        // the term adds 2.35; effective time tops out at 2.8 + 2.35 = 5.15 once elapsed reaches
        // 7.5 seconds.
        double effective = Math.Max(0.0, Math.Min(2.8, elapsed)) + hostSeconds - hostSeconds * hostSeconds / 9.4;
        // One second covers pathLength/4.6; the final distance, 5.15/4.6 or about 1.12 path
        // lengths, lies past the path end, where JormDivePlan.At continues along the circle.
        return pathLength * JumpRate(0.0) * effective;
    }

    /// <summary>Allowed only while underwater, hidden, riderless and idle, over known terrain, with a finite displacement
    /// within the remaining budget and enough player clearance.</summary>
    internal static bool CanCorrect(bool underwater, bool visible, bool rider, bool busy, double displacement,
                                    double playerClearance, bool terrain, double remaining = CorrectionLimit)
    {
        // Displacement must be finite and between 0 and the smaller of CorrectionLimit and
        // remaining: with remaining 12, a displacement of 15 fails and 10 passes; a negative or
        // non-finite budget rejects everything.
        return underwater && !visible && !rider && !busy && terrain
            && !double.IsNaN(displacement) && !double.IsInfinity(displacement)
            && displacement >= 0.0 && displacement <= Math.Min(CorrectionLimit, remaining) && remaining >= 0.0 && !double.IsNaN(remaining) && !double.IsInfinity(remaining)
            && !double.IsNaN(playerClearance) && playerClearance >= PlayerShiftClearance;
    }

    /// <summary>Uses the seed sample when the loaded one is unavailable; accepts ocean depths from 20 to the maximum.</summary>
    internal static bool TryTerrain(JormDiveTerrainSample loaded, JormDiveTerrainSample seed, double maximumDepth,
                                    out double depth, out bool usedSeed)
    {
        // An available loaded sample wins even if it is land or too shallow; the seed is used only
        // when loaded is unavailable.
        usedSeed = !loaded.Available;
        JormDiveTerrainSample sample = usedSeed ? seed : loaded;
        // depth is written before validation, so it holds the chosen sample's value even when
        // false is returned.
        depth = sample.Depth;
        return sample.Available && sample.Ocean && !double.IsNaN(depth) && !double.IsInfinity(depth) && depth >= 20.0 && depth <= maximumDepth;
    }

    internal static bool CanSkill(double holdRemaining, double duration)
    {
        // With 8.2 seconds of hold left, an 8-second skill is refused; 8.25 is enough.
        return holdRemaining >= duration + 0.25;
    }

    internal static double Smooth(double t)
    {
        // A clamped smoothstep with zero slope at both ends: Smooth(0.5) is 0.5 and Smooth(0.25)
        // is 0.15625.
        t = Math.Max(0.0, Math.Min(1.0, t));
        return t * t * (3.0 - 2.0 * t);
    }

    internal static double Pulse(double t, double a, double b, double c, double d)
    {
        // Rises over a..b and falls over c..d; b - a and d - c are divisors, so neither edge may
        // be empty. For HeadBurst's edges at t = 3 the rise is 1 and the fall factor about 0.94.
        return Smooth((t - a) / (b - a)) * (1.0 - Smooth((t - c) / (d - c)));
    }

    /// <summary>Dive depth two below the water depth, clamped between 0 and 38.</summary>
    internal static double DiveDepth(double waterDepth)
    {
        // Water depth 25 gives 23, 50 gives 38 and 1 gives 0, the same range JormDivePlan's
        // constructor accepts.
        return Math.Max(0.0, Math.Min(38.0, waterDepth - 2.0));
    }
}

/// <summary>Plan aiming and spine spacing helpers for the dive.</summary>
internal static class JormUnderwaterFreedom
{
    /// <summary>True when not aborted and every expected item has landed.</summary>
    internal static bool Complete(bool aborted, int expected, int landed)
    {
        // With zero expected items this is true at once unless aborted.
        return !aborted && landed >= expected;
    }

    internal static JormDivePlan Aim(JormDivePlan source, Vector3 target, Func<JormDivePlan, double> cost, out Vector3 shift)
    {
        JormDivePlan best = JormDivePlan.AimAt(source, target, true, 0.0, out shift);
        double best2 = double.PositiveInfinity;
        for (int i = 0; i < 12; ++i)
        {
            // Offsets alternate in 30-degree steps: 0, -30, +30, -60, +60, up to -180 at i = 11,
            // covering twelve headings.
            double offset = i == 0 ? 0.0 : ((i % 2 == 0) ? 1.0 : -1.0) * (((i + 1) / 2) * Math.PI / 6.0);
            JormDivePlan candidate = JormDivePlan.AimAt(source, target, true, offset, out Vector3 shift2);
            double value = cost(candidate);
            // A NaN cost counts as infinitely bad, so it never beats a real value.
            if (double.IsNaN(value))
            {
                value = double.PositiveInfinity;
            }
            // The first pass always replaces the pre-loop seed; strict less-than keeps the earlier
            // candidate on ties.
            if (i == 0 || value < best2)
            {
                best = candidate;
                shift = shift2;
                best2 = value;
            }
            // A cost at or below zero is good enough and ends the search.
            if (best2 <= 0.0)
            {
                break;
            }
        }
        return best;
    }

    /// <summary>Re-spaces each point along its original segment direction to match the given arc lengths.</summary>
    internal static void RestoreLengths(Vector3[] points, float[] arc)
    {
        // original walks the unmodified points, because points[i - 1] has already been moved when
        // direction is taken.
        Vector3 original = points[0];
        // Both arrays need at least 82 elements; points[0] stays in place.
        for (int i = 1; i < 82; ++i)
        {
            Vector3 old = points[i];
            Vector3 direction = old - original;
            original = old;
            if (direction.LengthSquared() < 1e-6F)
            {
                direction = -Vector3.UnitZ;
            }
            // Steps are at least 0.001, so a flat or falling arc never merges points; arc values
            // 0, 4, 9 give steps of 4 and 5.
            points[i] = points[i - 1] + Vector3.Normalize(direction) * Math.Max(0.001F, arc[i] - arc[i - 1]);
        }
    }
}

/// <summary>A dive route on a circle: a submerged lead-in and a leap curve, with exit and landing points precomputed.</summary>
internal sealed class JormDivePlan
{
    internal readonly Vector3 Center;
    internal readonly double Radius;
    internal readonly double StartAngle;
    internal readonly double Advance;
    internal readonly double Depth;
    internal readonly double BaseY;
    internal readonly int Sign;
    internal readonly Vector3 LaunchForward;
    internal readonly Vector3[] Curve = new Vector3[513];
    internal readonly double[] Arc = new double[513];
    internal readonly Vector3[] BackCurve = new Vector3[257];
    internal readonly double[] BackArc = new double[257];
    internal readonly Vector3 Exit;
    internal readonly Vector3 Landing;
    internal readonly double ExitFraction;

    internal JormDivePlan(Vector3 center, double radius, double angle, int sign, double depth, double advance = 220.0)
    {
        if (radius < 190.0 || depth < 0.0 || depth > 38.0)
        {
            throw new ArgumentException("Dive route dimensions");
        }
        Center = center;
        Radius = radius;
        StartAngle = angle;
        // Any sign except a negative one becomes +1.
        Sign = sign < 0 ? -1 : 1;
        Depth = depth;
        BaseY = center.Y;
        Advance = advance;
        Vector3 start = Route(0.0);
        Vector3 end = Route(advance);
        // start is on the circle at the center's height, so toward points straight inward; summed
        // with the unit tangent and normalised it gives a heading 45 degrees inward.
        Vector3 toward = Center - start;
        toward.Y = 0.0F;
        LaunchForward = Vector3.Normalize(Forward(0.0) + Vector3.Normalize(toward));
        // Bezier handles a third of advance long, 72.6 for 220: the leap leaves along
        // LaunchForward and arrives along the circle tangent.
        Vector3 first = start + LaunchForward * (float)(advance * 0.33);
        Vector3 second = end - Forward(advance) * (float)(advance * 0.33);

        // Submerged lead-in joining the circle route to the launch point.
        Vector3 backFirst = Route(-100.0);
        // The lead-in starts 100 back along the circle with 33-unit handles, departing along the
        // circle and arriving along LaunchForward.
        Vector3 backSecond = backFirst + Forward(-100.0) * 33.0F;
        Vector3 backEnd = start - LaunchForward * 33.0F;
        for (int i = 0; i < BackCurve.Length; ++i)
        {
            float t = i / 256.0F;
            float inv = 1.0F - t;
            // Every lead-in point is lowered by depth, so BackCurve[256] equals Curve[0] and the
            // two tables join without a jump.
            BackCurve[i] = (inv * inv * inv) * backFirst + 3.0F * inv * inv * t * backSecond
                + 3.0F * inv * t * t * backEnd + (t * t * t) * start - Vector3.UnitY * (float)depth;
            if (i > 0)
            {
                BackArc[i] = BackArc[i - 1] + Vector3.Distance(BackCurve[i], BackCurve[i - 1]);
            }
        }

        for (int i = 0; i < Curve.Length; ++i)
        {
            float t = i / 512.0F;
            float inv = 1.0F - t;
            Vector3 horizontal = inv * inv * inv * start + 3.0F * inv * inv * t * first + 3.0F * inv * t * t * second + (t * t * t) * end;
            // Height over BaseY: -depth smooths to 0, the sine term peaks at 105 at t = 0.5, and
            // the t^8 term adds a late lift. With depth 20, t = 0.5 gives about 95.1; at t = 1 all
            // terms are 0, so Landing sits at BaseY.
            horizontal.Y = (float)(BaseY
                - depth * (1.0 - JormDiveRules.Smooth(t))
                + 105.0 * Math.Pow(Math.Sin(Math.PI * t), 2.0)
                + 45.0 * Math.Pow(t, 8.0) * (1.0F - t));
            Curve[i] = horizontal;
            if (i > 0)
            {
                Arc[i] = Arc[i - 1] + Vector3.Distance(Curve[i], Curve[i - 1]);
            }
        }

        // Bisects t in 0..0.5 for where the height offset crosses zero; it is -depth at 0 and
        // positive at 0.5 for any allowed depth, and depth 0 converges to t = 0.
        double low = 0.0;
        double high = 0.5;
        for (int exit = 0; exit < 40; ++exit)
        {
            double midt = (low + high) * 0.5;
            if ((-depth * (1.0 - JormDiveRules.Smooth(midt))
                + 105.0 * Math.Pow(Math.Sin(Math.PI * midt), 2.0)
                + 45.0 * Math.Pow(midt, 8.0) * (1.0F - midt)) < 0.0)
            {
                low = midt;
            }
            else
            {
                high = midt;
            }
        }
        double exitT = (low + high) * 0.5;
        // exitT 0.1 maps to segment 51 with frac 0.2 of the 512-segment table.
        int esegment = Math.Min(511, (int)(exitT * 512.0));
        float frac = (float)(exitT * 512.0 - esegment);
        Exit = Vector3.Lerp(Curve[esegment], Curve[esegment + 1], frac);
        ExitFraction = (Arc[esegment] + frac * (Arc[esegment + 1] - Arc[esegment])) / Length;
        Landing = Curve[512];
    }

    internal double Length => Arc[512];

    internal Vector3 Route(double s)
    {
        // s becomes s / Radius radians in Sign's direction, so negative s walks backward from the
        // start.
        double angle = StartAngle + Sign * s / Radius;
        return new Vector3(Center.X + (float)(Radius * Math.Cos(angle)), (float)BaseY, Center.Z + (float)(Radius * Math.Sin(angle)));
    }

    internal Vector3 Forward(double s)
    {
        double angle = StartAngle + Sign * s / Radius;
        // Unit derivative of Route with respect to s, always horizontal.
        return new Vector3((float)(-Math.Sin(angle) * Sign), 0.0F, (float)(Math.Cos(angle) * Sign));
    }

    internal Vector3 At(double distance)
    {
        if (distance < 0.0)
        {
            // Negative distances run back from start along the lead-in; adding its total length
            // gives a position in BackArc.
            double special = distance + BackArc[256];
            if (special < 0.0)
            {
                // Past the lead-in's far end the path follows the circle at depth; at special 0
                // this equals BackCurve[0].
                return Route(special - 100.0) - Vector3.UnitY * (float)Depth;
            }
            int lo = 0;
            int hi = 256;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (BackArc[mid] < special)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            // lo and hi bracket special in BackArc, and the point interpolates between them by arc
            // length.
            return Vector3.Lerp(BackCurve[lo], BackCurve[hi], (float)((special - BackArc[lo]) / (BackArc[hi] - BackArc[lo])));
        }
        if (distance >= Length)
        {
            double beyond = distance - Length;
            Vector3 exit = Route(Advance + beyond);
            // Beyond Landing the path follows the circle and sinks toward Depth on a 30-unit
            // scale, continuous at 0 and about 63% down 30 units on.
            exit.Y -= (float)(Math.Min(Depth, 38.0) * (1.0 - Math.Exp(-beyond / 30.0)));
            return exit;
        }
        int low = 0;
        int high = 512;
        while (high - low > 1)
        {
            int mid = (low + high) / 2;
            if (Arc[mid] < distance)
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }
        return Vector3.Lerp(Curve[low], Curve[high], (float)((distance - Arc[low]) / (Arc[high] - Arc[low])));
    }

    /// <summary>
    /// Arc length from Exit to Landing.
    /// </summary>
    internal double AirArcLength => Length * (1.0 - ExitFraction);

    /// <summary>Rebuilds the plan at an angle offset and shifts it horizontally so its landing (or exit) meets the target.</summary>
    internal static JormDivePlan AimAt(JormDivePlan source, Vector3 target, bool landing, double angleOffset, out Vector3 shift)
    {
        // Turns the start angle about the unchanged center to find where the landing or exit
        // falls.
        JormDivePlan centered = new JormDivePlan(source.Center, source.Radius, source.StartAngle + angleOffset, source.Sign, source.Depth, source.Advance);
        Vector3 point = landing ? centered.Landing : centered.Exit;
        shift = new Vector3(target.X - point.X, 0.0F, target.Z - point.Z);
        // Circle and Bezier points move with the center while heights depend only on BaseY, so
        // this lands Landing or Exit exactly on the target's X and Z.
        return new JormDivePlan(centered.Center + shift, centered.Radius, centered.StartAngle, centered.Sign, centered.Depth, centered.Advance);
    }
}

/// <summary>Poses the 82-point body for the dive: underwater skills, jump preparation, following the route and blending back to swimming.</summary>
internal sealed class JormungandrDiveMotion
{
    internal readonly Vector3[] Points = new Vector3[82];
    internal readonly Quaternion[] Rotations = new Quaternion[82];
    /// <summary>
    /// Reset by every pose method; only Spit, SpitFan and RingCurrent set it.
    /// </summary>
    internal double Jaw;

    private readonly Vector3[] raw = new Vector3[82];
    private readonly Vector3[] preparation = new Vector3[82];

    internal void Underwater(Vector3[] basis, double depth, double enter, JormDiveSkill? skill, double skillTime, double yaw,
        double skillWeight = 1.0, JormDiveSkill? second = null, double secondTime = 0.0, double secondWeight = 1.0)
    {
        Jaw = 0.0;
        for (int i = 0; i < 82; ++i)
        {
            // The head starts sinking at enter 0 and the tail 8 seconds later, each over 6
            // seconds; at enter 11 point 81 is half sunk.
            double sink = JormDiveRules.Smooth((enter - 8.0 * i / 81.0) / 6.0);
            // Horizontal direction toward the head; side is horizontal and perpendicular to it.
            Vector3 tangent = basis[Math.Max(0, i - 1)] - basis[Math.Min(81, i + 1)];
            tangent.Y = 0.0F;
            tangent = Vector3.Normalize(tangent);
            Vector3 side = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, tangent));
            double up = 0.0;
            double lateral = 0.0;
            double pitch = 0.0;
            Vector3 radialOffset = Vector3.Zero;
            for (int layer = 0; layer < 2; ++layer)
            {
                JormDiveSkill? candidate = layer == 0 ? skill : second;
                if (candidate == null)
                {
                    continue;
                }
                double amount = layer == 0 ? skillWeight : secondWeight;
                double localUp = 0.0;
                double localLateral = 0.0;
                double localPitch = 0.0;
                // head fades to 0 by point 23; tail is 0 up to point 54 and 1 at point 81.
                double head = 1.0 - JormDiveRules.Smooth(i / 23.0);
                double tail = JormDiveRules.Smooth((i - 54) / 27.0);
                double localSkillTime = layer == 0 ? skillTime : secondTime;
                switch (candidate.Value)
                {
                    case JormDiveSkill.HeadBurst:
                        // Lifting by depth + 22 cancels a full sink, leaving the head 22 above its
                        // basis height at the peak.
                        localUp = (depth + 22.0) * JormDiveRules.Pulse(localSkillTime, 1.5, 2.25, 2.5, 5.8) * head;
                        break;
                    case JormDiveSkill.Spit:
                    {
                        double burst = JormDiveRules.Pulse(localSkillTime, 0.0, 2.0, 4.6, 7.0);
                        localUp = (depth + 17.0) * burst * head;
                        double bite = JormDiveRules.Pulse(localSkillTime, 2.0, 3.6, 3.6, 4.2);
                        localPitch = (-10.0 * bite + 10.0 * JormDiveRules.Pulse(localSkillTime, 3.6, 3.95, 4.1, 4.6)) * head;
                        localLateral = Math.Sin(yaw * Math.PI / 180.0) * 20.0 * burst * head;
                        Vector3 headOnly = basis[i] - basis[0];
                        headOnly.Y = 0.0F;
                        // Turns each head point's horizontal offset from basis[0] about the
                        // vertical by yaw scaled by head, weighted by burst and amount.
                        radialOffset += (Vector3.Transform(headOnly, Quaternion.CreateFromAxisAngle(Vector3.UnitY, (float)(yaw * Math.PI / 180.0 * head))) - headOnly)
                            * (float)(burst * amount);
                        // Jaw is assigned, not summed, so a later layer that sets it wins.
                        Jaw = 38.0 * bite * amount;
                        break;
                    }
                    case JormDiveSkill.SpitFan:
                    {
                        double burst = JormDiveRules.Pulse(localSkillTime, 0.25, 2.0, 3.25, 6.5);
                        double bite = JormDiveRules.Pulse(localSkillTime, 2.15, 2.72, 2.8, 3.02);
                        localUp = (depth + 19.0) * burst * head;
                        localPitch = (-5.0 * bite + 6.0 * JormDiveRules.Pulse(localSkillTime, 2.7, 2.92, 3.0, 3.22)) * head;
                        Jaw = 38.0 * bite * amount;
                        break;
                    }
                    case JormDiveSkill.RingCurrent:
                    {
                        double current = JormDiveRules.Pulse(localSkillTime, 0.28, 2.7, 3.5, 6.2);
                        localUp = (depth + 13.0) * current * head;
                        localLateral = 13.0 * current * Math.Sin(localSkillTime * 1.1) * head;
                        localPitch = 10.0 * current * head;
                        Jaw = 22.0 * current * amount;
                        break;
                    }
                    case JormDiveSkill.TailSurge:
                    {
                        double surge = JormDiveRules.Pulse(localSkillTime, 0.45, 3.0, 3.22, 6.45);
                        localUp = (depth + 17.0) * surge * tail;
                        localLateral = 22.0 * surge * tail;
                        localPitch = -13.0 * surge * tail;
                        break;
                    }
                    case JormDiveSkill.HeadCross:
                    {
                        double token = JormDiveRules.Pulse(localSkillTime, 0.35, 2.35, 4.6, 7.4);
                        localUp = (depth + 16.0) * token * head;
                        // Lateral goal swings from +18 to -18 between 2.35 and 4.45 seconds.
                        localLateral = (18.0 - 36.0 * JormDiveRules.Smooth((localSkillTime - 2.35) / 2.1)) * token * head;
                        localPitch = 9.0 * token * head;
                        break;
                    }
                    case JormDiveSkill.TailDouble:
                    {
                        double first = JormDiveRules.Pulse(localSkillTime, 0.3, 2.35, 2.6, 3.55);
                        double second2 = JormDiveRules.Pulse(localSkillTime, 2.6, 4.45, 4.85, 7.0);
                        // The pulses overlap from 2.6 to 3.55 seconds; the maximum keeps the lift
                        // from doubling.
                        localUp = (depth + 17.0) * Math.Max(first, second2) * tail;
                        localLateral = (16.0 * first - 21.0 * second2) * tail;
                        break;
                    }
                    case JormDiveSkill.TailWhip:
                        localUp = (depth + 28.0) * JormDiveRules.Pulse(localSkillTime, 0.5, 2.4, 2.8, 3.5) * tail;
                        // The sine reaches zero after 2.5 seconds and stays there.
                        localLateral = 10.0 * Math.Sin(Math.PI * Math.Min(1.0, localSkillTime / 2.5))
                            * JormDiveRules.Pulse(localSkillTime, 0.0, 0.8, 3.5, 5.8) * tail;
                        break;
                    case JormDiveSkill.TailSweeps:
                    {
                        double bells = JormDiveRules.Pulse(localSkillTime, 0.0, 1.4, 5.4, 7.0);
                        localUp = (depth + 22.0) * bells * tail;
                        // -1 until 1.4 seconds, +1 by 2.4, back to -1 by 4.0.
                        double character = localSkillTime < 2.4
                            ? -1.0 + 2.0 * JormDiveRules.Smooth((localSkillTime - 1.4) / 1.0)
                            : localSkillTime < 4.0
                                ? 1.0 - 2.0 * JormDiveRules.Smooth((localSkillTime - 2.4) / 1.6)
                                : -1.0;
                        localLateral = 40.0 * character * bells * tail;
                        break;
                    }
                }
                // radialOffset is not weighted here because Spit already weighted it.
                up += localUp * amount;
                lateral += localLateral * amount;
                pitch += localPitch * amount;
            }
            // Pitch moves a point along the tangent; Fit then restores segment lengths.
            raw[i] = basis[i] - Vector3.UnitY * (float)(depth * sink) + Vector3.UnitY * (float)up
                + side * (float)lateral + tangent * (float)pitch + radialOffset;
        }
        Fit(basis, raw);
    }

    internal void PrepareJump(Vector3[] basis, JormDivePlan plan, double progress)
    {
        // Fully sunk idle pose, copied out before Trail overwrites Points.
        Underwater(basis, plan.Depth, JormDiveRules.EnterSeconds, null, 0.0, 0.0);
        Array.Copy(Points, preparation, 82);
        Trail(basis, plan, 0.0);
        for (int i = 0; i < 82; ++i)
        {
            // progress 0 keeps the sunk pose, 1 reaches the route-aligned pose.
            preparation[i] = Vector3.Lerp(preparation[i], Points[i], (float)JormDiveRules.Smooth(progress));
        }
        Fit(basis, preparation);
    }

    internal void Trail(Vector3[] basis, JormDivePlan plan, double distance)
    {
        double cumulative = 0.0;
        for (int i = 0; i < 82; ++i)
        {
            if (i > 0)
            {
                cumulative += Vector3.Distance(basis[i], basis[i - 1]);
            }
            // Each point trails the head by its cumulative basis length, so at distance 0 the body
            // lies on the lead-in.
            raw[i] = plan.At(distance - cumulative);
        }
        Fit(basis, raw);
        Jaw = 0.0;
    }

    /// <summary>Blends from the captured pose back to the swim pose, the head leading the tail.</summary>
    internal void BlendToSwim(Vector3[] basis, Vector3[] captured, double amount)
    {
        for (int i = 0; i < 82; ++i)
        {
            // The tail lags by a quarter: point 81 starts at amount 0.25, is halfway at 0.625, and
            // all points finish at 1.
            double lag = 0.25 * i / 81.0;
            raw[i] = Vector3.Lerp(captured[i], basis[i],
                (float)JormDiveRules.Smooth((amount - lag) / (1.0 - lag)));
        }
        Fit(basis, raw);
        Jaw = 0.0;
    }

    internal void Fit(Vector3[] basis, Vector3[] goals)
    {
        // The head sits on its goal; each later point steps toward its goal by the basis segment
        // length.
        Points[0] = goals[0];
        for (int i = 1; i < 82; ++i)
        {
            Vector3 desired = goals[i] - Points[i - 1];
            if (desired.LengthSquared() < 1e-6F)
            {
                desired = basis[i] - basis[i - 1];
            }
            Vector3 direction = Vector3.Normalize(desired);
            if (i > 1)
            {
                Vector3 previous = Vector3.Normalize(Points[i - 1] - Points[i - 2]);
                float dot = Vector3.Dot(previous, direction);
                // The constants are the cosine and sine of 55 degrees, so a larger turn is rebuilt
                // as a unit direction at exactly that limit.
                if (dot < 0.57357645F)
                {
                    Vector3 side = direction - previous * dot;
                    if (side.LengthSquared() < 1e-6F)
                    {
                        // An exactly reversed direction has no side part, so one is made by
                        // crossing with Y, or X when nearly vertical.
                        side = Vector3.Cross(previous, Math.Abs(previous.Y) < 0.9F ? Vector3.UnitY : Vector3.UnitX);
                    }
                    direction = previous * 0.57357645F + Vector3.Normalize(side) * 0.81915206F;
                }
            }
            Points[i] = Points[i - 1] + direction * Vector3.Distance(basis[i], basis[i - 1]);
        }
        for (int i = 0; i < 82; ++i)
        {
            int a = Math.Max(0, i - 1);
            int b = Math.Min(81, i + 1);
            // Turns the basis tangent between neighbours onto the posed one; end points use
            // one-sided neighbours.
            Rotations[i] = FromTo(basis[a] - basis[b], Points[a] - Points[b]);
        }
    }

    private static Quaternion FromTo(Vector3 from, Vector3 to)
    {
        from = Vector3.Normalize(from);
        to = Vector3.Normalize(to);
        float dot = Vector3.Dot(from, to);
        if (dot > 0.999999F)
        {
            return Quaternion.Identity;
        }
        // Nearly opposite vectors get a half turn about an axis perpendicular to from.
        if (dot < -0.999999F)
        {
            Vector3 axis = Vector3.Cross(from, Vector3.UnitY);
            if (axis.LengthSquared() < 1e-3F)
            {
                axis = Vector3.Cross(from, Vector3.UnitX);
            }
            return Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), (float)Math.PI);
        }
        Vector3 half = Vector3.Cross(from, to);
        // Cross product and 1 + dot, normalised, give the shortest-arc rotation from from onto to.
        return Quaternion.Normalize(new Quaternion(half.X, half.Y, half.Z, 1.0F + dot));
    }
}
