#nullable disable
using System.Collections.ObjectModel;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services.Steam;
using System;
using System.Collections.Specialized;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using System.Windows.Resources;

namespace CS2Monitor.ViewModels;

public partial class AccountCard : ObservableObject
{
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _vacLevel = "None";
    [ObservableProperty] private string _timeRemaining = Loc.Get("L10N_Dash_NoActiveBan");
    [ObservableProperty] private SolidColorBrush _banBannerBrush = DangerBrush;
    [ObservableProperty] private string _cooldownEndText = string.Empty;
    [ObservableProperty] private string _statusGlyph = "\uE73E";
    [ObservableProperty] private string _statsNote = string.Empty;
    [ObservableProperty] private string _statsSourceLabel = Loc.Get("L10N_Card_ViaLeetify");
    [ObservableProperty] private string _premierEloText = "—";
    [ObservableProperty] private string _premierTierName = string.Empty;
    [ObservableProperty] private SolidColorBrush _premierTierBrush = MutedBrush;
    [ObservableProperty] private SolidColorBrush _premierTierSoftBrush = MutedSoftBrush;
    [ObservableProperty] private string _winRateText = "—";
    [ObservableProperty] private string _matchesText = "—";
    [ObservableProperty] private string _kdText = "—";
    [ObservableProperty] private string _reactionText = "—";
    [ObservableProperty] private string _leetifyText = "—";
    [ObservableProperty] private string _aimText = "—";
    [ObservableProperty] private string _positioningText = "—";
    [ObservableProperty] private string _utilityText = "—";
    [ObservableProperty] private string _clutchText = "—";
    [ObservableProperty] private string _openingText = "—";
    public ObservableCollection<RecentMatchLine> RecentMatches { get; } = new();
    [ObservableProperty] private string _dashboardLastMatchText = Loc.Get("L10N_Dash_NoMatchSummary");
    [ObservableProperty] private string _steamStatusText = Loc.Get("L10N_Card_NotConnected");
    [ObservableProperty] private SolidColorBrush _steamStatusBrush = MutedBrush;
    [ObservableProperty] private SolidColorBrush _steamStatusSoftBrush = MutedSoftBrush;
    [ObservableProperty] private string _steamConnectButtonText = Loc.Get("L10N_Card_ConnectSteam");
    [ObservableProperty] private string _steamLoginShortText = "Login";
    [ObservableProperty] private string _steamPremierRatingText = "—";
    [ObservableProperty] private SolidColorBrush _steamPremierTierSoftBrush = MutedSoftBrush;
    [ObservableProperty] private string _steamPremierWatermarkText = string.Empty;
    [ObservableProperty] private string _dashboardPremierWatermarkText = string.Empty;
    [ObservableProperty] private string _steamPremierCaptionText = Loc.Get("L10N_Detail_PremierRating");
    [ObservableProperty] private string _steamPremierStatusText = string.Empty;
    [ObservableProperty] private Brush _steamPremierStatusBrush = MutedBrush;
    [ObservableProperty] private string _steamWingmanStatusText = string.Empty;
    [ObservableProperty] private Brush _steamWingmanStatusBrush = MutedBrush;
    [ObservableProperty] private string _steamCompetitiveStatusText = string.Empty;
    [ObservableProperty] private Brush _steamCompetitiveStatusBrush = MutedBrush;
    [ObservableProperty] private string _steamProfileUnavailableText = string.Empty;
    [ObservableProperty] private string _steamAccountNameText = "—";
    [ObservableProperty] private string _steamLoginName = string.Empty;
    [ObservableProperty] private string _steamCountryText = string.Empty;
    [ObservableProperty] private string _steamCountryDisplayText = "—";
    [ObservableProperty] private string _steamOnlineText = "—";
    [ObservableProperty] private string _steamLevelText = "—";
    public CardDisplayOptions DisplayOptions { get; set; } = new();
    public string GroupNameText { get; private set; } = string.Empty;
    [ObservableProperty] private SolidColorBrush _steamPrimeBrush = MutedBrush;
    private string _personaNameSeed = string.Empty;

    [ObservableProperty] private string _favoriteGlyph = FavoriteOffGlyph;
    public ObservableCollection<SteamConfirmation> SteamConfirmations { get; } = new();
    private SolidColorBrush _heroAccentBrush = DetailsFrozen(Color.FromRgb(0x22, 0xD3, 0x7A));
    private SolidColorBrush _heroBorderBrush = DetailsFrozen(Color.FromArgb(0xA6, 0x22, 0xD3, 0x7A));
    public ObservableCollection<DetailsMapTile> CompMapTiles { get; } = new();
    public ObservableCollection<DetailsMapTile> CompVisibleMaps { get; } = new();
    public ObservableCollection<DetailsEventItem> DetailsEvents { get; } = new();

