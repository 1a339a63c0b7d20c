/*
 * Holds the pacing rules of the serpent's hatred phase: per-skill windup, active, cooldown,
 * warning and beat times, which skills a target situation allows, and an eased roll angle.
 * JormHatredSequence walks the Rounds table one special at a time and saves its place as a tagged
 * fragment. Extract cuts that fragment from a larger state string, and Restore then checks it
 * against the completed-round count. JormWorldGripChain arms each of up to four grip attempts only
 * after the target has stayed hidden for a scaled pause.
 */
namespace JormungandrWorldSerpent {
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Runtime.CompilerServices;
  using BepInEx.Bootstrap;
  using HarmonyLib;
  using Jotunn.Managers;
  using UnityEngine;
  using UnityEngine.UI;

  internal static class JormHatredRules {
    internal const float NativeBiteRange = 190f;
    internal const string Tag = "~HATE166=";
    internal const string LegacyTag = "~HATE165=";
    /// <summary>
    /// Comparing squared horizontal distance with the squared range avoids a square root: dx 100
    /// and dz 150 give 32500, inside 36100, so the bite tracks. NaN or infinite offsets never
    /// track.
    /// </summary>
    internal static bool BiteTracks(float dx, float dz) {
      return !float.IsNaN(dx) && !float.IsInfinity(dx) && !float.IsNaN(dz) && !float.IsInfinity(dz)
        && dx * dx + dz * dz <= NativeBiteRange * NativeBiteRange;
    }

    internal static string Name(JormHateSkill skill) {
      switch (skill) {
        case JormHateSkill.TruegerischeRuhe: return "Trügerische Ruhe";
        case JormHateSkill.Geissel: return "Geißel der Tiefe";
        case JormHateSkill.LetzterSchlund: return "Der letzte Schlund";
        case JormHateSkill.Haeutung: return "Häutung";
        case JormHateSkill.BlindeWut: return "Blinde Wut";
        default: return skill.ToString();
      }
    }

    /// <summary>
    /// Each row is one round, played in order. Row zero holds one default element, Achtzaehne.
    /// Reading past the end of a row, or past the last row, yields Barrier in
    /// JormHatredSequence.Current.
    /// </summary>
    internal static readonly JormHateSpecial[][] Rounds = {
      new JormHateSpecial[1],
      new JormHateSpecial[] { JormHateSpecial.Weltengriff },
      new JormHateSpecial[] { JormHateSpecial.Meeresgift },
      new JormHateSpecial[] { JormHateSpecial.Haeutung },
      new JormHateSpecial[] { JormHateSpecial.LetzterSchlund }
    };

    /// <summary>
    /// True for 0, 3, 5, 8, 10, 13 and so on; negative values are never true.
    /// </summary>
    internal static bool DiveOpportunity(int opportunity) {
      return opportunity >= 0 && (opportunity % 5 == 0 || opportunity % 5 == 3);
    }

    /// <summary>
    /// Rates below 1 count as 1. At rate 2, LetzterSchlund gets 8 × 2 = 16, and Kielbrecher gets
    /// 2.5 × 2 plus one extra rate, which is 7.
    /// </summary>
    internal static double Windup(JormHateSkill skill, double rate) {
      return Math.Max(1d, rate) * (skill == JormHateSkill.LetzterSchlund ? 8d : skill == JormHateSkill.Meeresgift ? 4d : (skill == JormHateSkill.TruegerischeRuhe ? 4d : 2.5))
        + (skill == JormHateSkill.Kielbrecher ? Math.Max(1d, rate) : 0d);
    }

    /// <summary>
    /// Kielbrecher lasts 8 plus one rate per beat: at rate 1.5 that is 8 + 6 × 1.5 = 17.
    /// </summary>
    internal static double Active(JormHateSkill skill, double rate) {
      switch (skill) {
        case JormHateSkill.LetzterSchlund: return 32d * Math.Max(1d, rate);
        case JormHateSkill.Meeresgift: return 20d * Math.Max(1d, rate);
        case JormHateSkill.Gegenstrom: return 12d;
        case JormHateSkill.Schraubenzorn: return 12d;
        case JormHateSkill.BlindeWut: return 12d;
        case JormHateSkill.Zornatem: return 9d;
        case JormHateSkill.Zornblick: return 6d;
        case JormHateSkill.Haeutung: return 2d;
        case JormHateSkill.Hasspuls: return 10d;
        case JormHateSkill.Kielbrecher: return 8d + Beats(skill) * Math.Max(1d, rate);
        default: return 8d;
      }
    }

    internal static double Cooldown(JormHateSkill skill) {
      switch (skill) {
        case JormHateSkill.Schraubenzorn: return 65;
        case JormHateSkill.Hasspuls: return 44;
        case JormHateSkill.Wundenzorn: return 35;
        case JormHateSkill.BlindeWut: return 45;
        default: return 24;
      }
    }

