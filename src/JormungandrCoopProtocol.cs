/*
 * Converts two message types, a serpent state Frame and a player Input, to and from base64
 * strings. Write runs a caller-supplied field writer into a buffer, deflates it and prefixes an
 * 8-byte header holding the raw and compressed lengths. Read reverses this with size checks at
 * every stage, then runs a caller-supplied field reader that must consume the payload exactly.
 * Field readers throw InvalidDataException on out-of-range values, and Read turns that, and any
 * other listed exception, into a null result. Each Encode and its decoder must write and read the
 * same fields in the same order.
 */
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace JormungandrWorldSerpent;

internal static class JormungandrCoopProtocol
{
    internal const int BoneCount = 82;
    internal const int MaxBytes = 100_000;

    private static string Write(Action<BinaryWriter> write)
    {
        using var raw = new MemoryStream();
        using (var writer = new BinaryWriter(raw, System.Text.Encoding.UTF8, true)) write(writer);
        // The uncompressed size is checked before deflating, so an oversized payload fails at this
        // point rather than being compressed first.
        if (raw.Length > MaxBytes) throw new InvalidDataException("Coop packet too large");
        using var compressed = new MemoryStream();
        // GetBuffer can return more bytes than were written, so the count is raw.Length. The
        // DeflateStream must be disposed before compressed.Length is read, because disposal writes
        // out the final compressed block.
        using (var packed = new DeflateStream(compressed, CompressionLevel.Fastest, true)) packed.Write(raw.GetBuffer(), 0, (int)raw.Length);
        using var wire = new MemoryStream();
        using (var writer = new BinaryWriter(wire, System.Text.Encoding.UTF8, true))
        {
            // Two little-endian Int32 lengths form the 8-byte header that Read checks: the
            // uncompressed size, then the compressed byte count that follows.
            writer.Write((int)raw.Length); writer.Write((int)compressed.Length); writer.Write(compressed.GetBuffer(), 0, (int)compressed.Length);
        }
        if (wire.Length > MaxBytes) throw new InvalidDataException("Coop wire packet too large");
        return Convert.ToBase64String(wire.ToArray());
    }

    private static T Read<T>(string raw, Func<BinaryReader, T> read) where T : class
    {
        // Base64 of at most 100,000 bytes is about 133,336 characters, so rejecting strings over
        // 200,000 characters drops oversized input before any decoding.
        if (string.IsNullOrEmpty(raw) || raw.Length > MaxBytes * 2) return null;
        try
        {
            byte[] packed = Convert.FromBase64String(raw);
            // Fewer than 8 bytes cannot hold the two header lengths.
            if (packed.Length > MaxBytes || packed.Length < 8) return null;
            using var source = new MemoryStream(packed, false);
            using var header = new BinaryReader(source, System.Text.Encoding.UTF8, true);
            int size = header.ReadInt32(), payload = header.ReadInt32();
            // The size must be at least 4 because every payload starts with a 4-byte marker int.
            // The payload count must match the bytes after the header exactly. For example, 120
            // decoded bytes require payload == 112.
            if (size < 4 || size > MaxBytes || payload < 1 || payload != packed.Length - 8) return null;
            using var plain = new MemoryStream();
            using (var deflate = new DeflateStream(source, CompressionMode.Decompress, true))
            {
                // Decompression runs in 4 KB chunks and stops as soon as the output would pass the
                // declared size, so memory stays bounded even if the deflate data expands further.
                var chunk = new byte[4096]; int n;
                while ((n = deflate.Read(chunk, 0, chunk.Length)) > 0)
                {
                    if (plain.Length + n > size) return null;
                    plain.Write(chunk, 0, n);
                }
            }
            // A stream that decompresses to fewer bytes than declared is also rejected.
            if (plain.Length != size) return null;
            plain.Position = 0;
            using var reader = new BinaryReader(plain, System.Text.Encoding.UTF8);
            // A truncated payload makes BinaryReader throw EndOfStreamException, which is an
            // IOException and is caught below like the validation errors.
            var value = read(reader);
            // Leftover unread bytes mean the layout did not match the reader, so the whole packet
            // is discarded instead of returning a partly read value.
            return plain.Position == plain.Length ? value : null;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or FormatException or ArgumentException or OverflowException) { return null; }
    }

