using CommunityToolkit.Mvvm.ComponentModel;

namespace CS2Monitor.Services.Steam.Cs2Gc;

/// <summary>
/// One item on the CS2 page. It notifies because the user ticks it for a claim or a move, and its
/// icon arrives after the list is shown.
/// </summary>
public sealed partial class Cs2ItemRow : ObservableObject
{
    public ulong Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public bool IsStorageUnit { get; init; }

    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _imageUrl = string.Empty;

    public static Cs2ItemRow From(Cs2DisplayItem item, string imageUrl) =>
        new() { Id = item.Id, Name = item.Name, IsStorageUnit = item.IsStorageUnit, ImageUrl = imageUrl };
}
