namespace CS2Monitor.Data.Models;

/// <summary>An account's trade URL, the value that "copy trade link" puts on the clipboard.</summary>
public sealed class TradeLinkRow
{
    public string AccountSteamId64 { get; set; } = string.Empty;
    public string Link { get; set; } = string.Empty;
}
