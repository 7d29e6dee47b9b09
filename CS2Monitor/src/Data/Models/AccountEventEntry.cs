namespace CS2Monitor.Data.Models;

/// <summary>
/// A stored timeline event, the row shape shared by AccountEvents and the GlobalEvents feed.
/// DedupeKey keeps one row per event and account.
/// </summary>
public sealed class AccountEventEntry
{
    public long Id { get; set; }
    public string AccountSteamId64 { get; set; } = string.Empty;
    public string EventKind { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Detail { get; set; }
    public string WhenText { get; set; } = string.Empty;
    public DateTime SortAtUtc { get; set; }
    public bool IsUpcoming { get; set; }
    public string DedupeKey { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
}
