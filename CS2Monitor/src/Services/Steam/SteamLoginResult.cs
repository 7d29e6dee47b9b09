namespace CS2Monitor.Services.Steam;

/// <summary>
/// What the browser sign-in hands back: the account it signed in to and the community cookies of
/// that session.
/// </summary>
public sealed class SteamLoginResult
{
    public string SteamId64 { get; init; } = string.Empty;
    public string? AccountName { get; init; }
    public List<SteamCookie> Cookies { get; init; } = [];
}
