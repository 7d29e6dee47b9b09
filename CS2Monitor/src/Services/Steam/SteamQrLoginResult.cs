namespace CS2Monitor.Services.Steam;

/// <summary>
/// What the QR sign-in dialog hands back: a cancel, an error line, or the client refresh token and
/// account name that the CS2 level read and the account switch need.
/// </summary>
public sealed class SteamQrLoginResult
{
    public bool Cancelled { get; init; }
    public string? Error { get; init; }
    public string? RefreshToken { get; init; }
    public string? AccountName { get; init; }
}
