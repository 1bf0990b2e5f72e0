// Stands in for the game's servers: reads servers.json beside the program and serves until Ctrl+C or SIGTERM.
using System;
using System.IO;
using System.Net;
using System.Text.Json;
using StandIn.Servers;

var settingsPath = Path.Combine(AppContext.BaseDirectory, "servers.json");
using var settings = JsonDocument.Parse(File.ReadAllText(settingsPath));
string host = settings.RootElement.GetProperty("host").GetString();
int port = settings.RootElement.GetProperty("port").GetInt32();
if (!IPAddress.TryParse(host, out var address) || !IPAddress.IsLoopback(address))
{
    Console.Error.WriteLine($"servers.json: host must be a loopback address, not '{host}'");
    return 2;
}

using var servers = StandInServers.Start($"http://{host}:{port}");
Console.WriteLine($"Stand-in servers listening on {servers.BaseUrl}");
servers.WaitForShutdown();
return 0;
