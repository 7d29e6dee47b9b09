/*
 * Checks the licence server for an app update, downloads the package into memory, checks its
 * SHA-256, saves it and unpacks it into a per-version folder under the state directory. It then
 * starts a separate helper executable that sits beside the app, passing it the staged, install,
 * rollback and status paths. The intended call order is CheckAsync, DownloadAndVerifyAsync, Stage,
 * a payload check, then LaunchUpdate; TryApplyMandatoryAsync and ApplyUpdate both chain these
 * steps. LaunchUpdate leaves a marker file. On the next start, HandlePendingOnStartupAsync reads
 * that marker and the helper's status file to decide between cleanup and rollback.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using CS2Monitor.Contracts.Dtos;

namespace CS2Monitor.Services;

public sealed class UpdaterService
{
    private const string UpdaterExe = "CS2Monitor.Updater.exe";

    /// <summary>
    /// A single client is shared by CheckAsync and DownloadAndVerifyAsync.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(25) };
    private readonly string _stateDir;

    public UpdaterService(string? stateDir = null)
    {
        _stateDir = stateDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CS2Monitor", "updates");
    }

    public string StateDir => _stateDir;
    public string StatusFile => Path.Combine(_stateDir, "status.txt");
    public string MarkerFile => Path.Combine(_stateDir, "applied-marker.json");

    /// <summary>
    /// The channel file is static and sits one level above the default state folder, so a custom
    /// stateDir does not move it.
    /// </summary>
    public static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CS2Monitor", "update-channel.json");

    /// <summary>
    /// Any failure gives release: a missing file, unreadable JSON, or a value other than beta or
    /// release. Values are trimmed and lower-cased first, so " Beta " reads as beta.
    /// </summary>
    public static string GetChannel()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(ConfigPath));
                if (doc.RootElement.TryGetProperty("channel", out var ch) && ch.ValueKind == JsonValueKind.String)
                {
                    var v = ch.GetString()?.Trim().ToLowerInvariant();
                    if (v == "beta" || v == "release") return v;
                }
            }
        }
        catch { }
        return "release";
    }

    /// <summary>
    /// Only release or beta are saved after trimming and lower-casing; other values and write
    /// failures are silently ignored, leaving any earlier setting in force.
    /// </summary>
    public static void SetChannel(string channel)
    {
        var c = channel.Trim().ToLowerInvariant();
        if (c != "release" && c != "beta") return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new { channel = c }));
        }
        catch { }
    }

    /// <summary>
    /// Formats the assembly version as four dotted parts, used both in the server query and in the
    /// post-update version comparison. A fixed string is returned when no version is available.
    /// </summary>
    public static string CurrentVersion()
    {
        var v = typeof(UpdaterService).Assembly.GetName().Version;
        return v is null ? "1.3.0.0" : $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
    }

    /// <summary>
    /// Web defaults read camelCase JSON with case-insensitive property names, for both the manifest
    /// and the marker.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A null channel falls back to the saved one. Non-success statuses and a JSON null body both
    /// throw, so callers always get either a manifest or an exception.
    /// </summary>
    public async Task<UpdateManifest> CheckAsync(string? channel = null)
    {
        var ch = channel ?? GetChannel();
        var url = $"{LicenseService.DefaultServerUrl}/api/update/check?version={CurrentVersion()}&os=0&channel={Uri.EscapeDataString(ch)}";
        using var resp = await _http.GetAsync(url).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonSerializer.Deserialize<UpdateManifest>(json, Json) ?? throw new InvalidOperationException("Empty update manifest.");
    }

    public async Task<string> DownloadAndVerifyAsync(UpdateManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(manifest.DownloadUrl))
            throw new InvalidOperationException("Manifest has no download URL.");

        // Loopback https links are rewritten to http before downloading; see LoopbackSafeUrl.
        var url = LoopbackSafeUrl(manifest.DownloadUrl);
        byte[] bytes;
        using (var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        // The whole package is hashed in memory before anything is written. The expected hash is
        // trimmed and compared case-insensitively, and a missing hash never matches, so the method
        // throws.
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!string.Equals(sha, manifest.Sha256?.Trim().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException($"SHA-256 mismatch: got {sha}, expected {manifest.Sha256}.");

        Directory.CreateDirectory(_stateDir);
        // LatestVersion becomes part of the file name, so EnsureUnder throws if separators or ..
        // segments in it would resolve outside the state directory.
        var zipPath = EnsureUnder(_stateDir, Path.Combine(_stateDir, "cs2-update-" + manifest.LatestVersion + ".zip"));
        await File.WriteAllBytesAsync(zipPath, bytes).ConfigureAwait(false);
        return zipPath;
    }

    public string Stage(string zipPath, string version)
    {
        var stagedRoot = Path.Combine(_stateDir, "staged");
        // Each version gets its own folder, which is deleted first; ExtractToDirectory would
        // otherwise throw on files left by an earlier extraction of the same version.
        var staged = EnsureUnder(stagedRoot, Path.Combine(stagedRoot, version));
        if (Directory.Exists(staged))
            Directory.Delete(staged, recursive: true);
        Directory.CreateDirectory(staged);
        ZipFile.ExtractToDirectory(zipPath, staged);
        return staged;
    }

    /// <summary>
    /// The marker written here is what HandlePendingOnStartupAsync later compares with the running
    /// version. Because it is written before the launch, it exists even if starting the helper
    /// fails.
    /// </summary>
    public void LaunchUpdate(string stagedDir, string toVersion, string fromVersion, string sha)
    {
        var binDir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        using var current = Process.GetCurrentProcess();
        var appExe = current.ProcessName + ".exe";
        var rollback = Path.Combine(_stateDir, "rollback");
        var updaterPath = Path.Combine(binDir, UpdaterExe);
        if (!File.Exists(updaterPath))
            throw new FileNotFoundException("Updater helper is missing next to the app.", updaterPath);

        File.WriteAllText(MarkerFile, JsonSerializer.Serialize(new AppliedUpdateMarker
        {
            VerifiedBySha256 = sha,
            FromVersion = fromVersion,
            ToVersion = toVersion,
            AppliedAt = DateTime.UtcNow,
        }));

        var procName = current.ProcessName;
        // Every path is quoted so folders with spaces stay single arguments. The order of these
        // positional arguments is the interface to the helper.
        var args = $"apply \"{stagedDir}\" \"{binDir}\" \"{appExe}\" \"{rollback}\" \"{StatusFile}\" --wait \"{procName}\" --restart";
        try
        {
            var psi = new ProcessStartInfo(updaterPath, args) { UseShellExecute = true };
            // Elevation is requested only when a probe file cannot be created in the install
            // folder; the runas verb needs UseShellExecute set to true.
            if (RequiresElevation(binDir))
            {
                psi.Verb = "runas";
                WriteLog("install dir is protected; requesting elevation for updater");
            }
            Process.Start(psi)?.Dispose();
            WriteLog("launched updater: " + updaterPath + " " + args);
        }
        catch (Exception ex)
        {
            // Launch failures, including a declined elevation prompt, are logged and rethrown so
            // callers never treat the update as started.
            WriteLog("FAILED to launch updater: " + ex.Message);
            throw;
        }
    }

    /// <summary>At startup: apply a MANDATORY update before the UI (fetch → stage → spawn updater → exit). True = exiting.</summary>
    public async Task<bool> TryApplyMandatoryAsync()
    {
        try
        {
            var manifest = await CheckAsync().ConfigureAwait(false);
            // The method proceeds only when an update is available, flagged mandatory, and has
            // both a link and a checksum. In every other case it returns false and startup
            // continues normally.
            if (!manifest.UpdateAvailable || !manifest.IsMandatory ||
                string.IsNullOrWhiteSpace(manifest.DownloadUrl) || string.IsNullOrWhiteSpace(manifest.Sha256))
                return false;

            var zip = await DownloadAndVerifyAsync(manifest).ConfigureAwait(false);
            var staged = Stage(zip, manifest.LatestVersion);
            // A package with no .exe or .dll anywhere under the staged folder is refused.
            if (!PayloadLooksAppLike(staged))
            {
                WriteLog("refused stale/non-app payload for " + manifest.LatestVersion);
                return false;
            }
            LaunchUpdate(staged, manifest.LatestVersion, CurrentVersion(), manifest.Sha256!);
            return true; // the updater now owns the process
        }
        catch (Exception ex)
        {
            // Network, hash, staging and launch failures all end here and return false, so the UI
            // still starts.
            WriteLog("mandatory update check failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// A blocking counterpart of TryApplyMandatoryAsync. It skips the availability and mandatory
    /// checks, reports every failure by throwing instead of returning false, and returns the
    /// version handed to the helper.
    /// </summary>
    public string ApplyUpdate(UpdateManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(manifest.DownloadUrl) || string.IsNullOrWhiteSpace(manifest.Sha256))
            throw new InvalidOperationException("Manifest has no download URL or checksum.");

        var zip = DownloadAndVerifyAsync(manifest).GetAwaiter().GetResult();
        var staged = Stage(zip, manifest.LatestVersion);
        if (!PayloadLooksAppLike(staged))
        {
            WriteLog("refused non-app payload for " + manifest.LatestVersion);
            throw new InvalidOperationException("Delivered package is not a valid application update.");
        }
        LaunchUpdate(staged, manifest.LatestVersion, CurrentVersion(), manifest.Sha256!);
        return manifest.LatestVersion;
    }

    private static bool PayloadLooksAppLike(string stagedRoot) =>
        Directory.EnumerateFiles(stagedRoot, "*.exe", SearchOption.AllDirectories).Any()
        || Directory.EnumerateFiles(stagedRoot, "*.dll", SearchOption.AllDirectories).Any();

    /// <summary>
    /// The trailing separator added to root stops a sibling such as staged2 from counting as inside
    /// staged. Paths are compared case-insensitively.
    /// </summary>
    private static string EnsureUnder(string baseDir, string path)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Update version does not form a valid path inside the update folder.");
        return full;
    }

    /// <summary>
    /// If either string cannot be parsed, the versions count as unequal, which sends an APPLIED
    /// status into rollback.
    /// </summary>
    private static bool VersionsEqual(string a, string b) =>
        Version.TryParse(a, out var va) && Version.TryParse(b, out var vb) && va == vb;

    /// <summary>
    /// Tests write access by creating a uniquely named file that is deleted on close. Any exception
    /// is taken to mean the helper needs elevation.
    /// </summary>
    private static bool RequiresElevation(string binDir)
    {
        var probe = Path.Combine(binDir, ".cs2-upd-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (File.Create(probe, 1, FileOptions.DeleteOnClose)) { }
            return false;
        }
        catch
        {
            try { if (File.Exists(probe)) File.Delete(probe); } catch { }
            return true;
        }
    }

    /// <summary>
    /// Appends lines with UTC timestamps to updater.log and swallows its own failures, so logging
    /// never breaks an update step.
    /// </summary>
    private void WriteLog(string message)
    {
        try
        {
            Directory.CreateDirectory(_stateDir);
            File.AppendAllText(Path.Combine(_stateDir, "updater.log"),
                $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
        }
        catch { }
    }

    public async Task HandlePendingOnStartupAsync()
    {
        if (!File.Exists(StatusFile)) return;
        var status = (await File.ReadAllTextAsync(StatusFile).ConfigureAwait(false)).Trim();
        if (status.StartsWith("APPLIED", StringComparison.OrdinalIgnoreCase)
            || status.StartsWith("ROLLED_BACK", StringComparison.OrdinalIgnoreCase))
        {
            if (File.Exists(MarkerFile))
            {
                var markerJson = await File.ReadAllTextAsync(MarkerFile).ConfigureAwait(false);
                var marker = JsonSerializer.Deserialize<AppliedUpdateMarker>(markerJson, Json);
                if (marker is not null && (status.StartsWith("ROLLED_BACK", StringComparison.OrdinalIgnoreCase) || VersionsEqual(CurrentVersion(), marker.ToVersion)))
                {
                    CleanupSuccess();
                    return;
                }
            }
            await RollbackAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Starts the helper in rollback mode with the install folder, rollback folder and status file.
    /// Nothing happens if either the rollback folder or the helper is missing. This method only
    /// sets the exit code and does not end the process itself.
    /// </summary>
    public async Task RollbackAsync()
    {
        var binDir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var rollback = Path.Combine(_stateDir, "rollback");
        var updaterPath = Path.Combine(binDir, UpdaterExe);
        using var current = Process.GetCurrentProcess();
        var appExe = current.ProcessName + ".exe";
        if (!Directory.Exists(rollback) || !File.Exists(updaterPath)) return;
        var args = $"rollback \"{binDir}\" \"{rollback}\" \"{StatusFile}\" --restart \"{appExe}\"";
        var psi = new ProcessStartInfo(updaterPath, args) { UseShellExecute = true };
        if (RequiresElevation(binDir)) psi.Verb = "runas";
        Process.Start(psi)?.Dispose();
        Environment.ExitCode = 0;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Deletes the marker, the status file and the rollback and staged folders. The first failure
    /// stops the remaining deletions and is swallowed.
    /// </summary>
    private void CleanupSuccess()
    {
        try
        {
            if (File.Exists(MarkerFile)) File.Delete(MarkerFile);
            if (File.Exists(StatusFile)) File.Delete(StatusFile);
            var rollback = Path.Combine(_stateDir, "rollback");
            if (Directory.Exists(rollback)) Directory.Delete(rollback, recursive: true);
            var staged = Path.Combine(_stateDir, "staged");
            if (Directory.Exists(staged)) Directory.Delete(staged, recursive: true);
        }
        catch { }
    }

    internal static string LoopbackSafeUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
        var host = u.Host;
        if ((host == "localhost" || host == "127.0.0.1") && u.Scheme == Uri.UriSchemeHttps)
        {
            var port = u.Port == 7213 ? 5000 : u.Port;
            return $"http://{u.Host}:{port}{u.AbsolutePath}{u.Query}";
        }
        return url;
    }
}
