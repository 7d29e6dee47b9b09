using CS2Monitor.Localization;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// Raised after each scheduled check finishes, success or failure.
/// </summary>
public sealed class SteamCheckCompletedEventArgs
{
    public string SteamId64 { get; init; } = string.Empty;
    public SteamCheckOutcome Outcome { get; init; } = new();
}

/// <summary>
/// Checks every tracked account's matchmaking once then waits for the next scheduled time.
///
/// Each account is tracked under its own <see cref="System.Threading.SemaphoreSlim"/>, so at
/// most one of that account's checks is ever in flight. A check requested for an account whose
/// earlier check is still running is coalesced into a single immediate follow-up once the first
/// finishes, rather than issuing a second.
///
/// Startup has no delay: every newly tracked account is due at once, so whatever is tracked
/// now is checked on the next scheduler pass.
///
/// Every outcome is delivered through <see cref="CheckCompleted"/>, including failures,
/// because a background process cannot usefully crash and "no data" is worth recording.
/// </summary>
public sealed class SteamBackgroundChecker : IDisposable
{
    private readonly Func<string, CancellationToken, Task<SteamCheckOutcome>> _fetch;
    private readonly TimeSpan _failureBackoff;
    private readonly TimeSpan _authRetryInterval;
    private readonly TimeSpan _authRetryMaxInterval;
    private TimeSpan _successInterval;

    public SteamBackgroundChecker(
        Func<string, CancellationToken, Task<SteamCheckOutcome>> fetch,
        TimeSpan? successInterval = null,
        TimeSpan? failureBackoff = null,
        TimeSpan? authRetryInterval = null,
        TimeSpan? authRetryMaxInterval = null)
    {
        _fetch = fetch;
        _successInterval = successInterval ?? TimeSpan.FromMinutes(30);
        _failureBackoff = failureBackoff ?? TimeSpan.FromMinutes(15);
        _authRetryInterval = authRetryInterval ?? TimeSpan.FromMinutes(3);
        _authRetryMaxInterval = authRetryMaxInterval ?? TimeSpan.FromHours(6);
    }

    // Bounded doubling keeps a persistently broken account recoverable instead of parking it.
    // The exponent cap also keeps pathological failure counts away from TimeSpan overflow.
    internal TimeSpan AuthRetryDelayFor(int consecutiveFailures)
    {
        if (consecutiveFailures <= 1)
            return _authRetryInterval;

        // The exponent is capped at 20 before Math.Pow; with the defaults 3 min doubles to 6, 12,
        // 24 ... and is clamped at 6 h from the seventh failure on.
        var exponent = Math.Min(consecutiveFailures - 1, 20);
        var milliseconds = Math.Min(
            _authRetryInterval.TotalMilliseconds * Math.Pow(2, exponent),
            _authRetryMaxInterval.TotalMilliseconds);
        return TimeSpan.FromMilliseconds(milliseconds);
    }

    /// <summary>Re-read from settings before startup and after Settings is saved.</summary>
    public void SetSuccessInterval(TimeSpan interval)
    {
        // A zero or negative interval would make an account due again on every 15-second pump, so
        // it is refused.
        if (interval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(interval));
        lock (_lock)
        {
            _successInterval = interval;
        }
    }

    /// <summary>
    /// Per-account state, synchronised only by the checker's monitor lock.
    /// </summary>
    private sealed class TrackedAccount
    {
        public DateTime NextRunUtc { get; set; } = DateTime.MinValue;
        public bool Paused { get; set; }

        /// <remarks>
        /// This is deliberately distinct from <see cref="Paused"/>. A manual check clears
        /// a pause immediately; otherwise the pause lasts until this time.
        /// </remarks>
        public DateTime PauseRetryUtc { get; set; } = DateTime.MinValue;
        public bool PendingImmediate { get; set; }
        public long Generation { get; set; }

        /// <summary>
        /// Consecutive authentication failures, used to space out retries of an account whose
        /// saved session is no longer accepted.
        /// </summary>
        public int AuthFailures { get; set; }
        public SemaphoreSlim Running { get; } = new(1, 1);
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, TrackedAccount> _accounts = new();
    private long _generationCounter;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>How often the scheduler wakes to look for work, independent of any run in flight.</summary>
    private readonly TimeSpan _pumpInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Fired on a threadpool thread after each check completes - success or failure.
    /// Subscribers must marshal UI work themselves.
    /// </summary>
    public event Action<SteamCheckCompletedEventArgs>? CheckCompleted;

