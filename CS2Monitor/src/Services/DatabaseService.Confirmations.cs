using CS2Monitor.Data.Models;

namespace CS2Monitor.Services;

public sealed partial class DatabaseService
{
    /// <summary>All auto-approve rules, oldest first, as the matcher takes the first rule that fits.</summary>
    public async Task<List<AutoApproveRule>> GetAutoApproveRulesAsync()
    {
        var list = new List<AutoApproveRule>();
        await using var connection = await OpenAsync();
        await using var cmd = connection.CreateCommand();
        // Ordering by Id is what makes "oldest first" hold for the matcher's first-match rule.
        cmd.CommandText = """
SELECT Id, AccountSteamId64, Kind, Pattern, Action, Enabled, CreatedAt
FROM AutoApproveRules
ORDER BY Id;
""";
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            list.Add(new AutoApproveRule
            {
                Id = reader.GetInt64(0),
                AccountSteamId64 = reader.GetString(1),
                Kind = reader.GetString(2),
                Pattern = reader.GetString(3),
                Action = reader.GetString(4),
                Enabled = reader.GetInt64(5) != 0,
                CreatedAt = ParseRoundtrip(reader.GetString(6))
            });
        }
        return list;
    }

    /// <summary>Stores a new rule and gives it its Id.</summary>
    public async Task AddAutoApproveRuleAsync(AutoApproveRule rule)
    {
        await using var connection = await OpenAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
INSERT INTO AutoApproveRules (AccountSteamId64, Kind, Pattern, Action, Enabled, CreatedAt)
VALUES ($acc, $kind, $pattern, $action, $enabled, $created);
SELECT last_insert_rowid();
""";
        // Null strings are stored as empty text. A null Action is stored as the allow action.
        cmd.Parameters.AddWithValue("$acc", rule.AccountSteamId64 ?? string.Empty);
        cmd.Parameters.AddWithValue("$kind", rule.Kind ?? string.Empty);
        cmd.Parameters.AddWithValue("$pattern", rule.Pattern ?? string.Empty);
        cmd.Parameters.AddWithValue("$action", rule.Action ?? AutoApproveRule.AllowAction);
        cmd.Parameters.AddWithValue("$enabled", rule.Enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$created", rule.CreatedAt.ToString("O"));
        // The trailing SELECT in the same command returns the new rowid, which SQLite hands back
        // as a 64-bit integer.
        rule.Id = (long)(await cmd.ExecuteScalarAsync())!;
    }

    /// <summary>Logs one confirmation answer, keeping only the newest <see cref="MaxAuditRows"/> entries.</summary>
    public async Task AddConfAuditAsync(ConfAuditEntry entry)
    {
        await using var connection = await OpenAsync();
        await using var cmd = connection.CreateCommand();
        // The insert and the trim run in one call. After each call only the newest MaxAuditRows
        // rows remain; e.g. with a limit of 500, the 501st insert deletes the oldest row.
        cmd.CommandText = """
INSERT INTO ConfAudit (AccountSteamId64, AccountName, ConfId, TypeName, Detail, Action, Auto, Result, AtUtc)
VALUES ($acc, $name, $conf, $type, $detail, $action, $auto, $result, $at);
DELETE FROM ConfAudit
WHERE Id NOT IN (SELECT Id FROM ConfAudit ORDER BY Id DESC LIMIT $max);
""";
        cmd.Parameters.AddWithValue("$acc", entry.AccountSteamId64);
        cmd.Parameters.AddWithValue("$name", entry.AccountName ?? string.Empty);
        cmd.Parameters.AddWithValue("$conf", entry.ConfId ?? string.Empty);
        cmd.Parameters.AddWithValue("$type", entry.TypeName ?? string.Empty);
        // Detail is the only column written as NULL, and the reader checks IsDBNull for it alone.
        cmd.Parameters.AddWithValue("$detail", (object?)entry.Detail ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$action", entry.Action ?? string.Empty);
        cmd.Parameters.AddWithValue("$auto", entry.Auto ? 1 : 0);
        cmd.Parameters.AddWithValue("$result", entry.Result ?? string.Empty);
        cmd.Parameters.AddWithValue("$at", entry.AtUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$max", MaxAuditRows);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>The most recent confirmation answers, newest first.</summary>
    public async Task<List<ConfAuditEntry>> GetConfAuditAsync(int limit = 200)
    {
        var list = new List<ConfAuditEntry>();
        await using var connection = await OpenAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT Id, AccountSteamId64, AccountName, ConfId, TypeName, Detail, Action, Auto, Result, AtUtc
FROM ConfAudit
ORDER BY Id DESC
LIMIT $limit;
""";
        // Keeps the limit at 1 or more. In SQLite a negative LIMIT means no limit, so -1 would
        // return every row.
        cmd.Parameters.AddWithValue("$limit", Math.Max(1, limit));
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            list.Add(new ConfAuditEntry
            {
                Id = reader.GetInt64(0),
                AccountSteamId64 = reader.GetString(1),
                AccountName = reader.GetString(2),
                ConfId = reader.GetString(3),
                TypeName = reader.GetString(4),
                Detail = reader.IsDBNull(5) ? null : reader.GetString(5),
                Action = reader.GetString(6),
                Auto = reader.GetInt64(7) != 0,
                Result = reader.GetString(8),
                AtUtc = ParseRoundtrip(reader.GetString(9))
            });
        }
        return list;
    }
}
