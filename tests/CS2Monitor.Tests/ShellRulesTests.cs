using CS2Monitor.Localization;
using CS2Monitor.Services;
using CS2Monitor.ViewModels;

namespace CS2Monitor.Tests;

/// <summary>
/// The shell's page, back and Escape rules and the view models' small text and tone rules, which
/// the window and the cards stand on.
/// </summary>
public sealed class ShellRulesTests
{
    [Fact]
    public void ShellNavigationMap_parses_page_keys_and_button_names_exactly_after_trimming()
    {
        // Both a page key and a Nav button name are accepted after trimming, and both are matched
        // case-sensitively.
        Assert.True(ShellNavigationMap.TryParsePage("History", out var byKey));
        Assert.Equal(ShellPage.History, byKey);
        Assert.True(ShellNavigationMap.TryParsePage(" NavCs2 ", out var byButton));
        Assert.Equal(ShellPage.Cs2, byButton);

        Assert.False(ShellNavigationMap.TryParsePage("history", out var wrongCase));
        // A failed parse still sets the out value to Dashboard.
        Assert.Equal(ShellPage.Dashboard, wrongCase);
        Assert.False(ShellNavigationMap.TryParsePage(null!, out _));
        // Details has no button of its own, so its Nav name is refused.
        Assert.False(ShellNavigationMap.TryParsePage("NavDetails", out _));
    }

    [Fact]
    public void ShellNavigationMap_back_goes_to_the_page_details_came_from_else_dashboard_unless_on_accounts()
    {
        // With the flag set, the target is the saved origin, or Dashboard when that origin is
        // Details itself. Without the flag, Accounts stays on Accounts and any other page goes to
        // Dashboard.
        Assert.Equal("History", ShellNavigationMap.ResolveBackTarget(true, "Details", "History"));
        Assert.Equal("Dashboard", ShellNavigationMap.ResolveBackTarget(true, "Accounts", "Details"));
        Assert.Equal("Accounts", ShellNavigationMap.ResolveBackTarget(false, "Accounts", "History"));
        Assert.Equal("Dashboard", ShellNavigationMap.ResolveBackTarget(false, "Settings", "History"));
    }

    [Fact]
    public void ShellNavigationMap_details_keeps_its_origin_when_reopened_from_details()
    {
        // A button name loses its Nav prefix. Reopening from Details keeps the current origin, and
        // Dashboard is used when that origin is Details or null.
        Assert.Equal("Cs2", ShellNavigationMap.CaptureDetailsReturnPage("NavCs2", "History"));
        Assert.Equal("History", ShellNavigationMap.CaptureDetailsReturnPage("Details", "History"));
        Assert.Equal("Dashboard", ShellNavigationMap.CaptureDetailsReturnPage("Details", "Details"));
        Assert.Equal("Dashboard", ShellNavigationMap.CaptureDetailsReturnPage("Nowhere", null!));
    }

    [Fact]
    public void ShellKeyboardRules_escape_closes_an_overlay_before_details()
    {
        // When an overlay and Details are both open, Escape closes the overlay first.
        Assert.Equal(ShellEscapeAction.CloseOverlay, ShellKeyboardRules.ResolveEscape(true, true));
        Assert.Equal(ShellEscapeAction.CloseDetails, ShellKeyboardRules.ResolveEscape(false, true));
        Assert.Equal(ShellEscapeAction.None, ShellKeyboardRules.ResolveEscape(false, false));

        // The window closes the first open overlay of this list, so each one must be listed once
        // and named after its element.
        Assert.Equal(Enum.GetValues<ShellOverlay>().Order(), ShellKeyboardRules.EscapeOverlayPriority.Order());
        Assert.Equal(ShellOverlay.ExistingVac, ShellKeyboardRules.EscapeOverlayPriority[0]);
        Assert.All(ShellKeyboardRules.EscapeOverlayPriority, overlay =>
            Assert.Equal(overlay + "Overlay", ShellKeyboardRules.OverlayElementNames[overlay]));
    }

    [Fact]
    public void ShellKeyboardRules_highlights_the_page_details_came_from()
    {
        // A page other than Details highlights itself. Details highlights the third argument when
        // it names a page, else the second, else Dashboard.
        Assert.Equal(ShellPage.TradeOffers, ShellKeyboardRules.ActiveNavigationPage(ShellPage.TradeOffers, "History", "Cs2"));
        Assert.Equal(ShellPage.Cs2, ShellKeyboardRules.ActiveNavigationPage(ShellPage.Details, "History", "Cs2"));
        Assert.Equal(ShellPage.History, ShellKeyboardRules.ActiveNavigationPage(ShellPage.Details, "History", "Details"));
        Assert.Equal(ShellPage.Dashboard, ShellKeyboardRules.ActiveNavigationPage(ShellPage.Details, "Details", "bogus"));
    }

    [Theory]
    [InlineData(0.2499, RestrictionTimelineTone.Early)]
    [InlineData(0.25, RestrictionTimelineTone.Progressing)]
    [InlineData(0.5, RestrictionTimelineTone.Late)]
    [InlineData(0.75, RestrictionTimelineTone.Finishing)]
    public void RestrictionTimelineToneRules_bands_progress_by_quarters(double progress, RestrictionTimelineTone expected) =>
        Assert.Equal(expected, RestrictionTimelineToneRules.ForProgress(progress));

    [Fact]
    public void RestrictionTimelineToneRules_grades_running_restrictions_and_marks_public_bans_severe()
    {
        Assert.Equal(RestrictionTimelineTone.Late, RestrictionTimelineToneRules.ForStatus(AccountStatusKind.Cooldown, 0.6));
        Assert.Equal(RestrictionTimelineTone.Early, RestrictionTimelineToneRules.ForStatus(AccountStatusKind.Vac, 0.1));
        // A public ban is Severe whatever its progress, while Expired has no tone even at full
        // progress.
        Assert.Equal(RestrictionTimelineTone.Severe, RestrictionTimelineToneRules.ForStatus(AccountStatusKind.PublicVac, 0));
        Assert.Equal(RestrictionTimelineTone.Severe, RestrictionTimelineToneRules.ForStatus(AccountStatusKind.PublicGameBan, 0));
        Assert.Equal(RestrictionTimelineTone.None, RestrictionTimelineToneRules.ForStatus(AccountStatusKind.Expired, 1));
    }

    [Fact]
    public void SteamStatusMessage_recognises_the_checking_texts_whatever_fills_them()
    {
        Assert.True(SteamStatusMessage.IsChecking(Loc.Format("L10N_Steam_Checking", "Bob")));
        Assert.True(SteamStatusMessage.IsChecking(Loc.Format("L10N_Dash_RefreshAllStarted", 5)));
        // Without the ellipsis after the name, the text is not taken as a checking message.
        Assert.False(SteamStatusMessage.IsChecking(Loc.Get("L10N_Steam_Checking").Replace("{0}…", "Bob")));
        Assert.False(SteamStatusMessage.IsChecking("Bob is up to date"));
        Assert.False(SteamStatusMessage.IsChecking(" "));
    }
}
