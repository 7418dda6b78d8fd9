// Stand-in video server: serves settings.json (or the settings file given) on loopback until stopped.
using VideoServer;

var path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json");
var settings = Settings.Load(path);
using var server = new StandInServer(settings);
server.Start();
Console.WriteLine("Stand-in video server on " + string.Join(", ", settings.Servers.Select(s => $"{settings.Address}:{s.Port} ({s.Name})")));
Thread.Sleep(Timeout.Infinite);
