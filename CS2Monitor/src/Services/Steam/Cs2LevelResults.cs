namespace CS2Monitor.Services.Steam;

public sealed class Cs2LevelResult
{
    public string SteamId64 { get; set; } = string.Empty;
    public int? Level { get; set; }
    public long? Xp { get; set; }
}

public sealed class Cs2LevelBatchResult
{
    public Cs2LevelFetchStatus Status { get; init; }

    public string? Error { get; init; }

    public IReadOnlyList<Cs2LevelResult> Levels { get; init; } = Array.Empty<Cs2LevelResult>();

    public IReadOnlyList<string> UnresolvedSteamIds { get; init; } = Array.Empty<string>();
}

/// <summary>How a level refresh ended; the view model words its status line from it.</summary>
public enum Cs2LevelFetchStatus
{
    Ok,
    Partial,
    Failed,
    NoTokens,
    UpToDate,
}

/// <summary>Why an account's CS2 level cannot be read, shown on its card.</summary>
public enum Cs2LevelBlockReason
{
    None,
    NoSession,
    NoRefreshToken,
    TokenMissingAccountName,
}
