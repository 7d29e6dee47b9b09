using CS2Monitor.Data.Models;
using CS2Monitor.Services;
using Microsoft.Data.Sqlite;

namespace CS2Monitor.Tests;

public sealed class DatabaseServiceTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own directory and database file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cs2monitor-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string _path;
    private readonly DatabaseService _db;

    public DatabaseServiceTests()
    {
        _path = Path.Combine(_dir, "cs2monitor.db");
        _db = new DatabaseService(_path);
    }

    public void Dispose()
    {
        // Pooled connections keep the database file open, and an open handle would make the
        // directory delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    private async Task<long> AddAccountAsync(string steamId) =>
        await _db.InsertAccountAsync(new Account { SteamId64 = steamId, Name = "name " + steamId, ProfileUrl = "https://steamcommunity.com/profiles/" + steamId });

    private async Task<long> ScalarAsync(string sql)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // SQLite returns integers boxed as long. Convert also covers other scalar types.
        return Convert.ToInt64(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// The kind defaults to the title. The dedupe key joins the title with the ticks, so the same
    /// title at the same time is a duplicate, and any other time is not.
    /// </summary>
    private static AccountEventEntry Event(string steamId, string title, DateTime at, string? kind = null) => new()
    {
        AccountSteamId64 = steamId,
        EventKind = kind ?? title,
        Title = title,
        WhenText = at.ToString("g"),
        SortAtUtc = at,
        DedupeKey = title + "@" + at.Ticks,
        CreatedUtc = at
    };

    [Fact]
    public async Task Account_is_added_read_back_and_upserted_by_steam_id()
    {
        // The start is backed off one second so a CreatedAt stamped during the insert still
        // compares as later.
        var before = DateTime.UtcNow.AddSeconds(-1);
        var id = await _db.InsertAccountAsync(new Account
        {
            SteamId64 = "76561198000000001", Name = "first", ProfileUrl = "https://p/1", AvatarUrl = "https://a/1", IsConnected = true
        });

        // Inserting an existing SteamId64 updates that row and returns its id. Fields left out are
        // overwritten with defaults, not kept: an empty ProfileUrl, a null AvatarUrl, and false
        // for IsConnected.
        var again = await _db.InsertAccountAsync(new Account { SteamId64 = "76561198000000001", Name = "renamed" });
        var read = await _db.GetAccountBySteamIdAsync("76561198000000001");

        Assert.Equal(id, again);
        Assert.NotNull(read);
        Assert.Equal(id, read.Id);
        Assert.Equal("renamed", read.Name);
        Assert.Equal("", read.ProfileUrl);
        Assert.Null(read.AvatarUrl);
        Assert.False(read.IsConnected);
        Assert.True(read.CreatedAt >= before);
        Assert.Empty(read.CompetitiveMapRanks);
        Assert.Equal(PremierRatingStatus.NoRating, read.PremierRatingStatus);
        Assert.Single(await _db.GetAccountsAsync());
        Assert.Null(await _db.GetAccountBySteamIdAsync("76561198000000002"));
    }

    [Fact]
    public async Task Steam_data_metadata_and_public_ban_updates_persist()
    {
        const string steamId = "76561198000000001";
        await AddAccountAsync(steamId);
        var account = (await _db.GetAccountBySteamIdAsync(steamId))!;
        var check = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        account.LastCheckStatus = "Success";
        account.CooldownExpirationUtc = check.AddDays(2);
        account.CooldownLevel = 2;
        account.PremierRating = 15250;
        account.PremierRatingStatus = PremierRatingStatus.Active;
        account.CompetitiveRankStatus = RankStatus.Expired;
        account.WingmanRankStatus = RankStatus.CacheOnly;
        account.LastKnownWingmanSkillGroup = "7";
        account.CompetitiveMapRanks.Add(new CompetitiveMapEntry { Map = "de_mirage", SkillGroup = "12", Wins = 5, LastMatchUtc = check });
        await _db.UpdateAccountSteamDataAsync(account);

        account.Notes = "main";
        account.TrustLevel = TrustLevel.Red;
        account.Group = "Team";
        account.IsFavorite = true;
        account.LastUsed = check;
        await _db.UpdateAccountMetadataAsync(account);

        await _db.UpdateAccountPublicBansAsync(steamId, 1, null, check);
        // A lookup that brought no counts keeps both the counts and the time they were checked.
        await _db.UpdateAccountPublicBansAsync(steamId, null, null, check.AddDays(1));

        var read = (await _db.GetAccountBySteamIdAsync(steamId))!;
        Assert.Equal("Success", read.LastCheckStatus);
        Assert.Equal(check.AddDays(2), read.CooldownExpirationUtc);
        // The time must come back as Utc rather than Unspecified, or comparisons against UTC
        // values would shift.
        Assert.Equal(DateTimeKind.Utc, read.CooldownExpirationUtc!.Value.Kind);
        Assert.Equal(2, read.CooldownLevel);
        Assert.Equal(15250, read.PremierRating);
        Assert.Equal(PremierRatingStatus.Active, read.PremierRatingStatus);
        Assert.Equal(RankStatus.Expired, read.CompetitiveRankStatus);
        // SkillGroupExpired is derived from the Expired competitive status.
        Assert.True(read.SkillGroupExpired);
        Assert.Equal(RankStatus.CacheOnly, read.WingmanRankStatus);
        var map = Assert.Single(read.CompetitiveMapRanks);
        // The skill group is stored as the text "12" and read back as a numeric id.
        Assert.Equal(("de_mirage", 12, 5), (map.Map, map.SkillGroupId!.Value, map.Wins!.Value));
        // CmStatus was never set and reads back as Unknown.
        Assert.Equal(NfaTokenStatus.Unknown, read.CmStatus);
        Assert.Equal(("main", TrustLevel.Red, "Team", true), (read.Notes, read.TrustLevel, read.Group, read.IsFavorite));
        Assert.Equal(check, read.LastUsed);
        Assert.Equal((1, (int?)null, check), (read.PublicVacBanCount!.Value, read.PublicGameBanCount, read.PublicBanCheckedAt!.Value));
    }

    [Fact]
    public async Task Deleting_an_account_removes_its_bans_events_tags_and_offers_only()
    {
        var gone = await AddAccountAsync("1");
        var kept = await AddAccountAsync("2");
        foreach (var (steamId, id) in new[] { ("1", gone), ("2", kept) })
        {
            await _db.InsertBanAsync(new VacBan { AccountId = id, StartAt = DateTime.UtcNow, EndAt = DateTime.UtcNow.AddDays(1) });
            await _db.AddAccountEventAsync(Event(steamId, "VAC ban", DateTime.UtcNow));
            await _db.AddGlobalEventAsync(Event(steamId, "VAC ban", DateTime.UtcNow));
            await _db.ReplaceAccountTagsAsync(steamId, ["alpha"]);
            await _db.ReplaceTradeOffersAsync(steamId, [new TradeOfferRow { OfferId = "o" + steamId, FetchedAtUtc = DateTime.UtcNow }]);
            await _db.AddTradeAuditAsync(new TradeAuditEntry { AccountSteamId64 = steamId, OfferId = "o" + steamId, AtUtc = DateTime.UtcNow });
        }

        // Both keys are passed because bans are keyed by account id, while events, tags, offers
        // and audit rows are keyed by Steam ID.
        await _db.DeleteAccountAsync("1", gone);

        Assert.Null(await _db.GetAccountBySteamIdAsync("1"));
        Assert.Empty(await _db.GetBansForAccountAsync(gone));
        Assert.Empty(await _db.GetAccountEventsAsync("1"));
        Assert.Empty(await _db.GetGlobalEventsAsync(steamId64: "1"));
        Assert.Empty(await _db.GetAccountTagsAsync("1"));
        // Rows belonging to the other account must survive the delete.
        Assert.Equal("2", Assert.Single(await _db.GetTradeOffersAsync()).AccountSteamId64);
        Assert.Equal("2", Assert.Single(await _db.GetTradeAuditAsync()).AccountSteamId64);
        Assert.Single(await _db.GetBansForAccountAsync(kept));
        Assert.Single(await _db.GetAccountEventsAsync("2"));
        Assert.Single(await _db.GetAccountTagsAsync("2"));
    }

    [Fact]
    public async Task Bans_of_an_account_come_newest_first()
    {
        var accountId = await AddAccountAsync("1");
        var start = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The bans are inserted out of order, so the order checked below must come from the query
        // and not from insertion.
        await _db.InsertBanAsync(new VacBan { AccountId = accountId, StartAt = start, EndAt = start.AddDays(7) });
        await _db.InsertBanAsync(new VacBan { AccountId = accountId, StartAt = start.AddDays(90), EndAt = start.AddDays(91) });
        await _db.InsertBanAsync(new VacBan { AccountId = accountId, StartAt = start.AddDays(30), EndAt = start.AddDays(61) });

        var bans = await _db.GetBansForAccountAsync(accountId);

        Assert.Equal([start.AddDays(90), start.AddDays(30), start], bans.Select(b => b.StartAt));
    }

    [Fact]
    public async Task Account_events_ignore_duplicates_and_keep_the_newest_fifty()
    {
        var start = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // This adds 55 events an hour apart. Only the newest 50 survive, Event 5 through Event 54.
        for (var i = 0; i < DatabaseService.MaxAccountEvents + 5; i++)
            await _db.AddAccountEventAsync(Event("1", "Event " + i, start.AddHours(i)));
        // Same title and time means the same dedupe key, so this repeat is ignored.
        await _db.AddAccountEventAsync(Event("1", "Event 54", start.AddHours(54)));
        var keyless = Event("1", "no key", start.AddHours(99));
        // An event whose dedupe key is only whitespace is not stored. The count stays at 50, and
        // this event at hour 99 does not come first.
        keyless.DedupeKey = " ";
        await _db.AddAccountEventAsync(keyless);

        Assert.Equal(DatabaseService.MaxAccountEvents, await ScalarAsync("SELECT COUNT(*) FROM AccountEvents"));
        var events = await _db.GetAccountEventsAsync("1");
        Assert.Equal(["Event 54", "Event 53"], events.Take(2).Select(e => e.Title));
        Assert.Equal("Event 5", events[^1].Title);
    }

    [Fact]
    public async Task Only_history_worthy_events_reach_the_global_feed()
    {
        var at = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The routine check is kept in the account events but filtered out of the feed.
        foreach (var entry in new[] { Event("1", "VAC ban", at), Event("1", GlobalEventRules.RoutineCheckTitle, at.AddHours(1)) })
        {
            await _db.AddAccountEventAsync(entry);
            await _db.AddGlobalEventAsync(entry);
        }
        // A newer public ban notice replaces the older one in the feed.
        await _db.AddGlobalEventAsync(Event("1", "Public VAC ban", at.AddHours(2)));
        // Only this later notice stays in the feed, as the SortAtUtc check below shows.
        await _db.AddGlobalEventAsync(Event("1", "Public VAC ban", at.AddHours(3)));
        // An event stored before the feed existed is copied in when a new session opens the file.
        await _db.AddAccountEventAsync(Event("2", "Cooldown started", at.AddHours(4)));
        SqliteConnection.ClearAllPools();

        var feed = await new DatabaseService(_path).GetGlobalEventsAsync();

        // The feed comes newest first by SortAtUtc.
        Assert.Equal(["Cooldown started", "Public VAC ban", "VAC ban"], feed.Select(e => e.Title));
        Assert.Equal(at.AddHours(3), feed[1].SortAtUtc);
    }

    [Fact]
    public async Task Groups_and_tags_are_stored_renamed_and_removed()
    {
        await _db.UpsertAccountGroupAsync(new AccountGroupRow { Name = "Main", SortOrder = 1, CreatedUtc = DateTime.UtcNow });
        await _db.UpsertAccountGroupAsync(new AccountGroupRow { Name = " Alts ", Color = "#112233", SortOrder = 0, CreatedUtc = DateTime.UtcNow });
        // Group names match without regard to case, so this collapses "Main". Collapsing an
        // unknown name creates that group.
        await _db.SetAccountGroupCollapsedAsync("main", true);
        await _db.SetAccountGroupCollapsedAsync("New", true);
        // " Alts " was stored trimmed, so deleting "Alts" removes it.
        await _db.DeleteAccountGroupAsync("Alts");
        var groups = await _db.GetAccountGroupsAsync();
        Assert.Equal(["New", "Main"], groups.Select(g => g.Name));
        Assert.All(groups, g => Assert.True(g.IsCollapsed));

        await AddAccountAsync("1");
        // Tags are split on commas, trimmed and deduplicated without regard to case, and the first
        // spelling is kept ("pro", not "PRO").
        await _db.ReplaceAccountTagsAsync("1", ["pro, Smurf", "PRO"]);
        await _db.AddAccountTagAsync("1", "main");
        await _db.DeleteAccountTagAsync("1", "Smurf");
        // A tag for a Steam ID with no account row is still stored and counted among the known
        // names.
        await _db.AddAccountTagAsync("2", "other");

        Assert.Equal(["main", "pro"], (await _db.GetAccountTagsAsync("1")).Select(t => t.Name));
        // The account's Tags text reflects the replace call only; the single add and delete after
        // it leave it unchanged.
        Assert.Equal("pro, Smurf", (await _db.GetAccountBySteamIdAsync("1"))!.Tags);
        Assert.Equal(["main", "other", "pro"], await _db.GetAllKnownTagNamesAsync());
    }

    [Fact]
    public async Task Trade_offers_are_replaced_with_their_items_and_the_audit_keeps_the_newest_thousand()
    {
        var fetched = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The second replace below must drop this "old" offer.
        await _db.ReplaceTradeOffersAsync("1", [new TradeOfferRow { OfferId = "old", FetchedAtUtc = fetched }]);
        await _db.ReplaceTradeOffersAsync("1",
        [
            new TradeOfferRow
            {
                OfferId = "a", Direction = TradeOfferDirection.Sent, State = 2, ValueGiveUsd = 1.5m, FetchedAtUtc = fetched,
                Items = [new TradeOfferItem { MarketHashName = "AK-47 | Redline (Field-Tested)" }]
            },
            new TradeOfferRow { OfferId = "b", Direction = TradeOfferDirection.Received, FetchedAtUtc = fetched.AddMinutes(1) }
        ]);

        var offers = await _db.GetTradeOffersAsync();
        // Offers come back newest fetch first.
        Assert.Equal(["b", "a"], offers.Select(o => o.OfferId));
        Assert.Equal(TradeOfferDirection.Received, offers[0].Direction);
        Assert.Empty(offers[0].Items);
        Assert.Equal((TradeOfferDirection.Sent, 2, 1.5m), (offers[1].Direction, offers[1].State, offers[1].ValueGiveUsd!.Value));
        Assert.Equal("AK-47 | Redline (Field-Tested)", Assert.Single(offers[1].Items).MarketHashName);

        await using (var conn = await _db.OpenAsync())
        await using (var fill = conn.CreateCommand())
        {
            // This fills the audit to exactly 1000 rows so the next add has to evict one. All the
            // seeded rows share one timestamp, so evicting old1 relies on ties being broken by
            // insertion order.
            fill.CommandText = """
                WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 1000)
                INSERT INTO TradeAudit (AccountSteamId64, OfferId, Action, Result, AtUtc)
                SELECT '1', 'old' || i, 'Accepted', 'ok', '2024-01-01T00:00:00.0000000Z' FROM n;
                """;
            await fill.ExecuteNonQueryAsync();
        }
        // This entry has the same time as the seeded rows. It is still returned as newest because
        // it was inserted last.
        await _db.AddTradeAuditAsync(new TradeAuditEntry { AccountSteamId64 = "1", OfferId = "new", Action = TradeAuditAction.Cancelled, Result = "done", AtUtc = fetched });

        Assert.Equal(1000, await ScalarAsync("SELECT COUNT(*) FROM TradeAudit"));
        Assert.Equal(0, await ScalarAsync("SELECT COUNT(*) FROM TradeAudit WHERE OfferId = 'old1'"));
        var newest = Assert.Single(await _db.GetTradeAuditAsync(limit: 1));
        Assert.Equal(("new", TradeAuditAction.Cancelled, "done", fetched), (newest.OfferId, newest.Action, newest.Result, newest.AtUtc));
    }

    [Fact]
    public async Task Settings_start_with_the_defaults_and_read_back_what_was_saved()
    {
        // The first read creates the single settings row. The second must return that same row, so
        // UpdatedAt stays unchanged.
        var first = await _db.GetSettingsAsync();
        Assert.Equal(1, await ScalarAsync("SELECT COUNT(*) FROM Settings"));
        var stored = await _db.GetSettingsAsync();
        Assert.Equal(("Dark", "en", 60, 25, 6), (stored.Theme, stored.Language, stored.RefreshSeconds, stored.ClipboardAutoClearSeconds, stored.NotifyToastSeconds));
        Assert.Equal((true, false, true, (double?)null, (bool?)null), (stored.MinimizeToTray, stored.NotifySurfaceWindows, stored.LoginRememberPassword, stored.WindowLeft, stored.WindowMaximized));
        Assert.Equal(first.UpdatedAt, stored.UpdatedAt);

        stored.Theme = "Light";
        stored.Language = "fr";
        stored.RefreshSeconds = 300;
        stored.WindowLeft = 12.5;
        stored.WindowMaximized = true;
        stored.MinimizeToTray = false;
        stored.NotifySurfaceWindows = true;
        stored.AccountsSort = 3;
        stored.LoginDisableWorkshop = true;
        await new SettingsService(_db).SaveAsync(stored);
        var read = await _db.GetSettingsAsync();

        Assert.Equal(("Light", "fr", 300, 12.5, true), (read.Theme, read.Language, read.RefreshSeconds, read.WindowLeft!.Value, read.WindowMaximized!.Value));
        Assert.Equal((false, true, 3, true), (read.MinimizeToTray, read.NotifySurfaceWindows, read.AccountsSort, read.LoginDisableWorkshop));
        // Whatever UpdatedAt the save leaves on the object is what gets stored.
        Assert.Equal(stored.UpdatedAt, read.UpdatedAt);
    }

    [Fact]
    public async Task An_old_database_is_migrated_keeping_its_accounts_and_settings()
    {
        // This builds an older schema by hand. It uses SteamId instead of SteamId64, has no
        // ProfileUrl, has a WindowLeft column that migration must drop, and lacks the newer
        // settings columns.
        await using (var old = new SqliteConnection($"Data Source={_path}"))
        {
            await old.OpenAsync();
            await using var cmd = old.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE Accounts (Id INTEGER PRIMARY KEY AUTOINCREMENT, SteamId TEXT NOT NULL, Name TEXT NOT NULL,
                    PremierRating INTEGER NULL, SkillGroup TEXT NULL, WindowLeft REAL NULL);
                INSERT INTO Accounts (SteamId, Name, PremierRating, SkillGroup, WindowLeft) VALUES ('765', 'old', 1800, '9', 10);
                CREATE TABLE Settings (Id INTEGER PRIMARY KEY CHECK (Id = 1), Theme TEXT NOT NULL, RefreshSeconds INTEGER NOT NULL,
                    NotificationsEnabled INTEGER NOT NULL, NotifyOnBanChange INTEGER NOT NULL, StartWithWindows INTEGER NOT NULL,
                    UpdatedAt TEXT NOT NULL);
                INSERT INTO Settings VALUES (1, 'Light', 120, 0, 1, 1, '2023-01-01T00:00:00.0000000Z');
                """;
            await cmd.ExecuteNonQueryAsync();
        }
        // The hand-made connection is released so the service opens and migrates the file itself.
        SqliteConnection.ClearAllPools();

        var account = Assert.Single(await _db.GetAccountsAsync());
        var settings = await _db.GetSettingsAsync();

        // The old PremierRating becomes the last-known rating with Active status, and SkillGroup
        // becomes LastKnownSkillGroup.
        Assert.Equal(("765", "old", "", 1800), (account.SteamId64, account.Name, account.ProfileUrl, account.PremierLastKnownRating!.Value));
        Assert.Equal((PremierRatingStatus.Active, RankStatus.Active, "9"), (account.PremierRatingStatus, account.CompetitiveRankStatus, account.LastKnownSkillGroup));
        Assert.Equal(0, await ScalarAsync("SELECT COUNT(*) FROM pragma_table_info('Accounts') WHERE name = 'WindowLeft'"));
        // The 0/1 integer flags map to bools, and columns added by the migration take their
        // defaults.
        Assert.Equal(("Light", 120, false, true), (settings.Theme, settings.RefreshSeconds, settings.NotificationsEnabled, settings.StartWithWindows));
        Assert.Equal(("en", 5, true, (double?)null), (settings.Language, settings.ConfirmationsPollMinutes, settings.InfoShowSteamId, settings.WindowLeft));
    }
}
