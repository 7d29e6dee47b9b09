/*
 * Plain data holders for one CS2 inventory view: Cs2Snapshot owns get-only lists of items and
 * storage units plus single reward, progress and mission objects, which callers fill in place
 * rather than replace.
 */
namespace CS2Monitor.Services.Steam.Cs2Gc;

/// <summary>One CS inventory item (weapon, sticker, case...) as shown in the panel.</summary>
public sealed class Cs2DisplayItem
{
    public ulong Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public uint BorderRgb { get; init; }
    /// <summary>
    /// Defaults to -1, the same default Cs2EconItemData.CasketItemCount uses, so an unset count
    /// stays distinct from a real count of zero.
    /// </summary>
    public int ItemCount { get; init; } = -1;
    public string ImageUrl { get; init; } = string.Empty;
    public ulong CasketId { get; init; }
    public bool IsStorageUnit { get; init; }
}

/// <summary>Weekly reward drop state.</summary>
public sealed class Cs2WeeklyReward
{
    /// <summary>
    /// Loaded tells a reward never filled apart from one filled with every flag false.
    /// </summary>
    public bool Loaded { get; set; }
    public bool Available { get; set; }
    public bool Claimed { get; set; }
    public Cs2WeeklyDropKind Kind { get; set; }
    public uint RedeemableBalance { get; set; }
    public uint GenerationTime { get; set; }
    /// <summary>
    /// These lists are created once per instance and cannot be reassigned, so callers add to them
    /// directly.
    /// </summary>
    public List<ulong> ItemIds { get; } = new();
    public List<Cs2DisplayItem> Items { get; } = new();
    public List<string> ClaimedNames { get; } = new();
}

/// <summary>CS player level and XP progress.</summary>
public sealed class Cs2PlayerProgress
{
    public bool Valid { get; set; }
    public int Level { get; set; }
    public int XpInLevel { get; set; }
    /// <summary>
    /// Defaults to 5000, so an unfilled progress object still has a nonzero per-level figure.
    /// </summary>
    public int XpPerLevel { get; set; } = 5000;
}

/// <summary>Weekly mission progress.</summary>
public sealed class Cs2WeeklyMission
{
    public bool Valid { get; set; }
    public string Name { get; set; } = string.Empty;
    public uint Progress { get; set; }
    public uint Target { get; set; }
    public uint Xp { get; set; }
}

/// <summary>Full CS2 inventory + weekly-reward snapshot.</summary>
public sealed class Cs2Snapshot
{
    public List<Cs2DisplayItem> Items { get; } = new();
    public List<Cs2DisplayItem> Units { get; } = new();
    public Cs2WeeklyReward Reward { get; } = new();
    public Cs2PlayerProgress Progress { get; } = new();
    public Cs2WeeklyMission Mission { get; } = new();
}
