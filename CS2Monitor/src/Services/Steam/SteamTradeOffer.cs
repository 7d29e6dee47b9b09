using CS2Monitor.Data.Models;

namespace CS2Monitor.Services.Steam;

/// <summary>One sent or received trade offer of an account, as Steam's trade offer API lists it.</summary>
public sealed class SteamTradeOffer
{
    public string OfferId { get; init; } = string.Empty;
    public string PartnerSteamId64 { get; init; } = string.Empty;
    /// <summary>True when this account sent the offer.</summary>
    public bool IsOurOffer { get; init; }
    /// <summary>Steam's numeric trade offer state (2 = active).</summary>
    public int State { get; init; }
    public string Message { get; init; } = string.Empty;
    public DateTime? CreatedUtc { get; init; }
    public DateTime? UpdatedUtc { get; init; }
    public DateTime? ExpiresUtc { get; init; }
    public List<TradeOfferItem> ItemsToGive { get; init; } = [];
    public List<TradeOfferItem> ItemsToReceive { get; init; } = [];
}
