using CS2Monitor.ViewModels;

namespace CS2Monitor.ViewModels;

/// <summary>
/// Plain logic that matches a card against a search query (no WPF, so tests run fast).
/// An empty query counts as "matches every card".</summary>
public static class AccountSearch
{
    /// <summary>Whether the card matches the query by name, <c>SteamID</c> or profile (an empty query is always true).</summary>
    public static bool Matches(AccountCard card, string query)
    {
        // A blank or whitespace-only query matches every card; otherwise the query is trimmed
        // before a case-insensitive substring match.
        if (string.IsNullOrWhiteSpace(query)) return true;
        var q = query.Trim();
        // Null fields never match, so a card with no SteamId or profile URL can only match on its
        // name.
        return Contains(card.Name, q) || Contains(card.SteamId, q) || Contains(card.ProfileUrl, q);
    }

    /// <summary>A <see cref="StringComparison.OrdinalIgnoreCase"/> comparison (a correct case-insensitive comparison).</summary>
    public static bool Contains(string? haystack, string needle)
        => haystack is not null && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
}
