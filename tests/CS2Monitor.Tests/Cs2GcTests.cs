using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using CS2Monitor.Services.Steam;
using CS2Monitor.Services.Steam.Cs2Gc;
using ProtoBuf;
using SteamKit2;
using SteamKit2.GC;
using SteamKit2.GC.CSGO.Internal;

namespace CS2Monitor.Tests;

public sealed class Cs2GcTests
{
    private const string SteamId64 = "76561198000000042";
    /// <summary>
    /// 5000 &lt;&lt; 16 is 327,680,000. Profiles report XP above this base, so XpBase + 2345 means
    /// 2345 XP in the level.
    /// </summary>
    private const long XpBase = 5000L << 16;

    /// <summary>A GC message as the stand-in would deliver it: framed bytes behind the packet interface.</summary>
    private sealed class Packet(uint msgType, byte[] data) : IPacketGCMsg
    {
        public bool IsProto => true;
        public uint MsgType => msgType;
        public byte[] GetData() => data;
    }

    /// <summary>
    /// Serialized through ClientGCMsgProtobuf so the bytes carry the same header framing as real GC
    /// traffic.
    /// </summary>
    private static Packet Framed<T>(uint msgType, Action<T> fill) where T : IExtensible, new()
    {
        var msg = new ClientGCMsgProtobuf<T>(msgType);
        fill(msg.Body);
        return new Packet(msgType, msg.Serialize());
    }

    /// <summary>
    /// Each object is serialized on its own into object_data, one byte array per object.
    /// </summary>
    private static CMsgSOCacheSubscribed.SubscribedType Objects(int typeId, params object[] objects)
    {
        var type = new CMsgSOCacheSubscribed.SubscribedType { type_id = typeId };
        foreach (var o in objects)
        {
            using var ms = new MemoryStream();
            Serializer.NonGeneric.Serialize(ms, o);
            type.object_data.Add(ms.ToArray());
        }
        return type;
    }

    [Fact]
    public void Cache_objects_and_the_profile_from_the_GC_become_the_inventory_drop_mission_and_level()
    {
        using var session = new Cs2GcClient.Session(SteamId64, "name", "token");
        var accountId = SteamId.ToAccountId32(SteamId64);
        var now = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var rifle = new CSOEconItem { id = 11, def_index = 7, rarity = 6 };
        // The attribute holds a float. 180f comes back as PaintIndex 180, as asserted below.
        rifle.attribute.Add(new CSOEconItemAttribute { def_index = 6, value_bytes = BitConverter.GetBytes(180f) });
        var unit = new CSOEconItem { id = 20, def_index = 1201, custom_name = "Cases" };
        var stored = new CSOEconItem { id = 30, def_index = 4001 };
        // Attributes 272 and 273 together give CasketId 20, which puts item 30 in unit 20.
        stored.attribute.Add(new CSOEconItemAttribute { def_index = 272, value_bytes = BitConverter.GetBytes(20u) });
        stored.attribute.Add(new CSOEconItemAttribute { def_index = 273, value_bytes = BitConverter.GetBytes(0u) });
        var store = new CSOAccountItemPersonalStore { generation_time = now - 60, redeemable_balance = 1 };
        // Item 99 is in the store but not in the inventory, yet the reward still lists it.
        store.items.AddRange([11ul, 99ul]);
        var mission = new CSOAccountRecurringMission { account_id = accountId, mission_id = 7, period = now - 60, progress = 2 };

        session.OnGcMessage(24, Framed<CMsgSOCacheSubscribed>(24, m =>
        {
            m.objects.Add(Objects(1, rifle, unit, stored));
            m.objects.Add(Objects(4, store));
            m.objects.Add(Objects(43, mission));
        }));
        session.OnGcMessage(9226, Framed<CMsgRecurringMissionSchema>(9226, m =>
        {
            var week = new CMsgRecurringMissionSchema.MissionTemplateList { period = now - 60 };
            week.mission_templates.Add(Encoding.UTF8.GetBytes(
                "\07\0\u0001gamemode\0competitive\0\u0001map\0de_dust2\0\u0001expression\0act_win_round\0\u00011_target\05\0\u00011_xp\0500\0"));
            m.missions.Add(week);
        }));
        session.OnGcMessage(9128, Framed<CMsgGCCStrike15_v2_PlayersProfile>(9128, m =>
        {
            // A profile of another account with other values checks that the session picks its own
            // account id.
            m.account_profiles.Add(new() { account_id = accountId + 1, player_level = 30, player_cur_xp = (int)XpBase + 10 });
            m.account_profiles.Add(new() { account_id = accountId, player_level = 12, player_cur_xp = (int)XpBase + 2345 });
        }));

        var snap = session.BuildSnapshot(null);
        var inventory = session.TakeInventorySnapshot();

        Assert.Equal(180, inventory.Single(i => i.Id == 11).PaintIndex);
        Assert.Equal(20ul, inventory.Single(i => i.Id == 30).CasketId);
        Assert.Equal("Cases", inventory.Single(i => i.Id == 20).CustomName);
        // Only item 11 is a plain item, because 20 is the unit and 30 sits inside it.
        Assert.Equal([11ul], snap.Items.Select(i => i.Id));
        Assert.Equal(1, snap.Units.Single().ItemCount);
        Assert.Equal(Cs2WeeklyDropKind.Available, snap.Reward.Kind);
        Assert.Equal([11ul, 99ul], snap.Reward.ItemIds);
        Assert.Equal("Competitive - Dust II - Round Wins", snap.Mission.Name);
        Assert.Equal((2u, 5u, 500u), (snap.Mission.Progress, snap.Mission.Target, snap.Mission.Xp));
        Assert.Equal((true, 12, 2345), (snap.Progress.Valid, snap.Progress.Level, snap.Progress.XpInLevel));
    }

