/*
 * Keeps a global history of account events, capped at 1000 rows, and reads it back filtered and
 * collapsed. Writing skips entries with no dedupe key and entries that GlobalEventRules rejects.
 * In one transaction it then removes the account's older public-ban rows whose title matches,
 * inserts the entry, purges routine-check rows and trims the table to its newest 1000 rows.
 * Reading excludes routine-check rows again, can filter by account, and keeps only the newest row
 * for each account and collapse key.
 */
using CS2Monitor.Data.Models;
using Microsoft.Data.Sqlite;

namespace CS2Monitor.Services;

public sealed partial class DatabaseService
{
    public async Task AddGlobalEventAsync(
        AccountEventEntry entry, CancellationToken cancellationToken = default)
    {
        if (entry is null || string.IsNullOrWhiteSpace(entry.DedupeKey)) return;
        if (!GlobalEventRules.IsHistoryWorthy(entry)) return;

        await using var conn = await OpenAsync();
        await using var tx = await conn.BeginTransactionAsync(cancellationToken) as SqliteTransaction;

        // Uses the title as the match key, or EventKind when the title is blank. Given a title
        // "X", it deletes this account's rows whose lowercased title contains "x", so a new ban
        // entry replaces earlier ones instead of adding to them.
        if (EventTone.IsPublicBan(entry.EventKind, entry.Title))
        {
            var key = string.IsNullOrWhiteSpace(entry.Title) ? entry.EventKind ?? string.Empty : entry.Title;
            await using var prune = conn.CreateCommand();
            prune.Transaction = tx;
            prune.CommandText = @"
DELETE FROM GlobalEvents
WHERE AccountSteamId64 = $acc AND LOWER(Title) LIKE $title;
";
            prune.Parameters.AddWithValue("$acc", entry.AccountSteamId64 ?? string.Empty);
            prune.Parameters.AddWithValue("$title", "%" + key.ToLowerInvariant() + "%");
            await prune.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT OR IGNORE INTO GlobalEvents
(AccountSteamId64, EventKind, Title, Detail, WhenText, SortAtUtc,
 IsUpcoming, DedupeKey, CreatedUtc)
VALUES ($acc, $kind, $title, $detail, $when, $sort, $upcoming, $dedupe, $created);
";
            // A null account id is stored as an empty string.
            cmd.Parameters.AddWithValue("$acc", entry.AccountSteamId64 ?? string.Empty);
            cmd.Parameters.AddWithValue("$kind", entry.EventKind ?? string.Empty);
            cmd.Parameters.AddWithValue("$title", entry.Title ?? string.Empty);
            cmd.Parameters.AddWithValue("$detail", (object?)entry.Detail ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$when", entry.WhenText ?? string.Empty);
            cmd.Parameters.AddWithValue("$sort", entry.SortAtUtc.ToString("O"));
            cmd.Parameters.AddWithValue("$upcoming", entry.IsUpcoming ? 1 : 0);
            cmd.Parameters.AddWithValue("$dedupe", entry.DedupeKey);
            cmd.Parameters.AddWithValue("$created", entry.CreatedUtc.ToString("O"));
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (var prune = conn.CreateCommand())
        {
            prune.Transaction = tx;
            // Runs two statements. The first deletes any row whose title or kind equals
            // RoutineCheckTitle, ignoring case. The second keeps only the newest 1000 rows across
            // all accounts, ordered by SortAtUtc and then Id.
            prune.CommandText =
@"
DELETE FROM GlobalEvents
WHERE Title COLLATE NOCASE = $routine
   OR COALESCE(EventKind, '') COLLATE NOCASE = $routine;

DELETE FROM GlobalEvents
WHERE Id NOT IN (
    SELECT Id FROM GlobalEvents
    ORDER BY SortAtUtc DESC, Id DESC
    LIMIT 1000);
";
            prune.Parameters.AddWithValue("$routine", GlobalEventRules.RoutineCheckTitle);
            await prune.ExecuteNonQueryAsync(cancellationToken);
        }

        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Clamps the limit to the range 1 to MaxGlobalEvents, with a default of 200. A blank steamId64
    /// reads events for all accounts.
    /// </summary>
    public async Task<List<AccountEventEntry>> GetGlobalEventsAsync(
        int limit = 200,
        string? steamId64 = null,
        CancellationToken cancellationToken = default)
    {
        var results = new List<AccountEventEntry>();
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();

        // The routine-check filter is always present, so the WHERE clause is never empty. The
        // account filter is added only when an id is given. The filters are fixed text, and their
        // values are passed as parameters.
        var filters = new List<string>
        {
            "(Title COLLATE NOCASE <> $routine AND COALESCE(EventKind, '') COLLATE NOCASE <> $routine)"
        };
        if (!string.IsNullOrWhiteSpace(steamId64))
            filters.Add("AccountSteamId64 = $acc");

        cmd.CommandText = @"
SELECT Id, AccountSteamId64, EventKind, Title, Detail, WhenText,
       SortAtUtc, IsUpcoming, DedupeKey, CreatedUtc
FROM GlobalEvents
WHERE " + string.Join(" AND ", filters) + @"
ORDER BY SortAtUtc DESC, Id DESC
LIMIT $limit;
";
        cmd.Parameters.AddWithValue("$limit", Math.Max(1, Math.Min(limit, MaxGlobalEvents)));
        cmd.Parameters.AddWithValue("$routine", GlobalEventRules.RoutineCheckTitle);
        if (!string.IsNullOrWhiteSpace(steamId64))
            cmd.Parameters.AddWithValue("$acc", steamId64);
        var seenCollapsible = new HashSet<string>(StringComparer.Ordinal);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var item = new AccountEventEntry
            {
                Id = reader.GetInt64(0),
                AccountSteamId64 = reader.GetString(1),
                EventKind = reader.GetString(2),
                Title = reader.GetString(3),
                Detail = reader.IsDBNull(4) ? null : reader.GetString(4),
                WhenText = reader.GetString(5),
                SortAtUtc = ParseRoundtrip(reader.GetString(6)),
                IsUpcoming = reader.GetInt64(7) != 0,
                DedupeKey = reader.GetString(8),
                CreatedUtc = ParseRoundtrip(reader.GetString(9))
            };
            if (EventTone.IsCollapsible(item.EventKind, item.Title))
            {
                var key = item.AccountSteamId64 + "\u001F" + EventTone.CollapseKey(
                    item.EventKind, item.Title);
                if (!seenCollapsible.Add(key)) continue;
            }
            results.Add(item);
        }
        return results;
    }
}
