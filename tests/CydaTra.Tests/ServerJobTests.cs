/*
 * Runs the library's server-facing jobs end to end: login and configuration, session limits, live
 * video, info and sound, archive queries and playback, PTZ, codec fallback and the relay cookie.
 * Most tests share one StandIn fixture: they log in, attach FrameQueue instances to a FrameChannel
 * under a viewer Guid, call UpdateCameras so the manager acts on the subscriptions, and collect
 * with StandIn.Take until enough has arrived or time runs out. Leave undoes this in order: detach,
 * update, delete the session. Tests that need their own server behaviour use RawServer, which
 * scripts the answer for each numbered connection.
 */
using System.Text;
using CydaTra.BrirarelManagerFiles;
using CydaTra.ConfigObjects;
using CydaTra.Utils;
using Status = CydaTra.ConfigLoadedEventArgs.StatusResult;
using VideoServer;
using Xunit;

namespace CydaTra.Tests;

/// <summary>The jobs that talk to a server, through the library against the stand-in server.</summary>
public class ServerJobTests : IClassFixture<StandIn>
{
    /// <summary>
    /// One StandIn shared by every test in the class; tests that limit, stop or restart a server
    /// create their own.
    /// </summary>
    private readonly StandIn _standIn;

    public ServerJobTests(StandIn standIn)
    {
        _standIn = standIn;
    }

    /// <summary>
    /// UpdateCameras runs after the queue is gone so the manager acts on the change, and the
    /// session is then deleted so it no longer counts toward the server's session limit.
    /// </summary>
    private static void Leave(BrirarelManager manager, FrameChannel channel, Guid viewer)
    {
        channel.FullDetachFromQueue(viewer);
        manager.UpdateCameras();
        manager.SendDeleteUserSession();
    }

    [Fact]
    public void ConfigurationLoadsOrIsRefused()
    {
        var manager = _standIn.LoggedIn();
        var config = manager.ServerConfig;
        // The counts and names checked here come from the settings.json the fixture loads.
        Assert.Equal(2, config.Servers.Count);
        Assert.Equal(new[] { "Gate", "Roof 4K", "Parking" }, config.AvailableChannels.Select(c => c.Name));
        var gate = config.AvailableChannels[0];
        Assert.Equal("Front gate, north side", gate.Description);
        Assert.Equal((VideoStreamFormats.H264, VideoStreamFormats.MJPEG, RotationModes.By90ClockwiseDegree), (gate.MainStreamFormat, gate.AlternativeStreamFormat, gate.AltStreamRotationMode));
        Assert.True(gate.IsSoundOn && gate.IsPtzOn && gate.AllowedArchive);
        Assert.Equal("Outdoor", Assert.Single(config.RootSecObject.ChildSecObjects).Name);
        Assert.Equal(3, config.RootSecObject.GetChildChannels().Count);
        Assert.Equal("Administrators", config.UserGroup.Name);
        Assert.True(config.UserGroup.CanPTZ);
        // Deleting the session keeps it from counting toward the session limit later.
        manager.SendDeleteUserSession();

        // A wrong password, a user refused mobile access, and https against a plain http port each
        // give their own status.
        Assert.Equal(Status.IncorrectLogin, _standIn.Login(PlatformDependentCreator.Instance.GetBrirarelManager(), "admin", "wrong"));
        Assert.Equal(Status.MobileDenied, _standIn.Login(PlatformDependentCreator.Instance.GetBrirarelManager(), "desk", "desk"));
        Assert.Equal(Status.Fail, _standIn.Login(PlatformDependentCreator.Instance.GetBrirarelManager(), scheme: "https"));
        // The login with '&', '+', '#' and a space succeeds only if those characters reach the
        // server intact.
        _standIn.LoggedIn(StandIn.OddLogin, StandIn.OddPassword).SendDeleteUserSession();

        // A name whose UTF-8 bytes come in two reads; a configuration that cannot be read; an answer cut short.
        var good = $"<Configuration>\n  <Servers />\n  <Channels>\n    <ChannelInfo Id=\"{Guid.NewGuid()}\" Name=\"Tür\" AttachedToServer=\"{Guid.NewGuid()}\" IsDisabled=\"false\"><Streams /></ChannelInfo>\n  </Channels>\n</Configuration>";
        // The second body has a ChannelInfo with no Id or Name, which cannot be read; the third
        // repeats the good one.
        var bodies = new[] { good, "<Configuration>\n  <Servers />\n  <Channels>\n    <ChannelInfo IsDisabled=\"false\" />\n  </Channels>\n</Configuration>", good }.Select(Encoding.UTF8.GetBytes).ToArray();
        using var raw = new RawServer((n, s) =>
        {
            // Connections are numbered from 1, so connection n gets body n.
            var body = bodies[n - 1];
            // 0xC3 is the first byte of the two-byte UTF-8 form of ü, so the character is split
            // across two writes 300 ms apart.
            var split = Array.IndexOf(body, (byte)0xC3) + 1;
            // The third answer declares 100 more bytes than it sends and then closes, cutting the
            // answer short.
            RawServer.Write(s, $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length + (n == 3 ? 100 : 0)}\r\nConnection: close\r\n\r\n");
            s.Write(body, 0, split);
            s.Flush();
            Thread.Sleep(300);
            s.Write(body, split, body.Length - split);
        });
        manager = PlatformDependentCreator.Instance.GetBrirarelManager();
        // The first connection gets the good body, whose name must decode as whole characters.
        Assert.Equal(Status.Ok, _standIn.Login(manager, port: raw.Port));
        Assert.Equal("Tür", Assert.Single(manager.ServerConfig.AvailableChannels).Name);
        // The second connection gets the unreadable configuration.
        Assert.Equal(Status.Fail, _standIn.Login(PlatformDependentCreator.Instance.GetBrirarelManager(), port: raw.Port));
        // The third connection gets the body that is cut short.
        Assert.Equal(Status.Fail, _standIn.Login(PlatformDependentCreator.Instance.GetBrirarelManager(), port: raw.Port));
    }

