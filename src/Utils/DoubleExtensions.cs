/*
 * Compares doubles within a tolerance of one thousandth of the first value.
 */
namespace CydaTra.Utils
{
    public static class DoubleExtensions
    {
        public static bool IsEqual(this double first, double second) {
            // E.g. 1000 and 1000.9 match; when first is 0, only exact equality passes.
            return System.Math.Abs(first - second) <= System.Math.Abs(first/1000d);
        }
    }
}
