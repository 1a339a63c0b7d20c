/*
 * Rules for reward bookkeeping around the serpent's death: flag bits that record what has been
 * issued, reading and writing colon-separated reward strings and pipe-separated scene strings, and
 * a ledger that accepts each player and source pair once within a short window. The parsers reset
 * every output first and reject any malformed field, so a false result leaves defaults. Flags
 * chosen by DeathRewardFlags feed HeartPending and, through HeartComplete, CanFinish.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace JormungandrWorldSerpent
{
    /// <summary>One-strike authority for an authoritative Jormungandr source.</summary>
    internal sealed class JormungandrStrikeLedger
    {
        /// <summary>
        /// Maps each player:source key to the time it was first seen, while order keeps the same
        /// keys oldest first for expiry.
        /// </summary>
        private readonly Dictionary<string, double> seen = new Dictionary<string, double>();
        private readonly Queue<(string Key, double Now)> order = new Queue<(string Key, double Now)>();

        internal bool Accept(long player, string source, double now)
        {
            // A call with no source is always accepted and never recorded.
            if (string.IsNullOrEmpty(source)) return true;
            // Before checking, entries older than 8 s are dropped, and the oldest are dropped
            // while 16384 or more are held.
            while (order.Count > 0 && (now - order.Peek().Now > 8 || order.Count >= 16384)) { var old = order.Dequeue(); seen.Remove(old.Key); }
            string key = player.ToString(CultureInfo.InvariantCulture) + ":" + source;
            // A repeat inside the window returns false and does not refresh its time.
            if (seen.ContainsKey(key)) return false;
            seen.Add(key, now); order.Enqueue((key, now)); return true;
        }
    }

    internal static class JormungandrLifecycleRules
    {
        /// <summary>
        /// Bit flags combined in one int; 16 marks that depth scales were issued.
        /// </summary>
        internal const int DepthScaleIssued = 16, HatredStormFlag = 32, HeartIssued = 64, HeartRequired = 128;
        /// <summary>
        /// A hatred death sets only the storm flag; any other death requires a heart unless the
        /// death animation is skipped.
        /// </summary>
        internal static int DeathRewardFlags(bool hatred, bool skipDeathAnimation) => hatred ? HatredStormFlag : skipDeathAnimation ? 0 : HeartRequired;
        /// <summary>
        /// 128 is pending; 192 (heart issued) and 160 (storm) are not.
        /// </summary>
        internal static bool HeartPending(int flags) => (flags & HatredStormFlag) == 0 && (flags & HeartRequired) != 0 && (flags & HeartIssued) == 0;
        internal static bool HeartComplete(int flags) => !HeartPending(flags);
        /// <summary>
        /// A remote rider counts only within 1.5 s of age and with the bone value in -6..81.
        /// </summary>
        internal static bool RiderSupported(bool alive, bool local, bool supported, double bone, double age) => alive && supported && (local || (bone >= -6 && bone <= 81 && age >= 0 && age < 1.5));
        internal static bool DanceActive(bool alive, bool claimed, bool local, bool buff, double age) => alive && claimed && buff && (local || (age >= 0 && age < 3));
        /// <summary>
        /// Clears the depth-scale bit on death, or when the dance is inactive and the grant is not
        /// within the last 3 s; e.g. 80 becomes 64.
        /// </summary>
        internal static int DanceClaimAfterState(int flags, bool active, bool died, double sinceGrant) => died || (!active && !(sinceGrant >= 0 && sinceGrant < 3)) ? flags & ~DepthScaleIssued : flags;
        internal static bool TryReward(string raw, out string token, out int issued, out int scales, out double start)
        {
            token = ""; issued = scales = 0; start = 0; if (raw == null) return false; string[] p = raw.Split(':');
            // Takes two to four parts, and the token must be a 32-digit hex GUID. issued may be
            // 0..3 with two parts, 0..239 without the 16 bit with three, and 0..255 with four.
            if (p.Length < 2 || p.Length > 4 || !Guid.TryParseExact(p[0], "N", out _) || !int.TryParse(p[1], out issued) || issued < 0 || issued > (p.Length == 4 ? 255 : p.Length == 3 ? 239 : 3) || (p.Length == 3 && (issued & DepthScaleIssued) != 0)) return false;
            if (p.Length >= 3 && (!int.TryParse(p[2], out scales) || scales < 0 || scales > 100000)) return false;
            // Start must be finite, positive and at most 1e11, parsed in invariant culture.
            if (p.Length == 4 && (!double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out start) || double.IsNaN(start) || double.IsInfinity(start) || start <= 0 || start > 1e11)) return false;
            token = p[0]; return true;
        }
        /// <summary>
        /// Always writes token:issued:scales and appends start in round-trip form only when it is
        /// positive.
        /// </summary>
        internal static string Reward(string token, int issued, int scales, double start) => token + ":" + issued.ToString(CultureInfo.InvariantCulture) + ":" + scales.ToString(CultureInfo.InvariantCulture) + (start > 0 ? ":" + start.ToString("R", CultureInfo.InvariantCulture) : "");
        /// <summary>
        /// Age since start, never below -delay; without a start it is -delay. Start 100, now 101
        /// and delay 3 give 1.
        /// </summary>
        internal static double ResumeAge(double start, double now, double delay) => start > 0 ? Math.Max(-delay, now - start) : -delay;
    }

    internal static class JormRagnarokArtRules
    {
        /// <summary>
        /// An explicit request wins; otherwise the storm flag or 50 or more scales means hatred.
        /// </summary>
        internal static bool Hatred(bool? requested, int issued, int scales) => requested ?? ((issued & JormungandrLifecycleRules.HatredStormFlag) != 0 || scales >= 50);
        internal static double Length(bool hate) => hate ? 2.15 : 1.5;
        internal static double Width(bool hate) => hate ? 3.9 : 1.5;
        internal static int Branches(bool hate) => hate ? 24 : 18;
        /// <summary>
        /// Preview and observer finish at once; otherwise depth must be done, flags non-negative
        /// and the heart complete.
        /// </summary>
        internal static bool CanFinish(bool preview, bool observer, bool depthDone, int flags, bool complete) => preview || observer || (depthDone && flags >= 0 && complete);
        /// <summary>
        /// Writes x|y|z|start|token|hate|preview, with numbers in invariant round-trip form that
        /// ReadScene parses.
        /// </summary>
        internal static string Scene(float x, float y, float z, double start, string token, bool hate, bool preview) => string.Join("|", new[] { x.ToString("R", CultureInfo.InvariantCulture), y.ToString("R", CultureInfo.InvariantCulture), z.ToString("R", CultureInfo.InvariantCulture), start.ToString("R", CultureInfo.InvariantCulture), token, hate ? "1" : "0", preview ? "1" : "0" });
        internal static bool ReadScene(string raw, out float x, out float y, out float z, out double start, out string token, out bool hate, out bool preview)
        {
            x = y = z = 0; start = 0; token = ""; hate = preview = false; string[] p = raw?.Split('|');
            // Takes five to seven parts, with a 32-digit hex GUID token at index 4; missing flags
            // read as false.
            if (p == null || p.Length < 5 || p.Length > 7 || !Guid.TryParseExact(p[4], "N", out _)) return false;
            if ((p.Length >= 6 && p[5] != "0" && p[5] != "1") || (p.Length == 7 && p[6] != "0" && p[6] != "1")) return false;
            // Coordinates must be finite with |x| and |z| up to 15000 and |y| up to 2000, and
            // start must be finite and positive.
            if (!(float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z) && double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out start) && !float.IsNaN(x) && !float.IsNaN(y) && !float.IsNaN(z) && !float.IsInfinity(x) && !float.IsInfinity(y) && !float.IsInfinity(z) && Math.Abs(x) <= 15000 && Math.Abs(z) <= 15000 && Math.Abs(y) <= 2000 && !double.IsNaN(start) && !double.IsInfinity(start) && start > 0)) return false;
            token = p[4]; hate = p.Length >= 6 && p[5] == "1"; preview = p.Length == 7 && p[6] == "1"; return true;
        }
    }
}
