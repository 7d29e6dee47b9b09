/*
 * Stores per-account field updates, manual ban windows and the single application settings row in
 * the SQLite database behind DatabaseService. Each public method opens its own connection through
 * OpenAsync, binds every value as a named parameter and disposes the connection and command when
 * it returns. The one shared connection is in GetSettingsAsync, which hands its open connection to
 * SaveSettingsAsync to write defaults when no settings row exists. Timestamps are written as
 * round-trip "O" strings and read back with ParseRoundtrip, and booleans are stored as 1/0
 * integers. Account updates are keyed either by SteamId64 or by the row Id.
 */
using CS2Monitor.Data.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;

namespace CS2Monitor.Services;

public sealed partial class DatabaseService
{
    /// <summary>Partial update of the owned-games metadata.</summary>
    public async Task UpdateAccountOwnedGamesAsync(string steamId64, int? ownedGamesCount, DateTime? fetchedAtUtc)
    {
        // A blank or whitespace id returns without opening a connection or raising an error; an id
        // that matches no account still runs the UPDATE, which simply changes zero rows.
        if (string.IsNullOrWhiteSpace(steamId64)) return;
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        // COALESCE keeps the stored value when a parameter is NULL, so either argument can be
        // updated alone; for example ownedGamesCount 42 with fetchedAtUtc null sets
        // OwnedGamesCount to 42 and leaves OwnedGamesFetchedAt as it was.
        cmd.CommandText = """
            UPDATE Accounts SET
                OwnedGamesCount = COALESCE($ownedGamesCount, OwnedGamesCount),
                OwnedGamesFetchedAt = COALESCE($ownedGamesAt, OwnedGamesFetchedAt)
            WHERE SteamId64 = $id;
            """;
        cmd.Parameters.AddWithValue("$id", steamId64);
        // The cast to object? lets ?? fall back to DBNull.Value, which reaches SQL as NULL and
        // makes COALESCE keep the old column value.
        cmd.Parameters.AddWithValue("$ownedGamesCount", (object?)ownedGamesCount ?? DBNull.Value);
        // The timestamp is stored as a round-trip "O" string, the text form this class parses back
        // with ParseRoundtrip; a null argument becomes NULL and leaves the column unchanged.
        cmd.Parameters.AddWithValue("$ownedGamesAt", (object?)fetchedAtUtc?.ToString("O") ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Partial update of CS2 GC state.</summary>
    public async Task UpdateAccountCs2GcStateAsync(Account account)
    {
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        // Unlike the owned-games update, this overwrites all four weekly-drop columns
        // unconditionally, so a null property on the account clears the stored value rather than
        // keeping it; rows are matched by Id, not SteamId64.
        cmd.CommandText = """
            UPDATE Accounts SET
                WeeklyDropClaimedGeneration = $gen,
                WeeklyDropClaimedIds = $ids,
                WeeklyDropClaimedNames = $names,
                WeeklyDropResetUnix = $reset
            WHERE Id = $id;
            """;
        cmd.Parameters.AddWithValue("$id", account.Id);
        // Each nullable weekly-drop property maps null to SQL NULL, so an account object with
        // these fields unset wipes the stored drop state.
        cmd.Parameters.AddWithValue("$gen", (object?)account.WeeklyDropClaimedGeneration ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ids", (object?)account.WeeklyDropClaimedIds ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$names", (object?)account.WeeklyDropClaimedNames ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$reset", (object?)account.WeeklyDropResetUnix ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Partial update of the profile fields from Steam API refresh.</summary>
    public async Task UpdateAccountProfileAsync(Account account)
    {
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        // Only the three profile columns change; every other account column is left as stored, and
        // the row is matched by Id.
        cmd.CommandText = """
            UPDATE Accounts SET
                Name = $name,
                ProfileUrl = $profileUrl,
                AvatarUrl = $avatarUrl
            WHERE Id = $id;
            """;
        cmd.Parameters.AddWithValue("$id", account.Id);
        cmd.Parameters.AddWithValue("$name", account.Name);
        cmd.Parameters.AddWithValue("$profileUrl", account.ProfileUrl);
        // AvatarUrl is the only one of the three values that maps null to SQL NULL; Name and
        // ProfileUrl are passed as they are.
        cmd.Parameters.AddWithValue("$avatarUrl", (object?)account.AvatarUrl ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Partial update of public ban counts from Steam Web API.</summary>
    public async Task UpdateAccountPublicBansAsync(string steamId64, int? publicVacBans, int? publicGameBans, DateTime? checkedAtUtc)
    {
        if (string.IsNullOrWhiteSpace(steamId64)) return;
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        // The CASE advances PublicBanCheckedAt only when at least one count is supplied: with vac
        // and game both null all three columns stay unchanged even if a check time is given, while
        // vac 0, game null and a check time sets the VAC count to 0, keeps the game count and
        // records the new time.
        cmd.CommandText = """
            UPDATE Accounts SET
                PublicVacBanCount = COALESCE($vac, PublicVacBanCount),
                PublicGameBanCount = COALESCE($game, PublicGameBanCount),
                PublicBanCheckedAt = CASE
                    WHEN $vac IS NULL AND $game IS NULL THEN PublicBanCheckedAt
                    ELSE COALESCE($checked, PublicBanCheckedAt)
                END
            WHERE SteamId64 = $id;
            """;
        cmd.Parameters.AddWithValue("$id", steamId64);
        // Each named parameter is bound once even though $vac and $game appear twice in the SQL;
        // SQLite uses the same value at every occurrence.
        cmd.Parameters.AddWithValue("$vac", (object?)publicVacBans ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$game", (object?)publicGameBans ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$checked", (object?)checkedAtUtc?.ToString("O") ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Update account's metadata (notes, color, trust, tags, privacy).</summary>
    public async Task UpdateAccountMetadataAsync(Account account)
    {
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        // Every listed column is overwritten, so the Account passed in must carry all of these
        // fields, including SteamGuardData and LastUsed; a null property clears its column rather
        // than keeping the stored value.
        cmd.CommandText = """
            UPDATE Accounts SET
                Notes = $notes,
                Color = $color,
                TrustLevel = $trust,
                Tags = $tags,
                VaultId = $vault,
                PrivacyMode = $privacy,
                IsFavorite = $favorite,
                IsHidden = $hidden,
                Nickname = $nickname,
                AccountGroup = $group,
                HasSteamGuard = $hasSteamGuard,
                SteamGuardData = $steamGuardData,
                LastUsed = $lastUsed,
                UpdatedAt = $updatedAt
            WHERE Id = $id;
            """;
        cmd.Parameters.AddWithValue("$id", account.Id);
        cmd.Parameters.AddWithValue("$notes", (object?)account.Notes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$color", (object?)account.Color ?? DBNull.Value);
        // Enum values are stored as their member names, not their numbers, so renaming an enum
        // member changes the text written here.
        cmd.Parameters.AddWithValue("$trust", account.TrustLevel.ToString());
        cmd.Parameters.AddWithValue("$tags", (object?)account.Tags ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$vault", account.VaultId);
        cmd.Parameters.AddWithValue("$privacy", account.PrivacyMode.ToString());
        // Booleans are written as 1/0 integers, the same encoding the settings reader compares
        // against 1.
        cmd.Parameters.AddWithValue("$favorite", account.IsFavorite ? 1 : 0);
        cmd.Parameters.AddWithValue("$hidden", account.IsHidden ? 1 : 0);
        cmd.Parameters.AddWithValue("$nickname", (object?)account.Nickname ?? DBNull.Value);
        // The Group property is written to the AccountGroup column.
        cmd.Parameters.AddWithValue("$group", (object?)account.Group ?? DBNull.Value);

        cmd.Parameters.AddWithValue("$hasSteamGuard", account.HasSteamGuard ? 1 : 0);
        cmd.Parameters.AddWithValue("$steamGuardData", (object?)account.SteamGuardData ?? DBNull.Value);
        // LastUsed and UpdatedAt come from the account object as round-trip strings or NULL;
        // UpdatedAt is not stamped here, so the caller must set it before calling.
        cmd.Parameters.AddWithValue("$lastUsed", (object?)account.LastUsed?.ToString("O") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$updatedAt", (object?)account.UpdatedAt?.ToString("O") ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }



    /// <summary>Read all bans for one account, sorted desc by start date.</summary>
    public async Task<List<VacBan>> GetBansForAccountAsync(long accountId)
    {
        // The list stays empty when the account has no ban rows or does not exist.
        var list = new List<VacBan>();
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        // StartAt is text in the round-trip format written by InsertBanAsync, so the descending
        // order is a string comparison that follows time order when the stored values share the
        // same offset form.
        cmd.CommandText = """
            SELECT Id, AccountId, StartAt, EndAt, Notes, CreatedAt
            FROM VacBans
            WHERE AccountId = $a
            ORDER BY StartAt DESC;
            """;
        cmd.Parameters.AddWithValue("$a", accountId);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // GetString is used for EndAt and Notes without a null check; InsertBanAsync and
            // UpdateBanAsync always write a timestamp string and turn a null Notes into an empty
            // string, so rows written by them read back cleanly.
            list.Add(new VacBan
            {
                Id = reader.GetInt64(0),
                AccountId = reader.GetInt64(1),
                StartAt = ParseRoundtrip(reader.GetString(2)),
                EndAt = ParseRoundtrip(reader.GetString(3)),
                Notes = reader.GetString(4),
                CreatedAt = ParseRoundtrip(reader.GetString(5))
            });
        }
        return list;
    }

    /// <summary>Insert a new ban window. Returns the generated ID.</summary>
    public async Task<long> InsertBanAsync(VacBan ban)
    {
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        // The INSERT returns no result set, so ExecuteScalarAsync yields the first column of the
        // following SELECT; last_insert_rowid is per connection, and this connection runs only
        // this insert, so it returns the new row's Id.
        cmd.CommandText = """
            INSERT INTO VacBans
                (AccountId, StartAt, EndAt, Notes, CreatedAt)
            VALUES
                ($a, $s, $e, $n, $c);

            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$a", ban.AccountId);
        cmd.Parameters.AddWithValue("$s", ban.StartAt.ToString("O"));
        cmd.Parameters.AddWithValue("$e", ban.EndAt.ToString("O"));
        // A null Notes is stored as an empty string, so the reader's GetString never meets NULL
        // for rows inserted here.
        cmd.Parameters.AddWithValue("$n", ban.Notes ?? string.Empty);
        cmd.Parameters.AddWithValue("$c", ban.CreatedAt.ToString("O"));
        var id = await cmd.ExecuteScalarAsync();
        // SQLite returns the row id as a boxed integer, which Convert.ToInt64 turns into the long
        // result.
        return Convert.ToInt64(id);
    }

    /// <summary>Update an existing ban window.</summary>
    public async Task UpdateBanAsync(VacBan ban)
    {
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        // Only the time window and notes change; AccountId and CreatedAt keep their inserted
        // values, and an Id with no matching row changes nothing without an error.
        cmd.CommandText = """
            UPDATE VacBans
            SET StartAt = $s,
                EndAt = $e,
                Notes = $n
            WHERE Id = $id;
            """;
        cmd.Parameters.AddWithValue("$s", ban.StartAt.ToString("O"));
        cmd.Parameters.AddWithValue("$e", ban.EndAt.ToString("O"));
        // Null notes become an empty string here too, keeping the column non-null for
        // GetBansForAccountAsync.
        cmd.Parameters.AddWithValue("$n", ban.Notes ?? string.Empty);
        cmd.Parameters.AddWithValue("$id", ban.Id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Delete one ban by id.</summary>
    public async Task DeleteBanAsync(long banId)
    {
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        // Deleting an Id that does not exist affects zero rows and is not reported.
        cmd.CommandText = "DELETE FROM VacBans WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", banId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Delete all bans for an account.</summary>
    public async Task ClearBansForAccountAsync(long accountId)
    {
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        // Removes every ban window of the account in one statement; an account without bans is a
        // no-op.
        cmd.CommandText = "DELETE FROM VacBans WHERE AccountId = $a;";
        cmd.Parameters.AddWithValue("$a", accountId);
        await cmd.ExecuteNonQueryAsync();
    }



    /// <summary>Load app settings (single row). Inserts defaults if missing.</summary>
    public async Task<AppSettings> GetSettingsAsync()
    {
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand();
        // The column order here fixes the ordinals used by the reader below (0 for Theme through
        // 57 for UpdatedAt); adding a setting needs a column here, a reader entry at the matching
        // ordinal and an entry in the values list of SaveSettingsAsync.
        cmd.CommandText = """
            SELECT Theme,
                   Language,
                   RefreshSeconds,
                   NotificationsEnabled,
                   NotifyOnBanChange,
                   MinimizeToTray,
                   StartWithWindows,
                   WindowLeft,
                   WindowTop,
                   WindowWidth,
                   WindowHeight,
                   WindowMaximized,
                   ConfirmationsPollEnabled,
                   ConfirmationsPollMinutes,
                   TradeOffersPollEnabled,
                   TradeOffersPollMinutes,
                   ClipboardAutoClearSeconds,
                   CleanLaunchTraces,
                   AutoMarkDropClaimed,
                   GcShowWeeklyDrop,
                   GcShowWeeklyMission,
                   GcShowStorageUnits,
                   GcShowInventory,
                   AccountsView,
                   HideNotes,
                   ListHideAccountName,
                   ListShowCooldownMarker,
                   ListShowUnreadBadge,
                   ListShowWeeklyDropMarker,
                   AccountsSort,
                   QuickFilterOnlyBanned,
                   QuickFilterOnlyCooldown,
                   InfoShowVac,
                   InfoShowSteamLevel,
                   InfoShowOwnedGames,
                   InfoShowSteamId,
                   InfoShowPremier,
                   InfoShowWingman,
                   InfoShowCooldown,
                   InfoShowWeeklyDrop,
                   NotifyOnVacBan,
                   NotifyOnVacLive,
                   NotifyOnTradeBan,
                   NotifyOnBanRemoved,
                   NotifyOnCooldownStarted,
                   NotifyOnCooldownEnded,
                   NotifySurfaceCard,
                   NotifySurfaceToast,
                   NotifySurfaceWindows,
                   NotifyToastSeconds,
                   NotifyCoalesceThreshold,
                   LoginInvisible,
                   LoginDisableCloud,
                   LoginDisableNews,
                   LoginDisableRemotePlay,
                   LoginDisableWorkshop,
                   LoginRememberPassword,
                   UpdatedAt
            FROM Settings
            WHERE Id = 1;
            """;

        await using var reader = await cmd.ExecuteReaderAsync();
        // With no settings row, a fresh AppSettings is written on this same connection so later
        // loads find a row, and those defaults are returned directly without passing Language
        // through Loc.Normalize.
        if (!await reader.ReadAsync())
        {
            var defaults = new AppSettings();
            await SaveSettingsAsync(defaults, conn);
            return defaults;
        }

        // Language is normalized to a supported code on every load.
        // UpdatedAt is read with GetString, so the saved row must always hold a value there.
        return new AppSettings
        {
            Theme = reader.GetString(0),
            Language = CS2Monitor.Localization.Loc.Normalize(reader.GetString(1)),
            RefreshSeconds = reader.GetInt32(2),
            NotificationsEnabled = reader.GetInt32(3) == 1,
            NotifyOnBanChange = reader.GetInt32(4) == 1,
            MinimizeToTray = reader.GetInt32(5) == 1,
            StartWithWindows = reader.GetInt32(6) == 1,
            WindowLeft = reader.IsDBNull(7) ? null : reader.GetDouble(7),
            WindowTop = reader.IsDBNull(8) ? null : reader.GetDouble(8),
            WindowWidth = reader.IsDBNull(9) ? null : reader.GetDouble(9),
            WindowHeight = reader.IsDBNull(10) ? null : reader.GetDouble(10),
            WindowMaximized = reader.IsDBNull(11) ? null : reader.GetInt32(11) == 1,
            ConfirmationsPollEnabled = reader.GetInt32(12) == 1,
            ConfirmationsPollMinutes = reader.GetInt32(13),
            TradeOffersPollEnabled = reader.GetInt32(14) == 1,
            TradeOffersPollMinutes = reader.GetInt32(15),
            ClipboardAutoClearSeconds = reader.GetInt32(16),
            CleanLaunchTraces = reader.GetInt32(17) == 1,
            AutoMarkDropClaimed = reader.GetInt32(18) == 1,
            GcShowWeeklyDrop = reader.GetInt32(19) == 1,
            GcShowWeeklyMission = reader.GetInt32(20) == 1,
            GcShowStorageUnits = reader.GetInt32(21) == 1,
            GcShowInventory = reader.GetInt32(22) == 1,
            AccountsView = reader.GetInt32(23),
            HideNotes = reader.GetInt32(24) == 1,

            ListHideAccountName = reader.GetInt32(25) == 1,
            ListShowCooldownMarker = reader.GetInt32(26) == 1,
            ListShowUnreadBadge = reader.GetInt32(27) == 1,
            ListShowWeeklyDropMarker = reader.GetInt32(28) == 1,
            AccountsSort = reader.GetInt32(29),
            QuickFilterOnlyBanned = reader.GetInt32(30) == 1,
            QuickFilterOnlyCooldown = reader.GetInt32(31) == 1,
            InfoShowVac = reader.GetInt32(32) == 1,
            InfoShowSteamLevel = reader.GetInt32(33) == 1,
            InfoShowOwnedGames = reader.GetInt32(34) == 1,
            InfoShowSteamId = reader.GetInt32(35) == 1,
            InfoShowPremier = reader.GetInt32(36) == 1,
            InfoShowWingman = reader.GetInt32(37) == 1,
            InfoShowCooldown = reader.GetInt32(38) == 1,
            InfoShowWeeklyDrop = reader.GetInt32(39) == 1,
            NotifyOnVacBan = reader.GetInt32(40) == 1,
            NotifyOnVacLive = reader.GetInt32(41) == 1,
            NotifyOnTradeBan = reader.GetInt32(42) == 1,
            NotifyOnBanRemoved = reader.GetInt32(43) == 1,
            NotifyOnCooldownStarted = reader.GetInt32(44) == 1,
            NotifyOnCooldownEnded = reader.GetInt32(45) == 1,
            NotifySurfaceCard = reader.GetInt32(46) == 1,
            NotifySurfaceToast = reader.GetInt32(47) == 1,
            NotifySurfaceWindows = reader.GetInt32(48) == 1,
            NotifyToastSeconds = reader.GetInt32(49),
            NotifyCoalesceThreshold = reader.GetInt32(50),
            LoginInvisible = reader.GetInt32(51) == 1,
            LoginDisableCloud = reader.GetInt32(52) == 1,
            LoginDisableNews = reader.GetInt32(53) == 1,
            LoginDisableRemotePlay = reader.GetInt32(54) == 1,
            LoginDisableWorkshop = reader.GetInt32(55) == 1,
            LoginRememberPassword = reader.GetInt32(56) == 1,
            UpdatedAt = ParseRoundtrip(reader.GetString(57))
        };
    }

    /// <summary>Save app settings without an already open connection.</summary>
    public Task SaveSettingsAsync(AppSettings settings) =>
        SaveSettingsAsync(settings, null);

    /// <summary>
    /// Writes the single settings row (Id = 1) with every column GetSettingsAsync reads, on the
    /// given connection or on one of its own.
    /// </summary>
    private async Task SaveSettingsAsync(AppSettings settings, SqliteConnection? connection)
    {
        // The tuple list supplies both the column names and the parameter names; the INSERT names
        // its columns, so this order need not match the SELECT ordinals. Values are boxed, so an
        // empty double? such as WindowLeft becomes null and bool? WindowMaximized set to true
        // boxes as a bool and is written as 1.
        var values = new (string Column, object? Value)[]
        {
            ("Theme", settings.Theme), ("Language", settings.Language), ("RefreshSeconds", settings.RefreshSeconds),
            ("NotificationsEnabled", settings.NotificationsEnabled), ("NotifyOnBanChange", settings.NotifyOnBanChange),
            ("MinimizeToTray", settings.MinimizeToTray), ("StartWithWindows", settings.StartWithWindows),
            ("WindowLeft", settings.WindowLeft), ("WindowTop", settings.WindowTop), ("WindowWidth", settings.WindowWidth),
            ("WindowHeight", settings.WindowHeight), ("WindowMaximized", settings.WindowMaximized),
            ("ConfirmationsPollEnabled", settings.ConfirmationsPollEnabled), ("ConfirmationsPollMinutes", settings.ConfirmationsPollMinutes),
            ("TradeOffersPollEnabled", settings.TradeOffersPollEnabled), ("TradeOffersPollMinutes", settings.TradeOffersPollMinutes),
            ("ClipboardAutoClearSeconds", settings.ClipboardAutoClearSeconds), ("CleanLaunchTraces", settings.CleanLaunchTraces),
            ("AutoMarkDropClaimed", settings.AutoMarkDropClaimed), ("GcShowWeeklyDrop", settings.GcShowWeeklyDrop),
            ("GcShowWeeklyMission", settings.GcShowWeeklyMission), ("GcShowStorageUnits", settings.GcShowStorageUnits),
            ("GcShowInventory", settings.GcShowInventory), ("AccountsView", settings.AccountsView), ("HideNotes", settings.HideNotes),
            ("ListHideAccountName", settings.ListHideAccountName), ("ListShowCooldownMarker", settings.ListShowCooldownMarker),
            ("ListShowUnreadBadge", settings.ListShowUnreadBadge), ("ListShowWeeklyDropMarker", settings.ListShowWeeklyDropMarker),
            ("AccountsSort", settings.AccountsSort), ("QuickFilterOnlyBanned", settings.QuickFilterOnlyBanned),
            ("QuickFilterOnlyCooldown", settings.QuickFilterOnlyCooldown), ("InfoShowVac", settings.InfoShowVac),
            ("InfoShowSteamLevel", settings.InfoShowSteamLevel), ("InfoShowOwnedGames", settings.InfoShowOwnedGames),
            ("InfoShowSteamId", settings.InfoShowSteamId), ("InfoShowPremier", settings.InfoShowPremier),
            ("InfoShowWingman", settings.InfoShowWingman), ("InfoShowCooldown", settings.InfoShowCooldown),
            ("InfoShowWeeklyDrop", settings.InfoShowWeeklyDrop), ("NotifyOnVacBan", settings.NotifyOnVacBan),
            ("NotifyOnVacLive", settings.NotifyOnVacLive), ("NotifyOnTradeBan", settings.NotifyOnTradeBan),
            ("NotifyOnBanRemoved", settings.NotifyOnBanRemoved), ("NotifyOnCooldownStarted", settings.NotifyOnCooldownStarted),
            ("NotifyOnCooldownEnded", settings.NotifyOnCooldownEnded), ("NotifySurfaceCard", settings.NotifySurfaceCard),
            ("NotifySurfaceToast", settings.NotifySurfaceToast), ("NotifySurfaceWindows", settings.NotifySurfaceWindows),
            ("NotifyToastSeconds", settings.NotifyToastSeconds), ("NotifyCoalesceThreshold", settings.NotifyCoalesceThreshold),
            ("LoginInvisible", settings.LoginInvisible), ("LoginDisableCloud", settings.LoginDisableCloud),
            ("LoginDisableNews", settings.LoginDisableNews), ("LoginDisableRemotePlay", settings.LoginDisableRemotePlay),
            ("LoginDisableWorkshop", settings.LoginDisableWorkshop), ("LoginRememberPassword", settings.LoginRememberPassword),
            ("UpdatedAt", settings.UpdatedAt.ToString("O"))
        };

        // A connection supplied by the caller stays owned by the caller and is not disposed here;
        // only one opened in this method is closed in the finally block, which is why this is not
        // an await using declaration.
        var conn = connection ?? await OpenAsync();
        try
        {
            // The command's using scope ends with the try block, so it is disposed before the
            // finally block can dispose a connection this method opened.
            await using var cmd = conn.CreateCommand();
            // Column names come from the fixed list above; every value is a bound parameter.
            cmd.CommandText = $"""
                INSERT OR REPLACE INTO Settings (Id, {string.Join(", ", values.Select(v => v.Column))})
                VALUES (1, {string.Join(", ", values.Select(v => "$" + v.Column))});
                """;
            // Booleans are stored as 1/0 and nulls as SQL NULL, the form GetSettingsAsync reads.
            foreach (var (column, value) in values)
                cmd.Parameters.AddWithValue("$" + column, value switch { null => DBNull.Value, bool b => b ? 1 : 0, _ => value });
            // INSERT OR REPLACE with the fixed Id 1 keeps the table at one row; the replace
            // deletes and reinserts the whole row, so any Settings column missing from the values
            // list falls back to its column default on every save.
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            // Only a connection opened in this method is disposed; one passed in, such as the one
            // from GetSettingsAsync, is left open for its owner.
            if (connection is null) await conn.DisposeAsync();
        }
    }
}
