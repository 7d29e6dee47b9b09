namespace CS2Monitor.Data.Models;

/// <summary>What was done to a trade offer; stored by name, and unknown text reads as Accepted.</summary>
public enum TradeAuditAction
{
    Accepted,
    Declined,
    Cancelled
}

/// <summary>One logged accept, decline or cancel of a trade offer and its result.</summary>
public sealed class TradeAuditEntry
{
    public long Id { get; set; }
    public string AccountSteamId64 { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string OfferId { get; set; } = string.Empty;
    public TradeAuditAction Action { get; set; }
    public string Result { get; set; } = string.Empty;
    public DateTime AtUtc { get; set; }
}
