// Stand-in for the licence server and the accounts API, so the app and the tests have a server on
// this machine. It is not the real server: every licence, admin and user sign-in call is refused
// (no key is ever accepted), update checks and downloads are served from a folder of packages, and
// accounts and bans posted to it live in memory only. It has no realtime hub.
using Microsoft.AspNetCore.Builder;

namespace CS2Monitor.Server;

/// <summary>
/// Entry point of the stand-in. Settings come from the usual host sources (command line, environment):
/// <c>--urls</c> for the address and <c>UpdatesFolder</c> for the folder of update packages.
/// </summary>
public static class StandInServer
{
    public static Task Main(string[] args) => Build(args).RunAsync();

    /// <summary>Builds the server with every route the app calls.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        LicenseRoutes.Map(app);
        UpdateRoutes.Map(app, app.Configuration["UpdatesFolder"] ?? "updates");
        AccountsRoutes.Map(app);
        return app;
    }

    /// <summary>
    /// Starts the server and returns it with the address it bound, so a caller can ask for port 0 and
    /// learn which port it got.
    /// </summary>
    public static async Task<(WebApplication App, string Url)> StartAsync(params string[] args)
    {
        var app = Build(args);
        await app.StartAsync();
        return (app, app.Urls.First());
    }
}
