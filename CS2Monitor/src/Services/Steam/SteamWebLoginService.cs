using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CS2Monitor.Services.Steam;

/// <summary>How a headless sign-in with an account name and password ended.</summary>
public enum SteamWebLoginStatus
{
    Success,
    GuardCodeRequired,
    BadCredentials,
    WrongAccount,
    EmailCodeRequired,
    CaptchaRequired,
    RateLimited,
    NetworkError,
    NoSessionCookie,
    Cancelled
}

/// <summary>The status of a headless sign-in and, on success, the account and its community cookies.</summary>
public sealed class SteamWebLoginResult
{
    public SteamWebLoginStatus Status { get; init; }
    public string? SteamId64 { get; init; }
    public List<SteamCookie>? Cookies { get; init; }
}

/// <summary>A QR sign-in waiting for the Steam mobile app: the link its QR code shows and what polling it needs.</summary>
public sealed class SteamQrChallenge
{
    public string ChallengeUrl { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string RequestId { get; init; } = string.Empty;
    public TimeSpan Interval { get; init; }
}

/// <summary>
/// Signs in to Steam over HTTPS the way Steam's own web sign-in does, with no browser: the password
/// is encrypted with the account's RSA key, a Steam Guard code is sent when Steam asks for one, and
/// the resulting refresh token is exchanged for the community cookies that checks use. Steam's
/// answers are mapped to <see cref="SteamWebLoginStatus"/>; nothing is ever thrown.
/// </summary>
public sealed class SteamWebLoginService
{
    // Steam's result codes, sent in the X-eresult header of the authentication API.
    private const int EResultOk = 1;
    private const int EResultInvalidPassword = 5;
    private const int EResultAccountNotFound = 18;
    private const int EResultInvalidLoginAuthCode = 65;
    private const int EResultRateLimitExceeded = 84;
    private const int EResultTwoFactorCodeMismatch = 88;

    // Steam Guard kinds in allowed_confirmations.
    private const int GuardNone = 1;
    private const int GuardEmailCode = 2;
    private const int GuardDeviceCode = 3;

    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };
    private readonly string _api;
    private readonly string _login;

    /// <param name="baseAddress">Where both of Steam's sign-in hosts are reached instead of their public addresses.</param>
    public SteamWebLoginService(string? baseAddress = null)
    {
        _api = baseAddress ?? "https://api.steampowered.com/";
        _login = baseAddress ?? "https://login.steampowered.com/";
        _http.DefaultRequestHeaders.Add("User-Agent", "SteamAuth/1.0 (CS2Monitor)");
    }

