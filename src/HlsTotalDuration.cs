/*
 * Sums the gaps between consecutive frame times as absolute values. Any gap of 3000 ms or more is
 * replaced by the supplied average interval.
 */
namespace CydaTra
{
    using System;

    internal class HlsTotalDuration
    {
        private const int MaxAllowedDistanceBetweanFrameMs = 3000;

        private DateTime _previousFrameUtc;

        private double _sumAllDurationsMs;

        public HlsTotalDuration(DateTime firstFrameUtc)
        {
            _previousFrameUtc = firstFrameUtc;
            _sumAllDurationsMs = 0;
        }

        public void Add(DateTime frameTimeUtc, double avgFramesIntervalMs)
        {
            TimeSpan hlsDurationDiff = (frameTimeUtc - _previousFrameUtc).Duration();
            double diff = hlsDurationDiff.TotalMilliseconds;
            _previousFrameUtc = frameTimeUtc;
            // Example: gaps of 40 ms and then 5000 ms with an average of 40 add up to 80 ms, not
            // 5040.
            if (diff >= MaxAllowedDistanceBetweanFrameMs)
                _sumAllDurationsMs += avgFramesIntervalMs;
            else
                _sumAllDurationsMs += diff;
        }

        public double DurationMs()
        {
            return _sumAllDurationsMs;
        }
    }
}
