/*
 * Opens connections to one SQLite file and guarantees its schema exists before any connection
 * reaches a caller. The constructor fixes the file path once. OpenAsync opens a connection, turns
 * on foreign-key enforcement, and then calls EnsureSchemaOnceAsync. That method runs the DDL and
 * migration pass under a semaphore and records success in a flag. InvalidateSchemaAsync clears
 * that flag so the next open repeats the full pass. The pass creates tables and indexes, copies
 * account events into GlobalEvents, strips routine-check rows from it, and then runs the account,
 * settings and trade-offer migrations in that order.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace CS2Monitor.Services;

public sealed partial class DatabaseService
{
    /// <summary>
    /// Fixed in the constructor and never reassigned, so every connection this instance opens
    /// points at the same file.
    /// </summary>
    private readonly string _databasePath;
    /// <summary>
    /// Set to true only after a schema pass finishes without throwing. It is read without the gate
    /// on the fast path and written only while the gate is held.
    /// </summary>
    private bool _schemaReady;

    // Every column the Account row materializer reads, once, in index order (0..PublicBanCheckedAt). Kept
    // as a single constant so the many SELECTs can't drift apart from the mapper. Column
    // order MUST match that mapper exactly.
    private const string AccountSelectColumns = """
        Id, SteamId64, Name, ProfileUrl, AvatarUrl, CreatedAt,
        IsConnected, AuthenticationRequired, LastCheckStatus, LastSuccessfulCheck,
        CooldownExpirationUtc, CooldownLevel, Acknowledged,
        PremierWins, PremierTies, PremierLosses, PremierRating,
        PremierLastKnownRating, PremierRatingStatus, PremierRatingExpiredAt, PremierRatingUpdatedAt,
        WingmanWins, WingmanTies, WingmanLosses,
        SkillGroup, LastKnownSkillGroup, CompetitiveRankStatus, CompetitiveRankExpiredAt, CompetitiveRankUpdatedAt,
        LastMatch, Region,
        SteamConnectedAt, LastCheckError,
        PremierLastMatch, PremierRegion,
        WingmanSkillGroup, LastKnownWingmanSkillGroup, WingmanRankStatus, WingmanRankExpiredAt, WingmanRankUpdatedAt,
        WingmanLastMatch, WingmanRegion,
        CompetitiveWins, CompetitiveTies, CompetitiveLosses,
        Cs2Level, Cs2Xp, Cs2LevelFetchedAt,
        OwnedGamesCount, OwnedGamesFetchedAt,
        CompetitiveMapRanks,
        IsNfa, RefreshTokenExpiresUtc, CmRefreshTokenExpiresUtc,
        NfaStatus, NfaLastValidatedUtc, CmStatus, CmLastValidatedUtc,
        Notes, Color, TrustLevel, Tags, VaultId, PrivacyMode,
        IsFavorite, IsHidden, Nickname, AccountGroup,
        HasSteamGuard, SteamGuardData, LastUsed, UpdatedAt,
        WeeklyDropClaimedGeneration, WeeklyDropClaimedIds, WeeklyDropClaimedNames, WeeklyDropResetUnix,
        PublicVacBanCount, PublicGameBanCount, PublicBanCheckedAt
        """;

    public const int MaxAuditRows = 1000;
    public const int MaxAccountEvents = 50;
    public const int MaxGlobalEvents = 1000;

    /// <summary>
    /// Serializes schema creation so concurrent <see cref="OpenAsync"/> calls during startup
    /// cannot race on <c>CREATE TABLE IF NOT EXISTS</c> / <c>ALTER TABLE</c> statements.
    /// </summary>
    private readonly SemaphoreSlim _schemaGate = new(1, 1);

    /// <summary>
    /// A null, empty or whitespace-only argument falls back to the per-user default location.
    /// Either branch leaves the target directory in place before any connection is opened.
    /// </summary>
    public DatabaseService(string? databasePath = null)
    {
        if (!string.IsNullOrWhiteSpace(databasePath))
        {
            // A bare file name such as "data.db" has no directory part, so nothing is created for
            // it.
            _databasePath = databasePath;
            var dir = Path.GetDirectoryName(databasePath);
            if (!string.IsNullOrEmpty(dir))
            {
                // CreateDirectory does nothing when the folder already exists, so constructing the
                // service repeatedly is harmless.
                Directory.CreateDirectory(dir);
            }
            return;
        }

        // Default case: a CS2Monitor folder under the user's local application data, holding
        // cs2monitor.db.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CS2Monitor");

        Directory.CreateDirectory(folder);
        _databasePath = Path.Combine(folder, "cs2monitor.db");
    }

    public string DatabasePath => _databasePath;

    /// <summary>
    /// Restarts the once-only schema guard so the next <see cref="OpenAsync"/> re-runs schema +
    /// migration. Used after replacing the database file from a SQL dump (backup import).
    /// </summary>
    public async Task InvalidateSchemaAsync()
    {
        // Takes the same gate as the schema pass, so the flag cannot be cleared halfway through a
        // pass. A pass already running finishes and sets the flag to true, and only then is it
        // cleared here.
        await _schemaGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Connections that are already open are not touched; only later OpenAsync calls see
            // the change.
            _schemaReady = false;
        }
        finally
        {
            _schemaGate.Release();
        }
    }

    public async Task<SqliteConnection> OpenAsync()
    {
        // Each call builds a new connection, and the caller owns it and must dispose it.
        var connection = new SqliteConnection($"Data Source={_databasePath}");

        try
        {
            await connection.OpenAsync();

            await using (var foreignKeys = connection.CreateCommand())
            {
                // SQLite keeps foreign_keys per connection and leaves it off by default, so it
                // must be set on every open. Without it, the ON DELETE CASCADE on VacBans would
                // not remove an account's bans.
                foreignKeys.CommandText = "PRAGMA foreign_keys = ON;";
                await foreignKeys.ExecuteNonQueryAsync();
            }

            // Runs before the connection is returned, so callers never see a file without its
            // tables.
            await EnsureSchemaOnceAsync(connection);

            return connection;
        }
        catch
        {
            // No caller receives the connection when the open or schema pass fails, so it is released here.
            await connection.DisposeAsync();
            // A bare throw rethrows the original exception with its stack trace after the
            // connection is disposed.
            throw;
        }
    }

    /// <summary>
    /// Ensures the schema is ready exactly once per process. After the guard flips, later opens
    /// skip the DDL and migration pass as long as the Accounts table is still present.
    /// </summary>
    private async Task EnsureSchemaOnceAsync(SqliteConnection connection)
    {
        // Fast path that skips the semaphore when the flag is set and Accounts still exists. It
        // costs one sqlite_master lookup per open.
        if (_schemaReady && await HasMinimalSchemaAsync(connection).ConfigureAwait(false))
        {
            return;
        }

        // Slow path. Concurrent first opens queue here, so only one runs the DDL at a time.
        await _schemaGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // This is checked again because another caller may have completed the pass while this
            // one waited. For example, two opens at startup both see the flag as false. The first
            // runs the pass, and the second then finds the flag true and Accounts present, so it
            // skips.
            if (!_schemaReady || !await HasMinimalSchemaAsync(connection).ConfigureAwait(false))
            {
                // If this throws, the flag stays false, the finally block releases the gate, and
                // OpenAsync disposes the connection. The next open then retries the whole pass.
                await EnsureSchemaAsync(connection).ConfigureAwait(false);
                _schemaReady = true;
            }
        }
        finally
        {
            _schemaGate.Release();
        }
    }

    /// <summary>
    /// True when the Accounts table exists. If the database file was replaced or emptied after
    /// the schema was created, schema creation runs again before the connection is used.
    /// </summary>
    private static async Task<bool> HasMinimalSchemaAsync(SqliteConnection connection)
    {
        // Only Accounts is probed. A file that lost some other table but kept Accounts is not
        // detected here.
        await using var cmd = connection.CreateCommand();
        cmd.CommandText =
            "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'Accounts' LIMIT 1";
        // ExecuteScalarAsync returns null when the query yields no row, so a missing table shows
        // up as null.
        var o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
        return o != null;
    }

    /// <summary>
    /// Sends one multi-statement script, then runs the migrations on the same connection. CREATE
    /// ... IF NOT EXISTS never alters a table that already exists, so new columns added to these
    /// definitions do not reach existing files. This CREATE TABLE Accounts also lacks many columns
    /// named in AccountSelectColumns, such as Notes, IsNfa and PublicBanCheckedAt. On a new file
    /// those columns exist only once a later step adds them.
    /// </summary>
    private static async Task EnsureSchemaAsync(SqliteConnection connection)
    {
        await using var cmd = connection.CreateCommand();
        // Every statement can be repeated safely. The INSERT OR IGNORE relies on the GlobalEvents
        // unique key (AccountSteamId64, DedupeKey, SortAtUtc), so running the copy again on later
        // passes adds no duplicates. Account events whose Title or EventKind equals the
        // routine-check title, ignoring case, are not copied. The DELETE then removes any such
        // rows already in GlobalEvents. Settings is held to a single row by CHECK (Id = 1).
        cmd.CommandText = """

            CREATE TABLE IF NOT EXISTS Accounts (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SteamId64 TEXT NOT NULL UNIQUE,
                Name TEXT NOT NULL,
                ProfileUrl TEXT NOT NULL,
                AvatarUrl TEXT NULL,
                CreatedAt TEXT NOT NULL,
                IsConnected INTEGER NOT NULL DEFAULT 0,
                AuthenticationRequired INTEGER NOT NULL DEFAULT 0,
                LastCheckStatus TEXT NULL,
                LastSuccessfulCheck TEXT NULL,
                CooldownExpirationUtc TEXT NULL,
                CooldownLevel INTEGER NULL,
                Acknowledged INTEGER NULL,
                PremierWins INTEGER NULL,
                PremierTies INTEGER NULL,
                PremierLosses INTEGER NULL,
                PremierRating INTEGER NULL,
                PremierLastKnownRating INTEGER NULL,
                PremierRatingStatus TEXT NULL,
                PremierRatingExpiredAt TEXT NULL,
                PremierRatingUpdatedAt TEXT NULL,
                WingmanWins INTEGER NULL,
                WingmanTies INTEGER NULL,
                WingmanLosses INTEGER NULL,
                SkillGroup TEXT NULL,
                LastKnownSkillGroup TEXT NULL,
                CompetitiveRankStatus TEXT NULL,
                CompetitiveRankExpiredAt TEXT NULL,
                CompetitiveRankUpdatedAt TEXT NULL,
                LastMatch TEXT NULL,
                Region TEXT NULL,
                SteamConnectedAt TEXT NULL,
                LastCheckError TEXT NULL,
                PremierLastMatch TEXT NULL,
                PremierRegion TEXT NULL,
                WingmanSkillGroup TEXT NULL,
                LastKnownWingmanSkillGroup TEXT NULL,
                WingmanRankStatus TEXT NULL,
                WingmanRankExpiredAt TEXT NULL,
                WingmanRankUpdatedAt TEXT NULL,
                WingmanLastMatch TEXT NULL,
                WingmanRegion TEXT NULL,
                CompetitiveWins INTEGER NULL,
                CompetitiveTies INTEGER NULL,
                CompetitiveLosses INTEGER NULL,
                Cs2Level INTEGER NULL,
                Cs2Xp INTEGER NULL,
                Cs2LevelFetchedAt TEXT NULL,
                OwnedGamesCount INTEGER NULL,
                OwnedGamesFetchedAt TEXT NULL,
                CompetitiveMapRanks TEXT NULL
            );

            CREATE TABLE IF NOT EXISTS VacBans (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                AccountId INTEGER NOT NULL,
                StartAt TEXT NOT NULL,
                EndAt TEXT NOT NULL,
                Notes TEXT NOT NULL DEFAULT '',
                CreatedAt TEXT NOT NULL,
                FOREIGN KEY(AccountId) REFERENCES Accounts(Id) ON DELETE CASCADE
            );

            CREATE INDEX IF NOT EXISTS idx_vacbans_account
            ON VacBans(AccountId);

            CREATE TABLE IF NOT EXISTS Settings (
                Id INTEGER PRIMARY KEY CHECK (Id = 1),
                Theme TEXT NOT NULL,
                Language TEXT NOT NULL DEFAULT 'en',
                RefreshSeconds INTEGER NOT NULL,
                NotificationsEnabled INTEGER NOT NULL,
                NotifyOnBanChange INTEGER NOT NULL,
                StartWithWindows INTEGER NOT NULL,
                WindowLeft REAL NULL,
                WindowTop REAL NULL,
                WindowWidth REAL NULL,
                WindowHeight REAL NULL,
                WindowMaximized INTEGER NULL,
                UpdatedAt TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS AutoApproveRules (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                AccountSteamId64 TEXT NOT NULL DEFAULT '',
                Kind TEXT NOT NULL DEFAULT '',
                Pattern TEXT NOT NULL DEFAULT '',
                Action TEXT NOT NULL,
                Enabled INTEGER NOT NULL DEFAULT 1,
                CreatedAt TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS ConfAudit (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                AccountSteamId64 TEXT NOT NULL,
                AccountName TEXT NOT NULL DEFAULT '',
                ConfId TEXT NOT NULL,
                TypeName TEXT NOT NULL DEFAULT '',
                Detail TEXT NULL,
                Action TEXT NOT NULL,
                Auto INTEGER NOT NULL DEFAULT 0,
                Result TEXT NOT NULL,
                AtUtc TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS idx_confaudit_at ON ConfAudit(AtUtc);

            CREATE TABLE IF NOT EXISTS TradeOffers (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                AccountSteamId64 TEXT NOT NULL,
                AccountName TEXT NOT NULL DEFAULT '',
                OfferId TEXT NOT NULL,
                Direction TEXT NOT NULL,
                PartnerSteamId64 TEXT NOT NULL DEFAULT '',
                State INTEGER NOT NULL,
                Message TEXT NULL,
                ItemSummary TEXT NOT NULL DEFAULT '',
                CreatedUtc TEXT NULL,
                UpdatedUtc TEXT NULL,
                ExpiresUtc TEXT NULL,
                FetchedAtUtc TEXT NOT NULL,
                ValueGiveUsd REAL NULL,
                ValueReceiveUsd REAL NULL,
                ItemsJson TEXT NOT NULL DEFAULT '',
                UNIQUE(AccountSteamId64, OfferId)
            );

            CREATE INDEX IF NOT EXISTS idx_tradeoffers_account ON TradeOffers(AccountSteamId64);

            CREATE TABLE IF NOT EXISTS TradeAudit (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                AccountSteamId64 TEXT NOT NULL,
                AccountName TEXT NOT NULL DEFAULT '',
                OfferId TEXT NOT NULL,
                Action TEXT NOT NULL,
                Result TEXT NOT NULL,
                AtUtc TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS idx_tradeaudit_at ON TradeAudit(AtUtc);

            CREATE TABLE IF NOT EXISTS AccountEvents (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                AccountSteamId64 TEXT NOT NULL,
                EventKind TEXT NOT NULL,
                Title TEXT NOT NULL,
                Detail TEXT NULL,
                WhenText TEXT NOT NULL,
                SortAtUtc TEXT NOT NULL,
                IsUpcoming INTEGER NOT NULL DEFAULT 0,
                DedupeKey TEXT NOT NULL,
                CreatedUtc TEXT NOT NULL,
                UNIQUE(AccountSteamId64, DedupeKey)
            );

            CREATE INDEX IF NOT EXISTS idx_accountevents_account_sort
            ON AccountEvents(AccountSteamId64, SortAtUtc DESC);

            CREATE TABLE IF NOT EXISTS AccountTags (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                AccountSteamId64 TEXT NOT NULL,
                Name TEXT NOT NULL COLLATE NOCASE,
                Color TEXT NULL,
                CreatedUtc TEXT NOT NULL,
                UNIQUE(AccountSteamId64, Name)
            );

            CREATE INDEX IF NOT EXISTS idx_accounttags_account
            ON AccountTags(AccountSteamId64);

            CREATE TABLE IF NOT EXISTS AccountGroups (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL UNIQUE COLLATE NOCASE,
                Color TEXT NULL,
                Description TEXT NULL,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                IsCollapsed INTEGER NOT NULL DEFAULT 0,
                CreatedUtc TEXT NOT NULL,
                UpdatedUtc TEXT NULL
            );

            CREATE INDEX IF NOT EXISTS idx_accountgroups_order
            ON AccountGroups(SortOrder, Name);

            CREATE TABLE IF NOT EXISTS GlobalEvents (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                AccountSteamId64 TEXT NOT NULL DEFAULT '',
                EventKind TEXT NOT NULL,
                Title TEXT NOT NULL,
                Detail TEXT NULL,
                WhenText TEXT NOT NULL,
                SortAtUtc TEXT NOT NULL,
                IsUpcoming INTEGER NOT NULL DEFAULT 0,
                DedupeKey TEXT NOT NULL,
                CreatedUtc TEXT NOT NULL,
                UNIQUE(AccountSteamId64, DedupeKey, SortAtUtc)
            );

            CREATE INDEX IF NOT EXISTS idx_globalevents_sort
            ON GlobalEvents(SortAtUtc DESC, Id DESC);

            INSERT OR IGNORE INTO GlobalEvents
            (AccountSteamId64, EventKind, Title, Detail, WhenText, SortAtUtc,
             IsUpcoming, DedupeKey, CreatedUtc)
            SELECT AccountSteamId64, EventKind, Title, Detail, WhenText, SortAtUtc,
                   IsUpcoming, DedupeKey, CreatedUtc
            FROM AccountEvents
            WHERE Title COLLATE NOCASE <> $routine
              AND COALESCE(EventKind, '') COLLATE NOCASE <> $routine;

            DELETE FROM GlobalEvents
            WHERE Title COLLATE NOCASE = $routine
               OR COALESCE(EventKind, '') COLLATE NOCASE = $routine;

            """;
        // One binding serves all four uses of $routine across the INSERT and DELETE statements in
        // the script.
        cmd.Parameters.AddWithValue("$routine", GlobalEventRules.RoutineCheckTitle);
        // The script's statements run in order, so the tables and indexes exist before the copy
        // into GlobalEvents runs.
        await cmd.ExecuteNonQueryAsync();

        // Migrations run only after the base tables exist and only inside the gated pass, so they
        // are not repeated on the fast path.
        await MigrateAccountsAsync(connection);
        await MigrateSettingsAsync(connection);
        await MigrateTradeOffersAsync(connection);
    }
}
