/*
 * Handles Steam trade confirmations, toast notifications, app updates, avatars and the CS2
 * game-coordinator page for the main view model. Confirmations come from SteamConfirmationsService
 * in two ways: a manual refresh or action on one card, or the periodic poll that applies the
 * auto-approve rules. Both end by rebuilding the shared inbox through
 * PublishConfirmationInboxAsync. Steam state and alert callbacks are queued onto the WPF
 * dispatcher, where they update the matching card and may queue toasts; toasts are batched by a
 * short timer and merged into one summary when many arrive together. The CS2 refresh loads a
 * session, the item table and a GC snapshot, and checks a selection generation after each await so
 * a result for an account that is no longer selected is dropped.
 */
using Microsoft.Win32;
using CS2Monitor.Services;
using CS2Monitor.Data.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using System.Runtime.InteropServices;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CS2Monitor.Contracts.Dtos;
using CS2Monitor.Controls;
using CS2Monitor.Localization;
using CS2Monitor.Services.Steam;
using CS2Monitor.Services.Steam.Cs2Gc;
using CS2Monitor.Views;
namespace CS2Monitor.ViewModels;
public partial class MainViewModel
{
    /// <summary>
    /// Passes the 64-bit Steam ID straight to the guard store with null as the second argument; the
    /// result is returned unchanged.
    /// </summary>
    public string GetCurrentSteamGuardCode(string steamId64) => _steamGuard.CurrentCode(steamId64, null);

    /// <summary>
    /// Built lazily on the first access that finds a SessionStore. While SessionStore is null this
    /// returns null and the next access tries again; once built, the service keeps the store it was
    /// created with.
    /// </summary>
    private SteamConfirmationsService? Confirmations
    {
        get
        {
            if (_confirmations != null)
            {
                return _confirmations;
            }
            var store = SessionStore;
            if (store == null)
            {
                return null;
            }
            _confirmations = new SteamConfirmationsService(store);
            return _confirmations;
        }
    }

    /// <summary>Manually refreshes the trade confirmations of this one account. The manual button does not go through the
    /// <see cref="SteamConfirmationsService.AutoTickAsync"/> state machine and guards its own concurrency with
    /// <see cref="AccountCard.IsSteamConfirmationsBusy"/>.</summary>
    public async Task RefreshSteamConfirmationsAsync(AccountCard card)
    {
        // A busy card returns silently, so a second click cannot overlap a running request; the
        // poll also skips busy cards.
        if (card.IsSteamConfirmationsBusy)
        {
            return;
        }
        var svc = Confirmations;
        var guard = _steamGuard.Get(card.SteamId);
        // Both the identity secret and the device ID are required, so without either one no
        // request is sent and the card shows the guard-missing text.
        if (svc == null || guard == null || string.IsNullOrWhiteSpace(guard.IdentitySecret) || string.IsNullOrWhiteSpace(guard.DeviceId))
        {
            card.SteamConfirmationMessage = Loc.Get("L10N_Conf_GuardMissing");
            return;
        }

        // Busy is set before the first await, and the old message is cleared so an earlier error
        // does not stay visible next to fresh results.
        card.IsSteamConfirmationsBusy = true;
        card.SteamConfirmationMessage = string.Empty;
        try
        {
            var (outcome, list) = await svc.GetListAsync(card.SteamId, guard.IdentitySecret, guard.DeviceId, CancellationToken.None);
            if (outcome == SteamConfirmationOutcome.Success)
            {
                card.SetSteamConfirmations(list);
                // An empty queue shows the empty text rather than a blank card.
                card.SteamConfirmationMessage = list.Count == 0 ? Loc.Get("L10N_Conf_Empty") : string.Empty;
                // Busy is cleared before the card snapshot is awaited below; the finally block
                // clearing it again does no harm. The inbox publish is started without being
                // awaited.
                card.IsSteamConfirmationsBusy = false;
                StatusMessage = Loc.Format("L10N_Main_ConfRefreshed", card.Name, list.Count);
                // The latest state is published even when the queue is empty
                _ = PublishConfirmationInboxAsync(await SnapshotCardsAsync(), announce: false);
            }
            else
            {
                // On failure the card's previous confirmation list is left as it was, and only the
                // message changes.
                card.SteamConfirmationMessage = DescribeConfirmationOutcome(outcome);
            }
        }
        finally
        {
            card.IsSteamConfirmationsBusy = false;
        }
    }

