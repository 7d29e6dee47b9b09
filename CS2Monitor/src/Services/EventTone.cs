using CS2Monitor.Data.Models;

namespace CS2Monitor.Services;

/// <summary>
/// Classifies timeline events by their kind and title, so the account timeline, the global feed
/// and the database collapse, replace and colour them the same way.
/// </summary>
public static class EventTone
{
    public const string Neutral = "Neutral";
    public const string Danger = "Danger";
    public const string Warning = "Warning";
    public const string Success = "Success";

    /// <summary>
    /// Routine check notices and public ban notices describe a current state, so only the newest
    /// row of each is worth showing.
    /// </summary>
    public static bool IsCollapsible(string? kind, string? title) =>
        GlobalEventRules.IsRoutine(kind, title) || IsPublicBan(kind, title);

    /// <summary>The kind, or the title when the kind is blank, trimmed and lower-cased.</summary>
    public static string CollapseKey(string? kind, string? title) =>
        (string.IsNullOrWhiteSpace(kind) ? title ?? string.Empty : kind).Trim().ToLowerInvariant();

    /// <summary>A notice of a ban that Steam shows publicly (VAC or game ban) on the profile.</summary>
    public static bool IsPublicBan(string? kind, string? title)
    {
        var text = kind + " " + title;
        return Has(text, "public") && Has(text, "ban");
    }

    /// <summary>An event still ahead, such as the end of a running restriction.</summary>
    public static bool IsUpcoming(DateTime sortAtUtc, DateTime nowUtc) => sortAtUtc > nowUtc;

    public static string For(AccountEventEntry entry) => For(entry.EventKind, entry.Title);

    /// <summary>
    /// The colour key of an event: an ending or lifted restriction is Success, a ban Danger, a
    /// cooldown or expiry Warning, anything else Neutral.
    /// </summary>
    public static string For(string? kind, string? title)
    {
        var text = kind + " " + title;
        if (Has(text, "removed") || Has(text, "lifted") || Has(text, "ended")) return Success;
        if (Has(text, "ban") || Has(text, "vac")) return Danger;
        if (Has(text, "cooldown") || Has(text, "expire")) return Warning;
        return Neutral;
    }

    /// <summary>The dedupe key of an event that has none: its title and when-text.</summary>
    public static string DedupeFor(string title, string? when) =>
        title.Trim() + "|" + (when ?? string.Empty).Trim();

    private static bool Has(string text, string word) =>
        text.Contains(word, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Decides which account events also belong in the global history feed.</summary>
public static class GlobalEventRules
{
    /// <summary>The routine notice of a finished Steam check; the database purges it from the feed too.</summary>
    public const string RoutineCheckTitle = "Steam check complete";

    public static bool IsRoutine(string? kind, string? title) =>
        string.Equals(title, RoutineCheckTitle, StringComparison.OrdinalIgnoreCase)
        || string.Equals(kind, RoutineCheckTitle, StringComparison.OrdinalIgnoreCase);

    /// <summary>Every event with a title or kind except the routine check notice.</summary>
    public static bool IsHistoryWorthy(AccountEventEntry entry) =>
        entry is not null
        && !(string.IsNullOrWhiteSpace(entry.Title) && string.IsNullOrWhiteSpace(entry.EventKind))
        && !IsRoutine(entry.EventKind, entry.Title);
}
