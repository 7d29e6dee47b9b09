using CommunityToolkit.Mvvm.ComponentModel;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// One stack of a CS2 inventory as the inventory page lists it. The list is shown before any price
/// is known, so the price is set afterwards and the row tells its bindings.
/// </summary>
public sealed partial class InventoryItem : ObservableObject
{
    public ulong AssetId { get; init; }
    public string MarketHashName { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string IconUrlLarge { get; init; } = string.Empty;
    /// <summary>Empty for items that cannot be sold on the market, which are then not priced.</summary>
    public string MarketUrl { get; init; } = string.Empty;
    public int Amount { get; init; } = 1;

    public bool HasIcon => IconUrlLarge.Length > 0;
    public bool HasMarketUrl => MarketUrl.Length > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPrice), nameof(LineTotalUsd))]
    private decimal? _unitPriceUsd;

    public bool HasPrice => UnitPriceUsd.HasValue;
    public decimal LineTotalUsd => (UnitPriceUsd ?? 0m) * Amount;
}
