namespace CS2Monitor.Data.Models;

/// <summary>One tag of an account.</summary>
public sealed class AccountTagRow
{
    public long Id { get; set; }
    public string AccountSteamId64 { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Optional; a tag may have no color.
    /// </summary>
    public string? Color { get; set; }
    public DateTime CreatedUtc { get; set; }
}
