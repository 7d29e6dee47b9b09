using System.Globalization;
using CS2Monitor.Services.Steam;

namespace CS2Monitor.Views;

/// <summary>
/// Reads which account a Steam sign-in in the dialogs ended on, so a session of another account is
/// never kept under the one the user meant to sign in. Kept apart from the windows so it runs
/// without WPF.
/// </summary>
public static class SteamLoginCapture
{
    /// <summary>
    /// The session held by the community cookies the browser captured: null while the user has not
    /// signed in yet (no steamLoginSecure cookie) and when the cookie belongs to another account,
    /// which <paramref name="wrongAccount"/> tells.
    /// </summary>
    public static SteamLoginResult? FromCookies(IReadOnlyList<SteamCookie> cookies, string expectedSteamId64, out bool wrongAccount)
    {
        wrongAccount = false;
        // The cookie reads "<SteamID64>||<access token>", with the bars URL-encoded as Steam sets it.
        var secure = Uri.UnescapeDataString(cookies.FirstOrDefault(c => c.Name == "steamLoginSecure")?.Value ?? string.Empty);
        var bars = secure.IndexOf("||", StringComparison.Ordinal);
        if (bars <= 0 || !ulong.TryParse(secure.AsSpan(0, bars), NumberStyles.None, CultureInfo.InvariantCulture, out _)) return null;

        var steamId64 = secure[..bars];
        wrongAccount = !string.Equals(steamId64, expectedSteamId64, StringComparison.Ordinal);
        return wrongAccount ? null : new SteamLoginResult { SteamId64 = steamId64, Cookies = [.. cookies] };
    }

    /// <summary>
    /// The SteamID64 a refresh token was issued to: Steam's tokens are JWTs whose subject is the
    /// account. Null for a token that cannot be read.
    /// </summary>
    public static string? SteamIdOfToken(string refreshToken)
    {
        using var claims = SteamAccountSwitcher.TokenClaims(refreshToken);
        try
        {
            return claims is not null && claims.RootElement.TryGetProperty("sub", out var sub) ? sub.GetString() : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
