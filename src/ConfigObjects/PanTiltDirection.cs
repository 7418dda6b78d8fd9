/*
 * Bit flags, one bit per pan/tilt direction, so several directions can be combined.
 */
using System;

namespace CydaTra.ConfigObjects
{
    [Flags]
    public enum PanTiltDirection
    {
        None = 0,
        Any  = 0xFF,
        Left = 1 << 0,
        Top = 1 << 1,
        Right = 1 << 2,
        Bottom = 1 << 3,
        LeftTop = 1 << 4,
        RightTop = 1 << 5,
        RightBottom = 1 << 6,
        LeftBottom = 1 << 7,
        /// <summary>
        /// Diagonal equals 0xF0, the four corner bits, while Any (0xFF) covers all eight.
        /// </summary>
        Diagonal = LeftTop | RightTop | RightBottom | LeftBottom
    }
}
