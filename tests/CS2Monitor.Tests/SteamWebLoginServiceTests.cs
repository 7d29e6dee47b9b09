using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CS2Monitor.Services.Steam;
using Microsoft.AspNetCore.Http;

namespace CS2Monitor.Tests;

/// <summary>
/// The headless sign-in against a loopback stand-in for Steam's sign-in hosts: the password must
/// arrive encrypted with the key the host handed out, and each of Steam's answers maps to a status.
/// </summary>
public sealed class SteamWebLoginServiceTests : IAsyncLifetime
{
    private const string SteamId = "76561198000000002";
    /// <summary>
    /// The key endpoint hands out this key's public part. Decrypting with it shows the password
    /// arrived encrypted under that key.
    /// </summary>
    private readonly RSA _key = RSA.Create(2048);
    private SteamLoopback _steam = null!;
    private bool _qrApproved;

    public async Task InitializeAsync() => _steam = await SteamLoopback.StartAsync();

    public async Task DisposeAsync()
    {
        await _steam.DisposeAsync();
        _key.Dispose();
    }

    /// <summary>Steam's side of the sign-in, with the answers a scenario changes.</summary>
    private void Serve(int[] guards, int beginResult = 1, bool setsCookie = true, bool rateLimited = false)
    {
        _steam.Handler = async context =>
        {
            var path = context.Request.Path.Value!;
            var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
            // The form is read first. Then, when rate limiting is on, every path answers 429.
            if (rateLimited) { context.Response.StatusCode = 429; return; }
            if (path.Contains("GetPasswordRSAPublicKey"))
            {
                var p = _key.ExportParameters(false);
                await Json(context, new { response = new { publickey_mod = Convert.ToHexString(p.Modulus!), publickey_exp = Convert.ToHexString(p.Exponent!), timestamp = "42" } });
            }
            else if (path.Contains("BeginAuthSessionViaCredentials"))
            {
                // Only PKCS#1 v1.5 padding decrypts here. A wrong password answers 5, which the
                // service reports as BadCredentials.
                var password = Encoding.UTF8.GetString(_key.Decrypt(Convert.FromBase64String(form!["encrypted_password"]!), RSAEncryptionPadding.Pkcs1));
                context.Response.Headers["X-eresult"] = password == "hunter2" ? beginResult.ToString() : "5";
                // Per the tests, confirmation type 1 needs nothing more, 2 gives
                // EmailCodeRequired, and 3 and 4 give GuardCodeRequired.
                await Json(context, new { response = new { client_id = "9", request_id = "cmVx", interval = 0, steamid = SteamId, allowed_confirmations = guards.Select(g => new { confirmation_type = g }) } });
            }
            else if (path.Contains("UpdateAuthSessionWithSteamGuardCode"))
            {
                // Only "K7Q2F" answers 1. Any other code answers 65, and the code is asked for
                // again.
                context.Response.Headers["X-eresult"] = form!["code"] == "K7Q2F" ? "1" : "65";
                await Json(context, new { response = new { } });
            }
            else if (path.Contains("BeginAuthSessionViaQR"))
            {
                await Json(context, new { response = new { client_id = "7", challenge_url = "https://s.team/q/1/7", request_id = "cmVx", interval = 5 } });
            }
            else if (path.Contains("PollAuthSessionStatus"))
            {
                // The QR client "7" gets an empty answer until approved, while the credentials
                // client "9" gets tokens at once.
                await Json(context, form!["client_id"] == "7" && !_qrApproved
                    ? new { response = new { } }
                    : (object)new { response = new { refresh_token = "refresh", account_name = "player" } });
            }
            else if (path.EndsWith("/jwt/finalizelogin"))
            {
                // transfer_info sends the service back to the loopback settoken, which is where
                // the cookie is set.
                await Json(context, new { steamID = SteamId, transfer_info = new[] { new { url = _steam.Url + "login/settoken", @params = new { nonce = "n", auth = "a" } } } });
            }
            else if (path.EndsWith("/login/settoken") && setsCookie)
            {
                // steamLoginSecure is the only cookie the server sets.
                context.Response.Headers.Append("Set-Cookie", $"steamLoginSecure={SteamId}%7C%7Cjwt; Path=/; Secure; HttpOnly");
            }
        };
    }

