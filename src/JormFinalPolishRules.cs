/*
 * Timing and steering curves for water rescue and vortex events, plus a catch-up path built from
 * two radius-72 arcs joined by a straight. JormFinalPolishRules holds stateless formulas: heading
 * turns limited by arc length over 72, distance-based speed ramps, vortex cycles of a fixed life
 * plus a pause, and fade weights built on JormDiveRules.Smooth. JormRescuePath solves the shortest
 * turn-straight-turn route once, in its constructor. It is then stepped with Advance, sampled by
 * distance through At and ended by Complete. WriteMotion and ReadMotion carry its fields in one
 * fixed binary order.
 */
using System;
using System.IO;
using System.Numerics;

namespace JormungandrWorldSerpent
{
    internal static class JormFinalPolishRules
    {
        internal const double VortexLife = 45;
        internal const double SmallVortexPause = 14;
        internal const double LargeVortexPause = 25;

        internal static bool WaterEvidence(bool terrain, bool swimming,
                                           bool boat, bool rider)
        {
            return terrain || swimming || boat || rider;
        }

        internal static Vector2 TurnHeading(Vector2 forward, Vector2 toward,
                                            double speed, double seconds)
        {
            // A near-zero forward falls back to the unit Y axis so Normalize never sees a zero
            // vector; a near-zero toward keeps the current heading.
            if (forward.LengthSquared() < .0001f) forward = Vector2.UnitY;
            forward = Vector2.Normalize(forward);
            if (toward.LengthSquared() < .0001f) return forward;
            double current = Math.Atan2(forward.Y, forward.X);
            double target = Math.Atan2(toward.Y, toward.X);
            // Atan2 of the sine and cosine wraps the signed difference into -π..π, so the turn
            // always goes the shorter way round.
            double difference = Math.Atan2(Math.Sin(target - current),
                Math.Cos(target - current));
            // The largest turn in radians is the distance covered over 72, the rescue path's arc
            // radius. Speed 9 for 0.5 seconds allows 0.0625; negative speed or time allows none.
            double maximum = Math.Max(0d, speed) * Math.Max(0d, seconds) / 72d;
            current += Math.Max(-maximum, Math.Min(maximum, difference));
            return new Vector2((float)Math.Cos(current), (float)Math.Sin(current));
        }

        internal static double RescueSpeed(double distance)
        {
            const double ceiling = 19, floor = 3.5;
            const double interval = LargeVortexPause;
            const double contest = 125;
            // Linear from 3.5 at distance 25 to 19 at distance 150; distance 87.5 gives 11.25.
            return floor + (ceiling - floor) *
                Math.Max(0d, Math.Min(1d, (distance - interval) / contest));
        }

        internal static double VortexEnvelope(double elapsed)
        {
            // Zero for NaN or outside the 45-second life; inside it, the Smooth inputs span the
            // first 4 and the last 6 seconds.
            if (double.IsNaN(elapsed) || elapsed < 0 || elapsed >= VortexLife) {
                return 0;
            }
            return JormDiveRules.Smooth(elapsed / 4) *
                (1 - JormDiveRules.Smooth((elapsed - 39) / 6));
        }

        internal static int VortexCycle(double age, double starts, bool major)
        {
            // The period is 45 plus 25 (major) or 14 (minor) seconds. Age 100 from starts 10 gives
            // 90/70, cycle 1 for a major vortex; before starts the result is -1.
            return age < starts ? -1 : (int)Math.Floor((age - starts) /
                (VortexLife + (major ? LargeVortexPause : SmallVortexPause)));
        }

        internal static double HiddenLead(double distance)
        {
            // Distance over 70, clamped to 1.5..7; distance 210 gives 3.
            return Math.Max(1.5, Math.Min(7, distance / 70));
        }

        internal static double HiddenWeight(double elapsed, double lead,
            double returning, double returnDuration = 2)
        {
            // A negative returning means no return is under way, leaving only the fade-in factor;
            // the .01 floors stop a zero lead or duration from dividing by zero.
            return JormDiveRules.Smooth(elapsed / Math.Max(.01, lead)) *
                (returning < 0 ? 1 :
                 1 - JormDiveRules.Smooth(returning / Math.Max(.01, returnDuration)));
        }

        internal static double MissingCarrierSpeed(double along, double speed)
        {
            // Speed is capped at 55 before along is subtracted, and the result never goes below
            // zero.
            return Math.Max(0, Math.Min(55, speed) - along);
        }
    }

