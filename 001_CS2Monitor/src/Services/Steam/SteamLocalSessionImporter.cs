using System.Globalization;
using System.IO;
using Microsoft.Win32;
using ValveKeyValue;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// Bridges the local Steam client's files and the stored sessions. A session saved without an
/// account name cannot open a CM session, and the Steam client's own login list
/// (config/loginusers.vdf) keeps the account name of every SteamID it has signed in.
/// </summary>
public sealed class SteamLocalSessionImporter
{
    private readonly SteamSessionStore _sessions;
    private readonly string? _steamPath;

    /// <summary><paramref name="steamPath"/> defaults to the Steam client's install folder.</summary>
    public SteamLocalSessionImporter(SteamSessionStore sessions, string? steamPath = null)
    {
        _sessions = sessions;
        _steamPath = steamPath ?? InstalledSteamPath();
    }

    /// <summary>The stored session, with the account name taken from Steam's login list where it has none.</summary>
    public SteamSession? LoadRepaired(string steamId64)
    {
        var session = _sessions.TryLoad(steamId64);
        if (session is not null && string.IsNullOrWhiteSpace(session.AccountName))
            session.AccountName = LoginListAccountName(steamId64) ?? session.AccountName;
        return session;
    }

    private string? LoginListAccountName(string steamId64)
    {
        try
        {
            if (_steamPath is null) return null;
            var path = Path.Combine(_steamPath, "config", "loginusers.vdf");
            if (!File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            var users = KVSerializer.Create(KVSerializationFormat.KeyValues1Text).Deserialize(stream);
            var name = users.Children.FirstOrDefault(u => u.Name == steamId64)?["AccountName"]?.ToString(CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch (Exception ex)
        {
            SteamLog.Auth($"Steam's login list could not be read for {steamId64}: {ex.GetType().Name}");
            return null;
        }
    }

    /// <summary>Null where Steam is not installed (or there is no registry).</summary>
    private static string? InstalledSteamPath()
    {
        try { return Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string; }
        catch { return null; }
    }
}
