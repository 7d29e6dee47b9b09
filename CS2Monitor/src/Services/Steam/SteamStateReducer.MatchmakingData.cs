using CS2Monitor.Data.Models;

namespace CS2Monitor.Services.Steam;

public static partial class SteamStateReducer
{
    /// <summary>
    /// Copies what a successful check read onto the account. A value the page did not carry keeps
    /// the account's last known one; a rank that stops being reported expires only after
    /// <see cref="RankExpiryMissThreshold"/> checks in a row miss it, or once its last match is
    /// older than the mode's inactivity window.
    /// </summary>
    private static void ApplyData(Account account, MatchmakingData? data, RankExpiryState expiry)
    {
        if (data is null) return;
        var now = DateTime.UtcNow;

        // The level and acknowledgement belong to the cooldown row, so they are only read with it.
        if (data.CooldownExpirationUtc is { } cooldown)
        {
            account.CooldownExpirationUtc = cooldown;
            account.CooldownLevel = data.CooldownLevel ?? account.CooldownLevel;
            account.Acknowledged = data.Acknowledged;
        }

        // Premier
        var hadPremier = account.PremierRating is not null || account.PremierLastKnownRating is not null;
        account.PremierWins = data.PremierWins ?? account.PremierWins;
        account.PremierTies = data.PremierTies ?? account.PremierTies;
        account.PremierLosses = data.PremierLosses ?? account.PremierLosses;
        account.PremierLastMatch = data.PremierLastMatch ?? account.PremierLastMatch;
        account.PremierRegion = data.PremierRegion ?? account.PremierRegion;
        if (data.PremierRating is { } rating)
        {
            account.PremierRating = rating;
            if (rating > 0) account.PremierLastKnownRating = rating;
        }
        var premierMisses = expiry.PremierRatingMisses;
        var premierExpired = account.PremierRatingStatus == PremierRatingStatus.Expired;
        ApplyRankPresence(data.PremierRating is not null, hadPremier, ref premierMisses, ref premierExpired);
        expiry.PremierRatingMisses = premierMisses;
        var premierStatus = PremierConsistency.DeriveStatus(
            account.PremierRating, account.PremierWins, account.PremierTies, account.PremierLosses,
            account.PremierLastKnownRating, account.PremierLastMatch, now,
            premierExpired ? PremierConsistency.ExpiryMissThreshold : 0);
        if (premierStatus != account.PremierRatingStatus)
        {
            account.PremierRatingExpiredAt = premierStatus == PremierRatingStatus.Expired ? now : null;
            account.PremierRatingStatus = premierStatus;
            account.PremierRatingUpdatedAt = now;
        }

        // Competitive: the totals and the best skill group, then the per-map ranks.
        var hadSkill = !string.IsNullOrWhiteSpace(account.SkillGroup) || !string.IsNullOrWhiteSpace(account.LastKnownSkillGroup);
        var skillReported = !string.IsNullOrWhiteSpace(data.SkillGroup);
        account.CompetitiveWins = data.CompetitiveWins ?? account.CompetitiveWins;
        account.CompetitiveTies = data.CompetitiveTies ?? account.CompetitiveTies;
        account.CompetitiveLosses = data.CompetitiveLosses ?? account.CompetitiveLosses;
        account.LastMatch = data.LastMatch ?? account.LastMatch;
        account.Region = data.Region ?? account.Region;
        if (skillReported)
        {
            account.SkillGroup = data.SkillGroup;
            account.LastKnownSkillGroup = data.SkillGroup;
        }
        if (data.CompetitiveMaps is { Count: > 0 } maps)
            MergeCompetitiveMaps(account, maps, data.LastMatch);
        var skillMisses = expiry.SkillGroupMisses;
        var skillExpired = account.CompetitiveRankStatus == RankStatus.Expired;
        ApplyRankPresence(skillReported, hadSkill, ref skillMisses, ref skillExpired);
        expiry.SkillGroupMisses = skillMisses;
        // With per-map ranks the rank lives while any ranked map was played recently; without
        // them the account's last competitive match decides.
        var rankedMaps = account.CompetitiveMapRanks.Where(m => m.SkillGroupId is > 0).ToList();
        var inactive = rankedMaps.Count > 0
            ? !rankedMaps.Any(m => IsMapActive(m, now))
            : LastMatchExpired(account.LastMatch, CompetitiveInactivityDays);
        SetRankStatus(
            skillExpired || (skillReported && inactive) ? RankStatus.Expired
                : !string.IsNullOrWhiteSpace(account.SkillGroup) ? RankStatus.Active : RankStatus.NoRating,
            account.CompetitiveRankStatus, now,
            (status, expiredAt) => { account.CompetitiveRankStatus = status; account.CompetitiveRankExpiredAt = expiredAt; account.CompetitiveRankUpdatedAt = now; });

        // Wingman
        var hadWingman = !string.IsNullOrWhiteSpace(account.WingmanSkillGroup) || !string.IsNullOrWhiteSpace(account.LastKnownWingmanSkillGroup);
        var wingmanReported = !string.IsNullOrWhiteSpace(data.WingmanSkillGroup);
        account.WingmanWins = data.WingmanWins ?? account.WingmanWins;
        account.WingmanTies = data.WingmanTies ?? account.WingmanTies;
        account.WingmanLosses = data.WingmanLosses ?? account.WingmanLosses;
        account.WingmanLastMatch = data.WingmanLastMatch ?? account.WingmanLastMatch;
        account.WingmanRegion = data.WingmanRegion ?? account.WingmanRegion;
        if (wingmanReported)
        {
            account.WingmanSkillGroup = data.WingmanSkillGroup;
            account.LastKnownWingmanSkillGroup = data.WingmanSkillGroup;
        }
        var wingmanMisses = expiry.WingmanMisses;
        var wingmanExpired = account.WingmanRankStatus == RankStatus.Expired;
        ApplyRankPresence(wingmanReported, hadWingman, ref wingmanMisses, ref wingmanExpired);
        expiry.WingmanMisses = wingmanMisses;
        SetRankStatus(
            wingmanExpired || (wingmanReported && LastMatchExpired(account.WingmanLastMatch, WingmanInactivityDays)) ? RankStatus.Expired
                : !string.IsNullOrWhiteSpace(account.WingmanSkillGroup) ? RankStatus.Active : RankStatus.NoRating,
            account.WingmanRankStatus, now,
            (status, expiredAt) => { account.WingmanRankStatus = status; account.WingmanRankExpiredAt = expiredAt; account.WingmanRankUpdatedAt = now; });
    }

    /// <summary>
    /// Stores a changed status with its time, and the expiry time only while it is expired; an
    /// unchanged status keeps the time it was first reached.
    /// </summary>
    private static void SetRankStatus(RankStatus next, RankStatus current, DateTime now, Action<RankStatus, DateTime?> store)
    {
        if (next != current)
            store(next, next == RankStatus.Expired ? now : null);
    }
}
