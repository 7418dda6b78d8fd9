/*
 * Rotation settings that GetRotationDegree turns into 0, 90, 180 or 270 degrees.
 */
namespace CydaTra.ConfigObjects
{
    public enum RotationModes
    {
        None,
        By90ClockwiseDegree,
        By90AntiClockwiseDegree,
        By180Degree
    }
}
