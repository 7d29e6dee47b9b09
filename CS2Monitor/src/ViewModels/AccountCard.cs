/*
 * Turns an account into the state its card binds to. Visibility flags combine data presence with
 * the user's display options, tier palettes become frozen gradient brushes, and a time-gated
 * loader fetches the latest match scoreboard. The loader keeps its gate in
 * _nextSteamScoreboardLoad and compares SteamId before and after each await, so a result for an
 * account the card has switched away from is dropped. The running flag for a Steam check is set by
 * MarkSteamCheckStarted, cleared by ClearSteamCheckRunning, and timed out by ExpireSteamCheckFlag.
 * RefreshDisplayOptions re-raises every gated visibility property, so bindings re-read them after
 * options change.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services;
using CS2Monitor.Services.Steam;

namespace CS2Monitor.ViewModels;

/// <summary>
/// UI-grade projection of an <see cref="Account"/>. Holds everything the card needs,
/// with computed properties that map database values to brushes and texts.
/// </summary>
public partial class AccountCard : ObservableObject
{
    private const string FavoriteOnGlyph = "\uE735";
    private const string FavoriteOffGlyph = "\uE734";
    private bool _statsRequested;
    private int? _ownedGamesCount;
    private DateTime? _ownedGamesFetchedAt;
    private int? _communityGamesCount;

    [ObservableProperty] private string _avatarUrl = "";

    [ObservableProperty] private PublicMatchSummary? _latestMatchScoreboard;
    /// <summary>
    /// Starts at DateTimeOffset.MinValue, so the first LoadSteamScoreboardAsync call always passes
    /// the gate and loads.
    /// </summary>
    private DateTimeOffset _nextSteamScoreboardLoad;
    /// <summary>
    /// Holds the last non-null cache handed to LoadSteamScoreboardAsync; a null argument leaves the
    /// previous cache in place.
    /// </summary>
    private AvatarCache? _scoreboardAvatarCache;

    private Cs2LevelBlockReason _cs2LevelBlock;
    private DateTime _steamCheckStartedUtc;
    [ObservableProperty] private bool _steamTradeTabActive;
    [ObservableProperty] private bool _steamCommTabActive;
    private DateTime? _steamCooldownExpiration;
    private int? _steamCooldownLevel;
    private int _publicVacBanCount;
    private int _publicGameBanCount;
    private DateTime? _publicBanCheckedAt;
    private bool _skillGroupExpired;
    private bool _wingmanSkillGroupExpired;
    private DateTime? _activeBanStart;
    private bool _activeBanStartEstimated;
    private bool _lastBanEstimated;
    private bool _appConnected;
    private bool _appAuthRequired;
    private int _communityOnlineState;
    [ObservableProperty] private SteamLinkStatus _steamLinkState;
    private bool _personaNameInputEdited;

    [ObservableProperty] private bool _hasSteamConfirmations;

    private Account? _lastSteamAccount;

    internal const int RankIconDecodePixelHeight = 96;

    private Account? _premierStatusSource;
    private Account? _wingmanStatusSource;
    private Account? _competitiveStatusSource;
    private int? _steamPremierRatingValue;
    private PremierRatingStatus _premierStatus;
    private int? _rawPremierElo;
    private string? _rawPremierTierName;
    private string? _rawPremierTierHex;
    private const int CompetitiveInactivityDays = 28;
    private LinearGradientBrush? _heroGradientBrush;
    private static Func<AccountEventEntry, Task>? _eventWriter;
    private static Func<AccountEventEntry, Task>? _globalEventWriter;
    private string? _lastDetailsEventsSignature;

    /// <summary>
    /// Shows the localized "last N games" caption when RecentKdMatches has a value, and the fixed
    /// word "average" otherwise.
    /// </summary>
    public string KdCaption
        => RecentKdMatches is { } m
            ? Loc.Format("L10N_Card_LastGames", m)
            : "average";

    public long DbId { get; set; }

    public ObservableCollection<BanHistoryEntry> BanHistory { get; }
        = new ObservableCollection<BanHistoryEntry>();

    /// <summary>
    /// Reads the collection count at the moment the property is read.
    /// </summary>
    public bool HasHistory => BanHistory.Count > 0;

    /// <summary>Frozen solid brush for the given color.</summary>
    private static SolidColorBrush Frozen(Color color)
    {
        // A frozen brush is immutable in WPF, so one instance can be shared by every card and used
        // from any thread.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// VAC-timeline marker tone -> its stage colour.
    /// </summary>
    private static SolidColorBrush TimelineBrushFor(RestrictionTimelineTone tone)
        => tone switch
        {
            RestrictionTimelineTone.Early => TimelineEarlyBrush,
            RestrictionTimelineTone.Severe => TimelineEarlyBrush,
            RestrictionTimelineTone.Progressing => TimelineProgressingBrush,
            RestrictionTimelineTone.Late => TimelineLateBrush,
            RestrictionTimelineTone.Finishing => TimelineFinishingBrush,
            _ => MutedBrush,
        };

    public string? TimelineStartText
    {
        get
        {
            // With no active ban the text is empty, so the timeline start label shows nothing.
            if (!IsBanActive) return string.Empty;
            // An estimated start takes precedence over any stored _activeBanStart, since that date
            // is not exact.
            if (_activeBanStartEstimated) return Loc.Get("L10N_Dash_TimelineEstimated");
            return _activeBanStart is { } start
                ? Loc.Format("L10N_History_Started", start.ToLocalTime().ToString("dd MMM · HH:mm"))
                : string.Empty;
        }
    }

    /// <summary>
    /// Builds a frozen three-stop brush from a tier's base color: the swatch
    /// itself lifted 55% toward white at the top, the base color across the
    /// middle, 60% darkened at the bottom. The gradient axis runs top→bottom.
    /// </summary>
    private static PremierTierBrushes CreatePremierTier(byte r, byte g, byte b)
    {
        // Byte arithmetic stays in range. For r = 200, the highlight is 200 + (55 * 55 / 100) =
        // 230 and the shadow is 200 * 40 / 100 = 80.
        var strong = Color.FromRgb(r, g, b);
        // Each channel moves 55% of its distance to 255, so the result never exceeds 255.
        var highlight = Color.FromRgb(
            (byte)(r + ((255 - r) * 55 / 100)),
            (byte)(g + ((255 - g) * 55 / 100)),
            (byte)(b + ((255 - b) * 55 / 100)));
        var shadow = Color.FromRgb((byte)(r * 40 / 100), (byte)(g * 40 / 100), (byte)(b * 40 / 100));

        var stops = new GradientStopCollection();
        stops.Add(new GradientStop(highlight, 0));
        stops.Add(new GradientStop(strong, 0.5));
        stops.Add(new GradientStop(shadow, 1));

        var gradient = new LinearGradientBrush(stops)
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        gradient.Freeze();

        return new PremierTierBrushes
        {
            Strong = Frozen(strong),
            Soft = Frozen(Color.FromArgb(38, r, g, b)),
            Gradient = gradient
        };
    }

    /// <summary>Tier palette is tied to the numeric rating band, not arbitrary brushes.</summary>
    private static PremierTierBrushes PremierBrushes(int rating) => PremierTierPalette[rating switch
    {
        >= 30000 => 6,
        >= 25000 => 5,
        >= 20000 => 4,
        >= 15000 => 3,
        >= 10000 => 2,
        >= 5000 => 1,
        _ => 0,
    }];

    /// <summary>
    /// Awaits the scoreboard load so callers see a loaded card instead of a racing
    /// background task. The load itself is skipped while inside the interval.
    /// </summary>
    public async Task LoadSteamScoreboardAsync(
        SteamPersonalGameDataService service,
        AvatarCache avatarCache)
    {
        // The ?? keeps the cache from an earlier call when this call passes null.
        _scoreboardAvatarCache = avatarCache ?? _scoreboardAvatarCache;
        // The id is captured once so later checks can tell whether the card switched accounts
        // during an await.
        var steamId = SteamId;
        // While the gate is closed, the only work is filling avatars that the current scoreboard
        // lists by URL but has not loaded yet.
        if (DateTimeOffset.UtcNow < _nextSteamScoreboardLoad)
        {
            if (LatestMatchScoreboard?.Players.Any(player =>
                    player.AvatarUrl is not null && player.Avatar is null) == true)
                await LoadScoreboardAvatarsAsync(LatestMatchScoreboard, avatarCache);
            return;
        }
        // MaxValue closes the gate while this load runs, so overlapping calls take the early
        // return instead of fetching again.
        _nextSteamScoreboardLoad = DateTimeOffset.MaxValue;
        if (LatestMatchScoreboard is null)
            DashboardLastMatchText = Loc.Get("L10N_Dash_MatchLoading");
        // The disk cache is read only when no scoreboard with players is shown. It is applied only
        // if the account is still the same after the read.
        if (LatestMatchScoreboard?.HasPlayers != true)
        {
            var cached = await SteamPersonalGameDataService.ReadCachedScoreboardAsync(steamId);
            if (cached?.HasPlayers == true && SteamId == steamId) ApplyDashboardMatch(cached);
        }
        // The newest of the three local last-match times. LINQ Max on nullable DateTime skips
        // nulls and returns null if all three are null.
        var lastLocalMatch = _lastSteamAccount is { } account
            ? new[] { account.LastMatch, account.PremierLastMatch, account.WingmanLastMatch }.Max()
            : null;
        // The newest local match time, converted to UTC, is passed to the service as the since
        // bound.
        DateTime? since = lastLocalMatch is null ? null : lastLocalMatch.Value.ToUniversalTime();
        PublicMatchSummary? latest;
        try { latest = await service.FetchLatestScoreboardAsync(steamId, since); }
        catch
        {
            // A failed fetch releases the gate as an empty one does, so the card tries again.
            if (SteamId == steamId) _nextSteamScoreboardLoad = DateTimeOffset.UtcNow.AddMinutes(2);
            // The exception still reaches the caller after the gate has been reopened for a retry
            // in two minutes.
            throw;
        }
        // The account switch already reset the gate for the new account, so it is left alone here.
        if (SteamId != steamId) return;
        // An empty result retries in 2 minutes and a found match in 15. A null at 12:00 reopens
        // the gate at 12:02, and a match reopens it at 12:15.
        _nextSteamScoreboardLoad = DateTimeOffset.UtcNow.AddMinutes(latest is null ? 2 : 15);
        if (latest is null)
        {
            // The "no summary" text replaces the loading text only when no scoreboard is shown, so
            // an earlier scoreboard stays visible.
            if (LatestMatchScoreboard is null)
                DashboardLastMatchText = Loc.Get("L10N_Dash_NoMatchSummary");
            return;
        }
        ApplyDashboardMatch(latest);
    }

    private async Task LoadScoreboardAvatarsAsync(PublicMatchSummary match, AvatarCache avatarCache)
    {
        // Skips the work if the scoreboard was replaced before this call started.
        if (avatarCache is null || LatestMatchScoreboard != match) return;
        // All avatars are fetched concurrently; players without a URL are passed through
        // unchanged.
        var players = await Task.WhenAll(match.Players.Select(async player =>
            player.AvatarUrl is null ? player : player with { Avatar = await avatarCache.GetAsync(player.AvatarUrl) }));
        // The reference check after the await keeps a newer scoreboard from being overwritten by
        // this older one with avatars.
        if (LatestMatchScoreboard == match) LatestMatchScoreboard = match with { Players = players };
    }

    private void ApplyDashboardMatch(PublicMatchSummary match)
    {
        LatestMatchScoreboard = match;
        // Parts are joined with " · ". The finish time comes first, in the current culture's short
        // date and time format.
        var parts = new List<string> { match.FinishedAt.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) };
        if (!string.IsNullOrWhiteSpace(match.Map)) parts.Add(match.Map);
        if (match.Kills is { } kills)
        {
            parts.Add(Loc.Format("L10N_Dash_MatchKills", kills));
            // The ratio appears only when deaths are above zero, which avoids dividing by zero.
            // For 20 kills and 16 deaths it reads "K/D 1.25".
            if (match.Deaths is > 0) parts.Add($"K/D {kills / (double)match.Deaths.Value:0.00}");
        }
        DashboardLastMatchText = string.Join(" · ", parts);
    }

    public void MarkSteamCheckStarted(DateTime? nowUtc = null)
    {
        // The optional time lets a caller supply its own clock value, so timeouts can be checked
        // against a fixed time.
        _steamCheckStartedUtc = nowUtc ?? DateTime.UtcNow;
        IsSteamCheckRunning = true;
    }

    public void ClearSteamCheckRunning()
    {
        // MinValue marks "no start recorded", and ExpireSteamCheckFlag never times out a check
        // that has this mark.
        _steamCheckStartedUtc = DateTime.MinValue;
        IsSteamCheckRunning = false;
    }

    public void ExpireSteamCheckFlag(DateTime nowUtc, TimeSpan timeout)
    {
        // The check uses >=, so a check started at 10:00 with a 5-minute timeout is cleared
        // exactly at 10:05.
        if (IsSteamCheckRunning
            && _steamCheckStartedUtc != DateTime.MinValue
            && nowUtc - _steamCheckStartedUtc >= timeout)
        {
            ClearSteamCheckRunning();
        }
    }

    public bool SteamLevelSectionVisible => SteamLevelVisible && DisplayOptions.ShowSteamLevel;
    public bool SteamIdSectionVisible => DisplayOptions.ShowSteamId;
    public bool FriendCodeSectionVisible => HasSteamFriendCode && DisplayOptions.ShowSteamId;
    /// <summary>
    /// The dash placeholder counts as "no data", the same as blank text.
    /// </summary>
    public bool VacStateSectionVisible => DisplayOptions.ShowVac && !string.IsNullOrWhiteSpace(SteamVacStateText) && SteamVacStateText != "—";
    public bool OwnedGamesSectionVisible => DisplayOptions.ShowOwnedGames && !string.IsNullOrWhiteSpace(SteamGamesText) && SteamGamesText != "—";
    public bool RegionsSectionVisible => !string.IsNullOrWhiteSpace(SteamRegionsText);
    public bool AcknowledgedChipVisible => SteamCooldownAcknowledged && HasCooldownInfo;
    public bool WeeklyDropSectionVisible => DisplayOptions.ShowWeeklyDrop;
    public bool PremierColumnVisibleGated => SteamPremierColumnVisible && DisplayOptions.ShowPremier;
    public bool WingmanColumnVisibleGated => DisplayOptions.ShowWingman;
    public bool CooldownSectionVisible => DisplayOptions.ShowCooldown;
    public bool NoteEditorVisible => !DisplayOptions.HideNotes;
    public bool CardNoteVisible => !DisplayOptions.HideNotes && !string.IsNullOrWhiteSpace(NoteText);
    public bool ListAccountNameVisible => !DisplayOptions.HideListAccountName;
    /// <summary>
    /// The list marker needs both the display option and an active cooldown.
    /// </summary>
    public bool ListCooldownMarkerVisible => DisplayOptions.ShowListCooldownMarker && SteamCooldownActive;

    public void RefreshDisplayOptions()
    {
        OnPropertyChanged(nameof(SteamLevelSectionVisible));
        OnPropertyChanged(nameof(SteamIdSectionVisible));
        OnPropertyChanged(nameof(FriendCodeSectionVisible));
        OnPropertyChanged(nameof(VacStateSectionVisible));
        OnPropertyChanged(nameof(OwnedGamesSectionVisible));
        OnPropertyChanged(nameof(RegionsSectionVisible));
        OnPropertyChanged(nameof(AcknowledgedChipVisible));
        OnPropertyChanged(nameof(WeeklyDropSectionVisible));
        OnPropertyChanged(nameof(PremierColumnVisibleGated));
        OnPropertyChanged(nameof(WingmanColumnVisibleGated));
        OnPropertyChanged(nameof(CooldownSectionVisible));
        OnPropertyChanged(nameof(NoteEditorVisible));
        OnPropertyChanged(nameof(CardNoteVisible));
        OnPropertyChanged(nameof(ListAccountNameVisible));
        OnPropertyChanged(nameof(ListCooldownMarkerVisible));
    }

    public DateTime CreatedAtUtc { get; private set; }
    public DateTime? LastUsedUtc { get; private set; }
    public long? Cs2XpValue { get; private set; }
    public int? PremierRatingValue => _steamPremierRatingValue;
    public DateTime? CooldownExpirationUtc => _steamCooldownExpiration;

    /// <summary>
    /// Returns 0 when the text has no digits.
    /// </summary>
    public int SteamLevelValue => ParseLeadingInt(SteamLevelText);
    public int Cs2LevelValue => ParseLeadingInt(SteamCs2LevelText);

    private static int ParseLeadingInt(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        // Every digit in the string is kept and joined, not just the leading run. "Level 12" gives
        // 12, and "1,234" gives 1234.
        var digits = new string(s.Where(char.IsDigit).ToArray());
        // Text with no digits, or digit runs too large for int, makes TryParse fail, and the
        // method returns 0.
        return int.TryParse(digits, out var n) ? n : 0;
    }

    public DateTime? ActiveBanEndAt { get; private set; }
}
