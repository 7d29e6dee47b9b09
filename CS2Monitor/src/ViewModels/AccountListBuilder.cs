using CS2Monitor.Services;
using CS2Monitor.ViewModels;

namespace CS2Monitor.ViewModels;

/// <summary>Builds the flat list of rows for the account list: instead of nested
/// <c>CollectionViewGroup/ListCollectionView/GroupItem/Expander</c>, one flat sequence of
/// <see cref="AccountListRow"/>, where each group is a header row and the cards that belong to it
/// (a collapsed group has <see cref="AccountListRow.IsExpanded"/> <c>false</c>, and its cards are simply left
/// out of the list). Collapsing, sorting and filtering rebuild this same flat list from the same
/// <see cref="AccountCard"/>s. It uses no WPF, so unit tests cover it without starting the UI.</summary>
public static class AccountListBuilder
{
    /// <summary>The group key of the cards the user has put in no group.</summary>
    public const string UngroupedKey = "\0ungrouped";

    // Filter values: the view model and the tests use only these constants.
    public const int FilterAll = 0;
    /// <summary>
    /// These values are matched in MatchesDashboardFilter, so renumbering them changes which filter
    /// an existing selection means.
    /// </summary>
    public const int FilterPrime = 1;
    public const int FilterNonPrime = 2;
    public const int FilterCooldown = 3;
    public const int FilterSafe = 4;

    /// <summary>VAC and other bans.</summary>
    public const int FilterVac = 5;

    /// <summary>Expired restrictions (<see cref="AccountStatusKind.Expired"/>).</summary>
    public const int FilterExpired = 6;

    /// <summary>Whether the card <paramref name="card"/> passes the selected <paramref name="filter"/>
    /// (<see cref="FilterAll"/>/<see cref="FilterPrime"/>/<see cref="FilterNonPrime"/>/<see cref="FilterCooldown"/>/<see cref="FilterSafe"/>/<see cref="FilterVac"/>/<see cref="FilterExpired"/>).
    /// Prime means <see cref="AccountCard.SteamPrimeActive"/>. <see cref="FilterSafe"/>: cards without an active VAC.
    /// <see cref="FilterVac"/>: VAC and other bans. <see cref="FilterExpired"/>: expired ones.</summary>
    public static bool MatchesDashboardFilter(AccountCard card, int filter)
    {
        // A null card throws; any filter value not listed below, including FilterAll, lets every
        // card through.
        ArgumentNullException.ThrowIfNull(card);
        return filter switch
        {
            FilterPrime => card.SteamPrimeActive,
            FilterNonPrime => !card.SteamPrimeActive,
            FilterCooldown => card.StatusKind == AccountStatusKind.Cooldown,
            FilterSafe => !card.IsBanActive,
            FilterVac => card.StatusKind is AccountStatusKind.Vac or AccountStatusKind.PublicVac or AccountStatusKind.PublicGameBan
                or AccountStatusKind.GameBan or AccountStatusKind.OverwatchBan,
            FilterExpired => card.StatusKind == AccountStatusKind.Expired,
            _ => true,
        };
    }

    /// <summary>Builds the flat list of rows (group headers mixed with cards) from <paramref name="source"/>:
    /// first the filters (<paramref name="onlyBanned"/>, <paramref name="onlyCooldown"/>) and the sort, then the groups
    /// (in the order of <paramref name="groupOrder"/>, the others alphabetically), and last the cards without a group
    /// (under <paramref name="ungroupedLabel"/>). Inside each group the cards keep the sort order.
    /// A collapsed group is only its header row (<see cref="AccountListRow.IsExpanded"/>=<c>false</c>), without cards.</summary>
    public static System.Collections.Generic.List<AccountListRow> Build(
        System.Collections.Generic.IEnumerable<AccountCard> source,
        int sort,
        bool onlyBanned,
        bool onlyCooldown,
        System.Collections.Generic.IReadOnlySet<string> collapsedGroups,
        string ungroupedLabel,
        System.Collections.Generic.IReadOnlyList<string>? groupOrder = null,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? groupColors = null)
    {
        var rows = new System.Collections.Generic.List<AccountListRow>();
        System.Collections.Generic.IEnumerable<AccountCard> filtered = source;
        // Both flags narrow the list together, so a card must pass every flag that is on;
        // filtering runs before sorting and grouping, so group counts reflect the filtered set.
        if (onlyBanned) filtered = filtered.Where(c => c.HasBanInfo);
        if (onlyCooldown) filtered = filtered.Where(c => c.SteamCooldownActive);

        // The list is materialised once so that grouped and ungrouped cards below both come from
        // the same sorted order; grouping keeps this order inside each group.
        var sorted = Sort(filtered, sort).ToList();
        // Maps each group name to its first position in groupOrder, ignoring case; duplicate names
        // keep the earliest index. For ["B","a","b"] the result is B→0, a→1.
        var order = groupOrder == null
            ? null
            : groupOrder.Select((name, index) => (name, index))
                .GroupBy(x => x.name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().index, StringComparer.OrdinalIgnoreCase);
        // Copied with a case-insensitive comparer so that colour lookup matches group keys
        // regardless of case.
        var colors = groupColors == null
            ? null
            : new System.Collections.Generic.Dictionary<string, string>(groupColors, StringComparer.OrdinalIgnoreCase);
        // Group names are compared ignoring case, so "Main" and "main" merge; the key shown is
        // taken from the first card in sort order. Groups missing from groupOrder get int.MaxValue
        // and follow the listed ones alphabetically.
        var grouped = sorted.Where(c => !string.IsNullOrWhiteSpace(c.GroupNameText))
            .GroupBy(c => c.GroupNameText, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => order != null && order.TryGetValue(g.Key, out var index) ? index : int.MaxValue)
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var ungrouped = sorted.Where(c => string.IsNullOrWhiteSpace(c.GroupNameText)).ToList();
        foreach (var g in grouped)
            Append(rows, g.Key, g.Key, g.ToList(), collapsedGroups,
                colors != null && colors.TryGetValue(g.Key, out var color) ? color : string.Empty);
        // The ungrouped header also appears when there are no named groups, so an empty or fully
        // ungrouped list still shows one header, even with a count of 0.
        if (ungrouped.Count > 0 || grouped.Count == 0)
            Append(rows, UngroupedKey, ungroupedLabel, ungrouped, collapsedGroups, groupColorHex: string.Empty);
        return rows;
    }

