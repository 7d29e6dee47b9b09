/*
 * Stateless keyboard rules for the WPF shell window. Ctrl plus a digit 1 to 8 maps to a rail page,
 * and Ctrl+Shift+A or G counts as reserved. Focused element types that accept typed text are
 * detected so shortcuts can leave them alone. Escape closes an open overlay first and the details
 * view second. The active rail page is resolved through ShellNavigationMap parsing, so stored page
 * strings and nav button names both work.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CS2Monitor.Localization;

namespace CS2Monitor.ViewModels;

public static class ShellKeyboardRules
{
    /// <summary>
    /// Windows is included in the mask, so any extra modifier blocks a page shortcut. For example,
    /// Control|Shift masks to Control|Shift, which is not Control, so Ctrl+Shift+1 returns false.
    /// </summary>
    private const ModifierKeys PageShortcutModifierMask =
        ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Windows;

    public static bool TryPageShortcut(Key key, ModifierKeys modifiers, out ShellPage page)
    {
        // The out value is set before any return, so callers get Dashboard whenever the method
        // returns false.
        page = ShellPage.Dashboard;
        if ((modifiers & PageShortcutModifierMask) != ModifierKeys.Control)
            return false;

        // Top-row digits and numpad digits map to the same page, in rail order from Dashboard to
        // Settings.
        switch (key)
        {
            case Key.D1:
            case Key.NumPad1:
                page = ShellPage.Dashboard;
                return true;
            case Key.D2:
            case Key.NumPad2:
                page = ShellPage.Accounts;
                return true;
            case Key.D3:
            case Key.NumPad3:
                page = ShellPage.History;
                return true;
            case Key.D4:
            case Key.NumPad4:
                page = ShellPage.Confirmations;
                return true;
            case Key.D5:
            case Key.NumPad5:
                page = ShellPage.TradeOffers;
                return true;
            case Key.D6:
            case Key.NumPad6:
                page = ShellPage.Authenticator;
                return true;
            case Key.D7:
            case Key.NumPad7:
                page = ShellPage.Cs2;
                return true;
            case Key.D8:
            case Key.NumPad8:
                page = ShellPage.Settings;
                return true;
            default:
                return false;
        }
    }

    public static bool IsReservedShortcut(Key key, ModifierKeys modifiers)
    {
        // Unlike page shortcuts, extra modifiers are not masked out, so Ctrl+Shift+Alt+A still
        // counts as reserved.
        var control = (modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        var shift = (modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        return control && shift && (key == Key.A || key == Key.G);
    }

    public static bool IsTextEntry(Type elementType, bool editableComboBox)
    {
        if (editableComboBox)
            return true;

        // Walking up the base types catches every subclass of TextBoxBase or PasswordBox. A null
        // elementType skips the loop and returns false unless editableComboBox is set.
        for (var type = elementType; type != null; type = type.BaseType)
        {
            if (type == typeof(TextBoxBase) || type == typeof(PasswordBox))
                return true;
        }

        return false;
    }

    public static ShellEscapeAction ResolveEscape(bool overlayOpen, bool detailsVisible)
    {
        // An open overlay takes priority, so a single Escape never closes both the overlay and the
        // details view.
        if (overlayOpen)
            return ShellEscapeAction.CloseOverlay;
        return detailsVisible ? ShellEscapeAction.CloseDetails : ShellEscapeAction.None;
    }

    public static ShellPage ActiveNavigationPage(ShellPage visiblePage, string currentPage, string detailsReturnPage)
    {
        // Outside details, a page beyond the rail range falls back to Dashboard.
        if (visiblePage != ShellPage.Details)
            return ShellNavigationMap.IsNavigationPage(visiblePage) ? visiblePage : ShellPage.Dashboard;

        // The page captured when details opened wins over currentPage. Each candidate must parse
        // and be a rail page, otherwise the next one is tried.
        if (ShellNavigationMap.TryParsePage(detailsReturnPage, out var returnPage) && ShellNavigationMap.IsNavigationPage(returnPage))
            return returnPage;

        if (ShellNavigationMap.TryParsePage(currentPage, out var current) && ShellNavigationMap.IsNavigationPage(current))
            return current;

        return ShellPage.Dashboard;
    }

    /// <summary>
    /// The four overlays ordered for Escape handling, with ExistingVac first.
    /// </summary>
    public static IReadOnlyList<ShellOverlay> EscapeOverlayPriority { get; } = new[]
    {
        ShellOverlay.ExistingVac,
        ShellOverlay.AddVac,
        ShellOverlay.SteamImport,
        ShellOverlay.AddAccount,
    };

    /// <summary>
    /// Maps each overlay to its element name string and covers the same four overlays as
    /// EscapeOverlayPriority.
    /// </summary>
    public static IReadOnlyDictionary<ShellOverlay, string> OverlayElementNames { get; } = new Dictionary<ShellOverlay, string>
    {
        [ShellOverlay.ExistingVac] = "ExistingVacOverlay",
        [ShellOverlay.AddVac] = "AddVacOverlay",
        [ShellOverlay.SteamImport] = "SteamImportOverlay",
        [ShellOverlay.AddAccount] = "AddAccountOverlay",
    };
}
