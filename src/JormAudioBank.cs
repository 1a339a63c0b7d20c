using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// One row of audio/bank.tsv. Id is the bank key. Bus "music" is streamed music, "ambient" the
    /// ambience slider, anything else effects. File lies under audio/: ".ogg" is streamed, anything
    /// else read as PCM WAV. Far above 0 makes the sound 3D and culls it beyond Far.
    /// </summary>
    internal sealed class JormAudioEntry
    {
        internal string Id, Bus, File;
        internal float Near, Far, Gain, Cooldown;
    }

    internal static class JormAudioBank
    {
        private static readonly HashSet<string> PlayerCues = new HashSet<string>(StringComparer.Ordinal)
        {
            "horn_call", "climb_start", "feed_throw", "hook_latch", "hook_reload", "hook_fire", "hook_break",
            "poison_spit", "poison_impact", "vessel_spawn", "vessel_whistle"
        };

        /// <summary>
        /// Reads tab-separated rows "key bus file near far gain cooldown"; blank lines and lines
        /// starting with # are skipped. A malformed row throws InvalidDataException, naming its
        /// line. Files must stay inside the audio folder, and the numbers must be finite and not
        /// negative.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, JormAudioEntry>> Parse(string text)
        {
            var entries = new List<KeyValuePair<string, JormAudioEntry>>();
            string[] lines = (text ?? "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                string[] cells = line.Split('\t');
                float near = 0f, far = 0f, gain = 0f, cooldown = 0f;
                if (cells.Length != 7 || !Key(cells[0]) || cells[1].Trim().Length == 0 || !RelativeFile(cells[2].Trim())
                    || !Number(cells[3], out near) || !Number(cells[4], out far) || !Number(cells[5], out gain) || !Number(cells[6], out cooldown)
                    || near < 0f || far < 0f || gain < 0f || cooldown < 0f)
                    throw new InvalidDataException("bank.tsv line " + (i + 1) + " is malformed");
                string id = cells[0].Trim();
                entries.Add(new KeyValuePair<string, JormAudioEntry>(id, new JormAudioEntry
                { Id = id, Bus = cells[1].Trim(), File = cells[2].Trim(), Near = near, Far = far, Gain = gain, Cooldown = cooldown }));
            }
            return entries;
        }

        private static bool Key(string raw)
        {
            string key = raw.Trim();
            if (key.Length == 0) return false;
            foreach (char c in key) if (char.IsWhiteSpace(c) || c == '|') return false;
            return true;
        }

        private static bool RelativeFile(string file)
        {
            if (file.Length == 0 || Path.IsPathRooted(file) || file.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            foreach (string part in file.Split('/', '\\')) if (part == "..") return false;
            return true;
        }

        /// <summary>
        /// Decodes a RIFF/WAVE file of PCM 8, 16, 24 or 32 bit, or 32-bit float, into interleaved
        /// samples in -1..1. Anything else throws InvalidDataException.
        /// </summary>
        internal static (float[] samples, int channels, int rate) Wave(byte[] data)
        {
            if (data == null || data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                throw new InvalidDataException("not a RIFF/WAVE file");
            int format = 0, channels = 0, rate = 0, bits = 0, offset = 12;
            while (offset + 8 <= data.Length)
            {
                string id = Encoding.ASCII.GetString(data, offset, 4);
                int size = BitConverter.ToInt32(data, offset + 4), body = offset + 8;
                if (size < 0 || body + size > data.Length) throw new InvalidDataException("truncated chunk " + id);
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(data, body); channels = BitConverter.ToUInt16(data, body + 2);
                    rate = BitConverter.ToInt32(data, body + 4); bits = BitConverter.ToUInt16(data, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE names the real format in its sub-format GUID.
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(data, body + 24);
                }
                else if (id == "data")
                {
                    if (channels <= 0 || rate <= 0) throw new InvalidDataException("data before fmt");
                    bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32), real = format == 3 && bits == 32;
                    if (!pcm && !real) throw new InvalidDataException("unsupported WAV format " + format + "/" + bits);
                    int width = bits / 8, count = size / width / channels * channels;
                    if (count == 0) throw new InvalidDataException("no samples");
                    var samples = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        int at = body + i * width;
                        samples[i] = real ? BitConverter.ToSingle(data, at)
                            : bits == 8 ? (data[at] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(data, at) / 32768f
                            : bits == 24 ? ((data[at] | data[at + 1] << 8 | (sbyte)data[at + 2] << 16)) / 8388608f
                            : BitConverter.ToInt32(data, at) / 2147483648f;
                    }
                    return (samples, channels, rate);
                }
                offset = body + size + (size & 1);
            }
            throw new InvalidDataException("no data chunk");
        }

        /// <summary>The static GetAudioClip(string uri, AudioType type) of UnityWebRequestMultimedia.</summary>
        internal static MethodInfo Decoder(Type multimedia, Type audioType)
        {
            return multimedia.GetMethod("GetAudioClip", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), audioType }, null)
                ?? throw new MissingMethodException(multimedia.FullName, "GetAudioClip");
        }

        /// <summary>The cues a player may trigger on other machines.</summary>
        internal static bool PlayerCue(string key) { return key != null && PlayerCues.Contains(key); }

        internal static bool Number(string raw, out float value)
        {
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>Reads "x|y|z|gain|pitch", the form of JormungandrStormHorn.Point.</summary>
        internal static bool Point(string raw, out float x, out float y, out float z, out float gain, out float pitch)
        {
            x = y = z = gain = pitch = 0f;
            string[] parts = raw?.Split('|');
            return parts != null && parts.Length == 5 && Number(parts[0], out x) && Number(parts[1], out y) && Number(parts[2], out z)
                && Number(parts[3], out gain) && Number(parts[4], out pitch);
        }
    }

    internal static class JormAudioPolicy
    {
        /// <summary>
        /// The storm plays music_ragnarok for its first 120 s, music_ragnarok_pressure until 420 s
        /// and music_ragnarok_dread after; before it starts there is none. Outside a storm the
        /// boss track plays only while the boss is aggro: music_boss, or music_boss_alt when the
        /// alternate track is chosen.
        /// </summary>
        internal static string Music(bool ragnarok, float age, bool aggro, bool alternate)
        {
            if (ragnarok) return age < 0f ? null : age < 120f ? "music_ragnarok" : age < 420f ? "music_ragnarok_pressure" : "music_ragnarok_dread";
            return aggro ? (alternate ? "music_boss_alt" : "music_boss") : null;
        }

        /// <summary>
        /// True on the first tick at or after the storm's start: age has crossed 0 from a negative
        /// previous age (-1000 before any storm), or a new storm is seen within its first 5 s.
        /// </summary>
        internal static bool Intro(float age, float previousAge, bool newStorm)
        {
            return age >= 0f && age < 5f && (previousAge < 0f || newStorm);
        }

        /// <summary>
        /// The sound of an action when it turns active: bites snap, slams slam, tail-only actions
        /// crack, and other body, head or tail actions strike the water. Test actions and actions
        /// without a body part have none ("").
        /// </summary>
        internal static string Impact(string actionId, int resources)
        {
            if (string.IsNullOrEmpty(actionId) || actionId.StartsWith("Test_", StringComparison.Ordinal)) return "";
            string id = actionId.ToLowerInvariant();
            if (id.Contains("biss") || id.Contains("bite") || id.Contains("schnapp")) return "bite_snap";
            if (id.Contains("slam")) return "body_slam";
            if (resources == (int)JormBodyResource.Tail) return "tail_crack";
            return (resources & (int)JormBodyResource.WholeBody) != 0 ? "water_strike" : "";
        }
    }
}
