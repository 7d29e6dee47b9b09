using CS2Monitor.ViewModels;

namespace CS2Monitor.ViewModels;

/// <summary>
/// Чистая логика сопоставления карточки с запросом поиска (без WPF — для быстрых тестов).
/// Пустой запрос считается «совпадением для всех».</summary>
public static class AccountSearch
{
    /// <summary>Совпадает ли строка с запросом по имени, <c>SteamID</c> или профилю (пустой запрос — всегда истина).</summary>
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

    /// <summary>Сравнение <see cref="StringComparison.OrdinalIgnoreCase"/> (корректное сравнение без учёта регистра).</summary>
    public static bool Contains(string? haystack, string needle)
        => haystack is not null && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
}
