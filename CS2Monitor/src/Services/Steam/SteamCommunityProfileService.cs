using System.Net.Http;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// Reads an account's public Steam Community pages (no sign-in needed) and hands them to
/// <see cref="SteamCommunityProfileParser"/>: the profile XML, the games list, the badges page for
/// the Steam level and the profile page for the public ban notes.
/// </summary>
public sealed class SteamCommunityProfileService
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string _baseUrl;

    public SteamCommunityProfileService(string baseUrl = "https://steamcommunity.com") => _baseUrl = baseUrl;

    /// <summary>Null when the profile XML cannot be fetched; the other pages are optional.</summary>
    public async Task<SteamCommunityProfile?> FetchAsync(string steamId64)
    {
        var profile = $"{_baseUrl}/profiles/{Uri.EscapeDataString(steamId64)}";
        var xml = GetOrNullAsync(profile + "/?xml=1");
        var games = GetOrNullAsync(profile + "/games/?tab=all&xml=1");
        var badges = GetOrNullAsync(profile + "/badges/");
        var html = GetOrNullAsync(profile + "/");
        await Task.WhenAll(xml, games, badges, html).ConfigureAwait(false);
        return xml.Result is null ? null : SteamCommunityProfileParser.Parse(xml.Result, games.Result, badges.Result, html.Result);
    }

    private async Task<string?> GetOrNullAsync(string url)
    {
        try { return await _http.GetStringAsync(url).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
    }
}