    [Fact]
    public async Task A_connection_that_drops_before_logon_ends_the_handshake_with_an_error()
    {
        using var session = new Cs2GcClient.Session(SteamId64, "name", "token");
        // Reads a private field and a non-public SteamKit2 property through reflection, so
        // renaming either breaks this test.
        var client = (SteamClient)typeof(Cs2GcClient.Session).GetField("_client", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(session)!;
        // The connection opens, then the stand-in's connect reports its drop before any logon answer.
        var queue = (BlockingCollection<CallbackMsg>)typeof(SteamClient).GetProperty("Callbacks", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(client)!;
        queue.Add(new SteamClient.ConnectedCallback());

        // WaitAsync stops the test from hanging if the handshake never ends.
        var (ok, error) = await session.ConnectAndHandshakeAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(ok);
        Assert.NotNull(error);
    }

    [Fact]
    public void An_extracted_item_counts_as_out_only_once_the_GC_reports_it_without_a_casket()
    {
        using var session = new Cs2GcClient.Session(SteamId64, "name", "token");
        Assert.False(session.ItemMovedOutOf(30));

        // An update of item 30 with no casket attributes is what marks it as moved out.
        session.OnGcMessage(22, Framed<CMsgSOSingleObject>(22, m =>
        {
            m.type_id = 1;
            m.object_data = Objects(1, new CSOEconItem { id = 30, def_index = 4001 }).object_data[0];
        }));
        Assert.True(session.ItemMovedOutOf(30));
    }

    [Fact]
    public void A_mission_reads_no_field_from_a_later_mission_in_the_week()
    {
        // Only mission 8 has a map, so a name with Dust II would show a field read from the next
        // mission.
        const string week = "\07\0\u0001gamemode\0competitive\0\u0001expression\0act_win_round\0\u00011_target\05\0\u00011_xp\0500\0"
            + "\08\0\u0001gamemode\0casual\0\u0001map\0de_dust2\0\u0001points\01,30\0\u00011_xp\0900\0";

        var mission = Cs2GcClient.Session.ParseMission(week, 7, 2);

        Assert.Equal(("Competitive - Round Wins", 5u, 500u), (mission.Name, mission.Target, mission.Xp));
    }

    /// <summary>Wednesday 15 May 2024, 01:00 UTC: a weekly rollover.</summary>
    private static readonly long Reset = new DateTimeOffset(2024, 5, 15, 1, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();

    [Fact]
    public void The_week_rolls_over_on_wednesday_at_one_utc()
    {
        // One second or six days before the reset both give that reset. At the reset itself the
        // next week's reset follows.
        Assert.Equal(Reset, Cs2WeeklyReset.NextWeeklyResetUnix(Reset - 1));
        Assert.Equal(Reset, Cs2WeeklyReset.NextWeeklyResetUnix(Reset - 6 * 86400));
        Assert.Equal(Reset + Cs2WeeklyReset.Week, Cs2WeeklyReset.NextWeeklyResetUnix(Reset));
    }

    [Theory]
    [InlineData(false, 100, 1, 4, Cs2WeeklyDropKind.None)]
    [InlineData(true, 0, 1, 4, Cs2WeeklyDropKind.None)]
    [InlineData(true, 100, 1, 4, Cs2WeeklyDropKind.Available)]
    [InlineData(true, 100, 0, 4, Cs2WeeklyDropKind.Claimed)]
    [InlineData(true, -100, 0, 4, Cs2WeeklyDropKind.None)]
    public void The_reward_store_gives_the_drop_state(bool loaded, int generatedAfterReset, uint balance, int items, Cs2WeeklyDropKind expected)
    {
        // Zero means the store was never generated. A negative offset means it was generated
        // before this reset, which gives None.
        var generation = generatedAfterReset == 0 ? 0u : (uint)(Reset + generatedAfterReset);
        Assert.Equal(expected, Cs2WeeklyDrop.Classify(loaded, generation, balance, items, Reset + 3600));
    }

    [Theory]
    [InlineData(Cs2WeeklyDropKind.Claimed, true, null, true)]
    [InlineData(Cs2WeeklyDropKind.Claimed, true, -10L, true)]
    [InlineData(Cs2WeeklyDropKind.Claimed, true, 1000L, false)]
    [InlineData(Cs2WeeklyDropKind.Claimed, false, null, false)]
    [InlineData(Cs2WeeklyDropKind.Available, true, null, false)]
    public void A_seen_claim_is_persisted_once_a_week(Cs2WeeklyDropKind kind, bool autoMark, long? storedResetFromNow, bool expected)
    {
        var now = Reset + 3600;
        // With no stored reset, or one in the past, a claim is persisted. A stored reset still
        // ahead means this week is done. Without autoMark, nothing is persisted.
        Assert.Equal(expected, Cs2WeeklyDrop.ShouldPersistClaim(kind, autoMark, now + storedResetFromNow, now));
    }

    private sealed class ServeText(string text) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(text.Length > 0 ? HttpStatusCode.OK : HttpStatusCode.NotFound) { Content = new StringContent(text) });
    }

    [Fact]
    public async Task The_item_schema_the_GC_names_gives_names_and_rarity_colours()
    {
        const string itemsGame = """
            "items_game"
            {
                "rarities" { "ancient" { "value" "6" "color" "desc_ancient" } }
                "colors" { "desc_ancient" { "hex_color" "#112233" } }
                "items" { "7" { "name" "weapon_ak47" } }
                "paint_kits" { "180" { "name" "cu_fire_serpent" } }
            }
            """;
        var schema = await Cs2ItemSchema.LoadAsync(42, new HttpClient(new ServeText(itemsGame)), CancellationToken.None, "http://127.0.0.1/items_game.txt");
        var rifle = new Cs2EconItemData { DefIndex = 7, PaintIndex = 180, Rarity = 6, StatTrak = true };

        Assert.Equal((true, 42u), (schema.Loaded, schema.SchemaVersion));
        // The name is built from the StatTrak prefix, the item name and the paint kit name. Rarity
        // 6 leads to desc_ancient and so to border colour 0x112233.
        Assert.Equal(new Cs2ResolvedItem { Name = "StatTrak™ Ak47 | Cu Fire Serpent", BorderRgb = 0x112233 }, schema.Resolve(rifle));
        Assert.Equal("Mine", schema.Resolve(rifle with { CustomName = "Mine" }).Name);

        var builtIn = await Cs2ItemSchema.LoadAsync(0, http: null, CancellationToken.None);
        // A failed download leaves Loaded false, yet Resolve still gives a name and a border
        // colour.
        var missing = await Cs2ItemSchema.LoadAsync(43, new HttpClient(new ServeText("")), CancellationToken.None, "http://127.0.0.1/gone.txt");
        Assert.True(builtIn.Loaded);
        Assert.False(missing.Loaded);
        Assert.Equal(new Cs2ResolvedItem { Name = "Storage Unit", BorderRgb = 0xEB4B4B }, missing.Resolve(new Cs2EconItemData { DefIndex = 1201, Rarity = 6 }));
    }
}
