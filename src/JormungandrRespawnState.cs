/*
 * Computes and formats a four-hour respawn cooldown using Unix-second deadlines.
 */
using System;
using System.Globalization;

namespace JormungandrWorldSerpent;

internal static class JormungandrRespawnState
{
    internal const long CooldownSeconds = 4L * 60L * 60L;
    internal static long UtcNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Keeps a positive existing deadline when already dead; otherwise sets now plus 14400, so 1000
    /// becomes 15400, throwing on overflow.
    /// </summary>
    internal static long AfterDeath(long previous, bool alreadyDead, long now)
        => alreadyDead && previous > 0 ? previous : checked(now + CooldownSeconds);
    internal static double Remaining(long deadline, long now) => Math.Max(0, deadline - now);
    internal static bool ValidDeadline(long deadline) => deadline >= 0 && deadline <= 253402286399;
    internal static string Format(double remaining)
    {
        // Rounds up and clamps negatives to zero, so 3661.2 gives "01:01:02"; hours are not
        // wrapped at 24.
        var s = (long)Math.Ceiling(Math.Max(0, remaining));
        return (s / 3600).ToString("00", CultureInfo.InvariantCulture) + ":" +
               ((s / 60) % 60).ToString("00", CultureInfo.InvariantCulture) + ":" +
               (s % 60).ToString("00", CultureInfo.InvariantCulture);
    }
}
