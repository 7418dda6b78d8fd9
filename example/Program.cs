// A client program's part, played against a server (README: the stand-in server):
// Example ADDRESS PORT LOGIN PASSWORD [CHANNEL NAME]
using System.Windows.Controls;
using CydaTra;
using CydaTra.BrirarelManagerFiles;
using CydaTra.ConfigObjects;
using CydaTra.Sound;
using CydaTra.Utils;

// With fewer than the four required arguments the program prints its usage and exits with code 2;
// a fifth argument, the channel name, is optional.
if (args.Length < 4)
{
    Console.WriteLine("usage: Example ADDRESS PORT LOGIN PASSWORD [CHANNEL NAME]");
    return 2;
}
// Hours, minutes, seconds and milliseconds, used for frame and fragment times; the date is
// dropped.
string Time(DateTime t) => t.ToString("HH:mm:ss.fff");

// Configuration
var manager = PlatformDependentCreator.Instance.GetBrirarelManager();
var loaded = new ManualResetEventSlim();
// Stays Fail unless ConfigLoadedEvent fires, so a request that times out is reported and exits
// with code 1.
ConfigLoadedEventArgs.StatusResult result = ConfigLoadedEventArgs.StatusResult.Fail;
// The handler is attached before GetConfigAsync, so a result raised during that call is not
// missed.
manager.ConfigLoadedEvent += (s, e) => { result = e.Result; loaded.Set(); };
manager.GetConfigAsync(args[0], args[1], args[2], "", args[3], 0);
// Waits at most 10 seconds for the event; on timeout the pending request is aborted.
if (!loaded.Wait(10000))
    manager.AbortLastConfigRequest();
Console.WriteLine($"Configuration: {result}");
if (result != ConfigLoadedEventArgs.StatusResult.Ok)
    return 1;
manager.StartKeepAliveSessionTimer();
var config = manager.ServerConfig;
foreach (var server in config.Servers.Values)
    Console.WriteLine($"Server {server.Name} at {server.ConnectionUrl}");
var archiveConverter = new EnabledConverter();
foreach (var c in config.AvailableChannels)
    Console.WriteLine($"Channel {c.Name} ({c.Description}): main {c.MainStreamFormat}, alternative {c.AlternativeStreamFormat}, " +
                      $"rotation {c.GetRotationDegree()}, sound {c.IsSoundOn}, PTZ {c.IsPtzOn}, archive {archiveConverter.Convert(c, typeof(bool), null, null)}");
// Child channel ids are mapped back to channels by Id; First throws if an id is missing from
// AvailableChannels.
Console.WriteLine($"Security tree: objects {string.Join(", ", config.RootSecObject.GetChildSecObjects().Select(o => o.Name))}; " +
                  $"channels {string.Join(", ", config.RootSecObject.GetChildChannels().Select(id => config.AvailableChannels.First(c => c.Id == id).Name))}");
Console.WriteLine($"User group {config.UserGroup.Name}, PTZ {config.UserGroup.CanPTZ}, sound {config.UserGroup.CanReceiveSound}");

// With four arguments the predicate is true for every channel, so the first is taken; with a name,
// the first channel of that name is taken, and an unknown name still watches AvailableChannels[0].
var channel = config.AvailableChannels.FirstOrDefault(c => args.Length < 5 || c.Name == args[4]) ?? config.AvailableChannels[0];
var frameChannel = manager.GetFrameChannel(channel.Id);
Console.WriteLine($"Watching {channel.Name}");
frameChannel.VideoNotSupported += (s, e) => Console.WriteLine("  video not supported: the alternative stream is asked for");

// Live video, info messages and sound
var viewer = Guid.NewGuid();
var video = new FrameQueue<FrameInfo>(100);
var info = new FrameQueue<string>(100);
// The same viewer Guid is used for the sound queue, the detach calls and the PTZ re-attach below.
frameChannel.AttachVideoQueue(viewer, video, info, isFullScreen: true);
var audio = new BrirarelAudioMediaStreamSource();
var speaker = new MediaElement();
var soundSamples = new List<long>();
speaker.SampleReported += (s, sample) => { lock (soundSamples) soundSamples.Add(sample.Timestamp); };
speaker.SetSource(audio);
// Sound is attached only when the channel reports it on; otherwise the audio source gets no data.
if (channel.IsSoundOn)
    frameChannel.AttachSoundQueue(viewer, audio.GetQueue());
var h264 = new H264MediaStreamSource(false);
var screen = new MediaElement();
var videoSamples = new List<long>();
screen.SampleReported += (s, sample) => { lock (videoSamples) videoSamples.Add(sample.Timestamp); };
screen.SetSource(h264);
manager.UpdateCameras();

