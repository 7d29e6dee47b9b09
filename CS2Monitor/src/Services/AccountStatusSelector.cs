namespace CS2Monitor.Services;

/// <summary>The restriction a card shows. Loading comes first so a new card starts in it.</summary>
public enum AccountStatusKind
{
    Loading,
    Safe,
    Cooldown,
    Vac,
    GameBan,
    OverwatchBan,
    PublicVac,
    PublicGameBan,
    Expired
}

/// <summary>
/// Picks the one restriction a card shows from the recorded ban window, Steam's cooldown and the
/// public ban counts, most severe first: a public VAC ban, a public game ban, a running recorded
/// ban, a running cooldown, then an ended one of those two as Expired; with none of them, Safe.
/// </summary>
public static class AccountStatusSelector
{
    /// <summary>The assumed length of a restriction whose start is not known.</summary>
    public static readonly TimeSpan AssumedLength = TimeSpan.FromDays(7);

    public static AccountStatus Select(
        DateTime? banStart, DateTime? banEnd, DateTime? cooldownExpiration, int? cooldownLevel,
        DateTime now, int publicVacCount, int publicGameBanCount)
    {
        if (publicVacCount > 0)
            return new AccountStatus(AccountStatusKind.PublicVac, true, null, null, false, 0, false);
        if (publicGameBanCount > 0)
            return new AccountStatus(AccountStatusKind.PublicGameBan, true, null, null, false, 0, false);
        if (banEnd is { } end && end > now)
            return Running(AccountStatusKind.Vac, banStart, end, now);
        if (cooldownExpiration is { } cooldownEnd && cooldownEnd > now)
            return Running(AccountStatusKind.Cooldown, null, cooldownEnd, now);

        // Both have ended here; the later end is the one reported.
        var ended = cooldownExpiration is null || banEnd > cooldownExpiration ? banEnd : cooldownExpiration;
        return ended is null
            ? new AccountStatus(AccountStatusKind.Safe, false, null, null, false, 0, false)
            : new AccountStatus(AccountStatusKind.Expired, false, null, ended, false, 1, false);
    }

    /// <summary>
    /// A rough start for a restriction known only by its end: the assumed length before the end,
    /// but never later than now, so an estimate never lies in the future.
    /// </summary>
    public static DateTime EstimateStart(DateTime end, DateTime utcNow)
    {
        var start = end - AssumedLength;
        return start > utcNow ? utcNow : start;
    }

    private static AccountStatus Running(AccountStatusKind kind, DateTime? start, DateTime end, DateTime now)
    {
        var from = start ?? EstimateStart(end, now);
        var length = (end - from).TotalSeconds;
        var progress = length > 0 ? Math.Clamp((now - from).TotalSeconds / length, 0d, 1d) : 0d;
        return new AccountStatus(kind, true, from, end, start is null, progress, length > 0);
    }
}
