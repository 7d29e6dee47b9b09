using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services.Api;
using CS2Monitor.Services.Steam;
using CS2Monitor.Services.Steam.Cs2Gc;
using CS2Monitor.Views;

namespace CS2Monitor.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private void ShowChangelog()
    {
        var window = new ChangelogWindow(UpdateVersion, UpdateChangelog);
        // The owner is the first visible window other than the dialog itself; it stays null when
        // no window is visible.
        var owner = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>()
            .FirstOrDefault(w => !ReferenceEquals(w, window) && w.Visibility == System.Windows.Visibility.Visible);
        window.Owner = owner;
        window.ShowDialog();
    }

    private static readonly TimeSpan CloudSyncInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan CommunitySyncInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan Cs2LevelPollInterval = TimeSpan.FromMinutes(5);
    private static readonly System.Windows.Media.SolidColorBrush ValidBrush =
        Freeze(System.Windows.Media.Color.FromRgb(95, 201, 140));
    private static readonly System.Windows.Media.SolidColorBrush WarningBrush =
        Freeze(System.Windows.Media.Color.FromRgb(245, 180, 90));
    private static readonly System.Windows.Media.SolidColorBrush DangerBrush =
        Freeze(System.Windows.Media.Color.FromRgb(227, 107, 107));
    private static readonly TimeSpan OpenRefreshMinimumSpacing = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan RefreshAllTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan SteamCheckSpinTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan PollFailureBackoff = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The view's clock, run every RefreshIntervalSeconds and when the window is activated. While
    /// the window is active the cards' countdowns, Steam Guard codes and counters move on; the
    /// background jobs (community profiles, CS2 levels, confirmations, trade offers) run on their
    /// own intervals either way. The opened accounts are checked on the first tick, after which
    /// their checks follow the Steam refresh period.
    /// </summary>
    public void Tick(DateTime now, bool windowActive, bool historyVisible)
    {
        var nowUtc = now.ToUniversalTime();
        if (windowActive)
        {
            var secondsLeft = SteamGuardService.SecondsRemaining();
            foreach (var card in Accounts)
            {
                card.RefreshFromBan(now);
                card.RefreshSteamClock(nowUtc);
                card.ExpireSteamCheckFlag(nowUtc, SteamCheckSpinTimeout);
                if (card.HasSteamGuard)
                    card.UpdateSteamGuardClock(_steamGuard.CurrentCode(card.SteamId), secondsLeft);
                if (historyVisible)
                    card.NotifyHistoryClock();
            }
            RefreshStats(refreshHistory: historyVisible);
            RefreshAuthenticatorClock();
        }

        if (_lastOpenRefreshUtc == DateTime.MinValue)
            _ = RefreshOpenedAccountsAsync();
        if (nowUtc - _lastCommunitySyncUtc >= CommunitySyncInterval)
        {
            _lastCommunitySyncUtc = nowUtc;
            _ = RefreshCommunityProfilesAsync();
        }
        if (nowUtc - _lastCs2LevelPollUtc >= Cs2LevelPollInterval)
        {
            _lastCs2LevelPollUtc = nowUtc;
            _ = RefreshCs2LevelsAsync(notify: false, staleOnly: true);
        }
        if (ConfirmationsPollEnabled && nowUtc - _lastConfirmationsPollUtc >= TimeSpan.FromMinutes(Math.Max(1, ConfirmationsPollMinutes)))
            _ = PollConfirmationsAsync();
        if (TradeOffersPollEnabled && nowUtc - _lastTradePollUtc >= TimeSpan.FromMinutes(Math.Max(1, TradeOffersPollMinutes)))
            _ = PollTradeOffersAsync(announce: true);
    }

    /// <summary>
    /// Sets how long a successful Steam check lasts before the account is checked again, and
    /// keeps the choice for the next start.
    /// </summary>
    public void SetSteamAutoRefresh(int seconds)
    {
        _steamAccountService.SetCheckInterval(TimeSpan.FromSeconds(seconds));
        PersistSetting(s => s.RefreshSeconds = seconds);
    }

    /// <summary>"Refresh everything" quick action: refreshes every connected account, then the CS2 levels.</summary>
    [RelayCommand]
    private async Task RefreshAllAccountsAsync()
    {
        // A second invocation while a run is active returns at once, so only one run and one
        // completion source exist at a time.
        if (IsRefreshingAll) return;
        List<Account> accounts;
        try
        {
            // A failed database read is treated as no accounts, which ends in the "nothing to
            // refresh" message rather than an exception.
            accounts = await _db.GetAccountsAsync();
        }
        catch
        {
            accounts = new List<Account>();
        }
        // Only connected accounts with a SteamID64 are refreshed; null entries are skipped.
        var rows = accounts
            .Where(a => a?.IsConnected == true && !string.IsNullOrWhiteSpace(a.SteamId64))
            .ToList();
        if (rows.Count == 0)
        {
            StatusMessage = Loc.Get("L10N_Dash_RefreshAllNothing");
            return;
        }

        _refreshAllRun = new RefreshAllRun(rows.Select(row => row.SteamId64));
        // Continuations run asynchronously so that completing this source from another thread does
        // not resume the rest of this method inline on that thread.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _refreshAllDone = done;
        IsRefreshingAll = true;
        foreach (var row in rows)
            Accounts.FirstOrDefault(a => string.Equals(a.SteamId, row.SteamId64, StringComparison.Ordinal))?.MarkSteamCheckStarted();
        // Recorded so that a refresh on opening within the minimum spacing of this run can be
        // skipped.
        _lastOpenRefreshUtc = DateTime.UtcNow;
        StatusMessage = Loc.Format("L10N_Dash_RefreshAllStarted", _refreshAllRun.Total);

        try
        {
            try
            {
                _steamAccountService.RefreshAllNow(rows);
            }
            catch (Exception ex)
            {
                // A run that could not start ends the wait at once, with the error logged.
                SteamLog.Write("RefreshAll", $"Start failed: {ex.Message}");
                done.TrySetResult(false);
            }

            ForceCs2LevelPassAsync();

            // Waits for the run to report completion or for 45 seconds, whichever comes first;
            // hitting the timeout is not an error and leads to the partial-result message.
            await Task.WhenAny(done.Task, Task.Delay(RefreshAllTimeout));
        }
        catch
        {
        }
        finally
        {
            // Counts are read before the run is cleared so the summary reflects how far it got;
            // finished below total means some accounts did not report back in time.
            var finished = _refreshAllRun?.Finished ?? 0;
            var total = _refreshAllRun?.Total ?? 0;
            _refreshAllRun = null;
            _refreshAllDone = null;
            IsRefreshingAll = false;
            if (total == 0) StatusMessage = Loc.Get("L10N_Dash_RefreshAllNothing");
            else StatusMessage = finished >= total
                ? Loc.Format("L10N_Dash_RefreshAllDone", total)
                : Loc.Format("L10N_Dash_RefreshAllPartial", finished, total);
        }
    }

    /// <summary>
    /// Page-open hook: shows the stored trade offers and the trade log, then fetches them again
    /// when the last fetch is older than the poll period.
    /// </summary>
    public async Task OpenTradeOffersPageAsync()
    {
        if (IsTradeOffersBusy) return;
        IsTradeOffersBusy = true;
        try
        {
            await ShowTradeOffersAsync(announce: false);
            if (DateTime.UtcNow - _lastTradePollUtc >= TimeSpan.FromMinutes(Math.Max(1, TradeOffersPollMinutes)))
                await PollTradeOffersAsync(announce: false);
            TradeOffersMessage = string.Empty;
        }
        catch (Exception ex)
        {
            TradeOffersMessage = ex.Message;
        }
        finally
        {
            IsTradeOffersBusy = false;
        }
    }

    /// <summary>
    /// Fetches the offers of every connected account, valued at market prices, and shows the
    /// stored list. An account whose fetch failed is left out for the back-off period.
    /// </summary>
    private async Task PollTradeOffersAsync(bool announce)
    {
        if (_tradePollRunning || Resolve<SteamTradeOffersService>() is not { } trades) return;
        _tradePollRunning = true;
        _lastTradePollUtc = DateTime.UtcNow;
        try
        {
            foreach (var card in (await SnapshotCardsAsync()).Where(c => c.IsSteamConnected))
            {
                if (_tradeSkipUntil.TryGetValue(card.SteamId, out var until) && until > DateTime.UtcNow) continue;
                var rows = await trades.RefreshAsync(card.SteamId, card.Name, EstimateOfferAsync, CancellationToken.None);
                if (rows is null) _tradeSkipUntil[card.SteamId] = DateTime.UtcNow + PollFailureBackoff;
                else _tradeSkipUntil.Remove(card.SteamId);
            }
            await ShowTradeOffersAsync(announce);
        }
        catch (Exception ex)
        {
            SteamLog.Write("Trades", $"Poll failed: {ex.Message}");
        }
        finally
        {
            _tradePollRunning = false;
        }
    }

    /// <summary>
    /// Shows the stored offers and the trade log. With <paramref name="announce"/>, received offers
    /// still open that were not seen before are toasted; the first load only learns what is there.
    /// </summary>
    private async Task ShowTradeOffersAsync(bool announce)
    {
        var offers = await _db.GetTradeOffersAsync();
        var audit = await _db.GetTradeAuditAsync();
        TradeOffers.Clear();
        foreach (var offer in offers) TradeOffers.Add(offer);
        TradeAudit.Clear();
        foreach (var entry in audit) TradeAudit.Add(entry);
        RebuildVisibleTradeOffers();
        var fresh = offers.Count(o => o.Direction == TradeOfferDirection.Received && o.State == 2 && _seenOfferIds.Add(o.OfferId));
        if (announce && _tradeBaselineSet && fresh > 0 && NotificationsEnabled)
            EnqueueToast(Loc.Get("L10N_Nav_TradeOffers"), Loc.Format("L10N_Notify_SummaryBody", fresh));
        _tradeBaselineSet = true;
    }

    /// <summary>
    /// Refills the visible offers from the stored ones: the search matches the account, the
    /// partner, the items or the message; direction index 1 keeps received offers and 2 sent ones,
    /// as the view lists them; sort index 1 puts the oldest first, anything else the newest. The
    /// badge counts the offers still active on Steam (state 2).
    /// </summary>
    private void RebuildVisibleTradeOffers()
    {
        IEnumerable<TradeOfferRow> filtered = TradeOffers;
        var search = (TradeSearchText ?? string.Empty).Trim();
        if (search.Length > 0)
        {
            filtered = filtered.Where(o => AccountSearch.Contains(o.AccountName, search)
                                           || AccountSearch.Contains(o.PartnerSteamId64, search)
                                           || AccountSearch.Contains(o.ItemSummary, search)
                                           || AccountSearch.Contains(o.Message, search));
        }
        filtered = TradeDirectionFilterIndex switch
        {
            1 => filtered.Where(o => o.Direction == TradeOfferDirection.Received),
            2 => filtered.Where(o => o.Direction == TradeOfferDirection.Sent),
            _ => filtered,
        };
        filtered = TradeSortIndex == 1
            ? filtered.OrderBy(o => o.CreatedUtc)
            : filtered.OrderByDescending(o => o.CreatedUtc);

        VisibleTradeOffers.Clear();
        foreach (var offer in filtered) VisibleTradeOffers.Add(offer);
        PendingTradeOfferCount = TradeOffers.Count(o => o.State == 2);
    }

    private async Task<(decimal? Give, decimal? Receive)> EstimateOfferAsync(SteamTradeOffer offer, CancellationToken ct)
    {
        var priceService = PriceService;
        if (priceService == null)
            return (null, null);

        // Either side can be null; no price service gives (null, null).
        var give = await PriceItemsAsync(priceService, offer.ItemsToGive, ct).ConfigureAwait(false);
        var receive = await PriceItemsAsync(priceService, offer.ItemsToReceive, ct).ConfigureAwait(false);
        return (give, receive);
    }

    /// <summary>
    /// The market value of one side of an offer, one price lookup per market name; null when none
    /// of its items has a price.
    /// </summary>
    private static async Task<decimal?> PriceItemsAsync(SteamMarketPriceService prices, IEnumerable<TradeOfferItem> items, CancellationToken ct)
    {
        decimal? total = null;
        foreach (var group in items.GroupBy(item => item.MarketHashName, StringComparer.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(group.Key)) continue;
            if (await prices.GetPriceAsync(group.Key, ct).ConfigureAwait(false) is decimal price)
                total = (total ?? 0m) + price * group.Sum(item => item.Amount);
        }
        return total;
    }
}

public sealed record CustomDurationInput(AccountCard Card, TimeSpan Duration);