    private static Task Json(HttpContext context, object body)
    {
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(JsonSerializer.Serialize(body));
    }

    /// <summary>
    /// A new service for each call, so nothing carries over between attempts.
    /// </summary>
    private Task<SteamWebLoginResult> LoginAsync(string password = "hunter2", string? code = null, CancellationToken ct = default) =>
        new SteamWebLoginService(_steam.Url).LoginAsync("player", password, code, ct);

    [Fact]
    public async Task A_login_without_steam_guard_returns_the_community_cookies()
    {
        Serve([1]);
        var result = await LoginAsync();
        Assert.Equal(SteamWebLoginStatus.Success, result.Status);
        Assert.Equal(SteamId, result.SteamId64);
        Assert.Equal(SteamId + "%7C%7Cjwt", result.Cookies!.Single(c => c.Name == "steamLoginSecure").Value);
        // sessionid is present although the server never sends it.
        Assert.Contains(result.Cookies!, c => c.Name == "sessionid");
    }

    [Fact]
    public async Task The_authenticator_code_is_asked_for_and_checked()
    {
        Serve([3, 4]);
        // Without a code, and with a wrong one, the code is asked for.
        Assert.Equal(SteamWebLoginStatus.GuardCodeRequired, (await LoginAsync()).Status);
        Assert.Equal(SteamWebLoginStatus.GuardCodeRequired, (await LoginAsync(code: "AAAAA")).Status);
        Assert.Equal(SteamWebLoginStatus.Success, (await LoginAsync(code: "K7Q2F")).Status);
    }

    [Fact]
    public async Task Steams_refusals_map_to_their_statuses()
    {
        Serve([2]);
        Assert.Equal(SteamWebLoginStatus.EmailCodeRequired, (await LoginAsync()).Status);
        Assert.Equal(SteamWebLoginStatus.BadCredentials, (await LoginAsync(password: "wrong")).Status);

        // Serve replaces the handler. Result 84 maps to RateLimited, and so does HTTP 429.
        Serve([1], beginResult: 84);
        Assert.Equal(SteamWebLoginStatus.RateLimited, (await LoginAsync()).Status);
        Serve([1], rateLimited: true);
        Assert.Equal(SteamWebLoginStatus.RateLimited, (await LoginAsync()).Status);

        Serve([1], setsCookie: false);
        Assert.Equal(SteamWebLoginStatus.NoSessionCookie, (await LoginAsync()).Status);

        // An already-cancelled token gives the Cancelled status, not an exception.
        Assert.Equal(SteamWebLoginStatus.Cancelled, (await LoginAsync(ct: new CancellationToken(true))).Status);
        var unreachable = new SteamWebLoginService(ServerStandIn.UnreachableUrl() + "/");
        Assert.Equal(SteamWebLoginStatus.NetworkError, (await unreachable.LoginAsync("player", "hunter2", null, default)).Status);
    }

    [Fact]
    public async Task A_qr_sign_in_waits_for_the_app_then_yields_the_refresh_token()
    {
        Serve([1]);
        var service = new SteamWebLoginService(_steam.Url);
        var challenge = (await service.BeginQrLoginAsync(default))!;
        Assert.Equal("https://s.team/q/1/7", challenge.ChallengeUrl);

        // Unapproved polls return null; once approved, the refresh token and account name come
        // back.
        Assert.Null(await service.PollQrLoginAsync(challenge, default));
        _qrApproved = true;
        var result = (await service.PollQrLoginAsync(challenge, default))!;
        Assert.Equal(("refresh", "player"), (result.RefreshToken, result.AccountName));
    }
}