    [Fact]
    public void SessionLimitHoldsUntilASessionIsDeleted()
    {
        // Its own server with room for one session, so other tests' sessions do not interfere.
        using var standIn = new StandIn(sessionLimit: 1);
        var first = standIn.LoggedIn();
        var second = PlatformDependentCreator.Instance.GetBrirarelManager();
        // The second login is refused while the first session is still open.
        Assert.Equal(Status.SessionLimitExcess, standIn.Login(second));

        first.SendDeleteUserSession();
        // The pause gives the delete time to reach the server before the second login is tried
        // again.
        Thread.Sleep(500);
        Assert.Equal(Status.Ok, standIn.Login(second));
    }

    [Fact]
    public void LiveVideoAndInfoReachTheSubscriber()
    {
        var manager = _standIn.LoggedIn(StandIn.OddLogin, StandIn.OddPassword);
        // The login with query-special characters, so data connections must carry it intact as
        // well.
        var channel = manager.GetFrameChannel(_standIn.ChannelId("Parking"));
        var viewer = Guid.NewGuid();
        var video = new FrameQueue<FrameInfo>(100);
        var info = new FrameQueue<string>(10);
        channel.AttachVideoQueue(viewer, video, info);
        manager.UpdateCameras();

        // Take stops at five frames, so exactly five are expected.
        var frames = StandIn.Take(video, f => f.Count >= 5);
        Assert.Equal(5, frames.Count);
        Assert.All(frames, f => Assert.Equal("image/jpeg", f.ContentType));
        Assert.All(frames, f => Assert.InRange(f.TimeStamp, DateTime.UtcNow.AddSeconds(-10), DateTime.UtcNow));
        // The info message carries the channel name.
        Assert.Contains("Parking", Assert.Single(StandIn.Take(info, i => i.Count >= 1)));

        // Update requests let their connections go.
        Assert.True(_standIn.ConnectionsKeptBy(manager.UpdateCameras) < 5);
        Leave(manager, channel, viewer);
    }

