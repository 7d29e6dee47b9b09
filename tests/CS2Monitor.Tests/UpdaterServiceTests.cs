using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using CS2Monitor.Services;

namespace CS2Monitor.Tests;

/// <summary>The app's update client against packages served by the server stand-in.</summary>
public sealed class UpdaterServiceTests : IDisposable
{
    private readonly string _stateDir = Directory.CreateTempSubdirectory("cs2m-state-").FullName;

    public UpdaterServiceTests()
    {
        // The updates folder is shared, so packages left by other tests would otherwise be offered
        // too.
        foreach (var old in Directory.EnumerateFiles(ServerStandIn.UpdatesFolder)) File.Delete(old);
    }

    public void Dispose() => Directory.Delete(_stateDir, recursive: true);

    private static void AddPackage(string version)
    {
        using var zip = ZipFile.Open(Path.Combine(ServerStandIn.UpdatesFolder, $"CS2Monitor-{version}.zip"), ZipArchiveMode.Create);
        using var writer = new StreamWriter(zip.CreateEntry("CS2Monitor.dll").Open());
        writer.Write(version);
    }

    private static Version Current => Version.Parse(UpdaterService.CurrentVersion());

    [Fact]
    public async Task Download_keeps_a_package_only_when_its_SHA256_matches()
    {
        var updater = new UpdaterService(_stateDir);
        // One major version above the running build is always newer, e.g. 1.4.2 gives 2.0.0.
        AddPackage($"{Current.Major + 1}.0.0");
        var manifest = await updater.CheckAsync();

        // A hash mismatch must throw and leave no file in the state folder.
        await Assert.ThrowsAsync<CryptographicException>(() => updater.DownloadAndVerifyAsync(manifest with { Sha256 = new string('0', 64) }));
        Assert.Empty(Directory.EnumerateFiles(_stateDir));

        var zipPath = await updater.DownloadAndVerifyAsync(manifest);
        // The manifest hash is lowercase hex of the whole zip.
        Assert.Equal(manifest.Sha256, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(zipPath))));
    }

    [Fact]
    public async Task Startup_after_a_rollback_only_cleans_up_instead_of_rolling_back_again()
    {
        var updater = new UpdaterService(_stateDir);
        // This recreates the state after the updater rolled back: rollback folder, ROLLED_BACK
        // status, and a marker still naming the failed target.
        Directory.CreateDirectory(Path.Combine(_stateDir, "rollback"));
        File.WriteAllText(updater.StatusFile, "ROLLED_BACK");
        File.WriteAllText(updater.MarkerFile, JsonSerializer.Serialize(new AppliedUpdateMarker { FromVersion = UpdaterService.CurrentVersion(), ToVersion = "99.0.0.0" }));

        await updater.HandlePendingOnStartupAsync();

        // Startup must only delete all three, without another rollback.
        Assert.False(File.Exists(updater.StatusFile));
        Assert.False(File.Exists(updater.MarkerFile));
        Assert.False(Directory.Exists(Path.Combine(_stateDir, "rollback")));
    }
}
