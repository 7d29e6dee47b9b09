using System.Text.Json;
using CS2Monitor.Services.Steam;

namespace CS2Monitor.Tests;

/// <summary>
/// Stored Steam sessions for tests, written the way the store reads a file that predates its
/// protection, so no test goes through DPAPI.
/// </summary>
internal static class SteamTestFiles
{
    public static SteamSessionStore SessionStore(string dir, params SteamSession[] sessions)
    {
        var folder = Path.Combine(dir, "sessions");
        Directory.CreateDirectory(folder);
        foreach (var session in sessions)
            File.WriteAllText(Path.Combine(folder, session.SteamId64 + ".json"), JsonSerializer.Serialize(session, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return new SteamSessionStore(folder);
    }
}
