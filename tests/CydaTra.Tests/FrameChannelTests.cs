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

    internal static FrameInfo KeyFrame(byte[] sps) =>
        new FrameInfo { Frame = sps.Concat(new byte[] { 0, 0, 0, 1, 0x65, 0x88 }).ToArray(), ContentType = "video/h264; I-frame" };

    internal static ChannelDescription H264Channel() =>
        new ChannelDescription { Id = Guid.NewGuid(), Name = "cam", MainStreamFormat = VideoStreamFormats.H264, AlternativetreamFormat = VideoStreamFormats.MJPEG };

    [Fact]
    public void KeyFrameOver1080pRaisesVideoNotSupportedAndTurnsH264Off()
    {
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
        channel.SetVideoFrame(KeyFrame(Sps2160));
        Assert.Equal(1, queue.Count);
        Assert.Equal(1, notSupported);
        Assert.True(channel.Description.DisableH264);
        Assert.Equal("alternative", channel.GetQueriedChannels()[0].streamtype);
    }

    [Fact]
    public void BufferedFramesReachSubscriberInOrderAndLater()
    {
        var channel = new FrameChannel(new ChannelDescription { Id = Guid.NewGuid(), Name = "cam" });
        var queue = new FrameQueue<FrameInfo>(100);
        channel.AttachVideoQueue(Guid.NewGuid(), queue);
        var setAt = new List<DateTime>();
        for (var i = 0; i < 5; i++)
        {
            setAt.Add(DateTime.UtcNow);
            channel.SetVideoFrame(new FrameInfo { Frame = new[] { (byte)i }, ContentType = "image/jpeg" });
            Thread.Sleep(60);
        }
        Assert.True(queue.Count < 5);
        var received = new List<(byte, DateTime)>();
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (received.Count < 5 && DateTime.UtcNow < deadline)
        {
            if (queue.GetWaitHandle().WaitOne(50))
                received.Add((queue.Dequeue().Frame[0], DateTime.UtcNow));
        }
        Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, received.Select(r => r.Item1));
        Assert.All(received, r => Assert.True(r.Item2 > setAt[r.Item1].AddMilliseconds(50)));

        channel.IsBufferingOn = false;
        channel.SetVideoFrame(new FrameInfo { Frame = new byte[] { 9 }, ContentType = "image/jpeg" });
        Assert.Equal(9, queue.Dequeue().Frame[0]);
    }
}
