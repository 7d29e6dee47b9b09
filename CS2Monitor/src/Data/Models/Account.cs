namespace CS2Monitor.Data.Models;

/// <summary>
/// A watched Steam account as stored in the Accounts table: identity, the last Steam check, ranks,
/// tokens and the user's own metadata. The defaults are safe for a throw-away account that never
/// reaches the database: text columns that are NOT NULL start empty, and the map list is never null.
/// </summary>
public sealed class Account
{
    public long Id { get; set; }
    public string SteamId64 { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ProfileUrl { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
    /// <summary>Stamped at creation so a new account is not stored as 0001-01-01.</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public bool IsConnected { get; set; }
    public bool AuthenticationRequired { get; set; }
    /// <summary>"Success", "AuthenticationRequired" or "CheckFailed".</summary>
    public string? LastCheckStatus { get; set; }
    public DateTime? LastSuccessfulCheck { get; set; }
    public DateTime? CooldownExpirationUtc { get; set; }
    public int? CooldownLevel { get; set; }
    public bool? Acknowledged { get; set; }

    public int? PremierWins { get; set; }
    public int? PremierTies { get; set; }
    public int? PremierLosses { get; set; }
    public int? PremierRating { get; set; }
    public int? PremierLastKnownRating { get; set; }
    public PremierRatingStatus PremierRatingStatus { get; set; }
    public DateTime? PremierRatingExpiredAt { get; set; }
    public DateTime? PremierRatingUpdatedAt { get; set; }

    public int? WingmanWins { get; set; }
    public int? WingmanTies { get; set; }
    public int? WingmanLosses { get; set; }

    /// <summary>The Competitive skill group id as text.</summary>
    public string? SkillGroup { get; set; }
    public string? LastKnownSkillGroup { get; set; }
    public RankStatus CompetitiveRankStatus { get; set; }
    public DateTime? CompetitiveRankExpiredAt { get; set; }
    public DateTime? CompetitiveRankUpdatedAt { get; set; }
    public DateTime? LastMatch { get; set; }
    public string? Region { get; set; }

    public DateTime? SteamConnectedAt { get; set; }
    public string? LastCheckError { get; set; }
    public DateTime? PremierLastMatch { get; set; }
    public string? PremierRegion { get; set; }

    public string? WingmanSkillGroup { get; set; }
    public string? LastKnownWingmanSkillGroup { get; set; }
    public RankStatus WingmanRankStatus { get; set; }
    public DateTime? WingmanRankExpiredAt { get; set; }
    public DateTime? WingmanRankUpdatedAt { get; set; }
    public DateTime? WingmanLastMatch { get; set; }
    public string? WingmanRegion { get; set; }

    public int? CompetitiveWins { get; set; }
    public int? CompetitiveTies { get; set; }
    public int? CompetitiveLosses { get; set; }

    public int? Cs2Level { get; set; }
    public long? Cs2Xp { get; set; }
    public DateTime? Cs2LevelFetchedAt { get; set; }
    public int? OwnedGamesCount { get; set; }
    public DateTime? OwnedGamesFetchedAt { get; set; }
    public List<CompetitiveMapEntry> CompetitiveMapRanks { get; set; } = [];

    public bool IsNfa { get; set; }
    public DateTime? RefreshTokenExpiresUtc { get; set; }
    public DateTime? CmRefreshTokenExpiresUtc { get; set; }
    public NfaTokenStatus NfaStatus { get; set; }
    public DateTime? NfaLastValidatedUtc { get; set; }
    public NfaTokenStatus CmStatus { get; set; }
    public DateTime? CmLastValidatedUtc { get; set; }

    public string? Notes { get; set; }
    /// <summary>"#RRGGBB".</summary>
    public string? Color { get; set; }
    public TrustLevel TrustLevel { get; set; }
    /// <summary>The account's tag names joined with ", ", a copy of its AccountTags rows.</summary>
    public string? Tags { get; set; }
    public int VaultId { get; set; }
    public PrivacyMode PrivacyMode { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsHidden { get; set; }
    public string? Nickname { get; set; }
    /// <summary>Stored in the AccountGroup column.</summary>
    public string? Group { get; set; }
    public bool HasSteamGuard { get; set; }
    /// <summary>The encrypted Steam Guard file.</summary>
    public string? SteamGuardData { get; set; }
    public DateTime? LastUsed { get; set; }
    public DateTime? UpdatedAt { get; set; }

    public long? WeeklyDropClaimedGeneration { get; set; }
    /// <summary>Claimed item ids joined with ",".</summary>
    public string? WeeklyDropClaimedIds { get; set; }
    /// <summary>Claimed item names joined with " | ".</summary>
    public string? WeeklyDropClaimedNames { get; set; }
    public long? WeeklyDropResetUnix { get; set; }

    public int? PublicVacBanCount { get; set; }
    public int? PublicGameBanCount { get; set; }
    public DateTime? PublicBanCheckedAt { get; set; }

    public bool SkillGroupExpired => CompetitiveRankStatus == RankStatus.Expired;
    public bool WingmanSkillGroupExpired => WingmanRankStatus == RankStatus.Expired;
    /// <summary>The Steam login name; not stored, filled from the Steam session when known.</summary>
    public string? SteamAccountName { get; set; }
}
