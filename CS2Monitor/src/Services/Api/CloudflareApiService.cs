/*
 * Wraps an HttpClient that exchanges JSON with a remote accounts-and-bans API whose base address
 * can come from an environment variable. Each call builds its own request and adds a Bearer header
 * from the token last passed to SetJwtToken when one is set. Response bodies are read into the
 * nested DTO classes with case-insensitive property matching. Any failure, whether a blank Steam
 * ID, a non-success status, a timeout, cancellation or an unreadable body, is returned as null (or
 * false from the connection test) rather than thrown, so callers must check every result.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace CS2Monitor.Services.Api
{
    /// <summary>
    /// Service for communicating with the CS2Monitor Cloudflare Worker API
    /// </summary>
    public sealed class CloudflareApiService
    {
        private static readonly string BaseUrl =
            Environment.GetEnvironmentVariable("CS2MONITOR_API_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://cs2monitor-api.example";
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Read afresh when each request is built, so a new token applies to the next call; null or
        /// empty means requests go out without an Authorization header.
        /// </summary>
        private string? _jwtToken;
        /// <summary>
        /// Case-insensitive matching lets camelCase JSON names such as "steamId64" fill the
        /// PascalCase DTO properties; shared across calls.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public CloudflareApiService()
        {
            // Each instance owns its own client; a request running longer than 15 seconds throws
            // inside the call and so surfaces as null or false.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(BaseUrl),
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        /// <summary>
        /// Update the JWT token used for authenticated requests
        /// </summary>
        public void SetJwtToken(string jwtToken)
        {
            // No validation: passing an empty string turns authentication off for later requests.
            _jwtToken = jwtToken;
        }

        /// <summary>
        /// Test the connection to the worker
        /// </summary>
        public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
        {
            // Any status from the root path counts as reachable only when it is 2xx; network
            // errors, timeouts and cancellation all become false.
            try
            {
                using var response = await _httpClient.GetAsync("/", cancellationToken);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Get all accounts
        /// </summary>
        public async Task<AccountsResponse?> GetAccountsAsync(string? ownerUsername = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // The owner name parameter is not sent; the list returned depends on the server
                // and on the token attached below.
                var url = "/api/accounts";
                
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (!string.IsNullOrEmpty(_jwtToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _jwtToken);
                }
                
                using var response = await _httpClient.SendAsync(request, cancellationToken);
                // Error statuses such as 401 or 404 are not distinguished from network failures;
                // all give null.
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                using var jsonStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                // A body of JSON "null" also yields null; a missing "accounts" property leaves the
                // empty-array default in place.
                return await JsonSerializer.DeserializeAsync<AccountsResponse>(jsonStream, JsonOptions, cancellationToken);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Get a single account by Steam ID
        /// </summary>
        public async Task<AccountResponse?> GetAccountAsync(string steamId64, string? ownerUsername = null, CancellationToken cancellationToken = default)
        {
            // A blank ID short-circuits before any network call.
            if (string.IsNullOrWhiteSpace(steamId64))
            {
                return null;
            }

            try
            {
                // The ID is percent-escaped, so characters such as '/' or '?' stay inside one path
                // segment instead of changing the route.
                var url = $"/api/accounts/{Uri.EscapeDataString(steamId64)}";
                
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (!string.IsNullOrEmpty(_jwtToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _jwtToken);
                }
                
                using var response = await _httpClient.SendAsync(request, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                using var jsonStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                return await JsonSerializer.DeserializeAsync<AccountResponse>(jsonStream, JsonOptions, cancellationToken);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Get bans for an account
        /// </summary>
        public async Task<BansResponse?> GetBansAsync(string steamId64, string? ownerUsername = null, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(steamId64))
            {
                return null;
            }

            try
            {
                // Same pattern as GetAccountAsync with the "/bans" suffix; the reply fills
                // BansResponse, whose Bans list stays empty when the server omits it.
                var url = $"/api/accounts/{Uri.EscapeDataString(steamId64)}/bans";
                
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (!string.IsNullOrEmpty(_jwtToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _jwtToken);
                }
                
                using var response = await _httpClient.SendAsync(request, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                using var jsonStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                return await JsonSerializer.DeserializeAsync<BansResponse>(jsonStream, JsonOptions, cancellationToken);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Add a new account
        /// </summary>
        public async Task<ApiResponse<AccountDto>?> AddAccountAsync(
            string steamId64,
            string name,
            string? profileUrl = null,
            string? avatarUrl = null,
            string? createdAt = null,
            string? ownerUsername = null,
            CancellationToken cancellationToken = default)
        {
            // Only the Steam ID is checked locally; a null name is sent as JSON null and left for
            // the server to judge.
            if (string.IsNullOrWhiteSpace(steamId64))
            {
                return null;
            }

            try
            {
                // Serialized with default options, so the property names go out exactly as written
                // here in camelCase; missing optional values are sent as empty strings rather than
                // omitted.
                var data = new
                {
                    steamId64 = steamId64,
                    name = name,
                    profileUrl = profileUrl ?? "",
                    avatarUrl = avatarUrl ?? "",
                    createdAt = createdAt ?? DateTime.UtcNow.ToString("o"),
                    ownerUsername = ownerUsername ?? ""
                };

                // When no creation time is given, the current UTC time is sent in round-trip "o"
                // format, such as a value ending in "Z".
                var json = JsonSerializer.Serialize(data);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                using var request = new HttpRequestMessage(HttpMethod.Post, "/api/accounts") { Content = content };
                // As in the GET methods, the header is set on this request alone, so concurrent
                // calls and a sign-out mid-request cannot leave or clear it on the shared client.
                if (!string.IsNullOrEmpty(_jwtToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _jwtToken);
                }
                
                using var response = await _httpClient.SendAsync(request, cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                // The body is read as a string and parsed synchronously, unlike the stream-based
                // GET methods; a parse error ends in the catch and gives null.
                var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
                return JsonSerializer.Deserialize<ApiResponse<AccountDto>>(responseJson, JsonOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Delete an account
        /// </summary>
        public async Task<ApiResponse<bool>?> DeleteAccountAsync(string steamId64, string? ownerUsername = null, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(steamId64))
            {
                return null;
            }

            try
            {
                // Deletion is a POST to a dedicated "/delete" route carrying the ID in the JSON
                // body, not an HTTP DELETE with the ID in the path.
                var data = new
                {
                    steamId64 = steamId64,
                    ownerUsername = ownerUsername ?? ""
                };

                var json = JsonSerializer.Serialize(data);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                using var request = new HttpRequestMessage(HttpMethod.Post, "/api/accounts/delete") { Content = content };
                if (!string.IsNullOrEmpty(_jwtToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _jwtToken);
                }
                
                // A success status with a body that fails to parse still ends in the catch and
                // returns null.
                using var response = await _httpClient.SendAsync(request, cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
                return JsonSerializer.Deserialize<ApiResponse<bool>>(responseJson, JsonOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Add a ban
        /// </summary>
        public async Task<ApiResponse<BansResponse>?> AddBanAsync(
            string steamId64,
            long accountId,
            DateTime startAt,
            DateTime endAt,
            string notes,
            string? ownerUsername = null,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(steamId64))
            {
                return null;
            }

            try
            {
                // The "O" format's zone part follows each DateTime's Kind: a UTC value ends in
                // "Z", a local one carries its offset, and an unspecified one carries none, so
                // callers control how the server reads the times.
                var data = new
                {
                    steamId64 = steamId64,
                    accountId = accountId,
                    startAt = startAt.ToString("O"),
                    endAt = endAt.ToString("O"),
                    notes = notes,
                    ownerUsername = ownerUsername ?? ""
                };

                var json = JsonSerializer.Serialize(data);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                // The reply is expected as an ApiResponse wrapping a BansResponse, one level
                // deeper than GetBansAsync returns.
                using var request = new HttpRequestMessage(HttpMethod.Post, "/api/accounts/bans") { Content = content };
                if (!string.IsNullOrEmpty(_jwtToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _jwtToken);
                }
                
                using var response = await _httpClient.SendAsync(request, cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
                return JsonSerializer.Deserialize<ApiResponse<BansResponse>>(responseJson, JsonOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Delete a ban
        /// </summary>
        public async Task<ApiResponse<bool>?> DeleteBanAsync(long banId, CancellationToken cancellationToken = default)
        {
            try
            {
                // Unlike the other mutations this uses HTTP DELETE with the numeric ban ID in the
                // path and sends no body and no owner name.
                using var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/accounts/bans/{banId}");
                if (!string.IsNullOrEmpty(_jwtToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _jwtToken);
                }

                using var response = await _httpClient.SendAsync(request, cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
                // A successful delete still needs a parsable ApiResponse body; an empty body fails
                // to parse and yields null.
                return JsonSerializer.Deserialize<ApiResponse<bool>>(responseJson, JsonOptions);
            }
            catch
            {
                return null;
            }
        }

        // DTO Classes
        public sealed class ApiResponse<T>
        {
            /// <summary>
            /// Generic envelope for mutation replies; Success and Error come from the server, and
            /// Data is null or default when the server omits it.
            /// </summary>
            public bool Success { get; set; }
            public T? Data { get; set; }
            public string? Error { get; set; }
        }

        /// <summary>
        /// Reply of the account list call; the Success flag is copied from the body and is not
        /// checked by the service.
        /// </summary>
        public sealed class AccountsResponse
        {
            public bool Success { get; set; }
            public AccountDto[] Accounts { get; set; } = Array.Empty<AccountDto>();
        }

        /// <summary>
        /// Reply of the single account call; Account is null when the body has no account object.
        /// </summary>
        public sealed class AccountResponse
        {
            public bool Success { get; set; }
            public AccountDto? Account { get; set; }
        }

        /// <summary>
        /// Reply of the bans call, also used as the Data payload of AddBanAsync.
        /// </summary>
        public sealed class BansResponse
        {
            public bool Success { get; set; }
            public string? SteamId64 { get; set; }
            public VacBanDto[] Bans { get; set; } = Array.Empty<VacBanDto>();
        }

        /// <summary>
        /// AvatarUrl is nullable while the other strings default to empty, so a missing avatar
        /// shows as null rather than "".
        /// </summary>
        public sealed class AccountDto
        {
            public long Id { get; set; }
            public string SteamId64 { get; set; } = "";
            public string Name { get; set; } = "";
            public string ProfileUrl { get; set; } = "";
            public string? AvatarUrl { get; set; }
            public DateTime CreatedAt { get; set; }
        }

        /// <summary>
        /// Dates are parsed from the ISO 8601 text the server returns; AccountId links the ban to
        /// an AccountDto's Id.
        /// </summary>
        public sealed class VacBanDto
        {
            public long Id { get; set; }
            public long AccountId { get; set; }
            public DateTime StartAt { get; set; }
            public DateTime EndAt { get; set; }
            public string Notes { get; set; } = "";
            public DateTime CreatedAt { get; set; }
        }

        /// <summary>
        /// Holds start and end times as strings instead of DateTime, so the caller chooses their
        /// textual format.
        /// </summary>
        public sealed class BanCreationDto
        {
            public string SteamId64 { get; set; } = "";
            public long AccountId { get; set; }
            public string StartAt { get; set; } = "";
            public string EndAt { get; set; } = "";
            public string Notes { get; set; } = "";
        }
    }
}
