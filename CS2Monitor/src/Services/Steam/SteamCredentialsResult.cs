namespace CS2Monitor.Services.Steam;

/// <summary>What the credentials dialog hands back: a cancel, or the account name and password to save.</summary>
public sealed class SteamCredentialsResult
{
    public bool Cancelled { get; init; }
    public string AccountName { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
}
