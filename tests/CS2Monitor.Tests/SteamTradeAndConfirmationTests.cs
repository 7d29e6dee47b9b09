using System.Security.Cryptography;
using CS2Monitor.Data.Models;
using CS2Monitor.Services;
using CS2Monitor.Services.Steam;
using Microsoft.Data.Sqlite;

namespace CS2Monitor.Tests;

/// <summary>
/// Trade offers, mobile confirmations and the inventory of one account, read from loopback sites
/// that answer as Steam's web API and community do. Sessions are plain JSON files, which the
/// store reads like unprotected ones.
/// </summary>
public sealed class SteamTradeAndConfirmationTests : IDisposable
{
    /// <summary>
    /// Id's session holds only a refresh token and Cookied's only a steamLoginSecure cookie.
    /// Confirmations work for Cookied, while Id gets NoSession there.
    /// </summary>
    private const string Id = "76561198000000001";
    private const string Cookied = "76561198000000002";
    /// <summary>
    /// The secret that signs confirmation requests; SignedQuery recomputes each signature with it.
    /// </summary>
    private const string IdentitySecret = "c2KcdoC2RIpkLW03rJJ1VGrazC==";

    private readonly string _dir = Directory.CreateTempSubdirectory("cs2m-trade-").FullName;
    private readonly SteamSessionStore _sessions;
    private readonly DatabaseService _db;

