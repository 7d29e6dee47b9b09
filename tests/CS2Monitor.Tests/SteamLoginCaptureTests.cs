using CS2Monitor.Services.Steam;
using CS2Monitor.Views;

namespace CS2Monitor.Tests;

/// <summary>A browser sign-in that ends on another account than the one asked for is never kept.</summary>
public sealed class SteamLoginCaptureTests
{
    private const string SteamId = "76561198000000002";

    private static List<SteamCookie> Cookies(string? secure)
    {
        var cookies = new List<SteamCookie> { new() { Name = "sessionid", Value = "abc123" } };
        if (secure is not null) cookies.Add(new SteamCookie { Name = "steamLoginSecure", Value = secure });
        return cookies;
    }

    [Fact]
    public void SessionOfAnotherAccountIsRefused()
    {
        var result = SteamLoginCapture.FromCookies(Cookies("76561198000000009||eyJ0eXAi"), SteamId, out var wrongAccount);

        Assert.Null(result);
        Assert.True(wrongAccount);
    }
}
