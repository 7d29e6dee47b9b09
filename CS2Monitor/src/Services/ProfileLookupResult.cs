namespace CS2Monitor.Services;

/// <summary>A pasted profile link turned into the account's SteamID64 and its canonical profile address.</summary>
public sealed class ProfileLinkResolution
{
    public bool Success { get; init; }
    /// <summary>Null when the link is simply not a profile link; the caller then shows its own text.</summary>
    public string? Error { get; init; }
    public string SteamId64 { get; init; } = string.Empty;
    public string NormalizedUrl { get; init; } = string.Empty;
}

/// <summary>
/// The preview of an account before it is added. A partial result still carries the SteamID64 and
/// link, so the account can be added while its public profile cannot be read.
/// </summary>
public sealed class ProfileLookupResult
{
    public string SteamId64 { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string ProfileUrl { get; init; } = string.Empty;
    public string AvatarUrl { get; init; } = string.Empty;
    public bool IsError { get; init; }
    public string? Error { get; init; }
    public bool IsPartial { get; init; }
    public string? Warning { get; init; }
}
