using System;

namespace CydaTra.ConfigObjects
{
    [Flags]
    public enum PanTiltDirection
    {
        None = 0,
        Any  = 0xFF,
        Left = (1 << (int)0),
        Top = (1 << (int)1),
        Right = (1 << (int)2),
        Bottom = (1 << (int)3),
        LeftTop = (1 << (int)4),
        RightTop = (1 << (int)5),
        RightBottom = (1 << (int)6),
        LeftBottom = (1 << (int)7),
        Diagonal = LeftTop | RightTop | RightBottom | LeftBottom
    }
}