    /// <summary>
    /// Start tracking an account. Its first check fires on the next scheduler pass.
    /// </summary>
    public void Track(string steamId64)
    {
        lock (_lock)
        {
            if (_accounts.TryGetValue(steamId64, out var existing))
            {
                // Tracking an account already known keeps its generation and semaphore, so a check
                // in flight still completes against current state.
                existing.Paused = false;
                existing.PauseRetryUtc = DateTime.MinValue;
                existing.PendingImmediate = true;
                // A refreshed account has a fresh session, so earlier auth failures no longer count.
                existing.AuthFailures = 0;
                return;
            }

            _accounts[steamId64] = new TrackedAccount
            {
                // A fresh account has never been checked, so it is due straight away. This is
                // what makes startup check everything rather than wait a full interval.
                NextRunUtc = DateTime.UtcNow,
                PendingImmediate = true,
                Generation = ++_generationCounter
            };
        }
    }

    /// <summary>Remove an account that is no longer tracked.</summary>
    public void Untrack(string steamId64)
    {
        lock (_lock)
        {
            // Remove deletes immediately. A run which started earlier finishes and is
            // discarded as stale instead of recreating the account.
            if (_accounts.Remove(steamId64))
            {
                // Bumping the counter means a later Track of the same id gets a generation no
                // leftover run can match.
                _generationCounter++;
            }
        }
    }

    /// <summary>
    /// Ask for an immediate check of one account. The check is coalesced into that account's
    /// single immediate follow-up; unrelated accounts are never blocked.
    /// </summary>
    public void RequestImmediateCheck(string steamId64)
    {
        lock (_lock)
        {
            if (!_accounts.TryGetValue(steamId64, out var state))
            {
                return;
            }

            state.Paused = false;
            state.PauseRetryUtc = DateTime.MinValue;

            state.PendingImmediate = true;
            state.AuthFailures = 0;
            SteamLog.Check($"Immediate check requested ({steamId64})");
        }
    }

