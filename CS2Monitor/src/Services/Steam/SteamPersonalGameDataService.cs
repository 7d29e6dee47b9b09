using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// Reads the scoreboard of an account's latest match from its personal game-data pages (the CS2
/// match history that only the signed-in account can see, so the session's cookies go along) and
/// keeps the last one on disk for the dashboard.
/// </summary>
public sealed class SteamPersonalGameDataService
{
    private static readonly string CacheFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CS2Monitor", "scoreboards");
    private static readonly string[] HistoryTabs = ["matchhistorypremier", "matchhistorycompetitive", "matchhistorywingman"];
    private static readonly Regex Row = new(@"<tr[^>]*>([\s\S]*?)</tr>", RegexOptions.IgnoreCase);
    private static readonly Regex Cell = new(@"<td[^>]*>([\s\S]*?)</td>", RegexOptions.IgnoreCase);

    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };
    private readonly SteamSessionStore _sessions;
    private readonly string _baseUrl;

    public SteamPersonalGameDataService(SteamSessionStore sessions, string baseUrl = "https://steamcommunity.com")
    {
        _sessions = sessions;
        _baseUrl = baseUrl;
    }

    /// <summary>
    /// The newest match across the Premier, Competitive and Wingman histories. Null when the account
    /// has no cookies, no page could be read, or that match ended before <paramref name="sinceUtc"/>
    /// (the last match the account's check saw), since it is then not the latest one.
    /// </summary>
    public async Task<PublicMatchSummary?> FetchLatestScoreboardAsync(string steamId64, DateTime? sinceUtc)
    {
        if (_sessions.TryLoad(steamId64) is not { Cookies.Count: > 0 } session) return null;
        PublicMatchSummary? latest = null;
        foreach (var tab in HistoryTabs)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/profiles/{steamId64}/gcpd/730?tab={tab}");
                request.Headers.Add("Cookie", string.Join("; ", session.Cookies.Select(c => c.Name + "=" + c.Value)));
                using var response = await _http.SendAsync(request).ConfigureAwait(false);
                // A signed-out session is redirected to the sign-in page, which is not a success.
                if (!response.IsSuccessStatusCode) continue;
                var match = ParseLatest(await response.Content.ReadAsStringAsync().ConfigureAwait(false), SteamId.ToAccountId32(steamId64));
                if (match is not null && (latest is null || match.FinishedAt > latest.FinishedAt)) latest = match;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                SteamLog.Check($"Match history {tab} of {steamId64} could not be read: {ex.GetType().Name}");
            }
        }
        if (latest is null || latest.FinishedAt < sinceUtc) return null;

        try
        {
            Directory.CreateDirectory(CacheFolder);
            await File.WriteAllTextAsync(Path.Combine(CacheFolder, steamId64 + ".json"), JsonSerializer.Serialize(latest)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return latest;
    }

    /// <summary>The last scoreboard fetched for the account, or null when none was kept.</summary>
    public static async Task<PublicMatchSummary?> ReadCachedScoreboardAsync(string steamId64)
    {
        try
        {
            var path = Path.Combine(CacheFolder, Path.GetFileName(steamId64) + ".json");
            return File.Exists(path) ? JsonSerializer.Deserialize<PublicMatchSummary>(await File.ReadAllTextAsync(path).ConfigureAwait(false)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The first (newest) match of a match-history page. Its left table holds the mode and map,
    /// the start time ("2024-05-12 18:32:11 GMT") and the duration; its right table a row per
    /// player with the avatar, the player's account id (data-miniprofile), then ping, K, A, D.
    /// </summary>
    private static PublicMatchSummary? ParseLatest(string html, uint accountId)
    {
        var blocks = html.Split("csgo_scoreboard_inner_left");
        if (blocks.Length < 2) return null;
        var block = blocks[1];
        var start = Regex.Match(block, @"\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} GMT");
        if (!start.Success || SteamPersonalGameDataParser.ParseDateTime(start.Value) is not { } startedUtc) return null;
        var duration = Regex.Match(block, @"Match Duration:\s*(\d+):(\d+)");
        var finished = duration.Success
            ? startedUtc.AddMinutes(int.Parse(duration.Groups[1].Value)).AddSeconds(int.Parse(duration.Groups[2].Value))
            : startedUtc;
        var map = Cell.Matches(block).Select(c => Regex.Replace(c.Groups[1].Value, "<[^>]+>", "").Trim()).FirstOrDefault(t => t.Length > 0);

        var players = new List<PublicMatchPlayer>();
        int? kills = null, deaths = null;
        foreach (Match row in Row.Matches(block))
        {
            var cells = Cell.Matches(row.Groups[1].Value);
            if (cells.Count < 5 || !cells[0].Value.Contains("inner_name", StringComparison.Ordinal)) continue;
            var avatar = Regex.Match(cells[0].Value, "<img[^>]+src=\"([^\"]+)\"");
            players.Add(new PublicMatchPlayer { AvatarUrl = avatar.Success ? avatar.Groups[1].Value : null });
            if (Regex.Match(cells[0].Value, "data-miniprofile=\"(\\d+)\"") is { Success: true } id && id.Groups[1].Value == accountId.ToString())
            {
                kills = int.TryParse(cells[2].Groups[1].Value.Trim(), out var k) ? k : null;
                deaths = int.TryParse(cells[4].Groups[1].Value.Trim(), out var d) ? d : null;
            }
        }
        return new PublicMatchSummary(players, finished, map, kills, deaths);
    }
}
