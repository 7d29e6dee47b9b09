using CS2Monitor.Localization;
using CS2Monitor.ViewModels;

namespace CS2Monitor.Tests;

/// <summary>
/// The WPF-free rules the view models stand on: the friend code a card shows, the search match,
/// the import status key, the refresh-all counter and the existing-restriction remaining text.
/// </summary>
public sealed class ViewModelRulesTests
{
    [Fact]
    public void SteamFriendCode_encodes_an_individual_account_and_rejects_other_text()
    {
        Assert.Equal("SUCVS-FADA", SteamFriendCode.Generate("76561197960287930"));
        // This ID and non-numeric text both yield an empty string, not an exception.
        Assert.Equal(string.Empty, SteamFriendCode.Generate("76561197960265728"));
        Assert.Equal(string.Empty, SteamFriendCode.Generate("not an id"));
    }

    [Fact]
    public void AccountSearch_Contains_ignores_case_and_never_matches_a_missing_field()
    {
        Assert.True(AccountSearch.Contains("Steam Account", "ACCOUNT"));
        // The match is a substring test, so a longer needle fails even with the case ignored.
        Assert.False(AccountSearch.Contains("Steam Account", "accounts"));
        Assert.False(AccountSearch.Contains(null, "a"));
    }

    [Fact]
    public void ExistingVacInput_counts_whole_days_left_and_never_below_zero()
    {
        // 5.5 days left reads as 5, so partial days are truncated, not rounded.
        var running = new ExistingVacInput(null!, TimeSpan.FromDays(7), DateTime.Now.AddDays(5.5));
        var ended = new ExistingVacInput(null!, TimeSpan.FromDays(7), DateTime.Now.AddDays(-2));

        Assert.Equal(Loc.Quantity("L10N_Dur_DayRemaining", 5), running.RemainingText);
        // A restriction that ended two days ago reads 0, never a negative count.
        Assert.Equal(Loc.Quantity("L10N_Dur_DayRemaining", 0), ended.RemainingText);
    }

    [Fact]
    public void SteamImportStatus_reports_a_tracked_account_as_reimported()
    {
        Assert.Equal(SteamImportStatus.ReimportedKey, SteamImportStatus.KeyFor(alreadyTracked: true));
        Assert.Equal(SteamImportStatus.AddedKey, SteamImportStatus.KeyFor(alreadyTracked: false));
    }

    [Fact]
    public void RefreshAllRun_counts_each_distinct_account_once_and_completes_on_the_last()
    {
        // Duplicates and blank IDs are dropped, so four entries give a total of 2.
        var run = new RefreshAllRun(["a", "a", " ", "b"]);
        Assert.Equal(2, run.Total);

        Assert.True(run.Complete("a"));
        // Only the first completion of a tracked ID counts; repeats and unknown IDs return false
        // and leave Finished unchanged.
        Assert.False(run.Complete("a"));
        Assert.False(run.Complete("stranger"));
        Assert.False(run.IsComplete);
        Assert.Equal(1, run.Finished);

        Assert.True(run.Complete("b"));
        Assert.True(run.IsComplete);
        Assert.Equal(2, run.Finished);
    }
}