    [Fact]
    public void InfoResumesWhenTheServerComesBack()
    {
        // Not disposed with using, because the test stops the server partway through.
        var standIn = new StandIn();
        var manager = standIn.LoggedIn();
        var channel = manager.GetFrameChannel(standIn.ChannelId("Parking"));
        var info = new FrameQueue<string>(10);
        channel.AttachVideoQueue(Guid.NewGuid(), new FrameQueue<FrameInfo>(100), info);
        manager.UpdateCameras();
        Assert.Single(StandIn.Take(info, i => i.Count >= 1));
        // A later update gives the channel new query ids; the new connection after a restart must carry them.
        manager.UpdateCameras();
        // The pause lets the update take effect before the server goes down.
        Thread.Sleep(500);
        standIn.Dispose();
        // The same Settings, so the new server listens on the same ports the manager already uses.
        using var again = new StandInServer(standIn.Settings) { Log = TextWriter.Null };
        again.Start();
        // Messages from before the restart are dropped, so only new ones can pass.
        info.Clear();
        // A longer 15-second window leaves time to reconnect.
        Assert.Contains(StandIn.Take(info, i => i.Any(m => m != null), 15), m => m != null && m.Contains("Parking"));
    }

    [Fact]
    public void DataConnectionIsRenewedAfterABadPartButNotAfterStop()
    {
        // FrameReceiver is used directly, without Login, so the context is cleared here.
        SynchronizationContext.SetSynchronizationContext(null);
        const string head = "HTTP/1.1 200 OK\r\nContent-Type: multipart/x-mixed-replace; boundary=b\r\nConnection: close\r\n\r\n";
        static string Part(string queryId) => $"--b\r\nContent-Type: image/jpeg\r\nContent-Length: 3\r\nQueryId: {queryId}\r\n\r\nabc\r\n";
        // 400 parts 50 ms apart keep this receiver busy for about 20 s, longer than the test.
        using var steady = new RawServer((n, s) =>
        {
            RawServer.Write(s, head);
            for (var i = 0; i < 400; i++, Thread.Sleep(50))
                RawServer.Write(s, Part(Guid.NewGuid().ToString()));
        });
        // Only the first connection sends a part, with a query id that is not a Guid, and then
        // stays silent for 20 s; later connections get just the head and close.
        using var faulty = new RawServer((n, s) =>
        {
            RawServer.Write(s, head);
            if (n == 1)
            {
                RawServer.Write(s, Part("none"));
                Thread.Sleep(20000);
            }
        });
        var busy = new FrameReceiver { Source = new Uri($"http://127.0.0.1:{steady.Port}/data?login=a") };
        var receiver = new FrameReceiver { Source = new Uri($"http://127.0.0.1:{faulty.Port}/data?login=a") };
        busy.Start();
        receiver.Start();

        // A part with a malformed query id ends its connection; the silence after it brings a new one,
        // however busy another receiver is.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // Polls for up to 15 s for the faulty server's second connection.
        while (faulty.Connections < 2 && DateTime.UtcNow < deadline)
            Thread.Sleep(100);
        Assert.Equal(2, faulty.Connections);

        // The new connection ends at once; a stop while the receiver waits to reconnect holds.
        Thread.Sleep(500);
        receiver.Stop();
        busy.Stop();
        // Three seconds with no third connection shows the stop held while a reconnect was
        // pending.
        Thread.Sleep(3000);
        Assert.Equal(2, faulty.Connections);
    }

    [Fact]
    public void SingleServerManagerDeliversLiveFrames()
    {
        // Created directly, not through PlatformDependentCreator, which is what the test means by
        // a single-server manager.
        var manager = new BrirarelManager();
        Assert.Equal(Status.Ok, _standIn.Login(manager));
        var channel = manager.GetFrameChannel(_standIn.ChannelId("Gate"));
        var video = new FrameQueue<FrameInfo>(100);
        // Full screen on Gate is expected to bring h264 frames, Gate's main stream format in the
        // configuration test.
        channel.AttachVideoQueue(Guid.NewGuid(), video, isFullScreen: true);
        manager.UpdateCameras();

        var frames = StandIn.Take(video, f => f.Count(x => x.ContentType.Contains("h264")) >= 3);
        Assert.True(frames.Count(f => f.ContentType.Contains("h264")) >= 3);
        // ClearFrameReciever is called here in place of detaching the queue.
        manager.ClearFrameReciever();
        manager.SendDeleteUserSession();
    }

