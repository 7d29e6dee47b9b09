/*
 * Updates an existing SQLite schema in two separate steps on one open connection. First it reads
 * the Accounts table's column list and drops any of the window-geometry columns named in
 * s_windowColumnNames, committing that in its own transaction. Then it reads the Settings table's
 * column list and, unless that list is empty, adds the geometry columns plus a fixed run of
 * preference columns inside a second transaction. Each step rolls back and rethrows on failure, so
 * a fault in the second step leaves the first step's drops in place.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace CS2Monitor.Services;

public sealed partial class DatabaseService
{
    /// <summary>
    /// Runs the Accounts cleanup and then the Settings additions in that order. On a rerun the
    /// dropped columns no longer appear in the Accounts listing and are skipped, and each Settings
    /// column is handed to AddColumnIfMissingAsync together with the names already read. No
    /// geometry values are copied from Accounts to Settings here.
    /// </summary>
    private static async Task MigrateSettingsAsync(SqliteConnection connection)
    {
        // Window geometry now lives in Settings; drop the old per-account copies.
        await using (var accountsTransaction = (SqliteTransaction)await connection.BeginTransactionAsync())
        {
            try
            {
                // Compared case-insensitively because SQLite treats identifiers
                // case-insensitively, so a stored "windowmaximized" still matches
                // "WindowMaximized".
                var accountColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                await using (var command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA table_info(Accounts);";
                    await using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                            accountColumns.Add(reader.GetString(1));
                    }
                }

                foreach (var column in s_windowColumnNames)
                {
                    // Only names that were actually listed are dropped, because dropping a column
                    // that is not there is an SQLite error that would abort every drop in this
                    // transaction.
                    if (!accountColumns.Contains(column))
                        continue;

                    await using var dropCommand = connection.CreateCommand();
                    // Enlisting each drop in the accounts transaction makes all the drops commit
                    // together or roll back together.
                    dropCommand.Transaction = accountsTransaction;
                    // The name is concatenated rather than bound because SQLite cannot take
                    // identifiers as parameters. The values come only from s_windowColumnNames,
                    // and each one has matched a listed column.
                    dropCommand.CommandText = "ALTER TABLE Accounts DROP COLUMN " + column + ";";
                    await dropCommand.ExecuteNonQueryAsync();
                }

                // Committed before Settings is touched, so these drops persist even if the
                // Settings step later throws.
                await accountsTransaction.CommitAsync();
            }
            catch
            {
                // Undoes any drops already made in this loop before the exception propagates to
                // the caller.
                await accountsTransaction.RollbackAsync();
                throw;
            }
        }

        // Same column listing as for Accounts. The set is passed on so each add can consult the
        // names that already exist.
        var settingsColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA table_info(Settings);";
            await using (var reader = await command.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                    settingsColumns.Add(reader.GetString(1));
            }
        }

        if (settingsColumns.Count == 0)
            return;

        await using var settingsTransaction = (SqliteTransaction)await connection.BeginTransactionAsync();
        try
        {
            foreach (var column in s_windowColumnNames)
            {
                // Geometry columns are nullable, so existing rows read NULL for them. The one
                // named WindowMaximized is typed INTEGER, and every other geometry column is REAL.
                var type = column == "WindowMaximized" ? "INTEGER NULL" : "REAL NULL";
                await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, column, type, "Settings");
            }

            // SQLite only allows ADD COLUMN with NOT NULL when a default is given, and existing
            // rows receive that default. For example, after this step an existing row reads 'en'
            // for Language and 5 for ConfirmationsPollMinutes.
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "Language", "TEXT NOT NULL DEFAULT 'en'", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "MinimizeToTray", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "ConfirmationsPollEnabled", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "ConfirmationsPollMinutes", "INTEGER NOT NULL DEFAULT 5", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "TradeOffersPollEnabled", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "TradeOffersPollMinutes", "INTEGER NOT NULL DEFAULT 5", "Settings");
            // Defaults vary per column and are what existing rows get. Here
            // ClipboardAutoClearSeconds becomes 25, NotifyToastSeconds 6 and
            // NotifyCoalesceThreshold 5.
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "ClipboardAutoClearSeconds", "INTEGER NOT NULL DEFAULT 25", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "CleanLaunchTraces", "INTEGER NOT NULL DEFAULT 0", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "AutoMarkDropClaimed", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "GcShowWeeklyDrop", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "GcShowWeeklyMission", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "GcShowStorageUnits", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "GcShowInventory", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "AccountsView", "INTEGER NOT NULL DEFAULT 0", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "HideNotes", "INTEGER NOT NULL DEFAULT 0", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "ListHideAccountName", "INTEGER NOT NULL DEFAULT 0", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "ListShowCooldownMarker", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "ListShowUnreadBadge", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "ListShowWeeklyDropMarker", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "AccountsSort", "INTEGER NOT NULL DEFAULT 0", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "QuickFilterOnlyBanned", "INTEGER NOT NULL DEFAULT 0", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "QuickFilterOnlyCooldown", "INTEGER NOT NULL DEFAULT 0", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "InfoShowVac", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "InfoShowSteamLevel", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "InfoShowOwnedGames", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "InfoShowSteamId", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "InfoShowPremier", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "InfoShowWingman", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "InfoShowCooldown", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "InfoShowWeeklyDrop", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "NotifyOnVacBan", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "NotifyOnVacLive", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "NotifyOnTradeBan", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "NotifyOnBanRemoved", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "NotifyOnCooldownStarted", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "NotifyOnCooldownEnded", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "NotifySurfaceCard", "INTEGER NOT NULL DEFAULT 1", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "NotifySurfaceToast", "INTEGER NOT NULL DEFAULT 1", "Settings");
            // Most flag-like columns default to 1. NotifySurfaceWindows, like the Login and
            // QuickFilter columns and HideNotes, defaults to 0.
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "NotifySurfaceWindows", "INTEGER NOT NULL DEFAULT 0", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "NotifyToastSeconds", "INTEGER NOT NULL DEFAULT 6", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "NotifyCoalesceThreshold", "INTEGER NOT NULL DEFAULT 5", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "LoginInvisible", "INTEGER NOT NULL DEFAULT 0", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "LoginDisableCloud", "INTEGER NOT NULL DEFAULT 0", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "LoginDisableNews", "INTEGER NOT NULL DEFAULT 0", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "LoginDisableRemotePlay", "INTEGER NOT NULL DEFAULT 0", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "LoginDisableWorkshop", "INTEGER NOT NULL DEFAULT 0", "Settings");
            await AddColumnIfMissingAsync(connection, settingsTransaction, settingsColumns, "LoginRememberPassword", "INTEGER NOT NULL DEFAULT 1", "Settings");

            // Commits every column added in this call at once, so Settings never ends up with only
            // part of this list.
            await settingsTransaction.CommitAsync();
        }
        catch
        {
            // Removes any columns added in this call and rethrows. The Accounts drops committed
            // earlier are not undone.
            await settingsTransaction.RollbackAsync();
            throw;
        }
    }
}
