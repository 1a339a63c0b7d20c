/*
 * Collects frame durations in milliseconds. The count, sum, maximum and counts above 33.3 and 100
 * ms cover every accepted frame since the last Reset. A ring buffer keeps only the newest capacity
 * samples for percentiles. Call PreparePercentiles to sort a snapshot before reading Percentile.
 */
using System;

namespace JormungandrWorldSerpent
{
    internal sealed class JormungandrPerformanceWindow
    {
        /// <summary>
        /// frames holds the ring in arrival order. sorted holds the snapshot from
        /// PreparePercentiles and goes stale after later Add calls.
        /// </summary>
        private readonly double[] frames, sorted;
        private int cursor, stored;
        internal long Count { get; private set; }
        internal double Total { get; private set; }
        internal double Maximum { get; private set; }
        internal long Over33 { get; private set; }
        internal long Over100 { get; private set; }

        internal JormungandrPerformanceWindow(int capacity = 4096)
        {
            if (capacity < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            frames = new double[capacity]; sorted = new double[capacity];
        }

        internal void Add(double milliseconds)
        {
            // Zero, negative and non-finite durations are dropped and are not counted.
            if (double.IsNaN(milliseconds) || double.IsInfinity(milliseconds) || milliseconds <= 0)
            {
                return;
            }
            // Once the ring is full, cursor overwrites the oldest sample and stored stays at
            // capacity.
            frames[cursor] = milliseconds; cursor = (cursor + 1) % frames.Length;
            stored = Math.Min(stored + 1, frames.Length); Count++; Total += milliseconds; Maximum = Math.Max(Maximum, milliseconds);
            if (milliseconds > 16.666666666666668 * 2)
            {
                Over33++;
            }
            if (milliseconds > 100.0)
            {
                Over100++;
            }
        }

        internal double Mean => Count == 0 ? 0 : Total / Count;
        internal int Retained => stored;

        internal void PreparePercentiles()
        {
            Array.Copy(frames, sorted, stored); Array.Sort(sorted, 0, stored);
        }

        internal double Percentile(double fraction)
        {
            if (stored == 0)
            {
                return 0;
            }
            if (double.IsNaN(fraction))
            {
                throw new ArgumentException("Invalid percentile");
            }
            // Nearest-rank lookup: the fraction is clamped to 0..1, and the index ceil(f·n) - 1 is
            // clamped to the stored range. With 4096 samples, 0.99 gives ceil(4055.04) - 1 = 4055,
            // and 0 gives the minimum.
            var index = Math.Max(0, Math.Min(stored - 1, (int)Math.Ceiling(Math.Max(0, Math.Min(1, fraction)) * stored) - 1));
            return sorted[index];
        }

        /// <summary>
        /// The sample arrays are not cleared; setting stored to 0 hides them.
        /// </summary>
        internal void Reset() { cursor = stored = 0; Count = Over33 = Over100 = 0; Total = Maximum = 0; }
    }
}
