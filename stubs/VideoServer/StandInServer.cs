// Stand-in for the video-surveillance server the library talks to: answers configex, data,
// archivefragments, ptz, session_keep_alive and delete_session on loopback, from its settings and
// camera data, as ../shared/protocol.md describes.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace VideoServer;

public class StandInServer : IDisposable
{
    public const string TimeFormat = "dd.MM.yyyy H:mm:ss.fff";
    private static readonly TimeSpan UserSessionLifetime = TimeSpan.FromMinutes(5);

    private readonly Settings _settings;
    private readonly HttpListener _listener = new();
    private readonly Dictionary<Guid, DateTime> _userSessions = new();
    private readonly Dictionary<Guid, List<Query>> _dataSessions = new();
    private readonly Dictionary<Guid, Position> _ptz = new();
    private volatile bool _stopped;

    public readonly DateTime Started = DateTime.UtcNow;
    public TextWriter Log = Console.Out;

    public StandInServer(Settings settings)
    {
        _settings = settings;
        foreach (var server in settings.Servers)
            _listener.Prefixes.Add($"http://{settings.Address}:{server.Port}/");
        foreach (var channel in settings.Channels.Where(c => c.Ptz != null))
        {
            _ptz[channel.Id] = new Position();
            _ptz[channel.Id].MoveTo(channel.Ptz.Home);
        }
    }

