// Stand-in video server: one query of a data session (one DataQueryChannelParams of the last update),
// writing the multipart parts it asks for when they fall due.
using System.Text;
using System.Xml.Linq;

namespace VideoServer;

/// <summary>
/// Keeps one query's pacing between calls: the caller passes the current time to Emit, and each
/// call writes only the parts then due, advancing the next due times, the frame index, the sound
/// offset and, for the archive, the playback position; _done ends it after a single-frame answer or
/// the end of the archive.
/// </summary>
public class Query
{
    /// <summary>
    /// Sound goes out in 20 ms chunks of 20 × 8 = 160 bytes.
    /// </summary>
    private const int SoundFrameMs = 20;
    private const int SoundBytesPerMs = 8;

    private readonly Dictionary<string, string> _params;
    private readonly ChannelSettings _channel;
    private readonly Position _ptz;
    private readonly DateTime _serverStarted;
    private readonly Guid _queryId;
    private readonly bool _archive;
    private readonly double _intervalMs;
    private readonly List<byte[]> _h264;
    private DateTime _nextFrame, _nextSound, _nextInfo, _position;
    private int _frame, _soundOffset;
    private bool _done;

    public Query(XElement element, ChannelSettings channel, Position ptz, DateTime serverStarted)
    {
        // Child element names become keys; a name that repeats makes ToDictionary throw.
        _params = element.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
        _channel = channel;
        _ptz = ptz;
        _serverStarted = serverStarted;
        // QueryId must be present and a Guid, or the constructor throws.
        _queryId = Guid.Parse(_params["QueryId"]);
        _archive = Param("IsArchive") == "true";
        // A positive fps parameter wins over the channel's rate, e.g. fps 25 gives 40 ms between
        // frames.
        _intervalMs = 1000.0 / (int.TryParse(Param("fps"), out var fps) && fps > 0 ? fps : channel.Fps);
        var streamType = _archive ? "main" : Param("streamtype") == "alternative" && channel.Alternative != null ? "alternative" : "main";
        // _h264 stays null unless raw H.264 is asked for, the chosen stream is H264 and the camera
        // has units for it; otherwise JPEGs are sent.
        if (Param("rawh264") == "true" && channel.Stream(streamType).Format == "H264")
            channel.Camera.H264.TryGetValue(streamType, out _h264);
    }

    /// <summary>
    /// An empty value counts as missing.
    /// </summary>
    private string Param(string name) => _params.TryGetValue(name, out var value) && value.Length > 0 ? value : null;

    /// <summary>The channel's fragments, placed relative to the server's start.</summary>
    public static IEnumerable<(Guid Id, DateTime From, DateTime To)> Fragments(ChannelSettings channel, DateTime serverStarted) =>
        channel.Fragments.Select(f => (f.Id, serverStarted.AddMinutes(f.FromMinutes), serverStarted.AddMinutes(f.ToMinutes))).OrderBy(f => f.Item2);

    public void Emit(DateTime now, Stream output)
    {
        if (_done)
            return;
        if (Param("isinfochannel") == "true")
        {
            if (now < _nextInfo)
                return;
            _nextInfo = now.AddSeconds(1);
            // Locks the PTZ position so its values are read together; with no PTZ the lock is on a
            // new object and guards nothing.
            lock (_ptz ?? new Position())
                Write(output, "text/xml", Encoding.UTF8.GetBytes(new XElement("ChannelState", new XAttribute("ChannelId", _channel.Id),
                    new XAttribute("Name", _channel.Name), new XAttribute("Time", now.ToString(StandInServer.TimeFormat, System.Globalization.CultureInfo.InvariantCulture)),
                    _ptz == null ? null : new[] { new XAttribute("Pan", _ptz.Pan), new XAttribute("Tilt", _ptz.Tilt), new XAttribute("Zoom", _ptz.Zoom),
                                                  new XAttribute("Focus", _ptz.Focus), new XAttribute("AutoFocus", _ptz.AutoFocus) }).ToString()), false, now);
        }
        else if (Param("oneframeonly") == "true")
        {
            var start = Param("starttime");
            // With starttime the single JPEG is flagged archive and stamped at that time,
            // otherwise live and stamped now.
            Write(output, "image/jpeg", _channel.Camera.Jpegs[0], start != null, start == null ? now : StandInServer.ParseTime(start));
            _done = true;
        }
        else if (_archive)
            EmitArchive(now, output);
        else
            EmitLive(now, output);
    }

