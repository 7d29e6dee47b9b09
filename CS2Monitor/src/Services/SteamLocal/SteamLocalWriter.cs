using System.Globalization;
using System.IO;
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Text;
using ValveKeyValue;

namespace CS2Monitor.Services.SteamLocal;

/// <summary>
/// Edits the local Steam client's own files so that it signs in to a chosen account on its next
/// start: the remembered-accounts list, the account's persona state and its stored sign-in token.
/// Every write goes through a temporary file, so Steam never reads half a file.
/// </summary>
public static class SteamLocalWriter
{
    private static readonly KVSerializer Vdf = KVSerializer.Create(KVSerializationFormat.KeyValues1Text);

    /// <summary>
    /// Adds or refreshes the account's entry in loginusers.vdf and makes it the one Steam signs in
    /// next; with a non-zero <paramref name="personaState"/> (7 = invisible) the account's own
    /// config also asks for that state. A loginusers.vdf that cannot be read is replaced only when
    /// <paramref name="replaceUnreadable"/> is set. False when nothing could be written.
    /// </summary>
    public static bool EnsureLoginUsersEntry(SteamLocalPaths paths, string steamId64, string accountName, string personaName,
        bool rememberPassword, int personaState, bool replaceUnreadable = false)
    {
        try
        {
            var users = File.Exists(paths.LoginUsersVdf) ? Read(paths.LoginUsersVdf) : null;
            if (users is null)
            {
                if (File.Exists(paths.LoginUsersVdf) && !replaceUnreadable) return false;
                users = new KVObject("users", Array.Empty<KVObject>());
            }

            var entry = users.Children.FirstOrDefault(c => c.Name == steamId64);
            if (entry is null)
            {
                entry = new KVObject(steamId64, Array.Empty<KVObject>());
                users.Add(entry);
            }
            // Only one account may be the most recent one, or Steam picks among them itself.
            foreach (var other in users.Children)
                other["MostRecent"] = "0";
            entry["AccountName"] = accountName;
            entry["PersonaName"] = personaName;
            entry["RememberPassword"] = rememberPassword ? "1" : "0";
            entry["WantsOfflineMode"] = "0";
            entry["SkipOfflineModeWarning"] = "0";
            entry["AllowAutoLogin"] = "1";
            entry["MostRecent"] = "1";
            entry["Timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            Write(paths.LoginUsersVdf, users);

            if (personaState != 0 && ulong.TryParse(steamId64, out var id64))
                SetPersonaState(paths.LocalConfigVdf((uint)(id64 & 0xFFFFFFFF)), personaState);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stores the client refresh token where Steam looks for it at start-up, protected for this
    /// Windows user as Steam protects it, under the key Steam derives from the account name.
    /// </summary>
    public static void StoreClientToken(string machineConfigVdf, string accountName, string refreshToken)
    {
        var protectedToken = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(refreshToken), Encoding.UTF8.GetBytes(accountName), DataProtectionScope.CurrentUser);
        var root = (File.Exists(machineConfigVdf) ? Read(machineConfigVdf) : null)
                   ?? new KVObject("MachineUserConfigStore", Array.Empty<KVObject>());
        var cache = Child(Child(Child(Child(root, "Software"), "Valve"), "Steam"), "ConnectCache");
        cache[ConnectCacheKey(accountName)] = Convert.ToHexString(protectedToken).ToLowerInvariant();
        Write(machineConfigVdf, root);
    }

    /// <summary>Steam's key for an account's token: the CRC-32 of its account name in hex, then "1".</summary>
    internal static string ConnectCacheKey(string accountName) =>
        Crc32.HashToUInt32(Encoding.UTF8.GetBytes(accountName)).ToString("x8", CultureInfo.InvariantCulture) + "1";

    /// <summary>The parsed file, or null when it is missing or not valid KeyValues text.</summary>
    internal static KVObject? Read(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Vdf.Deserialize(stream);
        }
        catch
        {
            return null;
        }
    }

    internal static void Write(string path, KVObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        using (var stream = File.Create(temp))
            Vdf.Serialize(stream, root);
        File.Move(temp, path, overwrite: true);
    }

    private static void SetPersonaState(string localConfigVdf, int personaState)
    {
        if (Read(localConfigVdf) is not { } config) return;
        Child(config, "friends")["PersonaStateDesired"] = personaState.ToString(CultureInfo.InvariantCulture);
        Write(localConfigVdf, config);
    }

    private static KVObject Child(KVObject parent, string name)
    {
        var child = parent.Children.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        if (child is null)
        {
            child = new KVObject(name, Array.Empty<KVObject>());
            parent.Add(child);
        }
        return child;
    }
}
