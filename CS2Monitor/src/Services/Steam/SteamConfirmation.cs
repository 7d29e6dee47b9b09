namespace CS2Monitor.Services.Steam;

/// <summary>
/// One mobile confirmation waiting on an account (a trade offer, a market listing). Id and Key are
/// Steam's own and go back unchanged when it is answered.
/// </summary>
public sealed class SteamConfirmation
{
    public string Id { get; init; } = string.Empty;
    public string Key { get; init; } = string.Empty;
    public string? TypeName { get; init; }
    public string? Detail { get; init; }
    /// <summary>The id of what the confirmation is for: the trade offer or the market listing.</summary>
    public string? Creator { get; init; }
}

public enum SteamConfirmationOutcome
{
    Success,
    NoSession,
    SessionUnusable,
    GuardMissing,
    SteamRejected,
    BadResponse,
    NetworkError
}
