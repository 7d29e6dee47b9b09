using CS2Monitor.Services.Steam;

namespace CS2Monitor.Tests;

/// <summary>Steam Guard codes and .maFile handling; no test goes through DPAPI.</summary>
public sealed class SteamGuardServiceTests
{
    /// <summary>
    /// An account never cached for CurrentCode, so the other SteamId64 below has no guard.
    /// </summary>
    private const string Account = "76561198000000001";

    /// <summary>Shared secret bytes 1..20; the codes below were worked out apart from the app.</summary>
    private const string MaFile = """
        {"shared_secret":"AQIDBAUGBwgJCgsMDQ4PEBESExQ=","account_name":"alice","identity_secret":"aWQ=","device_id":"android:1234","serial_number":"1"}
        """;

    private static DateTimeOffset At(long unixSeconds) => DateTimeOffset.FromUnixTimeSeconds(unixSeconds);

    [Fact]
    public void The_code_of_a_known_secret_changes_only_at_each_30_second_step()
    {
        // 1700000010 = 30 × 56666667, so seconds 10 to 39 share one step and give one code.
        // 1700000009 is the previous step and 1700000040 the next.
        var guard = new SteamGuardService();
        guard.Cache(Account, SteamGuardService.ParseMaFile(MaFile)!);

        // 1700000010 is the first second of a step.
        Assert.Equal("3M9KK", guard.CurrentCode(Account, At(1700000009)));
        Assert.Equal("8BXYN", guard.CurrentCode(Account, At(1700000010)));
        Assert.Equal("8BXYN", guard.CurrentCode(Account, At(1700000039)));
        Assert.Equal("CHNV8", guard.CurrentCode(Account, At(1700000040)));
        // An account with nothing cached gets an empty code rather than an exception.
        Assert.Equal("", guard.CurrentCode("76561198000000002", At(1700000010)));
    }

    [Fact]
    public void Seconds_remaining_is_30_at_the_start_of_a_step_and_1_in_its_last_second()
    {
        // The remaining time is 30 − (t mod 30). For 1700000039, t mod 30 is 29, which leaves 1; a
        // step's first second leaves the full 30.
        Assert.Equal(30, SteamGuardService.SecondsRemaining(At(1700000010)));
        Assert.Equal(1, SteamGuardService.SecondsRemaining(At(1700000039)));
        Assert.Equal(30, SteamGuardService.SecondsRemaining(At(1700000040)));
    }

    [Fact]
    public void A_maFile_is_read_and_one_without_a_usable_shared_secret_is_rejected()
    {
        var parsed = SteamGuardService.ParseMaFile(MaFile)!;

        Assert.Equal("alice", parsed.AccountName);
        Assert.Equal("aWQ=", parsed.IdentitySecret);
        Assert.Equal("android:1234", parsed.DeviceId);
        // Each rejection returns null rather than throwing: text that is not JSON, a file with no
        // shared_secret, and one whose shared_secret is not base64.
        Assert.Null(SteamGuardService.ParseMaFile("not json"));
        Assert.Null(SteamGuardService.ParseMaFile("""{"account_name":"alice"}"""));
        Assert.Null(SteamGuardService.ParseMaFile("""{"shared_secret":"not base64!"}"""));
    }

    [Fact]
    public void Stored_data_that_is_gone_or_unreadable_drops_the_cached_guard()
    {
        var guard = new SteamGuardService();
        // Plain JSON without the protection prefix is read as it stands and cached.
        guard.CacheFromEncrypted(Account, MaFile);
        Assert.Equal("alice", guard.Get(Account)?.AccountName);

        // A prefixed payload that cannot be read removes the cached entry instead of leaving the
        // earlier guard in place.
        guard.CacheFromEncrypted(Account, "CS2Monitor-DPAPI-v1:not base64!");
        Assert.Null(guard.Get(Account));

        // Caching again makes the null case start from a cached guard.
        guard.Cache(Account, SteamGuardService.ParseMaFile(MaFile)!);
        // Null stored data means the data is gone, so the cached guard goes too.
        guard.CacheFromEncrypted(Account, null);
        Assert.Null(guard.Get(Account));
    }
}
