/*
 * Holds bindable UI state for display options, account loading and CS2 data as private fields. The
 * toolkit's source generator turns each [ObservableProperty] field into a public property that
 * raises PropertyChanged when its value changes.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CS2Monitor.Contracts;
using CS2Monitor.Services.Steam.Cs2Gc;

namespace CS2Monitor.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The generated InfoShowPremier property starts true, while every other flag here starts
    /// false.
    /// </summary>
    [ObservableProperty]
    private bool _infoShowPremier = true;

    [ObservableProperty]
    private bool _hideNotes;

    [ObservableProperty]
    private bool _isLoadingAccounts;

    [ObservableProperty]
    private bool _isRefreshingAll;

    [ObservableProperty]
    private bool _isBulkSelectionActive;

    /// <summary>
    /// Changing the selection also raises PropertyChanged for HasSelectedCs2Account, so bindings on
    /// that derived value refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedCs2Account))]
    private AccountCard? _selectedCs2Account;

    [ObservableProperty]
    private bool _isCs2Busy;

    [ObservableProperty]
    private bool _isCs2InventoryLoading;

    [ObservableProperty]
    private bool _cs2HasSnapshot;

    [ObservableProperty]
    private bool _cs2ProgressValid;

    [ObservableProperty]
    private bool _cs2RewardLoaded;

    [ObservableProperty]
    private bool _cs2RewardAvailable;

    [ObservableProperty]
    private bool _cs2MissionValid;

    [ObservableProperty]
    private bool _cs2HasOpenUnit;

    [ObservableProperty]
    private bool _cs2UnitContentsEmpty;

    /// <summary>
    /// Starts as an empty array rather than null. Assigning a different list raises change notices
    /// for both Cs2Inventory and Cs2HasInventory.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Cs2HasInventory))]
    private IReadOnlyList<Cs2ItemRow> _cs2Inventory = Array.Empty<Cs2ItemRow>();
}
