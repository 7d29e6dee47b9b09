using System.Text.Json.Serialization;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// What the app keeps of one account's Steam sign-in: the community cookies that the account checks
/// send, and the refresh token and account name that open a CM session for the game coordinator and
/// the level reads.
/// </summary>
public sealed class SteamSession
{
    public string SteamId64 { get; set; } = string.Empty;
    public string? AccountName { get; set; }
    public DateTime CapturedUtc { get; set; }
    public List<SteamCookie> Cookies { get; set; } = [];
    public string? RefreshToken { get; set; }
    public DateTime? RefreshTokenCapturedUtc { get; set; }

    [JsonIgnore]
    public bool HasRefreshToken => !string.IsNullOrWhiteSpace(RefreshToken);
}
