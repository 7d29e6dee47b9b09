using System.IO;
using System.Text.Json;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// Keeps each account's <see cref="SteamSession"/> in a file of its own, protected for the current
/// Windows user as the licence files are, since a refresh token signs the account in.
/// </summary>
public sealed class SteamSessionStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _folder;

    public SteamSessionStore(string? folder = null)
    {
        _folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CS2Monitor", "sessions");
    }

    /// <summary>The stored session, or null when there is none or it cannot be read.</summary>
    public SteamSession? TryLoad(string steamId64)
    {
        try
        {
            var path = PathFor(steamId64);
            return path != null && File.Exists(path) ? JsonSerializer.Deserialize<SteamSession>(ProtectedFile.Read(path), Json) : null;
        }
        catch (Exception ex)
        {
            SteamLog.Auth($"Session for {steamId64} could not be read: {ex.GetType().Name}");
            return null;
        }
    }

    /// <summary>False when the session could not be written; the caller reports it.</summary>
    public bool TrySave(SteamSession session)
    {
        try
        {
            var path = PathFor(session.SteamId64);
            if (path == null) return false;
            Directory.CreateDirectory(_folder);
            ProtectedFile.Write(path, JsonSerializer.Serialize(session, Json));
            return true;
        }
        catch (Exception ex)
        {
            SteamLog.Auth($"Session for {session.SteamId64} could not be saved: {ex.GetType().Name}");
            return false;
        }
    }

    /// <summary>Forgets the account's session, as a Steam disconnect asks.</summary>
    public void Delete(string steamId64)
    {
        try
        {
            if (PathFor(steamId64) is { } path) File.Delete(path);
        }
        catch (Exception ex)
        {
            SteamLog.Auth($"Session for {steamId64} could not be deleted: {ex.GetType().Name}");
        }
    }

    /// <summary>Only a SteamID64 names a file, so no other text can reach outside the folder.</summary>
    private string? PathFor(string steamId64) =>
        SteamId.ToAccountId32(steamId64) != 0 ? Path.Combine(_folder, steamId64 + ".json") : null;
}
