namespace CS2Monitor.ViewModels;

/// <summary>A row of the card list: either a group's header row (<see cref="IsHeader"/>) or a card
/// (<see cref="Card"/>). The flat list of rows replaces WPF's <c>CollectionViewGroup</c>; collapsing or
/// expanding a group just rebuilds this same flat list from the same <see cref="AccountCard"/>s.</summary>
public sealed class AccountListRow
{
    /// <summary>
    /// A row is either a header or a card: on a header, Card is null; on a card row, Header, Count
    /// and IsExpanded keep their defaults.
    /// </summary>
    public bool IsHeader { get; init; }

    /// <summary>The group's name; for the cards without a group, the label passed in.</summary>
    public string Header { get; init; } = string.Empty;

    /// <summary>The group's key (<see cref="AccountListBuilder.UngroupedKey"/> for the cards without a group), matched against the collapsed groups.</summary>
    public string GroupKey { get; init; } = string.Empty;

    /// <summary>The number of cards in the group (the header reads "... (N)"); only for <see cref="IsHeader"/>.</summary>
    public int Count { get; init; }

    /// <summary>The group's colour (hex); empty means the default colour.</summary>
    public string GroupColorHex { get; init; } = string.Empty;

    /// <summary>The group is expanded (its cards show); only for <see cref="IsHeader"/>.</summary>
    public bool IsExpanded { get; init; } = true;

    /// <summary>The account card; only for a card row.</summary>
    public AccountCard? Card { get; init; }

    /// <summary>
    /// A header with zero cards shows only its label, without "(0)"; a card row with no card gives
    /// an empty string.
    /// </summary>
    public override string ToString()
        => IsHeader
            ? (Count > 0 ? $"{Header} ({Count})" : Header)
            : Card?.PickerLabel ?? string.Empty;
}