    public void Start()
    {
        _listener.Start();
        new Thread(() =>
        {
            while (!_stopped)
            {
                try
                {
                    var context = _listener.GetContext();
                    new Thread(() => Handle(context)) { IsBackground = true }.Start();
                }
                catch (Exception) when (_stopped) { }
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        _stopped = true;
        _listener.Close();
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var q = request.QueryString;
        var cookie = request.Cookies["RelayState"];
        Log.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath}{Regex.Replace(request.Url.Query, "password=[^&]*", "password=***")}" +
                      (cookie != null ? " RelayState=" + cookie.Value : ""));
        try
        {
            var server = _settings.Servers.First(s => s.Port == request.LocalEndPoint.Port);
            var path = request.Url.AbsolutePath.Trim('/').ToLowerInvariant();
            var user = _settings.Users.FirstOrDefault(u => u.Login == q["login"] && u.Password == q["password"]);
            if (user == null)
                Reply(context, "Incorrect login or password");
            else if (path == "configex")
                Reply(context, Configuration(user, q));
            else if (path == "session_keep_alive" || path == "delete_session")
                Reply(context, UserSession(path, q));
            else if (path == "data" && request.HttpMethod == "POST")
                Reply(context, UpdateQueries(server, q, XDocument.Parse(new StreamReader(request.InputStream).ReadToEnd())));
            else if (path == "data")
                SendData(context, q);
            else if (path == "archivefragments")
                Reply(context, ArchiveFragments(server, q));
            else if (path == "ptz")
                Reply(context, Ptz(server, q));
            else
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }
        catch (Exception e)
        {
            Log.WriteLine("  failed: " + e.Message);
            context.Response.Abort();
        }
    }

    private static void Reply(HttpListenerContext context, string text)
    {
        var body = Encoding.UTF8.GetBytes(text);
        context.Response.ContentType = text.StartsWith('<') ? "text/xml; charset=utf-8" : "text/plain; charset=utf-8";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    public static DateTime ParseTime(string text) =>
        DateTime.ParseExact(text, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    private ChannelSettings Channel(string id, ServerSettings server) =>
        _settings.Channels.FirstOrDefault(c => c.Id.ToString() == id && c.Server == server.Id && !c.Disabled);

    #region Configuration and user sessions

    private string Configuration(UserSettings user, NameValueCollection q)
    {
        var now = DateTime.UtcNow;
        if (!user.AllowedAt(now))
            return "This user may not connect to the server at the moment";
        Guid.TryParse(q["sessionid"], out var sessionId);
        lock (_userSessions)
        {
            foreach (var lapsed in _userSessions.Where(s => now - s.Value > UserSessionLifetime).Select(s => s.Key).ToList())
                _userSessions.Remove(lapsed);
            if (!_userSessions.ContainsKey(sessionId) && _settings.SessionLimit > 0 && _userSessions.Count >= _settings.SessionLimit)
                return "The limit of simultaneous connections is reached";
            _userSessions[sessionId] = now;
        }

        var group = user.Group;
        return new XElement("Configuration",
            new XElement("Servers", _settings.Servers.Select(s => new XElement("ServerInfo",
                new XAttribute("Id", s.Id), new XAttribute("Name", s.Name),
                new XAttribute("Url", $"http://{_settings.Address}:{s.Port}"), new XAttribute("ConnectionUrl", $"{_settings.Address}:{s.Port}")))),
            new XElement("Channels", _settings.Channels.Select(c => new XElement("ChannelInfo",
                new XAttribute("Id", c.Id), new XAttribute("Name", c.Name),
                new XAttribute("Description", Convert.ToBase64String(Encoding.UTF8.GetBytes(c.Description ?? ""))),
                new XAttribute("DeviceInfo", $"Stand-in camera {c.Main.Width}x{c.Main.Height}"), new XAttribute("AttachedToServer", c.Server),
                new XAttribute("IsDisabled", c.Disabled), new XAttribute("AllowedArchive", c.Archive), new XAttribute("IsArchivingEnabled", c.Archive),
                new XAttribute("IsSoundOn", c.Sound), new XAttribute("IsSoundArchivingEnabled", c.Sound && c.Archive), new XAttribute("IsPtzOn", c.Ptz != null),
                new XElement("Streams", new[] { ("Main", c.Main), ("Alternative", c.Alternative) }.Where(s => s.Item2 != null)
                    .Select(s => new XElement("StreamInfo", new XAttribute("StreamType", s.Item1),
                        new XAttribute("StreamFormat", s.Item2.Format), new XAttribute("RotationMode", s.Item2.Rotation))))))),
            SecurityObject("RootSecurityObject", _settings.Root),
            new XElement("UserGroup", new XElement("Id", group.Id), new XElement("Name", group.Name),
                group.Rights.Select(r => new XElement(r.Key, r.Value)))).ToString();
    }

    private static XElement SecurityObject(string name, SecObjectSettings secObject) =>
        new(name, new XAttribute("Id", secObject.Id), new XAttribute("Name", secObject.Name),
            new XElement("ChildSecurityObjects", secObject.Children.Select(c => SecurityObject("SecObjectInfo", c))),
            new XElement("ChildChannels", secObject.Channels.Select(c => new XElement("ChannelId", c))));

    private string UserSession(string path, NameValueCollection q)
    {
        Guid.TryParse(q["sessionid"], out var sessionId);
        lock (_userSessions)
        {
            if (!_userSessions.ContainsKey(sessionId) || DateTime.UtcNow - _userSessions[sessionId] > UserSessionLifetime)
                return "Unknown session";
            if (path == "delete_session")
                _userSessions.Remove(sessionId);
            else
                _userSessions[sessionId] = DateTime.UtcNow;
        }
        return "OK";
    }

    #endregion

    #region Data

    private string UpdateQueries(ServerSettings server, NameValueCollection q, XDocument body)
    {
        var queries = new List<Query>();
        foreach (var element in body.Descendants("DataQueryChannelParams"))
        {
            var channel = Channel(element.Element("ChannelId")?.Value, server);
            if (channel != null)
                queries.Add(new Query(element, channel, _ptz.GetValueOrDefault(channel.Id), Started));
        }
        Guid.TryParse(q["session"], out var session);
        lock (_dataSessions)
            _dataSessions[session] = queries;
        return "OK";
    }

    private void SendData(HttpListenerContext context, NameValueCollection q)
    {
        Guid.TryParse(q["session"], out var session);
        var response = context.Response;
        response.SendChunked = true;
        response.ContentType = "multipart/x-mixed-replace; boundary=boundary";
        try
        {
            var output = response.OutputStream;
            output.Write(Encoding.ASCII.GetBytes("--boundary\r\n"));
            output.Flush();
            while (!_stopped)
            {
                List<Query> queries;
                lock (_dataSessions)
                    queries = _dataSessions.GetValueOrDefault(session);
                foreach (var query in queries ?? new List<Query>())
                    query.Emit(DateTime.UtcNow, output);
                Thread.Sleep(10);
            }
        }
        catch (Exception) { }
        finally
        {
            lock (_dataSessions)
                _dataSessions.Remove(session);
            response.Abort();
        }
    }

    private string ArchiveFragments(ServerSettings server, NameValueCollection q)
    {
        var channel = Channel(q["channelid"], server);
        var from = ParseTime(q["fromtime"]);
        var to = ParseTime(q["totime"]);
        var fragments = channel == null || !channel.Archive
            ? new List<(Guid Id, DateTime From, DateTime To)>()
            : Query.Fragments(channel, Started).Where(f => f.From <= to && f.To >= from).ToList();
        return new XElement("ArchiveFragmentsList", new XElement("Fragments", fragments.Select(f => new XElement("ArchiveFragment",
            new XElement("Id", f.Id), new XElement("FromTime", f.From), new XElement("ToTime", f.To))))).ToString();
    }

    #endregion

    #region PTZ

    private string Ptz(ServerSettings server, NameValueCollection q)
    {
        var channel = Channel(q["channelid"], server);
        if (channel?.Ptz == null)
            return "Unknown channel";
        int Number(string name) => int.TryParse(q[name], out var n) ? n : 0;
        var position = _ptz[channel.Id];
        lock (position)
        {
            switch (q["command"])
            {
                case "getcapabilities":
                    return new XElement("CameraCapabilities",
                        new XElement("PtzCapabilities", channel.Ptz.Capabilities.Select(c => new XElement(c.Key, c.Value))),
                        new XElement("Resolution", new XElement("Width", channel.Main.Width), new XElement("Height", channel.Main.Height))).ToString();
                case "getpresets":
                    return new XElement("ArrayOfString", channel.Ptz.Presets.Select(p => new XElement("string", p.Name))).ToString();
                case "startmove":
                    position.Pan += Number("panspeed");
                    position.Tilt += Number("tiltspeed");
                    break;
                case "move":
                    position.Pan += Number("panstep");
                    position.Tilt += Number("tiltstep");
                    break;
                case "startzoom":
                    position.Zoom += Number("speed");
                    break;
                case "zoom":
                    position.Zoom += Number("zoomstep");
                    break;
                case "startchangefocus":
                    position.Focus += Number("speed");
                    position.AutoFocus = false;
                    break;
                case "setautofocus":
                    position.AutoFocus = true;
                    break;
                case "moveto":
                    // Centres the point (x, y) of a width x height picture: a picture's width is 100 pan steps.
                    if (Number("width") <= 0 || Number("height") <= 0)
                        return "Bad size";
                    position.Pan += (Number("x") - Number("width") / 2) * 100 / Number("width");
                    position.Tilt += (Number("height") / 2 - Number("y")) * 100 / Number("height");
                    break;
                case "gohome":
                    position.MoveTo(channel.Ptz.Home);
                    break;
                case "gotopreset":
                    if (Number("index") < 1 || Number("index") > channel.Ptz.Presets.Count)
                        return "Unknown preset";
                    position.MoveTo(channel.Ptz.Presets[Number("index") - 1]);
                    break;
                case "stop":
                    break;
                default:
                    return "Unknown command";
            }
        }
        return "OK";
    }

    #endregion
}
