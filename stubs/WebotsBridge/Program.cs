// Stands in for Webots and its robot bridge controller, which cannot be had here.
// dotnet run --project stubs/WebotsBridge [port]: listens on 127.0.0.1, on the port given, else 15070.
using WebotsBridge;

var port = args.Length > 0 ? int.Parse(args[0]) : 15070;
using var server = new WebotsBridgeServer(port);
server.Start();
Console.WriteLine($"Webots bridge stand-in listening on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);
