/*
 * Records which PTZ features a camera offers. Each feature defaults to unsupported except
 * continuous zoom, and both direction sets default to Any.
 */
namespace CydaTra.ConfigObjects
{
    public class PtzCapabilities
    {
        public bool HomePositionSupports = false;
        public bool MoveToSupports = false;
        public bool AreaZoomSupports = false;
        public bool ZoomSupports = false;
        public bool AbsoluteZoomSupports = false;
        public bool MaxMinZoomSupports = false;
        /// <summary>
        /// This is the only flag that starts true, so continuous zoom counts as available unless it
        /// is cleared.
        /// </summary>
        public bool ContiniousZoomSupports = true;
        public bool AutoFocusSupports = false;
        public bool ManualFocusSupports = false;
        public bool AutoIrisSupports = false;
        public bool ManualIrisSupports = false;
        public bool InfraredLightSupports = false;
        public bool WipersControlSupports = false;
        public bool WasherControlSupports = false;
        /// <summary>
        /// Any allows every direction until a narrower combination is assigned.
        /// </summary>
        public PanTiltDirection SupportedMoveDirections = PanTiltDirection.Any;
        public PanTiltDirection SupportedContiniousMoveDirections = PanTiltDirection.Any;
    }
}
