using System.Net.Http;
using System.Xml.Linq;
using CS2Monitor.Localization;
using CS2Monitor.Services.Steam;

namespace CS2Monitor.Services;

/// <summary>
/// Turns a link the user pastes (a Steam profile by number or by custom name, or a csstats.gg player
/// page) into the account's SteamID64, and builds the preview shown before the account is added.
/// </summary>
public sealed class CsStatsService
{
    private const ulong FirstIndividualSteamId64 = 76561197960265728UL;
    private const string PublicProfileBase = "https://steamcommunity.com/profiles/";

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string _communityUrl;

    public CsStatsService(string communityUrl = "https://steamcommunity.com") => _communityUrl = communityUrl;

    /// <summary>
    /// Only a custom name needs the network: Steam's profile XML for that name holds the number.
    /// A failed request throws, and the caller reports it.
    /// </summary>
    public async Task<ProfileLinkResolution> ResolveAsync(string url)
    {
        var text = url.Trim();
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return new ProfileLinkResolution();

        var host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2) return new ProfileLinkResolution();

        string? steamId64 = (host.ToLowerInvariant(), segments[0].ToLowerInvariant()) switch
        {
            ("steamcommunity.com", "profiles") or ("csstats.gg", "player") => segments[1],
            ("steamcommunity.com", "id") => await SteamId64OfCustomNameAsync(segments[1]).ConfigureAwait(false),
            _ => null,
        };
        if (steamId64 is null) return new ProfileLinkResolution();
        if (!IsIndividualSteamId64(steamId64))
            return new ProfileLinkResolution { Error = Loc.Get("L10N_Main_UnparseableUrl") };
        return new ProfileLinkResolution { Success = true, SteamId64 = steamId64, NormalizedUrl = PublicProfileBase + steamId64 };
    }

    /// <summary>
    /// Name and avatar come from the public profile XML. When it cannot be read the result is
    /// partial: the account can still be added, under a name made from its number.
    /// </summary>
    public async Task<ProfileLookupResult> BuildLookupAsync(string steamId64, string normalizedUrl)
    {
        if (!IsIndividualSteamId64(steamId64))
            return new ProfileLookupResult { IsError = true, Error = Loc.Get("L10N_Main_UnparseableUrl") };

        SteamCommunityProfile? profile = null;
        try
        {
            profile = SteamCommunityProfileParser.Parse(
                await _http.GetStringAsync($"{_communityUrl}/profiles/{steamId64}/?xml=1").ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }

        if (profile is not { Available: true } || string.IsNullOrWhiteSpace(profile.DisplayName))
            return new ProfileLookupResult
            {
                SteamId64 = steamId64,
                ProfileUrl = normalizedUrl,
                IsPartial = true,
                Warning = Loc.Get("L10N_Card_CommunityUnavailable"),
            };
        return new ProfileLookupResult
        {
            SteamId64 = steamId64,
            DisplayName = profile.DisplayName,
            ProfileUrl = normalizedUrl,
            AvatarUrl = profile.AvatarUrl,
        };
    }

    /// <summary>Empty when Steam knows no profile of that name.</summary>
    private async Task<string> SteamId64OfCustomNameAsync(string customName)
    {
        var xml = await _http.GetStringAsync($"{_communityUrl}/id/{Uri.EscapeDataString(customName)}/?xml=1").ConfigureAwait(false);
        try { return XDocument.Parse(xml).Root?.Element("steamID64")?.Value.Trim() ?? string.Empty; }
        catch (System.Xml.XmlException) { return string.Empty; }
    }

    private static bool IsIndividualSteamId64(string value)
        => ulong.TryParse(value, System.Globalization.NumberStyles.None, null, out var id) && id > FirstIndividualSteamId64;
}
