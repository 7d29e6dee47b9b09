/*
 * Holds the shared drawing resources for account cards (brushes, rank images, skill-group names, a
 * static event store) and the generated change hooks that keep derived bindings in step. Every
 * brush, image and lookup here is static, so it is built once per type and read by all cards. Each
 * hook runs after its backing property is set. Most hooks only raise PropertyChanged for the
 * computed properties that read that value. A few also update dependent state (hero brushes, tab
 * flags, friend code, Sid64, the persona-edit flag) or pass the work to a shared helper.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services;
using CS2Monitor.Services.Steam;

namespace CS2Monitor.ViewModels;

public partial class AccountCard : ObservableObject
{
    /// <summary>
    /// The Soft and Border variants below repeat their base RGB with alpha 0x21 or 0x24 (about
    /// 13-14% opacity) and 0xB3 (about 70%), so a pill's tint, outline and text match.
    /// </summary>
    private static readonly SolidColorBrush SuccessBrush = Frozen(Color.FromRgb(0x63, 0xC3, 0x8B));
    private static readonly SolidColorBrush SuccessSoftBrush = Frozen(Color.FromArgb(0x21, 0x63, 0xC3, 0x8B));
    private static readonly SolidColorBrush SuccessBorderBrush = Frozen(Color.FromArgb(0xB3, 0x63, 0xC3, 0x8B));

    private static readonly SolidColorBrush DangerBrush = Frozen(Color.FromRgb(0xE3, 0x6B, 0x6B));
    private static readonly SolidColorBrush DangerSoftBrush = Frozen(Color.FromArgb(0x24, 0xE3, 0x6B, 0x6B));
    private static readonly SolidColorBrush DangerBorderBrush = Frozen(Color.FromArgb(0xB3, 0xE3, 0x6B, 0x6B));

    private static readonly SolidColorBrush WarningBrush = Frozen(Color.FromRgb(0xF5, 0xB4, 0x5A));
    private static readonly SolidColorBrush WarningSoftBrush = Frozen(Color.FromArgb(0x24, 0xF5, 0xB4, 0x5A));

    private static readonly SolidColorBrush MutedBrush = Frozen(Color.FromRgb(0x97, 0xA1, 0xB0));
    private static readonly SolidColorBrush MutedSoftBrush = Frozen(Color.FromArgb(0x24, 0x97, 0xA1, 0xB0));
    private static readonly SolidColorBrush MutedBorderBrush = Frozen(Color.FromArgb(0xB3, 0x97, 0xA1, 0xB0));

    private static readonly SolidColorBrush WinRateHighBrush = Frozen(Color.FromRgb(0x22, 0xD3, 0x7A));
    private static readonly SolidColorBrush WinRateMidBrush = Frozen(Color.FromRgb(0xF5, 0xB4, 0x5A));
    private static readonly SolidColorBrush WinRateLowBrush = Frozen(Color.FromRgb(0xFF, 0x47, 0x57));

    private static readonly SolidColorBrush TimelineEarlyBrush = Frozen(Color.FromRgb(0xFF, 0x47, 0x57));
    private static readonly SolidColorBrush TimelineProgressingBrush = Frozen(Color.FromRgb(0xFF, 0x8A, 0x3D));
    private static readonly SolidColorBrush TimelineLateBrush = Frozen(Color.FromRgb(0xF5, 0xB4, 0x5A));
    private static readonly SolidColorBrush TimelineFinishingBrush = Frozen(Color.FromRgb(0x22, 0xD3, 0x7A));

    private static readonly SolidColorBrush TrustNoneBrush = Frozen(Color.FromRgb(0x97, 0xA1, 0xB0));
    private static readonly SolidColorBrush TrustGreenBrush = Frozen(Color.FromRgb(0x63, 0xC3, 0x8B));
    private static readonly SolidColorBrush TrustYellowBrush = Frozen(Color.FromRgb(0xF5, 0xB4, 0x5A));
    private static readonly SolidColorBrush TrustRedBrush = Frozen(Color.FromRgb(0xE3, 0x6B, 0x6B));
    /// <summary>
    /// Alpha is 0, so this brush paints nothing whatever its RGB values are.
    /// </summary>
    private static readonly SolidColorBrush NoColorBrush = Frozen(Color.FromArgb(0, 0, 0, 0));

    /// <summary>
    /// Groups the solid, soft and gradient brushes for one Premier tier, so all three are looked up
    /// together by a single palette index.
    /// </summary>
    private sealed class PremierTierBrushes
    {
        public required SolidColorBrush Strong { get; init; }

        public required SolidColorBrush Soft { get; init; }

        public required LinearGradientBrush Gradient { get; init; }
    }

    /// <summary>
    /// Seven tiers at indexes 0 to 6; each entry's three brushes come from one RGB triple passed to
    /// CreatePremierTier.
    /// </summary>
    private static readonly PremierTierBrushes[] PremierTierPalette =
    [
        CreatePremierTier(0x9A, 0xA5, 0xB1),
        CreatePremierTier(0x4F, 0xB8, 0xE8),
        CreatePremierTier(0x3E, 0x8F, 0xE8),
        CreatePremierTier(0x9B, 0x70, 0xF0),
        CreatePremierTier(0xE0, 0x5C, 0xA8),
        CreatePremierTier(0xE2, 0x57, 0x4B),
        CreatePremierTier(0xF2, 0xB3, 0x2C),
    ];

    /// <summary>
    /// The field type allows null, so code that binds or reads these images has to cope with a
    /// missing image.
    /// </summary>
    private static readonly ImageSource? PremierMark = LoadPackImage("/assets/ranks/premier.png");
    private static readonly ImageSource? UnrankedIcon = LoadPackImage("/assets/ranks/rank_0.png");
    private static readonly ImageSource? UnrankedWingmanIcon = LoadPackImage("/assets/ranks/wingman_0.png");

    /// <summary>
    /// Each value is a Lazy, so an image is created on the first read of its Value rather than when
    /// the type is initialized. After that, every card shares the same instance.
    /// </summary>
    private static readonly Dictionary<int, Lazy<ImageSource?>> RankIcons = BuildRankIcons("rank");
    private static readonly Dictionary<int, Lazy<ImageSource?>> WingmanIcons = BuildRankIcons("wingman");

    /// <summary>
    /// Keys run only from 1 to 18. Any other key, such as 0 or 19, has no entry, so a lookup must
    /// not assume the key exists.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> SkillGroupNames =
        new Dictionary<int, string>
        {
            [1] = "Silver I",
            [2] = "Silver II",
            [3] = "Silver III",
            [4] = "Silver IV",
            [5] = "Silver Elite",
            [6] = "Silver Elite Master",
            [7] = "Gold Nova I",
            [8] = "Gold Nova II",
            [9] = "Gold Nova III",
            [10] = "Gold Nova Master",
            [11] = "Master Guardian I",
            [12] = "Master Guardian II",
            [13] = "Master Guardian Elite",
            [14] = "Distinguished Master Guardian",
            [15] = "Legendary Eagle",
            [16] = "Legendary Eagle Master",
            [17] = "Supreme Master First Class",
            [18] = "The Global Elite",
        };

    /// <summary>
    /// Built through DetailsFrozen rather than Frozen, like the hero brushes set in
    /// OnStatusKindChanged.
    /// </summary>
    private static readonly SolidColorBrush PillDangerBrush = DetailsFrozen(Color.FromRgb(0xFF, 0x47, 0x57));
    private static readonly SolidColorBrush PillCleanBrush = DetailsFrozen(Color.FromRgb(0x22, 0xD3, 0x7A));

    /// <summary>
    /// Immutable row for one map tile. The Has* flags are computed from the image properties, so
    /// the view can hide an empty image slot without a converter.
    /// </summary>
    public sealed class DetailsMapTile
    {
        public ImageSource? MapImage { get; init; }

        public ImageSource? RankIcon { get; init; }

        public bool HasMapImage => MapImage != null;

        public bool HasRankIcon => RankIcon != null;

        public bool IsHidden { get; init; }

        public bool IsCurrent { get; init; }

        public string Map { get; init; } = string.Empty;

        public string Rank { get; init; } = string.Empty;
    }

    /// <summary>
    /// Immutable event row. Strings default to empty and ToneKey to "Neutral", so an item built
    /// without them still binds to text.
    /// </summary>
    public sealed class DetailsEventItem
    {
        public string Title { get; init; } = string.Empty;

        public string When { get; init; } = string.Empty;

        /// <summary>
        /// Replaces a stored "Today …" label at read time. For example, an item created with "Today
        /// 14:05" and read two days later shows its short date and time in the UI culture instead.
        /// If it is still the same local day, it shows the localized today format. Any other When
        /// text, or a SortAtUtc left at MinValue, is returned unchanged.
        /// </summary>
        public string DisplayWhen
        {
            get
            {
                if (!When.StartsWith("Today ", StringComparison.Ordinal) || SortAtUtc == DateTime.MinValue)
                {
                    return When;
                }

                // ToLocalTime treats a DateTime with Unspecified kind as UTC and leaves a Local
                // one as it is, so SortAtUtc should carry UTC or Unspecified.
                var local = SortAtUtc.ToLocalTime();
                return local.Date == DateTime.Today
                    ? Loc.Format("L10N_Details_EventToday", local)
                    : local.ToString("g", CultureInfo.CurrentUICulture);
            }
        }

        public string Detail { get; init; } = string.Empty;

        public string ToneKey { get; init; } = "Neutral";

        public string EventKind { get; init; } = string.Empty;

        public bool IsUpcoming { get; init; }

        public string DedupeKey { get; init; } = string.Empty;

        public DateTime SortAtUtc { get; init; }
    }

    /// <summary>
    /// Shared by all cards and keyed ordinally, so keys that differ only in case are separate
    /// entries. The dictionary's own thread safety covers adding and looking up keys, not changes
    /// to the List values it holds.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<DetailsEventItem>> EventStore = new(StringComparer.Ordinal);
    private static readonly object EventStoreGate = new();

    /// <summary>
    /// Drops a result whose steamId no longer matches this card, so data fetched for a previous
    /// account is ignored. A scoreboard that has players survives a candidate that finished at the
    /// same time or earlier. For example, an existing 20:10 scoreboard is kept against a 20:10
    /// candidate but replaced by a 20:15 one. A scoreboard without players is always replaced.
    /// </summary>
    private void ApplyDashboardFromRoot(PublicMatchSummary candidate, string steamId)
    {
        if (SteamId != steamId)
        {
            return;
        }

        // Never replace a fetched scoreboard (players) with a lobby-only row, or the dashboard
        // drops avatars/rank icons once the player is actually in the match.
        if (LatestMatchScoreboard is { HasPlayers: true } existing && existing.FinishedAt >= candidate.FinishedAt)
        {
            return;
        }

        ApplyDashboardMatch(candidate);
        // Runs after the match is applied and is given this card's own avatar cache.
        LoadScoreboardAvatarsAsync(candidate, _scoreboardAvatarCache);
    }

    /// <summary>
    /// The picker labels include the name, and the persona input is re-seeded so its edited flag is
    /// measured against the new name.
    /// </summary>
    partial void OnNameChanged(string value)
    {
        OnPropertyChanged(nameof(Cs2PickerLabel));
        OnPropertyChanged(nameof(PickerLabel));
        SeedPersonaNameInput();
    }

    /// <summary>
    /// Clears the previous account's scoreboard and last-match text, and returns the scoreboard
    /// load schedule to its default value. The friend code and its visibility flag are regenerated
    /// from the new id.
    /// </summary>
    partial void OnSteamIdChanged(string value)
    {
        LatestMatchScoreboard = null;
        DashboardLastMatchText = Loc.Get("L10N_Dash_NoMatchSummary");
        _nextSteamScoreboardLoad = default;
        SteamFriendCodeText = SteamFriendCode.Generate(value);
        HasSteamFriendCode = SteamFriendCodeText.Length > 0;
        // A value that is not a ulong gives 0. For example, "123" gives 123, while an empty string
        // or "abc" gives 0.
        Sid64 = ulong.TryParse(value, out var sid64) ? sid64 : 0;
        OnPropertyChanged(nameof(Cs2PickerLabel));
        OnPropertyChanged(nameof(PickerLabel));
    }

    /// <summary>
    /// Every countdown, progress and restriction-date property reads TimeRemaining, so all of them
    /// are raised here.
    /// </summary>
    partial void OnTimeRemainingChanged(string value)
    {
        NotifyDetailsRestrictionChanged();
        OnPropertyChanged(nameof(CooldownDaysText));
        OnPropertyChanged(nameof(CooldownHoursText));
        OnPropertyChanged(nameof(CooldownMinutesText));
        OnPropertyChanged(nameof(CooldownSecondsText));
        OnPropertyChanged(nameof(DaysLeftText));
        OnPropertyChanged(nameof(ProgressFillLength));
        OnPropertyChanged(nameof(ProgressRemainderLength));
        OnPropertyChanged(nameof(ProgressElapsedText));
        OnPropertyChanged(nameof(HasCountdown));
        OnPropertyChanged(nameof(DetailsEndText));
        OnPropertyChanged(nameof(RestrictionStartText));
    }

    /// <summary>
    /// Progress and ProgressVisible raise the same progress-bar members, so the bar refreshes
    /// whichever of the two changes.
    /// </summary>
    partial void OnProgressChanged(double value)
    {
        OnPropertyChanged(nameof(DetailsProgressVisible));
        OnPropertyChanged(nameof(ProgressFillLength));
        OnPropertyChanged(nameof(ProgressRemainderLength));
        OnPropertyChanged(nameof(ProgressElapsedText));
    }

    /// <summary>
    /// Picks one accent per status. Cooldown is amber, Vac, PublicVac and PublicGameBan share red,
    /// Expired is grey, and every other kind falls back to green. The border copies the accent at
    /// alpha 0xA6 (about 65%).
    /// </summary>
    partial void OnStatusKindChanged(AccountStatusKind value)
    {
        var accent = value switch
        {
            AccountStatusKind.Cooldown => Color.FromRgb(0xF5, 0xA5, 0x24),
            AccountStatusKind.Vac => Color.FromRgb(0xFF, 0x47, 0x57),
            AccountStatusKind.PublicVac => Color.FromRgb(0xFF, 0x47, 0x57),
            AccountStatusKind.PublicGameBan => Color.FromRgb(0xFF, 0x47, 0x57),
            AccountStatusKind.Expired => Color.FromRgb(0x97, 0xA1, 0xB0),
            _ => Color.FromRgb(0x22, 0xD3, 0x7A),
        };

        _heroAccentBrush = DetailsFrozen(accent);
        _heroBorderBrush = DetailsFrozen(Color.FromArgb(0xA6, accent.R, accent.G, accent.B));

        // Diagonal from the top-left to the bottom-right corner.
        var gradient = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
        };
        // The accent fades from alpha 0x29 to 0x0A by the middle stop at 0.55, then blends into an
        // opaque dark colour at the far corner.
        gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0x29, accent.R, accent.G, accent.B), 0));
        gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0x0A, accent.R, accent.G, accent.B), 0.55));
        gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0x0B, 0x12, 0x20), 1));
        // Once frozen, the brush cannot be changed and WPF lets it be read from any thread.
        gradient.Freeze();
        _heroGradientBrush = gradient;

        // The backing fields were assigned directly, which raises nothing, so these notifications
        // are what make bound views pick up the new brushes.
        OnPropertyChanged(nameof(HeroAccentBrush));
        OnPropertyChanged(nameof(HeroBorderBrush));
        OnPropertyChanged(nameof(HeroGradientBrush));
    }

    /// <summary>
    /// Game-ban pill text, detail and colours all depend on this flag.
    /// </summary>
    partial void OnHasPublicGameBanChanged(bool value)
    {
        OnPropertyChanged(nameof(GameBanPill));
        OnPropertyChanged(nameof(GameBanRowDetail));
        OnPropertyChanged(nameof(GameBanPillBrush));
        OnPropertyChanged(nameof(GameBanPillBackground));
    }

    partial void OnProgressVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(DetailsProgressVisible));
        OnPropertyChanged(nameof(ProgressFillLength));
        OnPropertyChanged(nameof(ProgressRemainderLength));
        OnPropertyChanged(nameof(ProgressElapsedText));
    }

    /// <summary>
    /// Only the elapsed caption reads ProgressText. The bar lengths do not change here.
    /// </summary>
    partial void OnProgressTextChanged(string value)
    {
        OnPropertyChanged(nameof(ProgressElapsedText));
    }

    /// <summary>
    /// The acknowledged chip depends on both this flag and SteamCooldownAcknowledged, so both hooks
    /// raise it.
    /// </summary>
    partial void OnHasCooldownInfoChanged(bool value)
    {
        OnPropertyChanged(nameof(AcknowledgedChipVisible));
    }

    /// <summary>
    /// The gated column visibility combines this flag with other state, so it has to be refreshed
    /// separately.
    /// </summary>
    partial void OnSteamPremierColumnVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(PremierColumnVisibleGated));
    }

    partial void OnHasSteamFriendCodeChanged(bool value)
    {
        OnPropertyChanged(nameof(FriendCodeSectionVisible));
    }

    /// <summary>
    /// Generated hook that runs after RecentKdMatches changes, so the K/D caption is refreshed for
    /// each new count, including a change to null.
    /// </summary>
    partial void OnRecentKdMatchesChanged(int? value)
    {
        OnPropertyChanged(nameof(KdCaption));
    }

    /// <summary>
    /// The cooldown pill, its row detail and the list marker all read this flag.
    /// </summary>
    partial void OnSteamCooldownActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(CooldownPill));
        OnPropertyChanged(nameof(CooldownRowDetail));
        OnPropertyChanged(nameof(ListCooldownMarkerVisible));
    }

    partial void OnSteamCooldownAcknowledgedChanged(bool value)
    {
        OnPropertyChanged(nameof(AcknowledgedChipVisible));
    }

    /// <summary>
    /// Each of the Premier, Competitive and Wingman win/draw/loss setters calls NotifyRankNumbers,
    /// so a change to any single count refreshes the shared rank figures.
    /// </summary>
    partial void OnSteamPremierWinsTextChanged(string value)
    {
        NotifyRankNumbers();
    }

    partial void OnSteamPremierDrawsTextChanged(string value)
    {
        NotifyRankNumbers();
    }

    partial void OnSteamPremierLossesTextChanged(string value)
    {
        NotifyRankNumbers();
    }

    /// <summary>
    /// Rank level and rank name both feed the same last-known caption.
    /// </summary>
    partial void OnSteamRankLevelTextChanged(string value)
    {
        OnPropertyChanged(nameof(CompLastKnownText));
    }

    partial void OnSteamRankNameTextChanged(string value)
    {
        OnPropertyChanged(nameof(CompLastKnownText));
    }

    partial void OnSteamRegionsTextChanged(string value)
    {
        OnPropertyChanged(nameof(RegionsSectionVisible));
    }

    /// <summary>
    /// The competitive status caption is raised by the last-check, expired and status-text hooks,
    /// because it reads all three.
    /// </summary>
    partial void OnSteamLastCheckTextChanged(string value)
    {
        OnPropertyChanged(nameof(CompStatusText));
    }

    partial void OnSteamWingmanRankTextChanged(string value)
    {
        OnPropertyChanged(nameof(WingmanLastKnownText));
    }

    partial void OnSteamWingmanLevelTextChanged(string value)
    {
        OnPropertyChanged(nameof(WingmanLastKnownText));
    }

    /// <summary>
    /// The Premier caption reads the rating flag, the unranked flag and the caption text, so all
    /// three hooks raise it.
    /// </summary>
    partial void OnSteamPremierRatingVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(PremierLastKnownText));
    }

    partial void OnSteamPremierUnrankedVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(PremierLastKnownText));
    }

    partial void OnSteamCompExpiredChanged(bool value)
    {
        OnPropertyChanged(nameof(CompStatusText));
    }

    partial void OnSteamPremierCaptionTextChanged(string value)
    {
        OnPropertyChanged(nameof(PremierLastKnownText));
    }

    partial void OnSteamCompetitiveStatusTextChanged(string value)
    {
        OnPropertyChanged(nameof(CompStatusText));
    }

    /// <summary>
    /// The em dash and empty or whitespace text count as having no level. For example, "—" gives
    /// false and "12" gives true.
    /// </summary>
    partial void OnSteamLevelTextChanged(string value)
    {
        SteamLevelVisible = !string.IsNullOrWhiteSpace(value) && value != "—";
    }

    /// <summary>
    /// The games section is shown or hidden from this text alone.
    /// </summary>
    partial void OnSteamGamesTextChanged(string value)
    {
        OnPropertyChanged(nameof(OwnedGamesSectionVisible));
    }

    /// <summary>
    /// The game-ban pill members are raised here as well as in OnHasPublicGameBanChanged, so they
    /// refresh when either the VAC text or the ban flag changes.
    /// </summary>
    partial void OnSteamVacStateTextChanged(string value)
    {
        OnPropertyChanged(nameof(VacStateSectionVisible));
        OnPropertyChanged(nameof(VacPill));
        OnPropertyChanged(nameof(VacRowDetail));
        OnPropertyChanged(nameof(VacPillBrush));
        OnPropertyChanged(nameof(VacPillBackground));
        OnPropertyChanged(nameof(GameBanPill));
        OnPropertyChanged(nameof(GameBanRowDetail));
        OnPropertyChanged(nameof(GameBanPillBrush));
        OnPropertyChanged(nameof(GameBanPillBackground));
    }

    /// <summary>
    /// The trade and community pills each depend only on their own state text.
    /// </summary>
    partial void OnSteamTradeStateTextChanged(string value)
    {
        OnPropertyChanged(nameof(TradePill));
        OnPropertyChanged(nameof(TradeRowDetail));
    }

    partial void OnSteamCommunityStateTextChanged(string value)
    {
        OnPropertyChanged(nameof(CommunityPill));
        OnPropertyChanged(nameof(CommunityRowDetail));
    }

    partial void OnSteamCompetitiveWinsTextChanged(string value)
    {
        NotifyRankNumbers();
    }

    partial void OnSteamCompetitiveTiesTextChanged(string value)
    {
        NotifyRankNumbers();
    }

    partial void OnSteamCompetitiveLossesTextChanged(string value)
    {
        NotifyRankNumbers();
    }

    /// <summary>
    /// Map details are parsed into a rebuilt collection rather than notified, so the tile list is
    /// replaced on every change.
    /// </summary>
    partial void OnSteamCompMapDetailTextChanged(string value)
    {
        RebuildCompMaps();
    }

    partial void OnSteamWingmanWinsTextChanged(string value)
    {
        NotifyRankNumbers();
    }

    partial void OnSteamWingmanTiesTextChanged(string value)
    {
        NotifyRankNumbers();
    }

    partial void OnSteamWingmanLossesTextChanged(string value)
    {
        NotifyRankNumbers();
    }

    /// <summary>Notifies all bound tab indicators when active mode changes.</summary>
    partial void OnActiveSteamTabChanged(string value)
    {
        // The four flags are recomputed together, so only one tab can be active at a time. Any
        // value other than these four turns all of them off. The defaults (ActiveSteamTab "VAC",
        // SteamVacTabActive true, the other flags false) are set by hand to match this mapping,
        // because field initializers never call the handler.
        SteamVacTabActive = value == "VAC";
        SteamGameTabActive = value == "GAME";
        SteamTradeTabActive = value == "TRADE";
        SteamCommTabActive = value == "COMM";
    }

    /// <summary>
    /// Start and end both rebuild the same text, so setting both in turn rebuilds it twice, and the
    /// second pass sees both new values.
    /// </summary>
    partial void OnBanStartAtChanged(DateTime? value)
    {
        RefreshLastBanText();
    }

    partial void OnBanEndAtChanged(DateTime? value)
    {
        RefreshLastBanText();
    }

    /// <summary>
    /// The comparison is ordinal, so "Bob" against a seed of "bob" counts as edited. Typing the
    /// input back to exactly the seed clears the flag again.
    /// </summary>
    partial void OnPersonaNameInputChanged(string value)
    {
        _personaNameInputEdited = !string.Equals(value, _personaNameSeed, StringComparison.Ordinal);
    }

    /// <summary>
    /// The nickname feeds both picker labels as well as its own visibility.
    /// </summary>
    partial void OnNicknameTextChanged(string value)
    {
        OnPropertyChanged(nameof(NicknameVisible));
        OnPropertyChanged(nameof(Cs2PickerLabel));
        OnPropertyChanged(nameof(PickerLabel));
    }

    /// <summary>
    /// Card note visibility is derived from the note text.
    /// </summary>
    partial void OnNoteTextChanged(string value)
    {
        OnPropertyChanged(nameof(CardNoteVisible));
    }

    /// <summary>
    /// HasTags is recomputed from the tags text on every change.
    /// </summary>
    partial void OnTagsTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasTags));
    }
}