    [Fact]
    public void LiveSoundArrivesAsG711U()
    {
        var manager = _standIn.LoggedIn();
        var channel = manager.GetFrameChannel(_standIn.ChannelId("Gate"));
        var viewer = Guid.NewGuid();
        var sound = new FrameQueue<SoundFrameInfo>(100);
        // The sound queue is attached to the same viewer that already has a video queue.
        channel.AttachVideoQueue(viewer, new FrameQueue<FrameInfo>());
        channel.AttachSoundQueue(viewer, sound);
        manager.UpdateCameras();

        var frames = StandIn.Take(sound, f => f.Count >= 10);
        Assert.Equal(10, frames.Count);
        // Each live sound frame is 160 bytes of G711U.
        Assert.All(frames, f => Assert.Equal((AudioCodec.G711U, 160, false), (f.SoundFormat, f.Frame.Length, f.IsArchive)));
        channel.DetachSoundQueue(viewer);
        Leave(manager, channel, viewer);
    }

    [Fact]
    public void ArchivePlaysThroughFragmentsToTheEnd()
    {
        var manager = _standIn.LoggedIn();
        var channel = manager.GetFrameChannel(_standIn.ChannelId("Parking"));
        // The fragments are queried first so playback can start at the earliest one.
        var fragments = Query(manager, "Parking");
        var viewer = Guid.NewGuid();
        var archive = new FrameQueue<FrameInfo>(1000);
        // Speed 600 lets playback reach the end inside Take's 20-second window.
        channel.AttachVideoArchiveQueue(viewer, archive, fragments[0].FromTime.ToUniversalTime(), speed: 600);
        manager.UpdateCameras();

        // Collection stops at the frame flagged EndOfArchive, which carries no picture.
        var frames = StandIn.Take(archive, f => f.Any(x => x.EndOfArchive), 20);
        Assert.True(frames.Last().EndOfArchive);
        var pictures = frames.Where(f => !f.EndOfArchive).ToList();
        Assert.True(pictures.Count >= 3);
        Assert.All(pictures, f => Assert.True(f.IsArchive && f.ContentType == "image/jpeg"));
        // Every picture's time must fall inside one of the queried fragments.
        Assert.All(pictures, f => Assert.Contains(fragments, g => f.TimeStamp >= g.FromTime.ToUniversalTime() && f.TimeStamp <= g.ToTime.ToUniversalTime()));
        Leave(manager, channel, viewer);
    }

    private List<ArchiveFragment> Query(BrirarelManager manager, string channel)
    {
        var fragments = new List<ArchiveFragment>();
        // Two answers, one from each of the configuration's two servers.
        var answers = new CountdownEvent(2);
        manager.GetArchiveFragments(_standIn.ChannelId(channel), (s, e) => { lock (fragments) fragments.AddRange(e.Fragments.Fragments); answers.Signal(); },
                                    DateTime.UtcNow.AddHours(-1), DateTime.UtcNow);
        Assert.True(answers.Wait(5000), "each server answers");
        // Sorted with ArchiveFragment's own ordering, so fragments[0] is the earliest.
        return fragments.OrderBy(f => f).ToList();
    }

    [Fact]
    public void ArchiveFragmentsComeFromEveryServer()
    {
        var manager = _standIn.LoggedIn(StandIn.OddLogin, StandIn.OddPassword);
        var fragments = Query(manager, "Parking");
        Assert.Equal(2, fragments.Count);
        // The two fragments must not overlap, and the first spans 10 minutes.
        Assert.True(fragments[0].ToTime < fragments[1].FromTime);
        Assert.Equal(TimeSpan.FromMinutes(10), fragments[0].ToTime - fragments[0].FromTime);
        manager.SendDeleteUserSession();
    }

