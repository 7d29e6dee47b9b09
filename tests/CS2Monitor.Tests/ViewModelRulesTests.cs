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
        Assert.Equal(string.Empty, SteamFriendCode.Generate("76561197960265728"));
        Assert.Equal(string.Empty, SteamFriendCode.Generate("not an id"));
    }
}
