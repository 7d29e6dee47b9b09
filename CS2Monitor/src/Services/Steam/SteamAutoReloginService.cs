using CS2Monitor.Localization;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// Keeps a Steam session alive when its cookies lapse.
///
/// The saved login is replayed through <see cref="SteamWebLoginService"/> as a normal HTTPS
/// login, and the cookies it returns are stored as the account's new session. A Steam Guard
/// code is asked for through <see cref="GuardCodePresenter"/> when Steam requires one.
///
/// Credentials are kept only in <see cref="SteamCredentialStore"/>, never in the session file.
/// </summary>
public sealed class SteamAutoReloginService
{
    private readonly SteamCredentialStore _credentials;
    private readonly SteamWebLoginService _login;
    private readonly SteamSessionStore _sessions;
    private readonly SteamLocalSessionImporter? _importer;

    /// <summary>
    /// Presents Steam's email code or mobile "code from your app" challenge and answers with
    /// what the user types. Without one a Guard prompt aborts the attempt and surfaces
    /// <see cref="SteamReloginOutcome.GuardCodeCancelled"/>.
    /// </summary>
    public SteamGuardCodePresenter? GuardCodePresenter { get; set; }

    // Guards the per-account bookkeeping of attempts in flight and when each was last tried.
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTime> _lastAttemptUtc = new(StringComparer.Ordinal);
    private readonly HashSet<string> _inFlight = new(StringComparer.Ordinal);

    public SteamAutoReloginService(
        SteamCredentialStore credentials,
        SteamWebLoginService login,
        SteamSessionStore sessions,
        SteamLocalSessionImporter? importer = null)
    {
        _credentials = credentials;
        _login = login;
        _sessions = sessions;
        _importer = importer;
    }

    /// <summary>
    /// One repair attempt per account at most this often unless asked otherwise.
    /// </summary>
    internal static readonly TimeSpan MinimumAttemptSpacing = TimeSpan.FromMinutes(3);

    /// <summary>True when a login is saved for the account.</summary>
    public bool HasSavedLogin(string steamId64) => _credentials.Exists(steamId64);

    /// <summary>
    /// Saves (or replaces) credentials for an account and re-enables automatic repair.
    ///
    /// An empty SteamID, account name or password is rejected.
    /// </summary>
    public bool SaveLogin(string steamId64, string accountName, string password)
    {
        if (string.IsNullOrWhiteSpace(steamId64) || string.IsNullOrWhiteSpace(accountName)
            || string.IsNullOrEmpty(password))
        {
            return false;
        }

        return _credentials.TrySave(new SteamSavedLogin
        {
            SteamId64   = steamId64,
            AccountName = accountName.Trim(),
            Password    = password
        });
    }

    /// <summary>Removes the saved login, disabling automatic repair for the account.</summary>
    public bool ForgetLogin(string steamId64) => _credentials.Delete(steamId64);

