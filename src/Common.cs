/*
 * Checks whether more than msDuration milliseconds passed since a TickCount value; a negative
 * difference also counts as over.
 */
namespace CydaTra
{
    using System;

    public class Common
    {
        #region Methods

        public static bool IsTimeOver(Int32 lastTicks, Double msDuration)
        {
            var diff = Environment.TickCount - lastTicks;
            return diff > msDuration || diff < 0;
        }

        #endregion
    }
}
