/*
 * Exercises FrameChannel against FrameQueue subscribers: which queries GetQueriedChannels builds
 * from the attached video, archive and sound queues, how buffering delays frames, and what an
 * H.264 key frame above 1080p does. The helpers give a channel with H.264 on main and MJPEG on the
 * alternative stream, and a key frame built from a given SPS, from which the channel is expected
 * to read the picture size. Query ids are compared before and after each change, since a changed
 * request is expected to get a new id.
 */
using CydaTra.BrirarelManagerFiles;
using CydaTra.ConfigObjects;
using CydaTra.Utils;
using Xunit;

namespace CydaTra.Tests;

public class FrameChannelTests
{
    // SPS NAL units as x264 writes them: 1920x1080 is coded as 1088 lines and cropped.
    internal static readonly byte[] Sps1080 = Convert.FromHexString("00000167640028acd940780227e5c044000003000400000300c83c60c658");
    internal static readonly byte[] Sps2160 = Convert.FromHexString("00000167640033acd9403c0043ec0440000003004000000c83c60c6580");

    /// <summary>
    /// The SPS is followed by a four-byte start code and a NAL header of 0x65, whose low five bits
    /// give type 5, an IDR slice, so the frame carries both the size and a key picture.
    /// </summary>
    internal static FrameInfo KeyFrame(byte[] sps) =>
        new FrameInfo { Frame = sps.Concat(new byte[] { 0, 0, 0, 1, 0x65, 0x88 }).ToArray(), ContentType = "video/h264; I-frame" };

    internal static ChannelDescription H264Channel() =>
        new ChannelDescription { Id = Guid.NewGuid(), Name = "cam", MainStreamFormat = VideoStreamFormats.H264, AlternativeStreamFormat = VideoStreamFormats.MJPEG };

    [Fact]
    public void KeyFrameOver1080pRaisesVideoNotSupportedAndTurnsH264Off()
    {
        // Buffering is off, so each frame reaches the queue at once and the counts can be read
        // right after SetVideoFrame.
        var channel = new FrameChannel(H264Channel()) { IsBufferingOn = false };
        var queue = new FrameQueue<FrameInfo>();
        channel.AttachVideoQueue(Guid.NewGuid(), queue);
        var notSupported = 0;
        channel.VideoNotSupported += (s, e) => notSupported++;

        channel.GetQueriedChannels();
        channel.SetVideoFrame(KeyFrame(Sps1080));
        Assert.Equal(1, queue.Count);
        Assert.Equal(0, notSupported);

        channel.GetQueriedChannels();
        // The 2160 frame is expected to be dropped rather than queued, to raise VideoNotSupported
        // once, and to set DisableH264 on the channel's description, so the next live query falls
        // back to the alternative stream, MJPEG here.
        channel.SetVideoFrame(KeyFrame(Sps2160));
        Assert.Equal(1, queue.Count);
        Assert.Equal(1, notSupported);
        Assert.True(channel.Description.DisableH264);
        Assert.Equal("alternative", channel.GetQueriedChannels()[0].streamtype);
    }

    [Fact]
    public void BufferedFramesReachSubscriberInOrderAndLater()
    {
        const int bufferMs = 700;
        var channel = new FrameChannel(new ChannelDescription { Id = Guid.NewGuid(), Name = "cam" }, bufferMs);
        var queue = new FrameQueue<FrameInfo>(100);
        channel.AttachVideoQueue(Guid.NewGuid(), queue);
        var setAt = new List<DateTime>();
        for (var i = 0; i < 5; i++)
        {
            setAt.Add(DateTime.UtcNow);
            channel.SetVideoFrame(new FrameInfo { Frame = new[] { (byte)i }, ContentType = "image/jpeg" });
            Thread.Sleep(150);
        }
        // Frames are set 150 ms apart, so the last is set about 600 ms after the first and is due
        // about 1300 ms after it; when the loop ends at about 750 ms it cannot have arrived yet.
        Assert.True(queue.Count < 5);
        var received = new List<(byte, DateTime)>();
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (received.Count < 5 && DateTime.UtcNow < deadline)
        {
            if (queue.GetWaitHandle().WaitOne(50))
                received.Add((queue.Dequeue().Frame[0], DateTime.UtcNow));
        }
        Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, received.Select(r => r.Item1));
        // Each frame must arrive no sooner than 630 ms, 0.9 of the 700 ms buffer, after it was
        // set, and the ids show the delay keeps their order.
        Assert.All(received, r => Assert.True(r.Item2 >= setAt[r.Item1].AddMilliseconds(0.9 * bufferMs)));

