/*
 * Turns frame times into tick offsets for output. The smart calculator passes each time through
 * HlsTimeCorrector and counts ticks from the first corrected time; the simple one returns 0 for
 * every frame.
 */
using System;

namespace CydaTra
{
    public class SmartTimestampCalculator : TimestampCalculator
    {
        private readonly HlsTimeCorrector _timeCorrector;
        private DateTime? _firstTimestamp;
        private TimeSpan _prevDiff;
        private TimeSpan _lapDiff;

        public SmartTimestampCalculator() 
        {
            // The fallback rate is 1000/35, about 28.6.
            _timeCorrector = new HlsTimeCorrector(1000.0/35.0);
        }

        public override long CalcTimestamp(DateTime frameTimestamp)
        {
            var corrected = _timeCorrector.CorrectTime(frameTimestamp);
            
            if (!_firstTimestamp.HasValue)
                _firstTimestamp = corrected;
            
            TimeSpan diff = corrected - _firstTimestamp.Value;
            // The first frame yields diff zero, so it gets the previous diff plus 30 ms. Example:
            // the first call returns 300,000 ticks, and a frame corrected 40 ms later gives
            // 400,000.
            if (diff <= TimeSpan.Zero)
            {
                _lapDiff = _prevDiff;
                diff = _prevDiff.Add(new TimeSpan(0,0,0,0,30)); // не дадим одинаковым временным меткам проскочить
            }
            else diff += _lapDiff;

            _prevDiff = diff;

            // Milliseconds are converted to ticks, 10,000 per millisecond.
            return (long) (diff.TotalMilliseconds * TimeSpan.TicksPerMillisecond);
        }
    }

    public class SimpleTimestampCalculator : TimestampCalculator
    {
        public override long CalcTimestamp(DateTime frame)
        {
            return 0;
        }
    }
}
