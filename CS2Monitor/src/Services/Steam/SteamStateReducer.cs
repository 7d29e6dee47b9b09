/*
 * Folds one check outcome into an Account. Apply first records the check status and error, then
 * branches on the outcome. Success paths reset the auth-miss counter, mark the account connected
 * and stamp the time. Failure paths keep stored ranks but move rank statuses to CacheOnly or
 * Unknown, unless a status is already Expired. Miss counters live in RankExpiryState, so a caller
 * must pass the same instance on every check for them to accumulate.
 */
using CS2Monitor.Data.Models;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// Pure application of a <see cref="SteamCheckOutcome"/> to an <see cref="Account"/>.
/// Preserves the last known value of every field unless the outcome explicitly clears it.
/// </summary>
public static partial class SteamStateReducer
{
    /// <summary>
    /// The number of consecutive checks missing a previously present rank before ApplyRankPresence
    /// marks it expired.
    /// </summary>
    private const int RankExpiryMissThreshold = 2;

    /// <summary>
    /// SteamDisplay adds these day counts to last-match dates to show rank expiry.
    /// </summary>
    public const double CompetitiveInactivityDays = 28d;
    public const double WingmanInactivityDays = 28d;

    /// <summary>Consecutive authentication misses required before flipping to AuthenticationRequired.</summary>
    private const int AuthRequiredMissThreshold = 2;

    /// <summary>
    /// Creates a new RankExpiryState on each call, so no miss count carries over between calls.
    /// </summary>
    public static void Apply(Account account, SteamCheckOutcome outcome)
        => Apply(account, outcome, new RankExpiryState());

    public static void Apply(Account account, SteamCheckOutcome outcome, RankExpiryState expiry)
    {
        // Reads AuthenticationRequired before the switch updates it. For example, a NetworkError
        // while the flag is already set still reports "AuthenticationRequired".
        account.LastCheckStatus = outcome.Status is SteamCheckStatus.Success or SteamCheckStatus.NoRankedData
            ? "Success"
            : outcome.Status == SteamCheckStatus.AuthenticationRequired || account.AuthenticationRequired
                ? "AuthenticationRequired"
                : "CheckFailed";
        // Overwritten on every call, including with null after a success.
        account.LastCheckError = outcome.Error;

        switch (outcome.Status)
        {
            case SteamCheckStatus.Success:
                expiry.AuthRequiredMisses = 0;
                account.AuthenticationRequired = false;
                account.IsConnected = true;
                account.LastSuccessfulCheck = DateTime.UtcNow;
                // Only Success applies rank data; NoRankedData leaves stored ranks untouched.
                ApplyData(account, outcome.Data, expiry);
                ApplyOwnedGamesCount(account, outcome.OwnedGamesCount);
                break;
            case SteamCheckStatus.NoRankedData:
                expiry.AuthRequiredMisses = 0;
                account.AuthenticationRequired = false;
                account.IsConnected = true;
                account.LastSuccessfulCheck = DateTime.UtcNow;
                ApplyOwnedGamesCount(account, outcome.OwnedGamesCount);
                break;
            case SteamCheckStatus.AuthenticationRequired:
                ApplyAuthenticationRequiredFailure(account, outcome, expiry);
                break;
            // These errors leave AuthRequiredMisses alone, so they neither extend nor reset an
            // auth-miss streak. Any status not listed updates only the two check fields.
            case SteamCheckStatus.NetworkError:
            case SteamCheckStatus.ParseError:
                ApplyPremierFailure(account);
                ApplyCompetitiveFailure(account);
                ApplyWingmanFailure(account);
                break;
        }
    }

    /// <summary>
    /// A null last match is never expired. Exactly 28 days counts as expired, matching
    /// IsMapActive's strict "&lt;".
    /// </summary>
    private static bool LastMatchExpired(DateTime? lastMatch, double days)
        => lastMatch is { } dt && (DateTime.UtcNow - dt).TotalDays >= days;

    private static bool IsMapActive(CompetitiveMapEntry map, DateTime nowUtc)
    {
        if (map.LastMatchUtc is not { } dt) return true; // no per-map timestamp → keep (server said it's ranked)
        return (nowUtc - dt).TotalDays < CompetitiveInactivityDays;
    }

