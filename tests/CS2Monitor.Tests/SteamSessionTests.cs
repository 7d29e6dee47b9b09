using CS2Monitor.Data.Models;
using CS2Monitor.Services;
using CS2Monitor.Services.Steam;
using CS2Monitor.Services.Steam.Cs2Gc;
using Microsoft.Data.Sqlite;

namespace CS2Monitor.Tests;

/// <summary>
/// Sessions are written here as plain JSON, which the store reads like an unprotected licence file;
/// its protected writes need DPAPI, which this machine does not have.
/// </summary>
public sealed class SteamSessionTests : IDisposable
{
    private const string NoToken = "76561198000000001";
    private const string NoName = "76561198000000002";
    private const string Ready = "76561198000000003";
    private const string Missing = "76561198000000004";

    private readonly string _dir = Directory.CreateTempSubdirectory("cs2m-steam-").FullName;
    private readonly SteamSessionStore _store;
    private readonly Cs2LevelService _levels;

    public SteamSessionTests()
    {
        _store = new SteamSessionStore(Path.Combine(_dir, "sessions"));
        _levels = new Cs2LevelService(_store, new DatabaseService(Path.Combine(_dir, "cs2monitor.db")));
        Directory.CreateDirectory(Path.Combine(_dir, "sessions"));
        WriteSession(NoToken, """{"steamId64":"76561198000000001","accountName":"first"}""");
        WriteSession(NoName, """{"steamId64":"76561198000000002","refreshToken":"token"}""");
        WriteSession(Ready, """{"steamId64":"76561198000000003","accountName":"third","refreshToken":"token"}""");
    }

    public void Dispose()
    {
        // Pooled connections keep the database file open, and deleting the folder can fail while
        // they do.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    private void WriteSession(string steamId64, string json) =>
        File.WriteAllText(Path.Combine(_dir, "sessions", steamId64 + ".json"), json);

    /// <summary>
    /// 76561198000000042 − 76561197960265728 = 39734314. An id that does not parse converts to 0.
    /// </summary>
    [Theory]
    [InlineData("76561198000000042", 39734314u)]
    [InlineData("not a steam id", 0u)]
    public void SteamId64_and_account_id_convert_both_ways(string steamId64, uint accountId)
    {
        Assert.Equal(accountId, SteamId.ToAccountId32(steamId64));
        // 0 is the failure value, so there is no round trip to check for it.
        if (accountId != 0) Assert.Equal(steamId64, SteamId.ToSteamId64(accountId));
    }

    [Fact]
    public async Task The_level_service_reports_what_blocks_a_read_without_connecting()
    {
        // Only session files are read here; Missing has none.
        Assert.Equal(Cs2LevelBlockReason.NoSession, _levels.GetBlockReason(Missing));
        Assert.Equal(Cs2LevelBlockReason.NoRefreshToken, _levels.GetBlockReason(NoToken));
        Assert.Equal(Cs2LevelBlockReason.TokenMissingAccountName, _levels.GetBlockReason(NoName));
        Assert.Equal(Cs2LevelBlockReason.None, _levels.GetBlockReason(Ready));

        // The only account has no refresh token, so the refresh ends as NoTokens.
        var result = await _levels.RefreshAllAsync([new Account { SteamId64 = NoToken, IsConnected = true }]);
        Assert.Equal(Cs2LevelFetchStatus.NoTokens, result.Status);
    }

    [Fact]
    public void A_session_without_an_account_name_takes_it_from_the_Steam_clients_login_list()
    {
        // The parent of config is the Steam root the importer takes.
        var steam = Directory.CreateDirectory(Path.Combine(_dir, "Steam", "config")).Parent!.FullName;
        File.WriteAllText(Path.Combine(steam, "config", "loginusers.vdf"), """
            "users"
            {
                "76561198000000002" { "AccountName" "second" "PersonaName" "Second" }
            }
            """);

        // NoName's session has a token but no account name. LoadRepaired fills the name from the
        // loginusers.vdf entry with the same SteamId64 and keeps the token.
        var repaired = new SteamLocalSessionImporter(_store, steam).LoadRepaired(NoName);

        Assert.Equal(("second", "token"), (repaired!.AccountName, repaired.RefreshToken));
    }

    [Fact]
    public async Task A_connect_attempt_through_the_stand_in_ends_in_the_not_connected_result()
    {
        // WaitAsync limits each attempt to 10 seconds, so a hang fails the test instead of
        // stalling the run.
        var fetch = await new Cs2GcClient().FetchSnapshotAsync(Ready, "third", "token", null, CancellationToken.None)
            .WaitAsync(TimeSpan.FromSeconds(10));
        var levels = await _levels.RefreshAllAsync([new Account { SteamId64 = Ready, IsConnected = true }])
            .WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(fetch.Ok);
        Assert.StartsWith("Could not connect to Steam", fetch.Error);
        // Ready has both token and name, so the refresh gets past NoTokens and the failed connect
        // makes it Failed.
        Assert.Equal(Cs2LevelFetchStatus.Failed, levels.Status);
    }
}
