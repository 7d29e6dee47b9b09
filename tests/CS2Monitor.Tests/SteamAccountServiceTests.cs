using System.Threading.Channels;
using CS2Monitor.Data.Models;
using CS2Monitor.Services;
using CS2Monitor.Services.Steam;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace CS2Monitor.Tests;

/// <summary>
/// The account check loop through SteamAccountService, against personal game-data pages the test
/// serves on loopback: what lands on the account, in its stored row and in the alerts.
/// </summary>
public sealed class SteamAccountServiceTests : IAsyncLifetime
{
    private const string SteamId = "76561198000000001";

    private readonly string _dir = Directory.CreateTempSubdirectory("cs2m-steam-").FullName;
    /// <summary>
    /// Unbounded so that no StateChanged event is lost; CheckAsync reads one per check, in order.
    /// </summary>
    private readonly Channel<(Account Account, SteamCheckOutcome? Outcome)> _states = Channel.CreateUnbounded<(Account, SteamCheckOutcome?)>();
    /// <summary>
    /// Locked because AlertsChanged can be raised off the test thread.
    /// </summary>
    private readonly List<SteamAlertFlags> _alerts = [];
    private SteamLoopback _steam = null!;
    private DatabaseService _db = null!;
    private SteamAccountService _service = null!;
    /// <summary>
    /// An empty page makes the handler answer 503, which stands for a failed fetch.
    /// </summary>
    private string _page = "";
    private int _pageHits;

    public async Task InitializeAsync()
    {
        _steam = await SteamLoopback.StartAsync();
        _steam.Handler = async context =>
        {
            // Only the game-data page counts as a hit. Every other path serves a two-game list,
            // which gives OwnedGamesCount 2.
            if (context.Request.Path.Value!.EndsWith("/gcpd/730"))
            {
                Interlocked.Increment(ref _pageHits);
                // Each page request must carry the stored session cookie, whose value begins with
                // the id.
                Assert.Contains("steamLoginSecure=" + SteamId, context.Request.Headers.Cookie.ToString());
                if (_page.Length == 0) { context.Response.StatusCode = 503; return; }
                await context.Response.WriteAsync(_page);
            }
            else
            {
                await context.Response.WriteAsync("<gamesList><games><game><appID>730</appID></game><game><appID>440</appID></game></games></gamesList>");
            }
        };

        _db = new DatabaseService(Path.Combine(_dir, "cs2monitor.db"));
        await _db.InsertAccountAsync(new Account { SteamId64 = SteamId, Name = "Player", ProfileUrl = "", IsConnected = true });
        var sessions = SteamTestFiles.SessionStore(_dir, new SteamSession
        {
            SteamId64 = SteamId,
            AccountName = "player",
            CapturedUtc = DateTime.UtcNow,
            Cookies = [new SteamCookie { Name = "steamLoginSecure", Value = SteamId + "%7C%7Ctoken" }]
        });
        // Sign-in and token requests go to an unreachable URL, so no relogin can succeed during
        // these tests.
        var relogin = new SteamAutoReloginService(new SteamCredentialStore(Path.Combine(_dir, "logins")),
            new SteamWebLoginService(ServerStandIn.UnreachableUrl() + "/"), sessions);
        // Page requests go to the loopback site instead of Steam.
        _service = new SteamAccountService(_db, sessions, relogin, new SteamCmWebTokenService(ServerStandIn.UnreachableUrl()), communityBase: _steam.Url);
        _service.StateChanged += (account, outcome) => _states.Writer.TryWrite((account, outcome));
        _service.AlertsChanged += (_, flags) => { lock (_alerts) _alerts.Add(flags); };
    }

