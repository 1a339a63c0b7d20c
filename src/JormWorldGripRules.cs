/*
 * Timing constants and formulas for the world grip: whether it stays engaged, rate-scaled seconds,
 * and when and how far the body travels while recovering.
 */
namespace JormungandrWorldSerpent {
  using System;

  internal static class JormWorldGripRules {
    internal const double Entry = 14d, Warning = 4d, Flight = 4.6, BlendUnder = 2.5, HiddenPause = 4d, Surface = 4d;
    internal const double OceanGrace = 6d;

    internal static bool KeepEngaged(bool arena, bool ocean, double age) {
      return arena && (ocean || age <= OceanGrace);
    }

    internal static double Seconds(double logicalAge, double rate) {
      return Math.Max(0d, logicalAge) / Math.Max(1d, rate);
    }

    internal static double TailClear(double length, double body) {
      return Math.Max(1d, body / Math.Max(1d, length / Flight)) + .75d;
    }

    internal static double RecoveryEnd(double length, double body) {
      return TailClear(length, body) + BlendUnder + 2d + Surface;
    }

    /// <summary>
    /// Moves at length / Flight until TailClear plus half a second, then slows linearly to a stop
    /// over two seconds. A full two seconds adds speed × (2 − 4/4), one more second's worth of
    /// travel.
    /// </summary>
    internal static double RecoveryTravel(double seconds, double length, double body) {
      double speed = Math.Max(1d, length / Flight);
      double clear = TailClear(length, body) + .5d;
      double afterGrab = Math.Max(0d, Math.Min(2d, seconds - clear));
      return speed * (Math.Max(0d, Math.Min(clear, seconds)) + afterGrab - afterGrab * afterGrab / 4d);
    }
  }
}