    // ── Constructor ──────────────────────────────────────────

    public AccountCard()
    {
        // Listens for changes to the collection and refreshes the derived properties that depend on it.
        BanHistory = new ObservableCollection<BanHistoryEntry>();
        // Ban history drives HasHistory, BanCount, HasBanInfo and the last-ban texts, so every
        // add, remove or reset must recompute them; without this handler the card would keep stale
        // values after the history is edited.
        BanHistory.CollectionChanged += OnBanHistoryChanged;
        // HasRecentMatches is kept in step with the collection here rather than computed on read,
        // so bindings see it change when matches are added or cleared.
        RecentMatches.CollectionChanged += (_, _) => HasRecentMatches = RecentMatches.Count > 0;
    }

    private void OnBanHistoryChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasHistory));
        RefreshLastBanText();
    }

    /// <summary>
    /// Picks the most recent ban from the history, then lets a still-running cooldown or active ban
    /// override it when it started later, and publishes the result as LastBanStart and
    /// LastBanEnd.
    /// </summary>
    private void RefreshLastBanText()
    {
        DateTime? newestStart = null;
        DateTime? newestEnd = null;
        bool estimated = false;

        foreach (var entry in BanHistory)
        {
            // Entries with no start time cannot be ordered and are ignored; an entry with a start
            // but no end still counts, with an open end.
            if (entry.StartAt == default) continue;
            // The comparison keeps the larger value, so this holds the newest start seen so far.
            if (newestStart == null || entry.StartAt > newestStart)
            {
                newestStart = entry.StartAt;
                // The end is taken from the same entry as the start, so the start and end pair
                // always describe one ban.
                newestEnd = entry.EndAt == default ? null : entry.EndAt;
            }
        }

        // If CooldownEnd is still live (the most recent ban is still in cooldown), prefer it to fill in or
        // confirm the data.
        if (BanEndAt is { } cooldownEnd && cooldownEnd.ToUniversalTime() > DateTime.UtcNow)
        {
            // Without a known start, the start is assumed to be seven days before the cooldown
            // end. For example, an end of 10 March 12:00 gives a start of 3 March 12:00.
            var start = BanStartAt ?? cooldownEnd.AddDays(-7);
            // A live cooldown wins only when it starts later than the newest history entry, so an
            // older history entry never displaces it and a newer one is kept.
            if (newestStart == null || start > newestStart)
            {
                newestStart = start;
                newestEnd = cooldownEnd;
                // A start guessed from the end is an estimate.
                estimated = BanStartAt is null;
            }
        }
        else if (ActiveBanEndAt is { } banEnd && banEnd.ToUniversalTime() > DateTime.UtcNow)
        {
            // This branch runs only when there is no live cooldown, and it is used only when the
            // active-ban start is known; otherwise the history result stands.
            if (_activeBanStart is { } banStart && (newestStart == null || banStart > newestStart))
            {
                newestStart = banStart;
                newestEnd = banEnd;
                // History entries never mark the result as estimated; a cooldown does only when
                // its start was guessed.
                estimated = _activeBanStartEstimated;
            }
        }

        LastBanStart = newestStart;
        LastBanEnd = newestEnd;
        _lastBanEstimated = estimated;

        // This absolute date is shown in local time, while all comparisons above are made in UTC.
        LastBanText = newestStart is { } e ? e.ToLocalTime().ToString("dd MMM yyyy · HH:mm") : "—";
        // These properties are computed on read, so they must be raised by hand for bindings to
        // refresh.
        OnPropertyChanged(nameof(BanCount));
        OnPropertyChanged(nameof(HasBanInfo));
        OnPropertyChanged(nameof(LastBanStartedText));
        OnPropertyChanged(nameof(LastBanDurationText));
    }

    /// <summary>
    /// Start time of the most recent ban, shown on the card as "last VAC".
    /// </summary>
    public DateTime? LastBanStart { get; private set; }

    /// <summary>
    /// End time of the most recent ban, shown on the card as "last VAC".
    /// </summary>
    public DateTime? LastBanEnd { get; private set; }

    /// <summary>
    /// Net number of bans (including the current active ban), shared by the card and Details.
    /// </summary>
    public int BanCount => ComputeBanCount();

    /// <summary>
    /// Whether there is any ban information (history entries or a current active ban).
    /// </summary>
    public bool HasBanInfo => BanHistory.Count > 0 ||
        (BanEndAt is { } end && end > DateTime.UtcNow);

    /// <summary>
    /// This is true if there is any ban record or any cooldown, so one restriction section can be
    /// shown for either.
    /// </summary>
    public bool HasRestrictionInfo => HasBanInfo || HasCooldownInfo;

    public string LastBanStartedText
    {
        get
        {
            if (LastBanStart is not { } start) return "—";

            // A start time in the future, for example from clock skew, is clamped to zero and
            // reads as "just now" rather than a negative age.
            var dt = DateTime.UtcNow - start;
            if (dt < TimeSpan.Zero) dt = TimeSpan.Zero;

            // The age steps from minutes to hours to days. From 30 days on it switches to an
            // absolute local date: 29.9 days shows "29 days ago", while 30 days shows the date.
            var relative = dt.TotalMinutes < 1 ? Loc.Get("L10N_Card_JustNow")
                : dt.TotalMinutes < 60 ? Loc.Format("L10N_Card_MinutesAgo", (int)dt.TotalMinutes)
                : dt.TotalHours < 24 ? Loc.Format("L10N_Card_HoursAgo", (int)dt.TotalHours)
                : dt.TotalDays < 30 ? Loc.Format("L10N_Card_DaysAgo", (int)dt.TotalDays)
                : start.ToLocalTime().ToString("dd MMM yyyy · HH:mm");

            // The "~" prefix marks a start time that was estimated rather than recorded.
            return _lastBanEstimated ? $"~ {relative}" : relative;
        }
    }

    public string LastBanDurationText
    {
        get
        {
            // A duration is shown only when both ends are known, so an open-ended ban shows "—".
            if (LastBanStart is not { } start || LastBanEnd is not { } end) return "—";

            var span = end - start;
            if (span < TimeSpan.Zero) span = TimeSpan.Zero;

            // Each unit is truncated, not rounded. For example, 7.5 days shows "7d 12h", 90
            // minutes shows "1h 30m" and 59 seconds shows "0m".
            string formatted = span.TotalDays >= 1 ? $"{(int)span.TotalDays}d {span.Hours}h"
                : span.TotalHours >= 1 ? $"{(int)span.TotalHours}h {span.Minutes}m"
                : $"{(int)span.TotalMinutes}m";

            return _lastBanEstimated ? $"~ {formatted}" : formatted;
        }
    }

    /// <summary>
    /// Called from outside to refresh the derived properties that change with time
    /// (so the card updates even when Steam has not been fetched again).
    /// </summary>
    public void NotifyHistoryClock()
    {
        // Recomputing matters because a cooldown or active ban that has now expired stops
        // overriding the history, so the chosen last ban can change even without new data.
        RefreshLastBanText();
        OnPropertyChanged(nameof(LastBanStartedText));
        OnPropertyChanged(nameof(LastBanDurationText));
        // HasBanInfo and BanCount compare against the current time, so they can change while the
        // data stays the same; raising them keeps the card in step with the clock.
        OnPropertyChanged(nameof(HasBanInfo));
        OnPropertyChanged(nameof(BanCount));
    }

    /// <summary>Rough estimate of the cooldown start time.</summary>
    private static DateTime EstimateCooldownStart(DateTime end) =>
        CS2Monitor.Services.AccountStatusSelector.EstimateStart(end, DateTime.UtcNow);

    /// <summary>
    /// BanCount is the number of history entries plus one for a live ban, unless that live ban is
    /// already in the history.
    /// </summary>
    private int ComputeBanCount()
    {
        var count = BanHistory.Count;

        // + active ban (if there is one and BanHistory does not record it yet)
        bool isActiveBanLive = BanEndAt is { } end && end > DateTime.UtcNow;

        if (isActiveBanLive)
        {
            // With no known start for the live ban, it cannot be matched against the history and
            // is always added. A live ban that is also in the history with no start is therefore
            // counted twice.
            var activeStart = BanStartAt;
            bool alreadyInHistory = false;

            if (activeStart is { } s)
            {
                foreach (var entry in BanHistory)
                {
                    // Matching uses exact DateTime equality, so a history start that differs even
                    // slightly from BanStartAt counts as a separate ban.
                    if (entry.StartAt == s)
                    {
                        alreadyInHistory = true;
                        break;
                    }
                }
            }

            if (!alreadyInHistory) count++;
        }

        return count;
    }
}
