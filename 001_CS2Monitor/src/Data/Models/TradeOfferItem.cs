namespace CS2Monitor.Data.Models;

/// <summary>
/// One item on either side of a trade offer: the element of SteamTradeOffer.ItemsToGive and
/// ItemsToReceive and of TradeOfferRow.Items. Offers are priced by market hash name.
/// </summary>
public sealed class TradeOfferItem
{
    public string MarketHashName { get; set; } = string.Empty;
}
