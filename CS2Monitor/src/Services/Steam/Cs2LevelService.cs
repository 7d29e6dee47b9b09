/*
 * Fetches CS2 levels and XP for connected accounts by logging into a Steam CM session with a
 * stored refresh token and asking the game coordinator for one player profile at a time, then
 * saves plausible answers to the database. RefreshAsync picks the ids to query and builds one
 * session per distinct token. It calls FetchWithTokenAsync for each session until every queried id
 * has an answer or the sessions run out. Inside FetchWithTokenAsync, a callback-pumping task runs
 * beside the request loop, and the two share the results list and the pending account id and
 * signal under resultLock. A failed or incomplete batch pushes back the next stale-only refresh by
 * FailureBackoff; full refreshes ignore that backoff.
 */
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using SteamKit2;
using SteamKit2.GC;
using SteamKit2.GC.CSGO.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CS2Monitor.Services.Steam
{
    public sealed class Cs2LevelService
    {
        /// <summary>
        /// Requests go out with the first id, and the message callback keeps only messages from
        /// AppIdCs2 that carry the second id.
        /// </summary>
        private const uint GCMsgRequestPlayersProfile = 9127;
        private const uint GCMsgPlayersProfile = 9128;
        private const uint AppIdCs2 = 730;
        /// <summary>
        /// Bounds used by IsPlausibleLevel; an answer outside 1..40 is dropped, and its account
        /// stays unresolved.
        /// </summary>
        public const int MinLevel = 1;

        public const int MaxLevel = 40;

        /// <summary>
        /// XP that is negative or above int.MaxValue is discarded, while the level that came with
        /// it is kept.
        /// </summary>
        public const long MaxPlausibleXp = int.MaxValue;

        /// <summary>
        /// A level fetched 15 minutes ago or more counts as stale, so RefreshStaleAsync queries it
        /// again.
        /// </summary>
        public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(15);

        private readonly SteamSessionStore _sessions;
        private readonly DatabaseService _db;
        private readonly SteamLocalSessionImporter? _importer;
        /// <summary>
        /// Serializes writes to _nextStaleAttemptUtc made by DeferNextStaleAttempt.
        /// </summary>
        private readonly object _gate = new();

        /// <summary>
        /// The longest wait for one profile answer. Together with PerAccountGap it also sizes the
        /// whole-session deadline in BatchDeadline.
        /// </summary>
        private static readonly TimeSpan PerAccountTimeout = TimeSpan.FromSeconds(45);

        private static readonly TimeSpan PerAccountGap = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// After a failed or partial batch, stale-only refreshes return UpToDate for this long
        /// without contacting Steam.
        /// </summary>
        private static readonly TimeSpan FailureBackoff = TimeSpan.FromMinutes(20);

        /// <summary>
        /// Pause after logon before the first GC request. If the connection drops during it, the
        /// late-answer drain after the request loop is skipped.
        /// </summary>
        private static readonly TimeSpan GcWarmup = TimeSpan.FromSeconds(4);

        /// <summary>
        /// After the last request, late answers are awaited for up to this long, polling every half
        /// second (DrainWindow / 6).
        /// </summary>
        private static readonly TimeSpan DrainWindow = TimeSpan.FromSeconds(3);

        /// <summary>
        /// DateTime.MinValue means no backoff is in effect until the first failure sets it.
        /// </summary>
        private DateTime _nextStaleAttemptUtc = DateTime.MinValue;

        public Cs2LevelService(SteamSessionStore sessions, DatabaseService db, SteamLocalSessionImporter? importer = null)
        {
            _sessions = sessions;
            _db = db;
            _importer = importer;
        }

        /// <summary>
        /// A session from the importer wins when an importer exists and returns one; otherwise the
        /// session store is asked.
        /// </summary>
        private SteamSession? LoadSession(string steamId64) =>
            _importer?.LoadRepaired(steamId64) ?? _sessions.TryLoad(steamId64);

        /// <summary>
        /// Stale when there is no level, the level is zero or negative, there is no fetch time, or
        /// the fetch time is at least StaleAfter old. Example: level 12 fetched 14 minutes ago is
        /// current, while the same level fetched 15 minutes ago is stale.
        /// </summary>
        public static bool IsStale(Account account, DateTime nowUtc) =>
            account.Cs2Level is not { } l || l <= 0 ||
            account.Cs2LevelFetchedAt is not { } f || nowUtc - f >= StaleAfter;

        /// <summary>
        /// Raised with the whole list of queried accounts, not only the saved ones, once at least
        /// one account was written to the database.
        /// </summary>
        public event Action<IReadOnlyList<Account>>? LevelsUpdated;

        /// <summary>
        /// The checks run in the same order as the skip rules in RefreshAsync, and the first that
        /// applies is reported.
        /// </summary>
        public static Cs2LevelBlockReason ClassifyBlockReason(SteamSession? session)
        {
            if (session is null)
                return Cs2LevelBlockReason.NoSession;
            if (!session.HasRefreshToken)
                return Cs2LevelBlockReason.NoRefreshToken;
            if (string.IsNullOrWhiteSpace(session.AccountName))
                return Cs2LevelBlockReason.TokenMissingAccountName;
            return Cs2LevelBlockReason.None;
        }

        public Cs2LevelBlockReason GetBlockReason(string steamId64)
        {
            // A blank id is reported as NoSession without loading anything.
            if (string.IsNullOrWhiteSpace(steamId64))
                return Cs2LevelBlockReason.NoSession;
            return ClassifyBlockReason(LoadSession(steamId64!));
        }

        public Task<Cs2LevelBatchResult> RefreshAllAsync(IReadOnlyList<Account> connectedAccounts, CancellationToken ct = default)
            => RefreshAsync(connectedAccounts, staleOnly: false, ct);

        public Task<Cs2LevelBatchResult> RefreshStaleAsync(IReadOnlyList<Account> connectedAccounts, CancellationToken ct = default)
            => RefreshAsync(connectedAccounts, staleOnly: true, ct);

        private async Task<Cs2LevelBatchResult> RefreshAsync(IReadOnlyList<Account> connectedAccounts, bool staleOnly, CancellationToken ct)
        {
            var now = DateTime.UtcNow;
            // A null list becomes empty, and only accounts flagged as connected are considered.
            var all = connectedAccounts?.Where(a => a.IsConnected).ToList() ?? [];
            var accounts = staleOnly ? all.Where(a => IsStale(a, now)).ToList() : all;
            // Ordinal Distinct, so several accounts with one SteamID are asked for once.
            var queryIds = accounts.Select(a => a.SteamId64).Distinct(StringComparer.Ordinal).ToList();
            // With nothing to query, stale mode means everything is current, while full mode means
            // no account is connected and is reported as Failed.
            if (queryIds.Count == 0)
                return Result(staleOnly ? Cs2LevelFetchStatus.UpToDate : Cs2LevelFetchStatus.Failed,
                    staleOnly ? Loc.Get("L10N_Cs2_AllCurrent") : Loc.Get("L10N_Cs2_NoConnected"));

            // Only stale refreshes honour the backoff, and they report UpToDate so the wait is not
            // shown as an error.
            if (staleOnly && now < _nextStaleAttemptUtc)
                return Result(Cs2LevelFetchStatus.UpToDate,
                    $"CS2 level refresh backing off until {_nextStaleAttemptUtc:HH:mm} UTC after the last failed attempt.");

            var sessions = new List<(string SteamId64, string Account, string Token)>();
            var skippedNoName = 0;
            // Tokens come from every connected account, not just the stale ones, so a current
            // account's session can fetch levels for stale accounts.
            foreach (var a in all)
            {
                var s = LoadSession(a.SteamId64);
                if (s is null || !s.HasRefreshToken)
                    continue;
                // LogOn needs a Username, so a token without an account name cannot be used.
                if (string.IsNullOrWhiteSpace(s.AccountName))
                {
                    skippedNoName++;
                    SteamLog.Check($"CS2 level: the stored token for {a.SteamId64} has no account name, so it cannot open a CM session - skipped.");
                    continue;
                }
                sessions.Add((s.SteamId64, s.AccountName, s.RefreshToken!));
            }
            // Accounts sharing one refresh token would open the same CM session, so only the first
            // entry for each token is kept.
            var distinctSessions = sessions
                .GroupBy(x => x.Token)
                .Select(g => g.First())
                .ToList();

            // The message tells apart tokens that lacked account names from no usable tokens at
            // all.
            if (distinctSessions.Count == 0)
                return Result(Cs2LevelFetchStatus.NoTokens,
                    skippedNoName > 0 ? Loc.Get("L10N_Cs2_TokenNoName") : Loc.Get("L10N_Cs2_NeedsQr"));

            var found = new Dictionary<string, Cs2LevelResult>(StringComparer.Ordinal);
            var errors = new List<string>();
            // Each session is asked for all queryIds. Later sessions run only while ids remain
            // unresolved, and a later answer for the same id overwrites the earlier one in found.
            foreach (var session in distinctSessions)
            {
                if (ct.IsCancellationRequested)
                    break;
                try
                {
                    var withToken = await FetchWithTokenAsync(session.SteamId64, session.Account, session.Token, queryIds, ct);
                    foreach (var r in withToken)
                    {
                        if (!IsPlausibleLevel(r))
                        {
                            SteamLog.Check($"CS2 level answer for {r.SteamId64} rejected: " +
                                           $"level={r.Level?.ToString() ?? "none"} is outside {MinLevel}..{MaxLevel}.");
                            continue;
                        }
                        if (!IsPlausibleXp(r.Xp))
                        {
                            SteamLog.Check($"CS2 XP for {r.SteamId64} discarded as implausible " +
                                           $"(level {r.Level} is kept, xp={r.Xp?.ToString() ?? "none"}).");
                            r.Xp = null;
                        }
                        if (r.Level is > 0)
                            found[r.SteamId64] = r;
                    }
                    // Stops once every queried id has a level, so no further sessions are opened.
                    if (CanSatisfy(queryIds, found))
                        break;
                }
                catch (Exception ex)
                {
                    // A failing session does not end the batch; the next session is tried, and a
                    // short error text is kept for the result.
                    SteamLog.Check($"CS2 level fetch via session {session.SteamId64} failed: {ex.GetType().Name} {ex}");
                    errors.Add($"{session.SteamId64}: {Loc.Get("L10N_Steam_UnexpectedPage")}");
                }
            }

            // No answer from any session: defer the next stale attempt and report up to three
            // session errors, or a generic no-data message.
            if (found.Count == 0)
            {
                DeferNextStaleAttempt();
                return Result(Cs2LevelFetchStatus.Failed,
                    errors.Count > 0 ? string.Join("; ", errors.Take(3)) : Loc.Get("L10N_Cs2_NoLevelData"));
            }

            var persisted = new List<Account>();
            // Only queried accounts are updated. Entries in found for other ids are returned in
            // Levels but not saved.
            foreach (var account in accounts)
            {
                if (!found.TryGetValue(account.SteamId64, out var result))
                    continue;
                account.Cs2Level = result.Level;
                account.Cs2Xp = result.Xp;
                // Each account gets its own timestamp, which IsStale later compares with
                // StaleAfter.
                account.Cs2LevelFetchedAt = DateTime.UtcNow;
                // A database failure for one account is logged and leaves it out of persisted,
                // though the in-memory account already carries the new values.
                try
                {
                    await _db.UpdateAccountCs2LevelAsync(account);
                    persisted.Add(account);
                }
                catch (Exception ex)
                {
                    SteamLog.Check($"CS2 level persist failed for {account.SteamId64}: {ex.GetType().Name} {ex}");
                }
            }

            // Any missing answer or failed save defers the next stale attempt and makes the status
            // Partial. Example: three accounts, three found, two saved gives Partial with backoff.
            var unresolved = accounts.Where(a => !found.ContainsKey(a.SteamId64)).Select(a => a.SteamId64).ToList();
            if (unresolved.Count > 0 || persisted.Count < accounts.Count)
                DeferNextStaleAttempt();
            var status = unresolved.Count == 0 && persisted.Count == accounts.Count
                ? Cs2LevelFetchStatus.Ok
                : Cs2LevelFetchStatus.Partial;

            SteamLog.Check($"CS2 levels resolved: {found.Count}/{queryIds.Count} ({status})");
            if (persisted.Count > 0)
                LevelsUpdated?.Invoke(accounts);

            return new Cs2LevelBatchResult
            {
                Status = status,
                Levels = [.. found.Values],
                UnresolvedSteamIds = unresolved,
                Error = errors.Count > 0 ? string.Join("; ", errors.Take(3)) : null
            };
        }

        /// <summary>
        /// A CS2 level lies within MinLevel..MaxLevel. A missing level or one outside that
        /// range is rejected, so it is neither stored nor counted as resolved.
        /// </summary>
        public static bool IsPlausibleLevel(Cs2LevelResult? level) =>
            level?.Level is { } l && l >= MinLevel && l <= MaxLevel;

        /// <summary>
        /// XP that is negative or above MaxPlausibleXp is implausible; the caller drops the XP
        /// and keeps the level. A missing XP is accepted.
        /// </summary>
        public static bool IsPlausibleXp(long? xp) =>
            xp is not { } x || x >= 0 && x <= MaxPlausibleXp;

        private void DeferNextStaleAttempt()
        {
            lock (_gate)
                _nextStaleAttemptUtc = DateTime.UtcNow + FailureBackoff;
        }

        private static bool CanSatisfy(IReadOnlyCollection<string> queryIds, IReadOnlyDictionary<string, Cs2LevelResult> found) =>
            queryIds.All(found.ContainsKey);

        /// <summary>
        /// Opens one CM session, logs on with the token, and sends one profile request per queried
        /// id, waiting for each answer or PerAccountTimeout before the next. Answers are collected
        /// by the message callback on the pump task, including profiles for ids other than the one
        /// awaited. The session is disconnected on every path, and the pump task is awaited before
        /// returning.
        /// </summary>
        private static async Task<List<Cs2LevelResult>> FetchWithTokenAsync(string sessionSteamId64, string accountName, string refreshToken, IReadOnlyList<string> querySteamIds, CancellationToken ct)
        {
            var results = new List<Cs2LevelResult>();
            var resultLock = new object();
            EResult? logonError = null;

            // Hard cap for the whole session from BatchDeadline. Cancelling linked, whether by the
            // caller or the deadline, also stops the pump loop.
            using var deathFuse = new CancellationTokenSource(BatchDeadline(querySteamIds.Count));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, deathFuse.Token);

            var client = new SteamClient();
            var manager = new CallbackManager(client);
            var tcsConnected = new TaskCompletionSource();
            var tcsLoggedOn = new TaskCompletionSource();
            var tcsDisconnected = new TaskCompletionSource();

            // TrySetResult, so repeated callbacks do not throw.
            manager.Subscribe<SteamClient.ConnectedCallback>(_ => tcsConnected.TrySetResult());
            manager.Subscribe<SteamClient.DisconnectedCallback>(_ => tcsDisconnected.TrySetResult());

            manager.Subscribe<SteamUser.LoggedOnCallback>(cb =>
            {
                // A failed logon is recorded and still completes tcsLoggedOn, so the waiting code
                // throws with the EResult instead of timing out.
                if (cb.Result != EResult.OK)
                {
                    logonError = cb.Result;
                    SteamLog.Auth($"CS2 level CM logon failed for {sessionSteamId64}: {cb.Result}");
                }
                else
                {
                    // CS2 is announced as the game being played right after a successful logon,
                    // before the warmup delay.
                    AnnounceGamesPlayed(client);
                }
                tcsLoggedOn.TrySetResult();
            });

            // Shared with the message callback: the account id being awaited and the signal to
            // complete when its profile arrives. Zero and null mean nothing is pending.
            uint pendingAccountId = 0;
            TaskCompletionSource? pendingSignal = null;

            manager.Subscribe<SteamGameCoordinator.MessageCallback>(cb =>
            {
                if (cb.AppID != AppIdCs2 || cb.EMsg != GCMsgPlayersProfile)
                    return;
                var page = new List<Cs2LevelResult>();
                uint wanted;
                TaskCompletionSource? signal;
                // Snapshot taken under the lock, so the request loop cannot swap the pair while a
                // page is processed.
                lock (resultLock)
                {
                    wanted = pendingAccountId;
                    signal = pendingSignal;
                }
                try
                {
                    var resp = new ClientGCMsgProtobuf<CMsgGCCStrike15_v2_PlayersProfile>(cb.Message);
                    foreach (var profile in resp.Body.account_profiles)
                    {
                        // Profiles with account id 0 are skipped.
                        if (profile.account_id == 0)
                            continue;
                        // XP is computed by Cs2GcClient.XpInLevel only when player_cur_xp is not
                        // negative; otherwise it is null, which IsPlausibleXp accepts.
                        page.Add(new Cs2LevelResult
                        {
                            SteamId64 = AccountIdToSteamId64(profile.account_id),
                            Level = profile.player_level,
                            Xp = profile.player_cur_xp >= 0 ? Cs2Gc.Cs2GcClient.XpInLevel(profile.player_level, profile.player_cur_xp) : null
                        });
                    }
                }
                catch (Exception ex)
                {
                    SteamLog.Check($"CS2 PlayersProfile parse failed: {ex.Message}");
                }

                // An empty or unparseable page adds nothing and never completes the signal, so the
                // request loop waits out PerAccountTimeout.
                if (page.Count == 0)
                    return;
                lock (resultLock)
                    results.AddRange(page);
                // Pages that arrive between requests are still kept in results; only a page
                // containing the awaited account ends the current wait early.
                if (wanted == 0 || signal is null)
                    return;
                if (!page.Any(r => SteamIdToAccountId(r.SteamId64) == wanted))
                    return;
                signal.TrySetResult();
            });

            // Pumps callbacks in 250 ms slices on the thread pool until disconnect or
            // cancellation; every subscribed handler runs on this task.
            var drainThread = Task.Run(() =>
            {
                while (!tcsDisconnected.Task.IsCompleted && !linked.IsCancellationRequested)
                    manager.RunWaitCallbacks(TimeSpan.FromMilliseconds(250));
            });

            bool gcConnected;
            try
            {
                SteamLog.Check($"CS2 level CM: connecting for {sessionSteamId64} (queueing {querySteamIds.Count} ids).");
                client.Connect();
                // A disconnect ends the wait at once instead of after the full 15 seconds.
                await Task.WhenAny(tcsConnected.Task, tcsDisconnected.Task).WaitAsync(TimeSpan.FromSeconds(15), linked.Token);
                // The disconnect won the race, so there is no connection to log on with.
                if (!tcsConnected.Task.IsCompleted)
                    throw new InvalidOperationException("CM connection closed before logon");
                // Machine name uses only letters, digits, '-', '_' and '.', cut to 32 characters,
                // plus a random hex nonce. Masking keeps 31 bits, and a zero nonce is replaced by
                // a fixed nonzero value. Example: "my name!" becomes "CS2Monitor_myname_" followed
                // by eight hex digits.
                var safeName = string.Concat(accountName.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.'));
                safeName = safeName.Substring(0, Math.Min(32, safeName.Length));
                var nonce = BitConverter.ToUInt32(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4), 0) & 0x7FFFFFFF;
                if (nonce == 0)
                    nonce = 0x5A17C0EE;
                var machineName = $"CS2Monitor_{safeName}_{nonce:X8}";
                var user = client.GetHandler<SteamUser>()
                    ?? throw new InvalidOperationException("SteamUser handler missing");
                // The refresh token is passed as AccessToken.
                user.LogOn(new SteamUser.LogOnDetails
                {
                    Username = accountName,
                    AccessToken = refreshToken,
                    MachineName = machineName
                });
                await tcsLoggedOn.Task.WaitAsync(TimeSpan.FromSeconds(15), linked.Token);
                if (logonError is not null)
                    throw new InvalidOperationException($"CM logon failed: {logonError}");

                var gc = client.GetHandler<SteamGameCoordinator>();
                if (gc is null)
                    throw new InvalidOperationException("GameCoordinator handler missing");

                // If linked is cancelled during the warmup, the delay task ends cancelled. WhenAny
                // does not throw, and gcConnected becomes false.
                var ready = GcWarmup > TimeSpan.Zero
                    ? Task.Delay(GcWarmup, linked.Token)
                    : Task.CompletedTask;
                var raced = await Task.WhenAny(ready, tcsDisconnected.Task);
                // True only when the full warmup passed before any disconnect. The requests below
                // are sent either way; only the final drain depends on this.
                gcConnected = ready.IsCompletedSuccessfully && raced == ready;

                foreach (var sid64 in querySteamIds)
                {
                    try
                    {
                        var accountId = SteamIdToAccountId(sid64);
                        var sentinel = new TaskCompletionSource();
                        // The pending id and signal are published before Send, so an answer
                        // arriving fast can still be matched.
                        lock (resultLock)
                        {
                            pendingAccountId = accountId;
                            pendingSignal = sentinel;
                        }
                        var req = new ClientGCMsgProtobuf<CMsgGCCStrike15_v2_ClientRequestPlayersProfile>(GCMsgRequestPlayersProfile);
                        // The request level of 32 is the one Cs2GcClient sends for the same request.
                        req.Body.request_level = 32;
                        // The account id is only set for ids above 1. Otherwise the request
                        // names no account.
                        if (accountId > 1)
                            req.Body.account_id = accountId;
                        gc.Send(req, AppIdCs2);
                        SteamLog.Check($"CS2 level request SENT for {sid64}.");
                        // WhenAny ends on the answer, the timeout or cancellation without
                        // throwing. After a cancellation, the Task.Delay in the finally block
                        // throws OperationCanceledException.
                        await Task.WhenAny(sentinel.Task, Task.Delay(PerAccountTimeout, linked.Token));
                    }
                    finally
                    {
                        // Cleared before the gap, so a late answer for this account only adds to
                        // results and cannot complete the next account's signal.
                        lock (resultLock) { pendingAccountId = 0; pendingSignal = null; }
                        if (PerAccountGap > TimeSpan.Zero)
                            await Task.Delay(PerAccountGap, linked.Token);
                        else await Task.Yield();
                    }
                }
                if (gcConnected)
                {
                    var drainDeadline = DateTime.UtcNow + DrainWindow;
                    while (DateTime.UtcNow < drainDeadline && !tcsDisconnected.Task.IsCompleted)
                        await Task.Delay(DrainWindow / 6, linked.Token);
                }
                // Orderly disconnect, then up to 5 seconds for the disconnect callback.
                client.Disconnect();
                await tcsDisconnected.Task.WaitAsync(TimeSpan.FromSeconds(5), linked.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                SteamLog.Check($"CS2 level fetch via {sessionSteamId64} failed: {ex.GetType().Name}");
                client.Disconnect();
                throw;
            }
            catch (OperationCanceledException)
            {
                SteamLog.Check($"CS2 level fetch via {sessionSteamId64} cancelled mid-flight.");
                client.Disconnect();
                // Cancellation by the caller returns the answers collected so far, and so does the
                // batch deadline; a deadline hit with no answer throws, so the caller records an error.
                if (!ct.IsCancellationRequested && results.Count == 0)
                    throw new InvalidOperationException("CM session timed out without a response");
            }
            finally
            {
                // Cancelling linked ends the pump loop even if no disconnect callback came.
                // Awaiting it ensures no callback touches results after return.
                linked.Cancel();
                await drainThread;
            }
            return results;
        }

        /// <summary>
        /// 60 seconds plus 45.25 seconds per id (at least one), capped at 600. Example: 4 ids give
        /// 60 + 181 = 241 s, and 13 ids give 648.25, capped to 600.
        /// </summary>
        private static TimeSpan BatchDeadline(int accountCount)
            => TimeSpan.FromSeconds(Math.Min(600, 60 + (PerAccountTimeout + PerAccountGap).TotalSeconds * Math.Max(1, accountCount)));
        private static uint SteamIdToAccountId(string steamId64) => SteamId.ToAccountId32(steamId64);

        private static string AccountIdToSteamId64(uint accountId) => SteamId.ToSteamId64(accountId);

        private static void AnnounceGamesPlayed(SteamClient client)
        {
            var msg = new ClientMsgProtobuf<SteamKit2.Internal.CMsgClientGamesPlayed>(EMsg.ClientGamesPlayed);
            msg.Body.games_played.Add(new SteamKit2.Internal.CMsgClientGamesPlayed.GamePlayed { game_id = AppIdCs2 });
            client.Send(msg);
        }

        /// <summary>
        /// Builds the early-exit result, which carries only a status and a message.
        /// </summary>
        private static Cs2LevelBatchResult Result(Cs2LevelFetchStatus status, string error) =>
            new() { Status = status, Error = error };
    }
}
