/*
 * Base for frame timestamp calculators. Create picks the constant-zero simple calculator or the
 * corrected smart one.
 */
using System;

namespace CydaTra
{
    public abstract class TimestampCalculator
    {
        public abstract long CalcTimestamp(DateTime frame);

        public static TimestampCalculator Create(bool useSimpleTimestamps)
        {
            return useSimpleTimestamps ? new SimpleTimestampCalculator() : new SmartTimestampCalculator();
        }
    }

}
