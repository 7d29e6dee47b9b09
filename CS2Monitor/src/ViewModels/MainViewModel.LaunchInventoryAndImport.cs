/*
 * Handles the account actions that reach outside the grid: starting CS2 through an account switch,
 * writing a new persona name for Steam's remembered login, showing Steam Guard codes, loading and
 * pricing an inventory, rebuilding the dashboard and list views, and importing accounts the local
 * Steam client knows. Inventory work is driven by two shared cancellation sources.
 * LoadInventoryAsync cancels and replaces the pricing source, cancels any running fetch, and
 * stores its own fetch source. Only after a successful, non-empty fetch does it start
 * PriceInventoryAsync without awaiting it. Each stage checks InventoryFetchGate before touching
 * the UI-bound collections on the dispatcher.
 */
using System.Globalization;


using CommunityToolkit.Mvvm.ComponentModel;

using CommunityToolkit.Mvvm.Input;

using CS2Monitor.Data.Models;

using CS2Monitor.Localization;

using CS2Monitor.Services;

using CS2Monitor.Contracts;

using CS2Monitor.Services.Steam;

using System.Text.Json;

using System.Diagnostics;



using System.Windows;

using System.Windows.Media;

namespace CS2Monitor.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The checks run in order: card and id, switcher, preflight, then user confirmation. Each
    /// failure returns early and puts a status message in place.
    /// </summary>
    public async Task LaunchCs2ForAccountAsync(AccountCard? card)
    {
        if (card == null || string.IsNullOrWhiteSpace(card.SteamId))
        {
            return;
        }
        var switcher = SteamSwitcher;
        if (switcher is null)
        {
            StatusMessage = Loc.Get("L10N_Main_SteamWindowUnavailable");
            return;
        }
        // Assess runs before the dialog, so the user is never asked to confirm a switch that is
        // already known to fail.
        var problem = switcher.Assess(card.SteamId);
        if (problem != SteamSwitchError.None)
        {
            StatusMessage = DescribeSteamSwitchError(problem);
            return;
        }
        if (MessageBox.Show(
                Loc.Format("L10N_Launch_ConfirmBody", card.Name),
                Loc.Get("L10N_Launch_ConfirmTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        card.IsSteamSwitching = true;
        // Shows on the card itself which account is being opened when several are opened one after another.
        card.SteamSwitchStatusText = Loc.Get("L10N_Launch_Working");
        try
        {
            // Switch blocks, so it runs on the thread pool. The "-applaunch 730" argument asks
            // Steam to start app 730 once the switch is done.
            var result = await Task.Run(() => switcher.Switch(card.SteamId, card.Name,
                restartSteamIfRunning: true, forceClose: false, attemptRepair: false, steamArguments: "-applaunch 730"));
            if (!result.Ok)
            {
                // On failure the card and the status bar show the same error text.
                card.SetSteamSwitchState(false, DescribeSteamSwitchError(result.Error));
                StatusMessage = DescribeSteamSwitchError(result.Error);
                return;
            }
            ApplySteamSwitchState(card);
            card.SteamSwitchStatusText = Loc.Format("L10N_Launch_Done", card.Name);
            StatusMessage              = Loc.Format("L10N_Launch_Done", card.Name);
        }
        finally
        {
            // IsSteamSwitching is reset in finally, so the card's busy state also clears when
            // Switch throws.
            card.IsSteamSwitching = false;
        }
    }

    /// <summary>
    /// All the work is synchronous, and every path returns an already completed task. The login
    /// name is resolved, and then the writer's boolean result picks the done or failed message.
    /// </summary>
    public Task ChangePersonaNameAsync(AccountCard? card, string? newName)
    {
        var sanitized = SanitizePersona(newName);
        if (card == null || string.IsNullOrWhiteSpace(card.SteamId)) return Task.CompletedTask;
        if (string.IsNullOrEmpty(sanitized))
        {
            StatusMessage = Loc.Get("L10N_Persona_Invalid");
            return Task.CompletedTask;
        }

        // Steam's own remembered login is the canonical account name. The
        // account grid only caches PersonaName, which can be missing for
        // accounts that have been imported earlier.
        var session = SessionStore?.TryLoad(card.SteamId);
        // The session's stored AccountName is preferred. The card's cached SteamLoginName is used
        // only when no session or name is loaded.
        var accountName = session?.AccountName ?? card.SteamLoginName;
        if (string.IsNullOrWhiteSpace(accountName))
        {
            StatusMessage = Loc.Get("L10N_Persona_NoLogin");
            return Task.CompletedTask;
        }

        var paths = Services.SteamLocal.SteamLocalPaths.Resolve();
        if (paths == null)
        {
            StatusMessage = Loc.Get("L10N_Switch_NoSteam");
            return Task.CompletedTask;
        }
        // The account name is trimmed before it is written. The last argument is 7 when
        // LoginInvisible is set and 0 otherwise.
        var written = Services.SteamLocal.SteamLocalWriter.EnsureLoginUsersEntry(
            paths, card.SteamId, accountName.Trim(), sanitized,
            LoginRememberPassword, LoginInvisible ? 7 : 0);
        StatusMessage = written
            ? Loc.Format("L10N_Persona_Done", sanitized)
            : Loc.Get("L10N_Persona_Failed");
        return Task.CompletedTask;
    }
    /// <summary>
    /// Null or whitespace input gives an empty string, which callers treat as invalid. Trimming
    /// happens before the cut to 32 characters, so "  Alice  " becomes "Alice". A 40-character name
    /// keeps its first 32 characters, and that cut can end on an inner space.
    /// </summary>
    internal static string SanitizePersona(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var trimmed = raw.Trim();
        if (trimmed.Length > 32) trimmed = trimmed[..32];
        return trimmed;
    }
    /// <summary>
    /// Rows are built only once, when the list is empty. Later calls only refresh codes. Each row
    /// takes its login name from the stored guard entry, then from the card, and falls back to an
    /// empty string.
    /// </summary>
    public void OpenAuthenticatorPage()
    {
        if (AuthenticatorRows.Count > 0)
        {
            RefreshAuthenticatorClock();
            return;
        }
        foreach (var card in Accounts.Where(c => c.HasSteamGuard))
        {
            var guard = _steamGuard.Get(card.SteamId);
            AuthenticatorRows.Add(new AuthenticatorRow(
                card.Name,
                card.SteamId,
                guard?.AccountName ?? card.SteamLoginName ?? string.Empty));
        }
        // HasAuthenticatorCodes is set only on the build path. The early return keeps the previous
        // value.
        HasAuthenticatorCodes = AuthenticatorRows.Count > 0;
        RefreshAuthenticatorClock();
    }

    public void RebuildAuthenticatorRows()
    {
        // Clearing the rows forces OpenAuthenticatorPage down its build path, so accounts added or
        // removed since then are picked up.
        AuthenticatorRows.Clear();
        OpenAuthenticatorPage();
    }

    public void RefreshAuthenticatorClock()
    {
        // The remaining seconds are read once, so every row shows the same countdown for this
        // refresh.
        var remaining = SteamGuardService.SecondsRemaining();
        foreach (var row in AuthenticatorRows)
        {
            row.SetCode(_steamGuard.CurrentCode(row.SteamId64), remaining);
        }
    }
    internal static bool InventorySelectionUnchanged(string? before, string? after)
        => string.Equals(before, after, StringComparison.Ordinal);
    private SteamInventoryService? InventoryService => Resolve<SteamInventoryService>();
    private SteamMarketPriceService? PriceService => Resolve<SteamMarketPriceService>();
    public bool HasInventory => InventoryItems.Count > 0;
    public bool HasVisibleInventory => VisibleInventoryItems.Count > 0;
    public bool HasInventoryAccounts => InventoryAccounts.Count > 0;

    // Visible when there is an inventory but the current search or filter matches nothing.
    public bool ShowInventoryNoMatch => InventoryItems.Count > 0 && VisibleInventoryItems.Count == 0;
    public string InventoryAccountUrl
    {
        get
        {
            var card = SelectedInventoryAccount;
            // The URL is empty when no account is selected, and CopyInventoryUrl relies on that.
            return card == null ? string.Empty : $"https://steamcommunity.com/profiles/{card.SteamId}/inventory/#730_2";
        }
    }

    /// <summary>
    /// The whole rebuild runs on the dispatcher. Only connected accounts are kept. The previous
    /// selection is restored by SteamId if it is still present; otherwise the first account is
    /// selected, or null when none is connected.
    /// </summary>
    public async Task RefreshInventoryAccountsAsync()
    {
        await RunOnDispatcherAsync(() =>
        {
            var selectedId = SelectedInventoryAccount?.SteamId;
            InventoryAccounts.Clear();
            foreach (var card in Accounts)
            {
                if (card.IsSteamConnected) InventoryAccounts.Add(card);
            }
            var selected = InventoryAccounts.FirstOrDefault(c => c.SteamId == selectedId);
            SelectedInventoryAccount = selected ?? InventoryAccounts.FirstOrDefault();
            OnPropertyChanged(nameof(HasInventoryAccounts));
        }).ConfigureAwait(false);
    }
    public async Task LoadInventoryAsync(AccountCard? card)
    {
        // Pricing for the previous account is cancelled first. The new source is in the field
        // before any pricing can start and read it.
        _inventoryPriceCts?.Cancel();
        _inventoryPriceCts?.Dispose();
        _inventoryPriceCts = new CancellationTokenSource();

        // The old request is cancelled quietly, in case the user has meanwhile clicked another account.
        _inventoryFetchCts?.Cancel();

        var service = InventoryService;
        // With no account or no inventory service, the lists, totals and pricing text are cleared
        // and the busy flag is turned off.
        if (card == null || service is null)
        {
            await RunOnDispatcherAsync(() =>
            {
                InventoryItems.Clear();
                InventoryPricingText = string.Empty;
                RebuildVisibleInventory();
                UpdateInventoryTotals();
                InventoryMessage     = Loc.Get("L10N_Inv_NoAccount");
                IsInventoryBusy      = false;
            }).ConfigureAwait(false);
            return;
        }

        // Every call owns its own source. Storing it in the field lets a later call cancel it, and
        // lets the gate compare it with whatever load is current.
        var fetchCts   = new CancellationTokenSource();
        _inventoryFetchCts = fetchCts;
        var fetchToken = fetchCts.Token;
        var steamId    = card.SteamId;

        await RunOnDispatcherAsync(() =>
        {
            IsInventoryBusy  = true;
            InventoryMessage = string.Empty;
        }).ConfigureAwait(false);
        try
        {
            var (outcome, items) = await service.GetInventoryAsync(
                card.SteamId, MaxInventoryCount, fetchToken).ConfigureAwait(false);

            var shouldPrice = false;
            await RunOnDispatcherAsync(() =>
            {
                // When the gate reports the answer as stale, nothing is changed, and the lists
                // stay as the newer request left them.
                if (InventoryFetchGate.ShouldIgnoreAnswer(
                        fetchToken, _inventoryFetchCts?.Token ?? default, steamId,
                        SelectedInventoryAccount?.SteamId))
                    return;
                InventoryItems.Clear();
                // Items are added only on Success. On any other outcome the list stays empty and
                // the message describes that outcome.
                if (outcome == SteamInventoryOutcome.Success)
                    foreach (var item in items) InventoryItems.Add(item);
                InventoryPricingText = string.Empty;
                RebuildVisibleInventory();
                UpdateInventoryTotals();
                InventoryMessage = outcome == SteamInventoryOutcome.Success
                    ? (InventoryItems.Count == 0 ? Loc.Get("L10N_Inv_Empty") : string.Empty)
                    : DescribeInventoryOutcome(outcome);
                OnPropertyChanged(nameof(HasInventory));
                // The flag is set inside the dispatcher lambda and read only after that call has
                // been awaited.
                shouldPrice = outcome == SteamInventoryOutcome.Success && InventoryItems.Count > 0;
            }).ConfigureAwait(false);

            // Pricing is not awaited, so the busy flag clears while prices are still arriving. Its
            // real cancellation comes from _inventoryPriceCts.
            if (shouldPrice) _ = PriceInventoryAsync(steamId, CancellationToken.None);
        }
        finally
        {
            await RunOnDispatcherAsync(() =>
            {
                // The busy flag is cleared only for a request that is still current, so a newer
                // load keeps its spinner.
                if (!InventoryFetchGate.ShouldIgnoreAnswer(
                        fetchToken, _inventoryFetchCts?.Token ?? default, steamId,
                        SelectedInventoryAccount?.SteamId))
                    IsInventoryBusy = false;
            }).ConfigureAwait(false);
            // The field is cleared only if it still points at this request's source. A newer load
            // may already have stored its own source there, and that one must stay; the compare
            // and the clear are one atomic step for that reason.
            Interlocked.CompareExchange(ref _inventoryFetchCts, null, fetchCts);
            fetchCts.Dispose();
        }
    }

    /// <summary>
    /// Items with a market URL are grouped by MarketHashName, so one price request covers every
    /// copy. Three copies of the same case cost one lookup and all three get UnitPriceUsd. At most
    /// MaxPricedNames distinct names are priced.
    /// </summary>
    private async Task PriceInventoryAsync(string steamId, CancellationToken ct)
    {
        var prices = PriceService;
        if (prices is null) return;
        // The token is taken from the field once at the start. A new LoadInventoryAsync cancels
        // that source, which ends this loop.
        var token = _inventoryPriceCts?.Token ?? CancellationToken.None;

        var groups = new Dictionary<string, List<InventoryItem>>(StringComparer.Ordinal);
        // Grouping reads InventoryItems, so it runs on the dispatcher.
        await RunOnDispatcherAsync(() =>
        {
            foreach (var item in InventoryItems)
            {
                if (!item.HasMarketUrl) continue;
                if (!groups.TryGetValue(item.MarketHashName, out var list))
                {
                    list = new List<InventoryItem>();
                    groups[item.MarketHashName] = list;
                }
                list.Add(item);
            }
        }).ConfigureAwait(false);
        // Take keeps the dictionary's enumeration order. Names beyond the limit stay unpriced.
        var names = groups.Keys.Take(MaxPricedNames).ToList();

        var total = names.Count;
        if (total == 0) return;
        var done = 0;
        foreach (var name in names)
        {
            // The gate is checked before each request, so switching accounts stops the loop
            // between lookups.
            if (InventoryFetchGate.ShouldIgnoreAnswer(
                    token, _inventoryPriceCts?.Token ?? default, steamId,
                    SelectedInventoryAccount?.SteamId))
                return;

            decimal? price;
            try
            {
                price = await prices.GetPriceAsync(name, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns at once, without the final cache save or clearing the
                // progress text.
                return;
            }

            // A null price leaves that group unpriced, but the name still counts toward progress.
            if (price is decimal p)
            {
                await RunOnDispatcherAsync(() =>
                {
                    if (InventoryFetchGate.ShouldIgnoreAnswer(
                            token, _inventoryPriceCts?.Token ?? default, steamId,
                            SelectedInventoryAccount?.SteamId))
                        return;
                    foreach (var item in groups[name]) item.UnitPriceUsd = p;
                    UpdateInventoryTotals();
                }).ConfigureAwait(false);
            }

            done++;
            // Progress updates every 10 names and at the last one. With total 23 the text changes
            // at 10, 20 and 23.
            if (done % 10 == 0 || done == total)
            {
                // The copy fixes the count that the dispatcher lambda formats for this step.
                var progressed = done;
                await RunOnDispatcherAsync(() =>
                    InventoryPricingText = Loc.Format("L10N_Inv_Pricing", progressed, total)).ConfigureAwait(false);
            }

            // The cache is saved every 25 names and again after the loop. With 60 names it is
            // saved at 25, at 50 and at the end.
            if (done % 25 == 0) prices.SaveCache();
        }
        prices.SaveCache();
        // Totals change inside the loop, but the visible list is rebuilt only here. Price sorting
        // and the valuable filter need the final prices.
        await RunOnDispatcherAsync(() =>
        {
            InventoryPricingText = string.Empty;
            RebuildVisibleInventory();
            UpdateInventoryTotals();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The search matches DisplayName or Type, ignoring case. The valuable filter keeps priced
    /// items whose line total is at least 1. Sort index 1 orders priced items first by highest
    /// total, 2 orders priced items first by lowest total, 3 sorts by type and then name, and any
    /// other value sorts by name. In modes 1 and 2, unpriced items go last because true sorts first
    /// under OrderByDescending.
    /// </summary>
    private void RebuildVisibleInventory()
    {
        IEnumerable<InventoryItem> filtered = InventoryItems;
        var search = (InventorySearchText ?? string.Empty).Trim();
        if (search.Length > 0)
        {
            filtered = filtered.Where(i => i.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase)
                                           || i.Type.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        if (InventoryOnlyValuable)
        {
            filtered = filtered.Where(i => i.HasPrice && i.LineTotalUsd >= 1m);
        }

        filtered = InventorySortIndex switch
        {
            1 => filtered.OrderByDescending(i => i.HasPrice).ThenByDescending(i => i.LineTotalUsd),
            2 => filtered.OrderByDescending(i => i.HasPrice).ThenBy(i => i.LineTotalUsd),
            3 => filtered.OrderBy(i => i.Type, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase),
            _ => filtered.OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase),
        };

        VisibleInventoryItems.Clear();
        foreach (var item in filtered) VisibleInventoryItems.Add(item);
        OnPropertyChanged(nameof(HasVisibleInventory));
        OnPropertyChanged(nameof(HasInventory));
        OnPropertyChanged(nameof(ShowInventoryNoMatch));
    }

    /// <summary>
    /// Only priced items add to the sum, and the sum is formatted with invariant culture to two
    /// decimals. Line totals 12.5 and 3.456 give "$15.96". Both texts are empty when nothing
    /// applies.
    /// </summary>
    private void UpdateInventoryTotals()
    {
        decimal sum = 0;
        var priced = 0;
        foreach (var item in InventoryItems)
        {
            if (!item.HasPrice) continue;
            priced++;
            sum += item.LineTotalUsd;
        }

        InventoryTotalText = priced > 0
            ? "$" + sum.ToString("0.00", CultureInfo.InvariantCulture)
            : string.Empty;
        InventoryCountText = InventoryItems.Count > 0
            ? Loc.Format("L10N_Inv_Priced", priced, InventoryItems.Count)
            : string.Empty;
        OnPropertyChanged(nameof(HasVisibleInventory));
    }

    [RelayCommand]
    private async Task RefreshInventoryAsync()
    {
        var before = SelectedInventoryAccount?.SteamId;
        await RefreshInventoryAccountsAsync().ConfigureAwait(false);
        // A load starts here only when the selection kept the same SteamId. When it changed, no
        // load is started here.
        if (string.Equals(before, SelectedInventoryAccount?.SteamId, StringComparison.Ordinal))
            await LoadInventoryAsync(SelectedInventoryAccount).ConfigureAwait(false);
    }

    [RelayCommand]
    private void CopyInventoryUrl()
    {
        // Clipboard errors are swallowed, and the status message is set only after a successful
        // copy.
        var url = InventoryAccountUrl;
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            Clipboard.SetText(url);
            StatusMessage = Loc.Get("L10N_Inv_UrlCopied");
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void CopyInventoryItemUrl(InventoryItem? item)
    {
        // Items without a market URL are ignored. Clipboard failures leave the status message
        // untouched.
        if (item == null || !item.HasMarketUrl) return;
        try { Clipboard.SetText(item.MarketUrl); StatusMessage = Loc.Get("L10N_Inv_ItemLinkCopied"); }
        catch { }
    }

    /// <summary>
    /// Any outcome not listed, Success included, gives an empty message.
    /// </summary>
    private static string DescribeInventoryOutcome(SteamInventoryOutcome outcome) => outcome switch
    {
        SteamInventoryOutcome.NoSession => Loc.Get("L10N_Inv_NoSession"),
        SteamInventoryOutcome.PrivateInventory => Loc.Get("L10N_Inv_Private"),
        SteamInventoryOutcome.RateLimited => Loc.Get("L10N_Inv_RateLimited"),
        SteamInventoryOutcome.BadResponse => Loc.Get("L10N_Inv_BadResponse"),
        SteamInventoryOutcome.NetworkError => Loc.Get("L10N_Inv_Network"),
        _ => string.Empty,
    };
    // true when the list mode is active.
    public bool IsListView => AccountsViewMode == 1;

    internal static int NormalizeAccountsSort(int value)
        => value is 9 or 11 ? 0 : Math.Clamp(value, 0, 12);

    /// <summary>
    /// Accounts are sorted first and then filtered by search text and dashboard status.
    /// HasNoDashboardMatches is true only when accounts exist but none pass.
    /// </summary>
    private void RebuildDashboardAccounts()
    {
        DashboardAccounts.Clear();
        foreach (var card in AccountListBuilder.Sort(Accounts, AccountsSort))
        {
            if (AccountSearch.Matches(card, AccountSearchText)
                && AccountListBuilder.MatchesDashboardFilter(card, DashboardStatusFilter))
            {
                DashboardAccounts.Add(card);
            }
        }

        HasNoDashboardMatches = Accounts.Count > 0 && DashboardAccounts.Count == 0;
    }

    public void RefreshDashboardFilter() => RebuildDashboardAccounts();

    public void ToggleListGroup(string? key)
    {
        if (string.IsNullOrEmpty(key)) return;
        // HashSet.Add returns false when the key is already present. The key's membership is
        // flipped either way, and collapsed is true when the key is in the set after this call.
        var collapsed = _collapsedGroups.Add(key);
        if (!collapsed) _collapsedGroups.Remove(key);

        // The registry lookup ignores case. A key with no registered group still toggles in the
        // set and is persisted under the key itself.
        var group = _groupRegistry.FirstOrDefault(g =>
            string.Equals(g.Name, key, StringComparison.OrdinalIgnoreCase));
        if (group != null) group.IsCollapsed = collapsed;
        RebuildListRows();

        // The ungrouped bucket, matched ordinally, is collapsed only in memory and never saved.
        if (string.Equals(key, AccountListBuilder.UngroupedKey, StringComparison.Ordinal)) return;
        var groupName = group?.Name ?? key;
        _ = PersistGroupCollapseAsync(groupName, collapsed);
    }

    /// <summary>
    /// A failed save is logged and not rethrown, so the fire-and-forget task never faults. The
    /// collapsed state on screen stays as toggled.
    /// </summary>
    private async Task PersistGroupCollapseAsync(string name, bool collapsed)
    {
        try
        {
            await _db.SetAccountGroupCollapsedAsync(name, collapsed);
        }
        catch (Exception ex)
        {
            SteamLog.Write("Organization", $"Could not persist group '{name}' collapse: {ex.Message}");
        }
    }

    private void RebuildListRows()
    {
        // Rows are cleared before the view check, so leaving list mode empties them.
        ListRows.Clear();
        if (!IsListView) return;

        // Groups are ordered by SortOrder and then by name, ignoring case. Colors are passed only
        // for groups with a non-blank color.
        var order = _groupRegistry
            .OrderBy(g => g.SortOrder).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Name).ToList();
        var colors = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in _groupRegistry)
            if (!string.IsNullOrWhiteSpace(g.Color)) colors[g.Name] = g.Color;

        foreach (var row in AccountListBuilder.Build(
                     VisibleAccounts, AccountsSort,
                     QuickFilterOnlyBanned, QuickFilterOnlyCooldown,
                     _collapsedGroups, Loc.Get("L10N_List_Ungrouped"), order, colors))
        {
            ListRows.Add(row);
        }
    }

    /// <summary>
    /// Lists the accounts the local Steam client knows and opens the import overlay on them.
    /// </summary>
    public async Task ImportFromSteamLocalAsync()
    {
        var importer = Resolve<SteamLocalSessionImporter>();
        // Listing runs on the thread pool. Without an importer the list is empty, and the overlay
        // still opens with the no-login message.
        var accounts = importer is null ? [] : await Task.Run(() => importer.ListAccounts());
        SteamImportAccounts = accounts.ToList();
        SelectedSteamImportAccount = null;
        StatusMessage = accounts.Count == 0 ? Loc.Get("L10N_Main_NoSteamLogin") : string.Empty;
        IsSteamImportOpen = true;
    }

    /// <summary>
    /// Adds the account picked in the import overlay. One that is tracked already is repaired
    /// instead: its profile name and avatar are fetched again.
    /// </summary>
    [RelayCommand]
    private async Task ImportSelectedSteamAccountAsync()
    {
        if (SelectedSteamImportAccount is not { } local) return;
        // Tracked status must be read before adding, because adding a new card would make this
        // check true afterwards.
        var tracked = Accounts.Any(a => a.SteamId == local.SteamId64.ToString(CultureInfo.InvariantCulture));
        var card = await AddAccountDirectNoPreviewAsync(local);
        if (card is null) return;
        // Only a re-import refreshes the profile. A new card already fetched its profile while
        // being added.
        if (tracked) await RefreshAccountProfileAsync(card);
        StatusMessage = Loc.Get(SteamImportStatus.KeyFor(tracked));
    }

    /// <summary>
    /// An already tracked account is returned unchanged. Otherwise a database row is inserted, a
    /// card is built, the public profile is applied, the card is added and its avatar is loaded.
    /// Any exception is logged, shown as a status message, and gives null.
    /// </summary>
    private async Task<AccountCard?> AddAccountDirectNoPreviewAsync(LocalSteamAccount local)
    {
        var steamId = local.SteamId64.ToString(CultureInfo.InvariantCulture);
        try
        {
            var existing = Accounts.FirstOrDefault(a => string.Equals(a.SteamId, steamId, StringComparison.Ordinal));
            if (existing != null)
            {
                // Re-import request for a tracked account is a self-heal, not
                // "add another card". Return the existing card and let the
                // caller repair it (verify the nick still belongs to this
                // account, refresh the profile/avatar and redraw).
                SteamLog.Write("Import",
                    $"Re-import requested for already tracked {steamId} - repairing");
                return existing;
            }

            var seedName = ImportIdentity.SeedName(local.PersonaName, local.AccountName, steamId);
            var profileUrl = "https://steamcommunity.com/profiles/" + steamId;
            var account = new Account
            {
                SteamId64 = steamId,
                Name = seedName,
                ProfileUrl = profileUrl,
                AvatarUrl = string.Empty,
                IsConnected = false,
                AuthenticationRequired = false,
            };
            var id = await _db.InsertAccountAsync(account);
            // The inserted row's id is copied onto both the account and the card.
            account.Id = id;

            var card = new AccountCard
            {
                DbId = id,
                SteamId = steamId,
                ProfileUrl = profileUrl,
                AvatarUrl = string.Empty,
            };
            card.SetName(seedName);
            card.SafeUpdatedText = Loc.Format(
                "L10N_Card_LastUpdateAt", DateTime.Now.ToString("d MMM yyyy"));
            card.RefreshFromBan(DateTime.Now);
            // A failure while assigning DisplayOptions is ignored, so the card is still added.
            try { card.DisplayOptions = DisplayOptions; } catch { }

            var profile = await FetchPublicProfileAsync(steamId);
            if (profile is { Available: true })
            {
                // Profile data is applied on the dispatcher. Ban persistence is started there
                // without being awaited.
                await RunOnDispatcherAsync(() =>
                {
                    card.ApplyCommunityProfile(profile);
                    // XML name is only a fallback; the localconfig persona name
                    // keeps the profile name that exactly matches this
                    // credential set, even when SteamID XML is temporarily empty.
                    _ = PersistPublicBansAsync(card, profile);
                    var betterName = ImportIdentity.BetterName(
                        ImportIdentity.NameFromProfile(
                            profile.DisplayName, steamId),
                        card.Name, steamId);
                    // The name is replaced only when BetterName returns different text, compared
                    // ordinally.
                    if (!string.Equals(betterName, card.Name, StringComparison.Ordinal))
                    {
                        card.SetName(betterName);
                    }
                    if (!string.IsNullOrWhiteSpace(profile.AvatarUrl))
                    {
                        card.AvatarUrl = profile.AvatarUrl;
                    }
                });
            }

            // The card joins Accounts only after the profile step, so it first appears with the
            // best name found.
            AddCardToAccounts(card);
            // An avatar load failure is ignored, and the card stays in the list.
            try { await LoadAvatarAsync(card); } catch { }

            SteamLog.Write("Import",
                $"Added {steamId} as '{card.Name}' (cards in list: {Accounts.Count})");
            return card;
        }
        catch (Exception ex)
        {
            SteamLog.Write("Import", $"Import failed for {steamId}: {ex}");
            StatusMessage = Loc.Format("L10N_Main_SaveFailed", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Off the UI thread the add is marshalled synchronously through Invoke. With no Application
    /// dispatcher, or already on its thread, the card is added directly.
    /// </summary>
    private void AddCardToAccounts(AccountCard card)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => Accounts.Add(card));
            return;
        }

        Accounts.Add(card);
    }
}
