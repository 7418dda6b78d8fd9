/*
 * Declares the event delegates for raw channel info, ready frames and archive fragments, each
 * taking a source and an argument object.
 */
using CydaTra.ConfigObjects;
using CydaTra.BrirarelManagerFiles;

namespace CydaTra
{
    public delegate void GetInfoEventHandler(object source, RawChannelInfoEventArgs args);
    public delegate void FrameReadyEventHandler(object source, FrameReadyEventArgs arg);
    public delegate void GotArchiveFragmentsEventHandler(object source, GotArchiveFragmentsEventArgs args);
}
