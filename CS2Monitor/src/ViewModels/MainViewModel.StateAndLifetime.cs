/*
 * Holds the main window's bindable state and lifetime wiring: observable settings, display
 * toggles, counters and collections for the views, plus private caches for polling, dedupe and
 * game-coordinator data. The constructor stores the injected services, subscribes to the Steam
 * account service's events, points AccountCard's static event writers at the database, loads
 * license state and then watches Accounts. Dispose detaches those subscriptions once and stops the
 * toast timer. RefreshGlobalEventsAsync loads recent global events off the UI thread, maps
 * SteamIds to display names from a card snapshot, and applies a filtered, collapsed list on the
 * dispatcher. The rebuild methods derive HistoryAccounts and VisibleAccounts from Accounts by
 * search, filters and sort order, and the computed labels format version, channel, last-check time
 * and quick status text.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services;
using CS2Monitor.Services.Api;
using CS2Monitor.Services.Steam;
using CS2Monitor.Services.Steam.Cs2Gc;

namespace CS2Monitor.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly SteamGuardService _steamGuard = new();
    private readonly HashSet<string> _communityProfilePending = new(StringComparer.Ordinal);
    private List<AccountGroupRow> _groupRegistry = new();
    /// <summary>
    /// These sync timestamps start at construction time, unlike the poll timestamps further down
    /// that start at DateTime.MinValue, so elapsed-time checks against them measure from startup.
    /// </summary>
    private DateTime _lastCloudSyncUtc = DateTime.UtcNow;
    private DateTime _lastCommunitySyncUtc = DateTime.UtcNow;

    /// <summary>
    /// Values are stored as object keyed by their Type, so a reader has to cast back to the type it
    /// looked up.
    /// </summary>
    private readonly Dictionary<Type, object> _serviceCache = new();

    private DateTime _lastCs2LevelPollUtc = DateTime.UtcNow;

    [ObservableProperty]
    private string inputUrl = string.Empty;

    [ObservableProperty]
    private string statusMessage = Loc.Get("L10N_Main_PasteSteamLink");

    [ObservableProperty]
    private string activePage = "Dashboard";

    [ObservableProperty]
    private string statAccounts = "0";

    [ObservableProperty]
    private string statActive = "0";

    [ObservableProperty]
    private string statSafe = "0";

    [ObservableProperty]
    private string statNext = "—";

    [ObservableProperty]
    private bool confirmActionsEnabled = true;

    [ObservableProperty]
    private int refreshIntervalSeconds = 1;

    [ObservableProperty]
    private bool statusMessagesEnabled = true;

    [ObservableProperty]
    private LicenseCheckResult licenseStatus = LicenseCheckResult.Invalid;

    [ObservableProperty]
    private string licensePlan = "";

    [ObservableProperty]
    private string licenseOwner = "";

    [ObservableProperty]
    private string licenseRemaining = "";

    [ObservableProperty]
    private System.Windows.Media.SolidColorBrush licenseBrush = ValidBrush;

    [ObservableProperty]
    private string loggedInUsername = "";

    [ObservableProperty]
    private string steamBadgeText = Loc.Get("L10N_Main_LocalOnly");

    [ObservableProperty]
    private string steamBadgeDetail = Loc.Get("L10N_Main_NoSteamLogin");

    [ObservableProperty]
    private bool steamBadgeHealthy = true;

    public ObservableCollection<AccountCard> Accounts { get; } = new();
    public ObservableCollection<AccountCard> VisibleAccounts { get; } = new();
    public ObservableCollection<AccountCard> HistoryAccounts { get; } = new();
    public ObservableCollection<GlobalEventItem> GlobalEvents { get; } = new();

    [ObservableProperty]
    private string tagFilterText = string.Empty;

    [ObservableProperty]
    private string historySearchText = string.Empty;

    [ObservableProperty]
    private string historyNewestBanText = "—";

    [ObservableProperty]
    private string accountSearchText = string.Empty;

    [ObservableProperty]
    private string updateVersion = string.Empty;

    [ObservableProperty]
    private string updateChangelog = string.Empty;

    [ObservableProperty]
    private string updateReleaseDate = string.Empty;

    [ObservableProperty]
    private string updateOptionalMessage = string.Empty;

    [ObservableProperty]
    private string updateError = string.Empty;

    [ObservableProperty]
    private bool notifyOnBanChange = true;

    [ObservableProperty]
    private bool minimizeToTray = true;

    [ObservableProperty]
    private bool notifyOnVacBan = true;

    [ObservableProperty]
    private bool notifyOnVacLive = true;

    [ObservableProperty]
    private bool notifyOnTradeBan = true;

    [ObservableProperty]
    private bool notifyOnBanRemoved = true;

    [ObservableProperty]
    private bool notifyOnCooldownStarted = true;

    [ObservableProperty]
    private bool notifyOnCooldownEnded = true;

    [ObservableProperty]
    private bool notifySurfaceCard = true;

    [ObservableProperty]
    private bool notifySurfaceToast = true;

    [ObservableProperty]
    private int notifyToastSeconds = 6;

    [ObservableProperty]
    private int notifyCoalesceThreshold = 5;

    [ObservableProperty]
    private bool infoShowVac = true;

    [ObservableProperty]
    private bool infoShowSteamLevel = true;

    [ObservableProperty]
    private bool infoShowOwnedGames = true;

    [ObservableProperty]
    private bool infoShowSteamId = true;

    [ObservableProperty]
    private bool infoShowWingman = true;

    [ObservableProperty]
    private bool infoShowCooldown = true;

    [ObservableProperty]
    private bool infoShowWeeklyDrop = true;

    public CardDisplayOptions DisplayOptions { get; } = new();

    /// <summary>
    /// Last known active flag per key for bans and cooldowns; ordinal comparison makes the keys
    /// case-sensitive.
    /// </summary>
    private readonly Dictionary<string, bool> _banActiveStates = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _cooldownActiveStates = new(StringComparer.Ordinal);
    /// <summary>
    /// MinValue means no refresh has happened yet, so an elapsed-time check against it sees a very
    /// large gap.
    /// </summary>
    private DateTime _lastOpenRefreshUtc = DateTime.MinValue;

    private readonly ObservableCollection<AccountCard> _selectedAccounts = new();

    [ObservableProperty]
    private string selectedBulkLabel = string.Empty;

    /// <summary>
    /// Title and message pairs waiting to be shown; Dispose clears them along with stopping the
    /// flush timer.
    /// </summary>
    private readonly List<(string Title, string Message)> _pendingToasts = new();

    [ObservableProperty]
    private bool gcShowWeeklyDrop = true;

    [ObservableProperty]
    private bool gcShowWeeklyMission = true;

    [ObservableProperty]
    private bool gcShowStorageUnits = true;

    [ObservableProperty]
    private bool gcShowInventory = true;

    [ObservableProperty]
    private bool autoMarkDropClaimed = true;

    [ObservableProperty]
    private string cs2Status = string.Empty;

    [ObservableProperty]
    private string cs2LevelText = string.Empty;

    [ObservableProperty]
    private string cs2XpText = string.Empty;

    [ObservableProperty]
    private string cs2RewardStatusText = string.Empty;

    [ObservableProperty]
    private string cs2MissionName = string.Empty;

    [ObservableProperty]
    private string cs2MissionProgressText = string.Empty;

    [ObservableProperty]
    private string cs2MissionXpText = string.Empty;

    [ObservableProperty]
    private string cs2OpenUnitName = string.Empty;

    public ObservableCollection<Cs2ItemRow> Cs2RewardItems { get; } = new();

    public ObservableCollection<Cs2ItemRow> Cs2StorageUnits { get; } = new();
    public ObservableCollection<Cs2ItemRow> Cs2UnitContents { get; } = new();
    public ObservableCollection<AccountCard> Cs2Accounts { get; } = new();

    private IReadOnlyList<Cs2EconItemData> _cs2GcInventory = Array.Empty<Cs2EconItemData>();
    private readonly Dictionary<ulong, string> _cs2IconByAssetId = new();

    [ObservableProperty]
    private bool loginRememberPassword = true;

    public ObservableCollection<AuthenticatorRow> AuthenticatorRows { get; } = new();

    public ObservableCollection<InventoryItem> InventoryItems { get; } = new();
    public ObservableCollection<InventoryItem> VisibleInventoryItems { get; } = new();
    public ObservableCollection<AccountCard> InventoryAccounts { get; } = new();

    [ObservableProperty]
    private string inventoryMessage = string.Empty;

    [ObservableProperty]
    private string inventoryPricingText = string.Empty;

    [ObservableProperty]
    private bool listShowCooldownMarker = true;

    public ObservableCollection<AccountListRow> ListRows { get; } = new();
    public ObservableCollection<AccountCard> DashboardAccounts { get; } = new();
    /// <summary>
    /// Unlike the other string sets, group names are compared ignoring case, so "Main" and "main"
    /// share one collapsed state.
    /// </summary>
    private readonly HashSet<string> _collapsedGroups = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both poll timestamps start at MinValue, so the first elapsed-time check against them sees a
    /// very large gap.
    /// </summary>
    private DateTime _lastConfirmationsPollUtc = DateTime.MinValue;
    private DateTime _lastTradePollUtc = DateTime.MinValue;
    /// <summary>
    /// Per-key times before which a poll is skipped; the seen-ID sets below let repeated polls
    /// recognise items already reported.
    /// </summary>
    private readonly Dictionary<string, DateTime> _confirmationsSkipUntil = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _tradeSkipUntil = new(StringComparer.Ordinal);
    private readonly HashSet<string> _seenConfirmationIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _seenOfferIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys of trade actions currently running, kept so the same action is not started twice at
    /// once.
    /// </summary>
    private readonly HashSet<string> _tradeActionsInFlight = new(StringComparer.Ordinal);
    private DateTime _rulesCacheAtUtc = DateTime.MinValue;

    [ObservableProperty]
    private bool confirmationsPollEnabled = true;

    [ObservableProperty]
    private int confirmationsPollMinutes = 5;

    [ObservableProperty]
    private bool tradeOffersPollEnabled = true;

    [ObservableProperty]
    private int tradeOffersPollMinutes = 5;

    public ObservableCollection<ConfirmationRow> ConfirmationInbox { get; } = new();
    public ObservableCollection<ConfAuditEntry> ConfirmationAudit { get; } = new();
    public ObservableCollection<AutoApproveRule> AutoApproveRules { get; } = new();
    public ObservableCollection<TradeOfferRow> TradeOffers { get; } = new();
    public ObservableCollection<TradeOfferRow> VisibleTradeOffers { get; } = new();
    public ObservableCollection<TradeAuditEntry> TradeAudit { get; } = new();
    public ObservableCollection<TradeLinkRow> TradeLinks { get; } = new();

    [ObservableProperty]
    private string confirmationInboxMessage = string.Empty;

    [ObservableProperty]
    private string tradeOffersMessage = string.Empty;

    [ObservableProperty]
    private string newRuleKind = string.Empty;

    [ObservableProperty]
    private string newRulePattern = string.Empty;

    public MainViewModel(
        CloudflareApiService apiService,
        DatabaseService db,
        CsStatsService csstats,
        LicenseService licenseService,
        SteamAccountService steamAccountService,
        SettingsService settings)
    {
        _apiService = apiService;
        _db = db;
        _csstats = csstats;
        _licenseService = licenseService;
        _steamAccountService = steamAccountService;
        _settings = settings;
        _steamAccountService.StateChanged += OnSteamStateChanged;
        _steamAccountService.AlertsChanged += OnSteamAlertsChanged;
        _steamAccountService.StatusMessage += OnServiceStatusMessage;
        // These are static hooks, so every AccountCard writes through this instance's database;
        // constructing another view model would replace them.
        AccountCard.EventWriter = db.AddAccountEventAsync;
        AccountCard.GlobalEventWriter = entry => db.AddGlobalEventAsync(entry);
        LoadLicenseState();
        // Subscribed last, after the services and license state are in place, so collection
        // changes never reach a half-built view model.
        Accounts.CollectionChanged += OnAccountsChanged;
    }

    private void OnServiceStatusMessage(string message)
    {
        // Status messages can still arrive from the service after Dispose; this guard drops them.
        if (_disposed) return;
        StatusMessage = message;
    }

    public void Dispose()
    {
        // Dispose is idempotent: a second call returns here without detaching handlers twice.
        if (_disposed) return;
        _disposed = true;
        _steamAccountService.StateChanged -= OnSteamStateChanged;
        _steamAccountService.AlertsChanged -= OnSteamAlertsChanged;
        _steamAccountService.StatusMessage -= OnServiceStatusMessage;
        // Only detached when the level handler was actually attached and the service exists.
        if (_cs2LevelSubscribed && _cs2LevelService is not null)
            _cs2LevelService.LevelsUpdated -= OnCs2LevelsUpdated;
        _toastFlushTimer?.Stop();
        _toastFlushTimer = null;
        _pendingToasts.Clear();
    }

    public async Task RefreshGlobalEventsAsync()
    {
        // Interlocked.Exchange works as a non-blocking single-flight gate: if a refresh is running
        // (flag already 1), this call returns at once instead of queueing, and the finally block
        // reopens the gate even after a failure.
        if (Interlocked.Exchange(ref _globalEventsRefreshing, 1) != 0)
            return;
        try
        {
            // At most 50 entries are read.
            var entries = await _db.GetGlobalEventsAsync(50).ConfigureAwait(false);
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            // The card list is copied on the UI thread because this runs after ConfigureAwait(false)
            // and may be off it while the collection is being changed.
            foreach (var card in await SnapshotCardsAsync().ConfigureAwait(false))
            {
                if (!string.IsNullOrWhiteSpace(card.SteamId))
                    names[card.SteamId] = string.IsNullOrWhiteSpace(card.NicknameText) ? card.Name : card.NicknameText;
            }
            var dispatcher = Application.Current?.Dispatcher;
            // With no WPF Application, such as during shutdown or outside the app, there is no
            // dispatcher and the list is applied on the current thread.
            if (dispatcher is null)
            {
                ApplyGlobalEvents(entries, names);
                return;
            }
            // ApplyGlobalEvents mutates GlobalEvents, which the UI binds to, so it has to run on
            // the dispatcher thread.
            await dispatcher.InvokeAsync(() => ApplyGlobalEvents(entries, names));
        }
        catch (Exception ex)
        {
            // Failures are only logged; GlobalEvents keeps whatever it showed before.
            SteamLog.Write("GlobalEvents", $"Load failed: {ex.Message}");
        }
        finally
        {
            // Volatile.Write publishes the reopened gate so the next caller's Interlocked.Exchange
            // sees 0.
            Volatile.Write(ref _globalEventsRefreshing, 0);
        }
    }

    private void ApplyGlobalEvents(IEnumerable<AccountEventEntry> entries, IReadOnlyDictionary<string, string> names)
    {
        GlobalEvents.Clear();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Filtering happens before Take(50) and collapsing after it, so the final list can hold
        // fewer than 50 items.
        foreach (var entry in entries.Where(entry => GlobalEventRules.IsHistoryWorthy(entry)).Take(50))
        {
            if (EventTone.IsCollapsible(entry.EventKind, entry.Title))
            {
                var key = entry.AccountSteamId64 + "\u001F" + EventTone.CollapseKey(entry.EventKind, entry.Title);
                if (!seen.Add(key))
                    continue;
            }
            GlobalEvents.Add(GlobalEventItem.FromEntry(entry, names));
        }
        // HasGlobalEvents is computed rather than stored, so its change has to be raised by hand.
        OnPropertyChanged(nameof(HasGlobalEvents));
    }

    private void RebuildHistoryAccounts()
    {
        // The selection is remembered by SteamId because Clear removes the selected card from the
        // collection.
        var selectedId = SelectedHistoryAccount?.SteamId;
        HistoryAccounts.Clear();
        // Cards with ban info come first, then those with an active cooldown, then any cooldown
        // info, then higher ban counts, and finally names ignoring case; for example, a banned
        // card with 1 ban sorts above an unbanned card in an active cooldown.
        var ordered = Accounts
            .Where(card => string.IsNullOrWhiteSpace(HistorySearchText) || AccountSearch.Matches(card, HistorySearchText))
            .OrderByDescending(card => card.HasBanInfo)
            .ThenByDescending(card => card.IsCooldownActive)
            .ThenByDescending(card => card.HasCooldownInfo)
            .ThenByDescending(card => card.BanCount)
            .ThenBy(card => card.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var card in ordered)
            HistoryAccounts.Add(card);
        // The no-matches flag needs search text, at least one account and an empty result, so an
        // empty database never shows it.
        HasNoHistorySearchMatches = !string.IsNullOrWhiteSpace(HistorySearchText) && Accounts.Count > 0 && HistoryAccounts.Count == 0;
        if (selectedId != null)
            SelectedHistoryAccount = HistoryAccounts.FirstOrDefault(card => card.SteamId == selectedId);
    }

    private void RebuildVisibleAccounts()
    {
        VisibleAccounts.Clear();
        // Cards are sorted first and then must pass every filter (search text, banned-only,
        // cooldown-only, tags) to be added, so VisibleAccounts keeps the sort order.
        foreach (var card in AccountListBuilder.Sort(Accounts, AccountsSort))
        {
            if (!AccountSearch.Matches(card, AccountSearchText))
                continue;
            if (QuickFilterOnlyBanned && !card.HasBanInfo)
                continue;
            // This filter checks SteamCooldownActive, while the history ordering above uses
            // IsCooldownActive.
            if (QuickFilterOnlyCooldown && !card.SteamCooldownActive)
                continue;
            if (!TagRules.Matches(card.TagsText, TagFilterText))
                continue;
            VisibleAccounts.Add(card);
        }
        // IsAccountSearchEmpty is computed; its change is raised before the next line reads it.
        OnPropertyChanged(nameof(IsAccountSearchEmpty));
        HasNoAccountSearchMatches = !IsAccountSearchEmpty && Accounts.Count > 0 && VisibleAccounts.Count == 0;
        // Runs after VisibleAccounts is complete, so the list rows are built from the finished,
        // filtered list.
        RebuildListRows();
    }

    public string VersionLabel => "v" + UpdaterService.CurrentVersion();
    /// <summary>
    /// Any channel other than exactly "beta" shows LIVE.
    /// </summary>
    public string ChannelLabel => UpdaterService.GetChannel() == "beta" ? "BETA" : "LIVE";
    public string AppIdentity => $"{ChannelLabel} • {VersionLabel}";
    public string FooterLabel => $"CS2 Monitor · {VersionLabel} · {ChannelLabel}";

    public string LastCheckText
    {
        get
        {
            // The property pattern unwraps the nullable timestamp; with no completed check the
            // text is a dash.
            if (LastCheckCompletedUtc is not { } t)
                return "—";
            var local = t.ToLocalTime();
            // Uses a 12-hour clock: a check at 14:05 today shows the localised today label then
            // "02:05 PM", while one on an earlier day shows, for example, "07 Mar, 02:05 PM".
            return local.Date == DateTime.Today
                ? $"{Loc.Get("L10N_Dash_Today")}, {local:hh:mm tt}"
                : $"{local:dd MMM}, {local:hh:mm tt}";
        }
    }

    public string DatabaseInfoText => Loc.Format("L10N_Dash_DbAccounts", Accounts.Count);

    /// <summary>
    /// Only an exact ordinal match with the localised lifetime label swaps in the shorter quick
    /// label; any other plan text is shown as it is.
    /// </summary>
    public string LicenseQuickText => string.Equals(LicensePlan, Loc.Get("L10N_Main_LicenseActiveLifetime"), StringComparison.Ordinal)
        ? Loc.Get("L10N_Quick_LicenseLifetime")
        : LicensePlan;

    internal static string QuickSteamStatusKey(bool healthy, bool needsLogin)
    {
        // needsLogin takes priority: when it is true, the login-expired key is returned whatever
        // healthy says.
        if (!needsLogin)
            return healthy ? "L10N_Quick_Connected" : "L10N_Quick_Disconnected";
        return "L10N_Card_SteamLoginExpired";
    }

    /// <summary>
    /// Any pending system attention item counts as needing login here.
    /// </summary>
    public string QuickSteamValue => Loc.Get(QuickSteamStatusKey(SteamBadgeHealthy, SystemAttentionCount > 0));
}
