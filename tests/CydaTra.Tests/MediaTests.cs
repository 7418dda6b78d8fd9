/*
 * Exercises the media layer by feeding frames to H264MediaStreamSource and
 * BrirarelAudioMediaStreamSource, attaching each to a MediaElement with SetSource, and collecting
 * the samples the element reports through SampleReported. Reports come on other threads, so each
 * handler adds to its list under a lock and signals a semaphore or event that the test waits on
 * with a five-second limit. The collected samples are checked only after Stop. Timestamp
 * calculation is checked on its own through TimestampCalculator, and the mu-law decoder against
 * fixed values and across its overloads.
 */
using System.Windows.Controls;
using System.Windows.Media;
using CydaTra.BrirarelManagerFiles;
using CydaTra.Sound;
using Xunit;

namespace CydaTra.Tests;

public class MediaTests
{
    /// <summary>
    /// The single byte marks the frame so each sample can be traced back to the frame it came from;
    /// key only picks the I-frame or P-frame content type.
    /// </summary>
    private static FrameInfo Frame(byte mark, bool key, DateTime time) =>
        new() { Frame = new[] { mark }, ContentType = key ? "video/h264; I-frame" : "video/h264; P-frame", TimeStamp = time };

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void H264SourcePlaysFromTheLastKeyFrameInOrder(bool simpleTimestamps)
    {
        // A console caller has no synchronization context; the source's BackgroundWorkers must not post to xunit's.
        SynchronizationContext.SetSynchronizationContext(null);
        // With simpleTimestamps true every sample timestamp is expected to be 0; with false they
        // must rise from sample to sample.
        var source = new H264MediaStreamSource(simpleTimestamps);
        var element = new MediaElement();
        var samples = new List<MediaStreamSample>();
        var got = new SemaphoreSlim(0);
        // One Release per sample, so each later Wait on the semaphore consumes exactly one
        // reported sample.
        element.SampleReported += (s, sample) => { lock (samples) samples.Add(sample); got.Release(); };
        var t0 = DateTime.UtcNow;
        source.SetResolution(640, 360);
        // Frames 1 to 5 sit 40 ms apart, at 40 to 200 ms, and only 1 and 4 are key frames, so
        // playback is expected to start at frame 4 and never show frames 1 to 3.
        for (byte i = 1; i <= 5; i++)
            source.SetFrame(Frame(i, i == 1 || i == 4, t0.AddMilliseconds(40 * i)));
        element.SetSource(source);

        // Two waits mean two samples, frames 4 and 5.
        Assert.True(got.Wait(5000) && got.Wait(5000));
        // 160 ms is frame 4's time (4 × 40), so the first timestamp handed out belongs to the
        // first frame delivered.
        Assert.Equal(t0.AddMilliseconds(160), source.DequeueTimeStamp());
        // After SetVideoStarted a P-frame is expected through without a new key frame before it.
        source.SetVideoStarted();
        source.SetFrame(Frame(6, false, t0.AddMilliseconds(240)));
        Assert.True(got.Wait(5000));
        // 200 ms is frame 5's time, so timestamps come out one per sample in delivery order, not
        // as the newest frame's.
        Assert.Equal(t0.AddMilliseconds(200), source.DequeueTimeStamp());
        element.Stop();

        var video = samples[0].MediaStreamDescription;
        Assert.Equal(("H264", "640", "360"), (video.MediaAttributes[MediaStreamAttributeKeys.VideoFourCC],
                     video.MediaAttributes[MediaStreamAttributeKeys.Width], video.MediaAttributes[MediaStreamAttributeKeys.Height]));
        // The first byte of each sample's stream is the frame mark: 4, 5, 6 in that order.
        Assert.Equal(new byte[] { 4, 5, 6 }, samples.Select(s => ((MemoryStream)s.Stream).ToArray()[0]));
        var stamps = samples.Select(s => s.Timestamp).ToList();
        if (simpleTimestamps)
            Assert.All(stamps, t => Assert.Equal(0, t));
        else
            Assert.True(stamps[0] < stamps[1] && stamps[1] < stamps[2]);
    }

