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
