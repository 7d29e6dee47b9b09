/*
 * Turns an account's rank counts, Premier rating, public stats and ban or cooldown state into the
 * bindable properties of one account card. RefreshDashboardRankSummary fills the Wingman,
 * Competitive and Premier dashboard blocks, and RefreshDashboardPremierLine finishes the Premier
 * part using the _steamPremierRatingValue field. LoadStatsAsync fetches the stats overview off the
 * UI thread and hands it to ApplyStats on the dispatcher. ApplyStats stores the raw Premier fields
 * before RefreshPublicPremierElo reads them. SetPublicBans stores clamped ban counts and then
 * calls RefreshFromBan, which asks AccountStatusSelector for one status and maps its kind onto
 * texts, glyphs and brushes. The ban history methods find entries by rebuilding their formatted
 * range string.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services;

namespace CS2Monitor.ViewModels;

public partial class AccountCard : ObservableObject
{
        /// <summary>
        /// Has two paths. A disconnected account gets every mode reset to "—" placeholders, hidden
        /// flags and muted brushes, then returns early. A connected account gets its icon, count
        /// texts and win rate filled for each of the three modes in turn.
        /// </summary>
        public void RefreshDashboardRankSummary(Account account)
        {
            // The whole rank summary is shown only for a connected account, so the reset below is
            // what clears values left from an earlier connected refresh.
            DashboardRankVisible = account.IsConnected;

            if (!account.IsConnected)
            {
                DashboardWingmanIcon = null;
                DashboardWingmanIconVisible = false;
                DashboardWingmanStatsVisible = false;
                DashboardWingmanWinsText = "—";
                DashboardWingmanDrawsText = "—";
                DashboardWingmanLossesText = "—";
                DashboardWingmanWinRateText = string.Empty;
                DashboardWingmanWinRateValue = 0;
                DashboardWingmanWinRateVisible = false;
                DashboardWingmanWinRateBrush = MutedBrush;
                DashboardWingmanStatsVisible = false;

                DashboardCompIcon = null;
                DashboardCompIconVisible = false;
                DashboardCompStatsVisible = false;
                DashboardCompVisible = false;
                DashboardCompWinsText = "—";
                DashboardCompDrawsText = "—";
                DashboardCompLossesText = "—";
                DashboardCompWinRateText = string.Empty;
                DashboardCompWinRateValue = 0;
                DashboardCompWinRateVisible = false;
                DashboardCompWinRateBrush = MutedBrush;

                DashboardPremierIcon = null;
                DashboardPremierIconVisible = false;
                DashboardPremierRankedVisible = false;
                DashboardPremierUnrankedVisible = false;
                DashboardPremierStatsVisible = false;
                DashboardPremierValue = string.Empty;
                DashboardPremierBrush = MutedBrush;
                DashboardPremierSoftBrush = MutedSoftBrush;
                DashboardPremierGradientBrush = null;
                DashboardPremierWinsText = "—";
                DashboardPremierDrawsText = "—";
                DashboardPremierLossesText = "—";
                DashboardPremierWinRateText = string.Empty;
                DashboardPremierWinRateValue = 0;
                DashboardPremierWinRateVisible = false;
                DashboardPremierWinRateBrush = MutedBrush;
                return;
            }

            // The helper returns the icon and reports through the out flag whether it should be
            // shown. The icon's visibility follows that flag and not whether the icon is null.
            DashboardWingmanIcon = WingmanIconFor(account.WingmanSkillGroup, true, out var wingmanIconVisible);
            DashboardWingmanIconVisible = wingmanIconVisible;
            // A null count becomes "—". Invariant culture keeps the digits plain, so 1234 shows as
            // "1234".
            DashboardWingmanWinsText = account.WingmanWins?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—";
            DashboardWingmanDrawsText = account.WingmanTies?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—";
            DashboardWingmanLossesText = account.WingmanLosses?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—";
            // The stats row appears when at least one of the three counts is known. For example,
            // wins 5 with ties and losses null shows "5", "—", "—".
            DashboardWingmanStatsVisible = account.WingmanWins is not null || account.WingmanTies is not null || account.WingmanLosses is not null;
            (DashboardWingmanWinRateText, DashboardWingmanWinRateValue, DashboardWingmanWinRateVisible, DashboardWingmanWinRateBrush) =
                DashboardRate(account.WingmanWins, account.WingmanTies, account.WingmanLosses);

            DashboardCompIcon = RankIconFor(account.SkillGroup, true, out var compIconVisible);
            DashboardCompIconVisible = compIconVisible;
            DashboardCompWinsText = account.CompetitiveWins?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—";
            DashboardCompDrawsText = account.CompetitiveTies?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—";
            DashboardCompLossesText = account.CompetitiveLosses?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—";
            DashboardCompStatsVisible = account.CompetitiveWins is not null || account.CompetitiveTies is not null || account.CompetitiveLosses is not null;
            (DashboardCompWinRateText, DashboardCompWinRateValue, DashboardCompWinRateVisible, DashboardCompWinRateBrush) =
                DashboardRate(account.CompetitiveWins, account.CompetitiveTies, account.CompetitiveLosses);
            // The Competitive block as a whole stays visible if either its icon or its stats row
            // has something to show.
            DashboardCompVisible = compIconVisible || DashboardCompStatsVisible;

            // Once connected, the Premier icon is always the fixed mark and always visible. Only
            // the rating line below varies.
            DashboardPremierIcon = PremierMark;
            DashboardPremierIconVisible = true;
            DashboardPremierWinsText = account.PremierWins?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—";
            DashboardPremierDrawsText = account.PremierTies?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—";
            DashboardPremierLossesText = account.PremierLosses?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—";
            DashboardPremierStatsVisible = account.PremierWins is not null || account.PremierTies is not null || account.PremierLosses is not null;
            (DashboardPremierWinRateText, DashboardPremierWinRateValue, DashboardPremierWinRateVisible, DashboardPremierWinRateBrush) =
                DashboardRate(account.PremierWins, account.PremierTies, account.PremierLosses);
            RefreshDashboardPremierLine(account.PremierRatingStatus);
        }

        /// <summary>
        /// Picks one of three looks. A positive rating shows as a number in tier colours. A status
        /// of Expired or NotLinked shows an empty value in the ranked slot. Anything else shows the
        /// localized Unranked label in the unranked slot.
        /// </summary>
        private void RefreshDashboardPremierLine(PremierRatingStatus status)
        {
            // For these two statuses the stored rating is ignored even when one exists.
            var valueHidden = status is PremierRatingStatus.Expired or PremierRatingStatus.NotLinked;
            var effectiveElo = valueHidden ? null : _steamPremierRatingValue;

            // Null, zero and negative ratings skip this branch. For example, 15234 formats with
            // "N0" to "15,234" and takes its brushes from PremierBrushes.
            if (effectiveElo is int elo && elo > 0)
            {
                var colors = PremierBrushes(elo);
                DashboardPremierValue = elo.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
                DashboardPremierBrush = colors.Strong;
                DashboardPremierSoftBrush = colors.Soft;
                DashboardPremierGradientBrush = colors.Gradient;
                DashboardPremierRankedVisible = true;
                DashboardPremierUnrankedVisible = false;
                return;
            }

            // The ranked slot stays visible with a blank value and muted brushes, rather than
            // switching to the Unranked label.
            if (valueHidden)
            {
                DashboardPremierValue = string.Empty;
                DashboardPremierBrush = MutedBrush;
                DashboardPremierSoftBrush = MutedSoftBrush;
                DashboardPremierGradientBrush = null;
                DashboardPremierRankedVisible = true;
                DashboardPremierUnrankedVisible = false;
                return;
            }

            DashboardPremierValue = Loc.Get("L10N_Dash_Unranked");
            DashboardPremierBrush = MutedBrush;
            DashboardPremierSoftBrush = MutedSoftBrush;
            DashboardPremierGradientBrush = null;
            DashboardPremierRankedVisible = false;
            DashboardPremierUnrankedVisible = true;
        }

        /// <summary>
        /// Reads _premierStatus and the raw fields that ApplyStats stored. Expired and NotLinked
        /// show warning text, a stored rating shows with its tier colour, and otherwise the fields
        /// fall back to "—" with muted brushes.
        /// </summary>
        private void RefreshPublicPremierElo()
        {
            if (_premierStatus is PremierRatingStatus.Expired or PremierRatingStatus.NotLinked)
            {
                // Expired shows the Expired text, and NotLinked shows the Unknown text.
                PremierEloText = _premierStatus == PremierRatingStatus.Expired ? Loc.Get("L10N_Dash_Expired") : Loc.Get("L10N_Dash_Unknown");
                PremierEloBrush = WarningBrush;
                PremierTierName = string.Empty;
                HasTierChip = false;
                PremierTierBrush = MutedBrush;
                PremierTierSoftBrush = MutedSoftBrush;
                return;
            }

            // Unlike the dashboard line, any stored integer counts here, including zero.
            if (_rawPremierElo is int persistedElo)
            {
                // A missing tier colour falls back to a fixed grey hex. BrushFromHex and
                // TierSoftBrushFromHex also fall back to muted brushes if a hex string does not
                // parse.
                var tierHex = _rawPremierTierHex ?? "#9AA5B1";
                PremierTierBrush = BrushFromHex(tierHex);
                PremierTierSoftBrush = TierSoftBrushFromHex(tierHex);
                PremierEloText = persistedElo.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
                // The rating text reuses the tier brush, so the number and the chip share one
                // colour.
                PremierEloBrush = PremierTierBrush;
                // A blank tier name shows the localized Unranked label instead.
                PremierTierName = string.IsNullOrWhiteSpace(_rawPremierTierName) ? Loc.Get("L10N_Dash_Unranked") : _rawPremierTierName!;
                HasTierChip = true;
                return;
            }

            PremierEloText = "—";
            PremierEloBrush = MutedBrush;
            PremierTierName = string.Empty;
            HasTierChip = false;
            PremierTierBrush = MutedBrush;
            PremierTierSoftBrush = MutedSoftBrush;
        }

    // ─── Leetify stat panel (loaded post-construction, best-effort) ─────────

    /// <summary>
    /// Fetches the public stats overview for this account (background call) and updates
    /// the panel. Repeated calls are ignored while a request has been made; a failed
    /// request allows a later retry.
    /// </summary>
    public async Task LoadStatsAsync(LeetifyStatsService service)
    {
        // After a success the flag stays set here, so later calls return at once. A null service
        // is ignored without touching the panel.
        if (service is null || _statsRequested) return;
        // The flag is set before the first await, so a second call made while the fetch runs
        // returns immediately.
        _statsRequested = true;
        // Puts the panel into its loading state and clears any note left by an earlier failed
        // attempt.
        IsStatsLoading = true;
        HasStats = false;
        HasStatsNote = false;
        StatsNote = string.Empty;

        try
        {
            // Task.Run starts the service call on a thread-pool thread. Awaiting it yields the
            // overview.
            var overview = await Task.Run(() => service.GetOverviewAsync(SteamId, false));
            // ApplyStats runs through the application dispatcher because it changes bound
            // properties and the RecentMatches collection.
            await Application.Current.Dispatcher.InvokeAsync(() => ApplyStats(overview));
        }
        catch
        {
            // Any exception, whether from the fetch or from ApplyStats, ends loading and shows the
            // localized load-failed note on the UI thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                IsStatsLoading = false;
                HasStats = false;
                HasStatsNote = true;
                StatsNote = Loc.Get("L10N_Card_StatsLoadFailed");
            });
            // The flag is cleared only after the failure note has been posted, so a later call can
            // start a fresh request.
            _statsRequested = false; // allow a retry
        }
    }

    /// <summary>
    /// An unavailable overview shows a note, using the service's message when it is not blank and a
    /// localized default otherwise. An available one fills every stat text.
    /// </summary>
    private void ApplyStats(PlayerOverview overview)
    {
        IsStatsLoading = false;
        if (!overview.Available)
        {
            HasStats = false;
            HasStatsNote = true;
            StatsNote = string.IsNullOrWhiteSpace(overview.Message) ? Loc.Get("L10N_Card_NoPublicStats") : overview.Message!;
            return;
        }

        HasStats = true;
        HasStatsNote = false;
        StatsNote = string.Empty;
        // These three fields must be written before RefreshPublicPremierElo, because that method
        // reads them.
        _rawPremierElo = overview.PremierElo;
        _rawPremierTierName = overview.PremierTierName;
        _rawPremierTierHex = overview.PremierTierHex;
        RefreshPublicPremierElo();
        // A null ViaLabel falls back to the localized Leetify source label.
        StatsSourceLabel = overview.ViaLabel ?? Loc.Get("L10N_Card_ViaLeetify");

        // WinRate is a fraction that gets multiplied by 100 here. For example, 0.534 becomes
        // "53%".
        WinRateText = overview.WinRate is double wr ? $"{wr * 100:0}%" : "—";
        MatchesText = overview.TotalMatches is int m ? m.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : "—";
        // The ratio gets two decimals, so 1.234 becomes "1.23".
        KdText = overview.RecentKd is double k ? k.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "—";
        RecentKdMatches = overview.RecentKdMatches;
        // The reaction time is shown as whole milliseconds, for example "540 ms".
        ReactionText = overview.ReactionTimeMs is int r ? $"{r} ms" : "—";
        LeetifyText = overview.LeetifyRating is double lr ? lr.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "—";
        // These values are already percentages and are not scaled, unlike WinRate. For example,
        // 72.6 becomes "73%".
        AimText = FormatPercent(overview.Aim);
        PositioningText = FormatPercent(overview.Positioning);
        UtilityText = FormatPercent(overview.Utility);
        ClutchText = FormatPercent(overview.Clutch);
        OpeningText = FormatPercent(overview.Opening);

        // The list is cleared and refilled in place, so bindings to this same collection instance
        // see the new rows.
        RecentMatches.Clear();
        foreach (var line in overview.RecentMatches)
            RecentMatches.Add(line);
    }

    /// <summary>
    /// A null value gives "—". Otherwise the value is rounded to a whole number with a percent sign
    /// and is not multiplied.
    /// </summary>
    private static string FormatPercent(double? value) =>
        value is double v ? $"{v:0}%" : "—";

    /// <summary>
    /// ColorConverter accepts strings such as "#9AA5B1". Text it cannot parse throws, and the
    /// exception is swallowed, as is any result that is not a Color. Both cases return MutedBrush.
    /// </summary>
    private static SolidColorBrush BrushFromHex(string hex)
    {
        try
        {
            if (ColorConverter.ConvertFromString(hex) is Color color)
                return new SolidColorBrush(color);
        }
        catch { }
        return MutedBrush;
    }

    /// <summary>
    /// Keeps the parsed colour's RGB but sets alpha to 0x26 (38 of 255), which gives a faint tint
    /// of the tier colour. Parse failures return MutedSoftBrush.
    /// </summary>
    private static SolidColorBrush TierSoftBrushFromHex(string hex)
    {
        try
        {
            if (ColorConverter.ConvertFromString(hex) is Color color)
                return new SolidColorBrush(Color.FromArgb(0x26, color.R, color.G, color.B));
        }
        catch { }
        return MutedSoftBrush;
    }

    /// <summary>
    /// Initial is the first character upper-cased in invariant culture, so "zeta" gives "Z". A
    /// null, empty or whitespace-only name gives "?".
    /// </summary>
    public void SetName(string name)
    {
        Name = name;
        Initial = string.IsNullOrWhiteSpace(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
    }

    /// <summary>
    /// Stashes the public ban counts and the time they were checked, then
    /// recomputes the surfaced VM booleans + texts.
    /// </summary>
    public void SetPublicBans(int publicVacBans, int publicGameBans, DateTime? checkedAt)
    {
        // Negative counts are clamped to zero, so PublicBanCount is never below zero.
        _publicVacBanCount = Math.Max(0, publicVacBans);
        _publicGameBanCount = Math.Max(0, publicGameBans);
        _publicBanCheckedAt = checkedAt;
        // The status is recomputed at once against the local clock, which matches the local
        // cooldown time built in RefreshFromBan.
        RefreshFromBan(DateTime.Now);
    }

    /// <summary>
    /// The sum of both public counts, so 1 VAC ban and 2 game bans give 3.
    /// </summary>
    public int PublicBanCount => _publicVacBanCount + _publicGameBanCount;
    /// <summary>
    /// Returns the checkedAt value exactly as it was passed to SetPublicBans.
    /// </summary>
    public DateTime? PublicBanCheckedAtUtc => _publicBanCheckedAt;

    /// <summary>
    /// Recompute all the VM properties dependent on the current ban state.
    /// </summary>
    public void RefreshFromBan(DateTime now)
    {
        // Converting to UTC and back always yields a Local-kind time. A Utc value is shifted to
        // local time, and an Unspecified one is taken as local. The result can then be compared
        // with the local now.
        var effectiveCooldownExpiration = _steamCooldownExpiration is { } ce
            ? ce.ToUniversalTime().ToLocalTime()
            : (DateTime?)null;
        // A single status built from the manual ban window, the cooldown, the cooldown level, the
        // current time and the public counts drives everything below.
        var status = AccountStatusSelector.Select(BanStartAt, BanEndAt, effectiveCooldownExpiration, _steamCooldownLevel, now, _publicVacBanCount, _publicGameBanCount);
        StatusKind = status.Kind;
        IsBanActive = status.HasActiveBan;
        HasActiveVacBan = status.IsVac;
        HasPublicBan = status.IsPublicBan;
        HasPublicGameBan = status.IsPublicGameBan;
        // When both kinds of public ban apply, the VAC text wins over the game-ban text.
        PublicBanText = status.IsPublicVac
            ? Loc.Get("L10N_Card_VacBanned")
            : status.IsPublicGameBan ? Loc.Get("L10N_Card_GameBan") : string.Empty;
        // The end time is exposed only while a ban is active. Otherwise it is null.
        ActiveBanEndAt = status.HasActiveBan ? status.End : null;
        _activeBanStart = status.Start;
        _activeBanStartEstimated = status.StartIsEstimated;
        NotifyDetailsRestrictionChanged();
        Progress = status.Progress;
        ProgressVisible = status.ProgressVisible;
        // "P0" formats with the current culture. For example, 0.42 gives "42%" under en-US.
        ProgressText = status.ProgressVisible ? status.Progress.ToString("P0") : string.Empty;
        EndDateText = status.HasActiveBan && status.End is { } e
            ? Loc.Format("L10N_Ban_Ends", e.ToString("dd MMM yyyy HH:mm"))
            : string.Empty;
        // Cooldown details count only when an expiration is known and the level is not 5.
        var hasCooldownInfo = _steamCooldownExpiration is not null && _steamCooldownLevel != 5;
        HasCooldownInfo = hasCooldownInfo;
        IsCooldownActive = status.IsCooldown;
        // The cooldown panel appears only for these four kinds, so an active manual VAC ban and
        // the default kind hide it.
        ShowCooldownPanel = hasCooldownInfo && status.Kind is
            AccountStatusKind.Cooldown or
            AccountStatusKind.Expired or
            AccountStatusKind.PublicVac or AccountStatusKind.PublicGameBan;
        // The title reads active while the cooldown runs, reads ended when the panel is shown for
        // another kind, and is otherwise empty.
        CooldownTitleText = status.IsCooldown
            ? Loc.Get("L10N_History_CooldownActive")
            : ShowCooldownPanel ? Loc.Get("L10N_History_CooldownEnded") : string.Empty;
        // The same time goes under the Ends key while the cooldown is active and under the Ended
        // key after it.
        CooldownEndText = hasCooldownInfo && effectiveCooldownExpiration is DateTime cooldownEnd
            ? Loc.Format(status.IsCooldown ? "L10N_Ban_Ends" : "L10N_History_Ended", cooldownEnd.ToString("dd MMM yyyy · HH:mm"))
            : string.Empty;

        // Vac and Cooldown match only when the status has an End. Without one they fall through to
        // the default branch and get the safe visuals.
        switch (status.Kind)
        {
            // Both public kinds are treated as permanent. They share the red visuals and differ
            // only in whether the banner and status text say VAC or game ban.
            case AccountStatusKind.PublicVac:
            case AccountStatusKind.PublicGameBan:
            {
                var publicVacNow = status.IsPublicVac;
                VacLevel = "None";
                TimeRemaining = Loc.Get("L10N_Ban_Permanent");
                StatusColor = "#FF4757";
                StatusGlyph = "\uE7BA";
                BanBannerTitle = Loc.Get(publicVacNow ? "L10N_Detail_VacBanActive" : "L10N_Detail_GameBanActive");
                BanBannerBrush = DangerBrush;
                StatusText = Loc.Get(publicVacNow ? "L10N_Card_VacBanned" : "L10N_Card_GameBan");
                StatusBrush = DangerBrush;
                StatusBorderBrush = DangerBorderBrush;
                StatusSoftBrush = DangerSoftBrush;
                TimelineBrush = TimelineBrushFor(RestrictionTimelineToneRules.ForStatus(status.Kind, status.Progress));
                LevelLabel = string.Empty;
                TotalDurationText = string.Empty;
                ShowNextLevel = false;
                NextLevelLabel = string.Empty;
                NextLevelDurationText = string.Empty;
                break;
            }
            // When the start is unknown it is assumed to be 7 days before the end. That makes the
            // duration exactly 7 days, which ComputeLevel maps to Level 2.
            case AccountStatusKind.Vac when status.End.HasValue:
            {
                var end = status.End!.Value;
                var start = status.Start ?? end.AddDays(-7);
                var duration = end - start;
                VacLevel = ComputeLevel(duration);
                TimeRemaining = FormatRemaining(end - now);
                StatusColor = "#E36B6B";
                StatusGlyph = "\uE7BA";
                BanBannerTitle = Loc.Get("L10N_Detail_VacBanActive");
                BanBannerBrush = DangerBrush;
                StatusText = Loc.Get("L10N_Dash_VacLive");
                StatusBrush = DangerBrush;
                StatusBorderBrush = DangerBorderBrush;
                StatusSoftBrush = DangerSoftBrush;
                TimelineBrush = TimelineBrushFor(RestrictionTimelineToneRules.ForStatus(status.Kind, status.Progress));
                // The level label is the upper-cased localized level text, and the total is the
                // full span from start to end.
                LevelLabel = VacLevel.ToUpperInvariant();
                TotalDurationText = FormatDuration(duration);
                // The level number is read back from the digits in the localized text. "Custom"
                // has no digits and yields null, and level 4 has nothing above it, so both hide
                // the next-level hint. For example, level 2 shows level 3 at 31 days.
                if (LevelNumber(VacLevel) is int lvl && lvl > 0 && lvl < 4)
                {
                    var (next, nextDur) = NextLevelThreshold(lvl);
                    ShowNextLevel = true;
                    NextLevelLabel = Loc.Format("L10N_Ban_LevelN", next);
                    NextLevelDurationText = FormatDuration(nextDur);
                }
                else
                {
                    ShowNextLevel = false;
                    NextLevelLabel = string.Empty;
                    NextLevelDurationText = string.Empty;
                }
                break;
            }
            case AccountStatusKind.Cooldown when status.End.HasValue:
            {
                var cooldown = status.End!.Value;
                // Only Steam cooldown levels 1 to 4 are shown as a numbered level. Any other value
                // shows the generic cooldown text.
                VacLevel = _steamCooldownLevel is { } cooldownLevel and > 0 and < 5
                    ? Loc.Format("L10N_Card_LevelN", _steamCooldownLevel.Value)
                    : Loc.Get("L10N_Ban_Cooldown");
                TimeRemaining = FormatRemaining(cooldown - now);
                StatusColor = "#F5B45A";
                StatusGlyph = "\uE823"; // clock
                BanBannerTitle = Loc.Get("L10N_Detail_CooldownActive");
                BanBannerBrush = WarningBrush;
                StatusText = Loc.Get("L10N_Ban_CooldownUpper");
                StatusBrush = WarningBrush;
                StatusBorderBrush = DangerBorderBrush;
                StatusSoftBrush = WarningSoftBrush;
                TimelineBrush = TimelineBrushFor(RestrictionTimelineToneRules.ForStatus(status.Kind, status.Progress));
                LevelLabel = _steamCooldownLevel is { } shownLevel and > 0 and < 5
                    ? Loc.Format("L10N_Ban_LevelN", _steamCooldownLevel.Value)
                    : string.Empty;
                TotalDurationText = string.Empty;
                ShowNextLevel = false;
                NextLevelLabel = string.Empty;
                NextLevelDurationText = string.Empty;
                break;
            }
            case AccountStatusKind.Expired:
                VacLevel = "None";
                TimeRemaining = Loc.Get("L10N_Dash_NoActiveBan");
                StatusColor = "#97A1B0";
                StatusGlyph = "\uE711";
                BanBannerTitle = Loc.Get("L10N_Detail_VacBanActive");
                BanBannerBrush = DangerBrush;
                StatusText = Loc.Get("L10N_Dash_Expired");
                StatusBrush = MutedBrush;
                StatusBorderBrush = MutedBorderBrush;
                StatusSoftBrush = MutedSoftBrush;
                TimelineBrush = TimelineBrushFor(RestrictionTimelineToneRules.ForStatus(status.Kind, status.Progress));
                LevelLabel = string.Empty;
                TotalDurationText = string.Empty;
                ShowNextLevel = false;
                NextLevelLabel = string.Empty;
                NextLevelDurationText = string.Empty;
                break;
            // Covers the kinds not listed above and any Vac or Cooldown status without an End,
            // showing the green safe state with no level details.
            default:
                VacLevel = "None";
                TimeRemaining = Loc.Get("L10N_Dash_NoActiveBan");
                StatusColor = "#63C38B";
                StatusGlyph = "\uE73E"; // check
                BanBannerTitle = Loc.Get("L10N_Detail_VacBanActive");
                BanBannerBrush = DangerBrush;
                StatusText = Loc.Get("L10N_Dash_Safe");
                StatusBrush = SuccessBrush;
                StatusBorderBrush = SuccessBorderBrush;
                StatusSoftBrush = SuccessSoftBrush;
                TimelineBrush = TimelineBrushFor(RestrictionTimelineToneRules.ForStatus(status.Kind, status.Progress));
                LevelLabel = string.Empty;
                TotalDurationText = string.Empty;
                ShowNextLevel = false;
                NextLevelLabel = string.Empty;
                NextLevelDurationText = string.Empty;
                break;
        }

        // Runs after the switch so that bindings re-read the derived ban properties once all the
        // fields above are written.
        NotifyBanInfoChanged();
    }

    /// <summary>
    /// Raises PropertyChanged for these names so bindings re-read their getters after
    /// RefreshFromBan.
    /// </summary>
    private void NotifyBanInfoChanged()
    {
        OnPropertyChanged(nameof(BanCount));
        OnPropertyChanged(nameof(HasBanInfo));
        OnPropertyChanged(nameof(HasRestrictionInfo));
        OnPropertyChanged(nameof(TimelineStartText));
        OnPropertyChanged(nameof(PublicBanCheckedAtUtc));
    }

    /// <summary>
    /// Appends a structured history item with full <see cref="DateTime"/> data.
    /// </summary>
    public void AddHistoryEntry(DateTime start, DateTime end, string level) =>
        AddHistoryEntry(start, end, level, notes: null);

    /// <summary>
    /// Like <see cref="AddHistoryEntry(DateTime, DateTime, string)"/> but seeds the
    /// entry's Notes field with a human-readable reason.
    /// </summary>
    public void AddHistoryEntry(DateTime start, DateTime end, string level, string? notes)
    {
        // The Range string, with minutes but no seconds, is the key that UpdateHistoryEntry and
        // RemoveHistoryEntry rebuild to find the entry. Two bans that start and end in the same
        // minutes therefore share a key.
        BanHistory.Add(new BanHistoryEntry
        {
            StartAt = start,
            EndAt   = end,
            Range   = $"{start:yyyy-MM-dd HH:mm} → {end:yyyy-MM-dd HH:mm}",
            Level   = level,
            Notes   = notes ?? string.Empty,
        });
    }

    /// <summary>
    /// Convenience overload for callers that only have a preformatted range.
    /// </summary>
    public void AddHistoryEntry(string range, string level)
    {
        // This entry has no StartAt or EndAt. Update and Remove can reach it only if its range
        // text exactly equals their generated format.
        BanHistory.Add(new BanHistoryEntry
        {
            Range = range,
            Level = level,
        });
    }

    /// <summary>
    /// Replaces the timestamps (and the displayed label) of a persisted history
    /// entry after the user tweaks a ban's start/end timestamps.
    /// </summary>
    public void UpdateHistoryEntry(DateTime oldStart, DateTime oldEnd, DateTime newStart, DateTime newEnd)
    {
        // The key is rebuilt from the old timestamps. Only the first matching entry is changed,
        // and with no match nothing changes, including the last-ban text.
        var oldRange = $"{oldStart:yyyy-MM-dd HH:mm} → {oldEnd:yyyy-MM-dd HH:mm}";
        for (int i = 0; i < BanHistory.Count; i++)
        {
            if (string.Equals(BanHistory[i].Range, oldRange, StringComparison.Ordinal))
            {
                BanHistory[i].StartAt = newStart;
                BanHistory[i].EndAt   = newEnd;
                BanHistory[i].Range   = $"{newStart:yyyy-MM-dd HH:mm} → {newEnd:yyyy-MM-dd HH:mm}";
                RefreshLastBanText();
                return;
            }
        }
    }

    /// <summary>
    /// Removes the persisted entry whose timestamps match the given pair.
    /// Returns false if no match is found.
    /// </summary>
    public bool RemoveHistoryEntry(DateTime start, DateTime end)
    {
        // Searches from the end, so among duplicate ranges the last one added is removed. Only one
        // entry is removed per call.
        var key = $"{start:yyyy-MM-dd HH:mm} → {end:yyyy-MM-dd HH:mm}";
        for (int i = BanHistory.Count - 1; i >= 0; i--)
        {
            if (string.Equals(BanHistory[i].Range, key, StringComparison.Ordinal))
            {
                BanHistory.RemoveAt(i);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Maps a duration to a level: 181 days or more is level 4, 31 days or more is level 3, 7 days
    /// or more is level 2, and 24 hours or more is level 1. Anything shorter gives the literal
    /// "Custom". For example, 30 days is level 2 and 31 days is level 3.
    /// </summary>
    public static string ComputeLevel(TimeSpan duration)
    {
        return duration switch
        {
            { TotalDays: >= 181 } => Loc.Get("L10N_Overlay_Level4"),
            { TotalDays: >= 31 } => Loc.Get("L10N_Overlay_Level3"),
            { TotalDays: >= 7 } => Loc.Get("L10N_Overlay_Level2"),
            { TotalHours: >= 24 } => Loc.Get("L10N_Overlay_Level1"),
            _ => "Custom"
        };
    }

    /// <summary>
    /// Joins every digit in the text, so "Level 2" gives 2. Empty text returns null, and text with
    /// no digits fails to parse and also returns null.
    /// </summary>
    private static int? LevelNumber(string level)
    {
        if (string.IsNullOrEmpty(level)) return null;
        var digits = new string(level.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// <summary>
    /// Returns the next level and its minimum duration, using the same thresholds as ComputeLevel.
    /// For example, 3 gives (4, 181 days). Any other input gives (0, zero), which RefreshFromBan
    /// never requests because it passes only 1 to 3.
    /// </summary>
    private static (int Level, TimeSpan Threshold) NextLevelThreshold(int current)
    {
        return current switch
        {
            1 => (2, TimeSpan.FromDays(7)),
            2 => (3, TimeSpan.FromDays(31)),
            3 => (4, TimeSpan.FromDays(181)),
            _ => (0, TimeSpan.Zero),
        };
    }
}
