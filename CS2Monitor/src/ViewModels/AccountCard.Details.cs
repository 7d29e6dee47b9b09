/*
 * Builds the computed values behind an account card's Details view. It formats durations and ban
 * countdowns, sizes the restriction progress bar and the win/draw/loss bars for each game mode,
 * builds the competitive map tiles, picks the ban pill text and colours, and keeps an event
 * timeline. Most properties are computed on each read and have no setters, so owners must call the
 * Notify methods or the rebuild methods after the underlying state changes. Timeline events live
 * in a static per-SteamId store guarded by EventStoreGate and shared by every card.
 * RefreshDetailsEvents feeds it through Remember, which hands new rows to the installed writer
 * delegates. MergePersistedEvents loads stored rows into it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Globalization;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services.Steam;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CS2Monitor.ViewModels;

public partial class AccountCard : ObservableObject
{
    /// <summary>
    /// Human duration with an honest unit: days, then hours, then minutes.
    /// Minute floor stays at least 1 so a just-now timestamp never reads as
    /// "0 minutes".
    /// </summary>
    public static string FormatDuration(TimeSpan ts)
    {
        // Whole units are truncated, so 47 hours gives TotalDays 1.96 and reads as 1 day rather
        // than 2.
        if (ts >= TimeSpan.FromDays(1))
        {
            var days = (int)ts.TotalDays;
            return Loc.Quantity("L10N_Dur_Day", days);
        }
        if (ts >= TimeSpan.FromHours(1))
        {
            var hours = (int)ts.TotalHours;
            return Loc.Quantity("L10N_Dur_Hour", hours);
        }
        // A negative span fails both checks above and also lands here, reading as 1 minute.
        var minutes = Math.Max(1, (int)ts.TotalMinutes);
        return Loc.Quantity("L10N_Dur_Minute", minutes);
    }
    /// <summary>
    /// A zero or negative span reads as expired. Otherwise the leading unit is the largest non-zero
    /// one and later units are zero-padded, e.g. 1d 2h 3m 4s gives "1d 02h 03m 04s" and 45m 7s
    /// gives "45m 07s"; days come from TotalDays, so they are not capped.
    /// </summary>
    public static string FormatRemaining(TimeSpan ts) => ts <= TimeSpan.Zero
        ? Loc.Get(
            "L10N_Dur_Expired")
        : (int)ts.TotalDays > 0
            ? $"{(int)ts.TotalDays}d {ts.Hours:D2}h {ts.Minutes:D2}m {ts.Seconds:D2}s"
            : ts.Hours > 0
                ? $"{ts.Hours}h {ts.Minutes:D2}m {ts.Seconds:D2}s"
                : $"{ts.Minutes}m {ts.Seconds:D2}s";

    /// <summary>
    /// Freezing makes the WPF brush unmodifiable, which lets it be shared and read from threads
    /// other than the one that created it.
    /// </summary>
    private static SolidColorBrush DetailsFrozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    public SolidColorBrush HeroAccentBrush => _heroAccentBrush;
    public SolidColorBrush HeroBorderBrush => _heroBorderBrush;
    public LinearGradientBrush HeroGradientBrush => _heroGradientBrush;

    private TimeSpan RestrictionRemaining()
    {
        // Only a resolved ban end is something to count down to; a past end
        // reads as nothing left.
        if (ActiveBanEndAt is not { } end)
            return TimeSpan.Zero;
        // The end is compared with local DateTime.Now, so ActiveBanEndAt is handled as a local
        // time here.
        var remaining = end - DateTime.Now;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    // An estimated start has nothing trustworthy to divide by, so the bar
    // sits out rather than guessing a percentage.
    public bool DetailsProgressVisible => ProgressVisible && !_activeBanStartEstimated;

    /// <summary>
    /// Progress is clamped to 0..1 and used as a star weight, so 1.3 fills the whole track; when
    /// the bar is hidden the fill is 0.
    /// </summary>
    public System.Windows.GridLength ProgressFillLength =>
        new(DetailsProgressVisible ? Math.Max(0, Math.Min(1, Progress)) : 0, System.Windows.GridUnitType.Star);

    /// <summary>
    /// The remainder is 1 minus the clamped progress, so Progress 0.25 gives 0.25* fill beside
    /// 0.75* remainder; a hidden bar leaves the whole track as remainder.
    /// </summary>
    public System.Windows.GridLength ProgressRemainderLength =>
        new(DetailsProgressVisible ? Math.Max(0, 1 - Math.Max(0, Math.Min(1, Progress))) : 1, System.Windows.GridUnitType.Star);

    public string ProgressElapsedText =>
        DetailsProgressVisible ? Loc.Format("L10N_Details_ProgressElapsed", ProgressText) : string.Empty;

    /// <summary>
    /// Each part re-reads the clock through RestrictionRemaining, so the four parts come from
    /// slightly different instants. A span of 2d 5h 7m 9s gives "2", "05", "07" and "09"; the
    /// invariant culture keeps the digits Western.
    /// </summary>
    public string CooldownDaysText => ((int)RestrictionRemaining().TotalDays).ToString(CultureInfo.InvariantCulture);
    public string CooldownHoursText => RestrictionRemaining().Hours.ToString("00", CultureInfo.InvariantCulture);
    public string CooldownMinutesText => RestrictionRemaining().Minutes.ToString("00", CultureInfo.InvariantCulture);
    public string CooldownSecondsText => RestrictionRemaining().Seconds.ToString("00", CultureInfo.InvariantCulture);
    public string DaysLeftText => Loc.Format("L10N_Details_DaysLeft", CooldownDaysText);

    // The countdown is VAC-only and needs a known ban end.
    public bool HasCountdown => IsBanActive && ActiveBanEndAt.HasValue;
    /// <summary>
    /// The end date goes through Loc.Format unformatted, so how it is rendered depends on the
    /// localized template.
    /// </summary>
    public string DetailsEndText => ActiveBanEndAt is { } d ? Loc.Format("L10N_Details_Ends", d) : string.Empty;

    // The restriction start, shown only when it is not an estimate.
    public string RestrictionStartText =>
        _activeBanStart is { } s && !_activeBanStartEstimated
            ? Loc.Format("L10N_Details_Started", s)
            : Loc.Get("L10N_Details_StartUnavailable");

    // The property set driving the Details hero's restriction block.
    internal void NotifyDetailsRestrictionChanged()
    {
        // These are get-only derived properties, so the binding only refreshes when they are
        // raised here; call this after progress, the ban start or the estimate flag change. The
        // countdown texts are not included.
        OnPropertyChanged(nameof(DetailsProgressVisible));
        OnPropertyChanged(nameof(ProgressFillLength));
        OnPropertyChanged(nameof(ProgressRemainderLength));
        OnPropertyChanged(nameof(ProgressElapsedText));
        OnPropertyChanged(nameof(RestrictionStartText));
    }
    // Wins and losses parse their leading number; draws are passed through.
    private static (int w, int d, int l) SplitWdl(string? wins, int draws, string? losses) =>
        (ParseLeadingInt(wins), draws, ParseLeadingInt(losses));

    // The rate/bar computations live here once and every set in the
    // rank-table group below delegates. A game with no record has no rate,
    // and zero totals give equal star lengths instead of zero-width ones.
    private static string RateText(int w, int total) => total <= 0
        ? string.Empty
        : ((int)Math.Round(100.0 * w / total)).ToString(CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// With any games played, a present segment gets its count as weight and an absent one gets a
    /// near-zero 0.0001, so 3/0/1 draws 3*, 0.0001*, 1*. With no games at all, every segment gets 1
    /// and the bar shows three equal thirds.
    /// </summary>
    private static System.Windows.GridLength Share(int count, int total) => new(
        total > 0 && count > 0 ? Math.Max(1, count) : (total > 0 ? 0.0001 : 1), System.Windows.GridUnitType.Star);

    // The rank group's bar draws the same W/D/L counts the numeric cells show.
    public string CompWinRateText => RateText(ParseLeadingInt(SteamCompetitiveWinsText), CompTotal);
    /// <summary>
    /// Empty when there are no games, matching RateText, so an empty record shows neither a rate
    /// nor a count.
    /// </summary>
    public string CompGamesText => FormatWinRateGames(CompTotal);
    public bool CompRateVisible => CompTotal > 0;
    /// <summary>
    /// Every read re-parses the three texts, and each bar and rate property above calls this again,
    /// so they all agree with whatever text is current.
    /// </summary>
    public int CompTotal => ParseLeadingInt(SteamCompetitiveWinsText) + ParseLeadingInt(SteamCompetitiveTiesText) + ParseLeadingInt(SteamCompetitiveLossesText);
    public System.Windows.GridLength CompWinBar => Share(ParseLeadingInt(SteamCompetitiveWinsText), CompTotal);
    public System.Windows.GridLength CompDrawBar => Share(ParseLeadingInt(SteamCompetitiveTiesText), CompTotal);
    public System.Windows.GridLength CompLossBar => Share(ParseLeadingInt(SteamCompetitiveLossesText), CompTotal);

    public string WingmanWinRateText => RateText(ParseLeadingInt(SteamWingmanWinsText), WingmanTotal);
    public string WingmanGamesText => FormatWinRateGames(WingmanTotal);
    public bool WingmanRateVisible => WingmanTotal > 0;
    /// <summary>
    /// Wingman follows the competitive pattern, with its draws taken from the ties text.
    /// </summary>
    public int WingmanTotal => ParseLeadingInt(SteamWingmanWinsText) + ParseLeadingInt(SteamWingmanTiesText) + ParseLeadingInt(SteamWingmanLossesText);
    public System.Windows.GridLength WingmanWinBar => Share(ParseLeadingInt(SteamWingmanWinsText), WingmanTotal);
    public System.Windows.GridLength WingmanDrawBar => Share(ParseLeadingInt(SteamWingmanTiesText), WingmanTotal);
    public System.Windows.GridLength WingmanLossBar => Share(ParseLeadingInt(SteamWingmanLossesText), WingmanTotal);

    public string PremierWinRateText => RateText(ParseLeadingInt(SteamPremierWinsText), PremierTotal);
    public string PremierGamesText => FormatWinRateGames(PremierTotal);
    public bool PremierRateVisible => PremierTotal > 0;
    /// <summary>
    /// Premier sums its draws text where the other modes use ties.
    /// </summary>
    public int PremierTotal => ParseLeadingInt(SteamPremierWinsText) + ParseLeadingInt(SteamPremierDrawsText) + ParseLeadingInt(SteamPremierLossesText);
    public System.Windows.GridLength PremierWinBar => Share(ParseLeadingInt(SteamPremierWinsText), PremierTotal);
    public System.Windows.GridLength PremierDrawBar => Share(ParseLeadingInt(SteamPremierDrawsText), PremierTotal);
    public System.Windows.GridLength PremierLossBar => Share(ParseLeadingInt(SteamPremierLossesText), PremierTotal);

    /// <summary>
    /// A zero or negative total yields an empty string rather than "0 games".
    /// </summary>
    private static string FormatWinRateGames(int total) =>
        total <= 0
            ? string.Empty
            : Loc.Format("L10N_Details_WinRateGames", total);

    /// <summary>
    /// Detail "Last known", never a bare dash: the rank name if there is one,
    /// else the rank level, else "not available".
    /// </summary>
    private static string LastKnown(string? name, string? level) =>
        !string.IsNullOrWhiteSpace(name) && name != "—"
            ? name.Trim()
            : (!string.IsNullOrWhiteSpace(level) && level != "—" ? level.Trim() : Loc.Get("L10N_Details_NotAvailable"));

    public string CompLastKnownText => LastKnown(SteamRankNameText, SteamRankLevelText);
    public string WingmanLastKnownText => LastKnown(SteamWingmanRankText, SteamWingmanLevelText);
    /// <summary>
    /// The first non-null of the last-known rating, the current rating and the cached value is
    /// taken, and only a positive value is printed. A last-known rating of 0 therefore shows "not
    /// available" without looking at the later fallbacks.
    /// </summary>
    public string PremierLastKnownText =>
        (_lastSteamAccount?.PremierLastKnownRating
         ?? _lastSteamAccount?.PremierRating
         ?? _steamPremierRatingValue) is > 0 and { } rating
            ? rating.ToString(CultureInfo.InvariantCulture)
            : Loc.Get("L10N_Details_NotAvailable");

    public string CompStatusText => SteamCompetitiveStatusText;

    /// <summary>
    /// Raises all 21 rank-table properties, seven per mode. None of them has its own notification,
    /// so this must run after any wins, ties, draws or losses text changes.
    /// </summary>
    private void NotifyRankNumbers()
    {
        foreach (var name in new[]
        {
            nameof(CompWinRateText), nameof(CompGamesText), nameof(CompRateVisible), nameof(CompTotal), nameof(CompWinBar), nameof(CompDrawBar),
                nameof(CompLossBar),
            nameof(WingmanWinRateText), nameof(WingmanGamesText), nameof(WingmanRateVisible), nameof(WingmanTotal), nameof(WingmanWinBar), nameof(WingmanDrawBar),
                nameof(WingmanLossBar),
            nameof(PremierWinRateText), nameof(PremierGamesText), nameof(PremierRateVisible), nameof(PremierTotal), nameof(PremierWinBar), nameof(PremierDrawBar),
                nameof(PremierLossBar)
        })
        {
            OnPropertyChanged(name);
        }
    }

    // Competitive maps beyond the first four are opt-in.
    public bool CompMapsExpanded { get; private set; }
    public bool HasMoreCompMaps => CompMapTiles.Count > 4;
    /// <summary>
    /// Seven tiles collapsed gives "Show 3 more maps". The Max keeps a count of four or fewer from
    /// printing a negative number.
    /// </summary>
    public string ShowMoreMapsText => CompMapsExpanded ? "Show fewer maps" : $"Show {Math.Max(0, CompMapTiles.Count - 4)} more maps";
    public void SetCompMapsExpanded(bool expanded)
    {
        // The visible list is rebuilt before the notifications, so bindings that react to the flag
        // already see the matching tiles.
        CompMapsExpanded = expanded;
        RebuildVisibleMaps();
        OnPropertyChanged(nameof(CompMapsExpanded));
        OnPropertyChanged(nameof(ShowMoreMapsText));
    }
    private void RebuildVisibleMaps()
    {
        // Clearing and refilling keeps the same collection instance the view is bound to. With
        // four or fewer tiles, Take(4) simply yields all of them.
        CompVisibleMaps.Clear();
        foreach (var tile in CompMapTiles.Take(CompMapsExpanded ? CompMapTiles.Count : 4))
            CompVisibleMaps.Add(tile);
    }
    private void RebuildCompMaps()
    {
        // When there are no ranks, the visible list is still rebuilt and the flags are raised, so
        // tiles from a previous account or refresh do not linger.
        CompMapTiles.Clear();
        var account = _lastSteamAccount;
        var ranks = account?.CompetitiveMapRanks;
        if (ranks is not { Count: > 0 })
        {
            RebuildVisibleMaps();
            OnPropertyChanged(nameof(HasMoreCompMaps));
            OnPropertyChanged(nameof(ShowMoreMapsText));
            return;
        }
        // Highest skill group first; the current map is only marked while the
        // skill group has not expired.
        var byRank = ranks.OrderByDescending(m => m.SkillGroupId ?? 0).ToList();
        // Account is non-null here because ranks were read from it. An expired skill group marks
        // no map as current.
        var currentMap = _skillGroupExpired ? null : CurrentMapFor(account!.SkillGroup, byRank);
        foreach (var m in byRank)
        {
            // The displayed rank falls back from the resolved name to the trimmed raw skill group,
            // and then to the unranked label.
            var rank = RankNameFor(m.SkillGroup, account!.IsConnected);
            if (string.IsNullOrEmpty(rank))
                rank = string.IsNullOrWhiteSpace(m.SkillGroup) ? Loc.Get("L10N_Dash_Unranked") : m.SkillGroup!.Trim();
            // A map last played 28 days ago or more is marked as hidden.
            var hidden = m.LastMatchUtc is { } last && (DateTime.UtcNow - last).TotalDays >= CompetitiveInactivityDays;
            // A map with no LastMatchUtc is never marked hidden. The current flag relies on
            // SameMap rather than plain string equality.
            CompMapTiles.Add(new DetailsMapTile
            {
                Map = m.Map,
                Rank = rank,
                MapImage = Services.MapArtwork.For(m.Map),
                RankIcon = RankIconFor(m.SkillGroup, account!.IsConnected, out _),
                IsHidden = hidden,
                IsCurrent = currentMap is not null && SameMap(m.Map, currentMap)
            });
        }
        RebuildVisibleMaps();
        OnPropertyChanged(nameof(HasMoreCompMaps));
        OnPropertyChanged(nameof(ShowMoreMapsText));
    }

    /// <summary>
    /// Follows SteamCooldownActive alone, not the parsed VAC text the other pills use.
    /// </summary>
    public string CooldownPill =>
        SteamCooldownActive
            ? "ACTIVE"
            : "CLEAN";

    /// <summary>
    /// An active cooldown shows the end text, which is empty when no ban end is known.
    /// </summary>
    public string CooldownRowDetail =>
        SteamCooldownActive
            ? DetailsEndText
            : "No ban on record";

    // Only ban-like text earns the badge.
    private static bool SaysBanned(string? text) =>
        !string.IsNullOrWhiteSpace(text)
            && (text!.IndexOf("banned", StringComparison.OrdinalIgnoreCase) >= 0
                // A "Restricted" state leads with the state, not a ban word.
                || text.TrimStart().StartsWith("restricted", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The pill text is fixed English and is not passed through Loc like the other labels.
    /// </summary>
    private static string Pill(bool bad) =>
        bad
            ? "BANNED"
            : "CLEAN";

    /// <summary>
    /// Ban-like text is shown verbatim as the row detail; anything else, including null, gets the
    /// fixed clean line.
    /// </summary>
    private static string BanDetail(string? text) =>
        SaysBanned(text)
            ? text!
            : "No ban on record";

    public string VacPill => Pill(SaysBanned(SteamVacStateText));
    public string VacRowDetail => BanDetail(SteamVacStateText);
    public string GameBanPill => Pill(HasPublicGameBan);
    public string GameBanRowDetail => HasPublicGameBan ? SteamVacStateText! : "No ban on record";
    /// <summary>
    /// Foreground and background both test the same SaysBanned result, so text and colour cannot
    /// disagree.
    /// </summary>
    public SolidColorBrush VacPillBrush => SaysBanned(SteamVacStateText) ? PillDangerBrush : PillCleanBrush;
    public SolidColorBrush GameBanPillBrush => HasPublicGameBan ? PillDangerBrush : PillCleanBrush;
    public SolidColorBrush VacPillBackground => SaysBanned(SteamVacStateText) ? DangerSoftBrush : SuccessSoftBrush;
    public SolidColorBrush GameBanPillBackground => HasPublicGameBan ? DangerSoftBrush : SuccessSoftBrush;
    public string TradePill => Pill(SaysBanned(SteamTradeStateText));
    public string TradeRowDetail => BanDetail(SteamTradeStateText);
    public string CommunityPill => Pill(SaysBanned(SteamCommunityStateText));
    public string CommunityRowDetail => BanDetail(SteamCommunityStateText);

    /// <summary>
    /// Install once per host: persists a captured account event.
    /// </summary>
    public static Func<AccountEventEntry, Task>? EventWriter
    {
        // Reads and writes share the lock that guards the event store, so a writer swapped
        // mid-refresh is seen whole.
        get { lock (EventStoreGate) return _eventWriter; }
        set { lock (EventStoreGate) _eventWriter = value; }
    }

    /// <summary>
    /// Second sink for history-worthy events - the global events table.
    /// </summary>
    public static Func<AccountEventEntry, Task>? GlobalEventWriter
    {
        get { lock (EventStoreGate) return _globalEventWriter; }
        set { lock (EventStoreGate) _globalEventWriter = value; }
    }

    /// <summary>
    /// Empty when there is no SteamId, so the view has no partial link to offer.
    /// </summary>
    public string CsStatsUrl => string.IsNullOrWhiteSpace(SteamId) ? string.Empty : "https://csstats.gg/player/" + SteamId;
    public bool HasDetailsEvents => DetailsEvents.Count > 0;
    /// <summary>
    /// True once a row flagged as upcoming has reached its time, which tells the caller the
    /// timeline needs a refresh to reclassify it.
    /// </summary>
    public bool HasStaleUpcomingEvents(DateTime nowUtc) => DetailsEvents.Any(e => e.IsUpcoming && e.SortAtUtc <= nowUtc);

    /// <summary>
    /// Records what the card's state shows (its last Steam check, a public ban, the end of a
    /// running restriction), then rebuilds the bound timeline from the shared store, newest first.
    /// Whether an event is still ahead is worked out again against now, and the bound list is only
    /// replaced when that or the set of events changed, since the view calls this every second.
    /// </summary>
    public void RefreshDetailsEvents()
    {
        // This runs every second, but Remember rejects rows it already holds, so repeated calls do
        // not grow the store or write again.
        if (_lastSteamAccount?.LastSuccessfulCheck is { } checkedAt)
            Remember(new DetailsEventItem { Title = Services.GlobalEventRules.RoutineCheckTitle, When = FormatEventDate(checkedAt), SortAtUtc = ToUtcSortKey(checkedAt) });
        if (PublicBanCount > 0 && _publicBanCheckedAt is { } bannedAt)
            Remember(new DetailsEventItem { EventKind = "Public ban", Title = PublicBanText, When = FormatEventDate(bannedAt), SortAtUtc = ToUtcSortKey(bannedAt) });
        // The same end date is recorded as a cooldown or a restriction depending on
        // IsCooldownActive, and the choice also selects the title key.
        if (ActiveBanEndAt is { } end)
            Remember(new DetailsEventItem
            {
                EventKind = IsCooldownActive ? "Cooldown" : "Restriction",
                Title = Loc.Get(IsCooldownActive ? "L10N_Ban_Cooldown" : "L10N_Card_VacBanned"),
                Detail = EndDateText,
                When = FormatEventDate(end),
                SortAtUtc = ToUtcSortKey(end)
            });

        List<DetailsEventItem> stored;
        lock (EventStoreGate)
            stored = EventStore.TryGetValue(SteamId, out var list) ? list.ToList() : [];
        var nowUtc = DateTime.UtcNow;
        // The ToEntry and FromEntry round trip recomputes IsUpcoming and the tone against one
        // shared nowUtc, so every row is judged at the same instant.
        var items = stored.OrderByDescending(e => e.SortAtUtc).Select(e => FromEntry(ToEntry(SteamId, e), nowUtc)).ToList();
        // The signature joins each row's dedupe key and upcoming flag in display order. A new row,
        // a reordering or an event passing from upcoming to past all change it.
        var signature = string.Join("\n", items.Select(e => e.DedupeKey + "|" + e.IsUpcoming));
        if (signature == _lastDetailsEventsSignature) return;
        _lastDetailsEventsSignature = signature;
        DetailsEvents.Clear();
        foreach (var item in items) DetailsEvents.Add(item);
        // Only raised when the list was actually replaced, since an unchanged signature returns
        // early.
        OnPropertyChanged(nameof(HasDetailsEvents));
    }

    public static void MergePersistedEvents(string steamId64, IEnumerable<AccountEventEntry>? entries)
    {
        // A blank id or a null sequence leaves the store untouched.
        if (string.IsNullOrWhiteSpace(steamId64) || entries == null) return;
        lock (EventStoreGate)
        {
            var list = EventStore.GetOrAdd(steamId64, _ => new List<DetailsEventItem>());
            foreach (var entry in entries)
            {
                if (entry == null) continue;
                var item = FromEntry(entry);
                // For collapsible kinds, an incoming row is dropped if any stored row with the
                // same collapse key is as new or newer. Otherwise every row with that key is
                // removed before the insert.
                if (Services.EventTone.IsCollapsible(item.EventKind, item.Title))
                {
                    // Keep one newest row per collapsible kind so a cold read
                    // cannot resurface older rows as current.
                    var key = Services.EventTone.CollapseKey(item.EventKind, item.Title);
                    if (list.Any(existing => Services.EventTone.CollapseKey(existing.EventKind, existing.Title) == key
                                             && existing.SortAtUtc >= item.SortAtUtc))
                        continue;
                    list.RemoveAll(existing => Services.EventTone.CollapseKey(existing.EventKind, existing.Title) == key);
                }
                // Rows that are not collapsible are matched by SameEvent, so a row already in
                // memory and the same row loaded from disk are not doubled.
                if (!list.Any(existing => SameEvent(existing, item)))
                    list.Insert(0, item);
            }
            // Rows are inserted at the front in arrival order, so the list is re-sorted newest
            // first here and capped at the 50 newest, replacing the stored instance.
            EventStore[steamId64] = list.OrderByDescending(e => e.SortAtUtc).Take(50).ToList();
        }
    }

    public static void ForgetEvents(string steamId64)
    {
        if (string.IsNullOrWhiteSpace(steamId64)) return;
        // Drops the account's whole timeline from the shared store; later calls for that id start
        // from an empty list.
        lock (EventStoreGate) EventStore.TryRemove(steamId64, out _);
    }

    private static string FormatEventDate(DateTime value)
    {
        // Only UTC values are converted. Local and unspecified values are printed as they are,
        // either as "Today" with a 12-hour time or as day, abbreviated month, year and time.
        var local = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
        return local.Date == DateTime.Today ? "Today " + local.ToString("hh:mm tt", CultureInfo.InvariantCulture) : local.ToString("dd MMM yyyy, hh:mm tt", CultureInfo.InvariantCulture);
    }

    private static DateTime ToUtcSortKey(DateTime? value)
    {
        // A missing time becomes MinValue, which sorts last in the newest-first ordering.
        if (value is not { } raw)
            return DateTime.MinValue;
        // An unspecified kind is relabelled as UTC without shifting the clock value.
        return raw.Kind switch
        {
            DateTimeKind.Utc => raw,
            DateTimeKind.Local => raw.ToUniversalTime(),
            _ => DateTime.SpecifyKind(raw, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// The optional nowUtc lets a batch share one instant; without it each call reads the clock on
    /// its own.
    /// </summary>
    internal static DetailsEventItem FromEntry(AccountEventEntry entry, DateTime? nowUtc = null) => new()
    {
        Title = entry.Title ?? string.Empty,
        When = entry.WhenText ?? string.Empty,
        Detail = entry.Detail ?? string.Empty,
        IsUpcoming = Services.EventTone.IsUpcoming(entry.SortAtUtc, nowUtc ?? DateTime.UtcNow),
        SortAtUtc = entry.SortAtUtc,
        ToneKey = Services.EventTone.For(entry),
        EventKind = !string.IsNullOrWhiteSpace(entry.EventKind) ? entry.EventKind : entry.Title ?? string.Empty,
        DedupeKey = string.IsNullOrWhiteSpace(entry.DedupeKey)
            ? DedupeFor(entry.Title ?? string.Empty, entry.WhenText ?? string.Empty)
            : entry.DedupeKey
    };

    private static string DedupeFor(string title, string? when) =>
        Services.EventTone.DedupeFor(title, when);

    /// <summary>
    /// Dedupe keys decide when both rows have one. If either lacks a key, the rows match only when
    /// both title and when text are equal under ordinal comparison.
    /// </summary>
    private static bool SameEvent(DetailsEventItem left, DetailsEventItem right)
    {
        if (!string.IsNullOrWhiteSpace(left.DedupeKey) && !string.IsNullOrWhiteSpace(right.DedupeKey))
            return string.Equals(left.DedupeKey, right.DedupeKey, StringComparison.Ordinal);
        return string.Equals(left.Title, right.Title, StringComparison.Ordinal)
            && string.Equals(left.When, right.When, StringComparison.Ordinal);
    }

    /// <summary>
    /// A blank detail is stored as null. IsUpcoming and CreatedUtc are stamped from the clock at
    /// conversion time, not carried over from the item.
    /// </summary>
    private static AccountEventEntry ToEntry(string steamId64, DetailsEventItem item) => new()
    {
        AccountSteamId64 = steamId64,
        EventKind = string.IsNullOrWhiteSpace(item.EventKind) ? item.Title : item.EventKind,
        Title = item.Title ?? string.Empty,
        Detail = string.IsNullOrWhiteSpace(item.Detail) ? null : item.Detail,
        WhenText = item.When ?? string.Empty,
        SortAtUtc = item.SortAtUtc,
        IsUpcoming = Services.EventTone.IsUpcoming(item.SortAtUtc, DateTime.UtcNow),
        DedupeKey = string.IsNullOrWhiteSpace(item.DedupeKey)
            ? DedupeFor(item.Title ?? string.Empty, item.When ?? string.Empty)
            : item.DedupeKey,
        CreatedUtc = DateTime.UtcNow
    };

    /// <summary>
    /// Without a SteamId there is no store key, so the event is neither kept nor persisted.
    /// </summary>
    private void Remember(DetailsEventItem item)
    {
        var steamId = SteamId;
        if (string.IsNullOrWhiteSpace(steamId)) return;
        // Normalizes the item the same way FromEntry does, including the title fallback for the
        // kind and the derived dedupe key, so in-memory and loaded rows compare alike.
        var normalized = new DetailsEventItem
        {
            Title = item.Title ?? string.Empty,
            When = item.When ?? string.Empty,
            Detail = item.Detail ?? string.Empty,
            IsUpcoming = Services.EventTone.IsUpcoming(item.SortAtUtc, DateTime.UtcNow),
            SortAtUtc = item.SortAtUtc,
            ToneKey = Services.EventTone.For(item.EventKind, item.Title),
            EventKind = !string.IsNullOrWhiteSpace(item.EventKind) ? item.EventKind : item.Title ?? string.Empty,
            DedupeKey = string.IsNullOrWhiteSpace(item.DedupeKey)
                ? DedupeFor(item.Title ?? string.Empty, item.When ?? string.Empty)
                : item.DedupeKey
        };
        // Collapsible kinds replace their prior row only when the new one is
        // newer; everything else is skipped as a duplicate.
        AccountEventEntry? persistRecord = null;
        lock (EventStoreGate)
        {
            var list = EventStore.GetOrAdd(steamId, _ => new List<DetailsEventItem>());
            if (Services.EventTone.IsCollapsible(normalized.EventKind, normalized.Title))
            {
                var key = Services.EventTone.CollapseKey(normalized.EventKind, normalized.Title);
                var existing = list.FirstOrDefault(e => Services.EventTone.CollapseKey(e.EventKind, e.Title) == key);
                // Only the first row with the key is checked for age, but RemoveAll below clears
                // every row that shares it.
                if (existing is not null && existing.SortAtUtc >= normalized.SortAtUtc)
                    return;
                list.RemoveAll(e => Services.EventTone.CollapseKey(e.EventKind, e.Title) == key);
            }
            else if (list.Any(existing => SameEvent(existing, normalized)))
            {
                return;
            }

            list.Insert(0, normalized);
            // New rows go to the front and the cap trims the tail, keeping at most 50 rows for the
            // account.
            if (list.Count > 50)
                list.RemoveRange(50, list.Count - 50);
            EventStore[steamId] = list;
            // The entry is built inside the lock but persisted after it is released, so awaiting
            // the writers never holds EventStoreGate.
            persistRecord = ToEntry(steamId, normalized);
        }

        if (persistRecord is not null)
            _ = PersistEventAsync(persistRecord);
    }

    private static async Task PersistEventAsync(AccountEventEntry entry)
    {
        // Each sink is read once through its locked property and wrapped in its own try/catch, so
        // a failing per-account write still lets the global write run. The global sink only
        // receives entries that GlobalEventRules.IsHistoryWorthy accepts.
        var writer = EventWriter;
        if (writer is not null)
        {
            try { await writer(entry).ConfigureAwait(false); }
            catch (Exception ex) { SteamLog.Write("AccountEvents", "Persist failed for " + entry.AccountSteamId64 + ": " + ex.Message); }
        }

        var globalWriter = GlobalEventWriter;
        if (globalWriter is not null && Services.GlobalEventRules.IsHistoryWorthy(entry))
        {
            try { await globalWriter(entry).ConfigureAwait(false); }
            catch (Exception ex) { SteamLog.Write("GlobalEvents", "Persist failed for " + entry.AccountSteamId64 + ": " + ex.Message); }
        }
    }
}