    internal static int Beats(JormHateSkill skill) {
      switch (skill) {
        case JormHateSkill.Zornspeichel: return 3;
        case JormHateSkill.Hassbrand: return 3;
        case JormHateSkill.Dornensturm: return 4;
        case JormHateSkill.Kielbrecher: return 6;
        case JormHateSkill.BlindeWut: return 4;
        case JormHateSkill.Gegenstrom: return 2;
        case JormHateSkill.Nachbiss: return 2;
        case JormHateSkill.Geissel: return 2;
        case JormHateSkill.Schraubenzorn: return 2;
        case JormHateSkill.Zornbruch: return 4;
        default: return 1;
      }
    }

    internal static bool WaterSafe(bool onBody, bool onBoat) {
      return onBody || onBoat;
    }

    internal static double Warning(double rate) {
      return 1.6 * Math.Max(1d, rate);
    }

    /// <summary>
    /// Kielbrecher gets the same extra rate here as in Windup: at rate 2, 3.2 + 2 = 5.2.
    /// </summary>
    internal static double Warning(JormHateSkill skill, double rate) {
      return Warning(rate) + (skill == JormHateSkill.Kielbrecher ? Math.Max(1d, rate) : 0d);
    }

    /// <summary>
    /// The first 40 percent of progress eases from 0 to 180 degrees, the middle 20 percent holds at
    /// 180, and the last 40 percent eases on to 360. Progress 0.2 gives curve 0.25 and 90 degrees;
    /// progress 0.8 gives 270 degrees.
    /// </summary>
    internal static double Roll(double progress) {
      progress = Math.Max(0d, Math.Min(1d, progress));
      const double pause = .4, open = .5, close = .5;
      double curve = progress < pause ? progress / pause * open : progress < 1d - pause ? open : open + (progress - (1d - pause)) / pause * close;
      return 360d * (curve < open
        ? open * Smooth(curve / open)
        : open + close * Smooth((curve - open) / close));
    }

    internal static double Smooth(double t) {
      t = Math.Max(0d, Math.Min(1d, t)); return t * t * (3d - 2d * t);
    }

    /// <summary>
    /// The | operator evaluates both sides but gives the same result as ||. Wundenzorn, Meeresgift,
    /// Haeutung and LetzterSchlund never pass this check.
    /// </summary>
    internal static bool Eligible(JormHateSkill skill, bool rider, bool tail, bool nearHead, bool nearBody, bool boat, float distance) {
      switch (skill) {
        case JormHateSkill.Gegenstrom: case JormHateSkill.Zornadern: case JormHateSkill.Zornbruch: case JormHateSkill.Schraubenzorn:
          return rider;
        case JormHateSkill.Geissel: return tail;
        case JormHateSkill.Nachbiss: case JormHateSkill.Zornatem: return nearHead;
        case JormHateSkill.Zornflanke: case JormHateSkill.TruegerischeRuhe: return nearBody;
        case JormHateSkill.BlindeWut: return distance < 1500f | rider;
        case JormHateSkill.Kielbrecher: return !rider && (boat | nearBody);
        case JormHateSkill.Hasspuls: return !rider && distance < 230f;
        case JormHateSkill.Wundenzorn: case JormHateSkill.Meeresgift: case JormHateSkill.Haeutung: case JormHateSkill.LetzterSchlund:
          return false;
        default: return distance < 260f | rider;
      }
    }
  }