    private static void Append(System.Collections.Generic.List<AccountListRow> rows, string key, string label,
        System.Collections.Generic.IReadOnlyList<AccountCard> cards, System.Collections.Generic.IReadOnlySet<string> collapsedGroups,
        string? groupColorHex)
    {
        // Collapsed state is looked up by key, not label, so the ungrouped section is matched by
        // UngroupedKey whatever its label text is. A null set means nothing is collapsed.
        var collapsed = collapsedGroups != null && collapsedGroups.Contains(key);
        rows.Add(new AccountListRow { IsHeader = true, Header = label, Count = cards.Count, GroupKey = key,
            GroupColorHex = groupColorHex ?? string.Empty, IsExpanded = !collapsed });
        // A collapsed group still reports its full card count in the header but adds no card rows.
        if (collapsed) return;
        foreach (var c in cards) rows.Add(new AccountListRow { Card = c });
    }

    /// <summary>The account's name for sorting: the nickname if one is set, otherwise <see cref="AccountCard.Name"/>.</summary>
    private static string DisplaySortName(AccountCard card)
        => !string.IsNullOrWhiteSpace(card.NicknameText) ? card.NicknameText.Trim() : card.Name ?? string.Empty;

    /// <summary>
    /// Falls back to the display name and then to Name, so cards without a login name still sort by
    /// a stable key.
    /// </summary>
    private static string LoginSortName(AccountCard card)
        => !string.IsNullOrWhiteSpace(card.SteamLoginName) ? card.SteamLoginName.Trim() : DisplaySortName(card);

    private static string SteamIdSortKey(AccountCard card)
        => card.SteamId ?? string.Empty;

    /// <summary>Orders the cards by the selected mode <paramref name="sort"/>.</summary>
    internal static System.Collections.Generic.IEnumerable<AccountCard> Sort(
        System.Collections.Generic.IEnumerable<AccountCard> cards, int sort)
        => sort switch
        {
            // Names can be equal, so without a secondary key the order would depend on the order of
            // iteration. That is why SteamID is ALWAYS the last key: the sort is total, and the list
            // does not "jump" on every refresh.
            1 => cards.OrderByDescending(DisplaySortName, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(SteamIdSortKey, StringComparer.OrdinalIgnoreCase),
            2 => cards.OrderBy(LoginSortName, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(SteamIdSortKey, StringComparer.OrdinalIgnoreCase),
            3 => cards.OrderByDescending(c => c.LastUsedUtc ?? DateTime.MinValue)
                      .ThenBy(DisplaySortName, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(SteamIdSortKey, StringComparer.OrdinalIgnoreCase),
            4 => cards.OrderByDescending(c => c.CreatedAtUtc)
                      .ThenBy(DisplaySortName, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(SteamIdSortKey, StringComparer.OrdinalIgnoreCase),
            5 => cards.OrderByDescending(c => c.PremierRatingValue ?? 0)
                      .ThenBy(DisplaySortName, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(SteamIdSortKey, StringComparer.OrdinalIgnoreCase),
            6 => cards.OrderByDescending(c => c.SteamLevelValue)
                      .ThenBy(DisplaySortName, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(SteamIdSortKey, StringComparer.OrdinalIgnoreCase),
            7 => cards.OrderByDescending(c => c.Cs2LevelValue)
                      .ThenBy(DisplaySortName, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(SteamIdSortKey, StringComparer.OrdinalIgnoreCase),
            8 => cards.OrderBy(c => c.SteamCooldownActive)
                      .ThenBy(DisplaySortName, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(SteamIdSortKey, StringComparer.OrdinalIgnoreCase),
            9 => cards.OrderBy(DisplaySortName, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(SteamIdSortKey, StringComparer.OrdinalIgnoreCase),
            10 => cards.OrderByDescending(c => c.Cs2XpValue ?? 0)
                      .ThenBy(DisplaySortName, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(SteamIdSortKey, StringComparer.OrdinalIgnoreCase),
            11 => cards.OrderBy(DisplaySortName, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(SteamIdSortKey, StringComparer.OrdinalIgnoreCase),
            12 => cards.OrderBy(c => c.CooldownExpirationUtc ?? DateTime.MaxValue)
                      .ThenBy(DisplaySortName, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(SteamIdSortKey, StringComparer.OrdinalIgnoreCase),
            _ => cards.OrderBy(DisplaySortName, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(SteamIdSortKey, StringComparer.OrdinalIgnoreCase),
        };
}
