namespace CS2Monitor.Data.Models;

/// <summary>
/// A rule that answers matching mobile confirmations without asking. Blank fields match
/// anything: an empty AccountSteamId64 means every account.
/// </summary>
public sealed class AutoApproveRule
{
    public string AccountSteamId64 { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Pattern { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
}
