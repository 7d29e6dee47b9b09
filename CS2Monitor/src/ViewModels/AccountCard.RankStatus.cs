/*
 * Turns an Account's stored Steam data into the card's display properties: CS2 level, owned games,
 * Premier rating, Wingman and Competitive rank status, per-map competitive detail and win rate.
 * The Apply methods cache the account they receive in fields (_lastSteamAccount,
 * _premierStatusSource, _wingmanStatusSource, _competitiveStatusSource, the games counts) and then
 * render from it. RefreshSteamClock re-renders the time-dependent parts from those cached accounts
 * against a supplied UTC time, so countdowns and expiry states change without fresh data. Status
 * logic comes from PremierConsistency, SteamDisplay and Cs2LevelService, and user-facing text
 * comes from Loc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services.Steam;

namespace CS2Monitor.ViewModels;

public partial class AccountCard : ObservableObject
{
    /// <summary>
    /// Premier, Wingman and Competitive text are recomputed from the accounts cached by the Apply
    /// methods. If ApplyPremierRating was never called, Premier is left unchanged, while a missing
    /// Wingman or Competitive source blanks that status line.
    /// </summary>
    public void RefreshSteamClock(DateTime nowUtc)
    {
        RefreshPremierStatus(nowUtc);
        RefreshWingmanStatus(_wingmanStatusSource, nowUtc);
        RefreshCompetitiveStatus(_competitiveStatusSource, nowUtc);
        if (_steamCooldownExpiration is not { } cooldown)
        {
            SteamCooldownActive = false;
            SteamCooldownText = Loc.Get("L10N_Card_NoActiveCooldown");
            return;
        }
        // The expiration is converted to UTC so it can be compared with nowUtc. An expiration
        // exactly equal to nowUtc already counts as over and shows the no-cooldown text.
        var utc = cooldown.ToUniversalTime();
        if (utc <= nowUtc)
        {
            SteamCooldownActive = false;
            SteamCooldownText = Loc.Get("L10N_Card_NoActiveCooldown");
            return;
        }
        SteamCooldownActive = true;
        var left = SteamDisplay.FormatRemaining(utc, nowUtc);
        // The message pairs the local expiry date with the remaining span that SteamDisplay
        // formats from the same UTC pair.
        SteamCooldownText = Loc.Format("L10N_Cooldown_Active", utc.ToLocalTime().ToString("dd MMM yyyy HH:mm"), left);
    }

    public void ApplyCs2Level(Account account)
    {
        // The account is kept so that ApplyCs2LevelBlock can re-render the level when only the
        // block reason changes.
        _lastSteamAccount = account;
        var loadedAt = account.Cs2LevelFetchedAt;
        // A null or zero level is treated as no level, so the card shows "—" instead of "0".
        var hasLevel = account.Cs2Level is > 0;
        // Staleness is checked only when a level exists, and it uses the current system clock
        // rather than a passed-in time.
        var stale = hasLevel && Cs2LevelService.IsStale(account, DateTime.UtcNow);
        SteamCs2LevelVisible = account.IsConnected;
        SteamCs2LevelStale = stale;
        SteamCs2LevelText = hasLevel ? account.Cs2Level!.Value.ToString(CultureInfo.InvariantCulture) : "—";
        SteamCs2LevelXpText = FormatCs2Xp(account.Cs2Xp);
        Cs2XpValue = account.Cs2Xp;
        // A block reason takes precedence over every other detail text. With level 20 and no
        // refresh token, for example, the detail is the no-token text together with 20 as the last
        // read level.
        if (Cs2LevelBlockText(_cs2LevelBlock) is { } blockText)
        {
            SteamCs2LevelDetailText = hasLevel
                ? Loc.Format("L10N_Card_LevelLastRead", blockText, account.Cs2Level!.Value)
                : blockText;
            return;
        }
        if (!hasLevel)
        {
            // With no level, a connected account says none was found and a disconnected one says
            // the level was never fetched.
            SteamCs2LevelDetailText = account.IsConnected ? Loc.Get("L10N_Card_Cs2LevelNone") : Loc.Get("L10N_Card_Cs2LevelNotFetched");
            return;
        }
        // When the fetch time is unknown, the detail refers to an earlier session instead of a
        // timestamp.
        var readAt = loadedAt is { } l ? l.ToLocalTime().ToString("d MMM HH:mm") : Loc.Get("L10N_Card_AnEarlierSession");
        SteamCs2LevelDetailText = stale
            ? Loc.Format("L10N_Card_LevelNotReconfirmed", account.Cs2Level!.Value, readAt)
            : Loc.Format("L10N_Card_LevelReadAt", account.Cs2Level!.Value, readAt);
    }

    // Shows why the level is invalid and renders the level again.
    public void ApplyCs2LevelBlock(Cs2LevelBlockReason reason)
    {
        // Returns early when the reason is unchanged, so repeated calls do not re-render. Before
        // any ApplyCs2Level call, the reason is only stored and takes effect on the next
        // ApplyCs2Level.
        if (_cs2LevelBlock == reason)
        {
            return;
        }
        _cs2LevelBlock = reason;
        if (_lastSteamAccount is { } account)
        {
            ApplyCs2Level(account);
        }
    }

    /// <summary>
    /// Only these two reasons produce text. Any other value yields null, which lets ApplyCs2Level
    /// fall through to the normal detail text.
    /// </summary>
    private static string? Cs2LevelBlockText(Cs2LevelBlockReason reason) => reason switch
    {
        Cs2LevelBlockReason.NoRefreshToken => Loc.Get("L10N_Card_Cs2NoToken"),
        Cs2LevelBlockReason.TokenMissingAccountName => Loc.Get("L10N_Card_Cs2TokenNoName"),
        _ => null,
    };

    /// <summary>
    /// Null or negative XP gives an empty string. Values below one million use grouped digits
    /// (999999 becomes "999,999 XP"); larger values become millions with two decimals (1234567
    /// becomes "1.23M XP"). The invariant culture keeps the separators fixed.
    /// </summary>
    private static string FormatCs2Xp(long? xp) =>
        xp is null or < 0 ? string.Empty :
        xp.Value < 1_000_000L
            ? xp.Value.ToString("N0", CultureInfo.InvariantCulture) + " XP"
            : (xp.Value / 1_000_000.0).ToString("0.00", CultureInfo.InvariantCulture) + "M XP";

    public void ApplyOwnedGames(Account account)
    {
        // Both values are copied into fields so that RefreshGamesText can weigh them against
        // _communityGamesCount, which this method leaves untouched.
        _ownedGamesCount = account.OwnedGamesCount;
        _ownedGamesFetchedAt = account.OwnedGamesFetchedAt;
        RefreshGamesText();
    }

    private void RefreshGamesText()
    {
        // The order of preference is a positive owned count, then a positive community count, then
        // a placeholder. An owned count of 0 therefore falls through to the community count.
        if (_ownedGamesCount is { } owned && owned > 0)
        {
            SteamGamesText = owned.ToString(CultureInfo.InvariantCulture);
            SteamGamesDetailText = _ownedGamesFetchedAt is { } fetched
                ? $"All Games ({owned}) · {fetched.ToLocalTime():d MMM HH:mm}"
                : Loc.Format("L10N_Card_AllGames", owned);
            return;
        }
        if (_communityGamesCount is { } community && community > 0)
        {
            SteamGamesText = community.ToString(CultureInfo.InvariantCulture);
            SteamGamesDetailText = Loc.Get("L10N_Card_GamesFromProfile");
            return;
        }
        SteamGamesText = "—";
        SteamGamesDetailText = Loc.Get("L10N_Card_GamesNotFetched");
    }

    private static string FormatWtl(int? wins, int? ties, int? losses, string mode)
    {
        // "—" appears only when all three values are null. If any one is present, the missing ones
        // become 0: wins 5 with the others null gives "mode 5/0/0 (W/T/L)".
        if (wins is null && ties is null && losses is null)
        {
            return "—";
        }
        return $"{mode} {wins ?? 0}/{ties ?? 0}/{losses ?? 0} (W/T/L)";
    }

    private void SetPremierRecord(int? wins, int? draws, int? losses)
    {
        // Uses the same all-null rule as FormatWtl, but fills three separate labels instead of one
        // combined string.
        if (wins is null && draws is null && losses is null)
        {
            SteamPremierWinsText = "—";
            SteamPremierDrawsText = "—";
            SteamPremierLossesText = "—";
            return;
        }
        SteamPremierWinsText = (wins ?? 0).ToString(CultureInfo.InvariantCulture);
        SteamPremierDrawsText = (draws ?? 0).ToString(CultureInfo.InvariantCulture);
        SteamPremierLossesText = (losses ?? 0).ToString(CultureInfo.InvariantCulture);
    }

    public void ApplyPremierRating(Account account, DateTime nowUtc)
    {
        // The account is cached so RefreshSteamClock can re-derive the Premier status as time
        // passes.
        _premierStatusSource = account;
        RenderPremierState(account, PremierStateFor(account, nowUtc), nowUtc);
    }

    private void RenderPremierState(Account account, PremierRatingStatus status, DateTime nowUtc)
    {
        _premierStatus = status;
        // The shown rating prefers the last known value over the current one.
        var showed = account.PremierLastKnownRating ?? account.PremierRating;
        // Expired and Unknown both hide the rating and use the warning brush. Any other status
        // shows either the unranked badge or the tier-coloured rating.
        var blocked = status == PremierRatingStatus.Expired || status == PremierRatingStatus.Unknown;
        SteamPremierExpired = blocked;
        DashboardPremierExpired = blocked;
        SteamPremierWatermarkText = PremierWatermarkText(status);
        DashboardPremierWatermarkText = SteamPremierWatermarkText;
        SteamPremierCaptionText = Loc.Get("L10N_Detail_PremierRating");
        SteamPremierStatusText = PremierStatusLine(account, nowUtc);
        OnPropertyChanged(nameof(PremierLastKnownText));
        SteamPremierStatusBrush = blocked ? WarningBrush : MutedBrush;
        // Stays null only while the status is the enum's default value. Otherwise it holds the
        // shown rating, even in the blocked case.
        _steamPremierRatingValue = status != default ? showed : null;
        if (blocked)
        {
            SteamPremierRatingText = "—";
            SteamPremierRatingVisible = false;
            SteamPremierUnrankedVisible = false;
            SteamPremierTierBrush = MutedBrush;
            SteamPremierTierSoftBrush = MutedSoftBrush;
            SteamPremierGradientBrush = null;
        }
        else if (showed is not > 0)
        {
            // Confirmed ELO 0 — unranked this season (not an unknown state).
            SteamPremierRatingText = "—";
            SteamPremierRatingVisible = false;
            SteamPremierUnrankedVisible = true;
            SteamPremierTierBrush = MutedBrush;
            SteamPremierTierSoftBrush = MutedSoftBrush;
            SteamPremierGradientBrush = null;
        }
        else
        {
            // The tier brushes depend on the rating value, which reaches this branch only when it
            // is greater than 0.
            var tier = PremierBrushes(showed.Value);
            SteamPremierRatingText = showed.Value.ToString("N0", CultureInfo.InvariantCulture);
            SteamPremierRatingVisible = true;
            SteamPremierUnrankedVisible = false;
            SteamPremierTierBrush = tier.Strong;
            SteamPremierTierSoftBrush = tier.Soft;
            SteamPremierGradientBrush = tier.Gradient;
        }
        SteamPremierColumnVisible = SteamPremierRatingVisible || SteamPremierUnrankedVisible || SteamPremierExpired;
        RefreshDashboardPremierLine(status);
        // Rating changes also refresh publish payload.
        RefreshPublicPremierElo();
    }

    /// <summary>
    /// Only Unknown and Expired produce a watermark; every other status clears it.
    /// </summary>
    private static string PremierWatermarkText(PremierRatingStatus status) => status switch
    {
        PremierRatingStatus.Unknown => Loc.Get("L10N_Dash_Unknown"),
        PremierRatingStatus.Expired => Loc.Get("L10N_Dash_Expired"),
        _ => string.Empty,
    };

    /// <summary>
    /// The last argument is 2 when the stored status is already Expired and 0 otherwise.
    /// PremierStatusLine passes exactly the same arguments, so the derived status and its text line
    /// agree.
    /// </summary>
    private static PremierRatingStatus PremierStateFor(Account account, DateTime nowUtc) =>
        PremierConsistency.DeriveStatus(
            account.PremierRating, account.PremierWins, account.PremierTies, account.PremierLosses,
            account.PremierLastKnownRating ?? account.PremierRating,
            account.PremierLastMatch,
            nowUtc,
            account.PremierRatingStatus == PremierRatingStatus.Expired ? 2 : 0);

    private static string PremierStatusLine(Account account, DateTime nowUtc)
    {
        return PremierConsistency.StatusLine(
            account.PremierRating, account.PremierWins, account.PremierTies, account.PremierLosses,
            account.PremierLastKnownRating ?? account.PremierRating,
            account.PremierLastMatch,
            nowUtc,
            account.PremierRatingStatus == PremierRatingStatus.Expired ? 2 : 0);
    }

    private void RefreshPremierStatus(DateTime nowUtc)
    {
        // Does nothing until ApplyPremierRating has supplied an account.
        if (_premierStatusSource is not { } account)
        {
            return;
        }
        RenderPremierState(account, PremierStateFor(account, nowUtc), nowUtc);
    }

    private static string WingmanStatusLine(Account account, DateTime nowUtc)
    {
        // Expired shows the expiry date when SteamDisplay can compute one from the last Wingman
        // match, and plain "expired" otherwise. Active shows the remaining span when one is
        // returned. Any other status gives an empty line.
        switch (account.WingmanRankStatus)
        {
        case RankStatus.Expired:
            return SteamDisplay.WingmanExpiresAtUtc(account.WingmanLastMatch) is { } weu
                ? Loc.Format("L10N_Status_ExpiredSince", weu.ToLocalTime().ToString("dd MMM yyyy"))
                : Loc.Get("L10N_Status_Expired");
        case RankStatus.Unknown:
            return Loc.Get("L10N_Status_Unknown");
        case RankStatus.Active:
            return SteamDisplay.Remaining(SteamDisplay.WingmanExpiresAtUtc(account.WingmanLastMatch), nowUtc) is { } left
                ? Loc.Format("L10N_Status_ActiveLeft", SteamDisplay.FormatSpan(left))
                : Loc.Get("L10N_Status_Active");
        default:
            return string.Empty;
        }
    }

    /// <summary>Status text from persisted state; fresh read happens in RefreshSteamClock.</summary>
    private void ApplyWingmanStatus(Account account, DateTime nowUtc)
    {
        // Caches the account as the Wingman source that RefreshSteamClock re-renders.
        _wingmanStatusSource = account;
        RefreshWingmanStatus(account, nowUtc);
    }

    private void RefreshWingmanStatus(Account? account, DateTime nowUtc)
    {
        // A null account clears the text but leaves the brush at its previous value.
        if (account is null)
        {
            SteamWingmanStatusText = string.Empty;
            return;
        }
        SteamWingmanStatusText = WingmanStatusLine(account, nowUtc);
        var errored = account.WingmanRankStatus is RankStatus.Expired or RankStatus.Unknown;
        SteamWingmanStatusBrush = errored ? WarningBrush : MutedBrush;
    }

    private static DateTime? CompetitiveLastMatchUtc(Account account, DateTime nowUtc)
    {
        // Only map rows that have a non-blank skill group and a positive skill-group id take part
        // in the choice.
        var maps = account.CompetitiveMapRanks?.Where(m => !string.IsNullOrWhiteSpace(m.SkillGroup) && m.SkillGroupId is > 0).ToList();
        if (maps is { Count: > 0 })
        {
            // Pick the current visible map instead of catalog-first zero-match row.
            var entry = maps.Where(m => m.LastMatchUtc is not { } lm || (nowUtc - lm.ToUniversalTime()).TotalDays < CompetitiveInactivityDays)
                           .OrderByDescending(m => m.SkillGroupId)
                           .FirstOrDefault()
                     ?? maps.OrderByDescending(m => m.SkillGroupId).FirstOrDefault();
            // The chosen row is preferably a recent one (no last match, or a last match within
            // CompetitiveInactivityDays) with the highest id; if none is recent, it is the highest
            // id overall. With a 30-day window, for example, id 12 played 40 days ago loses to id
            // 8 played 2 days ago.
            if (entry?.LastMatchUtc is { } t)
            {
                return t.ToUniversalTime();
            }
        }
        // Used when no map row qualifies or when the chosen row has no time, as can happen with a
        // recent-by-default row that has no last match.
        return account.LastMatch is { } last ? last.ToUniversalTime() : null;
    }

    private static string CompetitiveStatusLine(Account account, DateTime nowUtc)
    {
        // Both the Expired and Active branches use this one expiry, which is derived from the
        // selected last-match time.
        var expiresUtc = SteamDisplay.CompetitiveExpiresAtUtc(CompetitiveLastMatchUtc(account, nowUtc));
        switch (account.CompetitiveRankStatus)
        {
        case RankStatus.Expired:
            return expiresUtc is { } ceu
                ? Loc.Format("L10N_Status_ExpiredSince", ceu.ToLocalTime().ToString("dd MMM yyyy"))
                : Loc.Get("L10N_Status_Expired");
        case RankStatus.Unknown:
            return Loc.Get("L10N_Status_Unknown");
        case RankStatus.Active:
            return SteamDisplay.Remaining(expiresUtc, nowUtc) is { } left
                ? Loc.Format("L10N_Status_ActiveLeft", SteamDisplay.FormatSpan(left))
                : Loc.Get("L10N_Status_Active");
        default:
            return string.Empty;
        }
    }

    /// <summary>Status text from persisted state; fresh read happens in RefreshSteamClock.</summary>
    private void ApplyCompetitiveStatus(Account account, DateTime nowUtc)
    {
        // Caches the account as the Competitive source that RefreshSteamClock re-renders.
        _competitiveStatusSource = account;
        RefreshCompetitiveStatus(account, nowUtc);
    }

    private void RefreshCompetitiveStatus(Account? account, DateTime nowUtc)
    {
        // A null account clears the text but leaves the brush at its previous value.
        if (account is null)
        {
            SteamCompetitiveStatusText = string.Empty;
            return;
        }
        SteamCompetitiveStatusText = CompetitiveStatusLine(account, nowUtc);
        var errored = account.CompetitiveRankStatus is RankStatus.Expired or RankStatus.Unknown;
        SteamCompetitiveStatusBrush = errored ? WarningBrush : MutedBrush;
    }

    // Caption for the rank card while the fresh value is ineligible: "Last known — Silver II".
    private static string LastKnownRankLabel(string? skillGroup)
    {
        // A numeric id found in SkillGroupNames gives its name. Otherwise a blank value gives the
        // "none" caption, and any other text is shown as it is.
        if (int.TryParse(skillGroup, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) &&
            SkillGroupNames.TryGetValue(id, out var name))
        {
            return Loc.Format("L10N_Card_LastKnown", name);
        }
        return string.IsNullOrWhiteSpace(skillGroup) ? Loc.Get("L10N_Card_LastKnownNone") : Loc.Format("L10N_Card_LastKnown", skillGroup);
    }

    private void SetRankInfo(string? skillGroup, bool connected, string? lastKnownSkillGroup = null)
    {
        // While the skill group is expired, the level shows "—" and the caption uses the last
        // known group, falling back to the current one.
        if (_skillGroupExpired)
        {
            SteamRankLevelText = "—";
            SteamRankNameText = LastKnownRankLabel(lastKnownSkillGroup ?? skillGroup);
            return;
        }
        // A numeric id that is present in SkillGroupNames fills both the level number and the rank
        // name.
        if (int.TryParse(skillGroup, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) &&
            SkillGroupNames.TryGetValue(id, out var name))
        {
            SteamRankLevelText = id.ToString(CultureInfo.InvariantCulture);
            SteamRankNameText = name;
        }
        else if (string.IsNullOrWhiteSpace(skillGroup) && connected)
        {
            // Confirmed connected but no fresh rank data (e.g. wiped competitive stats
            // during first-grant cooldown): show unranked, not an error or a blank.
            SteamRankLevelText = "—";
            SteamRankNameText = Loc.Get("L10N_Dash_Unranked");
        }
        else
        {
            // A disconnected account with no skill group, or a group that is not a known numeric
            // id, ends here: the level shows the trimmed raw value or "—", and the name is blank.
            SteamRankLevelText = string.IsNullOrWhiteSpace(skillGroup) ? "—" : skillGroup.Trim();
            SteamRankNameText = string.Empty;
        }
    }

    private void ApplyCompetitiveMapDetail(Account account, DateTime nowUtc)
    {
        // Rows are sorted by skill-group id, highest first, with a missing id counted as 0. At
        // most four rows are listed; with six maps, for example, four are shown and the "more"
        // suffix reports 2.
        if (account.CompetitiveMapRanks is not { Count: > 0 } maps)
        {
            SteamCompMapDetailVisible = false;
            SteamCompMapDetailText = string.Empty;
            return;
        }
        var ordered = maps.OrderByDescending(m => m.SkillGroupId ?? 0).ToList();
        // No map is marked as current while the skill group is expired.
        var currentMap = _skillGroupExpired ? null : CurrentMapFor(account.SkillGroup, ordered);
        var parts = new List<string>();
        foreach (var m in ordered.Take(4))
        {
            var rank = RankNameFor(m.SkillGroup, account.IsConnected);
            if (string.IsNullOrEmpty(rank))
            {
                // Used when RankNameFor returns empty: a blank group shows as unranked, and
                // anything else shows its trimmed raw text.
                rank = string.IsNullOrWhiteSpace(m.SkillGroup) ? Loc.Get("L10N_Dash_Unranked") : m.SkillGroup!.Trim();
            }
            // A row is stale when its last match is at least CompetitiveInactivityDays before
            // nowUtc. Rows without a time are never stale.
            var stale = m.LastMatchUtc is { } lm && (nowUtc - lm).TotalDays >= CompetitiveInactivityDays;
            var isCurrent = currentMap is not null && SameMap(m.Map, currentMap);
            var line = m.Map + ": " + rank;
            // The current marker takes precedence, so a current map is never also marked hidden.
            if (isCurrent)
            {
                line += Loc.Get("L10N_Detail_Current");
            }
            else if (stale)
            {
                line += Loc.Get("L10N_Detail_Hidden");
            }
            parts.Add(line);
        }
        // Entries are joined with three spaces, and the overflow count is based on all map rows,
        // not just the rows shown.
        SteamCompMapDetailText = string.Join("   ", parts)
            + (maps.Count > 4 ? Loc.Format("L10N_Card_MoreCount", maps.Count - 4) : string.Empty);
        SteamCompMapDetailVisible = true;
    }

    /// <summary>Map the live competitive rank belongs to, matched by skill-group id.</summary>
    private static string? CurrentMapFor(string? skillGroup, List<CompetitiveMapEntry> ordered)
    {
        // Matches the trimmed skill-group string case-insensitively. Because the list is sorted
        // with the highest id first, that row wins when several rows share a group. Returns null
        // when the group is blank or nothing matches.
        if (string.IsNullOrWhiteSpace(skillGroup))
        {
            return null;
        }
        var key = skillGroup.Trim();
        return ordered.FirstOrDefault(m => string.Equals((m.SkillGroup ?? string.Empty).Trim(), key, StringComparison.OrdinalIgnoreCase))?.Map;
    }

    /// <summary>
    /// Null is treated as empty, so two null map names count as the same map.
    /// </summary>
    private static bool SameMap(string? a, string? b) =>
        string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    // Rate and its low/mid/high color.
    private static (string Text, double Percent, bool Known, SolidColorBrush Brush) DashboardRate(int? wins, int? draws, int? losses)
    {
        // All-null input, or a total of zero or less, gives an unknown rate. Math.Round rounds
        // halves to even, so 3 wins out of 8 (37.5) becomes 38 and gets the low brush, while 5 out
        // of 8 (62.5) becomes 62 and gets the high brush. The mid brush covers 40 to 59.
        if (wins is null && draws is null && losses is null)
        {
            return (string.Empty, 0, false, MutedBrush);
        }
        var total = (wins ?? 0) + (draws ?? 0) + (losses ?? 0);
        if (total <= 0)
        {
            return (string.Empty, 0, false, MutedBrush);
        }
        var pct = Math.Round(100.0 * (wins ?? 0) / total);
        var brush = pct >= 60 ? WinRateHighBrush : pct >= 40 ? WinRateMidBrush : WinRateLowBrush;
        return (pct.ToString("0", CultureInfo.InvariantCulture) + "%", pct, true, brush);
    }
}
