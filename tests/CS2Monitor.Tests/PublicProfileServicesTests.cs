using CS2Monitor.Services;
using CS2Monitor.Services.Steam;

namespace CS2Monitor.Tests;

/// <summary>
/// The services that read public pages (Steam Community, the market, Leetify), each pointed at a
/// loopback site that serves the answers those sites give.
/// </summary>
public sealed class PublicProfileServicesTests : IDisposable
{
    /// <summary>
    /// A 17-digit profile number; the shorter "12345" below is refused.
    /// </summary>
    private const string Id = "76561198000000001";
    private const string ProfileXml = $"""
        <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
        <profile><steamID64>{Id}</steamID64><steamID><![CDATA[Alice]]></steamID>
        <avatarFull><![CDATA[https://avatars.example/alice_full.jpg]]></avatarFull><vacBanned>0</vacBanned></profile>
        """;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cs2m-public-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task A_market_price_text_is_read_as_USD_and_served_from_the_saved_cache()
    {
        // The route includes the full query string, so the service must send exactly these
        // parameters with the space encoded as %20.
        await using var site = await LoopbackSite.StartAsync(new()
        {
            ["/market/priceoverview/?appid=730&currency=1&market_hash_name=Fracture%20Case"] =
                """{"success":true,"lowest_price":"$1,234.56","volume":"9","median_price":"$1,200.00"}""",
        });
        var cachePath = Path.Combine(_dir, "prices.json");
        var prices = new SteamMarketPriceService(cachePath, site.Url);

        // The thousands separator and dollar sign are dropped: "$1,234.56" reads as 1234.56.
        Assert.Equal(1234.56m, await prices.GetPriceAsync("Fracture Case", CancellationToken.None));
        Assert.Equal(1234.56m, await prices.GetPriceAsync("Fracture Case", CancellationToken.None));
        // The second lookup is answered from memory, so the site saw a single request.
        Assert.Single(site.Requests);
        // An item the site has no answer for gives null rather than throwing.
        Assert.Null(await prices.GetPriceAsync("Unlisted", CancellationToken.None));

        prices.SaveCache();
        // Nothing can be fetched from this URL, so the price can only come from the saved file.
        var reloaded = new SteamMarketPriceService(cachePath, ServerStandIn.UnreachableUrl());
        Assert.Equal(1234.56m, await reloaded.GetPriceAsync("Fracture Case", CancellationToken.None));
    }

    [Fact]
    public async Task The_community_profile_fetch_feeds_all_four_pages_to_the_parser()
    {
        await using var site = await LoopbackSite.StartAsync(new()
        {
            [$"/profiles/{Id}/?xml=1"] = ProfileXml,
            [$"/profiles/{Id}/games/?tab=all&xml=1"] =
                "<gamesList><games><game><appID>730</appID></game><game><appID>440</appID></game></games></gamesList>",
            [$"/profiles/{Id}/badges/"] = """<div class="friendPlayerLevel"><span class="friendPlayerLevelNum">12</span></div>""",
            [$"/profiles/{Id}/"] = """<div class="profile_header"></div><div class="profile_ban_status">1 game ban on record</div>""",
        });

        var profile = await new SteamCommunityProfileService(site.Url).FetchAsync(Id);

        Assert.NotNull(profile);
        Assert.Equal("Alice", profile.DisplayName);
        // The count comes from the two game elements; owning Counter-Strike comes from appID 730.
        Assert.Equal(2, profile.GamesCount);
        Assert.True(profile.OwnsCounterStrike);
        Assert.Equal(12, profile.SteamLevel);
        // Read from the "1 game ban on record" text on the main profile page.
        Assert.Equal(1, profile.PublicGameBanCount);
        // A profile the site has no pages for gives null.
        Assert.Null(await new SteamCommunityProfileService(site.Url).FetchAsync("76561198000000002"));
    }

    [Fact]
    public async Task Profile_number_and_csstats_links_resolve_without_a_request()
    {
        // Any request to this URL fails, so a success proves the link was resolved from its text
        // alone.
        var stats = new CsStatsService(ServerStandIn.UnreachableUrl());

        // A link without a scheme, one with www and one with a fragment all normalise to the same
        // profile URL without a trailing slash.
        foreach (var link in new[] { $"https://steamcommunity.com/profiles/{Id}/", $"csstats.gg/player/{Id}", $"https://www.csstats.gg/player/{Id}#matches" })
        {
            var resolved = await stats.ResolveAsync(link);
            Assert.True(resolved.Success, link);
            Assert.Equal(Id, resolved.SteamId64);
            Assert.Equal($"https://steamcommunity.com/profiles/{Id}", resolved.NormalizedUrl);
        }
    }

    [Fact]
    public async Task A_custom_name_link_resolves_through_the_profile_xml()
    {
        await using var site = await LoopbackSite.StartAsync(new()
        {
            ["/id/alice/?xml=1"] = ProfileXml,
            ["/id/nobody/?xml=1"] = "<response><error><![CDATA[The specified profile could not be found.]]></error></response>",
        });
        var stats = new CsStatsService(site.Url);

        var resolved = await stats.ResolveAsync("https://steamcommunity.com/id/alice/");
        var unknown = await stats.ResolveAsync("https://steamcommunity.com/id/nobody");

        Assert.True(resolved.Success);
        Assert.Equal(Id, resolved.SteamId64);
        Assert.False(unknown.Success);
        Assert.NotNull(unknown.Error);
    }

