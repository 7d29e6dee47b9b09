using CS2Monitor.Data.Models;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// What <see cref="SteamPersonalGameDataParser"/> read from one personal game-data page. A null
/// field was not on the page, which the reducer keeps apart from a value of zero.
/// </summary>
public sealed class MatchmakingData
{
    public DateTime? CooldownExpirationUtc { get; set; }
    public int? CooldownLevel { get; set; }
    public bool Acknowledged { get; set; }

    public int? PremierWins { get; set; }
    public int? PremierTies { get; set; }
    public int? PremierLosses { get; set; }
    public int? PremierRating { get; set; }
    public DateTime? PremierLastMatch { get; set; }
    public string? PremierRegion { get; set; }

    public int? WingmanWins { get; set; }
    public int? WingmanTies { get; set; }
    public int? WingmanLosses { get; set; }
    public string? WingmanSkillGroup { get; set; }
    public DateTime? WingmanLastMatch { get; set; }
    public string? WingmanRegion { get; set; }

    public int? CompetitiveWins { get; set; }
    public int? CompetitiveTies { get; set; }
    public int? CompetitiveLosses { get; set; }
    public string? SkillGroup { get; set; }
    public DateTime? LastMatch { get; set; }
    public string? Region { get; set; }
    public List<CompetitiveMapEntry>? CompetitiveMaps { get; set; }
}
