namespace CS2Monitor.Data.Models;

/// <summary>One recorded ban window of an account (a row of VacBans).</summary>
public sealed class VacBan
{
    public long Id { get; set; }
    public long AccountId { get; set; }
    public DateTime StartAt { get; set; }
    public DateTime EndAt { get; set; }
    /// <summary>Never null: the column is NOT NULL and stores '' for no notes.</summary>
    public string Notes { get; set; } = string.Empty;
    /// <summary>Stamped at creation so a new ban is not stored as 0001-01-01.</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
