using System.Windows.Controls;
using System.Windows.Media;
using CydaTra.BrirarelManagerFiles;
using CydaTra.Sound;
using Xunit;

namespace CydaTra.Tests;

public class SoundSourceTests
{
    [Fact]
    public void MuLawFramesPlayAsPcmWithAdvancingTimestamps()
    {
        var source = new BrirarelAudioMediaStreamSource();
        var element = new MediaElement();
        var samples = new List<(long Timestamp, byte[] Bytes, string CodecData)>();
        var two = new ManualResetEventSlim();
        element.SampleReported += (s, sample) =>
        {
            var bytes = new byte[sample.Count];
            sample.Stream.Position = sample.Offset;
            sample.Stream.ReadExactly(bytes);
            lock (samples)
            {
                samples.Add((sample.Timestamp, bytes, sample.MediaStreamDescription.MediaAttributes[MediaStreamAttributeKeys.CodecPrivateData]));
                if (samples.Count == 2) two.Set();
            }
        };
        element.SetSource(source);

        var frame = Enumerable.Range(0, 160).Select(i => (byte)i).ToArray();
        source.GetQueue().Enqueue(new SoundFrameInfo { Frame = frame, SoundFormat = AudioCodec.G711U });
        source.GetQueue().Enqueue(new SoundFrameInfo { Frame = frame, SoundFormat = AudioCodec.G711U });
        Assert.True(two.Wait(5000));
        element.Stop();

        MuLawDecoder.MuLawDecode(frame, out byte[] pcm);
        Assert.Equal(pcm, samples[0].Bytes);
        Assert.Equal(320, samples[1].Bytes.Length);
        // 320 bytes of 16-bit 8 kHz mono last 20 ms.
        Assert.Equal(new[] { 0L, TimeSpan.FromMilliseconds(20).Ticks }, samples.Select(s => s.Timestamp));
        // WAVEFORMATEX: PCM, 1 channel, 8000 Hz, 16000 B/s, align 2, 16 bits, no extra bytes.
        Assert.Equal("01000100401F0000803E000002001000" + "0000", samples[0].CodecData);
    }
}
