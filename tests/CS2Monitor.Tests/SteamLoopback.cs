using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace CS2Monitor.Tests;

/// <summary>
/// A loopback HTTP server that answers every request with the handler the test sets, standing in
/// for Steam's hosts at the address the services are pointed at.
/// </summary>
internal sealed class SteamLoopback : IAsyncDisposable
{
    private readonly WebApplication _app;

    private SteamLoopback(WebApplication app) => _app = app;

    public string Url => _app.Urls.First() + "/";

    public Func<HttpContext, Task> Handler { get; set; } = context => { context.Response.StatusCode = 404; return Task.CompletedTask; };

    public static async Task<SteamLoopback> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var server = new SteamLoopback(builder.Build());
        server._app.Run(context => server.Handler(context));
        await server._app.StartAsync();
        return server;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
