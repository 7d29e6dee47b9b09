using System.Runtime.CompilerServices;
using CS2Monitor.Server;

namespace CS2Monitor.Tests;

/// <summary>
/// Starts the server stand-in on a loopback port before any test runs. The app reads its server
/// addresses from the environment once per process, so they must be set before any test touches
/// LicenseService or CloudflareApiService.
/// </summary>
internal static class ServerStandIn
{
    public static string Url { get; private set; } = "";
    public static string UpdatesFolder { get; } = Directory.CreateTempSubdirectory("cs2m-packages-").FullName;

    [ModuleInitializer]
    internal static void Start()
    {
        (_, Url) = StandInServer.StartAsync("--urls", "http://127.0.0.1:0", "--UpdatesFolder", UpdatesFolder).GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("CS2MONITOR_SERVER_URL", Url);
        Environment.SetEnvironmentVariable("CS2MONITOR_API_URL", Url);
    }

    /// <summary>An address on this machine where nothing listens.</summary>
    public static string UnreachableUrl()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }
}
