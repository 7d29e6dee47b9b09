/*
 * Runs the main window's per-account actions: deleting accounts, Steam connect, reconnect,
 * disconnect and account switching, saved-login handling, Steam and CS2 level refreshes, QR login
 * for CS2 refresh tokens, organization metadata with bulk edits, and Steam Guard import or
 * removal. Most actions write their result to StatusMessage rather than throwing. Paths that need
 * a database row go through GetOrCreateLocalAccountAsync, which inserts a minimal row when none
 * exists. Organization edits funnel through PersistOrganizationAsync. Shared state includes the
 * bulk selection set, the group registry, and two interlocked flags that keep refresh passes from
 * overlapping.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services;
using CS2Monitor.Services.Steam;

namespace CS2Monitor.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Removes the account from the API service, the database, per-SteamId caches, global events
    /// and the card list. A null card does nothing. The prompt appears only when both confirm and
    /// ConfirmActionsEnabled are true; bulk delete passes confirm: false.
    /// </summary>
    public async Task DeleteAccountAsync(AccountCard? card, bool confirm = true)
    {
        if (card is null) return;
        if (confirm && ConfirmActionsEnabled &&
            MessageBox.Show(Loc.Format("L10N_Main_DeletePrompt", card.Name),
                Loc.Get("L10N_Main_ConfirmDelete"), MessageBoxButton.YesNo, MessageBoxImage.Warning) !=
            MessageBoxResult.Yes) return;
        // Steps run in order, and any exception ends the sequence in the catch. If the API delete
        // throws, the database row, caches and card are all left as they were, and the status
        // shows the exception message.
        try
        {
            await _apiService.DeleteAccountAsync(card.SteamId);
            await _db.DeleteAccountAsync(card.SteamId, card.DbId);
            // Clears state keyed by SteamId so that a later account with the same id does not
            // inherit old events or ban/cooldown flags.
            AccountCard.ForgetEvents(card.SteamId);
            ForgetCooldownNotify?.Invoke(card.SteamId);
            _banActiveStates.Remove(card.SteamId);
            _cooldownActiveStates.Remove(card.SteamId);
            // The ToList snapshot is needed because removing items from GlobalEvents while
            // enumerating it directly would throw.
            foreach (var g in GlobalEvents.Where(e => e.AccountSteamId64 == card.SteamId).ToList())
                GlobalEvents.Remove(g);
            // HasGlobalEvents is derived from the collection, so it is raised by hand after the
            // removals to refresh bindings.
            OnPropertyChanged(nameof(HasGlobalEvents));
            Accounts.Remove(card);
            StatusMessage = Loc.Format("L10N_Main_AccountRemoved", card.Name);
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Format("L10N_Main_DeleteFailed", ex.Message);
        }
    }

    // ---------------- navigation ----------------

    [RelayCommand]
    public void Navigate(string page)
    {
        // A null, empty or whitespace page name leaves ActivePage and the status unchanged.
        if (string.IsNullOrWhiteSpace(page)) return;
        ActivePage = page;
        StatusMessage = Loc.Format("L10N_Main_Viewing", page);
    }

    /// <summary>
    /// Checks run in order: card, login window presenter, then the local row (created on demand).
    /// The status shows the first failing check or the service's outcome message.
    /// </summary>
    [RelayCommand]
    public async Task ConnectSteamAsync(AccountCard card)
    {
        if (card is null)
        {
            StatusMessage = Loc.Get("L10N_Main_ChooseAccount");
            return;
        }
        if (SteamLoginPresenter is null)
        {
            StatusMessage = Loc.Get("L10N_Main_SteamWindowUnavailable");
            return;
        }

        // Null here means the row was missing and the insert did not return a positive id.
        var account = await GetOrCreateLocalAccountAsync(card);
        if (account is null)
        {
            StatusMessage = Loc.Get("L10N_Main_AccountNotFound");
            return;
        }

        var outcome = await _steamAccountService.ConnectAsync(account, SteamLoginPresenter);
        StatusMessage = outcome.Message;
        if (outcome.Outcome == SteamConnectOutcome.Connected)
            _ = RefreshCs2LevelsAsync(notify: false); // pick up CS2 levels in the background; best-effort
    }

    /// <summary>
    /// Tries the stored session headlessly before anything else. The login presenter is checked
    /// only when that attempt returns null, so a reconnect can succeed even with no window
    /// available.
    /// </summary>
    [RelayCommand]
    public async Task ReconnectSteamAsync(AccountCard card)
    {
        if (card is null) return;
        var account = await GetOrCreateLocalAccountAsync(card);
        if (account is null)
        {
            StatusMessage = Loc.Get("L10N_Main_AccountNotFound");
            return;
        }

        // Try a headless re-login with the existing session first; the browser window only opens as a last resort.
        var silent = await _steamAccountService.TryUseExistingSessionAsync(account);
        // Any non-null silent result is final, even one that is not Connected. The browser is not
        // opened in that case.
        if (silent is not null)
        {
            StatusMessage = silent.Message;
            if (silent.Outcome == SteamConnectOutcome.Connected)
                _ = RefreshCs2LevelsAsync(notify: false); // pick up CS2 levels in the background; best-effort
            return;
        }

        if (SteamLoginPresenter is null)
        {
            StatusMessage = Loc.Get("L10N_Main_SteamWindowUnavailable");
            return;
        }

        var outcome = await _steamAccountService.ReconnectAsync(account, SteamLoginPresenter);
        StatusMessage = outcome.Message;
        if (outcome.Outcome == SteamConnectOutcome.Connected)
            _ = RefreshCs2LevelsAsync(notify: false); // pick up CS2 levels in the background; best-effort
    }

    /// <summary>
    /// Always asks for confirmation, whatever ConfirmActionsEnabled is set to.
    /// </summary>
    [RelayCommand]
    public async Task DisconnectSteamAsync(AccountCard card)
    {
        if (card is null) return;
        if (MessageBox.Show(Loc.Format("L10N_Main_DisconnectPrompt", card.Name), Loc.Get("L10N_Main_DisconnectSteam"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // Uses a plain lookup rather than GetOrCreateLocalAccountAsync, so disconnecting never
        // inserts a row.
        var account = await _db.GetAccountBySteamIdAsync(card.SteamId);
        if (account is null)
        {
            // Nothing stored locally: just mark disconnected in the card.
            var fake = new Account { SteamId64 = card.SteamId, Name = card.Name };
            // A throwaway Account carrying only the id and name is applied to the card; nothing is
            // written to the database on this path.
            card.ApplySteamState(fake, DateTime.UtcNow);
            StatusMessage = Loc.Format("L10N_Main_SteamDisconnected", card.Name);
            return;
        }

        // This path leaves StatusMessage unchanged.
        await _steamAccountService.DisconnectAsync(account);
    }

    [RelayCommand]
    public async Task SwitchSteamAsync(AccountCard? card)
    {
        if (card is null || string.IsNullOrWhiteSpace(card.SteamId)) return;
        // Copies the property once, so Assess and the background Switch use the same switcher even
        // if SteamSwitcher changes in the meantime.
        var switcher = SteamSwitcher;
        if (switcher is null)
        {
            StatusMessage = Loc.Get("L10N_Main_SteamWindowUnavailable");
            return;
        }
        // Preconditions are checked before the prompt. Any result other than None is reported, and
        // the user is never asked.
        var error = switcher.Assess(card.SteamId);
        if (error != SteamSwitchError.None)
        {
            StatusMessage = DescribeSteamSwitchError(error);
            return;
        }
        if (MessageBox.Show(Loc.Format("L10N_Switch_ConfirmBody", card.Name), Loc.Get("L10N_Switch_ConfirmTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // The busy flag is set before the try, so the finally clears it whether Switch returns or
        // throws. An exception still propagates after the flag is reset.
        card.IsSteamSwitching = true;
        card.SteamSwitchStatusText = Loc.Get("L10N_Switch_Working");
        try
        {
            // Task.Run keeps the blocking switch off the UI thread. Steam is restarted if it is
            // running, but with no forced close and no repair attempt.
            var result = await Task.Run(() => switcher.Switch(
                card.SteamId, card.Name, restartSteamIfRunning: true, forceClose: false, attemptRepair: false));
            if (result.Ok)
            {
                ApplySteamSwitchState(card);
                card.SteamSwitchStatusText = Loc.Format("L10N_Switch_Done", card.Name);
                StatusMessage = Loc.Format("L10N_Switch_Done", card.Name);
            }
            else
            {
                // On failure, the card text and the status bar show the same description.
                card.SetSteamSwitchState(false, DescribeSteamSwitchError(result.Error));
                StatusMessage = DescribeSteamSwitchError(result.Error);
            }
        }
        finally
        {
            card.IsSteamSwitching = false;
        }
    }

    /// <summary>
    /// If a login is already saved, this forgets it after confirmation. Otherwise it collects
    /// credentials, saves them, forces a headless relogin, and falls back to the browser reconnect
    /// only for outcomes that a browser login could help.
    /// </summary>
    [RelayCommand]
    public async Task ToggleSavedSteamLoginAsync(AccountCard card)
    {
        if (card is null || string.IsNullOrWhiteSpace(card.SteamId)) return;
        var relogin = AutoRelogin;
        if (relogin is null)
        {
            StatusMessage = Loc.Get("L10N_Main_SteamWindowUnavailable");
            return;
        }

        if (card.SteamLoginSaved)
        {
            if (MessageBox.Show(Loc.Format("L10N_Creds_ForgetConfirm", card.Name), Loc.Get("L10N_Btn_ForgetLogin"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            relogin.ForgetLogin(card.SteamId);
            card.SetSavedLoginState(false);
            StatusMessage = Loc.Format("L10N_Creds_Forgotten", card.Name);
            return;
        }

        if (SteamCredentialsPresenter is null)
        {
            StatusMessage = Loc.Get("L10N_Main_SteamWindowUnavailable");
            return;
        }

        // Prefill the username from the cached session, else from the card's login name.
        var cached = ((SteamSessionStore)AppHost.GetService(typeof(SteamSessionStore))).TryLoad(card.SteamId);
        // A cached name is trimmed and null becomes empty: " alice " gives "alice". Without a
        // cached session, the card's login name is used.
        var preset = cached is not null ? (cached.AccountName ?? string.Empty).Trim() : card.SteamLoginName;
        // A blank name or the "—" placeholder leaves the username field empty.
        if (string.IsNullOrWhiteSpace(preset) || preset == "—") preset = string.Empty;

        var result = await SteamCredentialsPresenter(preset, CancellationToken.None);
        // Cancelling, a blank account name or an empty password all end silently. A
        // whitespace-only password passes, because only IsNullOrEmpty is checked.
        if (result is null || result.Cancelled) return;
        if (string.IsNullOrWhiteSpace(result.AccountName) || string.IsNullOrEmpty(result.Password)) return;

        // When saving fails, the card keeps its unsaved state and no relogin is attempted.
        if (!relogin.SaveLogin(card.SteamId, result.AccountName, result.Password))
        {
            StatusMessage = Loc.Get("L10N_Creds_SaveFailed");
            return;
        }
        // The card is marked saved before the relogin runs, so it stays saved even if the relogin
        // then fails.
        card.SetSavedLoginState(true);
        StatusMessage = Loc.Format("L10N_Creds_Saved", card.Name);

        // Show the result of the headless attempt.
        var outcome = await relogin.TryReloginAsync(card.SteamId, CancellationToken.None, force: true);
        if (SteamAutoReloginService.IsWorthReporting(outcome))
            StatusMessage = SteamAutoReloginService.Describe(outcome, card.Name);
        if (outcome == SteamReloginOutcome.Success)
        {
            await _steamAccountService.OnReLoginSucceededAsync(card.SteamId);
            StatusMessage = Loc.Format("L10N_Creds_LoginRestored", card.Name);
            return;
        }

        // Open the browser window only when it might actually help.
        if (SteamAutoReloginService.WouldBenefitFromBrowserLogin(outcome) && SteamLoginPresenter is not null)
        {
            StatusMessage = Loc.Format("L10N_Creds_HeadlessBlocked", card.Name);
            await ReconnectSteamAsync(card);
        }
    }

    /// <summary>
    /// Only acts on cards that are connected and not waiting for authentication. It builds a
    /// transient connected Account instead of loading the row, and returns without awaiting the
    /// refresh.
    /// </summary>
    [RelayCommand]
    public void RefreshSteamNow(AccountCard? card)
    {
        if (card is null || !card.IsSteamConnected || card.IsSteamAuthRequired) return;
        var account = new Account { SteamId64 = card.SteamId, Name = card.Name, IsConnected = true };
        var started = false;
        // An exception counts as not started, so the card's running indicator is cleared instead
        // of left spinning.
        try
        {
            started = _steamAccountService.RequestRefresh(account);
        }
        catch
        {
            started = false;
        }
        if (started) card.MarkSteamCheckStarted();
        else card.ClearSteamCheckRunning();
    }

    /// <summary>Card button: re-read the CS2 levels right away.</summary>
    [RelayCommand]
    public void RefreshCs2Level(AccountCard? card) => _ = RefreshCs2LevelsAsync(notify: true);

    /// <summary>
    /// Refreshes Steam state for all stored accounts, then starts a CS2 level pass. Calls are
    /// serialized by a flag and, unless forced, spaced by OpenRefreshMinimumSpacing.
    /// </summary>
    public async Task RefreshOpenedAccountsAsync(bool force = false)
    {
        // CompareExchange sets the flag from 0 to 1 only if it is free; a concurrent call sees 1
        // and returns. Every early return inside the try still passes through the finally, which
        // resets the flag.
        if (Interlocked.CompareExchange(ref _openRefreshRunning, 1, 0) != 0) return;
        try
        {
            if (Accounts.Count == 0) return;
            var now = DateTime.UtcNow;
            // The timestamp is recorded before any work, so a pass that later fails still counts
            // toward the spacing window.
            if (!force && now - _lastOpenRefreshUtc < OpenRefreshMinimumSpacing) return;
            _lastOpenRefreshUtc = now;

            List<Account> accounts;
            try
            {
                // If the database read fails, RefreshAllNow still runs, with an empty list.
                accounts = await _db.GetAccountsAsync();
            }
            catch
            {
                accounts = new List<Account>();
            }

            try
            {
                _steamAccountService.RefreshAllNow(accounts);
            }
            catch
            {
                // Best-effort: must not stop the CS2 pass below.
            }

            // Not awaited, so the flag is released before the CS2 pass finishes. That pass has its
            // own claim guard.
            _ = ForceCs2LevelPassAsync();
        }
        catch
        {
            // Best-effort
        }
        finally
        {
            Interlocked.Exchange(ref _openRefreshRunning, 0);
        }
    }

    /// <summary>
    /// Wraps the fire-and-forget call so exceptions from the level pass are caught here instead of
    /// escaping unobserved.
    /// </summary>
    private async Task ForceCs2LevelPassAsync()
    {
        try
        {
            await RefreshCs2LevelsAsync(notify: false);
        }
        catch
        {
            // Best-effort
        }
    }

    /// <summary>Read each linked account's CS2 level. With
    /// <paramref name="notify"/> the result is also reported in the status bar.</summary>
    public async Task RefreshCs2LevelsAsync(bool notify = true, bool staleOnly = false)
    {
        // When the claim fails, the call returns at once without touching the status or the poll
        // timestamp.
        if (!TryClaimCs2LevelRefresh(ref _cs2LevelRefreshRunning)) return;
        // Set only after accounts load and at least one is connected, so a pass with nothing to
        // fetch does not advance the poll clock.
        var passStarted = false;
        try
        {
            EnsureCs2LevelSubscribed();
            List<Account> accounts;
            try
            {
                accounts = await _db.GetAccountsAsync();
            }
            catch
            {
                accounts = new List<Account>();
            }
            // With no connected account, the method returns through the finally, which still
            // releases the claim.
            if (accounts.Count(a => a.IsConnected) == 0)
            { if (notify) StatusMessage = Loc.Get("L10N_Main_NeedSteamForLevels"); return; }

            passStarted = true;
            // staleOnly reads only the accounts the level service treats as stale; otherwise every
            // account is read.
            var result = staleOnly
                ? await Cs2Levels.RefreshStaleAsync(accounts)
                : await Cs2Levels.RefreshAllAsync(accounts);
            // Iterates over a snapshot, so changes to Accounts during the loop do not break
            // enumeration.
            foreach (var card in Accounts.ToList()) ApplyCs2LevelDiagnostics(card);

            if (!notify) return;
            // With unresolved ids, the text reports both counts, e.g. 3 levels read and 2
            // unresolved. TrimEnd removes trailing space left when Error is empty. With no
            // unresolved ids, the error or a fallback text is shown. Unknown statuses fall back to
            // the enum name.
            StatusMessage = result.Status switch
            {
                Cs2LevelFetchStatus.NoTokens => Loc.Get("L10N_Cs2_NeedsQrCard"),
                Cs2LevelFetchStatus.UpToDate => Loc.Get("L10N_Main_LevelsUpToDate"),
                Cs2LevelFetchStatus.Ok => Loc.Format("L10N_Main_LevelsRefreshed", result.Levels.Count),
                Cs2LevelFetchStatus.Partial => result.UnresolvedSteamIds.Count > 0
                    ? Loc.Format("L10N_Main_LevelsPartial", result.Levels.Count, result.UnresolvedSteamIds.Count, result.Error).TrimEnd()
                    : Loc.Format("L10N_Main_LevelsPartialFail", result.Error ?? Loc.Get("L10N_Main_SomeAccountsMissing")),
                _ => Loc.Format("L10N_Main_LevelsFailed", result.Error ?? result.Status.ToString()),
            };
        }
        finally
        {
            ReleaseCs2LevelRefresh(ref _cs2LevelRefreshRunning);
            // Only full passes that actually started reset the poll clock, even if the fetch
            // threw. Stale-only passes leave it alone.
            if (passStarted && !staleOnly)
                _lastCs2LevelPollUtc = DateTime.UtcNow;
        }
    }

    /// <summary>Card button: per-account Steam QR login. The refresh token it yields is stored with the account's
    /// session and enables the CS2 level read.</summary>
    [RelayCommand]
    public async Task EnableCs2LevelAsync(AccountCard? card)
    {
        // Checks run in order: card, QR window presenter, local row, then the QR outcome (null,
        // cancelled, error or missing token), each with its own status text.
        if (card is null)
        {
            StatusMessage = Loc.Get("L10N_Main_ChooseAccount");
            return;
        }

        if (SteamQrLoginPresenter is null)
        {
            StatusMessage = Loc.Get("L10N_Main_QrWindowUnavailable");
            return;
        }

        var account = await GetOrCreateLocalAccountAsync(card);
        if (account is null)
        {
            StatusMessage = Loc.Get("L10N_Main_AccountNotFound");
            return;
        }

        var outcome = await SteamQrLoginPresenter(account, CancellationToken.None);
        if (outcome is null)
        {
            StatusMessage = Loc.Get("L10N_Main_QrOpenFailed");
            return;
        }
        if (outcome.Cancelled)
        {
            StatusMessage = Loc.Get("L10N_Main_QrCancelled");
            return;
        }
        if (!string.IsNullOrWhiteSpace(outcome.Error) || string.IsNullOrWhiteSpace(outcome.RefreshToken))
        {
            StatusMessage = outcome.Error ?? Loc.Get("L10N_Main_QrIncomplete");
            return;
        }

        // Store the obtained refresh token with this account's local session.
        var sessions = (SteamSessionStore)AppHost.GetService(typeof(SteamSessionStore));
        // Reuses the stored session so its other fields survive; a new session is made only when
        // none is stored.
        var session = sessions.TryLoad(card.SteamId) ?? new SteamSession { SteamId64 = account.SteamId64, CapturedUtc = DateTime.UtcNow };
        // The stored account name changes only when the QR login returned a non-blank one.
        session.AccountName = string.IsNullOrWhiteSpace(outcome.AccountName) ? session.AccountName : outcome.AccountName;
        session.RefreshToken = outcome.RefreshToken;
        session.RefreshTokenCapturedUtc = DateTime.UtcNow;
        // If the importer cannot be resolved, the null-conditional call skips this step and the
        // session is saved as it is.
        Resolve<SteamLocalSessionImporter>()?.EnsureRenewable(session);
        // When saving fails, the level refresh is skipped, since a token that was not stored
        // cannot be used.
        if (!sessions.TrySave(session))
        {
            StatusMessage = Loc.Get("L10N_Main_TokenStoreFailed");
            return;
        }

        StatusMessage = Loc.Get("L10N_Main_QrComplete");
        // Awaited with notify, so the final status shows the level result and replaces the
        // QrComplete text.
        await RefreshCs2LevelsAsync(notify: true);
    }

    /// <summary>Callback after a CS2 level read; pushes each account's fresh level and owned games into the
    /// matching card on the UI thread.</summary>
    private void OnCs2LevelsUpdated(IReadOnlyList<Account> accounts)
    {
        // Can be called from any thread because the card updates are queued to the dispatcher.
        // With no current Application, nothing happens.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        _ = dispatcher.InvokeAsync(() =>
        {
            // Disposal is checked inside the queued callback, because it can happen between
            // queueing and running.
            if (_disposed) return;
            foreach (var account in accounts)
            {
                // Matches on an exact ordinal SteamId; accounts with no card are skipped.
                var card = Accounts.FirstOrDefault(a => string.Equals(a.SteamId, account.SteamId64, StringComparison.Ordinal));
                if (card is null) continue;
                card.ApplyCs2Level(account);
                card.ApplyOwnedGames(account);
            }
        });
    }

    /// <summary>The DB row for this card, creating a minimal local account on demand (e.g. this client hasn't imported it yet).</summary>
    private async Task<Account?> GetOrCreateLocalAccountAsync(AccountCard card)
    {
        var account = await _db.GetAccountBySteamIdAsync(card.SteamId);
        if (account is not null) return account;
        account = new Account { SteamId64 = card.SteamId, Name = card.Name, ProfileUrl = card.ProfileUrl, AvatarUrl = card.AvatarUrl, CreatedAt = DateTime.UtcNow };
        // A non-positive id from the insert is treated as failure, and the caller receives null.
        account.Id = await _db.InsertAccountAsync(account);
        return account.Id > 0 ? account : null;
    }

    /// <summary>Sets the account's trust level.</summary>
    public async Task SetAccountTrustAsync(AccountCard card, TrustLevel level)
    {
        await PersistOrganizationAsync(card, account => { account.TrustLevel = level; });
    }

    /// <summary>Accent color as <c>"#RRGGBB"</c> (or null = default).</summary>
    public async Task SetAccountColorAsync(AccountCard card, string? hex)
    {
        // A blank value is stored as null, which selects the default color.
        await PersistOrganizationAsync(card, account => { account.Color = string.IsNullOrWhiteSpace(hex) ? null : hex; });
    }

    public async Task ToggleAccountFavoriteAsync(AccountCard card)
    {
        // The new value comes from the card, not the stored row: a card showing favorite true
        // writes false.
        await PersistOrganizationAsync(card, account => { account.IsFavorite = !card.IsFavorite; });
    }

    /// <summary>Adds or removes one card from the bulk selection
    /// and keeps <see cref="IsBulkSelectionActive"/>/<see cref="SelectedBulkLabel"/> in step.</summary>
    public void SetBulkSelection(AccountCard card, bool selected)
    {
        // Selecting a card that is already selected returns early and leaves its flag and the
        // label untouched. Deselecting a card that is not selected still updates the flag and
        // label.
        if (selected)
        {
            if (_selectedAccounts.Contains(card)) return;
            _selectedAccounts.Add(card);
        }
        else
        {
            _selectedAccounts.Remove(card);
        }
        card.IsSelected = selected;
        IsBulkSelectionActive = _selectedAccounts.Count > 0;
        // With three cards selected, the label is formatted with the count 3.
        SelectedBulkLabel = Loc.Format("L10N_Bulk_Selected", _selectedAccounts.Count);
    }

    public void ClearBulkSelection()
    {
        // Each card's flag is cleared before the set is emptied, so no card keeps its selection
        // highlight.
        foreach (var card in _selectedAccounts) card.IsSelected = false;
        _selectedAccounts.Clear();
        IsBulkSelectionActive = false;
        SelectedBulkLabel = string.Empty;
    }

    /// <summary>Applies <paramref name="mutate"/> to every selected account, then clears the selection and reports the count.</summary>
    public async Task ApplyBulkOrganizationAsync(Func<AccountCard, Task> mutate)
    {
        if (_selectedAccounts.Count == 0) return;
        // The count is captured before ClearBulkSelection empties the set. It reports how many
        // were selected, not how many mutations succeeded.
        var applied = _selectedAccounts.Count;
        // Mutations run one at a time over a snapshot, so changes to the selection during a
        // mutation do not break the loop.
        foreach (var card in _selectedAccounts.ToList())
            await mutate(card);
        ClearBulkSelection();
        StatusMessage = Loc.Format("L10N_Main_BulkDone", applied);
    }

    public Task BulkTrustAsync(TrustLevel level) => ApplyBulkOrganizationAsync(card => SetAccountTrustAsync(card, level));

    public Task BulkColorAsync(string? hex) => ApplyBulkOrganizationAsync(card => SetAccountColorAsync(card, hex));

    public Task BulkToggleFavoriteAsync() => ApplyBulkOrganizationAsync(card => ToggleAccountFavoriteAsync(card));

    /// <summary>
    /// Deletes every selected card with no confirmation prompts.
    /// </summary>
    public Task BulkDeleteAsync() => ApplyBulkOrganizationAsync(card => DeleteAccountAsync(card, confirm: false));

    /// <summary>Expanded-card Labels editor: applies nick + note + group + tags as one save.</summary>
    public async Task SaveAccountOrganizationAsync(AccountCard card)
    {
        // The parsed tag list goes to the tag table, while its joined form is cached on the
        // account row.
        var tags = TagRules.Parse(card.TagEditorText);
        var tagCache = TagRules.Join(tags);
        var groupName = string.IsNullOrWhiteSpace(card.GroupEditorText) ? null : card.GroupEditorText.Trim();

        // Blank nickname, note, group or tags are stored as null; other values are trimmed.
        await PersistOrganizationAsync(card, account =>
        {
            account.Nickname = string.IsNullOrWhiteSpace(card.NicknameText) ? null : card.NicknameText.Trim();
            account.Notes = string.IsNullOrWhiteSpace(card.NoteText) ? null : card.NoteText.Trim();
            account.Group = groupName;
            account.Tags = string.IsNullOrWhiteSpace(tagCache) ? null : tagCache;
        });
        // The tag table is replaced only after the metadata update has been written.
        await _db.ReplaceAccountTagsAsync(card.SteamId, tags);
        card.SetTagState(tags);

        // Make sure the group exists, then show it on the card.
        if (groupName is null)
        {
            // A blank group clears the card's group, and the method ends here.
            card.SetGroupState(null);
            return;
        }
        await EnsureAccountGroupAsync(groupName);
        // The lookup is case-insensitive. If the group is not in the registry, a name-only row is
        // shown.
        var group = _groupRegistry.FirstOrDefault(g => string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase));
        card.SetGroupState(group ?? new AccountGroupRow { Name = groupName });
        RebuildVisibleAccounts();
    }

    /// <summary>Creates the group if it is not registered yet, stamps it and persists it.</summary>
    private async Task EnsureAccountGroupAsync(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        var trimmed = name.Trim();
        var existing = _groupRegistry.FirstOrDefault(g => string.Equals(g.Name, trimmed, StringComparison.OrdinalIgnoreCase));
        // A new group is appended at the end: with 4 registered groups, it gets SortOrder 4.
        var group = existing ?? new AccountGroupRow
        {
            Name = trimmed,
            SortOrder = _groupRegistry.Count,
            CreatedUtc = DateTime.UtcNow,
        };
        // Groups that already exist are stamped and upserted again as well.
        group.UpdatedUtc = DateTime.UtcNow;
        await _db.UpsertAccountGroupAsync(group);
        if (existing is null)
            _groupRegistry.Add(group);
        else
            _groupRegistry[_groupRegistry.IndexOf(existing)] = group;
    }

    /// <summary>Loads the account's row, applies <paramref name="mutate"/>, stamps <c>UpdatedAt</c>, persists and refreshes the card.</summary>
    private async Task PersistOrganizationAsync(AccountCard card, Action<Account> mutate)
    {
        // If no row exists and none can be created, the edit is silently dropped.
        var account = await GetOrCreateLocalAccountAsync(card);
        if (account is null) return;
        mutate(account);
        account.UpdatedAt = DateTime.UtcNow;
        await _db.UpdateAccountMetadataAsync(account);
        card.SetOrganizationState(account);
    }

    // ---------------- Mafile (Steam Guard) ----------------

    /// <summary>Imports a ready <c>.maFile</c> JSON for the account; it is stored encrypted.</summary>
    public async Task<bool> ImportSteamGuardAsync(AccountCard card, string maFileJson)
    {
        // Invalid JSON is rejected before any row is created.
        var parsed = SteamGuardService.ParseMaFile(maFileJson);
        if (parsed is null)
        {
            StatusMessage = Loc.Get("L10N_Main_GuardInvalid");
            return false;
        }

        var account = await GetOrCreateLocalAccountAsync(card);
        if (account is null) return false;

        // The parsed data is cached for code generation; the row stores the raw JSON in encrypted
        // form.
        _steamGuard.Cache(card.SteamId, parsed);
        account.HasSteamGuard = true;
        account.SteamGuardData = SteamGuardService.Encrypt(maFileJson);
        account.UpdatedAt = DateTime.UtcNow;
        await _db.UpdateAccountMetadataAsync(account);
        card.SetOrganizationState(account);
        card.SteamGuardAccountName = parsed.AccountName;
        // The card's code and countdown are filled in right away from the cached data.
        card.UpdateSteamGuardClock(
            _steamGuard.CurrentCode(card.SteamId, null),
            SteamGuardService.SecondsRemaining(null));
        StatusMessage = Loc.Format("L10N_Main_GuardImported", card.Name);
        // The authenticator list is rebuilt after the card is updated.
        RebuildAuthenticatorRows();
        return true;
    }

    public async Task RemoveSteamGuardAsync(AccountCard card)
    {
        var account = await GetOrCreateLocalAccountAsync(card);
        if (account is null) return;

        // Clears the cached secret and the stored data. The card is reset to no code and 0 seconds
        // remaining.
        _steamGuard.Clear(card.SteamId);
        account.HasSteamGuard = false;
        account.SteamGuardData = null;
        account.UpdatedAt = DateTime.UtcNow;
        await _db.UpdateAccountMetadataAsync(account);
        card.SetOrganizationState(account);
        card.SteamGuardAccountName = string.Empty;
        card.UpdateSteamGuardClock(null, 0);
        StatusMessage = Loc.Format("L10N_Main_GuardRemoved", card.Name);
        RebuildAuthenticatorRows();
    }
}
