namespace CS2Monitor.Services.Steam;

/// <summary>
/// What one check of an account's personal game-data page came to. NoRankedData is a page that
/// was read but carried no matchmaking data, which still proves the session works.
/// </summary>
public enum SteamCheckStatus
{
    Success,
    NoRankedData,
    AuthenticationRequired,
    NetworkError,
    ParseError
}

/// <summary>
/// Consecutive "no value returned" results per signal of an account.
/// </summary>
public sealed class RankExpiryState
{
    public int SkillGroupMisses { get; set; }
    public int PremierRatingMisses { get; set; }
    public int WingmanMisses { get; set; }
    /// <summary>
    /// Each counter counts consecutive misses of its own signal, so one signal returning does not
    /// reset the others.
    /// </summary>
    public int AuthRequiredMisses { get; set; }
}

/// <summary>
/// One checked account's handling, including the explicit failure result rather than
/// inventing stale data.
/// </summary>
public sealed class SteamCheckOutcome
{
    public string SteamId64 { get; set; } = string.Empty;
    public SteamCheckStatus Status { get; set; }
    public MatchmakingData? Data { get; set; }
    /// <summary>
    /// Null means the count was not obtained, which differs from zero owned games.
    /// </summary>
    public int? OwnedGamesCount { get; set; }

    /// <summary>
    /// Human-readable explanation for display purposes.
    /// </summary>
    public string? Error { get; set; }
}
