using CS2Monitor.Localization;
using CS2Monitor.Services.Steam;

namespace CS2Monitor.Data.Models;

/// <summary>
/// Works out the Premier status from what Steam reported, so the check loop and the card agree on
/// when a rating counts, when it has gone stale and when it should exist but was not read.
/// </summary>
public static class PremierConsistency
{
    /// <summary>Days without a Premier match after which a rating counts as expired.</summary>
    public const double InactivityDays = 28d;

    /// <summary>Consecutive checks that miss the rating before it counts as expired.</summary>
    public const int ExpiryMissThreshold = 2;

    /// <summary>Premier shows a rating only after this many wins.</summary>
    public const int WinsForRating = 10;

    /// <summary>Largest rating taken as real; larger numbers come from misread page text.</summary>
    public const int MaxPlausibleRating = 50_000;

    public static bool IsPlausibleRating(int? rating) => rating is >= 0 and <= MaxPlausibleRating;

    /// <summary>
    /// Expired after repeated misses or a long break since the last match; Active while a rating
    /// is known; Unknown when the wins say a rating must exist but none was read; else NoRating.
    /// </summary>
    public static PremierRatingStatus DeriveStatus(
        int? rating, int? wins, int? ties, int? losses, int? lastKnownRating,
        DateTime? lastMatch, DateTime nowUtc, int misses = 0)
    {
        if (misses >= ExpiryMissThreshold) return PremierRatingStatus.Expired;
        if (rating is > 0 || lastKnownRating is > 0)
        {
            return lastMatch is { } last && (nowUtc - last.ToUniversalTime()).TotalDays >= InactivityDays
                ? PremierRatingStatus.Expired
                : PremierRatingStatus.Active;
        }
        return wins >= WinsForRating ? PremierRatingStatus.Unknown : PremierRatingStatus.NoRating;
    }

    /// <summary>The status line under the rating: time left, expiry date, or unknown.</summary>
    public static string StatusLine(
        int? rating, int? wins, int? ties, int? losses, int? lastKnownRating,
        DateTime? lastMatch, DateTime nowUtc, int misses = 0)
    {
        var expiresUtc = lastMatch?.ToUniversalTime().AddDays(InactivityDays);
        return DeriveStatus(rating, wins, ties, losses, lastKnownRating, lastMatch, nowUtc, misses) switch
        {
            PremierRatingStatus.Expired => expiresUtc is { } e && e <= nowUtc
                ? Loc.Format("L10N_Status_ExpiredSince", e.ToLocalTime().ToString("dd MMM yyyy"))
                : Loc.Get("L10N_Status_Expired"),
            PremierRatingStatus.Unknown => Loc.Get("L10N_Status_Unknown"),
            PremierRatingStatus.Active => SteamDisplay.Remaining(expiresUtc, nowUtc) is { } left
                ? Loc.Format("L10N_Status_ActiveLeft", SteamDisplay.FormatSpan(left))
                : Loc.Get("L10N_Status_Active"),
            _ => string.Empty
        };
    }
}
