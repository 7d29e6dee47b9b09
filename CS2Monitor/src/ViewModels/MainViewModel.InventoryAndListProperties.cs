/*
 * Holds observable state for the main view model: option toggles, inventory view settings, account
 * list and dashboard filters, local account import, and busy flags. The CommunityToolkit generator
 * turns each [ObservableProperty] field into a public property that raises change notifications,
 * so bound views refresh when a value is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CS2Monitor.Services.Steam;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;

namespace CS2Monitor.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Starts at 25. The generated setter raises notifications only when the new value differs from
    /// the stored one.
    /// </summary>
    [ObservableProperty]
    private int _clipboardAutoClearSeconds = 25;

    [ObservableProperty]
    private bool _cleanLaunchTraces;

    [ObservableProperty]
    private bool _loginInvisible;

    [ObservableProperty]
    private bool _hasAuthenticatorCodes;

    [ObservableProperty]
    private AccountCard? _selectedInventoryAccount;

    [ObservableProperty]
    private bool _isInventoryBusy;

    /// <summary>
    /// Starts empty rather than null, which matches its non-nullable type.
    /// </summary>
    [ObservableProperty]
    private string _inventorySearchText = "";

    [ObservableProperty]
    private bool _inventoryOnlyValuable;

    [ObservableProperty]
    private int _inventorySortIndex;

    [ObservableProperty]
    private string _inventoryTotalText = "";

    [ObservableProperty]
    private string _inventoryCountText = "";

    [ObservableProperty]
    private int _accountsViewMode;

    [ObservableProperty]
    private int _accountsSort;

    [ObservableProperty]
    private bool _quickFilterOnlyBanned;

    [ObservableProperty]
    private bool _quickFilterOnlyCooldown;

    [ObservableProperty]
    private bool _listHideAccountName;

    [ObservableProperty]
    private int _dashboardStatusFilter;

    [ObservableProperty]
    private bool _hasNoDashboardMatches;

    [ObservableProperty]
    private bool _isSteamImportOpen;

    /// <summary>
    /// Starts as an empty list, so bindings never read null. The setter compares references, so
    /// changing this list in place raises no notification; only assigning a new list does.
    /// </summary>
    [ObservableProperty]
    private List<LocalSteamAccount> _steamImportAccounts = [];

    [ObservableProperty]
    private LocalSteamAccount? _selectedSteamImportAccount;

    [ObservableProperty]
    private bool _isConfirmationInboxBusy;

    [ObservableProperty]
    private bool _isTradeOffersBusy;
}
