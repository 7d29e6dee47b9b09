namespace CS2Monitor.ViewModels;

/// <summary>
/// The counters at the top of the history page, taken over every tracked account.
/// </summary>
public sealed record HistorySummary(int TotalRestrictions, int AccountsWithHistory, int ActiveNow, int ActiveCooldowns, DateTime? NewestAt)
{
    /// <summary>
    /// <paramref name="now"/> is local time, as the cards' active-ban ends are, so a ban whose end
    /// has passed since the last clock tick no longer counts as active. NewestAt is the latest
    /// start of a restriction in local time, or null when no account has one.
    /// </summary>
    public static HistorySummary Build(IEnumerable<AccountCard> cards, DateTime now)
    {
        int total = 0, withHistory = 0, active = 0, cooldowns = 0;
        DateTime? newest = null;
        foreach (var card in cards)
        {
            total += card.BanCount;
            if (card.HasBanInfo) withHistory++;
            if (card.IsBanActive && !(card.ActiveBanEndAt is { } end && end <= now)) active++;
            if (card.IsCooldownActive) cooldowns++;
            if (card.LastBanStart is { } start && (newest is null || start > newest)) newest = start;
        }

        return new HistorySummary(total, withHistory, active, cooldowns, newest?.ToLocalTime());
    }
}
