using System.IO;
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace CS2Monitor.Services;

/// <summary>
/// Saves the app's local database (accounts, bans, history, settings) into a .zip and restores it.
/// Sessions, saved logins and the licence stay out: they are encrypted for this Windows user and
/// would not open on another machine.
/// </summary>
public sealed class BackupService
{
    private const string DatabaseEntry = "cs2monitor.db";
    private readonly DatabaseService _database;
    private readonly SettingsService _settings;

    public BackupService(DatabaseService database, SettingsService settings)
    {
        _database = database;
        _settings = settings;
    }

    /// <summary>
    /// Writes a consistent copy of the database taken through SQLite itself, so a write in progress
    /// cannot leave a torn file in the archive.
    /// </summary>
    public async Task ExportAsync(string zipPath)
    {
        var snapshot = Path.Combine(Path.GetTempPath(), $"cs2monitor-backup-{Guid.NewGuid():N}.db");
        try
        {
            await using (var connection = await _database.OpenAsync())
            await using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "VACUUM INTO $path";
                cmd.Parameters.AddWithValue("$path", snapshot);
                await cmd.ExecuteNonQueryAsync();
            }

            if (File.Exists(zipPath)) File.Delete(zipPath);
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            zip.CreateEntryFromFile(snapshot, DatabaseEntry);
        }
        finally
        {
            File.Delete(snapshot);
        }
    }

    /// <summary>
    /// Replaces the database file with the one in the archive. Pooled connections still point at the
    /// old file, so they are dropped first, and the schema pass runs again on the next open to migrate
    /// a backup made by an older version. The settings are read again from the restored file, so the
    /// next save does not write the replaced ones back.
    /// </summary>
    public async Task ImportAsync(string zipPath)
    {
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            var entry = zip.GetEntry(DatabaseEntry)
                ?? throw new InvalidDataException($"{Path.GetFileName(zipPath)} holds no {DatabaseEntry}.");

            SqliteConnection.ClearAllPools();
            var target = _database.DatabasePath;
            File.Delete(target + "-wal");
            File.Delete(target + "-shm");
            entry.ExtractToFile(target, overwrite: true);
        }

        await _database.InvalidateSchemaAsync();
        await _settings.LoadAsync();
    }
}
