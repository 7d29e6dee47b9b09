using CS2Monitor.Services.Api;

namespace CS2Monitor.Tests;

/// <summary>The accounts API client against the server stand-in, with a token the test sets.</summary>
public sealed class CloudflareApiServiceTests
{
    [Fact]
    public async Task Adds_and_deletes_an_account_and_its_ban()
    {
        var api = new CloudflareApiService();
        api.SetJwtToken("test-token");
        const string steamId = "76561198000000001";

        var added = await api.AddAccountAsync(steamId, "Player", "https://steamcommunity.com/profiles/" + steamId);
        Assert.True(added?.Success);
        Assert.Equal("Player", (await api.GetAccountAsync(steamId))?.Account?.Name);

        var banned = await api.AddBanAsync(steamId, added!.Data!.Id, DateTime.UtcNow, DateTime.UtcNow.AddDays(7), "cooldown");
        var ban = Assert.Single(banned!.Data!.Bans);
        Assert.Equal("cooldown", ban.Notes);

        Assert.True((await api.DeleteBanAsync(ban.Id))?.Data);
        Assert.Empty((await api.GetBansAsync(steamId))!.Bans);

        Assert.True((await api.DeleteAccountAsync(steamId))?.Data);
        Assert.Null(await api.GetAccountAsync(steamId));

        // Signing out while a write is in flight leaves no token behind for later requests.
        var pending = api.DeleteBanAsync(ban.Id);
        api.SetJwtToken("");
        await pending;
        Assert.Null(await api.GetAccountsAsync());
    }
}
