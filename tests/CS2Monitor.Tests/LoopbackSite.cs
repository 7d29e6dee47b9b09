using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace CS2Monitor.Tests;

/// <summary>
/// A web server on a loopback port that answers fixed paths (with their query, or the path alone when
/// the query carries a time) with fixed bodies and one status, in place of the public sites the Steam
/// and stats services read. Other paths get a 404.
/// </summary>
internal sealed class LoopbackSite : IAsyncDisposable
{
    private readonly WebApplication _app;

    private LoopbackSite(WebApplication app) => _app = app;

    public string Url => _app.Urls.First();

    /// <summary>Every path and query asked for, in order.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    public static async Task<LoopbackSite> StartAsync(Dictionary<string, string> pages, int status = StatusCodes.Status200OK)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var site = new LoopbackSite(builder.Build());
        site._app.Run(context =>
        {
            var key = context.Request.Path + context.Request.QueryString;
            site.Requests.Enqueue(key);
            if (pages.TryGetValue(key, out var body) || pages.TryGetValue(context.Request.Path, out body))
            {
                context.Response.StatusCode = status;
                return context.Response.WriteAsync(body);
            }
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return Task.CompletedTask;
        });
        await site._app.StartAsync();
        return site;
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
