using CS2Monitor.Localization;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// Pure calculations used by the UI: not tied to UI controls or timers,
/// so that the MainWindow and the AccountCard show exactly the same thing and the logic is testable.
/// </summary>
public static class SteamDisplay
{
    /// <summary>
    /// True when a cooldown has an expiration in the future. Steam invalidates (null) the final
    /// VacBan/Trade/Community cooldown once the account has waited it out, but the last known label
    /// may persist, so the UI relies on this to hide those chips instead of leaving the badge permanently lit.
    /// </summary>
    public static bool IsCooldownActive(DateTime? expirationUtc, DateTime nowUtc)
        => expirationUtc.HasValue && expirationUtc.Value.ToUniversalTime() > nowUtc;

    /// <summary>
    /// Returns an empty string for missing or past expirations, so callers can bind it directly and
    /// show nothing.
    /// </summary>
    public static string FormatRemaining(DateTime? expirationUtc, DateTime nowUtc)
    {
        if (!IsCooldownActive(expirationUtc, nowUtc)) return "";
        var remaining = expirationUtc.Value.ToUniversalTime() - nowUtc;
        // Guards the moment between the active check and the subtraction.
        if (remaining <= TimeSpan.Zero) return "";

        // Example: 1 day 5 hours 30 minutes shows as days=1, hours=5; minutes are dropped once a
        // day or more remains.
        if (remaining.TotalDays >= 1)   return Loc.Format("L10N_Cool_Left_Days", (int)remaining.TotalDays, remaining.Hours);
        if (remaining.TotalHours >= 1)  return Loc.Format("L10N_Cool_Left_Hours", (int)remaining.TotalHours, remaining.Minutes);
        if (remaining.TotalMinutes >= 1) return Loc.Format("L10N_Cool_Left_Minutes", (int)remaining.TotalMinutes);
        return Loc.Get("L10N_Main_LessThanMinute");
    }

    // 28 days since the last Wingman match.
    public static DateTime? WingmanExpiresAtUtc(DateTime? wingmanLastMatchUtc)
        => wingmanLastMatchUtc is { } dt ? dt.ToUniversalTime().AddDays(SteamStateReducer.WingmanInactivityDays) : null;

    // Competitive has the same 28-day cutoff as Wingman.
    public static DateTime? CompetitiveExpiresAtUtc(DateTime? competitiveLastMatchUtc)
        => competitiveLastMatchUtc is { } dt ? dt.ToUniversalTime().AddDays(SteamStateReducer.CompetitiveInactivityDays) : null;

    /// <summary>
    /// Remaining time of an expiration date, or null when it has already expired
    /// (or there is no date). Basis for the live color/urgency of the rank labels.
    /// </summary>
    public static TimeSpan? Remaining(DateTime? expirationUtc, DateTime nowUtc)
    {
        // Both null and past dates give null, so callers treat "no date" and "already expired" the
        // same way.
        if (expirationUtc is not { } dt) return null;
        var remaining = dt.ToUniversalTime() - nowUtc;
        return remaining > TimeSpan.Zero ? remaining : null;
    }

    /// <summary>"35d 2h" / "5h 12m" / "8m": the largest two units, without zeros.</summary>
    public static string FormatSpan(TimeSpan remaining)
    {
        // Example: 90 minutes gives "1h 30m" and 59 seconds gives the localized "less than a
        // minute" text.
        if (remaining <= TimeSpan.Zero) return "0m";
        if (remaining.TotalDays >= 1)   return $"{(int)remaining.TotalDays}d {remaining.Hours}h";
        if (remaining.TotalHours >= 1)  return $"{(int)remaining.TotalHours}h {remaining.Minutes}m";
        if (remaining.TotalMinutes >= 1) return $"{(int)remaining.TotalMinutes}m";
        return Loc.Get("L10N_Cool_LessThanMinute");
    }
}
