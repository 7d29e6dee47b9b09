/*
 * Builds a SteamCommunityProfile from up to four Steam Community responses: the profile XML, which
 * is required, and optional games XML, badges XML and profile page HTML. Malformed input turns
 * into empty or null fields rather than exceptions, because XML parsing, regex matching and
 * integer parsing each return null on failure. If the profile XML cannot be parsed, the result is
 * marked unavailable with a localized message, and the other inputs are ignored. Otherwise scalar
 * fields come from direct child elements of the profile root. Ban counts start from the vacBanned
 * flag and are refined by phrases scraped from the HTML. The level comes from the badges text, and
 * the games list sets the game count and CS2 ownership.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CS2Monitor.Localization;

namespace CS2Monitor.Services.Steam;

public sealed class SteamCommunityProfile
{
    public string Message { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string AvatarUrl { get; set; } = string.Empty;
    public string CustomUrl { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;
    public int OnlineState { get; set; }
    public string TradeBanState { get; set; } = string.Empty;
    public bool VacBanned { get; set; }
    public bool Available { get; set; }
    /// <summary>
    /// Set to 0 or 1 from the XML flag, unless HTML scraping sets an exact count.
    /// </summary>
    public int PublicVacBanCount { get; set; }
    /// <summary>
    /// Stays null unless PublicBansChecked is true.
    /// </summary>
    public int? PublicGameBanCount { get; set; }
    public bool PublicBansChecked { get; set; }
    /// <summary>
    /// Taken from visibilityState, else communityVisibilityState, else 0.
    /// </summary>
    public int CommunityVisibility { get; set; }
    public int? SteamLevel { get; set; }
    /// <summary>
    /// Null when the games XML is missing or lists no game, so null means unknown rather than zero.
    /// </summary>
    public int? GamesCount { get; set; }
    /// <summary>
    /// Null under the same conditions as GamesCount, so null is not the same as false.
    /// </summary>
    public bool? OwnsCounterStrike { get; set; }
}

public static class SteamCommunityProfileParser
{
    private const string Cs2AppId = "730";
    /// <summary>
    /// Captures one to five digits that follow the friendPlayerLevelNum marker, with optional
    /// whitespace before them.
    /// </summary>
    private static readonly Regex LevelFromHtml = new(
        "friendPlayerLevelNum\">\\s*([0-9]{1,5})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches phrases such as "2 game bans on record"; only the first match is used.
    /// </summary>
    private static readonly Regex GameBansFromHtml = new(
        "(\\d+)\\s+game\\s+bans?\\s+on\\s+record",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex VacBansFromHtml = new(
        "(\\d+)\\s+VAC\\s+bans?\\s+on\\s+record",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Any one of these markers counts as evidence that the HTML is a profile page. That enables
    /// ban scraping even when no ban phrase appears.
    /// </summary>
    private static readonly Regex ProfilePageMarker = new(
        "profile_header|profile_leftcol|g_rgProfileData|persona_name|profile_ban_status",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static SteamCommunityProfile Parse(string profileXml, string? gamesXml = null, string? badgesXml = null, string? profileHtml = null)
    {
        var result = new SteamCommunityProfile();
        var profileRoot = SafeRoot(profileXml);
        var gamesRoot = SafeRoot(gamesXml);
        var badgesRoot = SafeRoot(badgesXml);

        if (profileRoot is null)
        {
            result.Available = false;
            result.Message = Loc.Get("L10N_Card_CommunityUnavailableAccount");
            return result;
        }

        result.Available = true;
        result.DisplayName = ElementText(profileRoot, "steamID");
        result.AvatarUrl = ElementText(profileRoot, "avatarFull");
        result.CustomUrl = ElementText(profileRoot, "customURL");
        result.CountryCode = ElementText(profileRoot, "loccountrycode");
        // The fallback takes free-form location text, so CountryCode may hold a place name rather
        // than a code.
        if (string.IsNullOrEmpty(result.CountryCode))
            result.CountryCode = ElementText(profileRoot, "location");
        result.TradeBanState = ElementText(profileRoot, "tradeBanState");
        result.OnlineState = ParseInt(ElementText(profileRoot, "onlineState")) ?? 0;
        result.CommunityVisibility = ParseInt(ElementText(profileRoot, "visibilityState"))
            ?? ParseInt(ElementText(profileRoot, "communityVisibilityState"))
            ?? 0;
        // Any positive vacBanned value counts as banned. For example, "2" gives true and a count
        // of 1 until the HTML refines it.
        result.VacBanned = (ParseInt(ElementText(profileRoot, "vacBanned")) ?? 0) > 0;
        result.PublicVacBanCount = result.VacBanned ? 1 : 0;
        // Must run after VacBanned is set, because its VAC fallback reads that flag.
        ApplyPublicBansFromHtml(result, profileHtml);
        // When the badges XML parses but has no integer level, the regex still runs on the raw
        // badges text.
        result.SteamLevel = ParseInt(badgesRoot is not null ? ElementText(badgesRoot, "level") : null)
            ?? ParseLevelFromHtml(badgesXml);
        // The pattern is false for null, so only a zero or negative level becomes null.
        if (result.SteamLevel is <= 0)
            result.SteamLevel = null;

        if (gamesRoot is not null)
        {
            var games = gamesRoot.Descendants("game").ToList();
            // An empty list leaves GamesCount and OwnsCounterStrike null rather than 0 and false.
            if (games.Count > 0)
            {
                result.GamesCount = games.Count;
                // appID is trimmed and compared as text against "730".
                result.OwnsCounterStrike = games.Any(g => string.Equals(ElementText(g, "appID"), Cs2AppId, StringComparison.OrdinalIgnoreCase));
            }
        }

        return result;
    }

    public static bool HasProfilePageMarker(string? profileHtml)
        => !string.IsNullOrWhiteSpace(profileHtml) && ProfilePageMarker.IsMatch(profileHtml);

    public static bool HasPublicBanRecord(string? profileHtml)
    {
        if (string.IsNullOrWhiteSpace(profileHtml))
            return false;

        return GameBansFromHtml.IsMatch(profileHtml) || VacBansFromHtml.IsMatch(profileHtml);
    }

    private static void ApplyPublicBansFromHtml(SteamCommunityProfile result, string? profileHtml)
    {
        if (string.IsNullOrWhiteSpace(profileHtml))
            return;

        // Needs either a page marker or a ban phrase. Otherwise PublicBansChecked stays false and
        // the counts stay XML-derived.
        if (!HasProfilePageMarker(profileHtml) && !HasPublicBanRecord(profileHtml))
            return;

        result.PublicBansChecked = true;
        // Example: a recognized page containing "1 VAC ban on record" and no game-ban phrase gives
        // 0 game bans and 1 VAC ban.
        result.PublicGameBanCount = MatchCount(GameBansFromHtml, profileHtml) ?? 0;
        result.PublicVacBanCount = MatchCount(VacBansFromHtml, profileHtml)
            ?? (result.VacBanned ? 1 : 0);
    }

    /// <summary>
    /// Reads only the first match. A digit run too large for int fails TryParse and yields null.
    /// </summary>
    private static int? MatchCount(Regex regex, string html)
    {
        try
        {
            var m = regex.Match(html);
            return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
        }
        catch
        {
            return null;
        }
    }

    private static int? ParseLevelFromHtml(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return null;

        try
        {
            var m = LevelFromHtml.Match(html);
            return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for blank text or any parse exception, so callers test for null instead of
    /// catching.
    /// </summary>
    private static XElement? SafeRoot(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
            return null;

        try
        {
            return XDocument.Parse(xml).Root;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Looks at direct children only, trims the text, and returns an empty string when the element
    /// is missing.
    /// </summary>
    private static string ElementText(XElement root, string name)
        => root.Element(name)?.Value?.Trim() ?? string.Empty;

    /// <summary>
    /// Uses the invariant culture, so " 12 " gives 12, while "1.5" or an overflowing value gives
    /// null.
    /// </summary>
    private static int? ParseInt(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        value = value.Trim();
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            return number;

        return null;
    }
}