    /// <summary>
    /// Route of turn, straight, turn on radius-72 circles, then a straight pass of 200 or 0. t and
    /// q are arc angles in radians and p is the straight in radius units, so Length multiplies
    /// their sum by 72.
    /// </summary>
    internal sealed class JormRescuePath
    {
        private const double Radius = 72;
        private const int LeftTurn = 1, RightTurn = -1;
        private readonly Vector2 start;
        private readonly double initial;
        private readonly double t, p, q;
        private readonly int first, last;
        private readonly double straightPass;

        internal double Length { get { return Radius * (t + p + q) + straightPass; } }

        private static double Mod(double x)
        {
            // C# % keeps the sign of x, so negative results are shifted into [0, 2π).
            double a = x % (2 * Math.PI);
            return a < 0 ? a + 2 * Math.PI : a;
        }

        internal JormRescuePath(Vector2 at, Vector2 heading, Vector2 swimmer,
                                Vector2? exactHeading = null,
                                Func<JormRescuePath, bool> accept = null)
        {
            start = at;
            initial = Math.Atan2(heading.Y, heading.X);
            Vector2 direction = swimmer - at;
            if (direction.LengthSquared() < .001f) {
                direction = heading;
            }
            direction = Vector2.Normalize(direction);
            Vector2 side = new Vector2(-direction.Y, direction.X);
            // The default goal lies 100 units short of the swimmer on the approach line and 18
            // units to its left, followed by a 200-unit straight pass. An exact heading aims at
            // the swimmer itself with that heading and no pass.
            Vector2 target = swimmer - direction * 100f + side * 18f;
            straightPass = 200;
            if (exactHeading.HasValue) {
                target = swimmer;
                direction = Vector2.Normalize(exactHeading.Value);
                straightPass = 0;
            }
            // Scaling by the radius turns both circles into unit circles for the Dubins formulas
            // below; alpha and beta are the start and goal headings measured from the bearing to
            // the goal.
            var scaled = (target - at) / (float)Radius;
            double distance = scaled.Length();
            double bearing = Math.Atan2(scaled.Y, scaled.X);
            double alpha = Mod(initial - bearing);
            double beta = Mod(Math.Atan2(direction.Y, direction.X) - bearing);
            double sa = Math.Sin(alpha), sb = Math.Sin(beta);
            double ca = Math.Cos(alpha), cb = Math.Cos(beta);
            double cab = Math.Cos(alpha - beta);

            double best = double.PositiveInfinity, bt = 0, bp = 0, bq = 0;
            int bf = LeftTurn, bl = LeftTurn;
            // Rejects a negative or NaN straight and wraps both arcs into [0, 2π). It keeps a
            // family only if it is shorter than the best so far and accept, when given, approves a
            // trial path with the same start, heading and pass.
            void Candidate(int f, int l, double x, double length, double z)
            {
                if (length < 0 || double.IsNaN(length)) {
                    return;
                }
                x = Mod(x);
                z = Mod(z);
                double d = x + length + z;
                if (d >= best) {
                    return;
                }
                if (accept != null && !accept(new JormRescuePath(start,
                        initial, x, length, z, f, l, straightPass))) {
                    return;
                }
                best = d;
                bt = x;
                bp = length;
                bq = z;
                bf = f;
                bl = l;
            }

            double da = 2 + distance * distance - 2 * cab +
                2 * distance * (sa - sb);
            // Left-straight-left. The tiny negative tolerance and the clamp inside Sqrt absorb
            // rounding when the squared length is about zero.
            if (da >= -1e-9) {
                Candidate(LeftTurn, LeftTurn, -alpha +
                          Math.Atan2(cb - ca, distance + sa - sb),
                    Math.Sqrt(Math.Max(0, da)), beta -
                          Math.Atan2(cb - ca, distance + sa - sb));
            }
            double db = 2 + distance * distance - 2 * cab +
                2 * distance * (-sa + sb);
            if (db >= -1e-9) {
                Candidate(RightTurn, RightTurn, alpha -
                          Math.Atan2(ca - cb, distance - sa + sb),
                    Math.Sqrt(Math.Max(0, db)), -beta +
                          Math.Atan2(ca - cb, distance - sa + sb));
            }
            double lr = -2 + distance * distance + 2 * cab +
                2 * distance * (sa + sb);
            // A negative squared length means this mixed-turn family has no tangent line, so it is
            // skipped.
            if (lr >= 0) {
                double length = Math.Sqrt(lr);
                Candidate(LeftTurn, RightTurn,
                    -alpha + Math.Atan2(-ca - cb, distance + sa + sb) -
                    Math.Atan2(-2, length), length,
                    -beta + Math.Atan2(-ca - cb, distance + sa + sb) -
                    Math.Atan2(-2, length));
            }
            double rl = distance * distance - 2 + 2 * cab -
                2 * distance * (sa + sb);
            if (rl >= 0) {
                double length = Math.Sqrt(rl);
                Candidate(RightTurn, LeftTurn,
                    alpha - Math.Atan2(ca + cb, distance - sa - sb) +
                    Math.Atan2(2, length), length,
                    beta - Math.Atan2(ca + cb, distance - sa - sb) +
                    Math.Atan2(2, length));
            }
            if (double.IsInfinity(best)) {
                // Reached when every family is impossible or is refused by accept.
                throw new ArgumentException("No finite catch-up route");
            }
            t = bt;
            p = bp;
            q = bq;
            first = bf;
            last = bl;
        }