        channel.IsBufferingOn = false;
        channel.SetVideoFrame(new FrameInfo { Frame = new byte[] { 9 }, ContentType = "image/jpeg" });
        Assert.Equal(9, queue.Dequeue().Frame[0]);
    }

    [Fact]
    public void QueriesFollowTheSubscribers()
    {
        var channel = new FrameChannel(H264Channel());
        Assert.Empty(channel.GetQueriedChannels());

        var small = Guid.NewGuid();
        channel.AttachVideoQueue(small, new FrameQueue<FrameInfo>(), new FrameQueue<string>(), 320, 240, fps: 5);
        var queries = channel.GetQueriedChannels();
        var live = queries[0];
        // With one small subscriber the live query asks for the alternative stream at its 320x240
        // and 5 fps, all sent as strings, without raw H.264 and with no full-screen value.
        Assert.Equal((channel.RealTimeQueryId, false, "alternative", "false", "320", "240", "5", null), (live.QueryId, live.IsArchive, live.streamtype, live.rawh264, live.resolutionx, live.resolutiony, live.fps, live.fullscreen));
        // The H.264 channel also asks for one JPEG frame now, and info about the channel.
        Assert.Equal((channel.AdvancedQueryId, "true", "", "false"), (queries[1].QueryId, queries[1].oneframeonly, queries[1].starttime, queries[1].rawh264));
        Assert.Equal((channel.InfoQueryId, "true"), (queries[2].QueryId, queries[2].isinfochannel));

        // A full-screen subscriber with sound moves the live query to the main stream with raw
        // H.264, full screen on and G.711 mu-law sound.
        var full = Guid.NewGuid();
        var before = channel.RealTimeQueryId;
        channel.AttachVideoQueue(full, new FrameQueue<FrameInfo>(), isFullScreen: true);
        channel.AttachSoundQueue(full, new FrameQueue<SoundFrameInfo>());
        live = channel.GetQueriedChannels()[0];
        Assert.NotEqual(before, live.QueryId);
        Assert.Equal((channel.RealTimeQueryId, "main", "true", "on", "on", "g711u"), (live.QueryId, live.streamtype, live.rawh264, live.fullscreen, live.sound, live.soundformat));

        before = channel.RealTimeQueryId;
        channel.FullDetachFromQueue(full);
        Assert.NotEqual(before, channel.RealTimeQueryId);
        before = channel.RealTimeQueryId;
        var archiveBefore = channel.ArchiveQueryId;
        // A new fps renews both the live and the archive id and replaces the subscriber's 5.
        channel.UpdateFps(10);
        Assert.NotEqual(before, channel.RealTimeQueryId);
        Assert.NotEqual(archiveBefore, channel.ArchiveQueryId);
        Assert.Equal("10", channel.GetQueriedChannels()[0].fps);
        channel.FullDetachFromQueue(small);

        var start = new DateTime(2026, 12, 18, 9, 5, 7, 250, DateTimeKind.Utc);
        channel.AttachVideoArchiveQueue(Guid.NewGuid(), new FrameQueue<FrameInfo>(), start, 2, false);
        queries = channel.GetQueriedChannels();
        var archive = queries[0];
        // The start time is written as day.month.year, the hour without a leading zero, then
        // minutes, seconds and milliseconds; the speed 2 and the false direction come through as
        // strings.
        Assert.Equal((channel.ArchiveQueryId, true, "18.12.2026 9:05:07.250", "2", "false", "false"),
                     (archive.QueryId, archive.IsArchive, archive.starttime, archive.speed, archive.isforward, archive.rawh264));
        Assert.Equal(("true", "18.12.2026 9:05:07.250"), (queries[1].oneframeonly, queries[1].starttime));

        // One archive frame of an H.264 channel is asked for by the one-frame request alone.
        channel.AttachVideoArchiveQueue(Guid.NewGuid(), new FrameQueue<FrameInfo>(), start, oneFrameOnly: true);
        var single = Assert.Single(channel.GetQueriedChannels());
        Assert.Equal((channel.AdvancedQueryId, "true", true), (single.QueryId, single.oneframeonly, single.IsArchive));

        // Archive sound comes under the archive query; live video keeps the live query's id.
        var viewer = Guid.NewGuid();
        var archiveViewer = Guid.NewGuid();
        channel.AttachVideoQueue(viewer, new FrameQueue<FrameInfo>());
        channel.AttachVideoArchiveQueue(archiveViewer, new FrameQueue<FrameInfo>(), start);
        channel.AttachSoundQueue(archiveViewer, new FrameQueue<SoundFrameInfo>());
        queries = channel.GetQueriedChannels();
        Assert.Equal((channel.RealTimeQueryId, false, null), (queries[0].QueryId, queries[0].IsArchive, queries[0].sound));
        Assert.Equal((channel.ArchiveQueryId, true, "on"), (queries[3].QueryId, queries[3].IsArchive, queries[3].sound));
        channel.FullDetachFromQueue(archiveViewer);
        channel.FullDetachFromQueue(viewer);
    }
}
