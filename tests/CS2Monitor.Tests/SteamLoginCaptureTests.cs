using System.Text;
using CS2Monitor.Services.Steam;
using CS2Monitor.Views;

namespace CS2Monitor.Tests;

/// <summary>
/// What the sign-in dialogs read out of Steam's answers: the account of a captured browser session,
/// and the account a QR sign-in's refresh token was issued to. Another account is never kept.
/// </summary>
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
    public void SignedInSessionOfTheExpectedAccountKeepsItsCookies()
    {
        var result = SteamLoginCapture.FromCookies(Cookies(SteamId + "%7C%7CeyJ0eXAi"), SteamId, out var wrongAccount);

        Assert.False(wrongAccount);
        Assert.NotNull(result);
        Assert.Equal(SteamId, result.SteamId64);
        Assert.Equal(["sessionid", "steamLoginSecure"], result.Cookies.Select(c => c.Name));
    }

    [Fact]
    public void SessionOfAnotherAccountIsRefused()
    {
        var result = SteamLoginCapture.FromCookies(Cookies("76561198000000009||eyJ0eXAi"), SteamId, out var wrongAccount);

        Assert.Null(result);
        Assert.True(wrongAccount);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("deleted")]
    public void NoSessionYetWhileTheSecureCookieIsMissingOrUnreadable(string? secure)
    {
        var result = SteamLoginCapture.FromCookies(Cookies(secure), SteamId, out var wrongAccount);

        Assert.Null(result);
        Assert.False(wrongAccount);
    }

    [Fact]
    public void RefreshTokenTellsTheAccountItWasIssuedTo()
    {
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"iss\":\"steam\",\"sub\":\"{SteamId}\",\"aud\":[\"client\"]}}"))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        Assert.Equal(SteamId, SteamLoginCapture.SteamIdOfToken("eyJhbGciOiJFZERTQSJ9." + payload + ".c2ln"));
        Assert.Null(SteamLoginCapture.SteamIdOfToken("not-a-token"));
    }
}