void ReadInfo()
{
    while (info.Count > 0)
        Console.WriteLine($"  info: {info.Dequeue()}");
}

var until = DateTime.UtcNow.AddSeconds(4);
while (DateTime.UtcNow < until)
{
    // The 100 ms wait lets the loop recheck its four-second deadline when no frame comes; such a
    // pass skips ReadInfo.
    if (!video.GetWaitHandle().WaitOne(100))
        continue;
    var frame = video.Dequeue();
    Console.WriteLine($"  frame {frame.ContentType}, {frame.Frame?.Length} bytes, {Time(frame.TimeStamp)}");
    if (frame.ContentType.Contains("h264"))
    {
        // The resolution is set once, from the first independent frame's SPS; a frame without a
        // readable SPS gives 0 by 0.
        if (!h264.IsResolutionSet() && frame.IsIndependantFrame())
        {
            var size = H264SpsHelper.Read(frame.Frame);
            h264.SetResolution(size.Width, size.Height);
        }
        h264.SetFrame(frame);
    }
    ReadInfo();
}
frameChannel.DetachSoundQueue(viewer);
frameChannel.FullDetachFromQueue(viewer);
speaker.Stop();
screen.Stop();
h264.Stop();
lock (soundSamples)
    Console.WriteLine($"Sound samples: {soundSamples.Count}, timestamps {string.Join(" ", soundSamples.Take(8).Select(t => t / 10000))} ... ms");
lock (videoSamples)
    Console.WriteLine($"H.264 samples: {videoSamples.Count}, timestamps {string.Join(" ", videoSamples.Take(8).Select(t => t / 10000))} ... ms");

// Archive fragments and playback
var fragmentsGot = new ManualResetEventSlim();
var fragments = new List<ArchiveFragment>();
manager.GetArchiveFragments(channel.Id, (s, e) => { lock (fragments) fragments.AddRange(e.Fragments.Fragments); fragmentsGot.Set(); },
                            DateTime.UtcNow.AddHours(-1), DateTime.UtcNow);
// Waits up to 5 s for the first callback, then half a second more in which later callbacks can
// still add fragments.
fragmentsGot.Wait(5000);
Thread.Sleep(500);
lock (fragments)
    foreach (var fragment in fragments)
        Console.WriteLine($"Fragment {Time(fragment.FromTime.ToUniversalTime())} - {Time(fragment.ToTime.ToUniversalTime())}");
if (fragments.Count > 0)
{
    var archive = new FrameQueue<FrameInfo>(100);
    // Playback starts at the FromTime of the smallest fragment by ArchiveFragment's own ordering,
    // converted to UTC.
    frameChannel.AttachVideoArchiveQueue(Guid.NewGuid(), archive, fragments.Min().FromTime.ToUniversalTime(), speed: 300);
    manager.UpdateCameras();
    var end = DateTime.UtcNow.AddSeconds(20);
    while (DateTime.UtcNow < end)
    {
        if (!archive.GetWaitHandle().WaitOne(100))
            continue;
        var frame = archive.Dequeue();
        // An end-of-archive frame stops the loop early; otherwise it ends after 20 seconds.
        Console.WriteLine(frame.EndOfArchive ? "  end of archive" : $"  archive frame {frame.ContentType} {Time(frame.TimeStamp)}");
        if (frame.EndOfArchive)
            break;
    }
}

// PTZ
if (channel.IsPtzOn)
{
    var ptz = manager.GetPtzRequester(channel.Id);
    // Created already set when presets are known, so the wait does not block 5 s for an event that
    // may have fired already.
    var presetsGot = new ManualResetEventSlim(ptz.Presets != null);
    ptz.GotPtzPresets += (s, e) => presetsGot.Set();
    presetsGot.Wait(5000);
    var caps = ptz.PtzCapabilities;
    Console.WriteLine($"PTZ: home {caps.HomePositionSupports}, move to {caps.MoveToSupports}, continuous zoom {caps.ContiniousZoomSupports}, " +
                      $"directions {caps.SupportedMoveDirections}, continuous {caps.SupportedContiniousMoveDirections}; presets {string.Join(", ", ptz.Presets)}");
    // Attaches the same viewer and queues again, this time without isFullScreen.
    frameChannel.AttachVideoQueue(viewer, video, info);
    manager.UpdateCameras();
    ptz.GoToPreset(0);
    Thread.Sleep(1500);
    ptz.Move(1, 2);
    Thread.Sleep(500);
    ptz.Stop();
    Thread.Sleep(1500);
    ReadInfo();
}

manager.SendDeleteUserSession();
Thread.Sleep(500);
Console.WriteLine("Session deleted");
return 0;
