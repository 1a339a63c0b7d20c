/*
 * Tracks a 12 second window that ticks once per second. Touch starts or extends the window, and
 * Advance returns how many ticks are due and clears the clock when the window ends.
 */
using System;

namespace JormungandrWorldSerpent
{
    internal sealed class JormungandrPoisonClock
    {
        private double until, next;
        internal bool Active => until > 0;
        internal double Remaining(double now) { return Math.Max(0, until - now); }

        internal bool Touch(double now)
        {
            var inactive = !Active;
            if (inactive)
            {
                next = now + 1;
            }
            until = now + 12;
            return inactive;
        }

        /// <summary>
        /// Touch at 10 sets next to 11 and until to 22. Advance(13.5) then counts the ticks at 11,
        /// 12 and 13 and returns 3. A tick exactly at until still counts.
        /// </summary>
        internal int Advance(double now)
        {
            var count = 0;
            while (Active && next <= now && next <= until)
            {
                count++; next++;
            }
            if (now >= until)
            {
                Clear();
            }
            return count;
        }

        internal void RestoreRemaining(double now, float remaining)
        {
            until = now + Math.Max(0f, remaining);
            next = now + 1;
        }

        internal void Clear()
        {
            until = 0;
        }
    }
}
