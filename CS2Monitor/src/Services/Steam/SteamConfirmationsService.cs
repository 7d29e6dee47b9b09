using System.Buffers.Binary;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CS2Monitor.Data.Models;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// Lists and answers an account's mobile confirmations as the Steam mobile app does: each request
/// carries the session's community cookies and a key made from the .maFile identity secret, so no
/// phone is needed to confirm trades and market listings.
/// </summary>
public sealed class SteamConfirmationsService
{
    /// <summary>
    /// Redirects are not followed, so a redirect to the sign-in page shows up as a Location header
    /// and maps to SessionUnusable. Cookies are sent by hand in a header, so the handler's cookie
    /// store is off.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };
    private readonly SteamSessionStore _sessions;
    private readonly string _baseUrl;

    public SteamConfirmationsService(SteamSessionStore sessions, string baseUrl = "https://steamcommunity.com")
    {
        _sessions = sessions;
        _baseUrl = baseUrl;
    }

    public async Task<(SteamConfirmationOutcome Outcome, IReadOnlyList<SteamConfirmation> List)> GetListAsync(
        string steamId64, string identitySecret, string deviceId, CancellationToken ct)
    {
        var (outcome, json) = await CallAsync(steamId64, identitySecret, deviceId, "getlist", "list", string.Empty, ct).ConfigureAwait(false);
        if (outcome != SteamConfirmationOutcome.Success) return (outcome, []);
        try
        {
            // A missing conf array reads as an empty list, not as an error.
            var list = JsonSerializer.Deserialize<ListAnswer>(json!)?.Conf ?? [];
            return (outcome, list.Select(c => new SteamConfirmation
            {
                Id = c.Id,
                Key = c.Nonce,
                TypeName = c.TypeName,
                Detail = string.Join(" · ", new[] { c.Headline }.Concat(c.Summary ?? []).Where(s => !string.IsNullOrWhiteSpace(s))),
                Creator = c.CreatorId,
            }).ToList());
        }
        catch (JsonException)
        {
            return (SteamConfirmationOutcome.BadResponse, []);
        }
    }

    /// <summary>Approves (<paramref name="allow"/>) or cancels one confirmation.</summary>
    public async Task<SteamConfirmationOutcome> ActAsync(
        string steamId64, string identitySecret, string deviceId, string id, string key, bool allow, CancellationToken ct)
    {
        var op = allow ? "allow" : "cancel";
        // Id and key go straight into the query string, so they are escaped. The op doubles as the
        // signature tag.
        var extra = $"&op={op}&cid={Uri.EscapeDataString(id)}&ck={Uri.EscapeDataString(key)}";
        return (await CallAsync(steamId64, identitySecret, deviceId, "ajaxop", op, extra, ct).ConfigureAwait(false)).Outcome;
    }

    /// <summary>
    /// The automatic pass of the confirmation poll: lists the account's confirmations and answers
    /// each one that an enabled rule matches, as that rule's Action says. Returns the outcome of
    /// the list, what is still waiting (unmatched, or answered without success) and a log entry per
    /// answer for the confirmation log.
    /// </summary>
    public async Task<(SteamConfirmationOutcome Outcome, IReadOnlyList<SteamConfirmation> Pending, IReadOnlyList<ConfAuditEntry> Answered)> AutoTickAsync(
        string steamId64, string accountName, string identitySecret, string deviceId, IReadOnlyList<AutoApproveRule> rules, CancellationToken ct)
    {
        var (outcome, list) = await GetListAsync(steamId64, identitySecret, deviceId, ct).ConfigureAwait(false);
        var pending = new List<SteamConfirmation>();
        var answered = new List<ConfAuditEntry>();
        foreach (var conf in list)
        {
            // Confirmations that no rule matches are left for the user.
            if (ConfirmationAutoApprove.Match(rules, conf, steamId64) is not { } rule)
            {
                pending.Add(conf);
                continue;
            }
            // Any Action other than the deny action, compared ignoring case, approves.
            var allow = !string.Equals(rule.Action, AutoApproveRule.DenyAction, StringComparison.OrdinalIgnoreCase);
            var result = await ActAsync(steamId64, identitySecret, deviceId, conf.Id, conf.Key, allow, ct).ConfigureAwait(false);
            // A failed answer stays pending and still gets a log entry, with its outcome as
            // Result.
            if (result != SteamConfirmationOutcome.Success) pending.Add(conf);
            answered.Add(new ConfAuditEntry
            {
                AccountSteamId64 = steamId64,
                AccountName = accountName,
                ConfId = conf.Id,
                TypeName = conf.TypeName ?? string.Empty,
                Detail = conf.Detail,
                Action = allow ? AutoApproveRule.AllowAction : AutoApproveRule.DenyAction,
                Auto = true,
                Result = result.ToString(),
                AtUtc = DateTime.UtcNow,
            });
        }
        // If the list call failed, the list is empty, and so are Pending and Answered. Check
        // Outcome before reading an empty Pending as "nothing waiting".
        return (outcome, pending, answered);
    }