    [Fact]
    public async Task Links_that_are_no_profile_are_refused()
    {
        var stats = new CsStatsService(ServerStandIn.UnreachableUrl());

        var otherSite = await stats.ResolveAsync($"https://example.com/profiles/{Id}");
        var noPath = await stats.ResolveAsync("https://steamcommunity.com/");
        var badNumber = await stats.ResolveAsync("https://steamcommunity.com/profiles/12345");

        Assert.False(otherSite.Success);
        // A link to another site is simply not a profile and carries no error text, while a Steam
        // link with a bad number does.
        Assert.Null(otherSite.Error);
        Assert.False(noPath.Success);
        Assert.False(badNumber.Success);
        Assert.NotNull(badNumber.Error);
    }

    [Fact]
    public async Task The_preview_takes_name_and_avatar_from_the_profile_and_is_partial_without_it()
    {
        await using var site = await LoopbackSite.StartAsync(new() { [$"/profiles/{Id}/?xml=1"] = ProfileXml });
        var stats = new CsStatsService(site.Url);

        var lookup = await stats.BuildLookupAsync(Id, $"https://steamcommunity.com/profiles/{Id}");
        // No XML is served for this id, so the preview keeps the id and leaves the name empty.
        var partial = await stats.BuildLookupAsync("76561198000000002", "https://steamcommunity.com/profiles/76561198000000002");

        Assert.False(lookup.IsError || lookup.IsPartial);
        Assert.Equal("Alice", lookup.DisplayName);
        Assert.Equal("https://avatars.example/alice_full.jpg", lookup.AvatarUrl);
        Assert.Equal($"https://steamcommunity.com/profiles/{Id}", lookup.ProfileUrl);
        Assert.True(partial.IsPartial);
        Assert.Equal("76561198000000002", partial.SteamId64);
        Assert.Equal("", partial.DisplayName);
    }

    [Fact]
    public async Task A_Leetify_profile_and_match_history_map_to_the_overview()
    {
        await using var site = await LoopbackSite.StartAsync(new()
        {
            [$"/v3/profile?steam64_id={Id}"] = """
                {"privacy_mode":"public","winrate":0.537,"total_matches":412,"name":"Alice","steam64_id":"76561198000000001",
                 "ranks":{"leetify":2.35,"premier":16543,"faceit":null,"wingman":12,"competitive":[]},
                 "rating":{"aim":71.5,"positioning":55.1,"utility":40.2,"clutch":12.5,"opening":8.25,"ct_leetify":0.01,"t_leetify":0.02},
                 "stats":{"reaction_time_ms":612.6,"preaim":8.1},
                 "recent_matches":[{"id":"a","map_name":"de_mirage","score":[13,6],"outcome":"win"},{"id":"b","map_name":"de_nuke","score":[9,13],"outcome":"loss"}]}
                """,
            [$"/v3/profile/matches?steam64_id={Id}"] = """
                [{"id":"a","stats":[{"steam64_id":"76561198000000009","total_kills":40,"total_deaths":1},{"steam64_id":"76561198000000001","total_kills":18,"total_deaths":7}]},
                 {"id":"b","stats":[{"steam64_id":"76561198000000001","total_kills":20,"total_deaths":13}]}]
                """,
        });

        var overview = await new LeetifyStatsService(site.Url).GetOverviewAsync(Id, false);

        Assert.True(overview.Available);
        Assert.Equal(16543, overview.PremierElo);
        // 16543 falls in the 15,000–19,999 band, which sets both the tier name and its colour.
        Assert.Equal("15,000–19,999", overview.PremierTierName);
        Assert.Equal("#C166FF", overview.PremierTierHex);
        Assert.Equal(0.537, overview.WinRate);
        Assert.Equal(412, overview.TotalMatches);
        // Only stat rows whose steam64_id is this account count: 18 + 20 kills over 7 + 13 deaths.
        // The other player's 40/1 in match a is ignored.
        Assert.Equal(38 / 20.0, overview.RecentKd);
        Assert.Equal(2, overview.RecentKdMatches);
        // 612.6 ms is rounded to 613.
        Assert.Equal(613, overview.ReactionTimeMs);
        Assert.Equal(2.35, overview.LeetifyRating);
        Assert.Equal([71.5, 55.1, 40.2, 12.5, 8.25], new[] { overview.Aim, overview.Positioning, overview.Utility, overview.Clutch, overview.Opening });
        Assert.Equal(["de_mirage · 13:6", "de_nuke · 9:13"], overview.RecentMatches.Select(m => m.ToString()));
    }

    [Fact]
    public async Task An_account_Leetify_does_not_know_is_unavailable_and_is_not_asked_again()
    {
        // No routes at all, so every request gets no answer.
        await using var site = await LoopbackSite.StartAsync([]);
        var leetify = new LeetifyStatsService(site.Url);

        var overview = await leetify.GetOverviewAsync(Id, false);
        await leetify.GetOverviewAsync(Id, false);

        Assert.False(overview.Available);
        // The unknown answer is remembered, so the second call makes no request.
        Assert.Single(site.Requests);
    }
}
