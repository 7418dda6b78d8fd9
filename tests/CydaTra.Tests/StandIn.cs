using System.Net;
using System.Net.Sockets;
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
        _server = new StandInServer(Settings) { Log = TextWriter.Synchronized(Log) };
        _server.Start();
    }

    public int Port => Settings.Servers[0].Port;

    public Guid ChannelId(string name) => Settings.Channels.First(c => c.Name == name).Id;

    public ConfigLoadedEventArgs.StatusResult Login(BrirarelManager manager, string login = "admin", string password = "admin", string scheme = "http")
    {
        // A console caller has no synchronization context; xunit's would hold each test until every
        // BackgroundWorker the library started (one per data connection) ends.
        SynchronizationContext.SetSynchronizationContext(null);
        var loaded = new ManualResetEventSlim();
        var result = ConfigLoadedEventArgs.StatusResult.Fail;
        manager.ConfigLoadedEvent += (s, e) => { result = e.Result; loaded.Set(); };
        manager.GetConfigAsync("127.0.0.1", Port.ToString(), login, "", password, 0, scheme);
        Assert.True(loaded.Wait(10000), "no configuration answer");
        return result;
    }

    public BrirarelManager LoggedIn()
    {
        var manager = PlatformDependentCreator.Instance.GetBrirarelManager();
        Assert.Equal(ConfigLoadedEventArgs.StatusResult.Ok, Login(manager));
        return manager;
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
