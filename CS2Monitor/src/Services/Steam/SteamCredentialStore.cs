using System.IO;
using System.Text.Json;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// A saved Steam login for headless re-login, with the count of rejections in a row: after
/// <see cref="SteamCredentialStore.LockOutThreshold"/> of them it is no longer tried.
/// </summary>
public sealed class SteamSavedLogin
{
    public string SteamId64 { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public int BadPasswordCount { get; set; }
    public bool LockedOut => BadPasswordCount >= SteamCredentialStore.LockOutThreshold;
}

/// <summary>
/// Keeps each account's saved login in a file of its own under the app's local data, protected for
/// the Windows user like the licence and the sessions, so only this user on this PC can read it back.
/// </summary>
public sealed class SteamCredentialStore
{
    /// <summary>Rejections in a row after which a saved login is parked, so Steam does not lock the account.</summary>
    public const int LockOutThreshold = 3;

    private readonly string _folder;

    public SteamCredentialStore(string? folder = null)
    {
        _folder = folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CS2Monitor", "steam-logins");
    }

    public bool Exists(string steamId64) => File.Exists(PathFor(steamId64));

    public SteamSavedLogin? TryLoad(string steamId64)
    {
        try
        {
            return File.Exists(PathFor(steamId64))
                ? JsonSerializer.Deserialize<SteamSavedLogin>(ProtectedFile.Read(PathFor(steamId64)))
                : null;
        }
        catch
        {
            return null;
        }
    }

    public bool TrySave(SteamSavedLogin login)
    {
        try
        {
            Directory.CreateDirectory(_folder);
            ProtectedFile.Write(PathFor(login.SteamId64), JsonSerializer.Serialize(login));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>False when there was no saved login to remove or it could not be removed.</summary>
    public bool Delete(string steamId64)
    {
        try
        {
            if (!Exists(steamId64)) return false;
            File.Delete(PathFor(steamId64));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Counts one more rejection; true when this one parks the saved login.</summary>
    public bool RegisterBadPassword(string steamId64)
    {
        if (TryLoad(steamId64) is not { } login) return false;
        var wasLockedOut = login.LockedOut;
        login.BadPasswordCount++;
        TrySave(login);
        return login.LockedOut && !wasLockedOut;
    }

    public void ResetFailures(string steamId64)
    {
        if (TryLoad(steamId64) is { BadPasswordCount: > 0 } login)
        {
            login.BadPasswordCount = 0;
            TrySave(login);
        }
    }

    private string PathFor(string steamId64) => Path.Combine(_folder, steamId64 + ".dat");
}
