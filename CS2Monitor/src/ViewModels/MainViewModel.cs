/*
 * Holds the main window's view model state: its services, busy and polling flags, bindable
 * properties, and the counters and tokens used by refresh and inventory work. Services are fetched
 * lazily from AppHost, either through a per-type cache or, for the CS2 level service, a field of
 * its own. A 0/1 integer flag with Interlocked helpers lets only one caller claim a refresh at a
 * time. Stored settings are copied in at load with saving held off, and later each change is
 * written back through PersistSetting. Helpers move work onto the UI dispatcher and copy the
 * account cards so they can be read off the UI thread.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Media;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CS2Monitor.Contracts.Dtos;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services;
using CS2Monitor.Services.Api;
using CS2Monitor.Services.Steam;
using CS2Monitor.Services.Steam.Cs2Gc;

namespace CS2Monitor.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly CloudflareApiService _apiService;
    private readonly DatabaseService _db;
    private readonly CsStatsService _csstats;
    private readonly LicenseService _licenseService;
    private readonly SteamAccountService _steamAccountService;
    private readonly SettingsService _settings;
    private int _globalEventsRefreshing;
    private bool _cloudSyncRunning;
    private Cs2LevelService? _cs2LevelService;
    private bool _cs2LevelSubscribed;
    /// <summary>
    /// Volatile so that a read on another thread sees the latest write, such as the check in
    /// EnsureCs2LevelSubscribed.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// An int rather than a bool so it can be passed by ref to the Interlocked helpers below: 0
    /// means free and 1 means claimed.
    /// </summary>
    private int _cs2LevelRefreshRunning;
    /// <summary>
    /// True only while ApplyPersistedSettings runs; PersistSetting returns early while it is set.
    /// </summary>
    private bool _suppressSettingsSave;

    [ObservableProperty] private bool _isSteamCheckRunning;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private ProfileLookupResult? _preview;
    [ObservableProperty] private bool _hasPreview;
    [ObservableProperty] private BitmapImage? _previewAvatar;
    [ObservableProperty] private int _sidebarBanCount;
    [ObservableProperty] private int _systemAttentionCount;
    [ObservableProperty] private DateTime? _lastCheckCompletedUtc;
    [ObservableProperty] private DateTime? _licenseExpiresAt;
    [ObservableProperty] private bool _hasPendingUpdate;
    private UpdateManifest? _pendingManifest;
    private string? _lastNotifiedVersion;

    private int _openRefreshRunning;
    private RefreshAllRun? _refreshAllRun;
    private TaskCompletionSource<bool>? _refreshAllDone;

    private SteamConfirmationsService? _confirmations;
    private System.Windows.Threading.DispatcherTimer? _toastFlushTimer;

    private Cs2Snapshot? _cs2GcSnapshot;
    private ulong _cs2GcOpenUnitId;
    private string? _cs2GcLoadedSteamId;
    private int _cs2GcSelectionGeneration;

    private Cs2ItemSchema? _cs2GcSchema;

    private const int MaxInventoryCount = 2000;
    private const int MaxPricedNames = 300;
    private CancellationTokenSource? _inventoryPriceCts;
    private CancellationTokenSource? _inventoryFetchCts;

    private bool _confirmationsPollRunning;
    private bool _tradePollRunning;
    private bool _confirmationBaselineSet;
    private bool _tradeBaselineSet;

    private List<AutoApproveRule>? _rulesCache;

    [ObservableProperty]
    private int pendingConfirmationCount;

    [ObservableProperty]
    private int tradeDirectionFilterIndex;

    [ObservableProperty]
    private int tradeSortIndex;

    [ObservableProperty]
    private bool newRuleDeny;

    public SteamLoginPresenter? SteamLoginPresenter { get; set; }

    public SteamQrLoginPresenter? SteamQrLoginPresenter { get; set; }

    public SteamCredentialsPresenter? SteamCredentialsPresenter { get; set; }

    /// <summary>
    /// Looks up the service per type, checking _serviceCache first. A null result from
    /// AppHost.GetService is cached too, so later calls return null without asking again.
    /// </summary>
    private T? Resolve<T>() where T : class
    {
        if (_serviceCache.TryGetValue(typeof(T), out var cached))
            return cached as T;

        // Returning here, before anything is cached, lets a call made before the host exists try
        // again later instead of keeping a null.
        if (AppHost.Services == null)
            return null;

        var instance = AppHost.GetService(typeof(T)) as T;

        _serviceCache[typeof(T)] = instance;
        return instance;
    }

    private SteamAutoReloginService? AutoRelogin => Resolve<SteamAutoReloginService>();

    private SteamAccountSwitcher? SteamSwitcher => Resolve<SteamAccountSwitcher>();

    /// <summary>
    /// Sets the flag to 1 only if it was 0, and returns true only to the caller that made the
    /// change. If two callers race, the second sees 1 and gets false.
    /// </summary>
    internal static bool TryClaimCs2LevelRefresh(ref int running) =>
        Interlocked.CompareExchange(ref running, 1, 0) == 0;

    /// <summary>
    /// Puts the flag back to 0 whatever it held, so the next TryClaimCs2LevelRefresh can succeed.
    /// </summary>
    internal static void ReleaseCs2LevelRefresh(ref int running) =>
        Interlocked.Exchange(ref running, 0);

    /// <summary>
    /// Only reads the flag and never claims it; the volatile read sees a claim made on another
    /// thread.
    /// </summary>
    internal static bool IsCs2LevelRefreshRunning(ref int running) =>
        Volatile.Read(ref running) != 0;

    /// <summary>
    /// Resolved from AppHost on first use and kept in _cs2LevelService, outside the Resolve cache.
    /// A null result is not kept, so the next access asks AppHost again.
    /// </summary>
    private Cs2LevelService Cs2Levels =>
        _cs2LevelService ??= (Cs2LevelService)AppHost.GetService(typeof(Cs2LevelService))!;

    private void EnsureCs2LevelSubscribed()
    {
        // Skipped once the view model is disposed, so no handler is attached after that.
        if (_disposed || _cs2LevelSubscribed)
            return;

        // The flag is set before subscribing. A second call returns early, so the handler is never
        // added twice and each LevelsUpdated raise calls it once.
        _cs2LevelSubscribed = true;
        Cs2Levels.LevelsUpdated += OnCs2LevelsUpdated;
    }

    public bool HasSidebarBanCount => SidebarBanCount > 0;

    public bool SystemStatusHealthy => SystemAttentionCount == 0;

    /// <summary>
    /// Any non-zero count gives the formatted attention text. For example, 2 passes 2 into
    /// L10N_Dash_SystemsAttention, and 0 gives the all-online text.
    /// </summary>
    public string SystemStatusText =>
        SystemAttentionCount != 0
            ? Loc.Format("L10N_Dash_SystemsAttention", SystemAttentionCount)
            : Loc.Get("L10N_Dash_AllSystemsOnline");

    /// <summary>
    /// A frozen brush is read-only in WPF. It needs no change tracking and can be shared across
    /// threads.
    /// </summary>
    private static SolidColorBrush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    public bool HasGlobalEvents => GlobalEvents.Count > 0;

    [RelayCommand]
    private void ShowHistoryTimeline()
    {
        SelectedHistoryAccount = null;
    }

    [RelayCommand]
    private void ClearHistorySearch()
    {
        HistorySearchText = string.Empty;
    }

    /// <summary>
    /// Whitespace-only text counts as empty as well as null or "".
    /// </summary>
    public bool IsAccountSearchEmpty => string.IsNullOrWhiteSpace(AccountSearchText);

    public bool HasAccounts => Accounts.Count > 0;

    /// <summary>
    /// Stays false while loading, so an account list that is still empty mid-load does not show the
    /// empty state.
    /// </summary>
    public bool IsEmptyStateVisible => ShouldShowEmptyState(IsLoadingAccounts, Accounts.Count);

    public Action<string, string>? ShowBalloon { get; set; }

    public Action<string>? ForgetCooldownNotify { get; set; }

    /// <summary>
    /// True if either the in-app toast or the Windows notification surface is on.
    /// </summary>
    private bool ToastSurfaceEnabled => NotifySurfaceToast || NotifySurfaceWindows;

    /// <summary>
    /// Copies each toggle into the shared DisplayOptions. Then it gives every card that same
    /// instance and asks each card to redraw.
    /// </summary>
    private void ApplyDisplayOptions()
    {
        DisplayOptions.ShowVac = InfoShowVac;
        DisplayOptions.ShowSteamLevel = InfoShowSteamLevel;
        DisplayOptions.ShowOwnedGames = InfoShowOwnedGames;
        DisplayOptions.ShowSteamId = InfoShowSteamId;
        DisplayOptions.ShowPremier = InfoShowPremier;
        DisplayOptions.ShowWingman = InfoShowWingman;
        DisplayOptions.ShowCooldown = InfoShowCooldown;
        DisplayOptions.ShowWeeklyDrop = InfoShowWeeklyDrop;
        DisplayOptions.HideNotes = HideNotes;
        DisplayOptions.HideListAccountName = ListHideAccountName;
        DisplayOptions.ShowListCooldownMarker = ListShowCooldownMarker;

        // Raised after the copy, so bindings read the property again with the new options.
        OnPropertyChanged(nameof(WeeklyDropPageVisible));

        foreach (var card in Accounts)
        {
            card.DisplayOptions = DisplayOptions;
            card.RefreshDisplayOptions();
        }
    }

    /// <summary>
    /// Mutates the live settings object and saves it without awaiting. Any exception from the
    /// mutation or from starting the save is swallowed, so a failed save does not interrupt the UI.
    /// Nothing is saved while the stored settings are being copied in.
    /// </summary>
    private void PersistSetting(Action<AppSettings> mutate)
    {
        if (_suppressSettingsSave) return;
        try
        {
            mutate(_settings.Current);
            // The returned task is discarded. Only an exception thrown before SaveAsync returns
            // its task reaches the catch below.
            _ = _settings.SaveAsync(_settings.Current);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies the stored settings into the view model once, at load. Saving is held off meanwhile,
    /// so the change hooks do not write each value straight back.
    /// </summary>
    private void ApplyPersistedSettings()
    {
        var s = _settings.Current;
        _suppressSettingsSave = true;
        try
        {
            NotificationsEnabled = s.NotificationsEnabled;
            NotifyOnBanChange = s.NotifyOnBanChange;
            MinimizeToTray = s.MinimizeToTray;
            NotifyOnVacBan = s.NotifyOnVacBan;
            NotifyOnVacLive = s.NotifyOnVacLive;
            NotifyOnTradeBan = s.NotifyOnTradeBan;
            NotifyOnBanRemoved = s.NotifyOnBanRemoved;
            NotifyOnCooldownStarted = s.NotifyOnCooldownStarted;
            NotifyOnCooldownEnded = s.NotifyOnCooldownEnded;
            NotifySurfaceCard = s.NotifySurfaceCard;
            NotifySurfaceToast = s.NotifySurfaceToast;
            NotifySurfaceWindows = s.NotifySurfaceWindows;
            NotifyToastSeconds = s.NotifyToastSeconds;
            NotifyCoalesceThreshold = s.NotifyCoalesceThreshold;
            InfoShowVac = s.InfoShowVac;
            InfoShowSteamLevel = s.InfoShowSteamLevel;
            InfoShowOwnedGames = s.InfoShowOwnedGames;
            InfoShowSteamId = s.InfoShowSteamId;
            InfoShowPremier = s.InfoShowPremier;
            InfoShowWingman = s.InfoShowWingman;
            InfoShowCooldown = s.InfoShowCooldown;
            InfoShowWeeklyDrop = s.InfoShowWeeklyDrop;
            HideNotes = s.HideNotes;
            ListHideAccountName = s.ListHideAccountName;
            ListShowCooldownMarker = s.ListShowCooldownMarker;
            AccountsViewMode = s.AccountsView;
            AccountsSort = s.AccountsSort;
            QuickFilterOnlyBanned = s.QuickFilterOnlyBanned;
            QuickFilterOnlyCooldown = s.QuickFilterOnlyCooldown;
            ConfirmationsPollEnabled = s.ConfirmationsPollEnabled;
            ConfirmationsPollMinutes = s.ConfirmationsPollMinutes;
            TradeOffersPollEnabled = s.TradeOffersPollEnabled;
            TradeOffersPollMinutes = s.TradeOffersPollMinutes;
            // Called inside the held-off block, so the GC and identity setters also skip saving.
            ApplyPersistedGcSettings();
            ApplyPersistedIdentitySettings();
        }
        finally
        {
            // Reset in finally, so a setter that throws does not leave saving switched off for
            // good.
            _suppressSettingsSave = false;
        }
    }

    /// <summary>
    /// Runs the action on the UI dispatcher and completes once it has run. On the UI thread, or
    /// with no application dispatcher, it runs on the calling thread.
    /// </summary>
    private async Task RunOnDispatcherAsync(Action action)
    {
        // Application.Current can be null, and then the action runs inline.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }
        // The await completes only after the dispatcher has run the action.
        await dispatcher.InvokeAsync(action);
    }

    /// <summary>
    /// A copy of the cards taken on the UI thread, for work that goes on off it.
    /// </summary>
    private async Task<IReadOnlyList<AccountCard>> SnapshotCardsAsync()
    {
        // Starts as an empty array, and the dispatcher callback replaces it with a copy of
        // Accounts. Later changes to Accounts do not affect the copy the caller walks.
        AccountCard[] cards = [];
        await RunOnDispatcherAsync(() => cards = Accounts.ToArray());
        return cards;
    }

    /// <summary>
    /// For example, isLoading false with 0 accounts gives true, and isLoading true with 0 accounts
    /// gives false.
    /// </summary>
    public static bool ShouldShowEmptyState(bool isLoading, int accountCount) =>
        !isLoading && accountCount == 0;

    /// <summary>
    /// Rebuilds the history accounts first, then starts a refresh of the global events.
    /// </summary>
    public void RefreshHistoryAccounts()
    {
        RebuildHistoryAccounts();
        RefreshGlobalEvents();
    }

    public void RefreshGlobalEvents()
    {
        // Fire-and-forget: the caller returns before the refresh finishes, and the task is not
        // awaited here.
        _ = RefreshGlobalEventsAsync();
    }
}