    [Fact]
    public void SmartTimestampsRiseWithinFrameRateBounds()
    {
        // false is the same setting the playback test uses for rising timestamps.
        var calculator = TimestampCalculator.Create(false);
        var t0 = new DateTime(2026, 12, 18, 9, 0, 0, DateTimeKind.Utc);
        // Irregular, repeated, backward and far-apart frame times.
        var offsetsMs = new[] { 0, 40, 40, 35, 120, 130, 5000, 5040, 5040, 5100, 5140, 9000, 9040 };
        // CalcTimestamp returns ticks; dividing by TicksPerMillisecond gives milliseconds to
        // compare against the bounds.
        var stamps = offsetsMs.Select(ms => calculator.CalcTimestamp(t0.AddMilliseconds(ms)) / (double)TimeSpan.TicksPerMillisecond).ToList();
        Assert.True(stamps[1] > stamps[0]);
        // The lower bound is 1000 / 30 / 2 ≈ 16.7 ms, so the repeated 40 and the backward 35 must
        // still move forward by at least that; the jump from 130 to 5000 must be held to 1500 ms
        // or less.
        for (var i = 2; i < stamps.Count; i++)
            // Steps stay between half of the 30 fps interval and one and a half of the 1 fps one.
            Assert.InRange(stamps[i] - stamps[i - 1], 1000.0 / 30 / 2, 1500);
    }

    [Fact]
    public void MuLawDecodesKnownValuesInAllFourForms()
    {
        // These codes give the two extremes with opposite signs, zero, and a matching positive and
        // negative pair.
        Assert.Equal(new short[] { -32124, 32124, 0, 7164, -7164 },
                     new byte[] { 0x00, 0x80, 0xFF, 0xA3, 0x23 }.Select(MuLawDecoder.MuLawDecode));
        // All 256 possible codes, so the overloads are compared over the whole input range.
        var all = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        var single = all.Select(MuLawDecoder.MuLawDecode).ToArray();
        Assert.Equal(single, MuLawDecoder.MuLawDecode(all));
        MuLawDecoder.MuLawDecode(all, out short[] decoded);
        Assert.Equal(single, decoded);
        // The byte overload writes two bytes per sample, read back with BitConverter in the
        // machine's byte order: 512 bytes for 256 codes.
        MuLawDecoder.MuLawDecode(all, out byte[] bytes);
        Assert.Equal(single, Enumerable.Range(0, 256).Select(i => BitConverter.ToInt16(bytes, 2 * i)));
    }

    [Fact]
    public void MuLawFramesPlayAsPcmWithAdvancingTimestamps()
    {
        var source = new BrirarelAudioMediaStreamSource();
        var element = new MediaElement();
        var samples = new List<(long Timestamp, byte[] Bytes, string CodecData)>();
        var two = new ManualResetEventSlim();
        element.SampleReported += (s, sample) =>
        {
            // Only Count bytes starting at Offset belong to the sample, so the copy starts from
            // there.
            var bytes = new byte[sample.Count];
            sample.Stream.Position = sample.Offset;
            sample.Stream.ReadExactly(bytes);
            lock (samples)
            {
                samples.Add((sample.Timestamp, bytes, sample.MediaStreamDescription.MediaAttributes[MediaStreamAttributeKeys.CodecPrivateData]));
                // The event is set at exactly two samples, once both enqueued frames have played.
                if (samples.Count == 2) two.Set();
            }
        };
        element.SetSource(source);

        // 160 mu-law bytes decode to 160 16-bit samples, 320 bytes, matching the 20 ms step
        // checked below.
        var frame = Enumerable.Range(0, 160).Select(i => (byte)i).ToArray();
        source.GetQueue().Enqueue(new SoundFrameInfo { Frame = frame, SoundFormat = AudioCodec.G711U });
        source.GetQueue().Enqueue(new SoundFrameInfo { Frame = frame, SoundFormat = AudioCodec.G711U });
        Assert.True(two.Wait(5000));
        element.Stop();

        // The first sample must be exactly the byte-form decoding of the frame.
        MuLawDecoder.MuLawDecode(frame, out byte[] pcm);
        Assert.Equal(pcm, samples[0].Bytes);
        Assert.Equal(320, samples[1].Bytes.Length);
        // 320 bytes of 16-bit 8 kHz mono last 20 ms.
        Assert.Equal(new[] { 0L, TimeSpan.FromMilliseconds(20).Ticks }, samples.Select(s => s.Timestamp));
        // WAVEFORMATEX: PCM, 1 channel, 8000 Hz, 16000 B/s, align 2, 16 bits, no extra bytes.
        Assert.Equal("01000100401F0000803E000002001000" + "0000", samples[0].CodecData);

        // A first frame without sound bytes fails its sample's thread, which must not take the process down.
        var empty = new BrirarelAudioMediaStreamSource();
        new MediaElement().SetSource(empty);
        empty.GetQueue().Enqueue(new SoundFrameInfo { Frame = Array.Empty<byte>(), SoundFormat = AudioCodec.G711U });
        Thread.Sleep(300);
        // Count 0 shows the source took the empty frame off its queue; reaching this line shows
        // the process lived through the failure.
        Assert.Equal(0, empty.GetQueue().Count);
    }
}
