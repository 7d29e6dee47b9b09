namespace CS2Monitor.Data.Models;

/// <summary>A named group of accounts with its colour, order and collapsed state in the list.</summary>
public sealed class AccountGroupRow
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Color { get; set; }
    public string? Description { get; set; }
    public int SortOrder { get; set; }
    public bool IsCollapsed { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
}
