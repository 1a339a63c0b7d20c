/*
 * Holds small rule helpers for the serpent fight: per-mode incoming and outgoing damage factors
 * and scale counts, an attack-tier clamp under hatred, a check that returns a German refusal
 * message or null, and a filter that picks plain body-skin materials by renderer and material
 * name. It also holds a clock that advances by elapsed real time multiplied by a rate.
 */
#nullable disable
using System;

namespace JormungandrWorldSerpent
{
    internal static class JormungandrSecretRules
    {
        internal const string DepthScale = "Jormungandr_Tiefenschuppe";
        internal const string StormHorn = "Jormungandr_Sturmhorn";
        internal const int MeltSeconds = 60;
        internal const float HatredTempo = 1.75f;

        /// <summary>
        /// Without hatred the tier is the phase itself; with hatred it is raised to at least 5, so
        /// phase 2 gives 5 and phase 7 stays 7.
        /// </summary>
        internal static int AttackTier(int phase, bool hatred)
        {
            if (!hatred) return phase;
            return Math.Max(5, phase);
        }

        internal static float Incoming(int mode)
        {
            // Any mode other than 1, 2 or 3, including 0 and negatives, falls back to a neutral
            // factor of 1 here and in Outgoing, and to 20 in Scales.
            switch (mode) { case 3: return .63f; case 2: return .75f; case 1: return 1.25f; default: return 1; }
        }

        internal static float Outgoing(int mode)
        {
            switch (mode) { case 3: return 1.5f; case 2: return 1.25f; case 1: return .75f; default: return 1; }
        }

        internal static int Scales(int mode)
        {
            switch (mode) { case 3: return 50; case 2: return 30; case 1: return 10; default: return 20; }
        }

        /// <summary>
        /// The checks run in order and the first one that fails decides the message; null means
        /// every check passed.
        /// </summary>
        internal static string HatredFailure(bool alive, bool inArena, bool engaged, bool locked, bool hatred)
        {
            if (!alive) return "Kein lebender Jörmungandr in Rufweite.";
            if (!inArena) return "Du bist außerhalb von Jörmungandrs Aktionsradius.";
            if (hatred) return "Der Hass des Meeres ist bereits erwacht.";
            if (engaged || locked) return "Der Ruf muss vor Kampfbeginn erklingen.";
            return null;
        }

        internal static bool NormalSkinMaterial(string renderer, string material)
        {
            if (string.IsNullOrEmpty(renderer) || string.IsNullOrEmpty(material) || !material.StartsWith("JOR_v30_", StringComparison.Ordinal)) return false;
            if (renderer.Contains("_EYE_") || renderer.Contains("HORN_") || renderer.Contains("TEETH_") || renderer.Contains("Spikes_") || renderer.Contains("_Spike_") || renderer.Contains("Rune_") || renderer.Contains("TONGUE_")) return false;
            // Substring(8) skips the eight-character prefix, so JOR_v30_40_60_80 splits into 40,
            // 60 and 80 and passes, because 20 < 40 ≤ 100 and 40 ≤ 60 ≤ 80.
            string[] v = material.Substring(8).Split('_');
            return v.Length == 3 && int.TryParse(v[0], out int r) && int.TryParse(v[1], out int b) && int.TryParse(v[2], out int g) && r <= 100 && r > 20 && b >= r && g >= b;
        }
    }

    internal sealed class JormCombatTimeline
    {
        double now;
        double last = double.NaN;
        internal double Advance(double real, double rate)
        {
            // The first call only anchors the clock at the given real time. Later calls add the
            // elapsed time times the rate, and a backwards jump adds nothing: with last 10, real
            // 12 and rate 1.75, the clock gains 3.5.
            if (double.IsNaN(last)) now = real; else now += Math.Max(0, real - last) * rate;
            last = real;
            return now;
        }
    }
}
