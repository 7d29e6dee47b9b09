/*
 * Connects to Steam with a stored token, announces CS2 as played, and exchanges Game Coordinator
 * messages to read an account's inventory, weekly reward store, XP level and recurring mission, or
 * to redeem a reward and move items into or out of storage units. Each public method opens its own
 * Session and runs ConnectAndHandshakeAsync. It may then send one request and poll session state
 * with WaitForAsync until a predicate holds or a timeout passes. It then builds a Cs2Snapshot, and
 * the session is disposed. A background loop pumps SteamKit2 callbacks, whose handlers parse GC
 * messages into fields that the polling side reads, mostly under one lock. Mission text arrives as
 * a packed string that static helpers cut down to one mission's fields and turn into a display
 * name.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using ProtoBuf;
using SteamKit2;
using SteamKit2.GC;
using SteamKit2.GC.CSGO.Internal;
using SteamKit2.Internal;

namespace CS2Monitor.Services.Steam.Cs2Gc;

/// <summary>
/// Reads the Counter-Strike 2 side of a Steam account through CS2's Game Coordinator.
///
/// <para>
/// It logs on a CM server with the account's own refresh token, announces CS2 as the
/// game being played, and talks to the Game Coordinator over that connection.
/// </para>
///
/// <para>
/// Reading is driven by the GC's object cache: inventory items, the personal reward
/// store and the recurring mission row arrive as cache objects and are kept per session.
/// </para>
/// </summary>
public sealed class Cs2GcClient
{
    // ---- CS2 protocol ----------------------------------------------------------

    private const uint AppIdCs2 = 730;
    /// <summary>
    /// Set in the message-type word of the hand-built redeem packet in FreeRewardGcMsg.Serialize,
    /// marking its payload as protobuf-encoded.
    /// </summary>
    private const uint ProtoMask = 0x80000000u;
    /// <summary>
    /// Sent as the version field of every client hello in SendHello.
    /// </summary>
    private const uint GcHelloVersion = 2000244;

    // Connection handshake
    private const uint MsgClientHello = 4006;
    /// <summary>
    /// The GC's welcome reply ends the hello loop in ConnectAndHandshakeAsync, and its subscribed
    /// caches seed the inventory.
    /// </summary>
    private const uint MsgClientWelcome = 4004;
    /// <summary>
    /// Sent with an empty body after the welcome; the matching reply on the next line is parsed but
    /// does not feed the snapshot.
    /// </summary>
    private const uint MsgMatchmakingClient2GCHello = 9109;
    private const uint MsgMatchmakingGC2ClientHello = 9110;
    /// <summary>
    /// Profile request and reply; the reply is what sets the player level and XP counter.
    /// </summary>
    private const uint MsgRequestPlayersProfile = 9127;
    private const uint MsgPlayersProfile = 9128;

    // Game Coordinator object cache
    private const uint MsgSoCreate = 21;
    /// <summary>
    /// Create and update each carry a single object and go through the same parsing path in
    /// OnGcMessage.
    /// </summary>
    private const uint MsgSoUpdate = 22;
    /// <summary>
    /// Subscribed caches arrive whole; each object's data blobs are parsed one by one.
    /// </summary>
    private const uint MsgSoCacheSubscribed = 24;
    private const uint MsgSoUpdateMultiple = 26;

    /// <summary>
    /// Carries the items-game URL and the schema version reported in a fetch result.
    /// </summary>
    private const uint MsgUpdateItemSchema = 1049;

    // The customization notification is where the GC reports a refused casket move
    // (a full unit or a full inventory) and confirms a redeem or a loaded unit.
    private const uint MsgItemCustomizationNotification = 1090;
    /// <summary>
    /// Request codes inside a customization notification. Only the too-full and inventory-full
    /// codes set an error message; the others are just recorded for NotifySeen and WasRedeemed to
    /// find.
    /// </summary>
    private const uint NotifyCasketTooFull = 1011;
    private const uint NotifyCasketContents = 1012;
    private const uint NotifyCasketAdded = 1013;
    private const uint NotifyCasketRemoved = 1014;
    private const uint NotifyCasketInvFull = 1015;
    private const uint NotifyRedeemFreeReward = 9219;

    // Weekly reward redemption - its body is hand-built in RedeemBody.
    private const uint MsgClientRedeemFreeReward = 9219;
    /// <summary>
    /// Storage-unit requests, each sent as CMsgCasketItem with a unit id and an item id.
    /// </summary>
    private const uint MsgCasketItemAdd = 1092;
    private const uint MsgCasketItemExtract = 1093;
    private const uint MsgCasketItemLoadContents = 1094;

    /// <summary>
    /// The schedule request goes out with an empty body; its reply holds each period's start time
    /// and packed mission templates.
    /// </summary>
    private const uint MsgRequestRecurringMissionSchedule = 9225;
    private const uint MsgRecurringMissionSchema = 9226;

    // Shared-object type ids.
    private const uint SoTypeEconItem = 1;
    /// <summary>
    /// Cache type ids tested in OnCacheObject; an object of any other type is tried as a recurring
    /// mission row.
    /// </summary>
    private const uint SoTypePersonalStore = 4;
    /// <summary>
    /// An econ item with this def index is flagged as a storage unit, which changes how
    /// BuildSnapshot lists it.
    /// </summary>
    private const uint DefIndexStorageUnit = 1201;
    private const uint DefIndexSpray = 1348;

    // Econ item attribute def indexes we read.
    private const uint AttrPaintIndex = 6;
    /// <summary>
    /// Attribute ids looked up in the per-item attribute map built by ParseEconItem; paint index,
    /// seed and wear values are read as four-byte floats.
    /// </summary>
    private const uint AttrPaintSeed = 7;
    private const uint AttrPaintWear = 8;
    private const uint AttrKillEaterValue = 80;
    private const uint AttrCustomName = 111;
    private const uint AttrStickerId = 113; // also the spray decal id on a graffiti item
    private const uint AttrMusicId = 166;
    /// <summary>
    /// On a storage unit this holds its item count; on an item inside a unit the next two hold the
    /// unit's id as low and high 32-bit halves.
    /// </summary>
    private const uint AttrCasketItemCount = 270;
    private const uint AttrCasketIdLow = 272;
    private const uint AttrCasketIdHigh = 273;

    /// <summary>
    /// 5000 * 65536 = 327,680,000, subtracted from the profile's cumulative XP counter before
    /// taking the position inside a 5000-point level.
    /// </summary>
    private const long XpBase = 5000L * (1 << 16);
    private const long XpPerLevel = 5000L;

    /// <summary>Downloads the item schema file the GC names; one client for the app's lifetime.</summary>
    public HttpClient Http { get; } = new();

    /// <summary>
    /// The XP inside the current level, from the GC's player_cur_xp counter; the level service
    /// stores the same figure.
    /// </summary>
    internal static int XpInLevel(int playerLevel, long curXp)
    {
        // Example: level 12 with curXp 327,682,500 gives 2,500 % 5000 = 2500. Level 0 yields 0
        // whatever the counter holds.
        long xpInLevel = playerLevel > 0 ? (curXp - XpBase) % XpPerLevel : 0;
        // The C# remainder keeps the dividend's sign, so a counter below the base comes out
        // negative: 327,679,000 gives -1000, shifted here to 4000.
        if (xpInLevel < 0) xpInLevel += XpPerLevel;
        if (xpInLevel > XpPerLevel) xpInLevel %= XpPerLevel;
        return (int)xpInLevel;
    }

    /// <summary>
    /// Asks the GC for the whole picture: the CS2 inventory, the weekly reward pool, the
    /// rank, the mission progress and the item schema.
    /// </summary>
    public async System.Threading.Tasks.Task<Cs2GcFetchResult> FetchSnapshotAsync(
        string steamId64, string accountName, string refreshToken,
        Cs2ItemSchema? schema, CancellationToken ct)
    {
        // Each call gets a fresh connection and logon. The using block disposes the session on
        // every return path, which stops the callback pump and disconnects.
        using var s = new Session(steamId64, accountName, refreshToken);
        // A handshake failure comes back as a message. Cancellation after the connect step
        // propagates as an exception instead.
        var handshake = await s.ConnectAndHandshakeAsync(ct);
        if (!handshake.Ok)
            return new Cs2GcFetchResult { Ok = false, Error = handshake.Error };

        // The inventory, the reward store and the mission row arrive as unsolicited SO
        // updates, and the player-xp block only once the profile reply lands.
        await s.WaitForAsync(ct, () => s.PlayerXpValid, TimeSpan.FromSeconds(8));

        // The snapshot is built whether or not the profile reply came; without it Progress.Valid
        // stays false. The snapshot and the inventory list are each copied under the session lock.
        return new Cs2GcFetchResult
        {
            Ok = true,
            Snapshot = s.BuildSnapshot(schema),
            SchemaVersion = s.SchemaVersion,
            ItemsGameUrl = s.ItemsGameUrl,
            Inventory = s.TakeInventorySnapshot()
        };
    }

    /// <summary>
    /// Redeems the <paramref name="itemId"/> choice from the weekly reward pool.
    ///
    /// <para>
    /// The account id is not sent: the GC takes the account from the connection.
    /// </para>
    /// </summary>
    public async System.Threading.Tasks.Task<Cs2GcActionResult> RedeemAsync(
        string steamId64, string accountName, string refreshToken,
        Cs2ItemSchema? schema, ulong itemId, uint generationTime, uint redeemableBalance,
        uint accountId, CancellationToken ct)
    {
        using var s = new Session(steamId64, accountName, refreshToken);
        var handshake = await s.ConnectAndHandshakeAsync(ct);
        if (!handshake.Ok)
            return new Cs2GcActionResult { Ok = false, Error = handshake.Error };

        // No account id in the request body: the GC takes it from the connection.
        s.SendRedeem(itemId, generationTime, redeemableBalance);

        // Waits up to 20 seconds for either a redeem notification or a reloaded store that no
        // longer lists itemId.
        await s.WaitForAsync(ct, () => s.WasRedeemed(itemId), TimeSpan.FromSeconds(20));
        // A refusal recorded from a customization notification takes precedence over any
        // confirmation, so it is checked before the redeem result.
        var refused = s.TakeCasketError();
        if (refused != null)
            return new Cs2GcActionResult { Ok = false, Error = refused };
        // Checked again because WaitForAsync also returns on timeout or cancellation without the
        // predicate holding.
        if (!s.WasRedeemed(itemId))
            return new Cs2GcActionResult
                { Ok = false, Error = "Steam did not confirm the redemption (the drop may already have been claimed this week)." };

        // The snapshot reflects whatever store and inventory updates arrived during the wait.
        return new Cs2GcActionResult
        {
            Ok = true, Snapshot = s.BuildSnapshot(schema),
            Inventory = s.TakeInventorySnapshot()
        };
    }

    /// <summary>
    /// Asks the GC to show a storage unit's contents, confirming with a notification
    /// once they are on the wire.
    /// </summary>
    public async System.Threading.Tasks.Task<Cs2GcActionResult> LoadUnitAsync(
        string steamId64, string accountName, string refreshToken,
        Cs2ItemSchema? schema, ulong casketId, CancellationToken ct)
    {
        using var s = new Session(steamId64, accountName, refreshToken);
        var handshake = await s.ConnectAndHandshakeAsync(ct);
        if (!handshake.Ok)
            return new Cs2GcActionResult { Ok = false, Error = handshake.Error };

        // Only the unit id matters here; item id 0 asks for the whole contents, which arrive as
        // cache updates whose casket attributes name this unit.
        var msg = new ClientGCMsgProtobuf<CMsgCasketItem>(MsgCasketItemLoadContents);
        msg.Body.casket_item_id = casketId;
        msg.Body.item_item_id = 0; // "load everything"
        s.Send(msg);

        // Ok is true even if the contents notification does not arrive within 15 seconds; the
        // caller then sees whatever items reached the cache.
        await s.WaitForAsync(ct, () => s.NotifySeen(NotifyCasketContents), TimeSpan.FromSeconds(15));
        return new Cs2GcActionResult { Ok = true, Snapshot = s.BuildSnapshot(schema), Inventory = s.TakeInventorySnapshot() };
    }

    /// <summary>
    /// Puts an item inside the storage unit and confirms once the inventory item reports
    /// its new casket, so a refused move (full unit or inventory) surfaces as an error
    /// instead of silently doing nothing.
    /// </summary>
    public async System.Threading.Tasks.Task<Cs2GcActionResult> MoveIntoUnitAsync(
        string steamId64, string accountName, string refreshToken,
        Cs2ItemSchema? schema, ulong casketId, ulong itemId, CancellationToken ct)
    {
        using var s = new Session(steamId64, accountName, refreshToken);
        var handshake = await s.ConnectAndHandshakeAsync(ct);
        if (!handshake.Ok)
            return new Cs2GcActionResult { Ok = false, Error = handshake.Error };

        // The request names both the target unit and the item to put into it.
        var msg = new ClientGCMsgProtobuf<CMsgCasketItem>(MsgCasketItemAdd);
        msg.Body.casket_item_id = casketId;
        msg.Body.item_item_id = itemId;
        s.Send(msg);

        // Confirmation is read from the cache: after the GC's update, the item's casket attributes
        // must name casketId.
        await s.WaitForAsync(ct, () => s.ItemMovedInto(casketId, itemId), TimeSpan.FromSeconds(20));
        // A full-unit or full-inventory notification leaves a message here; Ok needs both no
        // refusal and a confirmed move.
        var refused = s.TakeCasketError();
        return new Cs2GcActionResult
        {
            Ok = refused == null && s.ItemMovedInto(casketId, itemId), Error = refused,
            Snapshot = s.BuildSnapshot(schema), Inventory = s.TakeInventorySnapshot()
        };
    }

    /// <summary>
    /// Takes an item back out of the storage unit into the inventory, confirming once the
    /// inventory item reports no casket - slot-full errors surface as <see cref="Cs2GcActionResult.Error"/>.
    /// </summary>
    public async System.Threading.Tasks.Task<Cs2GcActionResult> MoveOutOfUnitAsync(
        string steamId64, string accountName, string refreshToken,
        Cs2ItemSchema? schema, ulong casketId, ulong itemId, CancellationToken ct)
    {
        using var s = new Session(steamId64, accountName, refreshToken);
        var handshake = await s.ConnectAndHandshakeAsync(ct);
        if (!handshake.Ok)
            return new Cs2GcActionResult { Ok = false, Error = handshake.Error };

        // After an extract, the item's casket attributes are gone, and ParseEconItem turns that
        // into CasketId 0.
        var msg = new ClientGCMsgProtobuf<CMsgCasketItem>(MsgCasketItemExtract);
        msg.Body.casket_item_id = casketId;
        msg.Body.item_item_id = itemId;
        s.Send(msg);

        // Waits up to 20 seconds for the cached item to show no casket.
        await s.WaitForAsync(ct, () => s.ItemMovedOutOf(itemId), TimeSpan.FromSeconds(20));
        var refused = s.TakeCasketError();
        return new Cs2GcActionResult
        {
            Ok = refused == null && s.ItemMovedOutOf(itemId), Error = refused,
            Snapshot = s.BuildSnapshot(schema), Inventory = s.TakeInventorySnapshot()
        };
    }

    // ---- one session -----------------------------------------------------------

    internal sealed class Session : IDisposable
    {
        /// <summary>
        /// Logon inputs; the refresh token is passed to the logon as its access token.
        /// </summary>
        private readonly string _steamId64;
        private readonly string _accountName;
        private readonly string _refreshToken;
        /// <summary>
        /// One SteamKit2 client per session; the callback manager and GC handler are bound to it in
        /// the constructor.
        /// </summary>
        private readonly SteamClient _client;
        private readonly CallbackManager _manager;
        private readonly SteamGameCoordinator _gc;

        /// <summary>
        /// Set when the GC welcome has been handled; the hello loop stops on it.
        /// </summary>
        private bool _welcomeReceived;
        /// <summary>
        /// Profile fields for this account, written by the profile reply; _playerXpValid tells
        /// whether level and XP hold real values.
        /// </summary>
        private bool _playerXpValid;
        private int _playerLevel;
        private int _curXp;
        /// <summary>
        /// Request code of every customization notification in arrival order, duplicates kept; only
        /// membership is ever tested.
        /// </summary>
        private readonly List<uint> _notifyRequests = new();

        /// <summary>
        /// Latest personal-store object. Each store update replaces all of these, and _storeLoaded
        /// stays true afterwards.
        /// </summary>
        private bool _storeLoaded;
        private uint _storeGeneration;
        private uint _storeBalance;
        private readonly List<ulong> _storeItems = new();

        // The current week's mission-template pool.
        private string _currentPeriodTemplates = string.Empty;
        /// <summary>
        /// Last non-empty items-game URL from a schema update.
        /// </summary>
        private string _itemsGameUrl = string.Empty;

        /// <summary>
        /// Newest recurring mission row for this account, chosen by highest period.
        /// </summary>
        private bool _missionValid;
        private uint _missionId;
        private uint _missionPeriod;
        private uint _missionProgress;
        /// <summary>
        /// Start time of the schedule period that contains the current time, paired with
        /// _currentPeriodTemplates.
        /// </summary>
        private uint _currentPeriod;
        /// <summary>
        /// Version from the last schema update, 0 until one arrives.
        /// </summary>
        private uint _schemaVersion;

        /// <summary>
        /// Worked out from the SteamID64 on each read, then matched against profile entries,
        /// mission rows and the matchmaking hello.
        /// </summary>
        public uint SteamAccountId => AccountId(_steamId64);
        /// <summary>
        /// Locked reads, so pollers see values written on the callback thread.
        /// </summary>
        public bool StoreLoaded { get { lock (_gate) return _storeLoaded; } }
        public bool PlayerXpValid { get { lock (_gate) return _playerXpValid; } }
        public uint SchemaVersion { get { lock (_gate) return _schemaVersion; } }
        public string ItemsGameUrl { get { lock (_gate) return _itemsGameUrl; } }

        /// <summary>
        /// Guards most of the state shared between the callback pump thread and the polling caller.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Inventory keyed by item id. Entries are only added or replaced in this class, so an item
        /// seen during the session stays in the snapshot.
        /// </summary>
        private readonly Dictionary<ulong, Cs2EconItemData> _inventory = new();
        /// <summary>
        /// Latest storage refusal message; once set it stays set for the rest of the session.
        /// </summary>
        private string? _casketError;
        /// <summary>
        /// Continuations run asynchronously, so awaiting code does not resume on the callback pump
        /// thread inside TrySetResult.
        /// </summary>
        private readonly TaskCompletionSource<bool> _tcsConnected = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource _tcsLoggedOn = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Null after a successful logon; set by a failed logon result, or by a disconnect before
        /// the logon answer.
        /// </summary>
        private EResult? _logonError;
        /// <summary>
        /// Volatile because the pump thread reads it on every loop pass.
        /// </summary>
        private volatile bool _disposed;

        public Session(string steamId64, string accountName, string refreshToken)
        {
            _steamId64 = steamId64;
            _accountName = accountName;
            _refreshToken = refreshToken;
            _client = new SteamClient();
            _manager = new CallbackManager(_client);
            // Throws if the client has no GC handler, before any callbacks are registered.
            _gc = _client.GetHandler<SteamGameCoordinator>()
                ?? throw new InvalidOperationException("The Steam Game Coordinator handler is unavailable.");

            // A successful connect completes the connect wait with true; a disconnect completes it
            // with false.
            _manager.Subscribe<SteamClient.ConnectedCallback>(_ => _tcsConnected.TrySetResult(true));
            // A connection that fails or closes before it is up ends the connect wait at once, and
            // one that closes before the logon answer ends the logon wait with an error.
            _manager.Subscribe<SteamClient.DisconnectedCallback>(_ =>
            {
                // TrySetResult makes repeated or late disconnects harmless once a wait has
                // completed. The ??= keeps an earlier logon failure instead of overwriting it with
                // NoConnection.
                _tcsConnected.TrySetResult(false);
                _logonError ??= EResult.NoConnection;
                _tcsLoggedOn.TrySetResult();
            });
            _manager.Subscribe<SteamUser.LoggedOnCallback>(cb =>
            {
                // A failed logon records its result. A successful one announces the game at once,
                // so the GC sees the account playing before the first hello.
                if (cb.Result != EResult.OK)
                {
                    _logonError = cb.Result;
                    SteamLog.Auth($"CS2 GC CM logon failed for {_steamId64}: {cb.Result}");
                }
                else
                    AnnounceGamesPlayed();
                // Released in both cases; ConnectAndHandshakeAsync then tells them apart by
                // _logonError.
                _tcsLoggedOn.TrySetResult();
            });
            _manager.Subscribe<SteamGameCoordinator.MessageCallback>(cb =>
            {
                // Drops other apps' GC traffic and non-protobuf messages, so OnGcMessage only
                // parses protobuf bodies.
                if (cb.AppID != AppIdCs2 || !cb.Message.IsProto) return;
                OnGcMessage(cb.EMsg, cb.Message);
            });
        }

        public async System.Threading.Tasks.Task<(bool Ok, string? Error)> ConnectAndHandshakeAsync(CancellationToken ct)
        {
            // A background thread pumps the Steam callback queue until the session is disposed.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                // Exits within about 250 ms of Dispose or cancellation. Each pass dispatches
                // queued callbacks, so the handlers registered in the constructor run on this
                // thread.
                while (!_disposed && !ct.IsCancellationRequested)
                    _manager.RunWaitCallbacks(TimeSpan.FromMilliseconds(250));
            }, CancellationToken.None);

            // Connect only starts the attempt; the outcome arrives through the Connected or
            // Disconnected callback.
            _client.Connect();

            try
            {
                // False means the Disconnected callback fired first; cancellation here is turned
                // into an error tuple by the catch below.
                if (!await _tcsConnected.Task.WaitAsync(ct))
                {
                    SteamLog.Auth("CS2 GC could not connect to Steam for " + _steamId64);
                    return (false, "Could not connect to Steam. Check the connection and try again.");
                }
            }
            catch (OperationCanceledException)
            {
                SteamLog.Auth("CS2 GC connect cancelled for " + _steamId64);
                return (false, "Connection to Steam was cancelled.");
            }
            var user = _client.GetHandler<SteamUser>()
                ?? throw new InvalidOperationException("The Steam User handler is unavailable.");
            // The logon is sent only after the connect wait succeeded; its answer arrives through
            // LoggedOnCallback, or as a disconnect.
            user.LogOn(new SteamUser.LogOnDetails
            {
                Username = _accountName,
                AccessToken = _refreshToken,
                ShouldRememberPassword = false
            });

            // Cancellation during this wait or the delay below is not caught and reaches the
            // caller as OperationCanceledException.
            await _tcsLoggedOn.Task.WaitAsync(ct);
            if (_logonError is { } error)
                return (false, $"Steam logon failed: {error}. Reconnect Steam and try again.");

            // Give started_playing a moment to land before the GC hello, or the GC rejects the session as inactive.
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(4), ct);

            // The GC can take a while to answer on a fresh login, so keep sending hellos.
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(60);
            // Each pass sends a hello and polls for up to 2 seconds, so a silent GC gets roughly
            // 30 hellos before the 60-second deadline.
            while (!_welcomeReceived && DateTime.UtcNow < deadline)
            {
                SendHello();
                if (await WaitForAsync(ct, () => _welcomeReceived, TimeSpan.FromSeconds(2)))
                    break;
            }
            if (!_welcomeReceived)
                return (false, "The CS2 Game Coordinator did not answer. The account may not own CS2, or Steam is busy.");

            // Matchmaking hello, then the player's profile and the recurring mission schedule.
            SendEmpty(MsgMatchmakingClient2GCHello);
            // The profile request names this account by its 32-bit account id; the reply handler
            // ignores entries for any other account.
            var req = new ClientGCMsgProtobuf<CMsgGCCStrike15_v2_ClientRequestPlayersProfile>(MsgRequestPlayersProfile);
            req.Body.account_id = SteamAccountId;
            req.Body.request_level = 32;
            Send(req);
            // Sent with an empty body; its reply selects the current period's templates.
            SendEmpty(MsgRequestRecurringMissionSchedule);
            // Waits up to 8 seconds for the profile reply. The handshake still succeeds without
            // it, leaving XP invalid.
            await WaitForAsync(ct, () => _playerXpValid, TimeSpan.FromSeconds(8));
            return (true, null);
        }

        private void SendHello()
        {
            var hello = new ClientGCMsgProtobuf<CMsgClientHello>(MsgClientHello);
            hello.Body.version = GcHelloVersion;
            Send(hello);
        }

        internal void SendEmpty(uint gcEmsg)
        {
            // Only the message id matters: a freshly created body with nothing set goes out under
            // gcEmsg.
            Send(new ClientGCMsgProtobuf<CMsgRequestRecurringMissionSchedule>(gcEmsg));
        }

        /// <summary>
        /// Every GC message in the session goes to the CS2 app id.
        /// </summary>
        internal void Send<T>(ClientGCMsgProtobuf<T> m) where T : class, IExtensible, new()
            => _gc.Send(m, AppIdCs2);

        private void AnnounceGamesPlayed()
        {
            var cg = new ClientMsgProtobuf<CMsgClientGamesPlayed>(EMsg.ClientGamesPlayed);
            // Reports a single game as played; the comment before the GC hello relies on this to
            // keep the session active.
            cg.Body.games_played.Add(new CMsgClientGamesPlayed.GamePlayed { game_id = AppIdCs2 });
            _client.Send(cg);
        }

        internal void OnGcMessage(uint gcEmsg, IPacketGCMsg packet)
        {
            switch (gcEmsg)
            {
                // Cache objects are parsed before the flag is set, so once the hello loop sees the
                // flag the initial inventory is already stored.
                case MsgClientWelcome:
                {
                    var w = new ClientGCMsgProtobuf<CMsgClientWelcome>(packet).Body;
                    foreach (var cache in w.outofdate_subscribed_caches)
                        foreach (var so in cache.objects)
                            foreach (var data in so.object_data)
                                OnCacheObject(so.type_id, data);
                    _welcomeReceived = true;
                    break;
                }
                case MsgSoCacheSubscribed:
                    foreach (var so in new ClientGCMsgProtobuf<CMsgSOCacheSubscribed>(packet).Body.objects)
                        foreach (var data in so.object_data)
                            OnCacheObject(so.type_id, data);
                    break;
                case MsgSoCreate:
                case MsgSoUpdate:
                {
                    var so = new ClientGCMsgProtobuf<CMsgSOSingleObject>(packet).Body;
                    OnCacheObject(so.type_id, so.object_data);
                    break;
                }
                // Only the modified-object list is walked; objects in this message's other lists
                // do not reach the cache.
                case MsgSoUpdateMultiple:
                    foreach (var so in new ClientGCMsgProtobuf<CMsgSOMultipleObjects>(packet).Body.objects_modified)
                        OnCacheObject(so.type_id, so.object_data);
                    break;
                case MsgUpdateItemSchema:
                {
                    var body = new ClientGCMsgProtobuf<CMsgUpdateItemSchema>(packet).Body;
                    // An empty URL leaves the previous one in place; the version is taken as sent,
                    // even when it is 0.
                    if (!string.IsNullOrEmpty(body.items_game_url))
                        _itemsGameUrl = body.items_game_url;
                    _schemaVersion = body.item_schema_version;
                    break;
                }
                case MsgItemCustomizationNotification:
                {
                    var notify = new ClientGCMsgProtobuf<CMsgGCItemCustomizationNotification>(packet).Body;
                    // Taken because NotifySeen, WasRedeemed and TakeCasketError read these fields
                    // from the polling side.
                    lock (_gate)
                    {
                        _notifyRequests.Add(notify.request);
                        // Each refusal overwrites the message, so the last one wins; contents,
                        // added, removed and redeem codes only go into the list.
                        if (notify.request is NotifyCasketTooFull or NotifyCasketInvFull)
                            _casketError = notify.request == NotifyCasketTooFull
                                ? "The storage unit is full."
                                : "The inventory is full - move something out first.";
                    }
                    break;
                }
                case MsgMatchmakingGC2ClientHello:
                {
                    // Not used as the rank reply: the player XP comes from the profile reply.
                    var gc2client = new ClientGCMsgProtobuf<CMsgGCCStrike15_v2_MatchmakingGC2ClientHello>(packet).Body;
                    uint accountId = gc2client.account_id;
                    _ = accountId == SteamAccountId;
                    break;
                }
                case MsgPlayersProfile:
                    foreach (var pub in new ClientGCMsgProtobuf<CMsgGCCStrike15_v2_PlayersProfile>(packet).Body.account_profiles)
                    {
                        // A reply can list several profiles; only this account's entry updates
                        // state, and a negative level is clamped to 0.
                        if (pub.account_id == SteamAccountId)
                        {
                            lock (_gate) { _playerXpValid = true; _playerLevel = Math.Max(0, pub.player_level); _curXp = pub.player_cur_xp; }
                        }
                    }
                    break;
                case MsgRecurringMissionSchema:
                {
                    var msg = new ClientGCMsgProtobuf<CMsgRecurringMissionSchema>(packet).Body;
                    // Current Unix seconds, compared with each period's start time.
                    uint now = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    lock (_gate)
                    {
                        // Scans the rows from the end and takes the first whose week contains now
                        // and that has templates. Example: a period starting at 1,000 matches for
                        // now in [1,000, 1,000 + Week); at exactly 1,000 + Week it no longer does.
                        for (int i = msg.missions.Count - 1; i >= 0; i--)
                        {
                            var l = msg.missions[i];
                            if (l.period <= now
                                && now < l.period + Cs2WeeklyReset.Week
                                && l.mission_templates.Count > 0)
                            {
                                _currentPeriod = l.period;
                                // Only that period's first template is kept, decoded as UTF-8 into
                                // the packed text that ParseMission reads.
                                _currentPeriodTemplates = Encoding.UTF8.GetString(l.mission_templates[0]);
                                break;
                            }
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Routes one cache object by type id and merges the parsed result into session state under
        /// the lock.
        /// </summary>
        private void OnCacheObject(int typeId, byte[] objectData)
        {
            if (typeId == SoTypeEconItem)
            {
                var econ = DeserializeSafe<CSOEconItem>(objectData);
                if (econ == null) return;
                lock (_gate)
                {
                    // Keyed by item id, so a later update of the same item replaces the earlier
                    // parsed record.
                    _inventory[econ.id] = ParseEconItem(econ);
                }
                return;
            }
            if (typeId == SoTypePersonalStore)
            {
                var store = DeserializeSafe<CSOAccountItemPersonalStore>(objectData);
                if (store == null) return;
                lock (_gate)
                {
                    // The store is replaced, not merged: the item list is cleared and refilled
                    // from this object.
                    _storeLoaded = true;
                    _storeGeneration = store.generation_time;
                    _storeBalance = store.redeemable_balance;
                    _storeItems.Clear();
                    _storeItems.AddRange(store.items);
                }
                return;
            }

            // The mission row is recognised by shape: it must parse, name this account
            // and carry a mission id.
            var mission = DeserializeSafe<CSOAccountRecurringMission>(objectData);
            if (mission != null && mission.account_id == SteamAccountId
                && mission.mission_id != 0)
                lock (_gate)
                {
                    // Keeps the row with the newest period. An equal period still replaces, so a
                    // later update in the same week refreshes progress.
                    if (!_missionValid || mission.period >= _missionPeriod)
                    {
                        _missionValid = true;
                        _missionId = mission.mission_id;
                        _missionPeriod = mission.period;
                        _missionProgress = mission.progress;
                    }
                }
        }

        private static T? DeserializeSafe<T>(byte[] data) where T : class, IExtensible, new()
        {
            // Any parse error yields null, which callers treat as not this type. Bytes of another
            // type can still parse, hence the shape checks in OnCacheObject.
            try { using var ms = new MemoryStream(data); return Serializer.Deserialize<T>(ms); }
            catch { return null; }
        }

        private static Cs2EconItemData ParseEconItem(CSOEconItem it)
        {
            // Attribute bytes by def index. A repeated index keeps the last value, and null bytes
            // become an empty array, which TryAttr then rejects as too short.
            var attr = new Dictionary<uint, byte[]>();
            foreach (var a in it.attribute)
                attr[a.def_index] = a.value_bytes ?? Array.Empty<byte>();

            ulong casketId = 0;
            // Both halves are needed. Example: lo 5 and hi 1 give 5 | (1 << 32) = 4,294,967,301. A
            // missing half leaves CasketId 0, which the rest of the class reads as not in a unit.
            if (TryAttr64(attr, AttrCasketIdLow, out ulong lo) && TryAttr64(attr, AttrCasketIdHigh, out ulong hi))
                casketId = lo | (hi << 32);

            var data = new Cs2EconItemData
            {
                Id = it.id, DefIndex = it.def_index, Quality = it.quality, Rarity = it.rarity,
                Origin = it.origin, Flags = it.flags, IsStorageUnit = it.def_index == DefIndexStorageUnit,
                CustomName = it.custom_name ?? string.Empty, CasketId = casketId
            };
            // Without a custom name on the item, fall back to the custom-name attribute past its two-byte prefix.
            if (string.IsNullOrEmpty(data.CustomName) && TryAttr(attr, AttrCustomName, out var nameBytes) && nameBytes.Length > 2)
                data = data with { CustomName = Encoding.UTF8.GetString(nameBytes, 2, nameBytes.Length - 2) };
            // Paint index and seed are stored as float bits and truncated to int; bytes of 44.0f
            // give 44. Wear stays a float.
            if (TryAttr(attr, AttrPaintIndex, out var paintIndexBytes)) data = data with { PaintIndex = (int)BitConverter.ToSingle(paintIndexBytes) };
            if (TryAttr(attr, AttrPaintSeed, out var paintSeedBytes)) data = data with { PaintSeed = (int)BitConverter.ToSingle(paintSeedBytes) };
            if (TryAttr(attr, AttrPaintWear, out var paintWearBytes)) data = data with { PaintWear = BitConverter.ToSingle(paintWearBytes) };
            // StatTrak is flagged by the attribute's presence alone, whatever its value.
            if (attr.ContainsKey(AttrKillEaterValue)) data = data with { StatTrak = true };
            if (TryAttr32(attr, AttrMusicId, out var musicId)) data = data with { MusicId = (int)musicId };
            if (TryAttr32(attr, AttrStickerId, out var stickerKitId)) data = data with { StickerKitId = (int)stickerKitId };
            // Only spray items yield a graffiti kit; any other item gets -1, and the check below
            // also leaves 0 unset.
            int graffitiKitId = ParseGraffitiKitId(it.def_index, attr);
            if (graffitiKitId > 0) data = data with { GraffitiKitId = graffitiKitId };
            // Only storage units get an item count; a unit without the attribute shows 0.
            if (data.IsStorageUnit)
                data = data with { CasketItemCount = TryAttr32(attr, AttrCasketItemCount, out var count) ? (int)count : 0 };
            return data;
        }

        /// <summary>
        /// For a spray item, returns the sticker-id attribute as its kit; otherwise, or when that
        /// attribute is missing or shorter than four bytes, returns -1.
        /// </summary>
        internal static int ParseGraffitiKitId(uint defIndex, IReadOnlyDictionary<uint, byte[]> attrs)
            => defIndex == DefIndexSpray && TryAttr32(attrs, AttrStickerId, out var kitId)
                ? (int)kitId : -1;

        private static bool TryAttr(IReadOnlyDictionary<uint, byte[]> attrs, uint def, out byte[] bytes)
        {
            // Values shorter than four bytes count as absent, which keeps the four-byte
            // BitConverter reads in the callers in range.
            if (attrs.TryGetValue(def, out var value) && value.Length >= sizeof(float)) { bytes = value; return true; }
            bytes = Array.Empty<byte>();
            return false;
        }

        private static bool TryAttr32(IReadOnlyDictionary<uint, byte[]> attrs, uint def, out uint value)
        {
            value = 0;
            return TryAttr(attrs, def, out var b) && TryParseU32(b, out value);
        }

        private static bool TryAttr64(IReadOnlyDictionary<uint, byte[]> attrs, uint def, out ulong value)
        {
            value = 0;
            if (!TryAttr(attrs, def, out var b))
                return false;
            // Reads only the first four bytes, as one unsigned 32-bit half; ParseEconItem combines
            // two such halves.
            value = BitConverter.ToUInt32(b, 0);
            return true;
        }

        private static bool TryParseU32(byte[] b, out uint value)
        {
            value = b.Length >= 4 ? BitConverter.ToUInt32(b, 0) : 0;
            return b.Length >= 4;
        }

        /// <summary>
        /// Wraps RedeemBody's bytes in FreeRewardGcMsg and sends them to the CS2 GC. Confirmation
        /// is left to polling WasRedeemed.
        /// </summary>
        public void SendRedeem(ulong itemId, uint generationTime, uint redeemableBalance)
        {
            var msg = new FreeRewardGcMsg(RedeemBody(generationTime, redeemableBalance, itemId));
            _gc.Send(msg, AppIdCs2);
            SteamLog.Check($"CS2 GC: redeem requested for {itemId}");
        }

        /// <summary>
        /// CMsgClientRedeemFreeReward's body: field 1 generation_time, field 2
        /// redeemable_balance, field 3 item_to_redeem, each written as a varint.
        /// The account id is left out - the GC takes it from the connection.
        /// </summary>
        internal static byte[] RedeemBody(uint generationTime, uint redeemableBalance, ulong itemId)
        {
            // Fields go out in order 1, 2, 3; a generation time of 300 makes the body start 08 AC
            // 02.
            using var ms = new MemoryStream();
            WriteVarintField(ms, 1, generationTime);
            WriteVarintField(ms, 2, redeemableBalance);
            WriteVarintField(ms, 3, itemId);
            return ms.ToArray();
        }

        private static void WriteVarintField(Stream s, uint fieldNumber, ulong value)
        {
            // Tag byte is the field number shifted left 3 with wire type 0 (varint). A single byte
            // holds it only for field numbers below 16, which covers 1 to 3.
            s.WriteByte((byte)((fieldNumber << 3) | 0));
            // Base-128 varint, low bits first: 7 bits per byte, with the top bit marking more
            // bytes to come. Example: 300 becomes 0xAC, then 0x02.
            while (value >= 0x80)
            {
                s.WriteByte((byte)((value & 0x7F) | 0x80));
                value >>= 7;
            }
            s.WriteByte((byte)value);
        }

        public bool NotifySeen(uint request)
        {
            lock (_gate) return _notifyRequests.Contains(request);
        }

        /// <summary>
        /// Redemption counts as seen when the GC sent the redeem notification, or when a reloaded
        /// store no longer lists the item. Before any store object arrives, only the notification
        /// counts.
        /// </summary>
        public bool WasRedeemed(ulong itemId)
        {
            lock (_gate)
                return _notifyRequests.Contains(NotifyRedeemFreeReward)
                    || (_storeLoaded && !_storeItems.Contains(itemId));
        }

        public string? TakeCasketError()
        {
            lock (_gate) return _casketError;
        }

        /// <summary>
        /// True once the cached item reports casketId; an item not yet in the cache gives false.
        /// </summary>
        public bool ItemMovedInto(ulong casketId, ulong itemId)
        {
            lock (_gate)
                return _inventory.TryGetValue(itemId, out var it) && it.CasketId == casketId;
        }

        /// <summary>
        /// True once the cached item has no casket; an item absent from the cache gives false.
        /// </summary>
        public bool ItemMovedOutOf(ulong itemId)
        {
            lock (_gate)
                return _inventory.TryGetValue(itemId, out var it) && it.CasketId == 0;
        }

        /// <summary>
        /// Copied under the lock, so the returned list does not change as later cache updates
        /// arrive.
        /// </summary>
        public List<Cs2EconItemData> TakeInventorySnapshot()
        {
            lock (_gate)
                return _inventory.Values.ToList();
        }

        /// <summary>
        /// Polls every 100 ms instead of waiting on a signal. Returns true as soon as the predicate
        /// holds, and false on cancellation, without throwing. After the timeout it evaluates the
        /// predicate once more, so a change that lands at the end is still seen.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> WaitForAsync(CancellationToken ct, Func<bool> predicate, TimeSpan timeout)
        {
            var start = DateTime.UtcNow;
            while (DateTime.UtcNow - start < timeout)
            {
                if (predicate()) return true;
                if (ct.IsCancellationRequested) return false;
                // The delay ignores the token, so cancellation is noticed on the next pass, at
                // most about 100 ms later.
                await System.Threading.Tasks.Task.Delay(100, CancellationToken.None);
            }
            return predicate();
        }

        public Cs2Snapshot BuildSnapshot(Cs2ItemSchema? schema)
        {
            var snap = new Cs2Snapshot();

            List<Cs2EconItemData> items;
            bool storeLoaded;
            uint storeGeneration, storeBalance;
            List<ulong> storeItems;
            bool playerXpValid;
            int playerLevel, curXp;
            bool missionValid;
            uint missionId, missionPeriod, missionProgress;
            uint currentPeriod;
            string currentPeriodTemplates;

            // All shared state is copied in a single lock so the snapshot is consistent; the work
            // below runs without holding it.
            lock (_gate)
            {
                items = _inventory.Values.ToList();
                storeLoaded = _storeLoaded;
                storeGeneration = _storeGeneration;
                storeBalance = _storeBalance;
                storeItems = _storeItems.ToList();
                playerXpValid = _playerXpValid;
                playerLevel = _playerLevel;
                curXp = _curXp;
                missionValid = _missionValid;
                missionId = _missionId;
                missionPeriod = _missionPeriod;
                missionProgress = _missionProgress;
                currentPeriod = _currentPeriod;
                currentPeriodTemplates = _currentPeriodTemplates;
            }

            // The drop kind comes from Cs2WeeklyDrop.Classify, using the store fields, item count
            // and current time; Available and Claimed below are derived from it.
            snap.Reward.Kind = Cs2WeeklyDrop.Classify(
                storeLoaded, storeGeneration, storeBalance, storeItems.Count,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // Loaded also needs a non-zero generation time, so a store object without one counts
            // as not loaded.
            snap.Reward.Loaded = storeLoaded && storeGeneration != 0;
            snap.Reward.GenerationTime = storeGeneration;
            snap.Reward.RedeemableBalance = storeBalance;
            snap.Reward.ItemIds.AddRange(storeItems);
            snap.Reward.Available = snap.Reward.Kind == Cs2WeeklyDropKind.Available;
            snap.Reward.Claimed = snap.Reward.Kind == Cs2WeeklyDropKind.Claimed;
            // Each reward item is matched against the inventory by id; one not in the inventory
            // gets a placeholder with def index 0 so it still appears.
            foreach (ulong id in storeItems)
            {
                var match = items.FirstOrDefault(i => i.Id == id);
                if (match == null)
                    match = new Cs2EconItemData { Id = id, DefIndex = 0, Rarity = 0, IsStorageUnit = false };
                snap.Reward.Items.Add(Resolve(match, schema));
            }

            if (playerXpValid)
            {
                snap.Progress.Valid = true;
                snap.Progress.Level = playerLevel;
                snap.Progress.XpPerLevel = (int)XpPerLevel;
                // Filled only when the profile reply arrived; XpInLevel turns the cumulative
                // counter into points inside the level.
                snap.Progress.XpInLevel = XpInLevel(playerLevel, curXp);
            }

            var loose = new List<Cs2EconItemData>();
            var units = new List<Cs2EconItemData>();
            // Sorted by id for a stable order. Units go to Units and items with no casket go to
            // Items; items inside a unit appear in neither list, only in that unit's count.
            foreach (var it in items.OrderBy(i => i.Id))
            {
                if (it.IsStorageUnit) units.Add(it);
                else if (it.CasketId == 0) loose.Add(it);
            }
            foreach (var it in loose)
            {
                var resolved = Resolve(it, schema);
                snap.Items.Add(new Cs2DisplayItem { Id = it.Id, Name = resolved.Name, BorderRgb = resolved.BorderRgb, IsStorageUnit = false, ImageUrl = resolved.ImageUrl });
            }
            foreach (var unit in units)
            {
                var resolved = Resolve(unit, schema);
                // Counted from items seen in this session that carry this unit's id, not from the
                // unit's count attribute, so contents not yet loaded are not counted.
                int count = items.Count(i => !i.IsStorageUnit && i.CasketId == unit.Id);
                snap.Units.Add(new Cs2DisplayItem { Id = unit.Id, Name = resolved.Name, BorderRgb = resolved.BorderRgb, IsStorageUnit = true, ItemCount = count >= 0 ? count : 0, ImageUrl = resolved.ImageUrl });
            }

            // Needs both a mission row and the current period's templates.
            if (missionValid && !string.IsNullOrEmpty(currentPeriodTemplates))
            {
                // The row's mission id is passed only when the row belongs to the current period.
                // Otherwise ParseMission gets null, reads the blob's first section and reports
                // progress 0.
                var mission = ParseMission(currentPeriodTemplates,
                    missionValid && missionPeriod == currentPeriod ? missionId : null, missionProgress);
                snap.Mission.Valid = mission.Valid;
                snap.Mission.Name = mission.Name;
                snap.Mission.Progress = mission.Progress;
                snap.Mission.Target = mission.Target;
                snap.Mission.Xp = mission.Xp;
            }

            return snap;
        }

        private static Cs2DisplayItem Resolve(Cs2EconItemData item, Cs2ItemSchema? schema)
        {
            // With a schema, the name, border colour and image come from it. Without one, the name
            // is Item # plus the def index, with border 0 and no image. Non-units get ItemCount
            // -1.
            if (schema != null)
            {
                var r = schema.Resolve(item);
                return new Cs2DisplayItem
                {
                    Id = item.Id, Name = r.Name, BorderRgb = r.BorderRgb,
                    CasketId = item.CasketId, IsStorageUnit = item.IsStorageUnit, ItemCount = item.IsStorageUnit ? item.CasketItemCount : -1,
                    ImageUrl = r.ImageUrl
                };
            }
            return new Cs2DisplayItem
            {
                Id = item.Id, Name = $"Item #{item.DefIndex}", BorderRgb = 0,
                CasketId = item.CasketId, IsStorageUnit = item.IsStorageUnit, ItemCount = item.IsStorageUnit ? item.CasketItemCount : -1
            };
        }

        private static uint AccountId(string steamId64) => SteamId.ToAccountId32(steamId64);

        // ---- weekly mission text (prefixed fields, not a C key=value list) ------

        /// <summary>
        /// Reads the <em>current</em> recurring mission.
        ///
        /// <para>
        /// The blob is prefixed <c>\x01key\0value\0</c> fields, and the same key
        /// reappears on every mission in the week, so the fields are read from one
        /// section only: the one after the mission's own <c>\0id\0</c> when its id is
        /// known, otherwise the one after the blob's leading number.
        /// </para>
        /// </summary>
        internal static Cs2WeeklyMission ParseMission(string blob, uint? explicitMissionId, uint progress)
        {
            // Starts invalid; every early return hands back this unusable mission.
            var mission = new Cs2WeeklyMission { Valid = false };
            // The blob must begin with a NUL and hold at least one more character.
            if (blob.Length < 2 || blob[0] != '\0')
                return mission;

            bool missionFound = false;
            int section = 0;
            if (explicitMissionId is uint wantedId)
            {
                // Example: id 7 searches for NUL, 7, NUL, and the section begins right after that
                // anchor.
                string anchor = "\0" + wantedId + "\0";
                int p = blob.IndexOf(anchor, 0, StringComparison.Ordinal);
                if (p >= 0)
                {
                    section = p + anchor.Length;
                    missionFound = true;
                }
                else
                    _ = ParseLeadingDigits(blob, 1);
            }
            else
            {
                _ = ParseLeadingDigits(blob, 1);
                // Without an id, the section starts after the first NUL that follows the leading
                // number, that is, at the first mission's fields.
                section = blob.IndexOf('\0', 1);
                section = section >= 0 ? section + 1 : 0;
            }
            // The section's fields are the run of \x01 fields from its first one; the blob is cut
            // where that run ends, so a key this mission lacks is not read from a later mission.
            int sectionEnd = blob.IndexOf('\u0001', section);
            // Each pass steps over one key and its value: from the \x01 to the key's NUL, then to
            // the value's NUL plus one. If that lands on another \x01 the run continues. A missing
            // NUL yields 0 or -1, which ends the loop without cutting.
            while (sectionEnd > 0 && sectionEnd < blob.Length && blob[sectionEnd] == '\u0001')
            {
                int keyEnd = blob.IndexOf('\0', sectionEnd);
                sectionEnd = keyEnd < 0 ? -1 : blob.IndexOf('\0', keyEnd + 1) + 1;
            }
            // Cuts off the rest, so later BlobField searches stay inside this mission.
            if (sectionEnd > 0) blob = blob[..sectionEnd];

            string? gamemode = BlobField(blob, section, "gamemode");
            string? map = BlobField(blob, section, "map");
            string? expression = BlobField(blob, section, "expression");

            // The mission's target is the largest slot target, its XP the sum of all
            // slots' XP.
            uint target = 0, xp = 0;
            // Example: slot targets 5 and 10 with slot XP 100 and 200 give target 10 and XP 300.
            for (int slot = 1; slot <= 8; slot++)
            {
                string? t = BlobField(blob, section, slot + "_target");
                if (t != null && uint.TryParse(t, out uint tv)) target = Math.Max(target, tv);
                string? x = BlobField(blob, section, slot + "_xp");
                if (x != null && uint.TryParse(x, out uint xv)) xp += xv;
            }
            string? pointList = BlobField(blob, section, "points");
            // A points list replaces the slot target with its largest entry; an xp_expr list
            // likewise replaces the slot XP with its sum.
            if (pointList != null) target = ListMax(pointList);
            string? xpList = BlobField(blob, section, "xp_expr");
            if (xpList != null) xp = ListSum(xpList);
            // Nothing usable was found: no target, no XP and no game mode.
            if (target == 0 && xp == 0 && gamemode == null)
                return mission;

            mission.Valid = true;
            mission.Name = BuildMissionName(gamemode, map, expression);
            // Progress is shown only for a mission matched by id, and only when it is positive and
            // not over a known target; progress 12 against target 10 shows 0.
            mission.Progress = missionFound && progress > 0 && (target == 0 || progress <= target)
                ? progress : 0;
            mission.Target = target;
            mission.Xp = xp;
            return mission;
        }

        /// <summary>Largest number in a comma-separated list - where a mission's current level sits.</summary>
        internal static uint ListMax(string csv)
        {
            uint max = 0;
            // Entries that do not parse as unsigned integers are skipped: "1,3,,x,2" gives 3, and
            // an empty string gives 0.
            foreach (var part in csv.Split(','))
                if (uint.TryParse(part, out uint v)) max = Math.Max(max, v);
            return max;
        }

        /// <summary>Sum of a comma-separated list - every level's XP added together.</summary>
        internal static uint ListSum(string csv)
        {
            uint sum = 0;
            foreach (var part in csv.Split(','))
                if (uint.TryParse(part, out uint v)) sum = checked(sum + v);
            return sum;
        }

        /// <summary>Reads the leading run of decimal digits as a number - 0 if there are none.</summary>
        internal static uint ParseLeadingDigits(string s, int from)
        {
            uint value = 0;
            // Stops at the first non-digit: "123abc" read from index 0 gives 123.
            for (int i = from; i < s.Length && char.IsAsciiDigit(s[i]); i++)
            {
                uint d = (uint)(s[i] - '0');
                // Stops before value * 10 + d would pass uint.MaxValue, returning the digits read
                // so far.
                if (value > (uint.MaxValue - d) / 10)
                    return value;
                value = value * 10 + d;
            }
            return value;
        }

        /// <summary>
        /// Reads one <c>\x01key\0value\0</c> field starting at <paramref name="from"/>, or
        /// null if the key is absent or its value is empty.
        /// </summary>
        internal static string? BlobField(string blob, int from, string key)
        {
            string marker = "\u0001" + key + "\0";
            // The search runs from the given index to the end of the string, which is why
            // ParseMission cuts the blob before calling this.
            int p = blob.IndexOf(marker, from, StringComparison.Ordinal);
            if (p < 0) return null;
            int v = p + marker.Length;
            int end = blob.IndexOf('\0', v);
            // An unterminated or empty value counts as absent.
            if (end < 0 || end == v) return null;
            return blob.Substring(v, end - v);
        }

        /// <summary>
        /// Joins the mission's game mode, map and action the way the operator reads it:
        /// <c>Competitive - Overpass - Plants</c>.
        /// </summary>
        internal static string BuildMissionName(string? gamemode, string? map, string? action)
        {
            var parts = new List<string>();
            // Empty parts are skipped; with none at all, the name is "Weekly mission".
            if (!string.IsNullOrEmpty(gamemode)) parts.Add(TitleCase(gamemode));
            if (!string.IsNullOrEmpty(map)) parts.Add(MapLabel(map));
            if (!string.IsNullOrEmpty(action)) parts.Add(ActionLabel(action));
            return parts.Count == 0 ? "Weekly mission" : string.Join(" - ", parts);
        }

        internal static string MapLabel(string map)
        {
            // Known maps use the table. Others lose one known prefix and are title-cased:
            // "de_foo_bar" gives "Foo Bar".
            if (MapLabels.TryGetValue(map, out var label)) return label;
            foreach (var prefix in new[] { "de_", "cs_", "ar_", "dz_" })
                if (map.StartsWith(prefix, StringComparison.Ordinal))
                    return TitleCase(map[prefix.Length..]);
            return TitleCase(map);
        }

        internal static string ActionLabel(string action)
        {
            // The action is cut at the first space, tab, &, |, ! or [, so only its leading token
            // is labelled. Example: "act_win_round & x" becomes "win_round", shown as "Round
            // Wins".
            int end = action.Length;
            for (int i = 0; i < action.Length; i++)
            {
                char c = action[i];
                if (c == ' ' || c == '\t' || c == '&' || c == '|' || c == '!' || c == '[')
                {
                    end = i;
                    break;
                }
            }
            string token = action[..end];
            if (token.StartsWith("act_", StringComparison.Ordinal))
                token = token["act_".Length..];
            return ActionLabels.TryGetValue(token, out var label) ? label : TitleCase(token);
        }

        internal static string TitleCase(string s)
        {
            // Splits on underscores, dropping empty pieces, and capitalises each piece's first
            // letter: "gun__game" gives "Gun Game".
            var parts = s.Split('_', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                var p = parts[i];
                if (p.Length > 0)
                    parts[i] = char.ToUpperInvariant(p[0]) + p[1..];
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Exact map names and their display labels; the comparison is ordinal, so lookups are
        /// case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, string> MapLabels = new(StringComparer.Ordinal)
        {
            ["de_dust2"] = "Dust II", ["de_mirage"] = "Mirage", ["de_inferno"] = "Inferno",
            ["de_nuke"] = "Nuke", ["de_overpass"] = "Overpass", ["de_vertigo"] = "Vertigo",
            ["de_ancient"] = "Ancient", ["de_anubis"] = "Anubis", ["de_train"] = "Train",
            ["de_cache"] = "Cache", ["de_cobblestone"] = "Cobblestone", ["de_tuscan"] = "Tuscan",
            ["de_thera"] = "Thera", ["de_memento"] = "Memento", ["de_edinburgh"] = "Edinburgh",
            ["de_whistle"] = "Whistle", ["de_basalt"] = "Basalt", ["cs_italy"] = "Italy",
            ["cs_office"] = "Office", ["cs_agency"] = "Agency",
            ["ar_shoots"] = "Shoots", ["ar_baggage"] = "Baggage"
        };

        /// <summary>
        /// Action tokens after any act_ prefix is removed; several kill variants share one label.
        /// </summary>
        private static readonly Dictionary<string, string> ActionLabels = new(StringComparer.Ordinal)
        {
            ["kill_enemy_player"] = "Kills", ["kill_enemy_player_t"] = "Kills",
            ["kill_enemy_player_ct"] = "Kills", ["kill_enemies"] = "Kills", ["kill_human"] = "Kills",
            ["win_round"] = "Round Wins", ["win_match"] = "Match Wins",
            ["damage_enemy_player"] = "Damage Dealt",
            ["plant_bomb"] = "Plants", ["defuse_bomb"] = "Defuses",
            ["sniper_kill"] = "Sniper Kills", ["headshot_kill"] = "Headshot Kills",
            ["no_scope_kill"] = "No-Scope Kills",
            ["play_competitive"] = "Competitive Wins", ["play_casual"] = "Casual Wins",
            ["play_dm"] = "Deathmatch Wins",
            ["get_killstreak"] = "Killstreaks", ["kill_chicken"] = "Chicken Kills"
        };

        /// <summary>
        /// Hand-built packet for the weekly reward redemption. The inner body is the
        /// already-encoded CMsg bytes.
        /// </summary>
        internal sealed class FreeRewardGcMsg : IClientGCMsg
        {
            /// <summary>
            /// Pre-encoded protobuf body, written after the header by Serialize.
            /// </summary>
            private readonly byte[] _body;

            public FreeRewardGcMsg(byte[] body) => _body = body;

            /// <summary>
            /// Both job ids stay invalid, so no job is attached to the message.
            /// </summary>
            public JobID TargetJobID { get; set; } = JobID.Invalid;
            public JobID SourceJobID { get; set; } = JobID.Invalid;
            public bool IsProto => true;
            public uint MsgType => MsgClientRedeemFreeReward;

            /// <summary>
            /// Layout: four bytes of message type with ProtoMask set, four bytes giving a header
            /// length of 0, then the body. A 6-byte body gives a 14-byte packet.
            /// </summary>
            public byte[] Serialize()
            {
                var data = new byte[8 + _body.Length];
                BitConverter.GetBytes(ProtoMask | MsgClientRedeemFreeReward).CopyTo(data, 0);
                BitConverter.GetBytes(0).CopyTo(data, 4); // empty CMsgProtoBufHeader
                _body.CopyTo(data, 8);
                return data;
            }

            public void Deserialize(byte[] data)
            {
            }
        }

        /// <summary>
        /// Setting the flag first stops the callback pump on its next pass; errors from Disconnect
        /// are swallowed, so disposal does not throw.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            try { _client.Disconnect(); } catch { }
        }
    }
}
