namespace CS2Monitor.Services.Steam;

/// <summary>One cookie of a Steam community session, sent back as it came.</summary>
public sealed class SteamCookie
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
