using System.Diagnostics;
using System.Text.Json;
using CS2Monitor.Services.SteamLocal;

namespace CS2Monitor.Services.Steam;

/// <summary>Why the local Steam client cannot be switched to an account, or None when it can.</summary>
public enum SteamSwitchError
{
    None,
    SteamNotInstalled,
    NoSession,
    NoClientToken,
    MissingAccountName,
    TokenExpired,
    TokenWrongAudience,
    ShutdownFailed,
    WriteFailed,
    SpawnFailed
}

/// <summary>The outcome of one switch: Ok, or the step that stopped it.</summary>
public sealed class SteamSwitchResult
{
    public bool Ok => Error == SteamSwitchError.None;
    public SteamSwitchError Error { get; init; }
}

/// <summary>
/// Signs the local Steam client in to a chosen account without its password: Steam is closed, the
/// account's stored client sign-in token and its remembered-account entry are written where Steam
/// looks for them at start-up, and Steam is started again. The remember-password and invisible
/// choices come from the settings.
/// </summary>
public sealed class SteamAccountSwitcher
{
    private static readonly TimeSpan ShutdownWait = TimeSpan.FromSeconds(20);

    private readonly SteamSessionStore _sessions;
    private readonly SettingsService _settings;
    private readonly SteamLocalSessionImporter? _importer;
    private readonly string? _steamRoot;

    /// <param name="steamRoot">A Steam folder used instead of the one the registry names.</param>
    public SteamAccountSwitcher(SteamSessionStore sessions, SettingsService settings,
        SteamLocalSessionImporter? importer = null, string? steamRoot = null)
    {
        _sessions = sessions;
        _settings = settings;
        _importer = importer;
        _steamRoot = steamRoot;
    }

    /// <summary>What would stop a switch to this account right now, checked before anything is touched.</summary>
    public SteamSwitchError Assess(string steamId64) => Check(steamId64, out _, out _);

    /// <param name="steamArguments">What steam.exe is started with, such as an app to launch once signed in.</param>
    public SteamSwitchResult Switch(string steamId64, string name, bool restartSteamIfRunning, bool forceClose, bool attemptRepair,
        string steamArguments = "")
    {
        var error = Check(steamId64, out var paths, out var session);
        if (error != SteamSwitchError.None) return Fail(error);
        if (!StopSteam(paths!, restartSteamIfRunning, forceClose)) return Fail(SteamSwitchError.ShutdownFailed);

        var accountName = session!.AccountName!.Trim();
        try
        {
            var settings = _settings.Current;
            if (!SteamLocalWriter.EnsureLoginUsersEntry(paths!, steamId64, accountName, name,
                    settings.LoginRememberPassword, settings.LoginInvisible ? 7 : 0, attemptRepair))
                return Fail(SteamSwitchError.WriteFailed);
            SteamLocalWriter.StoreClientToken(SteamLocalPaths.MachineConfigVdf, accountName, session.RefreshToken!);
            Microsoft.Win32.Registry.SetValue(SteamLocalPaths.SteamRegistryKey, "AutoLoginUser", accountName);
            Microsoft.Win32.Registry.SetValue(SteamLocalPaths.SteamRegistryKey, "RememberPassword", settings.LoginRememberPassword ? 1 : 0);
        }
        catch (Exception ex)
        {
            SteamLog.Write("Switch", $"Writing Steam's login files failed for {steamId64}: {ex.Message}");
            return Fail(SteamSwitchError.WriteFailed);
        }

        try
        {
            Process.Start(new ProcessStartInfo(paths!.SteamExe, steamArguments) { UseShellExecute = true, WorkingDirectory = paths.Root })?.Dispose();
        }
        catch (Exception ex)
        {
            SteamLog.Write("Switch", $"Starting Steam failed: {ex.Message}");
            return Fail(SteamSwitchError.SpawnFailed);
        }
        SteamLog.Write("Switch", $"Steam switched to {steamId64}");
        return new SteamSwitchResult();
    }

    private SteamSwitchError Check(string steamId64, out SteamLocalPaths? paths, out SteamSession? session)
    {
        session = null;
        paths = SteamLocalPaths.Resolve(_steamRoot);
        if (paths is null) return SteamSwitchError.SteamNotInstalled;
        session = _importer?.LoadRepaired(steamId64) ?? _sessions.TryLoad(steamId64);
        if (session is null) return SteamSwitchError.NoSession;
        if (!session.HasRefreshToken) return SteamSwitchError.NoClientToken;
        if (string.IsNullOrWhiteSpace(session.AccountName)) return SteamSwitchError.MissingAccountName;

        // The refresh token is a JWT: its expiry and audience say whether the Steam client can
        // still sign in with it. A token that cannot be read is not one the client takes.
        using var claims = TokenClaims(session.RefreshToken);
        if (claims is null) return SteamSwitchError.TokenWrongAudience;
        try
        {
            if (DateTimeOffset.FromUnixTimeSeconds(claims.RootElement.GetProperty("exp").GetInt64()) <= DateTimeOffset.UtcNow)
                return SteamSwitchError.TokenExpired;
            return claims.RootElement.GetProperty("aud").EnumerateArray().Any(a => a.GetString() == "client")
                ? SteamSwitchError.None
                : SteamSwitchError.TokenWrongAudience;
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            return SteamSwitchError.TokenWrongAudience;
        }
    }

    /// <summary>
    /// The claims of a Steam token, which is a JWT: the account it was issued to, its expiry and
    /// audience. Null for a token that cannot be read.
    /// </summary>
    public static JsonDocument? TokenClaims(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 }) return null;
        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        try
        {
            return JsonDocument.Parse(Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '=')));
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Asks a running Steam to shut down and waits for it; a Steam that will not close is killed
    /// only with <paramref name="forceClose"/>. True once no Steam process is left.
    /// </summary>
    private static bool StopSteam(SteamLocalPaths paths, bool restartSteamIfRunning, bool forceClose)
    {
        if (!IsSteamRunning()) return true;
        if (!restartSteamIfRunning) return false;
        try
        {
            Process.Start(new ProcessStartInfo(paths.SteamExe, "-shutdown") { UseShellExecute = true })?.Dispose();
        }
        catch
        {
            // A Steam that cannot be asked is still waited for, and killed when allowed.
        }

        var deadline = DateTime.UtcNow + ShutdownWait;
        while (IsSteamRunning() && DateTime.UtcNow < deadline)
            Thread.Sleep(500);
        if (IsSteamRunning() && forceClose)
        {
            foreach (var process in Process.GetProcessesByName("steam"))
            {
                try { process.Kill(entireProcessTree: true); process.WaitForExit(5000); }
                catch { }
                finally { process.Dispose(); }
            }
        }
        return !IsSteamRunning();
    }

    private static bool IsSteamRunning()
    {
        var processes = Process.GetProcessesByName("steam");
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }

    private static SteamSwitchResult Fail(SteamSwitchError error) => new() { Error = error };
}
