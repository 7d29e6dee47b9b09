namespace CS2Monitor.Services.Steam.Cs2Gc;

/// <summary>A full read of the account's CS2 side, with the item schema version the GC named.</summary>
public sealed class Cs2GcFetchResult
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public Cs2Snapshot? Snapshot { get; init; }
    public uint SchemaVersion { get; init; }
    public string ItemsGameUrl { get; init; } = string.Empty;
    public IReadOnlyList<Cs2EconItemData>? Inventory { get; init; }
}

/// <summary>
/// The outcome of a claim or a storage-unit move, with the state the GC reported afterwards.
/// StaleSelection marks a result thrown away because the user picked another account meanwhile.
/// </summary>
public sealed class Cs2GcActionResult
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public Cs2Snapshot? Snapshot { get; init; }
    public IReadOnlyList<Cs2EconItemData>? Inventory { get; init; }
    public bool StaleSelection { get; init; }

    public static Cs2GcActionResult Stale() => new() { StaleSelection = true };
}
