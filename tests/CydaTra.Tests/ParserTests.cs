/*
 * Checks multipart parsing and the timestamp and enum helpers. MainParser reads from a stream that
 * hands out at most seven bytes per read, so boundaries, header lines and bodies are split across
 * reads. Each GetNextData returns one part's body and leaves that part's headers in the parser's
 * properties until the next call; at the end of the stream it returns null. The second test walks
 * ParseTimestamp's fallbacks from one argument to the next, then TryParseEnum and IsEqual.
 */
using System.Text;
using CydaTra.BrirarelManagerFiles;
using CydaTra.Utils;
using Xunit;

namespace CydaTra.Tests;

public class ParserTests
{
    /// <summary>Hands out at most seven bytes a read, as a slow connection does.</summary>
    private class TrickleStream : MemoryStream
    {
        public TrickleStream(byte[] data) : base(data) { }
        /// <summary>
        /// At most seven bytes per read, whatever count the caller asks for.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 7));
    }

    [Fact]
    public void MainParserReadsPartsSplitAcrossReads()
    {
        var time = new DateTime(2026, 12, 18, 9, 30, 15, 250, DateTimeKind.Utc);
        var queryId = Guid.NewGuid();
        // The first part sizes its body with Content-Length and the second with DataLen, so both
        // headers must be honoured; X-Unknown is expected to be skipped.
        var stream = "--boundary\r\nX-Unknown: skipped\r\nContent-Type: image/jpeg\r\nContent-Length: 5\r\nSubContent-Type: archive\r\n" +
                     $"BinaryTimestamp: {time.ToBinary()}\r\nQueryId: {queryId}\r\n\r\nABCDE\r\n" +
                     "--boundary\r\nContent-Type: audio/g711u\r\nDataLen: 3\r\nSubContent-Type: live\r\n" +
                     "ZonedTimeStamp: 18.12.2026 9:30:15.250\r\nTimeStamp: 18.12.2026 9:30:15\r\n\r\nxyz\r\n";
        var parser = new MainParser(new TrickleStream(Encoding.ASCII.GetBytes(stream)));

        Assert.Equal("ABCDE", Encoding.ASCII.GetString(parser.GetNextData()));
        // Headers read from the first part, checked before the next call replaces them.
        Assert.Equal(("image/jpeg", "archive", time.ToBinary().ToString(), queryId.ToString()),
                     (parser.ContentType, parser.SubContentType, parser.BinaryTimestamp, parser.QueryId));

        Assert.Equal("xyz", Encoding.ASCII.GetString(parser.GetNextData()));
        Assert.Equal(("audio/g711u", "live", "18.12.2026 9:30:15.250", "18.12.2026 9:30:15"),
                     (parser.ContentType, parser.SubContentType, parser.ZonedTimeStamp, parser.TimeStamp));

        // Null, not an empty array, marks the end of the stream.
        Assert.Null(parser.GetNextData());
    }

    [Fact]
    public void TimestampsPreferBinaryThenZonedThenPlainElseNow()
    {
        var utils = PlatformDependentCreator.Instance.GetUtils();
        var time = new DateTime(2026, 12, 18, 9, 30, 15, 250, DateTimeKind.Utc);
        // The binary value wins even though the other two parse to a different time.
        Assert.Equal(time, utils.ParseTimestamp(time.ToBinary().ToString(), "01.01.2020 0:00:00.000", "01.01.2020 0:00:00"));
        // A null binary value falls through to the zoned text, which carries the milliseconds.
        Assert.Equal(time, utils.ParseTimestamp(null, "18.12.2026 9:30:15.250", "01.01.2020 0:00:00"));
        // The plain text has no milliseconds, so the result is 250 ms before the full time.
        Assert.Equal(time.AddMilliseconds(-250), utils.ParseTimestamp("", "", "18.12.2026 9:30:15"));
        var before = DateTime.UtcNow;
        // When nothing parses the result is the current UTC time, bracketed by readings taken
        // before and after.
        Assert.InRange(utils.ParseTimestamp("not a number", "not a time", null), before, DateTime.UtcNow);

        Assert.True(utils.TryParseEnum("g711u", out AudioCodec codec));
        Assert.Equal(AudioCodec.G711U, codec);
        // The leading slash makes the name no longer match, so it is refused.
        Assert.False(utils.TryParseEnum("/g711u", out codec));
        Assert.True(0d.IsEqual(0d));
    }
}