    /// <summary>
    /// One signed mobileconf request. Steam answers {"success":true,...}; a refused session shows
    /// as needauth, a redirect to the sign-in page or a 401/403.
    /// </summary>
    private async Task<(SteamConfirmationOutcome Outcome, string? Json)> CallAsync(
        string steamId64, string identitySecret, string deviceId, string endpoint, string tag, string extra, CancellationToken ct)
    {
        // A stored session without cookies counts as no session.
        if (_sessions.TryLoad(steamId64) is not { Cookies.Count: > 0 } session) return (SteamConfirmationOutcome.NoSession, null);
        // Read once, because the same time is both signed into k and sent as t.
        var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string signature;
        try
        {
            // A secret that is not valid Base64 makes Sign throw FormatException, which maps to
            // GuardMissing.
            signature = Sign(identitySecret, time, tag);
        }
        catch (FormatException)
        {
            return (SteamConfirmationOutcome.GuardMissing, null);
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"{_baseUrl}/mobileconf/{endpoint}?p={Uri.EscapeDataString(deviceId)}&a={steamId64}&k={Uri.EscapeDataString(signature)}&t={time}&m=react&tag={tag}{extra}");
            request.Headers.Add("Cookie", string.Join("; ", session.Cookies.Select(c => c.Name + "=" + c.Value)));
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // Checked before the status code. A 302 is not a success code and would otherwise read
            // as NetworkError.
            if (response.Headers.Location is not null || response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return (SteamConfirmationOutcome.SessionUnusable, null);
            if (!response.IsSuccessStatusCode) return (SteamConfirmationOutcome.NetworkError, null);

            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var answer = JsonSerializer.Deserialize<Answer>(json);
            if (answer is null) return (SteamConfirmationOutcome.BadResponse, null);
            // needauth arrives with a 200, so it is checked after the status.
            if (answer.NeedAuth) return (SteamConfirmationOutcome.SessionUnusable, null);
            return (answer.Success ? SteamConfirmationOutcome.Success : SteamConfirmationOutcome.SteamRejected, json);
        }
        catch (JsonException)
        {
            return (SteamConfirmationOutcome.BadResponse, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return (SteamConfirmationOutcome.NetworkError, null);
        }
    }

    /// <summary>Base64 of HMAC-SHA1, keyed with the identity secret, over the 8-byte big-endian time and the tag.</summary>
    private static string Sign(string identitySecret, long time, string tag)
    {
        // E.g. the tag "list" gives 8 + 4 = 12 bytes to hash.
        var data = new byte[8 + Encoding.ASCII.GetByteCount(tag)];
        BinaryPrimitives.WriteInt64BigEndian(data, time);
        Encoding.ASCII.GetBytes(tag, data.AsSpan(8));
        return Convert.ToBase64String(HMACSHA1.HashData(Convert.FromBase64String(identitySecret), data));
    }

    private sealed record Answer(
        [property: JsonPropertyName("success")] bool Success,
        [property: JsonPropertyName("needauth")] bool NeedAuth);

    private sealed record ListAnswer([property: JsonPropertyName("conf")] List<Conf>? Conf);

    private sealed record Conf(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("nonce")] string Nonce,
        [property: JsonPropertyName("type_name")] string? TypeName,
        [property: JsonPropertyName("headline")] string? Headline,
        [property: JsonPropertyName("summary")] List<string>? Summary,
        [property: JsonPropertyName("creator_id")] string? CreatorId);
}
