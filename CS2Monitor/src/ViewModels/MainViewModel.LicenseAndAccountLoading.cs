/*
 * Keeps the license badge and the account list in step with stored data. On the license side,
 * LoadLicenseState reads the saved snapshot at start, ApplyLicenseStatus takes later results, and
 * both go through UpdateBadge, which derives status, plan text, brush and remaining-time text from
 * the expiry. LoadAsync reads account rows and their bans into cards and hands them to
 * PublishAccounts. PublishAccounts adds Steam, guard, saved-login and switch state to each card,
 * then replaces the Accounts collection. It then starts two background loads for events, tags and
 * groups, which read the database off the UI thread and post their results back through the
 * dispatcher. A collection-change handler rebuilds the derived lists, stats and the Steam badge.
 */
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services;
using CS2Monitor.Services.Steam;
using UiApp = System.Windows.Application;

namespace CS2Monitor.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// A missing snapshot or one with a blank key counts as no license: every license field is
    /// reset and the API token is set to null.
    /// </summary>
    private void LoadLicenseState()
    {
        var snapshot = _licenseService.LoadSnapshot();
        if (snapshot != null && !string.IsNullOrWhiteSpace(snapshot.Key))
        {
            // A null or whitespace nickname becomes an empty string, so the owner text is never
            // null.
            LicenseOwner = string.IsNullOrWhiteSpace(snapshot.Nickname) ? "" : snapshot.Nickname;
            UpdateBadge(snapshot.ExpiresAt);
            LoggedInUsername = snapshot.Key;

            // The token is passed on only when it is non-empty; otherwise this branch leaves the
            // API service's current token as it is.
            var storedJwt = _licenseService.GetStoredJwtToken();
            if (!string.IsNullOrEmpty(storedJwt))
            {
                _apiService.SetJwtToken(storedJwt);
            }
            return;
        }

        LicenseStatus = LicenseCheckResult.Invalid;
        LicensePlan = "";
        LicenseOwner = "";
        LicenseExpiresAt = null;
        LicenseRemaining = "";
        LoggedInUsername = "";
        _apiService.SetJwtToken(null);
    }

    /// <summary>
    /// Applies a fresh license result.
    /// Does NOT clear state on failure — offline is not the same as expired.
    /// </summary>
    public void ApplyLicenseStatus(LicenseSnapshot snapshot)
    {
        if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.Key))
        {
            return;
        }

        // A blank nickname keeps the owner already shown instead of clearing it.
        if (!string.IsNullOrWhiteSpace(snapshot.Nickname))
        {
            LicenseOwner = snapshot.Nickname;
        }

        UpdateBadge(snapshot.ExpiresAt);
        LoggedInUsername = snapshot.Key;
    }

    private void UpdateBadge(DateTime? expiresAt)
    {
        // Checks run in this order: expired, no expiry (lifetime), under one hour left, otherwise
        // active. Example: an expiry 30 minutes ahead gives the expiring-soon plan with the
        // warning brush; an expiry two days ahead gives "Active" with the valid brush.
        var utc = expiresAt?.ToUniversalTime();
        LicenseExpiresAt = utc;
        // The remaining text is computed before the expiry test, and the expired branch below
        // blanks it again.
        LicenseRemaining = utc is null ? Loc.Get("L10N_Main_Unlimited") : FormatRemaining(utc);
        if (utc is not null && utc <= DateTime.UtcNow)
        {
            LicenseStatus = LicenseCheckResult.Expired;
            LicensePlan = Loc.Get("L10N_Dur_Expired");
            LicenseBrush = DangerBrush;
            LicenseRemaining = "";
            return;
        }

        if (utc is null)
        {
            LicenseStatus = LicenseCheckResult.Valid;
            LicensePlan = Loc.Get("L10N_Main_LicenseActiveLifetime");
            LicenseBrush = ValidBrush;
            return;
        }

        // utc is known to be non-null here, so remaining always has a value.
        var remaining = utc - DateTime.UtcNow;
        if (remaining < TimeSpan.FromHours(1))
        {
            LicenseStatus = LicenseCheckResult.Valid;
            LicensePlan = Loc.Get("L10N_Main_LicenseExpiringSoon");
            LicenseBrush = WarningBrush;
            return;
        }

        LicenseStatus = LicenseCheckResult.Valid;
        LicensePlan = "Active";
        LicenseBrush = ValidBrush;
    }

    /// <summary>
    /// Returns the largest whole unit, truncated: 1 day 23 hours left gives 1 day, and 59 minutes
    /// 50 seconds gives 59 minutes. UpdateBadge calls it only with a non-null expiry.
    /// </summary>
    private static string FormatRemaining(DateTime? expiresAt)
    {
        if (expiresAt is null)
        {
            return "Unlimited";
        }

        var delta = expiresAt.Value.ToUniversalTime() - DateTime.UtcNow;
        // An expiry at or before now returns the expired text rather than a negative count.
        if (delta <= TimeSpan.Zero)
        {
            return Loc.Get("L10N_Dur_Expired");
        }

        if (delta.TotalDays >= 1)
        {
            return Loc.Quantity("L10N_Dur_DayLeft", (int)delta.TotalDays);
        }

        if (delta.TotalHours >= 1)
        {
            return Loc.Quantity("L10N_Dur_HourLeft", (int)delta.TotalHours);
        }

        if (delta.TotalMinutes >= 1)
        {
            return Loc.Quantity("L10N_Dur_MinuteLeft", (int)delta.TotalMinutes);
        }

        return Loc.Get("L10N_Main_LessThanMinute");
    }

    /// <summary>
    /// Every change re-raises the derived property notifications and rebuilds the views, stats and
    /// Steam badge; scoreboards load only for cards listed as newly added.
    /// </summary>
    private void OnAccountsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasAccounts));
        OnPropertyChanged(nameof(IsEmptyStateVisible));
        OnPropertyChanged(nameof(DatabaseInfoText));
        RebuildVisibleAccounts();
        RebuildHistoryAccounts();
        RebuildDashboardAccounts();
        RebuildCs2Accounts();
        RefreshStats();
        RefreshSteamStatus();

        // A change that carries no NewItems loads no scoreboards.
        if (e.NewItems is { } newItems)
        {
            foreach (var card in newItems.OfType<AccountCard>())
            {
                LoadDashboardScoreboard(card);
            }
        }
    }

    private void LoadDashboardScoreboard(AccountCard card)
    {
        // The scoreboard service is resolved on each call, and nothing happens if it is not
        // available. The load is started without awaiting, so the handler returns at once.
        if (!card.IsSteamConnected)
        {
            return;
        }

        var scoreboard = Resolve<SteamPersonalGameDataService>();
        if (scoreboard is not null)
        {
            card.LoadSteamScoreboardAsync(scoreboard, null);
        }
    }

    private void PublishAccounts(List<AccountCard> built, List<Account> rows)
    {
        foreach (var card in built)
        {
            // Cards are matched to rows by exact ordinal SteamId. A card with no matching row
            // still gets its saved-login and switch state below.
            var row = rows.FirstOrDefault(r => string.Equals(card.SteamId, r.SteamId64, StringComparison.Ordinal));
            if (row is not null)
            {
                card.ApplySteamState(row, DateTime.UtcNow);
                ApplyCs2LevelDiagnostics(card);
                card.SetOrganizationState(row);
                // The guard data must be cached from the encrypted row before Get on the next line
                // can return its account name.
                _steamGuard.CacheFromEncrypted(row.SteamId64, row.SteamGuardData);
                card.SteamGuardAccountName = _steamGuard.Get(row.SteamId64)?.AccountName ?? string.Empty;
            }

            var autoRelogin = AutoRelogin;
            if (autoRelogin is not null && !string.IsNullOrWhiteSpace(card.SteamId))
            {
                card.SetSavedLoginState(autoRelogin.HasSavedLogin(card.SteamId));
            }

            ApplySteamSwitchState(card);
        }

        // DisplayOptions is set on each card before it is added, so anything reacting to the Add
        // already sees it.
        Accounts.Clear();
        foreach (var card in built)
        {
            card.DisplayOptions = DisplayOptions;
            Accounts.Add(card);
        }
        ApplyDisplayOptions();

        // Restore the persisted "last completed check" from the rows so the
        // stat survives an app restart instead of staying "—".
        var lastSuccessful = rows
            .Where(r => r.LastSuccessfulCheck.HasValue)
            .Select(r => r.LastSuccessfulCheck!.Value)
            .DefaultIfEmpty(DateTime.MinValue)
            .Max();
        // DefaultIfEmpty with MinValue acts as a sentinel: when no row has a check time, the value
        // already held is kept.
        if (lastSuccessful != DateTime.MinValue)
        {
            LastCheckCompletedUtc = lastSuccessful;
        }

        RefreshSteamStatus();
        // Both loads are started without awaiting and run concurrently; each one logs its own
        // failures.
        _ = HydrateAccountEventsAsync(rows.Select(r => r.SteamId64));
        _ = HydrateOrganizationExtrasAsync(rows.Select(r => r.SteamId64));
    }

    private async Task HydrateOrganizationExtrasAsync(IEnumerable<string> steamIds)
    {
        // Blank ids are dropped and duplicates removed. Tags are then read one account at a time,
        // after the group registry and collapsed-group set are rebuilt.
        var ids = steamIds.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.Ordinal).ToList();
        if (ids.Count == 0)
        {
            return;
        }

        try
        {
            _groupRegistry = await _db.GetAccountGroupsAsync().ConfigureAwait(false);
            _collapsedGroups.Clear();
            foreach (var g in _groupRegistry.Where(g => g.IsCollapsed))
            {
                _collapsedGroups.Add(g.Name);
            }

            var tagsByAccount = new Dictionary<string, List<AccountTagRow>>(StringComparer.Ordinal);
            foreach (var id in ids)
            {
                tagsByAccount[id] = await _db.GetAccountTagsAsync(id).ConfigureAwait(false);
            }

            // With ConfigureAwait(false) this code may run off the UI thread, so card changes are
            // posted to the dispatcher; if there is no dispatcher, the loaded data is not applied.
            var ui = UiApp.Current?.Dispatcher;
            if (ui is null)
            {
                return;
            }

            _ = ui.InvokeAsync(() =>
            {
                // The loop walks a copy of the collection. Cards whose id was not in the requested
                // set are skipped.
                foreach (var card in Accounts.ToArray())
                {
                    if (!ids.Contains(card.SteamId))
                    {
                        continue;
                    }

                    if (tagsByAccount.TryGetValue(card.SteamId, out var tags))
                    {
                        card.SetTagState(tags.Select(t => t.Name));
                    }

                    // Groups are matched by name, ignoring case; a card with no match passes null
                    // to SetGroupState.
                    var group = _groupRegistry.FirstOrDefault(g =>
                        string.Equals(g.Name, card.GroupNameText, StringComparison.OrdinalIgnoreCase));
                    card.SetGroupState(group);
                }

                RebuildListRows();
                RefreshGlobalEvents();
            });
        }
        catch (Exception ex)
        {
            // Because the UI step runs only after every read succeeds, any failure logs a message
            // and applies nothing.
            SteamLog.Write("Organization", $"Load failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Loads the persisted Account↔Bans timeline for the account cards off the UI
    /// thread, then merges it back. Runs after the initial publish so startup
    /// stays non-blocking; a failed/empty load leaves the in-memory timeline.
    /// </summary>
    private async Task HydrateAccountEventsAsync(IEnumerable<string> steamIds)
    {
        var ids = new HashSet<string>(
            steamIds.Where(s => !string.IsNullOrWhiteSpace(s)),
            StringComparer.Ordinal);
        if (ids.Count == 0)
        {
            return;
        }

        // Each id is read in its own try, so one failure does not stop the rest. The merge is
        // keyed by id rather than by card, and the UI step afterwards only refreshes the matching
        // cards.
        foreach (var id in ids)
        {
            try
            {
                var entries = await _db.GetAccountEventsAsync(id, DatabaseService.MaxAccountEvents).ConfigureAwait(false);
                AccountCard.MergePersistedEvents(id, entries);
            }
            catch (Exception ex)
            {
                SteamLog.Write("AccountEvents", $"Load failed for {id}: {ex.Message}");
            }
        }

        var dispatcher = UiApp.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        _ = dispatcher.InvokeAsync(() =>
        {
            foreach (var card in Accounts.ToArray())
            {
                if (ids.Contains(card.SteamId))
                {
                    card.RefreshDetailsEvents();
                }
            }
        });
    }

    /// <summary>
    /// Clears and re-adds every account card on the UI thread so the panel
    /// renders each card again.
    /// </summary>
    public void RepublishAccountCards()
    {
        // An empty list returns before any thread switch.
        if (Accounts.Count == 0)
        {
            return;
        }

        var dispatcher = UiApp.Current?.Dispatcher;
        // From another thread, the call runs itself again synchronously on the UI thread, where
        // CheckAccess then passes.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(RepublishAccountCards);
            return;
        }

        // The same card instances are re-added in their original order.
        var snapshot = Accounts.ToArray();
        Accounts.Clear();
        foreach (var card in snapshot)
        {
            Accounts.Add(card);
        }
    }

    private void ApplySteamSwitchState(AccountCard card)
    {
        // A card with no Steam id is disabled with the no-session reason. With no switcher the
        // card is disabled with an empty reason; otherwise it is enabled only when Assess returns
        // None.
        if (string.IsNullOrWhiteSpace(card.SteamId))
        {
            card.SetSteamSwitchState(false, Loc.Get("L10N_Switch_NoSession"));
            return;
        }

        var switcher = SteamSwitcher;
        if (switcher is null)
        {
            card.SetSteamSwitchState(false, string.Empty);
            return;
        }

        var error = switcher.Assess(card.SteamId);
        card.SetSteamSwitchState(
            error == SteamSwitchError.None,
            DescribeSteamSwitchError(error));
    }

    /// <summary>
    /// Values not listed here map to an empty string.
    /// </summary>
    private static string DescribeSteamSwitchError(SteamSwitchError error) => error switch
    {
        SteamSwitchError.None => string.Empty,
        SteamSwitchError.SteamNotInstalled => Loc.Get("L10N_Switch_NoSteam"),
        SteamSwitchError.NoSession => Loc.Get("L10N_Switch_NoSession"),
        SteamSwitchError.NoClientToken => Loc.Get("L10N_Switch_NoToken"),
        SteamSwitchError.MissingAccountName => Loc.Get("L10N_Switch_NoAccountName"),
        SteamSwitchError.TokenExpired => Loc.Get("L10N_Switch_TokenExpired"),
        SteamSwitchError.TokenWrongAudience => Loc.Get("L10N_Switch_TokenWrongAudience"),
        SteamSwitchError.ShutdownFailed => Loc.Get("L10N_Switch_ShutdownFailed"),
        SteamSwitchError.WriteFailed => Loc.Get("L10N_Switch_WriteFailed"),
        SteamSwitchError.SpawnFailed => Loc.Get("L10N_Switch_SpawnFailed"),
        _ => string.Empty,
    };

    private static void ApplyCs2LevelDiagnostics(AccountCard card)
    {
        if (string.IsNullOrWhiteSpace(card.SteamId))
        {
            return;
        }

        // If the level service is not registered, the card is left unchanged.
        if (AppHost.GetService(typeof(Cs2LevelService)) is not Cs2LevelService level)
        {
            return;
        }

        card.ApplyCs2LevelBlock(level.GetBlockReason(card.SteamId));
    }

    private void RefreshSteamStatus()
    {
        // Accounts needing a login take priority: three usable accounts and one needing login show
        // the login-expired badge with the single-relogin text.
        var usable = Accounts.Count(a => a.IsSteamUsable);
        var needsLogin = Accounts.Count(a => a.NeedsSteamLogin);
        SystemAttentionCount = needsLogin;

        if (needsLogin > 0)
        {
            SteamBadgeHealthy = false;
            SteamBadgeText = Loc.Get("L10N_Main_SteamLoginExpiredBadge");
            SteamBadgeDetail = needsLogin == 1
                ? Loc.Get("L10N_Main_SteamReloginOne")
                : Loc.Format("L10N_Main_SteamReloginMany", needsLogin);
            return;
        }

        if (usable == 0)
        {
            SteamBadgeHealthy = false;
            SteamBadgeText = Loc.Get("L10N_Main_LocalOnly");
            SteamBadgeDetail = Loc.Get("L10N_Main_NoSteamLogin");
            return;
        }

        SteamBadgeHealthy = true;
        SteamBadgeText = Loc.Get("L10N_Main_SteamConnectedBadge");
        SteamBadgeDetail = usable == 1
            ? Loc.Get("L10N_Main_SteamConnectedOne")
            : Loc.Format("L10N_Main_SteamConnectedMany", usable);
    }

    public void RefreshStats(bool refreshHistory = true)
    {
        // Ban ends are compared with local time. The next unlock is the earliest future end among
        // active bans, and safe is the total minus the active count.
        var now = DateTime.Now;
        StatAccounts = Accounts.Count.ToString();
        var active = 0;
        var needsLogin = 0;
        DateTime? nextUnlock = null;
        foreach (var a in Accounts)
        {
            if (a.NeedsSteamLogin)
            {
                needsLogin++;
            }

            if (a.IsBanActive)
            {
                active++;
                // An active ban whose end has passed, or that has no end, counts as active but
                // never sets the next unlock.
                if (a.ActiveBanEndAt is { } end && end > now)
                {
                    if (nextUnlock is null || end < nextUnlock)
                    {
                        nextUnlock = end;
                    }
                }
            }
        }

        StatActive = active.ToString();
        StatSafe = (Accounts.Count - active).ToString();
        // The date uses "dd MMM yyyy" with the current culture's month name, or "—" when no unlock
        // is pending.
        StatNext = nextUnlock is { } next ? next.ToString("dd MMM yyyy") : "—";
        SidebarBanCount = active;
        SystemAttentionCount = needsLogin;
        // Passing false updates only the counters above and skips the history summary.
        if (!refreshHistory)
        {
            return;
        }

        var history = HistorySummary.Build(Accounts, now);
        HistoryTotalBans = history.TotalRestrictions;
        HistoryAccountsWithBans = history.AccountsWithHistory;
        HistoryActiveBans = history.ActiveNow;
        HistoryActiveCooldowns = history.ActiveCooldowns;
        HistoryNewestBanText = history.NewestAt is { } h ? h.ToString("dd MMM yyyy") : "—";
    }

    public async Task LoadAsync()
    {
        // The loading flag is cleared in finally, so it resets even when the load throws.
        IsLoadingAccounts = true;
        try
        {
            await LoadAccountsCoreAsync();
        }
        finally
        {
            IsLoadingAccounts = false;
        }
    }

    /// <summary>
    /// The stored settings first, then one card per stored account with its restriction history,
    /// all published at once. Avatars load afterwards, so the list shows without waiting for them.
    /// </summary>
    private async Task LoadAccountsCoreAsync()
    {
        // Persisted settings are applied before any rows are read.
        ApplyPersistedSettings();
        // These awaits keep the captured context, so when started on the UI thread,
        // PublishAccounts later changes Accounts on that thread.
        var rows = await _db.GetAccountsAsync();
        var built = new List<AccountCard>();
        foreach (var row in rows)
        {
            var card = new AccountCard
            {
                DbId = row.Id,
                SteamId = row.SteamId64,
                ProfileUrl = row.ProfileUrl,
                AvatarUrl = row.AvatarUrl ?? string.Empty,
            };
            card.SetName(row.Name);
            // Bans come newest first: the history lists them in the order they were added, and
            // the newest is the card's current one.
            var bans = await _db.GetBansForAccountAsync(row.Id);
            // The bans are reversed so the history is filled oldest first. Each entry's level
            // comes from its length, end minus start.
            foreach (var ban in Enumerable.Reverse(bans))
                card.AddHistoryEntry(ban.StartAt, ban.EndAt, AccountCard.ComputeLevel(ban.EndAt - ban.StartAt), ban.Notes);
            // bans[0] is the newest ban. A card with no bans keeps its default ban times.
            if (bans.Count > 0)
            {
                card.BanStartAt = bans[0].StartAt;
                card.BanEndAt = bans[0].EndAt;
            }
            built.Add(card);
        }

        PublishAccounts(built, rows);
        // Avatar loads start only after publishing and are not awaited, so the list appears
        // without waiting for them.
        EnsureCs2LevelSubscribed();
        foreach (var card in built)
            _ = LoadAvatarAsync(card);
    }
}