    public SteamTradeAndConfirmationTests()
    {
        _sessions = new SteamSessionStore(Path.Combine(_dir, "sessions"));
        _db = new DatabaseService(Path.Combine(_dir, "cs2monitor.db"));
        Directory.CreateDirectory(Path.Combine(_dir, "sessions"));
        File.WriteAllText(Path.Combine(_dir, "sessions", Id + ".json"),
            $$"""{"steamId64":"{{Id}}","accountName":"alice","refreshToken":"refresh"}""");
        File.WriteAllText(Path.Combine(_dir, "sessions", Cookied + ".json"),
            $$"""{"steamId64":"{{Cookied}}","cookies":[{"name":"steamLoginSecure","value":"x"}]}""");
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Sent_and_received_offers_are_mapped_to_rows_valued_and_stored()
    {
        await using var site = await LoopbackSite.StartAsync(new()
        {
            ["/IAuthenticationService/GenerateAccessTokenForApp/v1/"] = """{"response":{"access_token":"access"}}""",
            ["/IEconService/GetTradeOffers/v1/?access_token=access&get_sent_offers=1&get_received_offers=1&get_descriptions=1&active_only=1&language=english"] = """
                {"response":{
                  "trade_offers_sent":[{"tradeofferid":"11","accountid_other":5,"message":"for you","trade_offer_state":2,
                    "items_to_give":[{"classid":"1","instanceid":"0","amount":"1"},{"classid":"1","instanceid":"0","amount":"1"}],
                    "is_our_offer":true,"time_created":1700000000,"time_updated":1700000100,"expiration_time":1701209600}],
                  "trade_offers_received":[{"tradeofferid":"22","accountid_other":6,"trade_offer_state":2,
                    "items_to_give":[{"classid":"2","instanceid":"7","amount":"1"}],
                    "items_to_receive":[{"classid":"1","instanceid":"0","amount":"3"}],
                    "is_our_offer":false,"time_created":1700000200,"time_updated":0,"expiration_time":0}],
                  "descriptions":[{"classid":"1","instanceid":"0","market_hash_name":"Fracture Case"},
                                  {"classid":"2","instanceid":"7","market_hash_name":"AK-47 | Redline (Field-Tested)"}]}}
                """,
        });
        // Both services point at the loopback site. The "access" token it hands out must appear in
        // the offers query.
        var service = new SteamTradeOffersService(_sessions, _db, new SteamCmWebTokenService(site.Url), site.Url);

        var rows = await service.RefreshAsync(Id, "alice",
            (offer, _) => Task.FromResult<(decimal?, decimal?)>((offer.ItemsToGive.Sum(i => i.Amount), null)), CancellationToken.None);

        Assert.NotNull(rows);
        var stored = (await _db.GetTradeOffersAsync()).OrderBy(r => r.OfferId).ToList();
        Assert.Equal(["11", "22"], stored.Select(r => r.OfferId));
        var sent = stored[0];
        // The partner is 76561197960265728 + accountid_other, so 5 gives 76561197960265733.
        Assert.Equal((TradeOfferDirection.Sent, "76561197960265733", 2, "for you", "alice"),
            (sent.Direction, sent.PartnerSteamId64, sent.State, sent.Message, sent.AccountName));
        // Two entries with the same classid and instanceid merge into "2×". An empty side shows as
        // "—", and a single item has no count.
        Assert.Equal("2× Fracture Case → —", sent.ItemSummary);
        Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), sent.CreatedUtc);
        // Times keep their Utc kind after the database round trip.
        Assert.Equal(DateTimeKind.Utc, sent.CreatedUtc!.Value.Kind);
        Assert.Equal((2m, (decimal?)null), (sent.ValueGiveUsd, sent.ValueReceiveUsd));
        var received = stored[1];
        Assert.Equal(TradeOfferDirection.Received, received.Direction);
        Assert.Equal("AK-47 | Redline (Field-Tested) → 3× Fracture Case", received.ItemSummary);
        // time_updated 0 is stored as null.
        Assert.Null(received.UpdatedUtc);
        // Items are seen from this account's side: items_to_give are ToGive, and the amount string
        // "3" becomes 3.
        Assert.Equal([(true, "AK-47 | Redline (Field-Tested)", 1), (false, "Fracture Case", 3)],
            received.Items.Select(i => (i.ToGive, i.MarketHashName, i.Amount)));
    }

    [Fact]
    public async Task Without_an_access_token_the_cached_offers_stay()
    {
        // A seeded row shows whether a failed refresh leaves the stored offers alone.
        await _db.ReplaceTradeOffersAsync(Id, [new TradeOfferRow { OfferId = "old", FetchedAtUtc = DateTime.UtcNow }]);
        await using var site = await LoopbackSite.StartAsync(new());
        var service = new SteamTradeOffersService(_sessions, _db, new SteamCmWebTokenService(site.Url), site.Url);

        // Null means nothing was fetched, and the stored offers are not replaced.
        Assert.Null(await service.RefreshAsync(Id, "alice", (_, _) => Task.FromResult<(decimal?, decimal?)>((null, null)), CancellationToken.None));
        Assert.Equal("old", Assert.Single(await _db.GetTradeOffersAsync()).OfferId);
    }

    [Fact]
    public async Task Inventory_pages_are_joined_to_their_descriptions_and_followed()
    {
        // The first page asks for 2000 items. The second asks for 2000 − 2 already read = 1998,
        // starting after last_assetid 101.
        await using var site = await LoopbackSite.StartAsync(new()
        {
            [$"/inventory/{Id}/730/2?l=english&count=2000"] = """
                {"success":1,"more_items":1,"last_assetid":"101",
                 "assets":[{"assetid":"100","classid":"1","instanceid":"0","amount":"1"},
                           {"assetid":"101","classid":"2","instanceid":"5","amount":"3"}],
                 "descriptions":[{"classid":"1","instanceid":"0","market_hash_name":"AK-47 | Redline (Field-Tested)",
                                  "name":"AK-47 | Redline","type":"Classified Rifle","icon_url":"small","icon_url_large":"large","marketable":1},
                                 {"classid":"2","instanceid":"5","market_hash_name":"Service Medal","name":"Service Medal",
                                  "type":"Collectible","icon_url":"medal","marketable":0}]}
                """,
            [$"/inventory/{Id}/730/2?l=english&count=1998&start_assetid=101"] = """
                {"success":1,"assets":[{"assetid":"102","classid":"1","instanceid":"0","amount":"1"}],
                 "descriptions":[{"classid":"1","instanceid":"0","market_hash_name":"AK-47 | Redline (Field-Tested)","name":"AK-47 | Redline","marketable":1}]}
                """,
        });

        var (outcome, items) = await new SteamInventoryService(_sessions, site.Url).GetInventoryAsync(Id, 2000, CancellationToken.None);

        Assert.Equal(SteamInventoryOutcome.Success, outcome);
        // Assets keep page order, and asset 102 is joined to the second page's descriptions.
        Assert.Equal([100UL, 101UL, 102UL], items.Select(i => i.AssetId));
        var rifle = items[0];
        Assert.Equal(("AK-47 | Redline", "Classified Rifle", "AK-47 | Redline (Field-Tested)"), (rifle.DisplayName, rifle.Type, rifle.MarketHashName));
        // icon_url_large is preferred. The medal has none, so its icon_url is used.
        Assert.Equal("https://community.cloudflare.steamstatic.com/economy/image/large", rifle.IconUrlLarge);
        // The market hash name is percent-encoded: space is %20, '|' is %7C, and the parentheses
        // are %28 and %29.
        Assert.Equal("https://steamcommunity.com/market/listings/730/AK-47%20%7C%20Redline%20%28Field-Tested%29", rifle.MarketUrl);
        var medal = items[1];
        // marketable 0 gives no market link.
        Assert.False(medal.HasMarketUrl);
        Assert.EndsWith("/medal", medal.IconUrlLarge);

        var changed = new List<string?>();
        medal.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // The medal's amount is 3, so 3 × 0.5 = 1.5. Setting the price also raises PropertyChanged
        // for the line total.
        medal.UnitPriceUsd = 0.5m;
        Assert.Equal(1.5m, medal.LineTotalUsd);
        Assert.Contains(nameof(InventoryItem.LineTotalUsd), changed);
        // An account with no session file gets NoSession.
        Assert.Equal(SteamInventoryOutcome.NoSession,
            (await new SteamInventoryService(_sessions, site.Url).GetInventoryAsync("76561198000000009", 2000, CancellationToken.None)).Outcome);
    }

    [Theory]
    [InlineData(403, SteamInventoryOutcome.PrivateInventory)]
    [InlineData(429, SteamInventoryOutcome.RateLimited)]
    [InlineData(500, SteamInventoryOutcome.NetworkError)]
    [InlineData(200, SteamInventoryOutcome.BadResponse)]
    public async Task Refused_inventory_answers_give_their_outcome(int status, SteamInventoryOutcome expected)
    {
        // The body is always "null". With status 200 that is a bad response; otherwise the status
        // decides the outcome.
        await using var site = await LoopbackSite.StartAsync(new() { [$"/inventory/{Id}/730/2"] = "null" }, status);

        var (outcome, items) = await new SteamInventoryService(_sessions, site.Url).GetInventoryAsync(Id, 2000, CancellationToken.None);

        Assert.Equal(expected, outcome);
        Assert.Empty(items);
    }

    /// <summary>
    /// Two trade offers and one market listing, shared by the list test and the automatic pass.
    /// </summary>
    private const string ConfList = """
        {"success":true,"conf":[
          {"id":"1","nonce":"k1","type_name":"Trade Offer","headline":"bob","summary":["You will give Fracture Case"],"creator_id":"11"},
          {"id":"2","nonce":"k2","type_name":"Market Listing","headline":"Sell AK-47 | Redline","summary":[],"creator_id":"22"},
          {"id":"3","nonce":"k3","type_name":"Trade Offer","headline":"carol","summary":["You will give AWP | Asiimov"],"creator_id":"33"}]}
        """;

    /// <summary>The query values of the recorded request to <paramref name="path"/>, checked for a valid key.</summary>
    private static Dictionary<string, string> SignedQuery(LoopbackSite site, string path, string tag)
    {
        // Single requires exactly one request to the path with that tag.
        var request = site.Requests.Single(r => r.StartsWith(path + "?", StringComparison.Ordinal) && r.Contains("tag=" + tag));
        var query = request[(path.Length + 1)..].Split('&').Select(p => p.Split('=', 2))
            .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        // The signed data is t as 8 big-endian bytes followed by the ASCII tag. GetBytes follows
        // the machine's byte order, so Reverse assumes little-endian. k is the base64 HMAC-SHA1 of
        // that data under the identity secret.
        var data = BitConverter.GetBytes(long.Parse(query["t"])).Reverse().Concat(System.Text.Encoding.ASCII.GetBytes(tag)).ToArray();
        Assert.Equal(Convert.ToBase64String(HMACSHA1.HashData(Convert.FromBase64String(IdentitySecret), data)), query["k"]);
        // p is the device id, a is the SteamId64, and m is always "react".
        Assert.Equal(("device", Cookied, "react"), (query["p"], query["a"], query["m"]));
        return query;
    }

    [Fact]
    public async Task Confirmations_are_listed_and_answered_with_signed_requests()
    {
        await using var site = await LoopbackSite.StartAsync(new()
        {
            ["/mobileconf/getlist"] = ConfList,
            ["/mobileconf/ajaxop"] = """{"success":true}""",
        });
        var service = new SteamConfirmationsService(_sessions, site.Url);

        var (outcome, list) = await service.GetListAsync(Cookied, IdentitySecret, "device", CancellationToken.None);
        // false answers the confirmation with op=cancel.
        var acted = await service.ActAsync(Cookied, IdentitySecret, "device", list[0].Id, list[0].Key, false, CancellationToken.None);

        Assert.Equal((SteamConfirmationOutcome.Success, SteamConfirmationOutcome.Success), (outcome, acted));
        Assert.Equal(3, list.Count);
        // Detail joins the headline and the summary lines with " · ".
        Assert.Equal(("1", "k1", "Trade Offer", "bob · You will give Fracture Case", "11"),
            (list[0].Id, list[0].Key, list[0].TypeName, list[0].Detail, list[0].Creator));
        SignedQuery(site, "/mobileconf/getlist", "list");
        var op = SignedQuery(site, "/mobileconf/ajaxop", "cancel");
        Assert.Equal(("cancel", "1", "k1"), (op["op"], op["cid"], op["ck"]));
        Assert.Equal(SteamConfirmationOutcome.NoSession, (await service.GetListAsync(Id, IdentitySecret, "device", CancellationToken.None)).Outcome);
    }

    /// <summary>
    /// needauth and HTTP 403 both mean the session cannot be used, while success false without
    /// needauth is a refusal.
    /// </summary>
    [Theory]
    [InlineData("""{"success":false,"needauth":true}""", 200, SteamConfirmationOutcome.SessionUnusable)]
    [InlineData("""{"success":false}""", 200, SteamConfirmationOutcome.SteamRejected)]
    [InlineData("<html>", 200, SteamConfirmationOutcome.BadResponse)]
    [InlineData("", 403, SteamConfirmationOutcome.SessionUnusable)]
    [InlineData("", 500, SteamConfirmationOutcome.NetworkError)]
    public async Task Refused_confirmation_answers_give_their_outcome(string body, int status, SteamConfirmationOutcome expected)
    {
        await using var site = await LoopbackSite.StartAsync(new() { ["/mobileconf/getlist"] = body }, status);
        var service = new SteamConfirmationsService(_sessions, site.Url);

        Assert.Equal(expected, (await service.GetListAsync(Cookied, IdentitySecret, "device", CancellationToken.None)).Outcome);
    }

    [Fact]
    public async Task The_automatic_pass_answers_exactly_what_the_rules_match()
    {
        await using var site = await LoopbackSite.StartAsync(new()
        {
            ["/mobileconf/getlist"] = ConfList,
            ["/mobileconf/ajaxop"] = """{"success":true}""",
        });
        // The rules are, in order: a disabled rule, a deny rule, a rule for another account, and a
        // lower-case kind and pattern. Matching is case-insensitive and on parts of the type name
        // and text, since "Market" matches "Market Listing".
        AutoApproveRule[] rules =
        [
            new() { Kind = "Trade", Pattern = "Fracture", Enabled = false },
            new() { Kind = "Market", Pattern = "Redline", Action = AutoApproveRule.DenyAction },
            new() { AccountSteamId64 = "76561198000000099", Kind = "Trade" },
            new() { Kind = "trade offer", Pattern = "asiimov" },
        ];

        var (outcome, pending, answered) = await new SteamConfirmationsService(_sessions, site.Url)
            .AutoTickAsync(Cookied, "carl", IdentitySecret, "device", rules, CancellationToken.None);

        Assert.Equal(SteamConfirmationOutcome.Success, outcome);
        // Confirmation 1 matches only the disabled rule, so it stays pending.
        Assert.Equal(["1"], pending.Select(c => c.Id));
        Assert.Equal([("2", "Deny", "Success"), ("3", "Allow", "Success")], answered.Select(a => (a.ConfId, a.Action, a.Result)));
        Assert.All(answered, a => Assert.True(a.Auto && a.AccountName == "carl"));
        var ops = site.Requests.Where(r => r.StartsWith("/mobileconf/ajaxop", StringComparison.Ordinal)).ToList();
        // Only answered confirmations send an ajaxop request; the pending one sends none.
        Assert.Equal(2, ops.Count);
        Assert.Contains(ops, r => r.Contains("op=cancel") && r.Contains("cid=2&ck=k2"));
        Assert.Contains(ops, r => r.Contains("op=allow") && r.Contains("cid=3&ck=k3"));
    }
}