    /// <summary>
    /// Begin the scheduler loop. Every account already tracked is checked on the first
    /// pass, one check at a time.
    /// </summary>
    public void Start()
    {
        CancellationToken ct;
        CancellationTokenSource cts;
        lock (_lock)
        {
            // A loop still running is reused; a stopped loop (its source detached by Stop) whose
            // finally has not yet run is replaced with a new one.
            if (_cts is not null && _loop is not null && !_loop.IsCompleted) return;
            cts = new CancellationTokenSource();
            _cts = cts;
            ct = cts.Token;
            _loop = Task.Run(async () =>
            {
                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        try
                        {
                            await ProcessDueAsync().ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                        catch
                        {
                            // Swallow to keep the scheduler alive. Each individual failure is
                            // already recorded through the account's next backoff.
                        }

                        try
                        {
                            await Task.Delay(_pumpInterval, ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                        catch (ObjectDisposedException)
                        {
                            return;
                        }
                    }
                }
                finally
                {
                    // Do not clear a replacement loop. Stop/Start may happen in either order.
                    lock (_lock)
                    {
                        // Only the loop that owns the current source clears the fields; an older
                        // loop finishing late must not null out a newer one.
                        if (ReferenceEquals(_cts, cts))
                        {
                            _cts = null;
                            _loop = null;
                        }
                    }
                    cts.Dispose();
                }
            }, CancellationToken.None);
        }
    }

    /// <summary>
    /// Stop the scheduler loop. Subscribers to <see cref="CheckCompleted"/> are not disturbed,
    /// and a check already running finishes normally.
    /// </summary>
    public void Stop()
    {
        CancellationTokenSource? cts;
        lock (_lock)
        {
            cts = _cts;
            // The source is detached here but disposed by the loop's finally, so cancelling never
            // touches a disposed source.
            _cts = null;
        }
        cts?.Cancel();
    }

    /// <summary>
    /// Runs the checks that are due right now, one after another, and returns how many
    /// were started. The scheduler loop calls this on every pass.
    /// </summary>
    public async Task<int> ProcessDueAsync()
    {
        var runsStarted = new List<ScheduledRun>();

        lock (_lock)
        {
            var now = DateTime.UtcNow;
            foreach (var (steamId, state) in _accounts)
            {
                if (state.Paused)
                {
                    if (state.PauseRetryUtc > now) continue;

                    state.Paused = false;
                    state.PendingImmediate = true;
                }

                if (!state.PendingImmediate && state.NextRunUtc > now) continue;

                // Wait(0) takes the semaphore without blocking while holding the monitor lock; a
                // run already in flight is just skipped this pass and its PendingImmediate stays
                // set.
                if (state.Running.Wait(0))
                {
                    runsStarted.Add(new ScheduledRun(steamId, state.Running, state.Generation));
                }
            }
        }

        var started = 0;

        foreach (var scheduled in runsStarted)
        {
            // Between the snapshot and now the account may have been untracked or re-tracked, so
            // ownership is checked again under the lock before running.
            if (!TryBeginRun(scheduled))
            {
                ReleaseRun(scheduled.Running);
                continue;
            }

            started++;
            // Runs are awaited one by one, so a slow account delays later ones in the same pass
            // but never runs beside them.
            try
            {
                await RunCheckAsync(scheduled).ConfigureAwait(false);
            }
            catch
            {
                // A throwing check ends the pass; the later runs it holds are freed for the next one.
                foreach (var left in runsStarted.Skip(runsStarted.IndexOf(scheduled) + 1))
                    ReleaseRun(left.Running);
                throw;
            }
        }

        return started;
    }

    private bool TryBeginRun(ScheduledRun run)
    {
        lock (_lock)
        {
            if (!_accounts.TryGetValue(run.SteamId, out var state)
                || state.Generation != run.Generation
                || !ReferenceEquals(state.Running, run.Running))
            {
                return false;
            }

            // Any request made while this check is in flight sets PendingImmediate again and
            // is picked up on the next scheduler pass.
            state.PendingImmediate = false;
            return true;
        }
    }

    private static void ReleaseRun(SemaphoreSlim running)
    {
        try
        {
            running.Release();
        }
        catch (ObjectDisposedException)
        {
            // Checker shutdown raced a completing run. Ownership died with the disposed gate.
        }
    }

    // The per-account semaphore means this never runs for the same account twice at once, so a
    // scheduled check and a "Check now" against the same account cannot interleave. Only a run
    // that finishes for the account's current tracked state can update its schedule.
    private async Task RunCheckAsync(ScheduledRun run)
    {
        var steamId = run.SteamId;
        try
        {
            Task<SteamCheckOutcome> fetch;
            lock (_lock)
            {
                // The fetch is started under the lock but awaited outside it, so a slow check
                // never holds the monitor.
                fetch = _fetch(steamId, CancellationToken.None);
            }

            SteamCheckOutcome outcome;
            try
            {
                outcome = await fetch.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The fetch is already expected to convert its own failures into an outcome;
                // this is the last line of the fallback rather than expected control flow.
                SteamLog.Check($"Unexpected check failure for {steamId}: {ex.GetType().Name} {ex}");
                outcome = new SteamCheckOutcome
                {
                    SteamId64 = steamId,
                    Status = SteamCheckStatus.NetworkError,
                    Error = Loc.Get("L10N_Steam_UnexpectedPage")
                };
            }

            var completedCurrentState = false;
            lock (_lock)
            {
                if (_accounts.TryGetValue(steamId, out var state)
                    && state.Generation == run.Generation
                    && ReferenceEquals(state.Running, run.Running))
                {
                    completedCurrentState = true;

                    // An auth failure clears the pause retry time and spaces retries by
                    // AuthRetryDelayFor instead of the fixed failure backoff.
                    if (outcome.Status == SteamCheckStatus.AuthenticationRequired)
                    {
                        state.AuthFailures++;
                        var delay = AuthRetryDelayFor(state.AuthFailures);
                        // Not "Steam is down": stale session file or signed-out HttpClient.
                        // Retry on a nonlinear schedule without touching pause state.
                        state.Paused = false;
                        state.NextRunUtc = DateTime.UtcNow + delay;
                        state.PauseRetryUtc = DateTime.MinValue;
                        SteamLog.Check($"Auth retry #{state.AuthFailures} for {steamId} in {delay:hh\\:mm\\:ss}");
                    }
                    else if (outcome.Status
                        is SteamCheckStatus.Success
                        or SteamCheckStatus.NoRankedData)
                    {
                        state.AuthFailures = 0;
                        state.NextRunUtc = DateTime.UtcNow + _successInterval;
                        state.PauseRetryUtc = DateTime.MinValue;
                        state.Paused = false;
                    }
                    else
                    {
                        // Other failures keep AuthFailures as is, so a network error between two
                        // auth failures does not restart the doubling.
                        state.NextRunUtc = DateTime.UtcNow + _failureBackoff;
                        state.Paused = false;
                    }
                }
            }

            if (!completedCurrentState)
            {
                SteamLog.Check($"Dropped stale check completion for {steamId} (generation {run.Generation})");
                return;
            }

            SteamLog.Check($"Check finished for {steamId}: {outcome.Status}");
            // The event is raised outside the lock, so a handler calling back into Track or
            // RequestImmediateCheck cannot deadlock.
            CheckCompleted?.Invoke(new SteamCheckCompletedEventArgs
            {
                SteamId64 = steamId,
                Outcome = outcome
            });
        }
        finally
        {
            ReleaseRun(run.Running);
        }
    }

    public void Dispose()
    {
        Stop();
        lock (_lock)
        {
            foreach (var state in _accounts.Values)
            {
                // Disposing the semaphores makes a run still finishing hit ObjectDisposedException
                // in ReleaseRun, which is caught there.
                state.Running.Dispose();
            }
            _accounts.Clear();
        }
    }

    private readonly record struct ScheduledRun(string SteamId, SemaphoreSlim Running, long Generation);
}
