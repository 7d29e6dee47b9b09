using CS2Monitor.Data.Models;

namespace CS2Monitor.Services;

/// <summary>
/// An account's public CS2 stats for the details panel. Every figure is optional: a player's
/// public profile shows only what they have played.
/// </summary>
public sealed class PlayerOverview
{
    /// <summary>False when the stats site has no public profile for the account.</summary>
    public bool Available { get; init; }
    public string? Message { get; init; }
    public int? PremierElo { get; init; }
    public string? PremierTierName { get; init; }
    public string? PremierTierHex { get; init; }
    public string? ViaLabel { get; init; }
    /// <summary>A fraction: 0.537 is 53.7 %.</summary>
    public double? WinRate { get; init; }
    public int? TotalMatches { get; init; }
    public double? RecentKd { get; init; }
    public int? RecentKdMatches { get; init; }
    public int? ReactionTimeMs { get; init; }
    public double? LeetifyRating { get; init; }
    /// <summary>The skill ratings are on a 0 to 100 scale.</summary>
    public double? Aim { get; init; }
    public double? Positioning { get; init; }
    public double? Utility { get; init; }
    public double? Clutch { get; init; }
    public double? Opening { get; init; }
    public IEnumerable<RecentMatchLine> RecentMatches { get; init; } = [];
}
