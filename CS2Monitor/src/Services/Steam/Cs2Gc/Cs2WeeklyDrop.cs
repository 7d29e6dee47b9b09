namespace CS2Monitor.Services.Steam.Cs2Gc;

/// <summary>What the weekly care package stands at; None when there is none to claim or show.</summary>
public enum Cs2WeeklyDropKind
{
    None,
    Available,
    Claimed,
}

/// <summary>Reads the weekly drop's state off the GC's personal reward store.</summary>
public static class Cs2WeeklyDrop
{
    /// <summary>
    /// A store with a balance and items to pick from is an available drop. A store with nothing
    /// left to redeem was claimed, but only if it was generated since the last weekly reset: an
    /// older one is last week's claim, and this week's drop is not earned yet.
    /// </summary>
    public static Cs2WeeklyDropKind Classify(bool storeLoaded, uint generationTime, uint redeemableBalance, int itemCount, long nowUnix)
    {
        if (!storeLoaded || generationTime == 0)
            return Cs2WeeklyDropKind.None;
        if (redeemableBalance > 0 && itemCount > 0)
            return Cs2WeeklyDropKind.Available;
        var lastReset = Cs2WeeklyReset.NextWeeklyResetUnix(nowUnix) - Cs2WeeklyReset.Week;
        return redeemableBalance == 0 && generationTime >= lastReset ? Cs2WeeklyDropKind.Claimed : Cs2WeeklyDropKind.None;
    }

    /// <summary>
    /// A claim seen on the GC is recorded once a week when automatic marking is on: not again
    /// while the stored reset time still lies ahead.
    /// </summary>
    public static bool ShouldPersistClaim(Cs2WeeklyDropKind kind, bool autoMark, long? storedResetUnix, long nowUnix) =>
        autoMark && kind == Cs2WeeklyDropKind.Claimed && !(storedResetUnix > nowUnix);
}

/// <summary>
/// CS2's week for the drop and the missions rolls over on Wednesday at 01:00 UTC; a claim counts
/// until the next rollover.
/// </summary>
public static class Cs2WeeklyReset
{
    public const long Week = 7 * 24 * 3600;

    /// <summary>The first rollover after the Unix epoch: Wednesday 7 January 1970, 01:00 UTC.</summary>
    private const long FirstReset = 6 * 24 * 3600 + 3600;

    /// <summary>The rollover strictly after <paramref name="nowUnix"/>.</summary>
    public static long NextWeeklyResetUnix(long nowUnix)
    {
        var sinceReset = ((nowUnix - FirstReset) % Week + Week) % Week;
        return nowUnix - sinceReset + Week;
    }
}
