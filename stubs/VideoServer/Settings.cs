// Stand-in video server: its settings (settings.json) and the camera data each channel plays.
using System.Text.Json;

namespace VideoServer;

public class Settings
{
    public string Address = "127.0.0.1";
    public int SessionLimit;
    public List<ServerSettings> Servers = new();
    public List<UserSettings> Users = new();
    public List<ChannelSettings> Channels = new();
    public SecObjectSettings Root;

    public static Settings Load(string path)
    {
        var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true });
        foreach (var channel in settings.Channels)
            channel.Camera = new CameraData(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), channel.Data));
        return settings;
    }
}

public class ServerSettings { public Guid Id; public string Name; public int Port; }

public class UserSettings
{
    public string Login, Password;
    public int? FromHour, ToHour;
    public GroupSettings Group;

    public bool AllowedAt(DateTime utc) =>
        FromHour == null || ToHour == null || (utc.Hour >= FromHour && utc.Hour < ToHour);
}

public class GroupSettings { public Guid Id; public string Name; public Dictionary<string, bool> Rights = new(); }

public class StreamSettings { public string Format = "MJPEG", Rotation = "None"; public int Width, Height; }

public class FragmentSettings { public Guid Id; public double FromMinutes, ToMinutes; }

/// <summary>A PTZ position: a preset's or home's from the settings, or the one a channel is at now.</summary>
public class Position
{
    public string Name;
    public int Pan, Tilt, Zoom, Focus;
    public bool AutoFocus;

    public void MoveTo(Position other) { Pan = other.Pan; Tilt = other.Tilt; Zoom = other.Zoom; }
}

public class PtzSettings
{
    public Dictionary<string, string> Capabilities = new();
    public Position Home = new();
    public List<Position> Presets = new();
}

public class ChannelSettings
{
    public Guid Id, Server;
    public string Name, Description, Data;
    public bool Disabled, Sound, Archive;
    public StreamSettings Main, Alternative;
    public int Fps = 10;
    public List<FragmentSettings> Fragments = new();
    public PtzSettings Ptz;
    [System.Text.Json.Serialization.JsonIgnore] public CameraData Camera;

    public StreamSettings Stream(string type) => type == "alternative" && Alternative != null ? Alternative : Main;
}

public class SecObjectSettings
{
    public Guid Id;
    public string Name;
    public List<Guid> Channels = new();
    public List<SecObjectSettings> Children = new();
}

/// <summary>A channel's recorded material: JPEG frames, H.264 access units per stream, mu-law sound.</summary>
public class CameraData
{
    public readonly List<byte[]> Jpegs;
    public readonly Dictionary<string, List<byte[]>> H264 = new();
    public readonly byte[] Sound;

    public CameraData(string folder)
    {
        Jpegs = Directory.GetFiles(folder, "*.jpg").OrderBy(f => f).Select(File.ReadAllBytes).ToList();
        foreach (var type in new[] { "main", "alternative" })
        {
            var file = Path.Combine(folder, type + ".h264");
            if (File.Exists(file))
                H264[type] = SplitAccessUnits(File.ReadAllBytes(file));
        }
        var sound = Path.Combine(folder, "sound.ul");
        Sound = File.Exists(sound) ? File.ReadAllBytes(sound) : null;
    }

    /// <summary>Annex B stream cut before each access unit delimiter (00 00 00 01 09).</summary>
    private static List<byte[]> SplitAccessUnits(byte[] data)
    {
        var starts = new List<int>();
        for (var i = 0; i + 4 < data.Length; i++)
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 0 && data[i + 3] == 1 && (data[i + 4] & 0x1F) == 9)
                starts.Add(i);
        starts.Add(data.Length);
        return starts.Zip(starts.Skip(1), (a, b) => data[a..b]).ToList();
    }

    /// <summary>An access unit is a key frame when it holds an IDR slice (NAL type 5).</summary>
    public static bool IsKeyFrame(byte[] unit)
    {
        for (var i = 0; i + 3 < unit.Length; i++)
            if (unit[i] == 0 && unit[i + 1] == 0 && unit[i + 2] == 1 && (unit[i + 3] & 0x1F) == 5)
                return true;
        return false;
    }
}
