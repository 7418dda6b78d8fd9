using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using CydaTra.BrirarelManagerFiles;
using CydaTra.Utils;
using VideoServer;
using Xunit;

namespace CydaTra.Tests;

/// <summary>The stand-in server with its shipped settings, on free loopback ports, and logins to it.</summary>
public sealed class StandIn : IDisposable
{
    public readonly Settings Settings = Settings.Load(Path.Combine(AppContext.BaseDirectory, "settings.json"));
    public readonly StringWriter Log = new();
    private readonly StandInServer _server;

    /// <summary>A user whose login and password hold characters that a URL query gives a meaning of its own.</summary>
    public const string OddLogin = "guard&co", OddPassword = "p&ss+w#rd 1";

    public StandIn() : this(0) { }

    /// <param name="sessionLimit">In place of the settings' limit, unless 0.</param>
    internal StandIn(int sessionLimit)
    {
        foreach (var server in Settings.Servers)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            server.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        if (sessionLimit > 0)
            Settings.SessionLimit = sessionLimit;
        Settings.Users.Add(new UserSettings { Login = OddLogin, Password = OddPassword, Group = Settings.Users[0].Group });
        _server = new StandInServer(Settings) { Log = TextWriter.Synchronized(Log) };
        _server.Start();
    }

    public int Port => Settings.Servers[0].Port;

    public Guid ChannelId(string name) => Settings.Channels.First(c => c.Name == name).Id;

    public ConfigLoadedEventArgs.StatusResult Login(BrirarelManager manager, string login = "admin", string password = "admin", string scheme = "http", int port = 0)
    {
        // A console caller has no synchronization context; xunit's would hold each test until every
        // BackgroundWorker the library started (one per data connection) ends.
        SynchronizationContext.SetSynchronizationContext(null);
        var loaded = new ManualResetEventSlim();
        var result = ConfigLoadedEventArgs.StatusResult.Fail;
        manager.ConfigLoadedEvent += (s, e) => { result = e.Result; loaded.Set(); };
        manager.GetConfigAsync("127.0.0.1", (port == 0 ? Port : port).ToString(), login, "", password, 0, scheme);
        Assert.True(loaded.Wait(10000), "no configuration answer");
        return result;
    }

    public BrirarelManager LoggedIn(string login = "admin", string password = "admin")
    {
        var manager = PlatformDependentCreator.Instance.GetBrirarelManager();
        Assert.Equal(ConfigLoadedEventArgs.StatusResult.Ok, Login(manager, login, password));
        return manager;
    }

    /// <summary>
    /// How many more connections to the servers stay open after ten more of the given requests than
    /// after a first ten: none where each request lets its connection go back to be used again.
    /// </summary>
    public int ConnectionsKeptBy(Action request)
    {
        int Held() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
            .Count(c => Settings.Servers.Any(s => s.Port == c.RemoteEndPoint.Port) && c.State == TcpState.Established);
        void TenTimes()
        {
            for (var i = 0; i < 10; i++, Thread.Sleep(100))
                request();
            Thread.Sleep(500);
        }
        TenTimes();
        var held = Held();
        TenTimes();
        return Held() - held;
    }

    public static List<T> Take<T>(FrameQueue<T> queue, Func<List<T>, bool> enough, int seconds = 10)
    {
        var taken = new List<T>();
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!enough(taken) && DateTime.UtcNow < deadline)
            if (queue.GetWaitHandle().WaitOne(50))
                taken.Add(queue.Dequeue());
        return taken;
    }

    public void Dispose() => _server.Dispose();
}

/// <summary>
/// A loopback server that reads each connection's request head and hands the connection, with its
/// number from 1, to the given answer; the connection closes when the answer returns.
/// </summary>
public sealed class RawServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public int Connections;

    public RawServer(Action<int, NetworkStream> answer)
    {
        _listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    var number = Interlocked.Increment(ref Connections);
                    new Thread(() =>
                    {
                        using (client)
                        {
                            var stream = client.GetStream();
                            var head = new List<byte>();
                            int b;
                            while ((head.Count < 4 || Encoding.ASCII.GetString(head.TakeLast(4).ToArray()) != "\r\n\r\n") && (b = stream.ReadByte()) >= 0)
                                head.Add((byte)b);
                            try { answer(number, stream); } catch (IOException) { }
                        }
                    }) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
        }) { IsBackground = true }.Start();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public static void Write(Stream stream, string text) => stream.Write(Encoding.UTF8.GetBytes(text));

    public void Dispose() => _listener.Stop();
}
