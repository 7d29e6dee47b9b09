namespace CS2Monitor.Data.Models;

/// <summary>One logged answer to a mobile confirmation, manual or automatic (a row of ConfAudit).</summary>
public sealed class ConfAuditEntry
{
}
