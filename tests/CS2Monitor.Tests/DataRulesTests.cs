using CS2Monitor.Data.Models;
using CS2Monitor.Services;

namespace CS2Monitor.Tests;

public class DataRulesTests
{
    /// <summary>
    /// A fixed UTC instant keeps every relative time in these tests independent of the clock.
    /// </summary>
    private static readonly DateTime Now = new(2024, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Each level is tested exactly at its threshold and 0.01 hour below it. The thresholds are 1,
    /// 7, 31 and 181 days expressed in hours, and the boundary value always belongs to the higher
    /// level.
    /// </summary>
    [Theory]
    [InlineData(23.99, BanLevel.Unknown)]
    [InlineData(24, BanLevel.Level1)]
    [InlineData(7 * 24 - 0.01, BanLevel.Level1)]
    [InlineData(7 * 24, BanLevel.Level2)]
    [InlineData(31 * 24 - 0.01, BanLevel.Level2)]
    [InlineData(31 * 24, BanLevel.Level3)]
    [InlineData(181 * 24 - 0.01, BanLevel.Level3)]
    [InlineData(181 * 24, BanLevel.Level4)]
    public void BanLevelRules_switch_level_exactly_at_each_threshold(double hours, BanLevel expected) =>
        Assert.Equal(expected, BanLevelRules.FromDuration(TimeSpan.FromHours(hours)));

    [Fact]
    public void EventTone_collapses_routine_checks_and_public_bans_and_picks_tones()
    {
        Assert.True(EventTone.IsCollapsible("", "steam check complete"));
        Assert.True(EventTone.IsCollapsible("PublicBan", "Public game ban"));
        Assert.False(EventTone.IsCollapsible("VacBan", "VAC ban"));
        Assert.True(EventTone.IsPublicBan(null, "Public VAC ban"));
        Assert.False(EventTone.IsPublicBan("Cooldown", "Cooldown started"));
        // The kind is trimmed and lowercased to form the key. When the kind is blank, the
        // lowercased title is used instead.
        Assert.Equal("publicban", EventTone.CollapseKey(" PublicBan ", "Public VAC ban"));
        Assert.Equal("public vac ban", EventTone.CollapseKey("", "Public VAC ban"));

        Assert.Equal(EventTone.Success, EventTone.For("Ban", "Ban removed"));
        Assert.Equal(EventTone.Success, EventTone.For(null, "Cooldown ended"));
        Assert.Equal(EventTone.Danger, EventTone.For(new AccountEventEntry { EventKind = "VacBan", Title = "VAC ban" }));
        Assert.Equal(EventTone.Warning, EventTone.For("Cooldown", "Cooldown started"));
        Assert.Equal(EventTone.Warning, EventTone.For("", "Premier rating expired"));
        Assert.Equal(EventTone.Neutral, EventTone.For("", "Level up"));

        Assert.True(EventTone.IsUpcoming(Now.AddSeconds(1), Now));
        // IsUpcoming is strict: an instant equal to now does not count as upcoming.
        Assert.False(EventTone.IsUpcoming(Now, Now));
        // Surrounding whitespace in either part is ignored, but different text gives a different
        // key.
        Assert.Equal(EventTone.DedupeFor("VAC ban ", " today"), EventTone.DedupeFor("VAC ban", "today"));
        Assert.NotEqual(EventTone.DedupeFor("VAC ban", "today"), EventTone.DedupeFor("VAC ban", "yesterday"));
    }

    /// <summary>
    /// Routine checks are matched on the kind as well as the title, and case is ignored.
    /// </summary>
    [Theory]
    [InlineData("VacBan", "VAC ban", true)]
    [InlineData("", "Cooldown started", true)]
    [InlineData("Check", "STEAM CHECK COMPLETE", false)]
    [InlineData("Steam check complete", "Checked", false)]
    [InlineData(" ", "", false)]
    public void GlobalEventRules_keep_all_but_routine_and_blank_events(string kind, string title, bool worthy) =>
        Assert.Equal(worthy, GlobalEventRules.IsHistoryWorthy(new AccountEventEntry { EventKind = kind, Title = title }));

    /// <summary>
    /// At 28 days since the last match a rating counts as expired, while 27.9 days is still active.
    /// Misses also expire it, as 2 misses at 1 day shows. A last-known rating alone is Active, wins
    /// without a rating are Unknown, and a rating of 0 is NoRating even with wins.
    /// </summary>
    [Theory]
    [InlineData(1500, null, null, 27.9, 0, PremierRatingStatus.Active)]
    [InlineData(1500, null, null, 28.0, 0, PremierRatingStatus.Expired)]
    [InlineData(null, 12000, null, null, 0, PremierRatingStatus.Active)]
    [InlineData(1500, null, null, 1.0, 2, PremierRatingStatus.Expired)]
    [InlineData(null, null, 10, null, 0, PremierRatingStatus.Unknown)]
    [InlineData(0, null, 9, null, 0, PremierRatingStatus.NoRating)]
    [InlineData(null, null, null, null, 0, PremierRatingStatus.NoRating)]
    public void PremierConsistency_derives_status_from_rating_wins_and_inactivity(
        int? rating, int? lastKnown, int? wins, double? daysSinceMatch, int misses, PremierRatingStatus expected)
    {
        // A null number of days passes no last match time at all.
        DateTime? lastMatch = daysSinceMatch is { } days ? Now.AddDays(-days) : null;
        Assert.Equal(expected, PremierConsistency.DeriveStatus(rating, wins, 0, 0, lastKnown, lastMatch, Now, misses));
    }

    /// <summary>
    /// Both bounds are inclusive: 0 through MaxPlausibleRating. Null and negative ratings are
    /// rejected.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData(-1, false)]
    [InlineData(0, true)]
    [InlineData(PremierConsistency.MaxPlausibleRating, true)]
    [InlineData(PremierConsistency.MaxPlausibleRating + 1, false)]
    public void PremierConsistency_rejects_implausible_ratings(int? rating, bool plausible) =>
        Assert.Equal(plausible, PremierConsistency.IsPlausibleRating(rating));

    [Fact]
    public void AccountStatusSelector_ranks_public_bans_then_recorded_ban_then_cooldown_then_expired()
    {
        // A public VAC count outranks an active recorded ban, and public bans hide the progress
        // bar.
        var publicVac = AccountStatusSelector.Select(Now.AddDays(-1), Now.AddDays(1), Now.AddDays(1), 2, Now, 1, 1);
        Assert.Equal((AccountStatusKind.PublicVac, true, false), (publicVac.Kind, publicVac.HasActiveBan, publicVac.ProgressVisible));
        Assert.Equal(AccountStatusKind.PublicGameBan, AccountStatusSelector.Select(null, null, Now.AddDays(1), 2, Now, 0, 2).Kind);

        var ban = AccountStatusSelector.Select(Now.AddDays(-1), Now.AddDays(3), Now.AddDays(5), 2, Now, 0, 0);
        Assert.Equal((AccountStatusKind.Vac, true, Now.AddDays(-1), Now.AddDays(3), false), (ban.Kind, ban.HasActiveBan, ban.Start, ban.End, ban.StartIsEstimated));
        // The ban started 1 day ago and ends in 3 days, so 1 of 4 days has passed: 0.25.
        Assert.Equal(0.25, ban.Progress, 6);
        Assert.True(ban.ProgressVisible);

        // The recorded ban ended 2 days ago, but the cooldown runs 2 more days. Its start is
        // estimated as 7 days before its end, which is 5 days ago, so progress is 5/7.
        var cooldown = AccountStatusSelector.Select(Now.AddDays(-9), Now.AddDays(-2), Now.AddDays(2), 1, Now, 0, 0);
        Assert.Equal((AccountStatusKind.Cooldown, true, Now.AddDays(-5), true), (cooldown.Kind, cooldown.HasActiveBan, cooldown.Start, cooldown.StartIsEstimated));
        Assert.Equal(5d / 7d, cooldown.Progress, 6);

        // Once the cooldown has passed, End reports the cooldown expiration rather than the ban
        // end.
        var expired = AccountStatusSelector.Select(Now.AddDays(-9), Now.AddDays(-2), Now.AddDays(-1), 1, Now, 0, 0);
        Assert.Equal((AccountStatusKind.Expired, false, Now.AddDays(-1)), (expired.Kind, expired.HasActiveBan, expired.End));
        Assert.Equal(AccountStatusKind.Safe, AccountStatusSelector.Select(null, null, null, null, Now, 0, 0).Kind);
    }

    [Fact]
    public void AccountStatusSelector_estimates_a_start_that_never_lies_ahead()
    {
        // The estimate is the end minus 7 days: 3 days ahead gives 4 days ago. An end 10 days
        // ahead would give a future start, so the estimate is clamped to now.
        Assert.Equal(Now.AddDays(-4), AccountStatusSelector.EstimateStart(Now.AddDays(3), Now));
        Assert.Equal(Now, AccountStatusSelector.EstimateStart(Now.AddDays(10), Now));
    }
}
