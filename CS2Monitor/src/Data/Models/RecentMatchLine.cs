namespace CS2Monitor.Data.Models;

/// <summary>
/// One of the player's latest matches in the stats panel, which lists them as plain text
/// ("de_mirage · 13:6").
/// </summary>
public sealed record RecentMatchLine(string Text)
{
    public override string ToString() => Text;
}
