/*
 * Exchanges a refresh token and SteamID for a web access token by posting them as a form to the
 * Steam web API's GenerateAccessTokenForApp endpoint. The reply becomes a CmAccessTokenResult.
 * Failures come back as Ok=false results with a short error code instead of being thrown. Every
 * instance shares one static HttpClient; an instance holds only the base URL.
 */
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CS2Monitor.Services.Steam;

// Mints a web access token from the CM refresh token via the Steam web API.
public sealed class CmAccessTokenResult
{
    /// <summary>
    /// True only when a non-empty access token was found in the reply; Error is then left null.
    /// </summary>
    public bool Ok { get; init; }
    public string? AccessToken { get; init; }
    /// <summary>
    /// Wrapped replies give the returned refresh token, falling back to the token that was sent;
    /// flat replies leave this null.
    /// </summary>
    public string? RefreshToken { get; init; }
    /// <summary>
    /// Measured from the local clock when the reply is parsed; null when expires_in is absent or is
    /// not an Int32.
    /// </summary>
    public DateTime? ExpiresUtc { get; init; }
    /// <summary>
    /// Holds "no_refresh_token", "http_&lt;status&gt;", "json_parse", "no_token", "timeout", or the
    /// name of an exception type.
    /// </summary>
    public string? Error { get; init; }
}

public sealed class SteamCmWebTokenService
{
    /// <summary>
    /// Redirects are off, so a 3xx reply is returned as a non-success status such as "http_302".
    /// Cookies are off, so the shared handler carries no cookie state between calls.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    {
        // When this timeout elapses, the send throws TaskCanceledException while ct is not
        // cancelled, which the filtered catch reports as "timeout".
        Timeout = TimeSpan.FromSeconds(15)
    };

    private readonly string _baseUrl;

    /// <summary>
    /// The endpoint path is appended to the base URL as is, so a base ending in "/" produces a
    /// double slash.
    /// </summary>
    public SteamCmWebTokenService(string baseUrl = "https://api.steampowered.com") => _baseUrl = baseUrl;

    /// <param name="refreshToken">jwt-ref from SteamKit RefreshToken.</param>
    /// <param name="steamId64">The account the refresh token belongs to; Steam checks it against the token.</param>
    public async Task<CmAccessTokenResult> MintAsync(string? refreshToken, string steamId64, CancellationToken ct = default)
    {
        // A null, empty or whitespace token returns at once, with no network call.
        if (string.IsNullOrWhiteSpace(refreshToken))
            return new CmAccessTokenResult { Ok = false, Error = "no_refresh_token" };

        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post,
                _baseUrl + "/IAuthenticationService/GenerateAccessTokenForApp/v1/");
            request.Headers.Add("User-Agent", "SteamAuth/1.0 (CS2Monitor)");

            // Both values are percent-escaped so that '&', '=' or '+' inside the token cannot
            // break the form fields.
            var body = "refresh_token=" + Uri.EscapeDataString(refreshToken) + "&steamid=" + Uri.EscapeDataString(steamId64);
            request.Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");

            using var resp = await Http.SendAsync(request, ct).ConfigureAwait(false);
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // For example, a 401 reply yields "http_401". The body that was read is discarded.
            if (!resp.IsSuccessStatusCode)
                return new CmAccessTokenResult { Ok = false, Error = "http_" + (int)resp.StatusCode };

            // Accepts both {"response":{...}} and flat {"access_token":...} shapes.
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // If "response" exists but has no usable access_token, control falls through to
                // the flat check on the root.
                if (root.TryGetProperty("response", out var inner))
                {
                    // A non-string access_token makes GetString throw InvalidOperationException,
                    // which the outer catch reports by its type name.
                    var access = inner.TryGetProperty("access_token", out var a) ? a.GetString() : null;
                    var refresh = inner.TryGetProperty("refresh_token", out var r) ? r.GetString() : null;
                    DateTime? expiresUtc = null;
                    // Example: expires_in 86400 gives an expiry one day after parsing.
                    if (inner.TryGetProperty("expires_in", out var exp) && exp.TryGetInt32(out var expSec))
                        expiresUtc = DateTime.UtcNow.AddSeconds(expSec);

                    if (!string.IsNullOrEmpty(access))
                        return new CmAccessTokenResult { Ok = true, AccessToken = access, RefreshToken = refresh ?? refreshToken, ExpiresUtc = expiresUtc };
                }

                // The flat shape yields only the access token; unlike the wrapped shape, it sets
                // no refresh token or expiry.
                var flat = root.TryGetProperty("access_token", out var fa) ? fa.GetString() : null;
                if (!string.IsNullOrEmpty(flat))
                    return new CmAccessTokenResult { Ok = true, AccessToken = flat };

                return new CmAccessTokenResult { Ok = false, Error = "no_token" };
            }
            catch (JsonException)
            {
                return new CmAccessTokenResult { Ok = false, Error = "json_parse" };
            }
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new CmAccessTokenResult { Ok = false, Error = "timeout" };
        }
        catch (Exception ex)
        {
            // Connection and DNS failures arrive here, for example as "HttpRequestException".
            return new CmAccessTokenResult { Ok = false, Error = ex.GetType().Name };
        }
    }
}