    /// <summary>Approves or denies one trade confirmation; on success it is taken off the card's local queue without asking Steam again.</summary>
    public async Task SteamConfirmationActAsync(AccountCard card, SteamConfirmation conf, bool allow)
    {
        if (card.IsSteamConfirmationsBusy)
        {
            return;
        }
        var svc = Confirmations;
        var guard = _steamGuard.Get(card.SteamId);
        if (svc == null || guard == null || string.IsNullOrWhiteSpace(guard.IdentitySecret) || string.IsNullOrWhiteSpace(guard.DeviceId))
        {
            card.SteamConfirmationMessage = Loc.Get("L10N_Conf_GuardMissing");
            return;
        }

        card.IsSteamConfirmationsBusy = true;
        try
        {
            // The request is identified by the confirmation's Id and Key; CancellationToken.None
            // means it cannot be cancelled from here.
            var outcome = await svc.ActAsync(card.SteamId, guard.IdentitySecret, guard.DeviceId, conf.Id, conf.Key, allow, CancellationToken.None);
            if (outcome == SteamConfirmationOutcome.Success)
            {
                // The card's list is searched by Id rather than by reference, so the right row is
                // removed even if a refresh replaced the list after the button was shown. If the
                // Id is no longer there, nothing is removed.
                var idx = -1;
                for (var i = 0; i < card.SteamConfirmations.Count; i++)
                {
                    if (card.SteamConfirmations[i].Id == conf.Id)
                    {
                        idx = i;
                        break;
                    }
                }
                if (idx >= 0)
                {
                    card.SteamConfirmations.RemoveAt(idx);
                }
                card.SteamConfirmationMessage = card.SteamConfirmations.Count == 0 ? Loc.Get("L10N_Conf_Empty") : string.Empty;
                StatusMessage = Loc.Format(allow ? "L10N_Main_ConfApproved" : "L10N_Main_ConfDenied", card.Name);
                // The inbox is refreshed without announcing, so an answered confirmation
                // disappears from the inbox without a toast.
                _ = PublishConfirmationInboxAsync(await SnapshotCardsAsync(), announce: false);
            }
            else
            {
                card.SteamConfirmationMessage = DescribeConfirmationOutcome(outcome);
            }
        }
        finally
        {
            card.IsSteamConfirmationsBusy = false;
        }
    }

    /// <summary>
    /// Page-open hook: shows the auto-approve rules and the confirmation log, refreshes the
    /// confirmations of every account with a Steam Guard file and rebuilds the inbox.
    /// </summary>
    public async Task OpenConfirmationsPageAsync()
    {
        // Reentrancy guard: opening the page again while a load runs does nothing.
        if (IsConfirmationInboxBusy) return;
        IsConfirmationInboxBusy = true;
        try
        {
            // The rule cache is replaced with a fresh database read, so the poll uses the same
            // rules the page shows.
            _rulesCache = await _db.GetAutoApproveRulesAsync();
            AutoApproveRules.Clear();
            foreach (var rule in _rulesCache) AutoApproveRules.Add(rule);
            var audit = await _db.GetConfAuditAsync();
            ConfirmationAudit.Clear();
            foreach (var entry in audit) ConfirmationAudit.Add(entry);
            // The filtered accounts are copied before the awaits, and cards are refreshed one at a
            // time. An exception from one card stops the loop and lands in the catch below, and
            // later cards are then not refreshed.
            foreach (var card in Accounts.Where(c => c.HasSteamGuard).ToList())
                await RefreshSteamConfirmationsAsync(card);
            await PublishConfirmationInboxAsync(await SnapshotCardsAsync(), announce: false);
        }
        catch (Exception ex)
        {
            // Any failure while loading the page is shown as the inbox message.
            ConfirmationInboxMessage = ex.Message;
        }
        finally
        {
            IsConfirmationInboxBusy = false;
        }
    }

    /// <summary>
    /// Stores the rule typed on the confirmations page, for every account; a blank kind or pattern
    /// matches any confirmation.
    /// </summary>
    [RelayCommand]
    private async Task AddAutoApproveRuleAsync()
    {
        // Kind and pattern are trimmed, so input made only of spaces is stored as blank.
        var rule = new AutoApproveRule
        {
            Kind = NewRuleKind.Trim(),
            Pattern = NewRulePattern.Trim(),
            Action = NewRuleDeny ? AutoApproveRule.DenyAction : AutoApproveRule.AllowAction,
        };
        await _db.AddAutoApproveRuleAsync(rule);
        AutoApproveRules.Add(rule);
        // The cache is rebuilt as a copy of the shown list, so the next poll tick already applies
        // the new rule.
        _rulesCache = [.. AutoApproveRules];
        // The inputs are cleared only after the database save returns; if the save throws, the
        // typed values stay.
        NewRuleKind = string.Empty;
        NewRulePattern = string.Empty;
    }

