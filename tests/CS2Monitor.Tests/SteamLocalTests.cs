using System.Text;
using CS2Monitor.Services;
using CS2Monitor.Services.Steam;
using CS2Monitor.Services.SteamLocal;
using ValveKeyValue;

namespace CS2Monitor.Tests;

/// <summary>
/// The local Steam client's files in a temporary Steam folder: the accounts the importer lists,
/// what stops a switch, and the loginusers.vdf entry a switch writes.
/// </summary>
public sealed class SteamLocalTests : IDisposable
{
    /// <summary>
    /// Amy is MostRecent in the seeded file, so the tests can see that flag move to the last entry
    /// written.
    /// </summary>
    private const string Amy = "76561198000000011";
    private const string Bob = "76561198000000012";

    private readonly string _dir = Directory.CreateTempSubdirectory("cs2m-steamlocal-").FullName;
    private readonly string _root;

    public SteamLocalTests()
    {
        _root = Path.Combine(_dir, "Steam");
        Directory.CreateDirectory(Path.Combine(_root, "config"));
        // The entry order Amy then Bob is what the ordering assertions rely on.
        File.WriteAllText(Path.Combine(_root, "config", "loginusers.vdf"), $$"""
            "users"
            {
                "{{Amy}}"
                {
                    "AccountName"    "amy_main"
                    "PersonaName"    "Amy"
                    "MostRecent"     "1"
                }
                "{{Bob}}"
                {
                    "AccountName"    "bob_alt"
                    "PersonaName"    "Bobby"
                    "MostRecent"     "0"
                }
            }
            """);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static KVObject ReadUsers(string root)
    {
        using var stream = File.OpenRead(Path.Combine(root, "config", "loginusers.vdf"));
        // This is the same KeyValues1 text format loginusers.vdf is written in, so the assertions
        // see the file as written.
        return KVSerializer.Create(KVSerializationFormat.KeyValues1Text).Deserialize(stream);
    }

    /// <summary>A refresh token shaped like Steam's JWTs, with the claims the switcher reads.</summary>
    private static string Token(string[] audience, DateTimeOffset expires)
    {
        // JWT segments are base64url without padding. Plain base64 with '=', '+' or '/' would not
        // read as a JWT part.
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var aud = string.Join(",", audience.Select(a => $"\"{a}\""));
        // The signature is a fixed "sig". Assess still returns None for such a token, so it reads
        // the claims without checking the signature.
        return Part("{\"typ\":\"JWT\"}") + "." + Part($"{{\"aud\":[{aud}],\"exp\":{expires.ToUnixTimeSeconds()}}}") + ".sig";
    }

    [Fact]
    public void The_importer_lists_the_accounts_steam_remembers()
    {
        var importer = new SteamLocalSessionImporter(SteamTestFiles.SessionStore(_dir), _root);

        var accounts = importer.ListAccounts();

        // Accounts come back in file order, with the SteamId64 parsed to a ulong.
        Assert.Equal([(76561198000000011UL, "amy_main", "Amy"), (76561198000000012UL, "bob_alt", "Bobby")],
            accounts.Select(a => (a.SteamId64, a.AccountName, a.PersonaName)));
        // This is the display name, not the login name.
        Assert.Equal("Bobby", importer.ResolvePersonaName(Bob));
        // A Steam folder without loginusers.vdf gives an empty list rather than an error.
        Assert.Empty(new SteamLocalSessionImporter(SteamTestFiles.SessionStore(_dir), Path.Combine(_dir, "none")).ListAccounts());
    }

    [Fact]
    public void Assess_names_what_stops_a_switch()
    {
        // Thirty days ahead, so the only expired token is 023's, which ran out a minute ago.
        var future = DateTimeOffset.UtcNow.AddDays(30);
        var sessions = SteamTestFiles.SessionStore(_dir,
            new SteamSession { SteamId64 = "76561198000000021", AccountName = "a" },
            new SteamSession { SteamId64 = "76561198000000022", RefreshToken = Token(["client", "web"], future) },
            new SteamSession { SteamId64 = "76561198000000023", AccountName = "a", RefreshToken = Token(["client", "web"], DateTimeOffset.UtcNow.AddMinutes(-1)) },
            new SteamSession { SteamId64 = "76561198000000024", AccountName = "a", RefreshToken = Token(["web", "renew", "derive"], future) },
            new SteamSession { SteamId64 = "76561198000000025", AccountName = "a", RefreshToken = "not a token" },
            new SteamSession { SteamId64 = "76561198000000026", AccountName = "a", RefreshToken = Token(["client", "web"], future) });
        var settings = new SettingsService(new DatabaseService(Path.Combine(_dir, "cs2monitor.db")));
        var switcher = new SteamAccountSwitcher(sessions, settings, steamRoot: _root);

        // A missing Steam folder is reported even for 026, which passes every other check.
        Assert.Equal(SteamSwitchError.SteamNotInstalled,
            new SteamAccountSwitcher(sessions, settings, steamRoot: Path.Combine(_dir, "none")).Assess("76561198000000026"));
        Assert.Equal(SteamSwitchError.NoSession, switcher.Assess("76561198000000020"));
        // A name without a token stops at the token. A token without a name (022) stops at the
        // name.
        Assert.Equal(SteamSwitchError.NoClientToken, switcher.Assess("76561198000000021"));
        Assert.Equal(SteamSwitchError.MissingAccountName, switcher.Assess("76561198000000022"));
        Assert.Equal(SteamSwitchError.TokenExpired, switcher.Assess("76561198000000023"));
        // A token whose aud lacks "client", and text that does not parse as a token, both count as
        // the wrong audience.
        Assert.Equal(SteamSwitchError.TokenWrongAudience, switcher.Assess("76561198000000024"));
        Assert.Equal(SteamSwitchError.TokenWrongAudience, switcher.Assess("76561198000000025"));
        Assert.Equal(SteamSwitchError.None, switcher.Assess("76561198000000026"));
    }

    [Fact]
    public void The_switch_entry_becomes_the_one_steam_signs_in_next()
    {
        var paths = SteamLocalPaths.Resolve(_root)!;

        // Bob already exists, so his entry is updated in place and keeps its position.
        // rememberPassword true is written as "1".
        Assert.True(SteamLocalWriter.EnsureLoginUsersEntry(paths, Bob, "bob_alt", "Bob", rememberPassword: true, personaState: 0));
        // Cy is new and is appended. The last entry written becomes MostRecent "1" with
        // AllowAutoLogin, and every other entry is set to "0".
        Assert.True(SteamLocalWriter.EnsureLoginUsersEntry(paths, "76561198000000013", "cy", "Cy", rememberPassword: false, personaState: 0));

        var users = ReadUsers(_root);
        Assert.Equal([Amy, Bob, "76561198000000013"], users.Children.Select(u => u.Name));
        var bob = users[Bob];
        Assert.Equal("Bob", bob["PersonaName"].ToString(null));
        Assert.Equal("1", bob["RememberPassword"].ToString(null));
        Assert.Equal("0", bob["MostRecent"].ToString(null));
        var cy = users["76561198000000013"];
        Assert.Equal("cy", cy["AccountName"].ToString(null));
        Assert.Equal("0", cy["RememberPassword"].ToString(null));
        Assert.Equal("1", cy["MostRecent"].ToString(null));
        Assert.Equal("1", cy["AllowAutoLogin"].ToString(null));
        Assert.Equal("0", users[Amy]["MostRecent"].ToString(null));

        // A truncated file that cannot be parsed.
        File.WriteAllText(paths.LoginUsersVdf, "\"users\" {");
        // An unreadable file is left alone and false is returned. With replaceUnreadable the file
        // is rewritten holding only the entry written.
        Assert.False(SteamLocalWriter.EnsureLoginUsersEntry(paths, Bob, "bob_alt", "Bob", true, 0));
        Assert.True(SteamLocalWriter.EnsureLoginUsersEntry(paths, Bob, "bob_alt", "Bob", true, 0, replaceUnreadable: true));
        Assert.Equal([Bob], ReadUsers(_root).Children.Select(u => u.Name));
    }
}