    /// <summary>
    /// Attempt a headless re-login using the saved credentials.
    ///
    /// On <see cref="SteamReloginOutcome.Success"/> the caller should validate the freshly saved
    /// session before resuming the account - the credentials proved correct, but validation is
    /// what confirms Steam actually accepted the cookies.
    /// </summary>
    public async Task<SteamReloginOutcome> TryReloginAsync(
        string steamId64, CancellationToken ct = default, bool force = false)
    {
        if (string.IsNullOrWhiteSpace(steamId64))
        {
            return SteamReloginOutcome.NoSavedLogin;
        }

        // TryLoad is read before the lockout check, so an account with no saved login reports
        // NoSavedLogin even if it was never tried.
        var saved = _credentials.TryLoad(steamId64);
        if (saved is null)
        {
            return SteamReloginOutcome.NoSavedLogin;
        }

        // Tried once, known wrong: repeating it would lock the account.
        if (saved.LockedOut)
        {
            return SteamReloginOutcome.LockedOut;
        }

        // The lockout check runs before claiming the attempt, so a locked-out account never
        // consumes the spacing window or blocks a forced retry.
        var begun = BeginAttempt(steamId64, force);
        if (begun is { } early)
        {
            return early;
        }

        // Everything after BeginAttempt sits in this try so EndAttempt always releases the
        // in-flight claim, even when the login or the prompt throws or is cancelled.
        try
        {
            string? guardCode = null;

            // Two rounds at most: one without, another with the code the user typed. A code
            // that is still wrong ends the attempt as Failed rather than looping the prompt.
            for (var round = 0; round < 2; round++)
            {
                var result = await _login
                    .LoginAsync(saved.AccountName, saved.Password, guardCode, ct)
                    .ConfigureAwait(false);

                // The guardCode check makes the prompt happen once: a second GuardCodeRequired
                // falls through to Finish, which maps it to Failed.
                if (result.Status == SteamWebLoginStatus.GuardCodeRequired && guardCode is null)
                {
                    var presenter = GuardCodePresenter;
                    if (presenter is null)
                    {
                        // No UI attached: leave it to the user.
                        return SteamReloginOutcome.GuardCodeCancelled;
                    }

                    SteamLog.Auth($"Steam Guard required for {steamId64} - prompting for a code");
                    // The cancellation token is passed on so shutting down closes a pending prompt
                    // instead of leaving the attempt claimed indefinitely.
                    var typed = await presenter(steamId64, ct).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(typed))
                    {
                        return SteamReloginOutcome.GuardCodeCancelled;
                    }

                    guardCode = typed.Trim();

                    // The presenter yields to the user for any length of time, so this account
                    // may have been saved again while the dialog sat open. Re-read it.
                    saved = _credentials.TryLoad(steamId64) ?? saved;
                    continue;
                }

                return Finish(steamId64, saved, result);
            }

            // Reached only if both rounds continue, which cannot happen since the second round has
            // a non-null code; it keeps the method total.
            return SteamReloginOutcome.Failed;
        }
        finally
        {
            EndAttempt(steamId64);
        }
    }

    private SteamReloginOutcome Finish(string steamId64, SteamSavedLogin saved,
        SteamWebLoginResult result)
    {
        switch (result.Status)
        {
            case SteamWebLoginStatus.BadCredentials:
                // RegisterBadPassword reports whether this failure crossed the lockout threshold,
                // so one rejection can return LockedOut directly.
                var lockedOut = _credentials.RegisterBadPassword(steamId64);
                // The count comes from the copy loaded before this failure was registered, so this
                // failure is taken off as well.
                SteamLog.Auth($"Saved login rejected for {steamId64} " +
                              $"({SteamCredentialStore.LockOutThreshold - saved.BadPasswordCount - 1} tries left before lockout)");
                return lockedOut ? SteamReloginOutcome.LockedOut : SteamReloginOutcome.BadCredentials;

            case SteamWebLoginStatus.WrongAccount:
                // Continuing to try the saved credentials would only reach the wrong account,
                // so this account is locked out of automatic repair.
                LockOut(steamId64);
                return SteamReloginOutcome.WrongAccount;

            case SteamWebLoginStatus.EmailCodeRequired:
                return SteamReloginOutcome.EmailCodeRequired;

            case SteamWebLoginStatus.CaptchaRequired:
                return SteamReloginOutcome.CaptchaRequired;

            case SteamWebLoginStatus.RateLimited:
                return SteamReloginOutcome.RateLimited;

            case SteamWebLoginStatus.NetworkError:
                return SteamReloginOutcome.NetworkError;

            case SteamWebLoginStatus.NoSessionCookie:
                return SteamReloginOutcome.HeadlessNoCookie;

            case SteamWebLoginStatus.Cancelled:
                return SteamReloginOutcome.GuardCodeCancelled;

            case SteamWebLoginStatus.GuardCodeRequired:
                // Guard code requested again after one was already supplied.
                return SteamReloginOutcome.Failed;

            // Unknown statuses fail closed rather than being treated as a success that would save
            // no cookies.
            default:
                return SteamReloginOutcome.Failed;

            case SteamWebLoginStatus.Success:
                // The replacement session must name this account.
                if (string.IsNullOrWhiteSpace(result.SteamId64))
                {
                    return SteamReloginOutcome.Failed;
                }
                if (!string.Equals(result.SteamId64, steamId64, StringComparison.Ordinal))
                {
                    SteamLog.Auth($"Saved login for {steamId64} resolved to {result.SteamId64} - refusing to save");
                    // The session is then never persisted under the wrong id, but the saved
                    // login still resolves there. Lock it out so it stops being retried.
                    LockOut(steamId64);
                    return SteamReloginOutcome.WrongAccount;
                }

                var session = new SteamSession
                {
                    SteamId64   = steamId64,
                    AccountName = saved.AccountName,
                    CapturedUtc = DateTime.UtcNow,
                    Cookies     = result.Cookies ?? []
                };

                // Renew it before storing.
                _importer?.EnsureRenewable(session);

                // Failures are reset only after the session is stored, so a save failure keeps the
                // earlier bad-password count.
                if (!_sessions.TrySave(session))
                {
                    return SteamReloginOutcome.SessionSaveFailed;
                }

                _credentials.ResetFailures(steamId64);
                SteamLog.Auth($"Automatic re-login succeeded for {steamId64}");

                return SteamReloginOutcome.Success;
        }
    }

    // Park an account so automatic repair stops retrying a login already shown not to work.
    private void LockOut(string steamId64)
    {
        // Three registrations match the three tries the log message counts down from, pushing the
        // account past the lockout threshold whatever its current count.
        for (var i = 0; i < SteamCredentialStore.LockOutThreshold; i++)
        {
            _credentials.RegisterBadPassword(steamId64);
        }
    }

    /// <summary>
    /// Claims the right to log this account in, or explains why not.
    ///
    /// Two things are enforced here rather than left to callers:
    ///
    ///   1. One attempt per account at a time.
    ///
    ///   2. A spacing between attempts, unless <paramref name="force"/> is set, so the same
    ///      account is not retyped over and over within a short time.
    /// </summary>
    private SteamReloginOutcome? BeginAttempt(string steamId64, bool force = false)
    {
        lock (_gate)
        {
            // A running attempt wins even over force, so two logins with the same credentials
            // never race.
            if (_inFlight.Contains(steamId64))
            {
                return SteamReloginOutcome.Busy;
            }

            // Skipped attempts do not touch the timestamp, so repeated calls within the spacing do
            // not push the window forward.
            if (!force
                && _lastAttemptUtc.TryGetValue(steamId64, out var last)
                && DateTime.UtcNow - last < MinimumAttemptSpacing)
            {
                return SteamReloginOutcome.Skipped;
            }

            _inFlight.Add(steamId64);
            // The time is stamped at the start, not the end, so a slow login or a long Guard
            // prompt counts towards the three-minute spacing.
            _lastAttemptUtc[steamId64] = DateTime.UtcNow;
            return null;
        }
    }

    private void EndAttempt(string steamId64)
    {
        lock (_gate)
        {
            _inFlight.Remove(steamId64);
        }
    }

    /// <summary>
    /// Whether an outcome is worth showing someone.
    ///
    /// Two outcomes are deliberately silent. <see cref="SteamReloginOutcome.Busy"/> clears
    /// itself when the other attempt finishes. <see cref="SteamReloginOutcome.Skipped"/>
    /// is <i>ours</i> - the spacing in <see cref="MinimumAttemptSpacing"/> declining a repeat
    /// - and must never be confused with Steam saying no. <c>force</c> still overrides
    /// it for a deliberate Login now.
    /// </summary>
    public static bool IsWorthReporting(SteamReloginOutcome outcome) =>
        outcome is not SteamReloginOutcome.NoSavedLogin and not SteamReloginOutcome.Busy
                                                       and not SteamReloginOutcome.Skipped;

    /// <summary>
    /// Whether a normal HTTPS repair failed for a reason a browser can potentially fix.
    /// HTTPS remains the normal path; this only gates opt-in browser fallback.
    /// </summary>
    public static bool WouldBenefitFromBrowserLogin(SteamReloginOutcome outcome) =>
        outcome is SteamReloginOutcome.EmailCodeRequired
            or SteamReloginOutcome.CaptchaRequired
            or SteamReloginOutcome.HeadlessNoCookie
            or SteamReloginOutcome.SessionSaveFailed;

    /// <summary>Short text for the UI line and the tray alert.</summary>
    public static string Describe(SteamReloginOutcome outcome, string accountName) => outcome switch
    {
        SteamReloginOutcome.Success => Loc.Format("L10N_Steam_ReloginSuccess", accountName),
        SteamReloginOutcome.LockedOut => Loc.Format("L10N_Steam_ReloginLockedOut", accountName),
        SteamReloginOutcome.BadCredentials => Loc.Format("L10N_Steam_ReloginBadPassword", accountName),
        SteamReloginOutcome.GuardCodeCancelled => Loc.Format("L10N_Steam_ReloginCancelled", accountName),
        SteamReloginOutcome.EmailCodeRequired => Loc.Format("L10N_Steam_ReloginEmailCode", accountName),
        SteamReloginOutcome.CaptchaRequired => Loc.Format("L10N_Steam_ReloginCaptcha", accountName),
        SteamReloginOutcome.RateLimited => Loc.Format("L10N_Steam_ReloginRateLimited", accountName),
        SteamReloginOutcome.WrongAccount => Loc.Format("L10N_Steam_ReloginWrongAccount", accountName),
        SteamReloginOutcome.NetworkError => Loc.Format("L10N_Steam_ReloginFailed", accountName, "network"),
        SteamReloginOutcome.HeadlessNoCookie => Loc.Format("L10N_Steam_ReloginBrowserRecovery", accountName),
        SteamReloginOutcome.SessionSaveFailed => Loc.Get("L10N_Steam_SessionSaveFailed"),
        SteamReloginOutcome.NoSavedLogin => Loc.Get("L10N_Steam_ReloginNoSavedLogin"),
        _ => Loc.Format("L10N_Steam_ReloginFailed", accountName, outcome.ToString())
    };
}