        private JormRescuePath(Vector2 at, double angle, double a, double b,
                               double c, int f, int l, double pass)
        {
            start = at;
            initial = angle;
            t = a;
            p = b;
            q = c;
            first = f;
            last = l;
            straightPass = pass;
        }

        /// <summary>
        /// Field order and types must match ReadMotion.
        /// </summary>
        internal void WriteMotion(BinaryWriter w)
        {
            w.Write(start.X);
            w.Write(start.Y);
            w.Write(initial);
            w.Write(t);
            w.Write(p);
            w.Write(q);
            w.Write(first);
            w.Write(last);
            w.Write(straightPass);
        }

        internal static JormRescuePath ReadMotion(BinaryReader r)
        {
            float x = r.ReadSingle(), y = r.ReadSingle();
            double a = r.ReadDouble(), t = r.ReadDouble();
            double p = r.ReadDouble(), q = r.ReadDouble();
            int f = r.ReadInt32(), l = r.ReadInt32();
            double pass = r.ReadDouble();
            bool Range(double v, double lo, double hi)
            {
                return !double.IsNaN(v) && !double.IsInfinity(v) && v >= lo && v <= hi;
            }
            // Accepts only coordinates within ±15000, a heading within ±π, arcs within [0, 2π], a
            // straight of at most 100 radii, turn codes ±1 and a pass of exactly 0 or 200.
            if (!Range(x, -15000, 15000) || !Range(y, -15000, 15000) ||
                !Range(a, -Math.PI, Math.PI) ||
                !Range(t, 0, 2 * Math.PI) || !Range(p, 0, 100) ||
                !Range(q, 0, 2 * Math.PI) ||
                f != LeftTurn && f != RightTurn ||
                l != LeftTurn && l != RightTurn ||
                pass != 0 && pass != 200) {
                throw new InvalidDataException("motion rescue path");
            }
            return new JormRescuePath(new Vector2(x, y), a, t, p, q, f, l, pass);
        }

        internal double Advance(double distance, double step)
        {
            // Negative inputs count as zero and the sum stops at Length, so repeated steps land
            // exactly where Complete returns true.
            return Math.Min(Length, Math.Max(0, distance) + Math.Max(0, step));
        }

        internal bool Complete(double distance)
        {
            return distance >= Length;
        }

        internal Vector2 At(double distance, out Vector2 heading)
        {
            double remaining = Math.Max(0, Math.Min(Length, distance));
            double angle = initial, x = start.X, y = start.Y;
            void Advance(double maximum, int turn)
            {
                // Each segment takes up to its own length from what remains, so segments past the
                // requested distance move by zero.
                double length = Math.Min(remaining, maximum);
                remaining -= length;
                if (turn == 0) {
                    x += Math.Cos(angle) * length;
                    y += Math.Sin(angle) * length;
                    return;
                }
                double end = angle + turn * length / Radius;
                // Radius/turn is a signed radius, so +1 arcs counterclockwise and -1 clockwise
                // with the same closed-form step.
                x += Radius / turn * (Math.Sin(end) - Math.Sin(angle));
                y += Radius / turn * (-Math.Cos(end) + Math.Cos(angle));
                angle = end;
            }
            Advance(t * Radius, first);
            Advance(p * Radius, 0);
            Advance(q * Radius, last);
            Advance(straightPass, 0);
            heading = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
            return new Vector2((float)x, (float)y);
        }
    }
}