    public async Task<SteamWebLoginResult> LoginAsync(string accountName, string password, string? guardCode, CancellationToken ct)
    {
        try
        {
            var key = await CallAsync(HttpMethod.Get, "IAuthenticationService/GetPasswordRSAPublicKey/v1/?account_name=" + Uri.EscapeDataString(accountName), null, ct);
            if (key.Status is { } keyFailed) return Fail(keyFailed);

            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromHexString(Text(key.Body, "publickey_mod")),
                Exponent = Convert.FromHexString(Text(key.Body, "publickey_exp"))
            });
            var encrypted = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(password), RSAEncryptionPadding.Pkcs1));

            var begin = await CallAsync(HttpMethod.Post, "IAuthenticationService/BeginAuthSessionViaCredentials/v1/", new()
            {
                ["account_name"] = accountName,
                ["encrypted_password"] = encrypted,
                ["encryption_timestamp"] = Text(key.Body, "timestamp"),
                ["remember_login"] = "true",
                ["persistence"] = "1",
                ["website_id"] = "Community",
                ["device_friendly_name"] = "CS2Monitor"
            }, ct);
            if (begin.Status is { } beginFailed) return Fail(beginFailed);

            var clientId = Text(begin.Body, "client_id");
            var steamId = Text(begin.Body, "steamid");
            var guards = begin.Body.TryGetProperty("allowed_confirmations", out var allowed)
                ? allowed.EnumerateArray().Select(c => c.GetProperty("confirmation_type").GetInt32()).ToList()
                : [];
            if (!guards.Contains(GuardNone))
            {
                // Only the authenticator's code can be typed in here; an email code or an approval
                // in another app needs someone at a browser.
                if (!guards.Contains(GuardDeviceCode))
                    return Fail(SteamWebLoginStatus.EmailCodeRequired);
                if (string.IsNullOrWhiteSpace(guardCode))
                    return Fail(SteamWebLoginStatus.GuardCodeRequired);
                var code = await CallAsync(HttpMethod.Post, "IAuthenticationService/UpdateAuthSessionWithSteamGuardCode/v1/", new()
                {
                    ["client_id"] = clientId,
                    ["steamid"] = steamId,
                    ["code"] = guardCode.Trim(),
                    ["code_type"] = GuardDeviceCode.ToString(System.Globalization.CultureInfo.InvariantCulture)
                }, ct);
                if (code.Status is { } codeFailed) return Fail(codeFailed);
            }

            var refreshToken = await PollRefreshTokenAsync(clientId, Text(begin.Body, "request_id"),
                begin.Body.TryGetProperty("interval", out var interval) ? interval.GetDouble() : 5, ct);
            if (refreshToken is null) return Fail(SteamWebLoginStatus.NoSessionCookie);

            var cookies = await FinalizeAsync(refreshToken, ct);
            return cookies.Any(c => c.Name == "steamLoginSecure")
                ? new SteamWebLoginResult { Status = SteamWebLoginStatus.Success, SteamId64 = steamId, Cookies = cookies }
                : Fail(SteamWebLoginStatus.NoSessionCookie);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Fail(SteamWebLoginStatus.Cancelled);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException
                                       or FormatException or KeyNotFoundException or InvalidOperationException or CryptographicException)
        {
            SteamLog.Auth($"Web sign-in failed: {ex.GetType().Name} {ex.Message}");
            return Fail(SteamWebLoginStatus.NetworkError);
        }
    }

    /// <summary>
    /// Starts a QR sign-in as the Steam client, so the refresh token it yields can open CM
    /// sessions and sign the local client in. Null when Steam could not be reached or refused.
    /// </summary>
    public async Task<SteamQrChallenge?> BeginQrLoginAsync(CancellationToken ct)
    {
        try
        {
            var begin = await CallAsync(HttpMethod.Post, "IAuthenticationService/BeginAuthSessionViaQR/v1/", new()
            {
                ["device_friendly_name"] = "CS2Monitor",
                ["platform_type"] = "1"
            }, ct);
            return begin.Status is not null ? null : new SteamQrChallenge
            {
                ChallengeUrl = Text(begin.Body, "challenge_url"),
                ClientId = Text(begin.Body, "client_id"),
                RequestId = Text(begin.Body, "request_id"),
                Interval = TimeSpan.FromSeconds(begin.Body.TryGetProperty("interval", out var interval) ? interval.GetDouble() : 5)
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException
                                       or OperationCanceledException && !ct.IsCancellationRequested)
        {
            SteamLog.Auth($"QR sign-in could not start: {ex.GetType().Name} {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// One poll of a QR sign-in: null while the code is not yet approved (a renewed code replaces
    /// the challenge's link), the refresh token and account name once it is, or an error.
    /// </summary>
    public async Task<SteamQrLoginResult?> PollQrLoginAsync(SteamQrChallenge challenge, CancellationToken ct)
    {
        try
        {
            var poll = await CallAsync(HttpMethod.Post, "IAuthenticationService/PollAuthSessionStatus/v1/", new()
            {
                ["client_id"] = challenge.ClientId,
                ["request_id"] = challenge.RequestId
            }, ct);
            if (poll.Status is { } failed) return new SteamQrLoginResult { Error = failed.ToString() };
            if (poll.Body.TryGetProperty("new_challenge_url", out var url) && url.GetString() is { Length: > 0 } renewed)
            {
                challenge.ChallengeUrl = renewed;
                challenge.ClientId = Text(poll.Body, "new_client_id");
            }
            return poll.Body.TryGetProperty("refresh_token", out var token) && token.GetString() is { Length: > 0 } refresh
                ? new SteamQrLoginResult { RefreshToken = refresh, AccountName = Text(poll.Body, "account_name") }
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException
                                       or OperationCanceledException && !ct.IsCancellationRequested)
        {
            return new SteamQrLoginResult { Error = SteamWebLoginStatus.NetworkError.ToString() };
        }
    }

    /// <summary>
    /// Asks until Steam hands out the refresh token; a session that still has none after a few
    /// rounds was not approved.
    /// </summary>
    private async Task<string?> PollRefreshTokenAsync(string clientId, string requestId, double intervalSeconds, CancellationToken ct)
    {
        for (var round = 0; round < 3; round++)
        {
            if (round > 0) await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), ct);
            var poll = await CallAsync(HttpMethod.Post, "IAuthenticationService/PollAuthSessionStatus/v1/", new()
            {
                ["client_id"] = clientId,
                ["request_id"] = requestId
            }, ct);
            if (poll.Status is not null) return null;
            if (poll.Body.TryGetProperty("refresh_token", out var token) && token.GetString() is { Length: > 0 } refresh)
                return refresh;
        }
        return null;
    }

    /// <summary>
    /// Trades the refresh token for the sign-in cookies: Steam answers with one transfer per site,
    /// and each transfer's answer sets that site's cookies. The community's cookies come first.
    /// </summary>
    private async Task<List<SteamCookie>> FinalizeAsync(string refreshToken, CancellationToken ct)
    {
        var sessionId = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        using var finalize = await _http.PostAsync(_login + "jwt/finalizelogin", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["nonce"] = refreshToken,
            ["sessionid"] = sessionId,
            ["redir"] = "https://steamcommunity.com/login/home/?goto="
        }), ct);
        using var doc = JsonDocument.Parse(await finalize.Content.ReadAsStringAsync(ct));
        var cookies = new List<SteamCookie> { new() { Name = "sessionid", Value = sessionId } };
        if (!doc.RootElement.TryGetProperty("transfer_info", out var transfers)) return cookies;

        var steamId = doc.RootElement.TryGetProperty("steamID", out var id) ? id.GetString() ?? string.Empty : string.Empty;
        foreach (var transfer in transfers.EnumerateArray().OrderBy(t => t.GetProperty("url").GetString()!.Contains("steamcommunity.com") ? 0 : 1))
        {
            var form = transfer.GetProperty("params").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ToString());
            form["steamID"] = steamId;
            using var answer = await _http.PostAsync(transfer.GetProperty("url").GetString(), new FormUrlEncodedContent(form), ct);
            if (!answer.Headers.TryGetValues("Set-Cookie", out var setCookies)) continue;
            foreach (var header in setCookies)
            {
                var pair = header.Split(';', 2)[0].Split('=', 2);
                if (pair.Length == 2 && pair[1].Length > 0 && !cookies.Any(c => c.Name == pair[0].Trim()))
                    cookies.Add(new SteamCookie { Name = pair[0].Trim(), Value = pair[1].Trim() });
            }
        }
        return cookies;
    }

    /// <summary>
    /// One call to the authentication API: its "response" object, or the status its result code
    /// or HTTP status means.
    /// </summary>
    private async Task<(JsonElement Body, SteamWebLoginStatus? Status)> CallAsync(
        HttpMethod method, string path, Dictionary<string, string>? form, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, _api + path);
        if (form is not null) request.Content = new FormUrlEncodedContent(form);
        using var answer = await _http.SendAsync(request, ct);
        if (answer.StatusCode == HttpStatusCode.TooManyRequests) return (default, SteamWebLoginStatus.RateLimited);
        var eresult = answer.Headers.TryGetValues("X-eresult", out var values) && int.TryParse(values.First(), out var e) ? e : EResultOk;
        SteamWebLoginStatus? status = eresult switch
        {
            EResultOk => answer.IsSuccessStatusCode ? null : SteamWebLoginStatus.NetworkError,
            EResultInvalidPassword or EResultAccountNotFound => SteamWebLoginStatus.BadCredentials,
            EResultInvalidLoginAuthCode or EResultTwoFactorCodeMismatch => SteamWebLoginStatus.GuardCodeRequired,
            EResultRateLimitExceeded => SteamWebLoginStatus.RateLimited,
            _ => SteamWebLoginStatus.NetworkError
        };
        if (status is not null) return (default, status);
        using var doc = JsonDocument.Parse(await answer.Content.ReadAsStringAsync(ct));
        return (doc.RootElement.GetProperty("response").Clone(), null);
    }

    private static string Text(JsonElement body, string name) => body.GetProperty(name).ToString();

    private static SteamWebLoginResult Fail(SteamWebLoginStatus status) => new() { Status = status };
}
