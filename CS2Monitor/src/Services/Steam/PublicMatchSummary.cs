using System.Text.Json.Serialization;
using System.Windows.Media;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// The scoreboard of an account's latest match from its personal game-data pages. It is kept on
/// disk, so the dashboard can show it before the next fetch.
/// </summary>
public sealed record PublicMatchSummary(IReadOnlyList<PublicMatchPlayer> Players, DateTime FinishedAt, string? Map, int? Kills, int? Deaths)
{
    public bool HasPlayers => Players.Count > 0;
}

/// <summary>One player of a scoreboard; the avatar image is loaded after the scoreboard is shown.</summary>
public sealed record PublicMatchPlayer
{
    public string? AvatarUrl { get; init; }

    [JsonIgnore]
    public ImageSource? Avatar { get; init; }
}
