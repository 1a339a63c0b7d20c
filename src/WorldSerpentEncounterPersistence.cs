/*
 * Turns an EncounterSnapshot into "JORM4|pos|forward|health|maximum|aggro|brain|checksum" and
 * decodes that format as well as the shorter JORM1 to JORM3 layouts. The saved state is kept in
 * three files: a primary, a .bak and a .tmp. SaveAtomic writes the .tmp first and then swaps it
 * into the primary, keeping the previous copy as .bak. TryRead tries primary, .bak and .tmp in
 * that order and returns the first one that decodes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Health must be above zero and no more than Maximum; Maximum stays 0 when decoded from JORM1
    /// or JORM2.
    /// </summary>
    internal sealed class EncounterSnapshot
    {
        public Vector3 Position, Forward;
        public float Health, Maximum;
        public bool Aggro; public string BrainState;
    }

    /// <summary>Bounded save-only state for one wild serpent that is currently away from its sea route.</summary>
    internal static class EncounterPersistence
    {
        private static readonly CultureInfo I = CultureInfo.InvariantCulture;

        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
        /// <summary>
        /// 32-bit FNV-1a over the UTF-8 bytes, printed as 8 hex digits; unchecked lets the multiply
        /// wrap.
        /// </summary>
        private static string HexChecksum(string value)
        {
            unchecked
            {
                uint h = 2166136261; byte[] data = Encoding.UTF8.GetBytes(value);
                for (int i = 0; i < data.Length; i++) { h ^= data[i]; h *= 16777619; }
                return h.ToString("X8", I);
            }
        }
        private static string F(float x) => x.ToString("R", I);

        /// <summary>
        /// Throws instead of producing a record that TryDecode would reject: finite values, 0 &lt;
        /// health &lt;= maximum, non-zero forward.
        /// </summary>
        public static string Encode(EncounterSnapshot s)
        {
            if (s == null || !Finite(s.Health) || !Finite(s.Maximum) || s.Health <= 0f || s.Maximum < s.Health ||
                !Finite(s.Position.x) || !Finite(s.Position.y) || !Finite(s.Position.z) ||
                !Finite(s.Forward.x) || !Finite(s.Forward.y) || !Finite(s.Forward.z) ||
                s.Forward.sqrMagnitude < .001f)
                throw new ArgumentException("Invalid encounter snapshot");
            // Base64 keeps any '|' in the brain state from splitting fields; null is stored as
            // empty.
            string brain = Convert.ToBase64String(Encoding.UTF8.GetBytes(s.BrainState ?? ""));
            string prefix = string.Join("|", "JORM4", F(s.Position.x), F(s.Position.y), F(s.Position.z),
                F(s.Forward.x), F(s.Forward.y), F(s.Forward.z), F(s.Health), F(s.Maximum), s.Aggro ? "1" : "0", brain);
            // The checksum covers everything before the final '|'.
            return prefix + "|" + HexChecksum(prefix);
        }

        public static bool TryDecode(string raw, out EncounterSnapshot result)
        {
            result = null;
            if (string.IsNullOrEmpty(raw) || raw.Length > 65536) return false;
            // The format is identified by tag and field count: JORM1 has 8 fields, JORM2 9, JORM3
            // 10, JORM4 12.
            string[] p = raw.Trim().Split('|'); bool legacy = p.Length == 8 && p[0] == "JORM1", elite = p.Length == 9 && p[0] == "JORM2", wild = p.Length == 10 && p[0] == "JORM3", world = p.Length == 12 && p[0] == "JORM4";
            if (!legacy && !elite && !wild && !world) return false;
            if (world)
            {
                int cut = raw.LastIndexOf('|');
                if (cut < 0 || !string.Equals(HexChecksum(raw.Substring(0, cut)), p[11], StringComparison.OrdinalIgnoreCase)) return false;
            }
            // The aggro flag is field 8 in JORM2 and field 9 in JORM3/JORM4, and it must be
            // exactly "0" or "1"; JORM1 has no flag and decodes as not aggro.
            if ((elite && p[8] != "0" && p[8] != "1") || ((wild || world) && p[9] != "0" && p[9] != "1")) return false;
            // Fields 1..7 (position, forward, health) are common to every version.
            float[] x = new float[7];
            for (int i = 0; i < x.Length; i++)
                if (!float.TryParse(p[i + 1], NumberStyles.Float, I, out x[i]) || !Finite(x[i])) return false;
            if (x[6] <= 0f) return false;
            Vector3 f = new Vector3(x[3], x[4], x[5]);
            if (f.sqrMagnitude < .001f) return false;
            float maximum = 0f;
            if (wild || world)
            {
                if (!float.TryParse(p[8], NumberStyles.Float, I, out maximum) || !Finite(maximum)
                    || maximum <= 0f || maximum < x[6]) return false;
            }
            string brain = "";
            if (world)
            {
                // Decoded brain data over 32768 bytes, or invalid Base64, rejects the record.
                try { byte[] raw_brain = Convert.FromBase64String(p[10]); if (raw_brain.Length > 32768) return false; brain = Encoding.UTF8.GetString(raw_brain); }
                catch (FormatException) { return false; }
            }
            result = new EncounterSnapshot
            {
                Position = new Vector3(x[0], x[1], x[2]), Forward = f.normalized,
                Health = x[6], Maximum = maximum, Aggro = elite ? p[8] == "1"
                    : ((wild || world) && p[9] == "1"), BrainState = brain
            };
            return true;
        }

        /// <summary>
        /// Unreadable, locked or undecodable candidates fall through to the next one; origin names
        /// the file that was used.
        /// </summary>
        public static bool TryRead(string path, out EncounterSnapshot result, out string origin)
        {
            result = null; origin = null;
            if (string.IsNullOrEmpty(path)) return false;
            foreach (string candidate in new[] { path, path + ".bak", path + ".tmp" })
            {
                try
                {
                    if (File.Exists(candidate) && TryDecode(File.ReadAllText(candidate), out result)) { origin = candidate; return true; }
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            return false;
        }

        /// <summary>Writes tmp, then preserves the previous valid copy in .bak without deleting the primary first.</summary>
        public static void SaveAtomic(string path, EncounterSnapshot snapshot)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("Missing save path");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp", bak = path + ".bak";
            // Encode throws before any file is written if the snapshot is invalid.
            File.WriteAllText(tmp, Encode(snapshot));
            // With no primary yet, the tmp file simply becomes it.
            if (!File.Exists(path)) { File.Move(tmp, path); return; }
            // File.Replace moves tmp into place and keeps the old primary as .bak; where it is
            // unsupported, copies give the same result.
            try { File.Replace(tmp, path, bak); }
            catch (PlatformNotSupportedException) { File.Copy(path, bak, true); File.Copy(tmp, path, true); File.Delete(tmp); }
        }

        public static void DeleteAll(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            foreach (string item in new[] { "", ".tmp", ".bak" })
                if (File.Exists(path + item)) File.Delete(path + item);
        }
    }
}
