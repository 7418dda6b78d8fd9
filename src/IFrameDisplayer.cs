using System;
using System.Windows;
using System.Windows.Media;
using CydaTra.BrirarelManagerFiles;
using CydaTra.Utils;

namespace CydaTra
{
    public interface IFrameDisplayer : IDisposable
    {
        void SetFrame(FrameInfo frame);
        FrameQueue<SoundFrameInfo> GetSoundQueue();
        bool CanShowTimestamp { get; }
        TimeSpan GetDelayMs();
        DateTime GetCurTimeStamp();

        /// <summary>
        /// Occuring when player can not play stream with its decoder.
        /// </summary>
        event EventHandler StreamNotSupported;

        /// <summary>
        /// Set the rotation angle of video frame. Clockwise rotation.
        /// </summary>
        /// <param name="angle">Angles allowed are: 0, 90, 180, 270.</param>
        void SetRotationAngle(int angle);
        void Zoom(Point center, double scaleX, double scaleY);

        /// <summary>
        /// Get ScaleTransform instance used for zooming.
        /// </summary>
        ScaleTransform GetScaleTransform();

        void ResetZoom();

        /// <summary>
        /// Turn sound on or off.
        /// </summary>
        void SwitchSound(bool soundOn);

        /// <summary>
        /// Set player volume up to 1.
        /// </summary>
        /// <param name="volume">Volume</param>
        void SetVolume(double volume);
        
        byte[] TakeScreenshot();

        /// <summary>
        /// Get WPF control to show on UI
        /// </summary>
        /// <returns>FrameworkElement - WPF control</returns>
        FrameworkElement GetVideoControl();
    }
}
