using System.Text.Json;

namespace CS2Monitor.Data.Models;

/// <summary>Which side sent a trade offer; stored by name, and any text but "Sent" reads as Received.</summary>
public enum TradeOfferDirection
{
    Sent,
    Received
}

/// <summary>
/// A cached trade offer of one account. Its items are kept as JSON in the ItemsJson column, so the
/// list survives a restart without asking Steam again.
/// </summary>
public sealed class TradeOfferRow
{
    public long Id { get; set; }
    public string AccountSteamId64 { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string OfferId { get; set; } = string.Empty;
    public TradeOfferDirection Direction { get; set; }
    public string PartnerSteamId64 { get; set; } = string.Empty;
    /// <summary>Steam's numeric trade offer state.</summary>
    public int State { get; set; }
    public string Message { get; set; } = string.Empty;
    public string ItemSummary { get; set; } = string.Empty;
    public DateTime? CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public DateTime FetchedAtUtc { get; set; }
    public decimal? ValueGiveUsd { get; set; }
    public decimal? ValueReceiveUsd { get; set; }
    public List<TradeOfferItem> Items { get; set; } = [];

    /// <summary>The column is NOT NULL, so no items are stored as an empty string.</summary>
    public static string SerializeItems(List<TradeOfferItem>? items) =>
        items is null || items.Count == 0 ? string.Empty : JsonSerializer.Serialize(items);

    /// <summary>NULL, blank or unreadable JSON reads as no items rather than failing the whole read.</summary>
    public static List<TradeOfferItem> DeserializeItems(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<TradeOfferItem>>(json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
