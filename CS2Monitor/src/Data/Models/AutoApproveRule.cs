namespace CS2Monitor.Data.Models;

/// <summary>
/// A rule that answers matching mobile confirmations without asking. Blank fields match
/// anything: an empty AccountSteamId64 means every account.
/// </summary>
public sealed class AutoApproveRule
{
    /// <summary>The Action that cancels a matching confirmation; any other text approves it.</summary>
    public const string DenyAction = "Deny";
    public const string AllowAction = "Allow";

    public long Id { get; set; }
    public string AccountSteamId64 { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Pattern { get; set; } = string.Empty;
    public string Action { get; set; } = AllowAction;
    public bool Enabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
