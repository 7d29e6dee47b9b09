using CS2Monitor.Data.Models;
using CS2Monitor.Services;
using Microsoft.Data.Sqlite;

namespace CS2Monitor.Tests;

public sealed class BackupAndHostTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cs2m-backup-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections keep the file open, and the temp folder cannot be deleted
        // while that is so.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Export_then_import_restores_the_accounts_of_the_backup()
    {
        var db = new DatabaseService(Path.Combine(_dir, "cs2monitor.db"));
        var backup = new BackupService(db, new SettingsService(db));
        var keptId = await db.InsertAccountAsync(new Account { SteamId64 = "76561198000000001", Name = "kept" });
        var zip = Path.Combine(_dir, "backup.zip");

        await backup.ExportAsync(zip);
        // The deleted account and the one added after the export both test that import replaces
        // the data instead of merging it.
        await db.DeleteAccountAsync("76561198000000001", keptId);
        await db.InsertAccountAsync(new Account { SteamId64 = "76561198000000002", Name = "added after" });
        await backup.ImportAsync(zip);

        var names = (await db.GetAccountsAsync()).Select(a => a.Name).ToList();
        Assert.Equal(["kept"], names);
    }

    [Fact]
    public async Task Import_puts_the_backups_settings_in_force_so_the_next_save_keeps_them()
    {
        var db = new DatabaseService(Path.Combine(_dir, "cs2monitor.db"));
        var settings = new SettingsService(db);
        var backup = new BackupService(db, settings);
        await settings.SaveAsync(new AppSettings { Language = "fr" });
        var zip = Path.Combine(_dir, "backup.zip");
        await backup.ExportAsync(zip);
        await settings.SaveAsync(new AppSettings { Language = "ru" });

        await backup.ImportAsync(zip);
        // Saves after changing an unrelated setting. If import had not updated Current, this save
        // would write "ru" back.
        settings.Current.MinimizeToTray = !settings.Current.MinimizeToTray;
        await settings.SaveAsync(settings.Current);

        Assert.Equal("fr", (await db.GetSettingsAsync()).Language);
    }

    [Fact]
    public async Task Import_of_a_zip_without_a_database_leaves_the_data_alone()
    {
        var db = new DatabaseService(Path.Combine(_dir, "cs2monitor.db"));
        await db.InsertAccountAsync(new Account { SteamId64 = "76561198000000001", Name = "kept" });
        var zip = Path.Combine(_dir, "other.zip");
        using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
            archive.CreateEntry("notes.txt");

        await Assert.ThrowsAsync<InvalidDataException>(() => new BackupService(db, new SettingsService(db)).ImportAsync(zip));

        // The import throws before it changes anything.
        Assert.Single(await db.GetAccountsAsync());
    }
}
