/*
 * Declares the callback signatures for receiving video frames, XML info strings and sound frames.
 */
using System.Windows.Threading;

namespace CydaTra.BrirarelManagerFiles
{
    // Event handlers
    public delegate void SetPictureHandler(FrameInfo frame);
    public delegate void SetInfoHandler(string xmlInfo);
    public delegate void SetSoundFrameHandler(SoundFrameInfo frameInfo);
}