    public async Task DisposeAsync()
    {
        _service.Stop();
        await _steam.DisposeAsync();
        // Pooled connections keep the database file open, and Directory.Delete fails while they
        // do.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Dates are written the way the page writes them: UTC, then " GMT".
    /// </summary>
    private static string Day(int daysFromNow) => DateTime.UtcNow.AddDays(daysFromNow).ToString("yyyy-MM-dd HH:mm:ss") + " GMT";

    private static string Cooldown(string expiration) =>
        "<table><tr><th>Competitive Cooldown Expiration</th><th>Competitive Cooldown Level</th><th>Acknowledged</th></tr>" +
        $"<tr><td>{expiration}</td><td>2</td><td>No</td></tr></table>";

    /// <summary>
    /// The g_steamID line marks a signed-in page. The cooldown ends in three days, and the Premier
    /// rating "15,250" reads as 15250.
    /// </summary>
    private static readonly string RankedPage =
        $"<html><script>g_steamID = \"{SteamId}\";</script>" + Cooldown(Day(3)) +
        "<h2>Premier</h2><table><tr><td>Rating</td><td>15,250</td></tr><tr><td>Wins</td><td>14</td></tr></table>" +
        "<h2>Matchmaking</h2><table><tr><th>Matchmaking Mode</th><th>Map</th><th>Wins</th><th>Ties</th><th>Losses</th><th>Skill Group</th><th>Last Match</th></tr>" +
        $"<tr><td>Competitive</td><td>Mirage</td><td>5</td><td>1</td><td>3</td><td>12</td><td>{Day(-1)}</td></tr></table>" +
        $"<h2>Wingman</h2><table><tr><td>Skill Group</td><td>7</td></tr><tr><td>Last Match</td><td>{Day(-2)}</td></tr></table></html>";

    // A table whose header has two blank cells leaves the cooldown table readable.
    private static readonly string UnrankedPage = "<html><body>" + Cooldown(Day(-1)) +
        $"<table><tr><th>Date</th><th></th><th></th></tr><tr><td>{Day(-5)}</td><td>1</td><td>2</td></tr></table></body></html>";

    /// <summary>Runs whatever check is due and waits for the account state it produced.</summary>
    private async Task<(Account Account, SteamCheckOutcome? Outcome)> CheckAsync()
    {
        await _service.Checker.ProcessDueAsync();
        // Fails after ten seconds instead of hanging when a check raises no state.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return await _states.Reader.ReadAsync(timeout.Token);
    }

    [Fact]
    public async Task A_check_carries_the_page_into_the_account_its_row_and_the_alerts()
    {
        _page = RankedPage;
        // True means a connected account was accepted for a check.
        Assert.True(_service.RequestRefresh(new Account { SteamId64 = SteamId, IsConnected = true }));
        var (account, outcome) = await CheckAsync();

        Assert.Equal(SteamCheckStatus.Success, outcome!.Status);
        Assert.True(account.CooldownExpirationUtc > DateTime.UtcNow);
        Assert.Equal(2, account.CooldownLevel);
        Assert.Equal(15250, account.PremierRating);
        Assert.Equal(PremierRatingStatus.Active, account.PremierRatingStatus);
        Assert.Equal("12", account.SkillGroup);
        Assert.Equal(RankStatus.Active, account.CompetitiveRankStatus);
        Assert.Equal("Mirage", Assert.Single(account.CompetitiveMapRanks).Map);
        Assert.Equal(RankStatus.Active, account.WingmanRankStatus);
        var row = (await _db.GetAccountBySteamIdAsync(SteamId))!;
        Assert.Equal(15250, row.PremierRating);
        Assert.Equal(RankStatus.Active, row.CompetitiveRankStatus);
        Assert.Equal(2, row.OwnedGamesCount);
        // Ranks appearing raise no alert; only the cooldown change does.
        Assert.Equal([SteamAlertFlags.CooldownChanged], _alerts);

        // The cooldown ends and the ranks are missing: one miss keeps every last known value.
        _page = UnrankedPage;
        _service.RequestRefresh(account);
        (account, outcome) = await CheckAsync();
        Assert.Equal(SteamCheckStatus.Success, outcome!.Status);
        Assert.True(account.CooldownExpirationUtc < DateTime.UtcNow);
        Assert.Equal(15250, account.PremierRating);
        Assert.Equal(PremierRatingStatus.Active, account.PremierRatingStatus);
        Assert.Equal("12", account.SkillGroup);
        Assert.Equal(RankStatus.Active, account.CompetitiveRankStatus);
        Assert.Equal("7", account.WingmanSkillGroup);

        // A second miss in a row expires them, still showing the last known values.
        _service.RequestRefresh(account);
        (account, _) = await CheckAsync();
        Assert.Equal(PremierRatingStatus.Expired, account.PremierRatingStatus);
        Assert.Equal(RankStatus.Expired, account.CompetitiveRankStatus);
        Assert.Equal(RankStatus.Expired, account.WingmanRankStatus);
        Assert.Equal(15250, account.PremierLastKnownRating);
        row = (await _db.GetAccountBySteamIdAsync(SteamId))!;
        Assert.Equal(RankStatus.Expired, row.CompetitiveRankStatus);
        Assert.Equal([SteamAlertFlags.CooldownChanged], _alerts);

        // The rank is back as soon as the page reports it again.
        _page = RankedPage;
        _service.RequestRefresh(account);
        (account, _) = await CheckAsync();
        Assert.Equal(RankStatus.Active, account.CompetitiveRankStatus);
        Assert.Equal(PremierRatingStatus.Active, account.PremierRatingStatus);

        // The map comes back with a blank skill group, the same counts and no time of its own: no new match.
        _page = "<html><h2>Matchmaking</h2><table><tr><th>Matchmaking Mode</th><th>Map</th><th>Wins</th><th>Ties</th><th>Losses</th><th>Skill Group</th></tr>" +
            "<tr><td>Competitive</td><td>Mirage</td><td>5</td><td>1</td><td>3</td><td></td></tr></table></html>";
        _service.RequestRefresh(account);
        (account, _) = await CheckAsync();
        // The stored last match from a day ago is kept rather than moved to now.
        Assert.True(Assert.Single(account.CompetitiveMapRanks).LastMatchUtc < DateTime.UtcNow.AddHours(-12));
    }

    [Fact]
    public async Task A_sign_in_page_needs_two_checks_in_a_row_to_expire_the_login()
    {
        // The page shows no signed-in id and a sign-in title. The first such check reports the
        // status but leaves the account's flag unset.
        _page = "<html><script>var g_steamID = false;</script><title>Sign In</title></html>";
        _service.RequestRefresh(new Account { SteamId64 = SteamId, IsConnected = true });
        var (account, outcome) = await CheckAsync();
        Assert.Equal(SteamCheckStatus.AuthenticationRequired, outcome!.Status);
        Assert.False(account.AuthenticationRequired);

        _service.RequestRefresh(account);
        (account, _) = await CheckAsync();
        Assert.True(account.AuthenticationRequired);
        Assert.Equal("AuthenticationRequired", (await _db.GetAccountBySteamIdAsync(SteamId))!.LastCheckStatus);
        // The login alert is raised once, on the second check.
        Assert.Equal([SteamAlertFlags.LoginExpired], _alerts);
    }

    [Fact]
    public async Task A_failed_check_is_backed_off_until_a_check_is_requested()
    {
        // The empty page gets a 503, which the check reports as a network error.
        _page = "";
        _service.RequestRefresh(new Account { SteamId64 = SteamId, IsConnected = true });
        var (account, outcome) = await CheckAsync();
        Assert.Equal(SteamCheckStatus.NetworkError, outcome!.Status);
        Assert.Equal(1, _pageHits);

        // After the failure the account is not due: the pass checks nothing and the page sees no
        // hit.
        Assert.Equal(0, await _service.Checker.ProcessDueAsync());
        Assert.Equal(1, _pageHits);

        _page = RankedPage;
        // An explicit request overrides the back-off.
        Assert.True(_service.RequestRefresh(account));
        (_, outcome) = await CheckAsync();
        Assert.Equal(SteamCheckStatus.Success, outcome!.Status);
        Assert.Equal(2, _pageHits);
        // A disconnected account is refused.
        Assert.False(_service.RequestRefresh(new Account { SteamId64 = SteamId, IsConnected = false }));
    }

    [Fact]
    public async Task The_checker_keeps_every_account_due_after_a_throwing_check_and_a_restart()
    {
        static Task<SteamCheckOutcome> Done(string id) => Task.FromResult(new SteamCheckOutcome { SteamId64 = id, Status = SteamCheckStatus.Success });

        // A check that throws leaves the later accounts of its pass free for the next one.
        var calls = 0;
        using var checker = new SteamBackgroundChecker((id, _) => Interlocked.Increment(ref calls) == 1 ? throw new InvalidOperationException() : Done(id));
        checker.Track("1");
        checker.Track("2");
        await Assert.ThrowsAsync<InvalidOperationException>(checker.ProcessDueAsync);
        // The count of 2 shows both accounts stayed due, including the one whose check threw.
        Assert.Equal(2, await checker.ProcessDueAsync());

        // Stop then Start while a check runs: a new loop checks the account tracked meanwhile.
        var running = new TaskCompletionSource();
        var slow = new TaskCompletionSource<SteamCheckOutcome>();
        var second = new TaskCompletionSource();
        using var looping = new SteamBackgroundChecker((id, _) =>
        {
            // Account 1 blocks until the end, keeping the first loop busy through Stop and Start.
            if (id == "1") { running.TrySetResult(); return slow.Task; }
            second.TrySetResult();
            return Done(id);
        });
        looping.Track("1");
        looping.Start();
        await running.Task.WaitAsync(TimeSpan.FromSeconds(10));
        looping.Track("2");
        looping.Stop();
        // This Start must run a new loop while the old loop's check is still pending; otherwise
        // account 2 is never checked and the wait below times out.
        looping.Start();
        await second.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Releases the blocked check so the old loop can finish before the checker is disposed.
        slow.SetResult(await Done("1"));
    }
}
