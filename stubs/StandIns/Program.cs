// Starts the stand-ins of the service's outside servers, as settings.json (or the file named as
// the first argument) says: the SQL Server stand-in and each access-control server stand-in.
using System.Text.Json;

var settingsPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json");
var settings = JsonDocument.Parse(File.ReadAllText(settingsPath)).RootElement;
var folder = Path.GetDirectoryName(Path.GetFullPath(settingsPath))!;

new SqlServerStandIn(settings.GetProperty("SqlServerPort").GetInt32(),
    settings.GetProperty("MariaDbHost").GetString()!, settings.GetProperty("MariaDbPort").GetInt32()).Start();
foreach (var server in settings.GetProperty("AccessControlServers").EnumerateArray())
{
    new AccessControlStandIn(server.GetProperty("Port").GetInt32(), server.GetProperty("Login").GetString()!,
        server.GetProperty("Password").GetString()!,
        Path.Combine(folder, server.GetProperty("UsersFile").GetString()!)).Start();
}
Console.WriteLine("Stand-ins started.");
Thread.Sleep(Timeout.Infinite);