  internal sealed class JormHatredSequence {
    internal int Round { get; private set; }
    internal int Step { get; private set; }
    internal int Breakers { get; private set; }
    internal JormHateSpecial Current { get { return Round < JormHatredRules.Rounds.Length && Step < JormHatredRules.Rounds[Round].Length ? JormHatredRules.Rounds[Round][Step] : JormHateSpecial.Barrier; } }
    /// <summary>
    /// Step and Breakers reset only when the round actually changes, so repeating the same count
    /// keeps the current progress.
    /// </summary>
    internal void Align(int completed) { completed = Math.Max(0, Math.Min(JormHatredRules.Rounds.Length, completed)); if (Round != completed) { Round = completed; Step = Breakers = 0; } }
    internal void Advance() { if (Current == JormHateSpecial.Barrier) return; Step++; Breakers = 0; }
    /// <summary>
    /// Counts only while Weltengriff is current. The fourth hit advances and clears the counter, so
    /// a stored Breakers value stays within 0..3.
    /// </summary>
    internal bool LandedBreaker() { if (Current != JormHateSpecial.Weltengriff || Breakers >= 4) return false; Breakers++; if (Breakers == 4) Advance(); return true; }
    internal string Encode { get { return JormHatredRules.Tag + Round + "," + Step + "," + Breakers; } }
    /// <summary>
    /// Defaults come from completed, and legacyBarrier puts Step at the row end, which is Barrier.
    /// The parsed value replaces these defaults only when it has three plain integers: a round
    /// equal to the default round, a step within 0..row length and breakers within 0..3. For
    /// example, Restore("1,0,2", 1, false) lands on Weltengriff with 2 breakers. Any mismatch keeps
    /// the defaults.
    /// </summary>
    internal void Restore(string value, int completed, bool legacyBarrier) {
      Round = Math.Max(0, Math.Min(JormHatredRules.Rounds.Length, completed)); Step = Breakers = 0;
      if (legacyBarrier && Round < JormHatredRules.Rounds.Length) Step = JormHatredRules.Rounds[Round].Length;
      bool legacy = value != null && value.StartsWith("legacy:", StringComparison.Ordinal); if (legacy) value = value.Substring(7);
      // The last row has one entry, so Step 1 there is Barrier and Step 0 is its special.
      if (legacy && Round == JormHatredRules.Rounds.Length - 1) { Step = legacyBarrier ? 1 : 0; Breakers = 0; return; }
      string[] parts = (value ?? "").Split(',');
      int round, step, seen;
      if (parts.Length != 3 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out round) || round != Round
        || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out step) || step < 0 || step > (round < JormHatredRules.Rounds.Length ? JormHatredRules.Rounds[round].Length : 0)
        || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out seen) || seen < 0 || seen > 3) return;
      // A nonzero breaker count is accepted only on a Weltengriff step.
      if (seen > 0 && (round >= JormHatredRules.Rounds.Length || step >= JormHatredRules.Rounds[round].Length || JormHatredRules.Rounds[round][step] != JormHateSpecial.Weltengriff)) return;
      Step = step; Breakers = seen;
    }

    /// <summary>
    /// Prefers Tag and falls back to LegacyTag, in which case it prefixes the result with legacy:
    /// for Restore. The fragment runs up to the next ~: X + Tag + "1,0,2~Y" returns "1,0,2" and
    /// leaves "X~Y". Without either tag it returns an empty string.
    /// </summary>
    internal static string Extract(ref string state) {
      string tag = JormHatredRules.Tag; bool legacy = false;
      int index = state.IndexOf(tag, StringComparison.Ordinal); if (index < 0) { tag = JormHatredRules.LegacyTag; index = state.IndexOf(tag, StringComparison.Ordinal); legacy = index >= 0; }
      if (index < 0) return "";
      int end = state.IndexOf('~', index + 1); if (end < 0) end = state.Length;
      string value = (legacy ? "legacy:" : "") + state.Substring(index + tag.Length, end - index - tag.Length);
      state = state.Remove(index, end - index); return value;
    }
  }

  /// <summary>
  /// PrepareAt is infinity while nothing is scheduled, so CanPrepare waits until ObserveHidden sets
  /// a finite time.
  /// </summary>
  internal sealed class JormWorldGripChain {
    internal int Remaining { get; private set; }
    internal double PrepareAt { get; private set; }
    internal int Variants { get; private set; }

    internal void Begin(int count) { Remaining = Math.Max(1, Math.Min(4, count)); PrepareAt = double.PositiveInfinity; Variants = 0; }

    internal void Land(double now, double rate) {
      if (Remaining <= 0) return; Remaining--; PrepareAt = double.PositiveInfinity;
    }

    /// <summary>
    /// Becoming visible cancels the schedule. While the target is hidden, only the first call arms
    /// it, HiddenPause × rate ahead, which is six seconds at rate 1.5.
    /// </summary>
    internal void ObserveHidden(double now, double rate, bool hidden) {
      if (!hidden) { PrepareAt = double.PositiveInfinity; return; }
      if (Remaining > 0 && double.IsPositiveInfinity(PrepareAt)) PrepareAt = now + JormWorldGripRules.HiddenPause * Math.Max(1d, rate);
    }

    /// <summary>
    /// Cycles Variants through 0..5 and retries two scaled seconds later.
    /// </summary>
    internal void Rejected(double now, double rate) { Variants = (Variants + 1) % 6; PrepareAt = now + 2d * Math.Max(1d, rate); }

    internal bool CanPrepare(double now) { return Remaining > 0 && now >= PrepareAt; }
  }

  internal enum JormHateSkill {
    Zornspeichel, Nachbiss, Gegenstrom, Zornflanke, Zornadern, Hassbrand, Dornensturm, Kielbrecher, Hasspuls, Zornbruch,
    Schraubenzorn, Geissel, TruegerischeRuhe, Zornatem, Zornblick, BlindeWut,
    Wundenzorn, Meeresgift, Haeutung, LetzterSchlund, Hauptangriff, Letztatem, Nativbiss
  }

  internal enum JormHateSpecial { Achtzaehne = 0, Weltengriff, Meeresgift, Haeutung, LetzterSchlund, Barrier }
}
