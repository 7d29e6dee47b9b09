/*
 * Stores and loads Account rows in the SQLite Accounts table. Small static readers turn stored
 * text back into enum values and timestamps, and fall back to a default when a column is NULL or
 * holds unrecognised text. Timestamps are written as "O" round-trip strings and parsed back with
 * RoundtripKind, so the stored form and the reader agree. Each public method opens its own
 * connection through OpenAsync, runs a single command, and disposes the connection, command and
 * reader on return. InsertAccountAsync upserts on SteamId64 and returns the row Id; the two update
 * methods use that Id as their key and write separate, non-overlapping sets of columns.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.Json;
using System.Threading.Tasks;
using CS2Monitor.Data.Models;
using Microsoft.Data.Sqlite;

namespace CS2Monitor.Services
{
    public sealed partial class DatabaseService
    {
        // ---------------------------------------------------------------
        // ReadRankStatus
        // ---------------------------------------------------------------
        private static RankStatus ReadRankStatus(SqliteDataReader reader, int ordinal)
        {
            // A NULL column yields NoRating. Parsing ignores case, so "Expired" and "expired" give
            // the same member. Any other text also becomes NoRating instead of throwing.
            // Enum.TryParse also accepts a numeric string such as "7" and returns that raw value,
            // even when no member has it.
            if (reader.IsDBNull(ordinal)) return RankStatus.NoRating;
            else if (Enum.TryParse<RankStatus>(reader.GetString(ordinal), true, out RankStatus status)) return status;
            else return RankStatus.NoRating;
        }

        // ---------------------------------------------------------------
        // ReadNfaStatus
        // ---------------------------------------------------------------
        private static NfaTokenStatus ReadNfaStatus(SqliteDataReader reader, int ordinal)
        {
            // This follows the same NULL-or-unparsed-to-default pattern, with Unknown as the
            // default. UpdateAccountSteamDataAsync stores Unknown as NULL for both NfaStatus and
            // CmStatus, so Unknown reads back correctly even though its name is never written.
            if (reader.IsDBNull(ordinal)) return NfaTokenStatus.Unknown;
            else if (Enum.TryParse<NfaTokenStatus>(reader.GetString(ordinal), true, out NfaTokenStatus status)) return status;
            else return NfaTokenStatus.Unknown;
        }

        // ---------------------------------------------------------------
        // ReadTrustLevel
        // ---------------------------------------------------------------
        private static TrustLevel ReadTrustLevel(SqliteDataReader reader, int ordinal)
        {
            // This matches ReadRankStatus: NULL or text that does not parse, ignoring case, falls
            // back to TrustLevel.None.
            if (reader.IsDBNull(ordinal)) return TrustLevel.None;
            else if (Enum.TryParse<TrustLevel>(reader.GetString(ordinal), true, out TrustLevel level)) return level;
            else return TrustLevel.None;
        }

        // ---------------------------------------------------------------
        // ReadPrivacyMode
        // ---------------------------------------------------------------
        private static PrivacyMode ReadPrivacyMode(SqliteDataReader reader, int ordinal)
        {
            // NULL gives PrivacyMode.None, and so does any string that fails a case-insensitive
            // parse.
            if (reader.IsDBNull(ordinal)) return PrivacyMode.None;
            else if (Enum.TryParse<PrivacyMode>(reader.GetString(ordinal), true, out PrivacyMode mode)) return mode;
            return PrivacyMode.None;
        }

        // ---------------------------------------------------------------
        // ReadNullableDateTime
        // ---------------------------------------------------------------
        private static DateTime? ReadNullableDateTime(SqliteDataReader reader, int ordinal)
        {
            // Only NULL maps to null. A non-NULL string that is not a valid date makes
            // DateTime.Parse throw a FormatException, and that exception reaches the caller.
            if (reader.IsDBNull(ordinal)) return null;
            return ParseRoundtrip(reader.GetString(ordinal));
        }

        /// <summary>
        /// Parsing uses the invariant culture, so the result does not depend on the machine's
        /// locale. RoundtripKind keeps the Kind encoded in the text: a value written from a UTC
        /// DateTime with "O" ends in "Z" and comes back as Utc. Text with no zone suffix comes back
        /// as Unspecified.
        /// </summary>
        private static DateTime ParseRoundtrip(string value)
        {
            return DateTime.Parse(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind);
        }

        // ---------------------------------------------------------------
        // Core CRUD — Accounts
        // ---------------------------------------------------------------

        public async Task<List<Account>> GetAccountsAsync()
        {
            // The result is built up row by row. An empty table gives an empty list, never null.
            var list = new List<Account>();
            await using var conn = await OpenAsync();
            await using var cmd = conn.CreateCommand();
            // GetAccountBySteamIdAsync uses the same column list in the same order, and both send
            // their rows through ReadAccount. NOCASE collation in SQLite folds only ASCII letters,
            // so names differing only in ASCII case sort together.
            cmd.CommandText = """

SELECT 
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

FROM Accounts
ORDER BY Name COLLATE NOCASE;

""";
            await using var reader = await cmd.ExecuteReaderAsync();
            // Each row is turned into an Account while the reader is still open. The connection
            // stays open until the method returns.
            while (await reader.ReadAsync())
                list.Add(ReadAccount(reader));
            return list;
        }

        /// <summary>
        /// Returns the single account whose SteamId64 matches exactly. The comparison is done by
        /// SQLite on the bound string value.
        /// </summary>
        public async Task<Account?> GetAccountBySteamIdAsync(string steamId64)
        {
            await using var conn = await OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """

SELECT 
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

FROM Accounts
WHERE SteamId64 = $id;

""";
            // The id is bound as a parameter instead of being spliced into the SQL text, so its
            // characters cannot change the statement.
            cmd.Parameters.AddWithValue("$id", steamId64);
            await using var reader = await cmd.ExecuteReaderAsync();
            // With no matching row, the method returns null. The ON CONFLICT(SteamId64) clause in
            // InsertAccountAsync requires SQLite to have a unique index on SteamId64, so at most
            // one row can match.
            if (!await reader.ReadAsync()) return null;
            return ReadAccount(reader);
        }

        /// <summary>
        /// Inserts a new account, or refreshes the profile fields of an existing one with the same
        /// SteamId64, and returns its row Id either way.
        /// </summary>
        public async Task<long> InsertAccountAsync(Account account)
        {
            await using var conn = await OpenAsync();
            await using var cmd = conn.CreateCommand();
            // On conflict, only Name, ProfileUrl, AvatarUrl, IsConnected and
            // AuthenticationRequired are replaced. CreatedAt keeps the value from the first
            // insert, and every rank, ban and metadata column is left untouched. RETURNING Id
            // yields the existing row's Id in the update case as well.
            cmd.CommandText = """

INSERT INTO Accounts
    (SteamId64, Name, ProfileUrl, AvatarUrl, CreatedAt,
     IsConnected, AuthenticationRequired)
VALUES
    ($id, $name, $url, $avatar, $created, $connected, $authRequired)
ON CONFLICT(SteamId64) DO UPDATE SET
    Name = excluded.Name,
    ProfileUrl = excluded.ProfileUrl,
    AvatarUrl = excluded.AvatarUrl,
    IsConnected = excluded.IsConnected,
    AuthenticationRequired = excluded.AuthenticationRequired
RETURNING Id;

""";
            cmd.Parameters.AddWithValue("$id", account.SteamId64);
            cmd.Parameters.AddWithValue("$name", account.Name);
            cmd.Parameters.AddWithValue("$url", account.ProfileUrl);
            // A missing avatar is stored as NULL. Name and ProfileUrl are bound as given.
            cmd.Parameters.AddWithValue("$avatar", (object?)account.AvatarUrl ?? DBNull.Value);
            // "O" produces the round-trip text that ParseRoundtrip reads back.
            cmd.Parameters.AddWithValue("$created", account.CreatedAt.ToString("O"));
            // Booleans are stored as the integers 1 and 0.
            cmd.Parameters.AddWithValue("$connected", account.IsConnected ? 1 : 0);
            cmd.Parameters.AddWithValue("$authRequired", account.AuthenticationRequired ? 1 : 0);

            var result = await cmd.ExecuteScalarAsync();
            // When no value comes back, the method returns 0. Otherwise the SQLite integer is
            // converted to long.
            return result is null or DBNull ? 0 : Convert.ToInt64(result);
        }

        /// <summary>
        /// Overwrites every Steam-check, rank, region, map-rank and token column for the row with
        /// this Id. It does not touch name, level, notes, tags or other user metadata. When no row
        /// has this Id, nothing changes and no error is raised.
        /// </summary>
        public async Task UpdateAccountSteamDataAsync(Account account)
        {
            await using var conn = await OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """

UPDATE Accounts SET
    IsConnected = $connected,
    AuthenticationRequired = $authRequired,
    SteamConnectedAt = $connectedAt,
    LastCheckStatus = $status,
    LastCheckError = $error,
    LastSuccessfulCheck = $lastOk,
    CooldownExpirationUtc = $cooldownExp,
    CooldownLevel = $cooldownLevel,
    Acknowledged = $acknowledged,
    PremierWins = $pw,
    PremierTies = $pt,
    PremierLosses = $pl,
    PremierRating = $premierRating,
    PremierLastKnownRating = $premierLastKnown,
    PremierRatingStatus = $premierStatus,
    PremierRatingExpiredAt = $premierExpiredAt,
    PremierRatingUpdatedAt = $premierUpdatedAt,
    WingmanWins = $ww,
    WingmanTies = $wt,
    WingmanLosses = $wl,
    SkillGroup = $skill,
    LastKnownSkillGroup = $lastKnownSkill,
    CompetitiveRankStatus = $compStatus,
    CompetitiveRankExpiredAt = $compExpiredAt,
    CompetitiveRankUpdatedAt = $compUpdatedAt,
    LastMatch = $lastMatch,
    Region = $region,
    PremierLastMatch = $premierLastMatch,
    PremierRegion = $premierRegion,
    WingmanSkillGroup = $wingmanSkill,
    LastKnownWingmanSkillGroup = $lastKnownWing,
    WingmanRankStatus = $wingStatus,
    WingmanRankExpiredAt = $wingExpiredAt,
    WingmanRankUpdatedAt = $wingUpdatedAt,
    WingmanLastMatch = $wingmanLastMatch,
    WingmanRegion = $wingmanRegion,
    CompetitiveWins = $cw,
    CompetitiveTies = $ct,
    CompetitiveLosses = $cl,
    CompetitiveMapRanks = $compMapRanks,
    IsNfa = $isNfa,
    RefreshTokenExpiresUtc = $refreshTokenExpires,
    CmRefreshTokenExpiresUtc = $cmRefreshTokenExpires,
    NfaStatus = $nfaStatus,
    NfaLastValidatedUtc = $nfaLastValidated,
    CmStatus = $cmStatus,
    CmLastValidatedUtc = $cmLastValidated
WHERE Id = $id;

""";
            cmd.Parameters.AddWithValue("$id", account.Id);
            cmd.Parameters.AddWithValue("$connected", account.IsConnected ? 1 : 0);
            cmd.Parameters.AddWithValue("$authRequired", account.AuthenticationRequired ? 1 : 0);
            // Each nullable timestamp becomes either "O" text or NULL, which is the pair of cases
            // ReadNullableDateTime handles.
            cmd.Parameters.AddWithValue("$connectedAt", (object?)account.SteamConnectedAt?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$status", (object?)account.LastCheckStatus ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$error", (object?)account.LastCheckError ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$lastOk", (object?)account.LastSuccessfulCheck?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$cooldownExp", (object?)account.CooldownExpirationUtc?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$cooldownLevel", (object?)account.CooldownLevel ?? DBNull.Value);
            // Acknowledged has three states: true is stored as 1, false as 0, and null as NULL, so
            // "not set" stays distinct from "false".
            cmd.Parameters.AddWithValue("$acknowledged", account.Acknowledged.HasValue ? (account.Acknowledged.Value ? 1 : 0) : DBNull.Value);
            cmd.Parameters.AddWithValue("$pw", (object?)account.PremierWins ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$pt", (object?)account.PremierTies ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$pl", (object?)account.PremierLosses ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$premierRating", (object?)account.PremierRating ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$premierLastKnown", (object?)account.PremierLastKnownRating ?? DBNull.Value);
            // The status is written as NULL only when it is NoRating and no last known rating
            // exists, so an unrated account with no history keeps the column empty; ReadPremierRatingStatus
            // maps NULL back to NoRating, so the round trip is lossless.
            cmd.Parameters.AddWithValue("$premierStatus", (account.PremierRatingStatus != PremierRatingStatus.NoRating || account.PremierLastKnownRating != null) ? account.PremierRatingStatus.ToString() : DBNull.Value);
            cmd.Parameters.AddWithValue("$premierExpiredAt", (object?)account.PremierRatingExpiredAt?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$premierUpdatedAt", (object?)account.PremierRatingUpdatedAt?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ww", (object?)account.WingmanWins ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$wt", (object?)account.WingmanTies ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$wl", (object?)account.WingmanLosses ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$skill", (object?)account.SkillGroup ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$lastKnownSkill", (object?)account.LastKnownSkillGroup ?? DBNull.Value);
            // This applies the same rule as the Premier status above. For example, NoRating with
            // LastKnownSkillGroup 12 stores "NoRating", while NoRating with no last known group
            // stores NULL. ReadRankStatus maps both back to NoRating.
            cmd.Parameters.AddWithValue("$compStatus", (account.CompetitiveRankStatus != RankStatus.NoRating || account.LastKnownSkillGroup != null) ? account.CompetitiveRankStatus.ToString() : DBNull.Value);
            cmd.Parameters.AddWithValue("$compExpiredAt", (object?)account.CompetitiveRankExpiredAt?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$compUpdatedAt", (object?)account.CompetitiveRankUpdatedAt?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$lastMatch", (object?)account.LastMatch?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$region", (object?)account.Region ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$premierLastMatch", (object?)account.PremierLastMatch?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$premierRegion", (object?)account.PremierRegion ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$wingmanSkill", (object?)account.WingmanSkillGroup ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$lastKnownWing", (object?)account.LastKnownWingmanSkillGroup ?? DBNull.Value);
            // Wingman status follows the same rule, keyed on LastKnownWingmanSkillGroup.
            cmd.Parameters.AddWithValue("$wingStatus", (account.WingmanRankStatus != RankStatus.NoRating || account.LastKnownWingmanSkillGroup != null) ? account.WingmanRankStatus.ToString() : DBNull.Value);
            cmd.Parameters.AddWithValue("$wingExpiredAt", (object?)account.WingmanRankExpiredAt?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$wingUpdatedAt", (object?)account.WingmanRankUpdatedAt?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$wingmanLastMatch", (object?)account.WingmanLastMatch?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$wingmanRegion", (object?)account.WingmanRegion ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$cw", (object?)account.CompetitiveWins ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ct", (object?)account.CompetitiveTies ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$cl", (object?)account.CompetitiveLosses ?? DBNull.Value);
            // All per-map competitive ranks are stored in one column as the string that
            // SerializeCompetitiveMapRanks produces.
            cmd.Parameters.AddWithValue("$compMapRanks", SerializeCompetitiveMapRanks(account.CompetitiveMapRanks));
            // IsNfa is a plain bool, so it is always written as 1 or 0, never NULL.
            cmd.Parameters.AddWithValue("$isNfa", account.IsNfa ? 1 : 0);
            cmd.Parameters.AddWithValue("$refreshTokenExpires", (object?)account.RefreshTokenExpiresUtc?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$cmRefreshTokenExpires", (object?)account.CmRefreshTokenExpiresUtc?.ToString("O") ?? DBNull.Value);
            // Unknown is stored as NULL and every other status is stored by name. ReadNfaStatus
            // turns NULL back into Unknown.
            cmd.Parameters.AddWithValue("$nfaStatus", (account.NfaStatus != NfaTokenStatus.Unknown) ? account.NfaStatus.ToString() : DBNull.Value);
            cmd.Parameters.AddWithValue("$nfaLastValidated", (object?)account.NfaLastValidatedUtc?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$cmStatus", (account.CmStatus != NfaTokenStatus.Unknown) ? account.CmStatus.ToString() : DBNull.Value);
            cmd.Parameters.AddWithValue("$cmLastValidated", (object?)account.CmLastValidatedUtc?.ToString("O") ?? DBNull.Value);

            // The affected-row count is discarded, so a missing Id passes silently.
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Writes only the level, XP and fetch time. A level refresh therefore neither overwrites
        /// nor is overwritten by UpdateAccountSteamDataAsync, which never touches these three
        /// columns.
        /// </summary>
        public async Task UpdateAccountCs2LevelAsync(Account account)
        {
            await using var conn = await OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """

UPDATE Accounts SET
    Cs2Level = $cs2Level,
    Cs2Xp = $cs2Xp,
    Cs2LevelFetchedAt = $cs2LevelAt
WHERE Id = $id;

""";
            cmd.Parameters.AddWithValue("$id", account.Id);
            // A null level or XP clears the stored value instead of keeping the previous one.
            cmd.Parameters.AddWithValue("$cs2Level", (object?)account.Cs2Level ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$cs2Xp", (object?)account.Cs2Xp ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$cs2LevelAt", (object?)account.Cs2LevelFetchedAt?.ToString("O") ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