    private static void MergeCompetitiveMaps(
        Account account,
        IReadOnlyList<CompetitiveMapEntry> reported,
        DateTime? globalLastMatch)
    {
        var now = DateTime.UtcNow;

        foreach (var map in reported)
        {
            // Maps are matched case-insensitively after trimming, and the first match wins.
            var existing = account.CompetitiveMapRanks.FirstOrDefault(x => MapsEqual(x.Map, map.Map));
            if (existing is null)
            {
                account.CompetitiveMapRanks.Add(new CompetitiveMapEntry
                {
                    Map = map.Map,
                    SkillGroup = map.SkillGroup,
                    Wins = map.Wins,
                    Ties = map.Ties,
                    Losses = map.Losses,
                    LastMatchUtc = map.LastMatchUtc ?? globalLastMatch
                });
                continue;
            }

            // A null incoming counter keeps the stored value.
            var incomingWins = map.Wins ?? existing.Wins;
            var incomingTies = map.Ties ?? existing.Ties;
            var incomingLosses = map.Losses ?? existing.Losses;
            // Detects a played match when no per-map timestamp is given: any change in skill group
            // or counters means activity, so the timestamp moves to the global last match or to
            // now. A blank incoming skill group, like a null counter, was not sent and is no change.
            var countersChanged = !((string.IsNullOrWhiteSpace(map.SkillGroup)
                    || string.Equals(TrimValue(existing.SkillGroup), TrimValue(map.SkillGroup), StringComparison.OrdinalIgnoreCase))
                && existing.Wins == incomingWins
                && existing.Ties == incomingTies
                && existing.Losses == incomingLosses);
            if (!string.IsNullOrWhiteSpace(map.SkillGroup))
                existing.SkillGroup = map.SkillGroup;
            existing.Wins = incomingWins;
            existing.Ties = incomingTies;
            existing.Losses = incomingLosses;
            // Example: stored 5 wins, incoming 6 with no map or global timestamp, so LastMatchUtc
            // becomes now.
            if (map.LastMatchUtc is { } mapLast)
                existing.LastMatchUtc = mapLast;
            else if (countersChanged)
                existing.LastMatchUtc = globalLastMatch ?? now;
        }

        var top = account.CompetitiveMapRanks
            .Where(r => r.SkillGroupId is { } id && id > 0)
            .OrderByDescending(r => r.SkillGroupId)
            .FirstOrDefault();
        if (top?.SkillGroupId is { } topId)
        {
            var currentId = ParseSkillId(account.LastKnownSkillGroup);
            // Only raises the remembered group. With current 10, a top of 12 replaces it and a top
            // of 8 keeps it; an unparseable current value is always replaced.
            if (currentId is null || topId > currentId.Value)
                account.LastKnownSkillGroup = top.SkillGroup;
        }
    }

    private static bool MapsEqual(string a, string b)
        => string.Equals(TrimValue(a), TrimValue(b), StringComparison.OrdinalIgnoreCase);

    private static string TrimValue(string value) => (value ?? string.Empty).Trim();

    private static int? ParseSkillId(string skillGroup)
    {
        if (string.IsNullOrWhiteSpace(skillGroup)) return null;
        if (int.TryParse(skillGroup.Trim(), out var direct)) return direct;
        // A non-numeric label is converted through CompetitiveMapEntry.SkillGroupId on a temporary
        // entry.
        return new CompetitiveMapEntry { SkillGroup = skillGroup }.SkillGroupId;
    }

    /// <summary>
    /// Example: a present rank missing once gives a miss count of 1; missing twice marks it
    /// expired. Being reported resets both; a rank that was never present resets the count but
    /// leaves expired unchanged.
    /// </summary>
    private static void ApplyRankPresence(bool reported, bool previouslyPresent, ref int missCount, ref bool expired)
    {
        if (reported)
        {
            missCount = 0;
            expired = false;
            return;
        }

        if (!previouslyPresent)
        {
            missCount = 0;
            return;
        }

        missCount++;
        if (missCount >= RankExpiryMissThreshold)
            expired = true;
    }

    private static void ApplyPremierFailure(Account account)
    {
        // Expired stays set on failure paths.
        if (account.PremierRatingStatus == PremierRatingStatus.Expired)
            return;

        var derived = PremierConsistency.DeriveStatus(
            null,
            account.PremierWins,
            account.PremierTies,
            account.PremierLosses,
            account.PremierLastKnownRating ?? account.PremierRating,
            account.PremierLastMatch,
            DateTime.UtcNow);
        // The timestamp changes only when the derived status differs from the stored one.
        if (derived != account.PremierRatingStatus)
        {
            account.PremierRatingStatus = derived;
            account.PremierRatingUpdatedAt = DateTime.UtcNow;
        }
    }

    private static void ApplyCompetitiveFailure(Account account)
    {
        if (account.CompetitiveRankStatus == RankStatus.Expired)
            return;

        // The ?? falls back to SkillGroup only when LastKnownSkillGroup is null; an empty string
        // is tested as is.
        var status = !string.IsNullOrWhiteSpace(account.LastKnownSkillGroup ?? account.SkillGroup)
            ? RankStatus.CacheOnly
            : RankStatus.Unknown;
        if (status != account.CompetitiveRankStatus)
        {
            account.CompetitiveRankStatus = status;
            account.CompetitiveRankUpdatedAt = DateTime.UtcNow;
        }
    }

    private static void ApplyWingmanFailure(Account account)
    {
        if (account.WingmanRankStatus == RankStatus.Expired)
            return;

        var status = !string.IsNullOrWhiteSpace(account.LastKnownWingmanSkillGroup ?? account.WingmanSkillGroup)
            ? RankStatus.CacheOnly
            : RankStatus.Unknown;
        if (status != account.WingmanRankStatus)
        {
            account.WingmanRankStatus = status;
            account.WingmanRankUpdatedAt = DateTime.UtcNow;
        }
    }

    private static void ApplyAuthenticationRequiredFailure(Account account, SteamCheckOutcome outcome, RankExpiryState expiry)
    {
        // Example: the first AuthenticationRequired outcome makes the count 1 and leaves the flag
        // alone; the second consecutive one makes it 2 and sets the flag.
        expiry.AuthRequiredMisses++;
        if (expiry.AuthRequiredMisses >= AuthRequiredMissThreshold)
            account.AuthenticationRequired = true;

        ApplyPremierFailure(account);
        ApplyCompetitiveFailure(account);
        ApplyWingmanFailure(account);
    }

    private static void ApplyOwnedGamesCount(Account account, int? count)
    {
        // A null, zero or negative count keeps the stored count and its fetch time.
        if (count is not { } n || n <= 0)
            return;

        account.OwnedGamesCount = n;
        account.OwnedGamesFetchedAt = DateTime.UtcNow;
    }
}