    /// <summary>
    /// Vectors are stored as three raw floats, 12 bytes, in x, y, z order.
    /// </summary>
    private static void Vector(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    private static Vector3 Vector(BinaryReader r)
    {
        var v = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        // NaN and infinity are rejected, along with any coordinate outside ±15000 horizontally or
        // ±2000 vertically. The exception aborts the whole packet through Read.
        if (!Finite(v.x) || !Finite(v.y) || !Finite(v.z) || Math.Abs(v.x) > 15000f || Math.Abs(v.z) > 15000f || Math.Abs(v.y) > 2000f) throw new InvalidDataException("Invalid coop vector");
        return v;
    }
    private static void Rotation(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
    private static Quaternion Rotation(BinaryReader r)
    {
        var q = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        // The squared length must lie between 0.5 and 1.5. For example, identity (0,0,0,1) gives 1
        // and passes, while an all-zero quaternion gives 0 and fails. Accepted values are returned
        // normalized.
        float m = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        if (!Finite(m) || m < 0.5f || m > 1.5f) throw new InvalidDataException("Invalid coop rotation");
        return q.normalized;
    }
    private static bool Finite(float x) => !float.IsNaN(x) && !float.IsInfinity(x);
    /// <summary>
    /// ReadString reads a length-prefixed UTF-8 string. The max limit applies to the decoded
    /// character count and is checked after the whole string has been read, which the decompressed
    /// size cap already bounds.
    /// </summary>
    private static string Text(BinaryReader r, int max = 40000)
    {
        string s = r.ReadString();
        if (s.Length > max) throw new InvalidDataException("Coop string too long");
        return s;
    }

    /// <summary>
    /// The write order here must stay in step with DecodeFrame field for field. The bone loop alone
    /// adds 82 × (12 + 16 + 4) = 2624 bytes before compression.
    /// </summary>
    internal static string Encode(Frame f)
    {
        return Write(w =>
        {
            // The leading int is the frame marker that DecodeFrame compares against. Input uses a
            // different value, so one message type cannot be decoded as the other.
            w.Write(16506); w.Write(f.Lease); w.Write(f.Sequence); w.Write(f.State); w.Write(f.Health); w.Write(f.Maximum);
            w.Write(f.Aggro); w.Write(f.Emerging); w.Write(f.Dead); w.Write(f.CrestsCompleted);
            w.Write(f.CombatState); w.Write(f.Mood); w.Write(f.SolidSection); w.Write(f.DivePhase); w.Write(f.AttackSections);
            w.Write(f.HeadOpening); w.Write(f.BodyOpening); w.Write(f.Rage); w.Write(f.BoardingPlayer); w.Write(f.BoardingSeconds);
            w.Write(f.BoardingSpine); w.Write(f.BoardingSide); w.Write(f.Roll); w.Write(f.CrestRight); w.Write(f.CrestLeft);
            Vector(w, f.Root); Vector(w, f.Heading); Vector(w, f.HeadPosition); Rotation(w, f.HeadRotation); Vector(w, f.JawPosition); Rotation(w, f.JawRotation);
            // Positions, Rotations and LocalRoll must each hold BoneCount entries, which the Frame
            // arrays do by construction.
            for (int i = 0; i < BoneCount; i++) { Vector(w, f.Positions[i]); Rotation(w, f.Rotations[i]); w.Write(f.LocalRoll[i]); }
            w.Write(f.Home); w.Write(f.Armor); w.Write(f.Veins); w.Write(f.Emotes); w.Write(f.RuneState); w.Write(f.Feeding);
            w.Write(f.Hatred); w.Write(f.StaggerProgress); w.Write(f.StaggerAge); w.Write(f.StaggerSpent); w.Write(f.StaggerLocked);
            Vector(w, f.ArenaCenter); w.Write(f.ArenaRadius); w.Write(f.ArenaHatred); w.Write(f.ArenaSeal);
            w.Write(f.HiddenPoseEpoch); w.Write(f.HandoverCheckpoint);
        });
    }

    /// <summary>
    /// Returns null for any malformed, out-of-range or trailing-data frame. Callers never receive a
    /// partly validated Frame.
    /// </summary>
    internal static Frame DecodeFrame(string raw)
    {
        return Read(raw, r =>
        {
            if (r.ReadInt32() != 16506) throw new InvalidDataException("Coop frame version");
            var f = new Frame { Lease = Text(r, 64), Sequence = r.ReadInt64(), State = Text(r), Health = r.ReadSingle(), Maximum = r.ReadSingle(),
                Aggro = r.ReadBoolean(), Emerging = r.ReadBoolean(), Dead = r.ReadBoolean(), CrestsCompleted = r.ReadBoolean(), CombatState = r.ReadInt32(),
                Mood = r.ReadInt32(), SolidSection = r.ReadInt32(), DivePhase = r.ReadInt32(), AttackSections = r.ReadInt32(), HeadOpening = r.ReadBoolean(), BodyOpening = r.ReadBoolean(),
                Rage = r.ReadBoolean(), BoardingPlayer = r.ReadInt64(), BoardingSeconds = r.ReadSingle(), BoardingSpine = r.ReadSingle(), BoardingSide = r.ReadInt32(),
                Roll = r.ReadSingle(), CrestRight = r.ReadSingle(), CrestLeft = r.ReadSingle(), Root = Vector(r), Heading = Vector(r), HeadPosition = Vector(r),
                HeadRotation = Rotation(r), JawPosition = Vector(r), JawRotation = Rotation(r) };
            // Cross-field rules checked here: Heading must be near unit length, Sequence positive,
            // Health within 0..Maximum, and Maximum within (0, 1e8]. Dead must equal Health <= 0,
            // so Health 0 with Dead false is rejected. BoardingSpine ranges from 0 to 81, which
            // equals BoneCount − 1, and crest values range from −1 to 1000, where −1 matches the
            // Frame default.
            if (f.Heading.sqrMagnitude < .5f || f.Heading.sqrMagnitude > 1.5f || f.Sequence <= 0 || !Finite(f.BoardingSeconds) || f.BoardingSeconds < 0f || f.BoardingSeconds > 120f
                || !Finite(f.BoardingSpine) || f.BoardingSpine < 0f || f.BoardingSpine > 81f || Math.Abs(f.BoardingSide) > 1 || !Finite(f.Health) || !Finite(f.Maximum) || f.Maximum <= 0f
                || f.Maximum > 100000000f || f.Health < 0f || f.Health > f.Maximum || f.Dead != (f.Health <= 0f) || !Finite(f.Roll) || Math.Abs(f.Roll) > 10000f
                || f.CombatState < 0 || f.CombatState > 5 || f.Mood < 1 || f.Mood > 6 || f.SolidSection < -1 || f.SolidSection > 3
                || f.DivePhase < 0 || f.DivePhase > 7 || f.AttackSections < 0 || f.AttackSections > 255 || !Finite(f.CrestRight) || !Finite(f.CrestLeft)
                || f.CrestRight < -1f || f.CrestLeft < -1f || f.CrestRight > 1000f || f.CrestLeft > 1000f) throw new InvalidDataException("Invalid coop state");
            // Each bone is checked as it is read, so the first bad bone aborts decoding without
            // reading the rest.
            for (int i = 0; i < BoneCount; i++) { f.Positions[i] = Vector(r); f.Rotations[i] = Rotation(r); f.LocalRoll[i] = r.ReadSingle(); if (!Finite(f.LocalRoll[i]) || Math.Abs(f.LocalRoll[i]) > 10000f) throw new InvalidDataException("Invalid local roll"); }
            f.Home = Text(r, 2048); f.Armor = Text(r); f.Veins = Text(r); f.Emotes = Text(r); f.RuneState = Text(r, 1024);
            f.Feeding = Text(r, 12000); f.Hatred = Text(r, 96); f.StaggerProgress = r.ReadSingle(); f.StaggerAge = r.ReadSingle(); f.StaggerSpent = r.ReadBoolean(); f.StaggerLocked = r.ReadBoolean();
            f.ArenaCenter = Vector(r); f.ArenaRadius = r.ReadSingle(); f.ArenaHatred = r.ReadBoolean(); f.ArenaSeal = r.ReadInt32();
            f.HiddenPoseEpoch = r.ReadInt64(); f.HandoverCheckpoint = Text(r, 12000);
            // A dead frame must carry ArenaSeal 0, and the seal must otherwise stay within 0..5.
            if (f.HiddenPoseEpoch < 0 || f.ArenaSeal < 0 || f.ArenaSeal > 5 || (f.Dead && f.ArenaSeal != 0)) throw new InvalidDataException("Invalid arena seal");
            // ArenaRadius must fall within 450..570. The Frame default of 450 sits on the lower
            // bound.
            if (!Finite(f.ArenaRadius) || f.ArenaRadius < 450f || f.ArenaRadius > 570f) throw new InvalidDataException("Invalid arena radius");
            // StaggerAge may be −1, the Frame default, or any value up to 15. StaggerProgress is
            // limited to the 0..1 range.
            if (!Finite(f.StaggerProgress) || f.StaggerProgress < 0f || f.StaggerProgress > 1f || !Finite(f.StaggerAge) || f.StaggerAge < -1f || f.StaggerAge > 15f) throw new InvalidDataException("Invalid stagger HUD state");
            return f;
        });
    }

    /// <summary>
    /// The write order must match DecodeInput exactly.
    /// </summary>
    internal static string Encode(Input p)
    {
        return Write(w => { w.Write(14302); w.Write(p.Lease); w.Write(p.Sequence); w.Write(p.Player); w.Write(p.Kind); w.Write(p.Key); w.Write(p.Data); w.Write(p.Bone); w.Write(p.Rune); w.Write(p.Support); w.Write(p.Flank); });
    }

    internal static Input DecodeInput(string raw)
    {
        return Read(raw, r =>
        {
            if (r.ReadInt32() != 14302) throw new InvalidDataException("Coop input version");
            var p = new Input { Lease = Text(r, 64), Sequence = r.ReadInt64(), Player = r.ReadInt64(), Kind = Text(r, 32), Key = Text(r, 128),
                Data = Text(r, 60000), Bone = r.ReadInt32(), Rune = r.ReadInt32(), Support = r.ReadSingle(), Flank = r.ReadSingle() };
            // Bone must be a valid bone index, 0..81. Support may range from −6 to 81, which
            // admits the default of −1. Flank is limited to ±10.
            if (p.Sequence <= 0 || p.Bone < 0 || p.Bone >= BoneCount || p.Rune < 0 || p.Rune > 32 || !Finite(p.Support)
                || p.Support < -6f || p.Support > 81 || !Finite(p.Flank) || Math.Abs(p.Flank) > 10f) throw new InvalidDataException("Invalid coop input");
            return p;
        });
    }

    /// <summary>
    /// A freshly constructed Frame does not decode as-is. Sequence 0, Maximum 0, Mood 0, a zero
    /// Heading and default all-zero quaternions each fail DecodeFrame's checks, so a sender must
    /// set them first.
    /// </summary>
    internal sealed class Frame
    {
        internal string Home = "", Lease = "", State = "", Armor = "", Veins = "", Emotes = "", RuneState = "";
        internal string Feeding = "", Hatred = "", HandoverCheckpoint = "";
        internal long Sequence, HiddenPoseEpoch;
        internal Vector3 Root, Heading, HeadPosition, JawPosition, ArenaCenter;
        internal bool ArenaHatred;
        internal int ArenaSeal;
        internal float ArenaRadius = 450f;
        /// <summary>
        /// The array references are readonly and sized to BoneCount. DecodeFrame fills them in
        /// place instead of replacing them.
        /// </summary>
        internal readonly Vector3[] Positions = new Vector3[BoneCount];
        internal readonly float[] LocalRoll = new float[BoneCount];
        internal Quaternion HeadRotation, JawRotation;
        internal readonly Quaternion[] Rotations = new Quaternion[BoneCount];
        internal float Health, Maximum, Roll, CrestRight = -1f, CrestLeft = -1f;
        internal bool Aggro, Emerging, Dead, CrestsCompleted;
        internal int CombatState, Mood, SolidSection = -1, DivePhase, AttackSections;
        internal bool HeadOpening, BodyOpening, Rage;
        internal float StaggerProgress, StaggerAge = -1f;
        internal bool StaggerSpent, StaggerLocked;
        internal long BoardingPlayer;
        internal float BoardingSeconds, BoardingSpine;
        internal int BoardingSide;
    }

    /// <summary>
    /// Sequence defaults to 0, which DecodeInput rejects, so a sender must assign a positive value.
    /// </summary>
    internal sealed class Input
    {
        internal string Lease = "", Kind = "", Key = "", Data = "";
        internal long Sequence, Player;
        internal int Bone, Rune;
        internal float Support = -1f, Flank;
    }
}
