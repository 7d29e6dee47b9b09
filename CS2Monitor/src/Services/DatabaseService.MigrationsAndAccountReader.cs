using CS2Monitor.Data.Models;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace CS2Monitor.Services;

public sealed partial class DatabaseService
{
    /// <summary>
    /// Adds any missing Accounts columns, renames the legacy SteamId column, fills new status and
    /// last-known columns from older data, clears some stored errors and ensures the unique
    /// SteamId64 index. On a table that is already up to date, only the error cleanup and the IF
    /// NOT EXISTS index statement still run.
    /// </summary>
    private static async Task MigrateAccountsAsync(SqliteConnection connection)
    {
        // SQLite treats identifiers without regard to case, so the set does too; a column stored
        // as "steamid" still counts as SteamId.
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = "PRAGMA table_info(Accounts);";
            await using var reader = await pragma.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Ordinal 1 of each table_info row is the column name.
                columns.Add(reader.GetString(1));
            }
        }

        // The whole migration runs in one transaction so it either applies
        // completely or rolls back.
        if (columns.Count == 0)
        {
            // table_info returns no rows for a table that does not exist, so a missing Accounts
            // table means there is nothing to migrate, and no transaction is opened.
            return;
        }

        // Each command below sets Transaction to this tx, because Microsoft.Data.Sqlite rejects a
        // command on a connection with an open transaction unless the command is enlisted in it.
        await using var tx = (SqliteTransaction)await connection.BeginTransactionAsync();

        try
        {
            // The rename happens only when the new name is absent and the old one is present, so a
            // table that already has SteamId64 is left alone. Renaming keeps the existing values,
            // which adding a fresh column would not.
            if (!columns.Contains("SteamId64") && columns.Contains("SteamId"))
            {
                await using var rename = connection.CreateCommand();
                rename.Transaction = tx;
                rename.CommandText = "ALTER TABLE Accounts RENAME COLUMN SteamId TO SteamId64;";
                await rename.ExecuteNonQueryAsync();
                // The set is updated to match the rename, so the unique-index check near the end
                // sees SteamId64 within this same run.
                columns.Add("SteamId64");
                columns.Remove("SteamId");
            }

            // Each column added as NOT NULL carries a DEFAULT, because SQLite refuses to add a NOT
            // NULL column without a non-null default. Existing rows take that default: for
            // example, CreatedAt becomes the Unix epoch written as round-trip ISO 8601 text.
            await AddColumnIfMissingAsync(connection, tx, columns, "ProfileUrl", "TEXT NOT NULL DEFAULT ''");
            await AddColumnIfMissingAsync(connection, tx, columns, "AvatarUrl", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "CreatedAt", "TEXT NOT NULL DEFAULT '1970-01-01T00:00:00.0000000Z'");
            await AddColumnIfMissingAsync(connection, tx, columns, "IsConnected", "INTEGER NOT NULL DEFAULT 0");
            await AddColumnIfMissingAsync(connection, tx, columns, "AuthenticationRequired", "INTEGER NOT NULL DEFAULT 0");
            await AddColumnIfMissingAsync(connection, tx, columns, "LastCheckStatus", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "LastSuccessfulCheck", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "CooldownExpirationUtc", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "CooldownLevel", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "Acknowledged", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "PremierWins", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "PremierTies", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "PremierLosses", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "WingmanWins", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "WingmanTies", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "WingmanLosses", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "PremierRating", "INTEGER NULL");
            // PremierLastKnownRating has to exist before the PremierRatingStatus block below,
            // since both backfill statements there read or write it.
            await AddColumnIfMissingAsync(connection, tx, columns, "PremierLastKnownRating", "INTEGER NULL");
            // Testing the set here ties the backfill to the run that creates PremierRatingStatus.
            // On later runs the block is skipped, so statuses already stored in rows are never
            // rewritten.
            if (!columns.Contains("PremierRatingStatus"))
            {
                await AddColumnIfMissingAsync(connection, tx, columns, "PremierRatingStatus", "TEXT NULL");
                // Backfill for existing accounts -- promote any non-zero
                // rating into LastKnownRating.
                await using var promote = connection.CreateCommand();
                promote.Transaction = tx;
                promote.CommandText = """
                    UPDATE Accounts
                    SET PremierLastKnownRating = PremierRating
                    WHERE PremierLastKnownRating IS NULL
                      AND PremierRating IS NOT NULL
                      AND PremierRating > 0;
                    """;
                // The promotion runs before the status backfill so that its result decides the
                // status. A row with PremierRating 15000 and no last-known rating gets
                // PremierLastKnownRating 15000 and then 'Active'. A row whose rating is 0 or NULL
                // keeps a NULL last-known rating and gets 'NoRating'.
                await promote.ExecuteNonQueryAsync();

                await using var backfillStatus = connection.CreateCommand();
                backfillStatus.Transaction = tx;
                // Map existing rows to a status. Without a last-known rating,
                // default to NoRating.
                backfillStatus.CommandText = """
                    UPDATE Accounts
                    SET PremierRatingStatus =
                        CASE WHEN PremierLastKnownRating IS NOT NULL THEN 'Active' ELSE 'NoRating' END
                    WHERE PremierRatingStatus IS NULL;
                    """;
                // The WHERE clause limits the update to rows with no status. On the creating run
                // that is every row, since the column was just added as nullable without a
                // default.
                await backfillStatus.ExecuteNonQueryAsync();
            }
            await AddColumnIfMissingAsync(connection, tx, columns, "PremierRatingExpiredAt", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "PremierRatingUpdatedAt", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "SkillGroup", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "LastMatch", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "Region", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "SteamConnectedAt", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "LastCheckError", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "PremierLastMatch", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "PremierRegion", "TEXT NULL");

            await AddColumnIfMissingAsync(connection, tx, columns, "WingmanSkillGroup", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "WingmanLastMatch", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "WingmanRegion", "TEXT NULL");
            // The same once-only pattern applies here: LastKnownSkillGroup is copied from
            // SkillGroup only on the run that adds it. Rows with a NULL SkillGroup stay NULL.
            if (!columns.Contains("LastKnownSkillGroup"))
            {
                await AddColumnIfMissingAsync(connection, tx, columns, "LastKnownSkillGroup", "TEXT NULL");
                await using var backfillSkillGroup = connection.CreateCommand();
                backfillSkillGroup.Transaction = tx;
                // Backfill LastKnownSkillGroup from the live SkillGroup
                // for existing accounts that already have one.
                backfillSkillGroup.CommandText = """
                    UPDATE Accounts
                    SET LastKnownSkillGroup = SkillGroup
                    WHERE LastKnownSkillGroup IS NULL
                      AND SkillGroup IS NOT NULL;
                    """;
                await backfillSkillGroup.ExecuteNonQueryAsync();
            }
            // This block must come after the LastKnownSkillGroup one, because its CASE reads
            // LastKnownSkillGroup. A row whose SkillGroup was copied a moment earlier gets
            // 'Active', and a row with no skill group gets 'NoRating'.
            if (!columns.Contains("CompetitiveRankStatus"))
            {
                await AddColumnIfMissingAsync(connection, tx, columns, "CompetitiveRankStatus", "TEXT NULL");
                await using var backfillStatus = connection.CreateCommand();
                backfillStatus.Transaction = tx;
                // Same shape as Premier rating status.
                backfillStatus.CommandText = """
                    UPDATE Accounts
                    SET CompetitiveRankStatus =
                        CASE WHEN LastKnownSkillGroup IS NOT NULL THEN 'Active' ELSE 'NoRating' END
                    WHERE CompetitiveRankStatus IS NULL;
                    """;
                await backfillStatus.ExecuteNonQueryAsync();
            }
            await AddColumnIfMissingAsync(connection, tx, columns, "CompetitiveRankExpiredAt", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "CompetitiveRankUpdatedAt", "TEXT NULL");
            // Wingman mirrors the competitive pair. LastKnownWingmanSkillGroup is filled from
            // WingmanSkillGroup first, and the next block then derives WingmanRankStatus from it.
            if (!columns.Contains("LastKnownWingmanSkillGroup"))
            {
                await AddColumnIfMissingAsync(connection, tx, columns, "LastKnownWingmanSkillGroup", "TEXT NULL");
                await using var backfillSkillGroup = connection.CreateCommand();
                backfillSkillGroup.Transaction = tx;
                backfillSkillGroup.CommandText = """
                    UPDATE Accounts
                    SET LastKnownWingmanSkillGroup = WingmanSkillGroup
                    WHERE LastKnownWingmanSkillGroup IS NULL
                      AND WingmanSkillGroup IS NOT NULL;
                    """;
                await backfillSkillGroup.ExecuteNonQueryAsync();
            }
            // This also runs only on the run that adds WingmanRankStatus. Moving it before the
            // block above would mark every row 'NoRating', because LastKnownWingmanSkillGroup
            // would still be empty.
            if (!columns.Contains("WingmanRankStatus"))
            {
                await AddColumnIfMissingAsync(connection, tx, columns, "WingmanRankStatus", "TEXT NULL");
                await using var backfillStatus = connection.CreateCommand();
                backfillStatus.Transaction = tx;
                backfillStatus.CommandText = """
                    UPDATE Accounts
                    SET WingmanRankStatus =
                        CASE WHEN LastKnownWingmanSkillGroup IS NOT NULL THEN 'Active' ELSE 'NoRating' END
                    WHERE WingmanRankStatus IS NULL;
                    """;
                await backfillStatus.ExecuteNonQueryAsync();
            }
            await AddColumnIfMissingAsync(connection, tx, columns, "WingmanRankExpiredAt", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "WingmanRankUpdatedAt", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "CompetitiveMapRanks", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "CompetitiveWins", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "CompetitiveTies", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "CompetitiveLosses", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "Cs2Level", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "Cs2Xp", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "Cs2LevelFetchedAt", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "OwnedGamesCount", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "OwnedGamesFetchedAt", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "IsNfa", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "RefreshTokenExpiresUtc", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "CmRefreshTokenExpiresUtc", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "NfaStatus", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "NfaLastValidatedUtc", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "CmStatus", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "CmLastValidatedUtc", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "Notes", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "Color", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "TrustLevel", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "Tags", "TEXT NULL");
            // Existing rows get VaultId 0 from the default, and ReadAccount also maps a NULL
            // VaultId to 0, so both paths give 0.
            await AddColumnIfMissingAsync(connection, tx, columns, "VaultId", "INTEGER NOT NULL DEFAULT 0");
            await AddColumnIfMissingAsync(connection, tx, columns, "PrivacyMode", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "IsFavorite", "INTEGER NOT NULL DEFAULT 0");
            await AddColumnIfMissingAsync(connection, tx, columns, "IsHidden", "INTEGER NOT NULL DEFAULT 0");
            await AddColumnIfMissingAsync(connection, tx, columns, "Nickname", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "AccountGroup", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "HasSteamGuard", "INTEGER NOT NULL DEFAULT 0");
            await AddColumnIfMissingAsync(connection, tx, columns, "SteamGuardData", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "LastUsed", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "UpdatedAt", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "WeeklyDropClaimedGeneration", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "WeeklyDropClaimedIds", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "WeeklyDropClaimedNames", "TEXT NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "WeeklyDropResetUnix", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "PublicVacBanCount", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "PublicGameBanCount", "INTEGER NULL");
            await AddColumnIfMissingAsync(connection, tx, columns, "PublicBanCheckedAt", "TEXT NULL");

            // Clear stored errors that only carry a raw HTTP status message.
            await using (var clearErrors = connection.CreateCommand())
            {
                // Unlike the backfills, this cleanup runs on every migration, so any matching
                // error stored since the previous run is cleared again. The trailing % matches any
                // suffix, so a value such as 'Steam returned HTTP 429' becomes NULL. SQLite's LIKE
                // ignores ASCII case by default.
                clearErrors.Transaction = tx;
                clearErrors.CommandText = """
                    UPDATE Accounts
                    SET LastCheckError = NULL
                    WHERE LastCheckError LIKE 'Steam returned HTTP %';
                    """;
                await clearErrors.ExecuteNonQueryAsync();
            }

            // The index is created only when SteamId64 exists, either from the start or after the
            // rename above. IF NOT EXISTS makes repeat runs a no-op. If two rows share a
            // SteamId64, creating the index fails; the catch then rolls back every change of this
            // run, and the exception reaches the caller.
            if (columns.Contains("SteamId64"))
            {
                await using var createIndex = connection.CreateCommand();
                createIndex.Transaction = tx;
                createIndex.CommandText = """
                    CREATE UNIQUE INDEX IF NOT EXISTS
                    idx_accounts_steamid64_unique
                    ON Accounts(SteamId64);
                    """;
                await createIndex.ExecuteNonQueryAsync();
            }

            // The commit comes only after every step has succeeded, so no partial schema change is
            // ever left behind.
            await tx.CommitAsync();
        }
        catch
        {
            // The rollback undoes the rename, the added columns and the backfills together. The
            // bare throw rethrows the original exception with its stack trace intact.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Follows the same read-columns-then-add pattern as MigrateAccountsAsync, for TradeOffers. A
    /// missing table again returns early without opening a transaction.
    /// </summary>
    private static async Task MigrateTradeOffersAsync(SqliteConnection connection)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = "PRAGMA table_info(TradeOffers);";
            await using var reader = await pragma.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                columns.Add(reader.GetString(1));
            }
        }
        if (columns.Count == 0) return;

        await using var tx = (SqliteTransaction)await connection.BeginTransactionAsync();
        try
        {
            // The last argument points the helper at TradeOffers instead of its Accounts default.
            // ItemsJson is NOT NULL, so existing rows take the empty-string default.
            await AddColumnIfMissingAsync(connection, tx, columns, "ValueGiveUsd", "REAL NULL", "TradeOffers");
            await AddColumnIfMissingAsync(connection, tx, columns, "ValueReceiveUsd", "REAL NULL", "TradeOffers");
            await AddColumnIfMissingAsync(connection, tx, columns, "ItemsJson", "TEXT NOT NULL DEFAULT ''", "TradeOffers");
            await tx.CommitAsync();
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Adds one column unless the shared set already lists it, then records it in the set. A second
    /// call for the same name in one run is therefore a no-op, and later checks in the caller see
    /// the new column. Callers must pass the transaction they opened, because the command is
    /// enlisted in it.
    /// </summary>
    private static async Task AddColumnIfMissingAsync(
        SqliteConnection connection,
        SqliteTransaction tx,
        HashSet<string> columns,
        string name,
        string definition,
        string table = "Accounts")
    {
        if (columns.Contains(name))
        {
            return;
        }

        await using var add = connection.CreateCommand();
        add.Transaction = tx;
        // Table names, column names and type definitions cannot be bound as SQL parameters in DDL,
        // so they are spliced into the text. Every call in this file passes string literals.
        add.CommandText = $"ALTER TABLE {table} ADD COLUMN {name} {definition};";
        await add.ExecuteNonQueryAsync();
        columns.Add(name);
    }

    /// <summary>
    /// Builds an Account from the current row by fixed ordinal, so the query behind the reader must
    /// select the Accounts columns in exactly this order, 0 through 78. A missing or reordered
    /// column shifts every later value or makes a typed getter throw. Fields read with a plain
    /// GetString or GetInt64, such as Id, SteamId64, Name, ProfileUrl, CreatedAt, IsConnected,
    /// IsFavorite and HasSteamGuard, are assumed non-null and would throw on NULL.
    /// </summary>
    private static Account ReadAccount(SqliteDataReader reader)
    {
        // Flags stored as INTEGER are read as value != 0, so 1, 2 or -1 all give true. NULL
        // handling differs by field: Acknowledged keeps NULL as null, IsNfa turns NULL into false,
        // and VaultId turns NULL into 0. Cs2Xp is read directly as a 64-bit value, unlike the
        // counters that go through ReadNullableInt.
        return new Account
        {
            Id = reader.GetInt64(0),
            SteamId64 = reader.GetString(1),
            Name = reader.GetString(2),
            ProfileUrl = reader.GetString(3),
            AvatarUrl = reader.IsDBNull(4) ? null : reader.GetString(4),
            CreatedAt = ParseRoundtrip(reader.GetString(5)),
            IsConnected = reader.GetInt64(6) != 0,
            AuthenticationRequired = reader.GetInt64(7) != 0,
            LastCheckStatus = reader.IsDBNull(8) ? null : reader.GetString(8),
            LastSuccessfulCheck = ReadNullableDateTime(reader, 9),
            CooldownExpirationUtc = ReadNullableDateTime(reader, 10),
            CooldownLevel = ReadNullableInt(reader, 11),
            Acknowledged = ReadNullableBool(reader, 12),
            PremierWins = ReadNullableInt(reader, 13),
            PremierTies = ReadNullableInt(reader, 14),
            PremierLosses = ReadNullableInt(reader, 15),
            PremierRating = ReadNullableInt(reader, 16),
            PremierLastKnownRating = ReadNullableInt(reader, 17),
            PremierRatingStatus = ReadPremierRatingStatus(reader, 18),
            PremierRatingExpiredAt = ReadNullableDateTime(reader, 19),
            PremierRatingUpdatedAt = ReadNullableDateTime(reader, 20),
            WingmanWins = ReadNullableInt(reader, 21),
            WingmanTies = ReadNullableInt(reader, 22),
            WingmanLosses = ReadNullableInt(reader, 23),
            SkillGroup = ReadNullableString(reader, 24),
            LastKnownSkillGroup = ReadNullableString(reader, 25),
            CompetitiveRankStatus = ReadRankStatus(reader, 26),
            CompetitiveRankExpiredAt = ReadNullableDateTime(reader, 27),
            CompetitiveRankUpdatedAt = ReadNullableDateTime(reader, 28),
            LastMatch = ReadNullableDateTime(reader, 29),
            Region = ReadNullableString(reader, 30),
            SteamConnectedAt = ReadNullableDateTime(reader, 31),
            LastCheckError = ReadNullableString(reader, 32),
            PremierLastMatch = ReadNullableDateTime(reader, 33),
            PremierRegion = ReadNullableString(reader, 34),
            WingmanSkillGroup = ReadNullableString(reader, 35),
            LastKnownWingmanSkillGroup = ReadNullableString(reader, 36),
            WingmanRankStatus = ReadRankStatus(reader, 37),
            WingmanRankExpiredAt = ReadNullableDateTime(reader, 38),
            WingmanRankUpdatedAt = ReadNullableDateTime(reader, 39),
            WingmanLastMatch = ReadNullableDateTime(reader, 40),
            WingmanRegion = ReadNullableString(reader, 41),
            CompetitiveWins = ReadNullableInt(reader, 42),
            CompetitiveTies = ReadNullableInt(reader, 43),
            CompetitiveLosses = ReadNullableInt(reader, 44),
            Cs2Level = ReadNullableInt(reader, 45),
            Cs2Xp = reader.IsDBNull(46) ? null : reader.GetInt64(46),
            Cs2LevelFetchedAt = ReadNullableDateTime(reader, 47),
            OwnedGamesCount = ReadNullableInt(reader, 48),
            OwnedGamesFetchedAt = ReadNullableDateTime(reader, 49),
            CompetitiveMapRanks = ReadCompetitiveMapRanks(reader, 50),
            IsNfa = !reader.IsDBNull(51) && reader.GetInt64(51) != 0,
            RefreshTokenExpiresUtc = ReadNullableDateTime(reader, 52),
            CmRefreshTokenExpiresUtc = ReadNullableDateTime(reader, 53),
            NfaStatus = ReadNfaStatus(reader, 54),
            NfaLastValidatedUtc = ReadNullableDateTime(reader, 55),
            CmStatus = ReadNfaStatus(reader, 56),
            CmLastValidatedUtc = ReadNullableDateTime(reader, 57),
            Notes = ReadNullableString(reader, 58),
            Color = ReadNullableString(reader, 59),
            TrustLevel = ReadTrustLevel(reader, 60),
            Tags = ReadNullableString(reader, 61),
            VaultId = ReadNullableInt(reader, 62) ?? 0,
            PrivacyMode = ReadPrivacyMode(reader, 63),
            IsFavorite = reader.GetInt64(64) != 0,
            IsHidden = reader.GetInt64(65) != 0,
            Nickname = ReadNullableString(reader, 66),
            Group = ReadNullableString(reader, 67),
            HasSteamGuard = reader.GetInt64(68) != 0,
            SteamGuardData = ReadNullableString(reader, 69),
            LastUsed = ReadNullableDateTime(reader, 70),
            UpdatedAt = ReadNullableDateTime(reader, 71),
            WeeklyDropClaimedGeneration = ReadNullableLong(reader, 72),
            WeeklyDropClaimedIds = ReadNullableString(reader, 73),
            WeeklyDropClaimedNames = ReadNullableString(reader, 74),
            WeeklyDropResetUnix = ReadNullableLong(reader, 75),
            PublicVacBanCount = ReadNullableInt(reader, 76),
            PublicGameBanCount = ReadNullableInt(reader, 77),
            PublicBanCheckedAt = ReadNullableDateTime(reader, 78)
        };
    }

    /// <summary>
    /// Decode the JSON column that backs <see cref="Account.CompetitiveMapRanks"/>.
    /// NULL, blank or unreadable values are read back as an empty list rather than null.
    /// </summary>
    private static List<CompetitiveMapEntry> ReadCompetitiveMapRanks(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
        {
            return [];
        }

        var raw = reader.GetString(ordinal);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }

        try
        {
            // Deserialize returns null for the JSON literal null, which the ?? turns into an empty
            // list.
            return JsonSerializer.Deserialize<List<CompetitiveMapEntry>>(raw) ?? [];
        }
        catch
        {
            // Any parse failure, such as malformed JSON or a shape that does not fit
            // CompetitiveMapEntry, yields an empty list, so one bad value cannot make the whole
            // account read fail.
            return [];
        }
    }

    /// <summary>
    /// This is the write-side counterpart of ReadCompetitiveMapRanks. It returns object so one
    /// return type covers both the JSON text and DBNull.Value, the value ADO.NET uses for SQL NULL.
    /// A null or empty list is stored as NULL, and reading NULL back gives an empty list, so empty
    /// round-trips as empty.
    /// </summary>
    private static object SerializeCompetitiveMapRanks(List<CompetitiveMapEntry> ranks)
    {
        if (ranks is null || ranks.Count == 0)
        {
            return DBNull.Value;
        }

        return JsonSerializer.Serialize(ranks);
    }

    private static string? ReadNullableString(SqliteDataReader reader, int ordinal)
    {
        // ReadAccount uses this for every optional text column, so a SQL NULL becomes a C# null
        // rather than an exception from GetString.
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    private static int? ReadNullableInt(SqliteDataReader reader, int ordinal)
    {
        // Reads an INTEGER column as a 32-bit int. ReadAccount uses this for the win, tie and loss
        // counters, ratings, levels and VaultId.
        return reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);
    }

    private static long? ReadNullableLong(SqliteDataReader reader, int ordinal)
    {
        // ReadAccount uses this for the two WeeklyDrop numeric columns, which it reads as 64-bit
        // values.
        return reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);
    }

    private static bool? ReadNullableBool(SqliteDataReader reader, int ordinal)
    {
        // Unlike the non-null flags in ReadAccount, a NULL here stays null, so callers can tell an
        // unset value from false.
        return reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal) != 0;
    }

    /// <summary>
    /// Read the persisted PremierRatingStatus column.
    /// NULL or an unknown value falls back to NoRating.
    /// </summary>
    private static PremierRatingStatus ReadPremierRatingStatus(SqliteDataReader reader, int ordinal)
    {
        // A NULL status column maps to NoRating, the same value the migration backfill writes for
        // rows without a last-known rating.
        if (reader.IsDBNull(ordinal))
        {
            return PremierRatingStatus.NoRating;
        }

        // With ignoreCase set, 'norating' or 'NORATING' parses just like 'NoRating'. Any text that
        // names no enum member falls back to NoRating, so an unexpected stored value never throws
        // here.
        return Enum.TryParse<PremierRatingStatus>(
            reader.GetString(ordinal),
            ignoreCase: true,
            out var status)
            ? status
            : PremierRatingStatus.NoRating;
    }
}
