/*
 * Stores and reads trade-offer snapshots, a capped trade audit log and account deletions in
 * SQLite, as one part of the database service. Each method opens its own connection through
 * OpenAsync. The three writing methods each run their statements in a single transaction that
 * commits only at the end. Timestamps are saved as round-trip "O" strings and parsed back with
 * ParseRoundtrip. Enum values are saved as their names and matched case-insensitively on read,
 * with a fallback member for any text that does not match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CS2Monitor.Data.Models;
using Microsoft.Data.Sqlite;

namespace CS2Monitor.Services;

public sealed partial class DatabaseService
{
    /// <summary>
    /// Replaces the locally cached offer list for one account with the given snapshot.
    /// </summary>
    public async Task ReplaceTradeOffersAsync(
        string accountSteamId64,
        IEnumerable<TradeOfferRow> rows)
    {
        await using var connection = await OpenAsync();
        // The delete and all inserts share this transaction. If any insert throws, the transaction
        // is disposed without a commit and rolls back, so the account keeps its previous offers
        // instead of being left half-filled.
        await using var tx = (SqliteTransaction)await connection.BeginTransactionAsync();

        await using (var clear = connection.CreateCommand())
        {
            clear.Transaction = tx;
            clear.CommandText = "DELETE FROM TradeOffers WHERE AccountSteamId64 = $acc;";
            clear.Parameters.AddWithValue("$acc", accountSteamId64);
            // Only this account's rows are cleared; other accounts' cached offers stay. An empty
            // rows sequence therefore leaves the account with no offers.
            await clear.ExecuteNonQueryAsync();
        }

        // Rows is enumerated once, inside the open transaction.
        foreach (var row in rows)
        {
            await using var insert = connection.CreateCommand();
            insert.Transaction = tx;
            insert.CommandText = """
INSERT INTO TradeOffers
    (AccountSteamId64, AccountName, OfferId, Direction, PartnerSteamId64, State, Message,
     ItemSummary, CreatedUtc, UpdatedUtc, ExpiresUtc, FetchedAtUtc, ValueGiveUsd, ValueReceiveUsd, ItemsJson)
VALUES
    ($acc, $name, $offer, $dir, $partner, $state, $message, $summary, $created, $updated, $expires, $fetched, $give, $receive, $items);
""";
            insert.Parameters.AddWithValue("$acc", accountSteamId64);
            // Null text fields become empty strings, so the read side can call GetString on these
            // columns without a null check.
            insert.Parameters.AddWithValue("$name", row.AccountName ?? string.Empty);
            insert.Parameters.AddWithValue("$offer", row.OfferId);
            // The direction is stored as the enum name, which GetTradeOffersAsync compares against
            // "Sent" when reading it back.
            insert.Parameters.AddWithValue("$dir", row.Direction.ToString());
            insert.Parameters.AddWithValue("$partner", row.PartnerSteamId64 ?? string.Empty);
            insert.Parameters.AddWithValue("$state", row.State);
            insert.Parameters.AddWithValue("$message", row.Message ?? string.Empty);
            insert.Parameters.AddWithValue("$summary", row.ItemSummary ?? string.Empty);
            // Missing timestamps and prices are stored as SQL NULL rather than a default value,
            // and the reads map NULL back to null. Dates go in the round-trip "O" form, as in the
            // other tables, so they read back as UTC.
            insert.Parameters.AddWithValue("$created", (object?)row.CreatedUtc?.ToString("O") ?? DBNull.Value);
            insert.Parameters.AddWithValue("$updated", (object?)row.UpdatedUtc?.ToString("O") ?? DBNull.Value);
            insert.Parameters.AddWithValue("$expires", (object?)row.ExpiresUtc?.ToString("O") ?? DBNull.Value);
            // FetchedAtUtc is not nullable and is always written. It is the primary sort key when
            // the offers are read back.
            insert.Parameters.AddWithValue("$fetched", row.FetchedAtUtc.ToString("O"));
            insert.Parameters.AddWithValue("$give", (object?)row.ValueGiveUsd ?? DBNull.Value);
            insert.Parameters.AddWithValue("$receive", (object?)row.ValueReceiveUsd ?? DBNull.Value);
            // The item list is stored as one JSON text column and restored with DeserializeItems
            // on read.
            insert.Parameters.AddWithValue("$items", TradeOfferRow.SerializeItems(row.Items));
            await insert.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
    }

    /// <summary>
    /// Loads all locally cached trade offers, newest-fetched first (across all accounts).
    /// </summary>
    public async Task<List<TradeOfferRow>> GetTradeOffersAsync()
    {
        var list = new List<TradeOfferRow>();

        await using var connection = await OpenAsync();
        await using var cmd = connection.CreateCommand();
        // The "O" timestamps are compared as text, which follows time order when they share an
        // offset. Id DESC breaks ties between rows from the same snapshot, since they carry the
        // same FetchedAtUtc.
        cmd.CommandText = """
SELECT Id, AccountSteamId64, AccountName, OfferId, Direction, PartnerSteamId64, State,
       Message, ItemSummary, CreatedUtc, UpdatedUtc, ExpiresUtc, FetchedAtUtc,
       ValueGiveUsd, ValueReceiveUsd, ItemsJson
FROM TradeOffers
ORDER BY FetchedAtUtc DESC, Id DESC;
""";

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Any direction text other than "Sent" maps to Received. The prices are read as double
            // and cast to decimal, and NULL maps back to null.
            list.Add(new TradeOfferRow
            {
                Id = reader.GetInt64(0),
                AccountSteamId64 = reader.GetString(1),
                AccountName = reader.GetString(2),
                OfferId = reader.GetString(3),
                Direction = string.Equals(reader.GetString(4), nameof(TradeOfferDirection.Sent), StringComparison.OrdinalIgnoreCase)
                    ? TradeOfferDirection.Sent
                    : TradeOfferDirection.Received,
                PartnerSteamId64 = reader.GetString(5),
                State = reader.GetInt32(6),
                Message = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                ItemSummary = reader.GetString(8),
                CreatedUtc = ReadNullableDateTime(reader, 9),
                UpdatedUtc = ReadNullableDateTime(reader, 10),
                ExpiresUtc = ReadNullableDateTime(reader, 11),
                FetchedAtUtc = ParseRoundtrip(reader.GetString(12)),
                ValueGiveUsd = reader.IsDBNull(13) ? null : (decimal)reader.GetDouble(13),
                ValueReceiveUsd = reader.IsDBNull(14) ? null : (decimal)reader.GetDouble(14),
                Items = TradeOfferRow.DeserializeItems(reader.IsDBNull(15) ? null : reader.GetString(15))
            });
        }

        return list;
    }

    /// <summary>Records a trade action result, keeping only the newest 1000 entries.</summary>
    public async Task AddTradeAuditAsync(TradeAuditEntry entry)
    {
        await using var connection = await OpenAsync();
        // The insert and the prune share one transaction, so the log never commits above its cap.
        await using var tx = (SqliteTransaction)await connection.BeginTransactionAsync();

        await using (var insert = connection.CreateCommand())
        {
            insert.Transaction = tx;
            insert.CommandText = """
INSERT INTO TradeAudit (AccountSteamId64, AccountName, OfferId, Action, Result, AtUtc)
VALUES ($acc, $name, $offer, $action, $result, $at);
""";
            insert.Parameters.AddWithValue("$acc", entry.AccountSteamId64);
            insert.Parameters.AddWithValue("$name", entry.AccountName ?? string.Empty);
            insert.Parameters.AddWithValue("$offer", entry.OfferId ?? string.Empty);
            insert.Parameters.AddWithValue("$action", entry.Action.ToString());
            insert.Parameters.AddWithValue("$result", entry.Result ?? string.Empty);
            insert.Parameters.AddWithValue("$at", entry.AtUtc.ToString("O"));
            await insert.ExecuteNonQueryAsync();
        }

        await using (var prune = connection.CreateCommand())
        {
            prune.Transaction = tx;
            // The newest 1000 rows by Id are kept across all accounts, not per account. For
            // example, with 1000 rows present, inserting one more deletes the row with the lowest
            // Id.
            prune.CommandText = """
DELETE FROM TradeAudit
WHERE Id NOT IN (SELECT Id FROM TradeAudit ORDER BY Id DESC LIMIT 1000);
""";
            await prune.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
    }

    /// <summary>Loads the most recent trade audit entries, newest first.</summary>
    public async Task<List<TradeAuditEntry>> GetTradeAuditAsync(int limit = 200)
    {
        var list = new List<TradeAuditEntry>();

        await using var connection = await OpenAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT Id, AccountSteamId64, AccountName, OfferId, Action, Result, AtUtc
FROM TradeAudit
ORDER BY Id DESC
LIMIT $limit;
""";
        // Zero or negative limits become 1; for example, -5 gives LIMIT 1. In SQLite a negative
        // LIMIT means no limit, so without this clamp a bad argument would return the whole table.
        cmd.Parameters.AddWithValue("$limit", Math.Max(1, limit));

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var actionText = reader.GetString(4);
            // "Declined" and "Cancelled" are matched by name, and every other text falls back to
            // Accepted.
            list.Add(new TradeAuditEntry
            {
                Id = reader.GetInt64(0),
                AccountSteamId64 = reader.GetString(1),
                AccountName = reader.GetString(2),
                OfferId = reader.GetString(3),
                Action = string.Equals(actionText, nameof(TradeAuditAction.Declined), StringComparison.OrdinalIgnoreCase)
                    ? TradeAuditAction.Declined
                    : string.Equals(actionText, nameof(TradeAuditAction.Cancelled), StringComparison.OrdinalIgnoreCase)
                        ? TradeAuditAction.Cancelled
                        : TradeAuditAction.Accepted,
                Result = reader.GetString(5),
                AtUtc = ParseRoundtrip(reader.GetString(6))
            });
        }

        return list;
    }

    /// <summary>
    /// These names are interpolated directly into the DELETE in DeleteAccountAsync, so each listed
    /// table must have an AccountSteamId64 column. Only these fixed names ever reach the SQL text.
    /// </summary>
    private static readonly string[] PerAccountTables =
    {
        "AccountEvents", "GlobalEvents", "AccountTags", "TradeOffers", "TradeAudit", "ConfAudit", "AutoApproveRules"
    };

    private static readonly string[] s_windowColumnNames =
    {
        "WindowLeft", "WindowTop", "WindowWidth", "WindowHeight", "WindowMaximized"
    };

    /// <summary>
    /// Per-account rows are removed by Steam ID, and the Accounts row is removed by its numeric Id.
    /// Both steps run in one transaction, so a failure partway through rolls back all of the
    /// deletes.
    /// </summary>
    public async Task DeleteAccountAsync(string steamId64, long accountId)
    {
        await using var connection = await OpenAsync();
        await using var tx = (SqliteTransaction)await connection.BeginTransactionAsync();

        // A null or blank Steam ID skips the purge, leaving only the Accounts row to be deleted.
        if (!string.IsNullOrWhiteSpace(steamId64))
        {
            foreach (var table in PerAccountTables)
            {
                await using var purge = connection.CreateCommand();
                purge.Transaction = tx;
                purge.CommandText = $"DELETE FROM {table} WHERE AccountSteamId64 = $acc;";
                purge.Parameters.AddWithValue("$acc", steamId64);
                await purge.ExecuteNonQueryAsync();
            }
        }

        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "DELETE FROM Accounts WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", accountId);
        await cmd.ExecuteNonQueryAsync();

        // Nothing is deleted until this commit. If the transaction is disposed earlier, every
        // purge above is rolled back.
        await tx.CommitAsync();
    }
}
