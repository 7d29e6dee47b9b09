namespace CS2Monitor.Data.Models;

/// <summary>One logged answer to a mobile confirmation, manual or automatic (a row of ConfAudit).</summary>
public sealed class ConfAuditEntry
{
    public long Id { get; set; }
    public string AccountSteamId64 { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string ConfId { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public string? Detail { get; set; }
    /// <summary>The rule action taken: <see cref="AutoApproveRule.AllowAction"/> or <see cref="AutoApproveRule.DenyAction"/>.</summary>
    public string Action { get; set; } = string.Empty;
    /// <summary>True when a rule answered it, false for a click.</summary>
    public bool Auto { get; set; }
    /// <summary>The <see cref="Services.Steam.SteamConfirmationOutcome"/> name of the answer.</summary>
    public string Result { get; set; } = string.Empty;
    public DateTime AtUtc { get; set; }
}
