namespace CS2Monitor.Services.Steam.Cs2Gc;

/// <summary>One econ item exactly as the GC sends it — the fields off the item's attribute
/// list, none of the schema enrichment (display name, border colour) layered on later. Kept a
/// separate type from <see cref="Cs2DisplayItem"/> so the decoder never needs to know about
/// schemas or UI concerns.</summary>
public sealed record Cs2EconItemData
{
    public ulong Id { get; init; }
    public uint DefIndex { get; init; }
    public uint Quality { get; init; }
    public uint Rarity { get; init; }
    public uint Origin { get; init; }
    public uint Flags { get; init; }
    public int PaintIndex { get; init; }
    public int PaintSeed { get; init; }
    /// <summary>
    /// -1 marks a wear value that was never set, because 0.0 is itself a valid wear.
    /// </summary>
    public double PaintWear { get; init; } = -1;
    public string CustomName { get; init; } = string.Empty;
    public bool StatTrak { get; init; }
    /// <summary>
    /// The -1 defaults on these kit ids mark that no such attribute was set, since 0 could be a
    /// real id.
    /// </summary>
    public int MusicId { get; init; } = -1;
    public int StickerKitId { get; init; } = -1;
    public int GraffitiKitId { get; init; } = -1;
    public int KeychainId { get; init; } = -1;

    // Storage unit fields.
    public ulong CasketId { get; init; }
    public bool IsStorageUnit { get; init; }
    /// <summary>
    /// -1 means no count was set, which keeps it apart from an empty storage unit holding zero.
    /// </summary>
    public int CasketItemCount { get; init; } = -1;
}

/// <summary>A schema-resolved rendering of one inventory item — the display name, the rarity
/// border colour, and whether the item counts as storable.</summary>
public sealed record Cs2ResolvedItem
{
    public string Name { get; init; } = string.Empty;
    public uint BorderRgb { get; init; }
    public bool Storable { get; init; }
    public string ImageUrl { get; init; } = string.Empty;
}
