using System.IO;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// The Steam side's diagnostic log, steam.log beside diag.log in the local application data
/// folder: sign-ins, checks and game-coordinator sessions run in the background, and this is
/// where their failures can be read afterwards. Writing never throws, as callers log from catch
/// blocks and callback threads.
/// </summary>
public static class SteamLog
{
    private static readonly object Gate = new();

    public static void Write(string category, string message)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CS2Monitor");
            Directory.CreateDirectory(dir);
            lock (Gate)
                File.AppendAllText(Path.Combine(dir, "steam.log"), $"{DateTime.UtcNow:O} [{category}] {message}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>Sign-in and token events.</summary>
    public static void Auth(string message) => Write("Auth", message);

    /// <summary>Account checks, level reads and game-coordinator traffic.</summary>
    public static void Check(string message) => Write("Check", message);
}
