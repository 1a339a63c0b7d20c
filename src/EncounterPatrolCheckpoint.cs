/*
 * Serializes a patrol course (centre x/z, radius, turn sign and start angle) together with a world
 * id, and separately a swim time and phase, as tagged segments that start with '~' inside a larger
 * state string. The TryExtract methods find the last segment with their tag and cut it out of the
 * string through ref, then parse and range-check it. The cut happens before validation, so a
 * malformed segment is removed even when false is returned. A course that passes is rebuilt
 * through OceanPatrolLoop.Make at a height derived from the sea level.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>Provider-specific patrol fields injected only into the ordinary wild-encounter record.</summary>
    internal static class EncounterPatrolCheckpoint
    {
        /// <summary>
        /// Invariant culture with "R" gives round-trippable floats with '.' decimals in any locale,
        /// so the commas used as field separators stay unambiguous.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private const string Tag = "~PATROL445=";
        private const string SwimTag = "~SWIM446=";

        /// <summary>
        /// Field order is world id, centre x, centre z, radius, sign, start angle; TryExtract reads
        /// exactly these six fields back in this order.
        /// </summary>
        internal static string Encode(OceanPatrolLoop.Course c, long world) =>
            Tag + string.Join(",", world.ToString(Inv), c.Center.x.ToString("R", Inv),
                c.Center.z.ToString("R", Inv), c.Radius.ToString("R", Inv),
                c.Sign.ToString(Inv), c.StartAngle.ToString("R", Inv));

        internal static string EncodeSwim(float seconds, float phase) =>
            SwimTag + seconds.ToString("R", Inv) + "," + phase.ToString("R", Inv);

        internal static bool TryExtractSwim(ref string state, out float seconds, out float phase)
        {
            seconds = phase = 0f;
            if (string.IsNullOrEmpty(state)) return false;
            int start = state.LastIndexOf(SwimTag, StringComparison.Ordinal);
            if (start < 0) return false;
            // A segment ends at the next '~', where another tag begins, or at the end of the
            // string; "abc~SWIM446=1.5,0.25" yields the fields "1.5" and "0.25".
            int end = state.IndexOf('~', start + SwimTag.Length); if (end < 0) end = state.Length;
            string[] p = state.Substring(start + SwimTag.Length, end - start - SwimTag.Length).Split(',');
            state = state.Remove(start, end - start);
            return p.Length == 2 && Number(p[0], out seconds) && Number(p[1], out phase)
                && seconds >= 0f && seconds <= 10000000f && phase >= 0f && phase < 1f;
        }

        /// <summary>
        /// True when the course start lies within 1 unit of position (squared distance up to 1) and
        /// its forward differs from forward by no more than about 2.6 degrees (cosine at least
        /// .999).
        /// </summary>
        internal static bool MatchesSwimRoot(OceanPatrolLoop.Course c, Vector3 position, Vector3 forward) =>
            (c.Position(0f) - position).sqrMagnitude <= 1f && Vector3.Dot(c.Forward(0f), forward.normalized) >= .999f;

        /// <summary>
        /// float.TryParse accepts "NaN" and "Infinity", so these are rejected explicitly.
        /// </summary>
        private static bool Number(string s, out float value) =>
            float.TryParse(s, NumberStyles.Float, Inv, out value) && !float.IsNaN(value) && !float.IsInfinity(value);

        internal static bool TryExtract(ref string state, long world, float sea, out OceanPatrolLoop.Course c)
        {
            c = new OceanPatrolLoop.Course();
            if (string.IsNullOrEmpty(state)) return false;
            int start = state.LastIndexOf(Tag, StringComparison.Ordinal); if (start < 0) return false;
            int end = state.IndexOf('~', start + Tag.Length); if (end < 0) end = state.Length;
            string[] p = state.Substring(start + Tag.Length, end - start - Tag.Length).Split(',');
            state = state.Remove(start, end - start);
            // A course stored for a different world id is discarded; the sign must be exactly ±1
            // and the radius must lie in 190..450.
            if (p.Length != 6 || !long.TryParse(p[0], NumberStyles.Integer, Inv, out long id) || id != world ||
                !Number(p[1], out float x) || !Number(p[2], out float z) || !Number(p[3], out float r) ||
                !int.TryParse(p[4], NumberStyles.Integer, Inv, out int sign) || (sign != -1 && sign != 1) ||
                !Number(p[5], out float phase) || r < 190f || r > 450f || Mathf.Abs(phase) > 1000000f) return false;
            // The centre height is not stored; it is always sea level minus 1.2.
            Vector3 centre = new Vector3(x, sea - 1.2f, z);
            // The outer edge plus a 55 margin must stay within 8700 of the origin: a centre 8000
            // out with r=450 gives 8505 and passes, while a centre 8300 out gives 8805 and fails.
            if (!OceanSighting.IsInsideSafeOcean(centre, 8200f) ||
                Mathf.Sqrt(x * x + z * z) + r + 55f > 8700f) return false;
            c = OceanPatrolLoop.Make(centre, r, sign, phase);
            return true;
        }
    }
}
