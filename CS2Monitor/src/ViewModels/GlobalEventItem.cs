using CS2Monitor.Data.Models;

namespace CS2Monitor.ViewModels;

/// <summary>
/// One row of the shared event feed: the same event a card's details page shows, with the account
/// it belongs to, since the feed mixes every account.
/// </summary>
public sealed record GlobalEventItem(string AccountSteamId64, string AccountName, AccountCard.DetailsEventItem Event)
{
    /// <summary>
    /// An account that is no longer tracked has no name to show, so its SteamID stands in.
    /// </summary>
    public static GlobalEventItem FromEntry(AccountEventEntry entry, IReadOnlyDictionary<string, string> names)
        => new(
            entry.AccountSteamId64,
            names.TryGetValue(entry.AccountSteamId64, out var name) ? name : entry.AccountSteamId64,
            AccountCard.FromEntry(entry));
}
