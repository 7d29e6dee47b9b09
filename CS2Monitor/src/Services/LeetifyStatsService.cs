/*
 * Fetches a player's Leetify profile and, in a second request, their match list, then folds both
 * into a PlayerOverview cached per SteamID64. The private records at the end mirror the JSON
 * through the snake_case naming policy. A profile failure propagates to the caller, while a
 * match-list failure only leaves the K/D empty. Cache entries never expire; a forced refresh
 * overwrites its entry.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using CS2Monitor.Data.Models;

namespace CS2Monitor.Services;

/// <summary>
/// Public CS2 stats of an account from Leetify's public API, which needs no key. Overviews are
/// kept for the session, so reopening an account's details does not ask again.
/// </summary>
public sealed class LeetifyStatsService
{
    /// <summary>
    /// Only the first ten rows of the match list count: ten matches with 150 kills and 120 deaths
    /// give a K/D of 1.25.
    /// </summary>
    private const int KdMatchCount = 10;
    /// <summary>
    /// Maps TotalMatches to total_matches, Steam64Id to steam64_id and ReactionTimeMs to
    /// reaction_time_ms.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>Premier's colour bands, each 5,000 rating points wide, highest first.</summary>
    private static readonly (int From, string Hex)[] PremierTiers =
        [(30000, "#FED700"), (25000, "#EB4B4B"), (20000, "#F03CFF"), (15000, "#C166FF"), (10000, "#6A7DFF"), (5000, "#8CC6FF"), (0, "#B0C3D9")];

    /// <summary>
    /// Shared by both requests; its timeout surfaces as TaskCanceledException, which RecentKdAsync
    /// catches but GetOverviewAsync lets through.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _apiUrl;
    private readonly ConcurrentDictionary<string, PlayerOverview> _cache = new(StringComparer.Ordinal);

    public LeetifyStatsService(string apiUrl = "https://api-public.cs-prod.leetify.com") => _apiUrl = apiUrl;

    /// <summary>
    /// An account Leetify does not know gives an unavailable overview; any other failure throws,
    /// so the caller can offer a retry.
    /// </summary>
    public async Task<PlayerOverview> GetOverviewAsync(string steamId64, bool forceRefresh)
    {
        // A forced call skips this read, but its result still replaces the cached entry.
        if (!forceRefresh && _cache.TryGetValue(steamId64, out var cached)) return cached;

        var id = Uri.EscapeDataString(steamId64);
        using var response = await _http.GetAsync($"{_apiUrl}/v3/profile?steam64_id={id}").ConfigureAwait(false);
        // The unavailable overview is cached too, so later unforced calls for this account do not
        // ask again.
        if (response.StatusCode == HttpStatusCode.NotFound) return _cache[steamId64] = new PlayerOverview();
        response.EnsureSuccessStatusCode();
        var profile = await response.Content.ReadFromJsonAsync<Profile>(Json).ConfigureAwait(false)
            ?? throw new JsonException("Leetify sent an empty profile.");

        // The escaped id goes into the URL, while the raw id is matched against each match's
        // player rows.
        var (kd, kdMatches) = await RecentKdAsync(id, steamId64).ConfigureAwait(false);
        // A missing, zero or negative rating leaves the default tuple, whose null Hex blanks all
        // three Premier fields below. A positive rating always finds a band, because the last
        // starts at 0.
        var tier = profile.Ranks?.Premier is int elo and > 0 ? PremierTiers.First(t => elo >= t.From) : default;
        // A rating of 17,250 falls in the 15000 band and reads "15,000–19,999"; 31,000 reads
        // "30,000+".
        return _cache[steamId64] = new PlayerOverview
        {
            Available = true,
            PremierElo = tier.Hex is null ? null : profile.Ranks!.Premier,
            PremierTierName = tier.Hex is null ? null
                : tier.From == PremierTiers[0].From ? $"{tier.From.ToString("N0", CultureInfo.InvariantCulture)}+"
                : $"{tier.From.ToString("N0", CultureInfo.InvariantCulture)}–{(tier.From + 4999).ToString("N0", CultureInfo.InvariantCulture)}",
            PremierTierHex = tier.Hex,
            WinRate = profile.Winrate,
            TotalMatches = profile.TotalMatches,
            RecentKd = kd,
            RecentKdMatches = kdMatches,
            ReactionTimeMs = profile.Stats?.ReactionTimeMs is double ms ? (int)Math.Round(ms) : null,
            LeetifyRating = profile.Ranks?.Leetify,
            Aim = profile.Rating?.Aim,
            Positioning = profile.Rating?.Positioning,
            Utility = profile.Rating?.Utility,
            Clutch = profile.Rating?.Clutch,
            Opening = profile.Rating?.Opening,
            RecentMatches = (profile.RecentMatches ?? [])
                .Select(m => new RecentMatchLine(m.Score is [var ours, var theirs] ? $"{m.MapName} · {ours}:{theirs}" : m.MapName ?? string.Empty))
                .ToList(),
        };
    }

    /// <summary>
    /// Kills over deaths in the player's latest matches. The profile does not carry it, so it comes
    /// from the match history; without that history the overview is shown without a K/D.
    /// </summary>
    private async Task<(double? Kd, int? Matches)> RecentKdAsync(string escapedId, string steamId64)
    {
        try
        {
            var matches = await _http.GetFromJsonAsync<List<MatchStats>>($"{_apiUrl}/v3/profile/matches?steam64_id={escapedId}", Json)
                .ConfigureAwait(false);
            // Matches where the player has no stats row become null and are dropped, so the count
            // can be below ten.
            var rows = (matches ?? []).Take(KdMatchCount)
                .Select(m => m.Stats?.FirstOrDefault(s => s.Steam64Id == steamId64))
                .OfType<PlayerStats>().ToList();
            var deaths = rows.Sum(r => r.TotalDeaths);
            // With no deaths there is no K/D at all, which also covers an empty list.
            return deaths > 0 ? ((double)rows.Sum(r => r.TotalKills) / deaths, rows.Count) : (null, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Swallowed so the profile's figures still show.
            return (null, null);
        }
    }

    private sealed record Profile(double? Winrate, int? TotalMatches, Ranks? Ranks, Rating? Rating, Stats? Stats, List<RecentMatch>? RecentMatches);
    private sealed record Ranks(double? Leetify, int? Premier);
    private sealed record Rating(double? Aim, double? Positioning, double? Utility, double? Clutch, double? Opening);
    private sealed record Stats(double? ReactionTimeMs);
    private sealed record RecentMatch(string? MapName, int[]? Score);
    private sealed record MatchStats(List<PlayerStats>? Stats);
    /// <summary>
    /// Kills and deaths are not nullable, so a missing field counts as 0.
    /// </summary>
    private sealed record PlayerStats(string? Steam64Id, int TotalKills, int TotalDeaths);
}
