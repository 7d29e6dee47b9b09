namespace CS2Monitor.Data.Models;

/// <summary>
/// One item on either side of a trade offer: the element of SteamTradeOffer.ItemsToGive and
/// ItemsToReceive and of TradeOfferRow.Items. Offers are priced by market hash name.
/// </summary>
public sealed class TradeOfferItem
{
    public string MarketHashName { get; set; } = string.Empty;
    public int Amount { get; set; } = 1;
    /// <summary>True on the side this account gives, as TradeOfferRow.Items holds both sides.</summary>
    public bool ToGive { get; set; }
}
