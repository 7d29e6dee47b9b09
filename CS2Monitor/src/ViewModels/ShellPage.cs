namespace CS2Monitor.ViewModels;

/// <summary>
/// The shell's pages in rail order. Dashboard through Settings stay contiguous and Details comes
/// after them, because the navigation rules test rail pages by range and the window slides pages
/// by comparing their order.
/// </summary>
public enum ShellPage
{
    Dashboard,
    Accounts,
    History,
    Confirmations,
    TradeOffers,
    Authenticator,
    Cs2,
    Settings,
    Details
}

/// <summary>The overlays Escape can close, so the keyboard rules can rank them.</summary>
public enum ShellOverlay
{
    ExistingVac,
    AddVac,
    SteamImport,
    AddAccount
}

/// <summary>What one Escape press does in the shell.</summary>
public enum ShellEscapeAction
{
    None,
    CloseOverlay,
    CloseDetails
}