    /// <summary>
    /// The confirmation poll: for every account with a Steam Guard file, answers what the
    /// auto-approve rules match, logs those answers and puts what still waits in the inbox. An
    /// account whose list failed is left out for the back-off period.
    /// </summary>
    private async Task PollConfirmationsAsync()
    {
        // The flag keeps a tick from starting while the previous one still runs. Without a session
        // store the poll does nothing at all.
        if (_confirmationsPollRunning || Confirmations is not { } service) return;
        _confirmationsPollRunning = true;
        // The time is stamped at the start, so it is updated even when the poll then fails.
        _lastConfirmationsPollUtc = DateTime.UtcNow;
        try
        {
            // Rules are read from the database only while the cache is null; after that, the page
            // open and rule add keep the cache current.
            _rulesCache ??= await _db.GetAutoApproveRulesAsync();
            // Busy cards are skipped so the poll never works on a card in parallel with a manual
            // refresh or action.
            foreach (var card in (await SnapshotCardsAsync()).Where(c => c.HasSteamGuard && !c.IsSteamConfirmationsBusy))
            {
                var guard = _steamGuard.Get(card.SteamId);
                if (guard is null || string.IsNullOrWhiteSpace(guard.IdentitySecret) || string.IsNullOrWhiteSpace(guard.DeviceId)) continue;
                // Back-off: a failure at time T skips that account until T + PollFailureBackoff;
                // other accounts are still polled.
                if (_confirmationsSkipUntil.TryGetValue(card.SteamId, out var until) && until > DateTime.UtcNow) continue;
                var (outcome, pending, answered) = await service.AutoTickAsync(
                    card.SteamId, card.Name, guard.IdentitySecret, guard.DeviceId, _rulesCache, CancellationToken.None);
                if (outcome != SteamConfirmationOutcome.Success)
                {
                    _confirmationsSkipUntil[card.SteamId] = DateTime.UtcNow + PollFailureBackoff;
                    continue;
                }
                // A successful tick lifts any back-off, so the next tick polls the account again.
                _confirmationsSkipUntil.Remove(card.SteamId);
                card.SetSteamConfirmations(pending);
                // Each answer is saved before it is shown, and it is inserted at the top so the
                // newest log entry comes first.
                foreach (var entry in answered)
                {
                    await _db.AddConfAuditAsync(entry);
                    ConfirmationAudit.Insert(0, entry);
                }
            }
            // Only this poll publishes with announce set, so toasts about new confirmations come
            // from polling alone.
            await PublishConfirmationInboxAsync(await SnapshotCardsAsync(), announce: true);
        }
        catch (Exception ex)
        {
            // Errors are only logged; an exception stops the loop, so the remaining accounts wait
            // for the next tick.
            SteamLog.Write("Confirmations", $"Poll failed: {ex.Message}");
        }
        finally
        {
            _confirmationsPollRunning = false;
        }
    }

    /// <summary>
    /// Rebuilds the shared inbox from the cards' confirmations and its badge. With
    /// <paramref name="announce"/>, confirmations not seen before are toasted; the first publish
    /// only learns what is already waiting, so old confirmations are not announced at start.
    /// </summary>
    private Task PublishConfirmationInboxAsync(IReadOnlyList<AccountCard> cards, bool announce) => RunOnDispatcherAsync(() =>
    {
        // The inbox is rebuilt from scratch on the dispatcher from the cards passed in, so it
        // always mirrors their current lists.
        ConfirmationInbox.Clear();
        var fresh = 0;
        foreach (var card in cards)
        {
            foreach (var conf in card.SteamConfirmations)
            {
                ConfirmationInbox.Add(new ConfirmationRow(card.SteamId, card.Name, conf.TypeName, conf.Detail));
                // The seen key joins the Steam ID and the confirmation Id, so the same Id on two
                // accounts counts twice. The set's Add returns true only the first time, and
                // nothing here ever removes keys.
                if (_seenConfirmationIds.Add(card.SteamId + "/" + conf.Id)) fresh++;
            }
        }
        PendingConfirmationCount = ConfirmationInbox.Count;
        ConfirmationInboxMessage = ConfirmationInbox.Count == 0 ? Loc.Get("L10N_Conf_Empty") : string.Empty;
        // Example: three confirmations wait at start. The first publish counts fresh = 3, but the
        // baseline is not set yet, so there is no toast. A later poll finding one new confirmation
        // gives fresh = 1 and a toast. Confirmations first seen by a non-announcing publish, such
        // as a manual refresh, are marked seen and are never toasted.
        if (announce && _confirmationBaselineSet && fresh > 0 && NotificationsEnabled)
            EnqueueToast(Loc.Get("L10N_Conf_Inbox"), Loc.Format("L10N_Notify_SummaryBody", fresh));
        // The baseline is set after the first publish whether or not it announced.
        _confirmationBaselineSet = true;
    });

