/*
 * Smooths frame times: the first frame passes unchanged, and each later one gets the previous
 * corrected time plus a step from HlsDurationsBalanceCalculator. Two HlsTotalDuration counters
 * track real and corrected elapsed time, and HlsFpsHelper supplies the normalized average interval
 * that both use.
 */
namespace CydaTra
{
    using System;

    internal class HlsTimeCorrector
    {
        private bool _waitFirstFrame;

        private DateTime? _hlsCorrectedUtc;

        private HlsTotalDuration _realHlsTotalDuration;

        private HlsTotalDuration _correctedHlsTotalDuration;

        private readonly HlsFpsHelper _fpsReal;

        private readonly HlsDurationsBalanceCalculator _hlsDurationsBalanceCalculator;

        /// <summary>
        /// avgFrameInterval is handed to HlsFpsHelper as its meanFps fallback.
        /// </summary>
        public HlsTimeCorrector(double avgFrameInterval)
        {
            _hlsDurationsBalanceCalculator = new HlsDurationsBalanceCalculator();

            // в зависимости от того как ведет себя Brirarel server можно выбрать другие значенияи параметров minFps, maxFps
            // maxFps = 30 - так как аппаратура дает максимум 30
            _fpsReal = new HlsFpsHelper(avgFrameInterval, minFps: 1, maxFps: 30);
            _waitFirstFrame = true;
        }
        public DateTime CorrectTime(DateTime frameTime)
        {
            if (_waitFirstFrame)
            {
                _waitFirstFrame = false;

                _fpsReal.AddTime(frameTime);

                _realHlsTotalDuration = new HlsTotalDuration(frameTime);

                _hlsCorrectedUtc = frameTime;
                _correctedHlsTotalDuration = new HlsTotalDuration(_hlsCorrectedUtc.Value);

                return _hlsCorrectedUtc.Value;
            }

            _fpsReal.AddTime(frameTime);
            // The fps is clamped to 1–30, so this interval lies between about 33.3 and 1000 ms.
            var fpsRealNormalized = _fpsReal.GetAvgFramesIntervalMs();

            _realHlsTotalDuration.Add(frameTime, fpsRealNormalized);
            var addition = _hlsDurationsBalanceCalculator.CalculateAdditionForCorrectedMs(_realHlsTotalDuration.DurationMs(), _correctedHlsTotalDuration.DurationMs(), fpsRealNormalized);
            // The step is at least half the interval, so each corrected time is strictly later
            // than the previous one.
            _hlsCorrectedUtc += TimeSpan.FromMilliseconds(addition);
            _correctedHlsTotalDuration.Add(_hlsCorrectedUtc.Value, fpsRealNormalized);
            
            return _hlsCorrectedUtc.Value;
        }
    }
}
