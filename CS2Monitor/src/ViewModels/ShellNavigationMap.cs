/*
 * Converts between ShellPage values and the strings the shell stores and names: page keys, rail
 * button names and localization resource keys. Parsing accepts either a bare key or its
 * "Nav"-prefixed button name. The normalize, capture and back-target helpers always reduce a
 * stored string to a rail page key or Dashboard, so Details never becomes a return target. Key,
 * NavButtonName and ContextResourceKey throw on values they do not map.
 */
namespace CS2Monitor.ViewModels;

public static class ShellNavigationMap
{
    public const string DashboardKey = "Dashboard";
    public const string DetailsKey = "Details";
    public const string CurrentPageStatusKey = "L10N_Nav_CurrentPage";

    /// <summary>
    /// Lookups are ordinal and case-sensitive. Each rail page has a bare key and a "Nav" alias, so
    /// a button name parses to the same page. Details has only its bare key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ShellPage> PageByKey = new Dictionary<string, ShellPage>(StringComparer.Ordinal)
    {
        ["Dashboard"] = ShellPage.Dashboard,
        ["NavDashboard"] = ShellPage.Dashboard,
        ["Accounts"] = ShellPage.Accounts,
        ["NavAccounts"] = ShellPage.Accounts,
        ["History"] = ShellPage.History,
        ["NavHistory"] = ShellPage.History,
        ["Confirmations"] = ShellPage.Confirmations,
        ["NavConfirmations"] = ShellPage.Confirmations,
        ["TradeOffers"] = ShellPage.TradeOffers,
        ["NavTradeOffers"] = ShellPage.TradeOffers,
        ["Authenticator"] = ShellPage.Authenticator,
        ["NavAuthenticator"] = ShellPage.Authenticator,
        ["Cs2"] = ShellPage.Cs2,
        ["NavCs2"] = ShellPage.Cs2,
        ["Settings"] = ShellPage.Settings,
        ["NavSettings"] = ShellPage.Settings,
        ["Details"] = ShellPage.Details,
    };

    public static IReadOnlyList<ShellPage> NavigationPages { get; } = new[]
    {
        ShellPage.Dashboard,
        ShellPage.Accounts,
        ShellPage.History,
        ShellPage.Confirmations,
        ShellPage.TradeOffers,
        ShellPage.Authenticator,
        ShellPage.Cs2,
        ShellPage.Settings,
    };

    /// <summary>
    /// Relies on enum order: any value from Dashboard through Settings counts as a rail page, and
    /// Details falls outside that range.
    /// </summary>
    public static bool IsNavigationPage(ShellPage page)
        => page >= ShellPage.Dashboard && page <= ShellPage.Settings;

    /// <summary>
    /// Returns the bare key, so TryParsePage(Key(p)) gives back p for every mapped page.
    /// </summary>
    public static string Key(ShellPage page) => page switch
    {
        ShellPage.Dashboard => DashboardKey,
        ShellPage.Accounts => "Accounts",
        ShellPage.History => "History",
        ShellPage.Confirmations => "Confirmations",
        ShellPage.TradeOffers => "TradeOffers",
        ShellPage.Authenticator => "Authenticator",
        ShellPage.Cs2 => "Cs2",
        ShellPage.Settings => "Settings",
        ShellPage.Details => DetailsKey,
        _ => throw new ArgumentOutOfRangeException(nameof(page), page, "Unknown shell page."),
    };

    /// <summary>
    /// Details has no rail button, so it throws here, as do unmapped values.
    /// </summary>
    public static string NavButtonName(ShellPage page) => page switch
    {
        ShellPage.Dashboard => "NavDashboard",
        ShellPage.Accounts => "NavAccounts",
        ShellPage.History => "NavHistory",
        ShellPage.Confirmations => "NavConfirmations",
        ShellPage.TradeOffers => "NavTradeOffers",
        ShellPage.Authenticator => "NavAuthenticator",
        ShellPage.Cs2 => "NavCs2",
        ShellPage.Settings => "NavSettings",
        _ => throw new ArgumentOutOfRangeException(nameof(page), page, "Details is not a rail destination."),
    };

    /// <summary>
    /// Details reuses the Dashboard resource key, so both show the same context label.
    /// </summary>
    public static string ContextResourceKey(ShellPage page) => page switch
    {
        ShellPage.Accounts => "L10N_Nav_Accounts",
        ShellPage.History => "L10N_Nav_History",
        ShellPage.Confirmations => "L10N_Nav_Confirmations",
        ShellPage.TradeOffers => "L10N_Nav_TradeOffers",
        ShellPage.Authenticator => "L10N_Nav_Authenticator",
        ShellPage.Cs2 => "L10N_Nav_Cs2",
        ShellPage.Settings => "L10N_Nav_Settings",
        ShellPage.Dashboard or ShellPage.Details => "L10N_Nav_Dashboard",
        _ => throw new ArgumentOutOfRangeException(nameof(page), page, "Unknown shell page."),
    };

    public static bool TryParsePage(string value, out ShellPage page)
    {
        // Input is trimmed, so " Accounts " parses. Case still matters, so "accounts" fails, and
        // null returns false.
        if (value != null && PageByKey.TryGetValue(value.Trim(), out page))
            return true;

        page = ShellPage.Dashboard;
        return false;
    }

    /// <summary>
    /// For example, "NavCs2" becomes "Cs2", while "Details", null or unknown text becomes
    /// "Dashboard".
    /// </summary>
    public static string NormalizeReturnPage(string value)
        => TryParsePage(value, out var page) && IsNavigationPage(page) ? Key(page) : DashboardKey;

    /// <summary>
    /// The current page wins when it is a rail page. Otherwise the existing value is kept after
    /// normalizing. For example, current "Details" with existing "NavHistory" gives "History".
    /// </summary>
    public static string CaptureDetailsReturnPage(string currentPage, string existingReturnPage)
        => TryParsePage(currentPage, out var page) && IsNavigationPage(page)
            ? Key(page)
            : NormalizeReturnPage(existingReturnPage);

    public static string ResolveBackTarget(bool detailsVisible, string currentPage, string capturedDetailsPage)
    {
        // With details open, Back returns to the captured page. Otherwise only Accounts maps to
        // itself, and every other page goes to Dashboard.
        if (detailsVisible)
            return NormalizeReturnPage(capturedDetailsPage);

        return TryParsePage(currentPage, out var page) && page == ShellPage.Accounts
            ? Key(ShellPage.Accounts)
            : DashboardKey;
    }
}
