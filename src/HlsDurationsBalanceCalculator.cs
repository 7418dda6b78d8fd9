/*
 * Computes how far the corrected timeline advances per frame. The step ranges from half to one and
 * a half times the average interval, moving corrected total duration toward real total duration.
 */
namespace CydaTra
{
    using System;

    internal class HlsDurationsBalanceCalculator
    {
        public Double CalculateAdditionForCorrectedMs(double realTotalDurationMs, double correctedTotalDurationMs, double avgFramesIntervalMs)
        {
            if (realTotalDurationMs < 2000)
            {
                return avgFramesIntervalMs;
            }
            double diff = realTotalDurationMs - correctedTotalDurationMs;
            const double maxDiff = 10000; // милисек
            const double minDiff = -maxDiff; // милисек
            double limited = Math.Min(maxDiff, Math.Max(diff, minDiff));
            double limitedPercentage = avgFramesIntervalMs * 0.5;
            double max = avgFramesIntervalMs + limitedPercentage;
            double min = avgFramesIntervalMs - limitedPercentage;
            // Example: average 40 ms, real 10000, corrected 5000 gives diff 5000, bounds 20 to 60,
            // and a result of 20 + 40 × 15000/20000 = 50 ms. Below 2000 ms of real time the plain
            // average is used.
            return min + (max - min) * (limited - minDiff) / (maxDiff - minDiff);
        }
    }
}
