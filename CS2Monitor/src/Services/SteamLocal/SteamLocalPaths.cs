using System.IO;

namespace CS2Monitor.Services.SteamLocal;

/// <summary>
/// Where the local Steam client keeps its files. Steam records its install folder in the user's
/// registry; a folder handed in directly is used as it is, so a copy of Steam's files can stand in.
/// </summary>
public sealed class SteamLocalPaths
{
    public SteamLocalPaths(string root)
    {
        Root = root;
    }

    public string Root { get; }

    public string SteamExe => Path.Combine(Root, "steam.exe");

    /// <summary>The accounts the client remembers, with the one it signs in next.</summary>
    public string LoginUsersVdf => Path.Combine(Root, "config", "loginusers.vdf");

    /// <summary>One account's client settings, persona name and state among them.</summary>
    public string LocalConfigVdf(uint accountId) =>
        Path.Combine(Root, "userdata", accountId.ToString(System.Globalization.CultureInfo.InvariantCulture), "config", "localconfig.vdf");

    /// <summary>The per-machine store where the client keeps each account's sign-in token.</summary>
    public static string MachineConfigVdf =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Steam", "local.vdf");

    /// <summary>
    /// The install found at <paramref name="root"/>, else the one the registry names; null when
    /// neither folder exists, which means Steam is not installed.
    /// </summary>
    public static SteamLocalPaths? Resolve(string? root = null)
    {
        root ??= ReadRegistry("SteamPath") as string;
        return !string.IsNullOrWhiteSpace(root) && Directory.Exists(root) ? new SteamLocalPaths(Path.GetFullPath(root)) : null;
    }

    /// <summary>A value under Steam's registry key; null where there is none or no registry.</summary>
    internal static object? ReadRegistry(string name)
    {
        try
        {
            return Microsoft.Win32.Registry.GetValue(SteamRegistryKey, name, null);
        }
        catch
        {
            return null;
        }
    }

    internal const string SteamRegistryKey = @"HKEY_CURRENT_USER\Software\Valve\Steam";
}
