using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// Owns each account's link to Steam and its scheduled checks. A check reads the account's
/// personal game-data page with its session cookies, parses it, applies the result to the stored
/// account, saves it and tells the view what changed and what is worth an alert. A session that
/// Steam no longer accepts is renewed from its refresh token, or signed in again with a saved login.
/// </summary>
public sealed class SteamAccountService
{
    private static readonly Regex OwnedGame = new("<appID>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly DatabaseService _db;
    private readonly SteamSessionStore _sessions;
    private readonly SteamAutoReloginService _relogin;
    private readonly SteamCmWebTokenService _tokens;
    private readonly SteamLocalSessionImporter? _importer;
    private readonly string _community;
    private readonly ConcurrentDictionary<string, RankExpiryState> _expiry = new(StringComparer.Ordinal);
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <param name="communityBase">Where the Steam community is reached instead of its public address.</param>
    public SteamAccountService(DatabaseService db, SteamSessionStore sessions, SteamAutoReloginService relogin,
        SteamCmWebTokenService tokens, SteamLocalSessionImporter? importer = null, string? communityBase = null)
    {
        _db = db;
        _sessions = sessions;
        _relogin = relogin;
        _tokens = tokens;
        _importer = importer;
        _community = communityBase ?? "https://steamcommunity.com/";
        Checker = new SteamBackgroundChecker(CheckAsync);
        Checker.CheckCompleted += e => _ = OnCheckCompletedAsync(e.SteamId64, e.Outcome);
    }

    /// <summary>The account after a check (with its outcome) or after a link change (null).</summary>
    public event Action<Account, SteamCheckOutcome?>? StateChanged;

    /// <summary>Raised after a check when the change is worth a notification.</summary>
    public event Action<Account, SteamAlertFlags>? AlertsChanged;

    public event Action<string>? StatusMessage;

    internal SteamBackgroundChecker Checker { get; }

    /// <summary>How long a successful check lasts before the account is checked again.</summary>
    public void SetCheckInterval(TimeSpan interval) => Checker.SetSuccessInterval(interval);

    /// <summary>Stops the scheduled checks at exit; a check already running finishes.</summary>
    public void Stop() => Checker.Stop();

    /// <summary>Signs the account in through the browser and links the session it yields.</summary>
    public async Task<SteamConnectResult> ConnectAsync(Account account, SteamLoginPresenter presenter)
    {
        var login = await presenter(account.SteamId64, CancellationToken.None);
        if (login is null)
            return Result(SteamConnectOutcome.Cancelled, Loc.Get("L10N_Steam_ConnectCancelled"));
        if (!string.Equals(login.SteamId64, account.SteamId64, StringComparison.Ordinal))
            return Result(SteamConnectOutcome.WrongAccount, Loc.Format("L10N_Steam_ReloginWrongAccount", account.Name));

        var session = new SteamSession
        {
            SteamId64 = account.SteamId64,
            AccountName = login.AccountName,
            CapturedUtc = DateTime.UtcNow,
            Cookies = login.Cookies
        };
        _importer?.EnsureRenewable(session);
        if (!_sessions.TrySave(session))
            return Result(SteamConnectOutcome.Failed, Loc.Get("L10N_Steam_SessionSaveFailed"));

        await LinkAsync(account, null);
        return Result(SteamConnectOutcome.Connected, Loc.Format("L10N_Steam_Connected", account.Name));
    }

    /// <summary>A new browser sign-in for an account whose session expired; the refresh token is kept.</summary>
    public Task<SteamConnectResult> ReconnectAsync(Account account, SteamLoginPresenter presenter) => ConnectAsync(account, presenter);

    /// <summary>
    /// Links the account with the session already stored, renewed or signed in again with a saved
    /// login when Steam refuses it. Null when no usable session came of it, so the browser opens.
    /// </summary>
    public async Task<SteamConnectResult?> TryUseExistingSessionAsync(Account account)
    {
        var outcome = await CheckAsync(account.SteamId64, CancellationToken.None);
        if (outcome.Status == SteamCheckStatus.AuthenticationRequired && _relogin.HasSavedLogin(account.SteamId64)
            && await _relogin.TryReloginAsync(account.SteamId64, CancellationToken.None, force: true) == SteamReloginOutcome.Success)
        {
            outcome = await CheckAsync(account.SteamId64, CancellationToken.None);
        }
        if (outcome.Status is not (SteamCheckStatus.Success or SteamCheckStatus.NoRankedData)) return null;

        await LinkAsync(account, outcome);
        return Result(SteamConnectOutcome.Connected, Loc.Format("L10N_Steam_Connected", account.Name));
    }

    /// <summary>Removes the stored session and stops checking the account.</summary>
    public async Task DisconnectAsync(Account account)
    {
        Checker.Untrack(account.SteamId64);
        _expiry.TryRemove(account.SteamId64, out _);
        _sessions.Delete(account.SteamId64);
        account.IsConnected = false;
        account.AuthenticationRequired = false;
        await _db.UpdateAccountSteamDataAsync(account);
        StateChanged?.Invoke(account, null);
        StatusMessage?.Invoke(Loc.Format("L10N_Main_SteamDisconnected", account.Name));
    }

    /// <summary>After a saved login signed the account in again: clear the expired flag and check it now.</summary>
    public async Task OnReLoginSucceededAsync(string steamId64)
    {
        if (await _db.GetAccountBySteamIdAsync(steamId64) is { } account)
            await LinkAsync(account, null);
    }

    /// <summary>
    /// Queues a check of the account now. Only connected accounts are checked unless
    /// <paramref name="force"/> is set. True when a check was queued.
    /// </summary>
    public bool RequestRefresh(Account account, bool force = false)
    {
        if (string.IsNullOrWhiteSpace(account.SteamId64) || (!force && !account.IsConnected)) return false;
        Watch(account.SteamId64);
        return true;
    }

    /// <summary>Queues a check of every connected account now.</summary>
    public void RefreshAllNow(IEnumerable<Account> accounts)
    {
        foreach (var account in accounts)
            RequestRefresh(account);
    }

    private void Watch(string steamId64)
    {
        Checker.Track(steamId64);
        Checker.Start();
    }

    /// <summary>Marks the account connected, applies a check that proved it, saves it and schedules its checks.</summary>
    private async Task LinkAsync(Account account, SteamCheckOutcome? outcome)
    {
        var expiry = _expiry.GetOrAdd(account.SteamId64, _ => new RankExpiryState());
        expiry.AuthRequiredMisses = 0;
        account.IsConnected = true;
        account.AuthenticationRequired = false;
        account.SteamConnectedAt ??= DateTime.UtcNow;
        if (outcome is not null) SteamStateReducer.Apply(account, outcome, expiry);
        await _db.UpdateAccountSteamDataAsync(account);
        Watch(account.SteamId64);
        StateChanged?.Invoke(account, outcome);
    }

    private async Task OnCheckCompletedAsync(string steamId64, SteamCheckOutcome outcome)
    {
        try
        {
            if (await _db.GetAccountBySteamIdAsync(steamId64) is not { } account)
            {
                Checker.Untrack(steamId64);
                return;
            }

            var before = new Account
            {
                CooldownExpirationUtc = account.CooldownExpirationUtc,
                AuthenticationRequired = account.AuthenticationRequired
            };
            SteamStateReducer.Apply(account, outcome, _expiry.GetOrAdd(steamId64, _ => new RankExpiryState()));
            var alerts = SteamBanAlerts.Diff(before, account);
            await _db.UpdateAccountSteamDataAsync(account);
            if (outcome.OwnedGamesCount is > 0)
                await _db.UpdateAccountOwnedGamesAsync(steamId64, account.OwnedGamesCount, account.OwnedGamesFetchedAt);

            StateChanged?.Invoke(account, outcome);
            if (alerts != SteamAlertFlags.None)
                AlertsChanged?.Invoke(account, alerts);

            if (outcome.Status == SteamCheckStatus.AuthenticationRequired && _relogin.HasSavedLogin(steamId64))
            {
                var relogin = await _relogin.TryReloginAsync(steamId64);
                if (SteamAutoReloginService.IsWorthReporting(relogin))
                    StatusMessage?.Invoke(SteamAutoReloginService.Describe(relogin, account.Name));
                if (relogin == SteamReloginOutcome.Success)
                    await OnReLoginSucceededAsync(steamId64);
            }
        }
        catch (Exception ex)
        {
            SteamLog.Check($"Applying the check of {steamId64} failed: {ex.GetType().Name} {ex.Message}");
        }
    }

    /// <summary>
    /// One check: the personal game-data page read with the account's cookies. A refused session is
    /// renewed once from its refresh token before the check reports that a sign-in is needed.
    /// </summary>
    private async Task<SteamCheckOutcome> CheckAsync(string steamId64, CancellationToken ct)
    {
        var session = _importer?.LoadRepaired(steamId64) ?? _sessions.TryLoad(steamId64);
        if (session is null)
            return Outcome(steamId64, SteamCheckStatus.AuthenticationRequired);
        try
        {
            var page = session.Cookies.Count > 0
                ? await GetPageAsync(session, $"profiles/{steamId64}/gcpd/730?tab=matchmaking", ct)
                : null;
            if (page is null && await RenewAsync(session, ct))
                page = await GetPageAsync(session, $"profiles/{steamId64}/gcpd/730?tab=matchmaking", ct);
            if (page is null)
                return Outcome(steamId64, SteamCheckStatus.AuthenticationRequired);

            MatchmakingData data;
            try
            {
                data = SteamPersonalGameDataParser.Parse(page);
            }
            catch (ArgumentException)
            {
                return Outcome(steamId64, SteamCheckStatus.ParseError, Loc.Get("L10N_Steam_UnexpectedPage"));
            }

            var games = await GetPageAsync(session, $"profiles/{steamId64}/games/?tab=all&xml=1", ct);
            return new SteamCheckOutcome
            {
                SteamId64 = steamId64,
                Status = HasMatchmakingData(data) ? SteamCheckStatus.Success : SteamCheckStatus.NoRankedData,
                Data = data,
                OwnedGamesCount = games is null ? null : OwnedGame.Matches(games).Count
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return Outcome(steamId64, SteamCheckStatus.NetworkError, ex.Message);
        }
    }

    /// <summary>
    /// A community page read with the session's cookies, following the community's own redirects.
    /// Null when Steam sends the request to its sign-in page or shows the page signed out.
    /// </summary>
    private async Task<string?> GetPageAsync(SteamSession session, string path, CancellationToken ct)
    {
        var uri = new Uri(_community + path);
        for (var hop = 0; hop < 4; hop++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Add("Cookie", string.Join("; ", session.Cookies.Select(c => c.Name + "=" + c.Value)));
            using var answer = await _http.SendAsync(request, ct);
            if (answer.Headers.Location is { } location)
            {
                uri = new Uri(uri, location);
                if (uri.AbsolutePath.StartsWith("/login", StringComparison.OrdinalIgnoreCase)) return null;
                continue;
            }
            if (answer.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return null;
            answer.EnsureSuccessStatusCode();
            var html = await answer.Content.ReadAsStringAsync(ct);
            // Every community page names the signed-in account in g_steamID, and false when nobody is.
            return html.Contains("g_steamID = false", StringComparison.Ordinal) ? null : html;
        }
        throw new HttpRequestException(Loc.Get("L10N_Steam_UnexpectedPage"));
    }

    /// <summary>Mints a new access token from the session's refresh token and stores it as the sign-in cookie.</summary>
    private async Task<bool> RenewAsync(SteamSession session, CancellationToken ct)
    {
        if (!session.HasRefreshToken) return false;
        var minted = await _tokens.MintAsync(session.RefreshToken, session.SteamId64, ct);
        if (!minted.Ok) return false;
        session.Cookies.RemoveAll(c => c.Name == "steamLoginSecure");
        session.Cookies.Add(new SteamCookie { Name = "steamLoginSecure", Value = session.SteamId64 + "%7C%7C" + minted.AccessToken });
        if (!string.IsNullOrEmpty(minted.RefreshToken)) session.RefreshToken = minted.RefreshToken;
        return _sessions.TrySave(session);
    }

    private static bool HasMatchmakingData(MatchmakingData d) =>
        d.CooldownExpirationUtc is not null || d.PremierRating is not null || d.PremierWins is not null
        || d.WingmanWins is not null || d.WingmanSkillGroup is not null || d.CompetitiveWins is not null
        || d.SkillGroup is not null || d.CompetitiveMaps is { Count: > 0 };

    private static SteamCheckOutcome Outcome(string steamId64, SteamCheckStatus status, string? error = null) =>
        new() { SteamId64 = steamId64, Status = status, Error = error };

    private static SteamConnectResult Result(SteamConnectOutcome outcome, string message) =>
        new() { Outcome = outcome, Message = message };
}
