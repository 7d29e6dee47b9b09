/*
 * Reads and writes three SQLite collections tied to accounts: a capped per-account event log,
 * per-account tag names, and named account groups. Each method opens its own connection through
 * OpenAsync and disposes it before returning, so the methods share no state beyond the database
 * and need no call order. Writes made of several statements (adding an event and pruning, or
 * replacing tags and mirroring them into the Accounts.Tags column) run in one transaction so their
 * steps commit together. Event reads collapse repeated collapsible entries so only the newest of
 * each collapse key is returned. Groups are keyed by trimmed name, and an insert that conflicts on
 * a name turns into an update.
 */
using CS2Monitor.Data.Models;
using Microsoft.Data.Sqlite;

namespace CS2Monitor.Services;

public sealed partial class DatabaseService
{
    /// <summary>
    /// Returns one account's events newest first, by SortAtUtc with Id breaking ties. The limit is
    /// clamped to the range 1 to MaxAccountEvents, so 0 becomes 1 and anything above the cap
    /// becomes the cap. Collapsing happens after the SQL LIMIT, so the list can hold fewer entries
    /// than the limit.
    /// </summary>
    public async Task<List<AccountEventEntry>> GetAccountEventsAsync(string steamId64, int limit = MaxAccountEvents)
    {
        var results = new List<AccountEventEntry>();
        // A null or blank id gives an empty list without opening a connection.
        if (string.IsNullOrWhiteSpace(steamId64)) return results;
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT Id, AccountSteamId64, EventKind, Title, Detail, WhenText,
       SortAtUtc, IsUpcoming, DedupeKey, CreatedUtc
FROM AccountEvents
WHERE AccountSteamId64 = $acc
ORDER BY SortAtUtc DESC, Id DESC
LIMIT $limit;
";
        cmd.Parameters.AddWithValue("$acc", steamId64);
        cmd.Parameters.AddWithValue("$limit", Math.Max(1, Math.Min(limit, MaxAccountEvents)));
        // Holds the collapse keys already taken. Rows arrive newest first, so the first row for a
        // key is its newest and later rows with that key are skipped.
        var seenCollapsible = new HashSet<string>(StringComparer.Ordinal);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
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
            // For example, three collapsible rows sharing one collapse key yield only the first
            // one read. Rows that are not collapsible are always added.
            if (EventTone.IsCollapsible(item.EventKind, item.Title))
            {
                var key = EventTone.CollapseKey(item.EventKind, item.Title);
                if (seenCollapsible.Add(key)) results.Add(item);
                continue;
            }
            results.Add(item);
        }
        return results;
    }

    /// <summary>
    /// Stores one event of an account and keeps only the account's newest MaxAccountEvents rows. An
    /// event the account already holds under the same dedupe key is ignored, as is one without an
    /// account or dedupe key. It takes the entry alone, so it can serve as the cards' event writer.
    /// </summary>
    public async Task AddAccountEventAsync(AccountEventEntry entry)
    {
        if (entry is null || string.IsNullOrWhiteSpace(entry.AccountSteamId64) || string.IsNullOrWhiteSpace(entry.DedupeKey)) return;

        await using var conn = await OpenAsync();
        // The insert and the prune share this transaction, so the cap is enforced in the same
        // commit as the new row.
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT OR IGNORE INTO AccountEvents
(AccountSteamId64, EventKind, Title, Detail, WhenText, SortAtUtc,
 IsUpcoming, DedupeKey, CreatedUtc)
VALUES ($acc, $kind, $title, $detail, $when, $sort, $upcoming, $dedupe, $created);
";
            cmd.Parameters.AddWithValue("$acc", entry.AccountSteamId64);
            // Null text fields are stored as empty strings, while a null Detail is stored as SQL
            // NULL.
            cmd.Parameters.AddWithValue("$kind", entry.EventKind ?? string.Empty);
            cmd.Parameters.AddWithValue("$title", entry.Title ?? string.Empty);
            cmd.Parameters.AddWithValue("$detail", (object?)entry.Detail ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$when", entry.WhenText ?? string.Empty);
            // ORDER BY SortAtUtc sorts these strings as text. Keeping every row in the same "O"
            // round-trip format keeps text order in line with time order.
            cmd.Parameters.AddWithValue("$sort", entry.SortAtUtc.ToString("O"));
            cmd.Parameters.AddWithValue("$upcoming", entry.IsUpcoming ? 1 : 0);
            cmd.Parameters.AddWithValue("$dedupe", entry.DedupeKey);
            cmd.Parameters.AddWithValue("$created", entry.CreatedUtc.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }

        await using (var prune = conn.CreateCommand())
        {
            prune.Transaction = tx;
            // Deletes every row of this account that falls outside the newest MaxAccountEvents,
            // using the same order as the reader. If the cap were 100 and the account held 101
            // rows, the oldest row goes. A newly inserted event that sorts older than all the kept
            // rows is itself removed.
            prune.CommandText = @"
DELETE FROM AccountEvents
WHERE AccountSteamId64 = $acc
  AND Id NOT IN (
    SELECT Id FROM AccountEvents
    WHERE AccountSteamId64 = $acc
    ORDER BY SortAtUtc DESC, Id DESC
    LIMIT $max);
";
            prune.Parameters.AddWithValue("$acc", entry.AccountSteamId64);
            prune.Parameters.AddWithValue("$max", MaxAccountEvents);
            await prune.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
    }

    /// <summary>
    /// Lists one account's tags sorted by name, ignoring case. A blank id gives an empty list.
    /// </summary>
    public async Task<List<AccountTagRow>> GetAccountTagsAsync(
        string steamId64, CancellationToken cancellationToken = default)
    {
        var results = new List<AccountTagRow>();
        if (string.IsNullOrWhiteSpace(steamId64)) return results;
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
@"
SELECT Id, AccountSteamId64, Name, Color, CreatedUtc
FROM AccountTags
WHERE AccountSteamId64 = $acc
ORDER BY Name COLLATE NOCASE;
";
        cmd.Parameters.AddWithValue("$acc", steamId64);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            results.Add(new AccountTagRow
            {
                Id = reader.GetInt64(0),
                AccountSteamId64 = reader.GetString(1),
                Name = reader.GetString(2),
                Color = reader.IsDBNull(3) ? null : reader.GetString(3),
                CreatedUtc = ParseRoundtrip(reader.GetString(4))
            });
        }
        return results;
    }

    /// <summary>
    /// Returns each distinct tag name used by any account, sorted without regard to case.
    /// </summary>
    public async Task<List<string>> GetAllKnownTagNamesAsync(CancellationToken cancellationToken = default)
    {
        var results = new List<string>();
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT DISTINCT Name FROM AccountTags ORDER BY Name COLLATE NOCASE;";
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken)) results.Add(reader.GetString(0));
        return results;
    }

    /// <summary>
    /// Replaces an account's tag set in full. It deletes all of the account's tag rows, inserts the
    /// normalized names, and writes them into Accounts.Tags. All three steps run in one transaction
    /// so the table and the column agree after commit.
    /// </summary>
    public async Task ReplaceAccountTagsAsync(
        string steamId64, IEnumerable<string> names, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(steamId64)) return;
        var normalized = TagRules.Normalize(names);
        // Every tag inserted in this call gets the same creation timestamp.
        var now = DateTime.UtcNow.ToString("O");

        await using var conn = await OpenAsync();
        await using var tx = await conn.BeginTransactionAsync(cancellationToken) as SqliteTransaction;

        // Clearing first means any old tag missing from the new list is removed, and an empty list
        // leaves the account with no tags.
        await using (var clear = conn.CreateCommand())
        {
            clear.Transaction = tx;
            clear.CommandText = "DELETE FROM AccountTags WHERE AccountSteamId64 = $acc;";
            clear.Parameters.AddWithValue("$acc", steamId64);
            await clear.ExecuteNonQueryAsync(cancellationToken);
        }

        foreach (var n in normalized)
        {
            await using var ins = conn.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = @"
INSERT OR IGNORE INTO AccountTags (AccountSteamId64, Name, Color, CreatedUtc)
VALUES ($acc, $name, NULL, $created);
";
            ins.Parameters.AddWithValue("$acc", steamId64);
            ins.Parameters.AddWithValue("$name", n);
            ins.Parameters.AddWithValue("$created", now);
            await ins.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (var upd = conn.CreateCommand())
        {
            upd.Transaction = tx;
            upd.CommandText = "UPDATE Accounts SET Tags = $tags WHERE SteamId64 = $acc;";
            // An empty set stores NULL rather than an empty string. For example, the names a and b
            // are stored as "a, b".
            upd.Parameters.AddWithValue(
                "$tags", normalized.Count > 0 ? string.Join(", ", normalized) : DBNull.Value);
            upd.Parameters.AddWithValue("$acc", steamId64);
            await upd.ExecuteNonQueryAsync(cancellationToken);
        }

        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Adds one tag after the same normalization that ReplaceAccountTagsAsync applies. If
    /// normalization yields nothing, the call returns without writing. This method leaves
    /// Accounts.Tags unchanged.
    /// </summary>
    public async Task AddAccountTagAsync(
        string steamId64, string name, CancellationToken cancellationToken = default)
    {
        var normalized = TagRules.Normalize(new[] { name }).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(steamId64) || normalized is null) return;
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
INSERT OR IGNORE INTO AccountTags (AccountSteamId64, Name, Color, CreatedUtc)
VALUES ($acc, $name, NULL, $created);
";
        cmd.Parameters.AddWithValue("$acc", steamId64);
        cmd.Parameters.AddWithValue("$name", normalized);
        cmd.Parameters.AddWithValue("$created", DateTime.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task DeleteAccountTagAsync(
        string steamId64, string name, CancellationToken cancellationToken = default)
    {
        // Matches the trimmed name exactly as given, with no normalization applied here.
        if (string.IsNullOrWhiteSpace(steamId64) || string.IsNullOrWhiteSpace(name)) return;
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM AccountTags WHERE AccountSteamId64 = $acc AND Name = $name;";
        cmd.Parameters.AddWithValue("$acc", steamId64);
        cmd.Parameters.AddWithValue("$name", name.Trim());
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Lists all groups by SortOrder, then by name ignoring case. UpdatedUtc comes back null when
    /// the column is NULL.
    /// </summary>
    public async Task<List<AccountGroupRow>> GetAccountGroupsAsync(
        CancellationToken cancellationToken = default)
    {
        var results = new List<AccountGroupRow>();
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT Id, Name, Color, Description, SortOrder, IsCollapsed, CreatedUtc, UpdatedUtc
FROM AccountGroups
ORDER BY SortOrder, Name COLLATE NOCASE;
";
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            results.Add(new AccountGroupRow
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                Color = reader.IsDBNull(2) ? null : reader.GetString(2),
                Description = reader.IsDBNull(3) ? null : reader.GetString(3),
                SortOrder = reader.GetInt32(4),
                IsCollapsed = reader.GetInt64(5) != 0,
                CreatedUtc = ParseRoundtrip(reader.GetString(6)),
                UpdatedUtc = reader.IsDBNull(7) ? null : ParseRoundtrip(reader.GetString(7))
            });
        }
        return results;
    }

    public async Task UpsertAccountGroupAsync(
        AccountGroupRow group, CancellationToken cancellationToken = default)
    {
        // A null group or one with a blank name is ignored.
        if (group is null || string.IsNullOrWhiteSpace(group.Name)) return;
        var now = DateTime.UtcNow.ToString("O");
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        // On a name conflict, every column except CreatedUtc is overwritten, so the group keeps
        // its first creation time.
        cmd.CommandText = @"
INSERT INTO AccountGroups (Name, Color, Description, SortOrder, IsCollapsed, CreatedUtc, UpdatedUtc)
VALUES ($name, $color, $description, $order, $collapsed, $created, $updated)
ON CONFLICT(Name) DO UPDATE SET
    Color = excluded.Color,
    Description = excluded.Description,
    SortOrder = excluded.SortOrder,
    IsCollapsed = excluded.IsCollapsed,
    UpdatedUtc = excluded.UpdatedUtc;
";
        cmd.Parameters.AddWithValue("$name", group.Name.Trim());
        cmd.Parameters.AddWithValue("$color", (object?)group.Color ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$description", (object?)group.Description ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$order", group.SortOrder);
        cmd.Parameters.AddWithValue("$collapsed", group.IsCollapsed ? 1 : 0);
        cmd.Parameters.AddWithValue("$created", group.CreatedUtc.ToString("O"));
        // A missing UpdatedUtc falls back to the current UTC time.
        cmd.Parameters.AddWithValue("$updated", group.UpdatedUtc?.ToString("O") ?? now);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Creates a bare group with no color or description and SortOrder 0 when the name is unknown.
    /// For an existing group it changes only IsCollapsed and UpdatedUtc.
    /// </summary>
    public async Task SetAccountGroupCollapsedAsync(
        string name, bool collapsed, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        var now = DateTime.UtcNow.ToString("O");
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO AccountGroups (Name, Color, Description, SortOrder, IsCollapsed, CreatedUtc, UpdatedUtc)
VALUES ($name, NULL, NULL, 0, $collapsed, $now, $now)
ON CONFLICT(Name) DO UPDATE SET
    IsCollapsed = excluded.IsCollapsed,
    UpdatedUtc = excluded.UpdatedUtc;
";
        cmd.Parameters.AddWithValue("$name", name.Trim());
        cmd.Parameters.AddWithValue("$collapsed", collapsed ? 1 : 0);
        cmd.Parameters.AddWithValue("$now", now);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Deletes by trimmed name. If no group matches, nothing changes.
    /// </summary>
    public async Task DeleteAccountGroupAsync(
        string name, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM AccountGroups WHERE Name = $name;";
        cmd.Parameters.AddWithValue("$name", name.Trim());
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }
}
