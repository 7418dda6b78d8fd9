/*
 * Groups a camera's PTZ capabilities and resolution, both null until assigned.
 */
namespace CydaTra.ConfigObjects
{
    public class CameraCapabilities
    {
        public PtzCapabilities PtzCapabilities = null;
        public Resolution Resolution = null;
    }
}