    private void EmitLive(DateTime now, Stream output)
    {
        if (now >= _nextFrame)
        {
            WriteFrame(output, false, now);
            // Steps one interval from the last due time unless that is already behind, then
            // restarts from now, so no burst follows a delay: interval 40, due 1000, now 1100
            // gives 1140, not 1040.
            _nextFrame = _nextFrame == default || _nextFrame.AddMilliseconds(_intervalMs) < now ? now.AddMilliseconds(_intervalMs) : _nextFrame.AddMilliseconds(_intervalMs);
        }
        if (Param("sound") != "on" || !_channel.Sound || _channel.Camera.Sound == null)
            return;
        if (_nextSound == default)
            _nextSound = now;
        // Sound, unlike video, catches up: every missed 20 ms chunk is written in this call.
        while (now >= _nextSound)
        {
            Write(output, "audio/g711u", NextSound(SoundFrameMs * SoundBytesPerMs), false, now);
            _nextSound = _nextSound.AddMilliseconds(SoundFrameMs);
        }
    }

    private void EmitArchive(DateTime now, Stream output)
    {
        if (now < _nextFrame)
            return;
        _nextFrame = now.AddMilliseconds(_intervalMs);
        var forward = Param("isforward") != "false";
        var speed = double.TryParse(Param("speed"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 1;
        if (_position == default)
            _position = StandInServer.ParseTime(Param("starttime"));

        // Inside a fragment, or else the nearest fragment edge ahead; past the last one the archive ends.
        var fragments = Fragments(_channel, _serverStarted).ToList();
        // Forward finds the first fragment ending after the position, backward the last one
        // starting before it.
        var fragment = forward ? fragments.FirstOrDefault(f => f.To > _position) : fragments.LastOrDefault(f => f.From < _position);
        if (fragment == default)
        {
            Write(output, "text/html", Encoding.UTF8.GetBytes("<html><body>End of archive</body></html>"), true, _position);
            _done = true;
            return;
        }
        // A position in a gap jumps to the fragment's start going forward, or its end going
        // backward.
        _position = forward ? (_position < fragment.From ? fragment.From : _position) : (_position > fragment.To ? fragment.To : _position);
        WriteFrame(output, true, _position);
        if (Param("sound") == "on" && _channel.Sound && _channel.Camera.Sound != null)
            Write(output, "audio/g711u", NextSound((int)(_intervalMs * speed) * SoundBytesPerMs), true, _position);
        // At speed 300 and 40 ms per frame, each frame moves the position 12 seconds.
        _position = _position.AddMilliseconds(_intervalMs * speed * (forward ? 1 : -1));
    }

    private void WriteFrame(Stream output, bool archive, DateTime time)
    {
        if (_h264 != null)
        {
            // Units and JPEGs repeat in a loop driven by one counter, so the sequence continues
            // across calls.
            var unit = _h264[_frame++ % _h264.Count];
            Write(output, CameraData.IsKeyFrame(unit) ? "video/h264; I-frame" : "video/h264; P-frame", unit, archive, time);
        }
        else
            Write(output, "image/jpeg", _channel.Camera.Jpegs[_frame++ % _channel.Camera.Jpegs.Count], archive, time);
    }

    private byte[] NextSound(int length)
    {
        var sound = _channel.Camera.Sound;
        var result = new byte[length];
        // The sound clip wraps around, with the offset kept between calls.
        for (var i = 0; i < length; i++, _soundOffset = (_soundOffset + 1) % sound.Length)
            result[i] = sound[_soundOffset];
        return result;
    }

    private void Write(Stream output, string contentType, byte[] body, bool archive, DateTime time)
    {
        // Each part is headers, a blank line, the body, then the boundary line, flushed at once;
        // the timestamp is the UTC-marked time's ToBinary value.
        var header = $"Content-Type: {contentType}\r\nContent-Length: {body.Length}\r\nSubContent-Type: {(archive ? "archive" : "live")}\r\n" +
                     $"BinaryTimestamp: {DateTime.SpecifyKind(time, DateTimeKind.Utc).ToBinary()}\r\nQueryId: {_queryId}\r\n\r\n";
        output.Write(Encoding.ASCII.GetBytes(header));
        output.Write(body);
        output.Write(Encoding.ASCII.GetBytes("\r\n--boundary\r\n"));
        output.Flush();
    }
}