    [Fact]
    public void PtzCapsAndPresetsArriveAndPresetMovesTheCamera()
    {
        var manager = _standIn.LoggedIn(StandIn.OddLogin, StandIn.OddPassword);
        var ptz = manager.GetPtzRequester(_standIn.ChannelId("Gate"));
        // Before the capabilities arrive, Zoom and Move have nothing to go by.
        ptz.Zoom(0);
        ptz.Move(0, 0);
        ptz.Stop();
        // Starting set when presets are already there keeps an event raised before the handler was
        // added from being missed.
        var presets = new ManualResetEventSlim(ptz.Presets != null);
        ptz.GotPtzPresets += (s, e) => presets.Set();
        Assert.True(presets.Wait(5000));
        Assert.True(ptz.PtzCapabilities.MoveToSupports);
        Assert.Equal(PanTiltDirection.Any, ptz.PtzCapabilities.SupportedMoveDirections);
        Assert.Equal(new[] { "Gate", "Road" }, ptz.Presets);

        var channel = manager.GetFrameChannel(_standIn.ChannelId("Gate"));
        var viewer = Guid.NewGuid();
        var info = new FrameQueue<string>(100);
        channel.AttachVideoQueue(viewer, new FrameQueue<FrameInfo>(), info);
        manager.UpdateCameras();
        // Preset index 1 is "Road", which is expected to put Pan -45, Tilt 5 and Zoom 4 into the
        // info messages.
        ptz.GoToPreset(1);
        var messages = StandIn.Take(info, i => i.Any(m => m.Contains("Pan=\"-45\"")));
        Assert.Contains(messages, m => m.Contains("Pan=\"-45\" Tilt=\"5\" Zoom=\"4\""));

        // The centre of the picture's right half, upper quarter: a quarter picture right and up.
        ptz.MoveTo(0.75, 0.25);
        ptz.SetAutoFocus();
        const string moved = "Pan=\"-20\" Tilt=\"30\" Zoom=\"4\" Focus=\"0\" AutoFocus=\"true\"";
        Assert.Contains(StandIn.Take(info, i => i.Any(m => m.Contains(moved))), m => m.Contains(moved));

        // Commands let their connections go.
        Assert.True(_standIn.ConnectionsKeptBy(ptz.SetAutoFocus) < 5);
        Leave(manager, channel, viewer);
    }

    [Fact]
    public void TooLargeH264FallsBackToTheAlternativeStream()
    {
        var manager = _standIn.LoggedIn();
        var channel = manager.GetFrameChannel(_standIn.ChannelId("Roof 4K"));
        var notSupported = new ManualResetEventSlim();
        channel.VideoNotSupported += (s, e) => notSupported.Set();
        var viewer = Guid.NewGuid();
        var video = new FrameQueue<FrameInfo>(100);
        channel.AttachVideoQueue(viewer, video, isFullScreen: true);
        manager.UpdateCameras();

        // The channel must report VideoNotSupported first, then keep delivering JPEG frames.
        Assert.True(notSupported.Wait(10000));
        var frames = StandIn.Take(video, f => f.Count(x => x.ContentType == "image/jpeg") >= 3);
        // No h264 frame at all may reach the queue once the fallback is in place.
        Assert.DoesNotContain(frames, f => f.ContentType.Contains("h264"));
        Assert.True(frames.Count >= 3);
        Leave(manager, channel, viewer);
    }

    [Fact]
    public void RelayStateCookieGoesWithRequests()
    {
        // RelayState is static, so it is reset in finally to keep other tests from sending the
        // cookie.
        WebRequestFactory.RelayState = "relay-42";
        try
        {
            var manager = _standIn.LoggedIn();
            var caps = new ManualResetEventSlim();
            manager.GetPtzRequester(_standIn.ChannelId("Gate")).GotPtzCaps += (s, e) => caps.Set();
            Assert.True(caps.Wait(5000));
            manager.SendDeleteUserSession();
            var deadline = DateTime.UtcNow.AddSeconds(5);
            // Waits until the delete request shows up in the server log before checking.
            while (!Seen("GET /delete_session") && DateTime.UtcNow < deadline)
                Thread.Sleep(50);
        }
        finally
        {
            WebRequestFactory.RelayState = null;
        }
        // Configuration, PTZ and delete requests must each have carried the cookie.
        Assert.True(Seen("GET /configex") && Seen("GET /ptz") && Seen("GET /delete_session"));
    }

    /// <summary>
    /// Searches the fixture's shared server log for a request line that carries the cookie value.
    /// </summary>
    private bool Seen(string request) =>
        _standIn.Log.ToString().Split('\n').Any(l => l.StartsWith(request) && l.Contains("RelayState=relay-42"));
}