    /// <summary>
    /// Outcomes not listed here, Success among them, give an empty message.
    /// </summary>
    private static string DescribeConfirmationOutcome(SteamConfirmationOutcome outcome) => outcome switch
    {
        SteamConfirmationOutcome.NoSession => Loc.Get("L10N_Conf_NoSession"),
        SteamConfirmationOutcome.SessionUnusable => Loc.Get("L10N_Conf_SessionUnusable"),
        SteamConfirmationOutcome.GuardMissing => Loc.Get("L10N_Conf_GuardMissing"),
        SteamConfirmationOutcome.SteamRejected => Loc.Get("L10N_Conf_Rejected"),
        SteamConfirmationOutcome.BadResponse => Loc.Get("L10N_Conf_BadResponse"),
        SteamConfirmationOutcome.NetworkError => Loc.Get("L10N_Conf_Network"),
        _ => string.Empty,
    };

    /// <summary>
    /// Steam state callbacks can arrive on any thread, so all card and list updates are queued onto
    /// the UI dispatcher.
    /// </summary>
    private void OnSteamStateChanged(Account account, SteamCheckOutcome? outcome)
    {
        // With no application dispatcher, the update is dropped.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }
        _ = dispatcher.InvokeAsync(() =>
        {
            // Disposal can happen between queuing and running, so it is checked inside the queued
            // work.
            if (_disposed)
            {
                return;
            }
            // The card is found by an ordinal match on the 64-bit Steam ID; an account without a
            // card still counts toward the refresh-all progress below.
            var card = Accounts.FirstOrDefault(a => string.Equals(a.SteamId, account.SteamId64, StringComparison.Ordinal));
            if (card != null)
            {
                card.ClearSteamCheckRunning();
                // Connection and Prime state are read before ApplySteamState replaces them with new
                // state, so only a real change rebuilds the CS2 list or reloads the scoreboard.
                var wasSteamConnected = card.IsSteamConnected;
                var wasCs2Prime = card.SteamPrimeActive;
                card.ApplySteamState(account, DateTime.UtcNow);
                // The CS2 account list holds only Prime cards, so it is rebuilt when the Prime
                // flag changes.
                if (wasCs2Prime != card.SteamPrimeActive)
                {
                    RebuildCs2Accounts();
                }

                // The scoreboard loads whenever the card was not connected before this update,
                // including when it is still not connected afterwards.
                if (!wasSteamConnected)
                {
                    LoadDashboardScoreboard(card);
                }
                ApplyCs2LevelDiagnostics(card);

                RefreshSteamStatus();
                // A null outcome means a state change with no check result, so the last-check time
                // and the status text are left alone.
                if (outcome != null)
                {
                    // NoRankedData counts as a finished check, just like Success.
                    if (outcome.Status is SteamCheckStatus.Success or SteamCheckStatus.NoRankedData)
                    {
                        LastCheckCompletedUtc = DateTime.UtcNow;
                    }

                    StatusMessage = outcome.Status is SteamCheckStatus.Success or SteamCheckStatus.NoRankedData
                        ? Loc.Format("L10N_Main_SteamCheckDone", card.Name)
                        : Loc.Format("L10N_Main_SteamCheckStatus", card.Name, outcome.Error ?? outcome.Status.ToString());

                    EnsureCommunityProfileAsync(card);
                }

                RefreshStats(refreshHistory: true);
                RebuildHistoryAccounts();
            }

            // Refresh-all progress is reported only when Complete returns true for this account.
            // Example: Finished 3 of Total 5 shows progress; when the last one makes IsComplete
            // true, the awaiting task is completed instead.
            if (IsRefreshingAll)
            {
                var run = _refreshAllRun;
                if (run != null && run.Complete(account.SteamId64))
                {
                    if (run.IsComplete)
                    {
                        _refreshAllDone?.TrySetResult(true);
                    }
                    else
                    {
                        StatusMessage = Loc.Format("L10N_Dash_RefreshAllProgress", run.Finished, run.Total);
                    }
                }
            }
        });
    }
    private void OnSteamAlertsChanged(Account account, SteamAlertFlags flags)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }
        _ = dispatcher.InvokeAsync(() =>
        {
            // Nothing is shown when notifications are off or no flag is set.
            if (_disposed || !NotificationsEnabled || flags == SteamAlertFlags.None)
            {
                return;
            }
            string title;
            string body;
            // When both flags are set, the cooldown alert wins, but only if cooldown notices are
            // on and an expiry is known. Otherwise the code falls through to the login check, and
            // other flags alone produce nothing.
            if (flags.HasFlag(SteamAlertFlags.CooldownChanged) && NotifyOnCooldownStarted
                && account.CooldownExpirationUtc is { } cd)
            {
                title = Loc.Get("L10N_Notify_CooldownTitle");
                // The expiry is turned to local time and formatted with the current culture's
                // month names.
                body = Loc.Format("L10N_Notify_CooldownBody", account.Name, cd.ToLocalTime().ToString("d MMM yyyy HH:mm"));
            }
            else if (flags.HasFlag(SteamAlertFlags.LoginExpired))
            {
                title = Loc.Get("L10N_Notify_LoginExpiredTitle");
                body = Loc.Format("L10N_Notify_LoginExpiredBody", account.Name);
            }
            else
            {
                return;
            }
            EnqueueToast(title, body);
        });
    }
    /// <summary>
    /// Toasts are collected and shown in batches. The first toast arms a 400 ms timer, and
    /// everything queued before it fires is flushed together.
    /// </summary>
    private void EnqueueToast(string title, string body)
    {
        if (_disposed || !ToastSurfaceEnabled)
        {
            return;
        }
        _pendingToasts.Add((title, body));
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            // With no dispatcher the timer cannot run, so the toast is flushed at once.
            FlushToasts();
            return;
        }
        // A timer that is already armed will flush this toast too, so nothing more is needed.
        if (_toastFlushTimer != null)
        {
            return;
        }
        // The timer runs on the UI dispatcher at Background priority, so the flush happens on the
        // UI thread.
        _toastFlushTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(400), DispatcherPriority.Background, (_, _) => FlushToasts(), dispatcher);
        _toastFlushTimer.Start();
    }
    private void FlushToasts()
    {
        // The timer is stopped and dropped first, so the next enqueue arms a new one.
        _toastFlushTimer?.Stop();
        _toastFlushTimer = null;
        if (_pendingToasts.Count == 0)
        {
            return;
        }

        // The threshold is at least 2. With NotifyCoalesceThreshold set to 3, three pending toasts
        // become one summary reading 3, while two pending toasts are shown one by one; a setting
        // of 0 or 1 acts as 2.
        if (_pendingToasts.Count >= Math.Max(2, NotifyCoalesceThreshold))
        {
            var n = _pendingToasts.Count;
            _pendingToasts.Clear();
            // With no ShowBalloon handler, pending toasts are discarded.
            ShowBalloon?.Invoke(Loc.Get("L10N_Notify_SummaryTitle"), Loc.Format("L10N_Notify_SummaryBody", n));
            return;
        }

        foreach (var (toastTitle, toastBody) in _pendingToasts)
        {
            ShowBalloon?.Invoke(toastTitle, toastBody);
        }
        _pendingToasts.Clear();
    }

    /// <summary>Checks for an update. Returns true when an update is available; false when there is none or the check fails.</summary>
    /// <param name="force">When true, the update is announced again even if this version was already announced.</param>
    /// <param name="autoApplyMandatory">A mandatory update that is found is applied automatically.</param>
    public async Task<bool> CheckForUpdateAsync(bool force = false, bool autoApplyMandatory = false)
    {
        // Any exception during the check, including a failed automatic apply, makes the method
        // return false.
        try
        {
            var updater = (UpdaterService)AppHost.GetService(typeof(UpdaterService))!;
            // ConfigureAwait(false) means the code after this await may continue on a thread-pool
            // thread.
            var manifest = await updater.CheckAsync().ConfigureAwait(false);
            if (!manifest.UpdateAvailable || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
            {
                // When no update is offered, a non-mandatory banner is cleared, but a mandatory
                // one stays.
                if (HasPendingUpdate && !UpdateIsMandatory)
                {
                    DismissUpdate();
                }
                return false;
            }

            // The same version, compared without regard to case, is not announced again unless
            // forced; it still returns true because an update exists.
            if (!force && string.Equals(_lastNotifiedVersion, manifest.LatestVersion, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            _lastNotifiedVersion = manifest.LatestVersion;
            _pendingManifest = manifest;
            UpdateVersion = manifest.LatestVersion;
            UpdateChangelog = manifest.Changelog ?? string.Empty;
            UpdateReleaseDate = manifest.ReleaseDate ?? string.Empty;
            UpdateOptionalMessage = manifest.OptionalMessage ?? string.Empty;
            UpdateIsMandatory = manifest.IsMandatory;
            UpdateError = string.Empty;
            HasPendingUpdate = true;

            // An automatic apply happens only when the caller asks for it and the manifest is
            // mandatory.
            if (autoApplyMandatory && manifest.IsMandatory)
            {
                await ApplyUpdateAsync().ConfigureAwait(false);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    [RelayCommand]
    public async Task ApplyUpdateAsync()
    {
        // Without a pending manifest, or while an apply is running, the command does nothing.
        if (_pendingManifest is null || UpdateIsApplying)
        {
            return;
        }

        UpdateIsApplying = true;
        UpdateError = string.Empty;
        try
        {
            var updater = (UpdaterService)AppHost.GetService(typeof(UpdaterService))!;
            // ApplyUpdate is synchronous, so it runs on the thread pool to keep the UI responsive.
            await Task.Run(() => updater.ApplyUpdate(_pendingManifest));
            // Shutdown is called only after ApplyUpdate finishes; on failure the app stays
            // open, shows the error, and applying can be tried again.
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
        catch (Exception ex)
        {
            // The applying flag is reset only on failure, so the button can be used again; on
            // success the app shuts down.
            UpdateError = "Update failed: " + ex.Message;
            UpdateIsApplying = false;
        }
    }

    [RelayCommand]
    public void DismissUpdate()
    {
        // A mandatory update cannot be dismissed, so the banner and the manifest stay.
        if (UpdateIsMandatory)
        {
            return;
        }
        HasPendingUpdate = false;
        _pendingManifest = null;
    }

    [RelayCommand]
    public void ViewChangelog()
    {
        // Without a pending manifest there is no changelog to show.
        if (_pendingManifest is null)
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }
        // The changelog window is shown synchronously on the UI thread.
        dispatcher.Invoke(ShowChangelog);
    }

    /// <summary>
    /// Loads the community avatar into <see cref="AccountCard.Avatar"/>.
    /// </summary>
    private async Task LoadAvatarAsync(AccountCard card)
    {
        if (string.IsNullOrWhiteSpace(card.AvatarUrl))
        {
            return;
        }
        var avatar = await LoadAvatarBitmapAsync(card.AvatarUrl);
        // When loading fails, the card keeps its previous avatar.
        if (avatar != null)
        {
            card.Avatar = avatar;
        }
    }

    private async Task<System.Windows.Media.Imaging.BitmapImage?> LoadAvatarBitmapAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }
        try
        {
            // When the cache is not registered, or when it throws, the result is null; errors are
            // swallowed on purpose so avatars stay optional.
            if (AppHost.GetService(typeof(AvatarCache)) is AvatarCache avatarCache)
            {
                return await avatarCache.GetAsync(url);
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Resolved again on each access rather than cached.
    /// </summary>
    private Cs2GcClient? Client =>
        this.Resolve<Cs2GcClient>();

    private SteamSessionStore? Sessions => this.Resolve<SteamSessionStore>();

    /// <summary>CM session: the local importer's repaired session when there is an importer; read from the session store when there is no importer or it has no session.</summary>
    private SteamSession? LoadCmSession(string steamId64)
    {
        // The importer's repaired session is preferred; the session store is used when there is no
        // importer or it returns null.
        var importer = this.Resolve<SteamLocalSessionImporter>();
        return importer?.LoadRepaired(steamId64) ?? Sessions?.TryLoad(steamId64);
    }

    /// <summary>Whether the weekly drop page is shown: only when both the GC toggle and the display option are on.</summary>
    public bool WeeklyDropPageVisible => GcShowWeeklyDrop && DisplayOptions.ShowWeeklyDrop;

    /// <summary>Restores the weekly drop, weekly mission, storage unit and inventory toggles from _settings.</summary>
    private void ApplyPersistedGcSettings()
    {
        // Called to push the saved GC page toggles and the auto-mark option back into the bound
        // properties.
        GcShowWeeklyDrop = _settings.Current.GcShowWeeklyDrop;
        GcShowWeeklyMission = _settings.Current.GcShowWeeklyMission;
        GcShowStorageUnits = _settings.Current.GcShowStorageUnits;
        GcShowInventory = _settings.Current.GcShowInventory;
        AutoMarkDropClaimed = _settings.Current.AutoMarkDropClaimed;
    }

    public bool HasSelectedCs2Account => SelectedCs2Account != null;

    /// <summary>Shown only when there really are reward items.</summary>
    public bool Cs2HasRewardItems => Cs2RewardItems.Count > 0;

    public bool Cs2HasInventory => Cs2Inventory.Count > 0;

    public bool Cs2HasStorageUnits => Cs2StorageUnits.Count > 0;

    /// <summary>The CS2 page's account list holds only the accounts whose Prime is currently active.</summary>
    private void RebuildCs2Accounts()
    {
        // The selected ID is saved first so the same account can be selected again after the list
        // is reshaped.
        var selectedId = SelectedCs2Account?.SteamId;
        var prime = Accounts.Where(card => card.SteamPrimeActive).ToArray();
        // The list already matches under AccountCard's default equality, so nothing is changed or
        // reselected.
        if (Cs2Accounts.SequenceEqual(prime))
        {
            return;
        }

        // Removal runs from the end so the indexes not yet visited stay valid.
        for (var i = Cs2Accounts.Count - 1; i >= 0; i--)
        {
            if (!prime.Contains(Cs2Accounts[i]))
            {
                Cs2Accounts.RemoveAt(i);
            }
        }
        // The list is updated in place so bound views keep the same collection. Example: current
        // [B, A], Prime [A, B, C]. At i=0, A is moved from 1 to 0; at i=1, B is already in place;
        // at i=2, C is inserted, giving [A, B, C].
        for (var i = 0; i < prime.Length; i++)
        {
            var existing = Cs2Accounts.IndexOf(prime[i]);
            if (existing < 0)
            {
                Cs2Accounts.Insert(i, prime[i]);
            }
            else if (existing != i)
            {
                Cs2Accounts.Move(existing, i);
            }
        }
        var keep = Cs2Accounts.FirstOrDefault(c => c.SteamId == selectedId);
        // The previous account stays selected if it is still Prime; otherwise the first one is
        // selected, or null when the list is empty.
        SelectedCs2Account = keep ?? Cs2Accounts.FirstOrDefault();
    }

    /// <summary>On opening the page, restores the last successful read without a prompt where it can; this is not live data.</summary>
    public void OpenCs2Page()
    {
        RebuildCs2Accounts();
        var card = SelectedCs2Account;
        // The cached snapshot is reused only when it was loaded for the account that is now
        // selected.
        if (card != null
            && string.Equals(_cs2GcLoadedSteamId, card.SteamId, StringComparison.Ordinal)
            && _cs2GcSnapshot is { } cached)
        {
            ApplySnapshot(cached);
            Cs2Status = string.Empty;
            return;
        }
        // An existing status, such as an earlier error, is kept and the display is not cleared;
        // only a blank status gets a prompt.
        if (string.IsNullOrEmpty(Cs2Status))
        {
            ClearDisplay();
            Cs2Status = Loc.Get(SelectedCs2Account == null
                ? "L10N_Cs2_NoPrimeAccount"
                : "L10N_Cs2_RefreshPrompt");
        }
    }

    public async Task LoadSelectedCs2InventoryAsync(AccountCard card)
    {
        // The generation is read before waiting, so a selection change during the wait cancels the
        // automatic load below.
        var generation = Volatile.Read(ref _cs2GcSelectionGeneration);
        var running = RefreshCs2GcCommand.ExecutionTask;
        // A refresh that is already running is awaited instead of starting a second one.
        if (running is { IsCompleted: false })
        {
            await running;
        }
        // The refresh runs only for the same account and when no snapshot is loaded yet, so a
        // snapshot that was just fetched is not fetched again.
        if (IsCs2SelectionStillCurrent(generation, card.SteamId) && !IsCs2Busy && !Cs2HasSnapshot)
        {
            await RefreshCs2GcCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Both the generation and the selected ID must match; a null selected ID never equals the
    /// expected ID.
    /// </summary>
    internal static bool Cs2SelectionStillCurrent(
        int generation,
        int currentGeneration,
        string? selectedId,
        string expectedId)
        => generation == currentGeneration
           && string.Equals(selectedId, expectedId, StringComparison.Ordinal);

    /// <summary>
    /// The current generation is read with Volatile.Read so the latest value written is seen.
    /// </summary>
    private bool IsCs2SelectionStillCurrent(int generation, string steamId)
        => Cs2SelectionStillCurrent(
            generation,
            Volatile.Read(ref _cs2GcSelectionGeneration),
            SelectedCs2Account?.SteamId,
            steamId);

    [RelayCommand]
    private async Task RefreshCs2GcAsync()
    {
        var card = SelectedCs2Account;
        if (card is null)
        {
            Cs2Status = Loc.Get("L10N_Cs2_SelectAccount");
            return;
        }
        // The generation is captured before any await. After each await it is compared again, and
        // if the selection moved on, the run stops without touching the display.
        var generation = Volatile.Read(ref _cs2GcSelectionGeneration);
        var client = Client;
        if (client is null)
        {
            Cs2Status = Loc.Get("L10N_Cs2_Unavailable");
            return;
        }

        // Both flags are set before the first await; Busy is always cleared at the end, but
        // Loading only for a run that is still current.
        IsCs2Busy = true;
        IsCs2InventoryLoading = true;
        Cs2Status = string.Empty;
        var importer = this.Resolve<SteamLocalSessionImporter>();
        var sessionStore = Sessions;
        try
        {
            // The session is loaded on the thread pool in the same order as LoadCmSession: the
            // importer's repaired session first, then the store.
            var session = await Task.Run(() => importer?.LoadRepaired(card.SteamId) ?? sessionStore?.TryLoad(card.SteamId));
            if (!IsCs2SelectionStillCurrent(generation, card.SteamId))
            {
                return;
            }
            // Fetching needs a refresh token and an account name.
            if (session is null || !session.HasRefreshToken || string.IsNullOrWhiteSpace(session.AccountName))
            {
                Cs2Status = Loc.Get("L10N_Cs2_NoSession");
                return;
            }

            // On first use, the item table is loaded for the default version first
            if (_cs2GcSchema is null)
            {
                var warmSchema = await Task.Run(() =>
                    Cs2ItemSchema.LoadAsync(
                        0u,
                        http: null, CancellationToken.None));
                if (!IsCs2SelectionStillCurrent(generation, card.SteamId))
                {
                    return;
                }
                // A table that failed to load is not kept, so it is tried again on the next
                // refresh; this fetch goes on with a null table.
                if (warmSchema.Loaded)
                {
                    _cs2GcSchema = warmSchema;
                }
            }
            var schema = _cs2GcSchema;
            // The first fetch uses whatever table is loaded, possibly none.
            var result = await Task.Run(() => client.FetchSnapshotAsync(card.SteamId, session.AccountName, session.RefreshToken, schema, CancellationToken.None));
            if (!IsCs2SelectionStillCurrent(generation, card.SteamId))
            {
                return;
            }
            if (!result.Ok || result.Snapshot is null)
            {
                // The GC's own error text is shown when there is one.
                Cs2Status = result.Error ?? Loc.Get("L10N_Cs2_Failed");
                return;
            }

            // The GC reports an item table version other than the current one → reload the table for the new version and fetch once more
            if (result.SchemaVersion != 0
                && (_cs2GcSchema is null || _cs2GcSchema.SchemaVersion != result.SchemaVersion))
            {
                // The new table is stored even if it did not load, so later refreshes compare
                // against this version.
                var fresh = await Task.Run(() =>
                    Cs2ItemSchema.LoadAsync(result.SchemaVersion, client.Http, CancellationToken.None, result.ItemsGameUrl));
                _cs2GcSchema = fresh;
                if (!IsCs2SelectionStillCurrent(generation, card.SteamId))
                {
                    return;
                }
                var updated = await Task.Run(() => client.FetchSnapshotAsync(card.SteamId, session.AccountName, session.RefreshToken, fresh, CancellationToken.None));
                if (!IsCs2SelectionStillCurrent(generation, card.SteamId))
                {
                    return;
                }
                // If the second fetch fails, the first result is kept instead of showing an error.
                if (updated.Ok && updated.Snapshot is not null)
                {
                    result = updated;
                }
            }

            if (!IsCs2SelectionStillCurrent(generation, card.SteamId))
            {
                return;
            }
            // The loaded account and snapshot are recorded so OpenCs2Page can restore them without
            // fetching again.
            _cs2GcLoadedSteamId = card.SteamId;
            _cs2GcSnapshot = result.Snapshot;
            // A null inventory becomes an empty array.
            _cs2GcInventory = result.Inventory ?? Array.Empty<Cs2EconItemData>();
            // The icon map is cleared before LoadCs2IconsAsync fills it for this account, so icons
            // from another account never leak in.
            _cs2IconByAssetId.Clear();
            ApplySnapshot(result.Snapshot);
            await LoadCs2IconsAsync(card.SteamId, generation);
            if (!IsCs2SelectionStillCurrent(generation, card.SteamId))
            {
                return;
            }
            // Rows without an image get the icon fetched by asset id
            foreach (var row in Cs2Inventory.Concat(Cs2RewardItems).Concat(Cs2StorageUnits))
            {
                // Only rows that still have no image are filled, looked up by their Id in the icon
                // map.
                if (string.IsNullOrEmpty(row.ImageUrl) && _cs2IconByAssetId.TryGetValue(row.Id, out var url))
                {
                    row.ImageUrl = url;
                }
            }
            var persisted = await _db.GetAccountBySteamIdAsync(card.SteamId);
            if (!IsCs2SelectionStillCurrent(generation, card.SteamId))
            {
                return;
            }
            // The stored account row is passed along so the weekly drop can be marked as claimed
            // from the fresh snapshot.
            MaybeAutoMarkClaimed(result.Snapshot, persisted);
        }
        catch (Exception ex)
        {
            // An error is shown only if the failed run still belongs to the selected account.
            if (IsCs2SelectionStillCurrent(generation, card.SteamId))
            {
                Cs2Status = Loc.Format("L10N_Cs2_FailedDetail", ex.Message);
            }
        }
        finally
        {
            // A newer run for another selection owns the loading flag, so only a current run
            // clears it.
            if (IsCs2SelectionStillCurrent(generation, card.SteamId))
            {
                IsCs2InventoryLoading = false;
            }
            IsCs2Busy = false;
        }
    }
}
