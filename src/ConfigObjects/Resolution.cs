/*
 * Holds a frame's width and height, both zero until set.
 */
namespace CydaTra.ConfigObjects
{
    public class Resolution
    {
        public int Width = 0;
        public int Height = 0;
    }
}
