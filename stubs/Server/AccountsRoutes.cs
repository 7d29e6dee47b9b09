// Part of the server stand-in (see StandInServer.cs): the accounts API, keeping accounts and bans in
// memory for the life of the process.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CS2Monitor.Server;

/// <summary>
/// The accounts and bans routes that CloudflareApiService calls. Every call needs an
/// <c>Authorization: Bearer</c> header; the token itself is not checked, as no sign-in exists here.
/// </summary>
internal static class AccountsRoutes
{
    private sealed record Account(long Id, string SteamId64, string Name, string ProfileUrl, string? AvatarUrl, DateTime CreatedAt);
    private sealed record Ban(long Id, long AccountId, string SteamId64, DateTime StartAt, DateTime EndAt, string Notes, DateTime CreatedAt);
    private sealed record AccountPost(string SteamId64, string Name, string? ProfileUrl, string? AvatarUrl, string? CreatedAt);
    private sealed record AccountDelete(string SteamId64);
    private sealed record BanPost(string SteamId64, long AccountId, DateTime StartAt, DateTime EndAt, string? Notes);

    public static void Map(WebApplication app)
    {
        var gate = new object();
        var accounts = new Dictionary<string, Account>();
        var bans = new List<Ban>();
        long lastId = 0;

        var api = app.MapGroup("/api/accounts").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString() is { Length: > 7 } auth
            && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? await next(context)
                : Results.Unauthorized());

        Ban[] BansOf(string steamId64) => bans.Where(b => b.SteamId64 == steamId64).ToArray();

        api.MapGet("", () => { lock (gate) return new { success = true, accounts = accounts.Values.ToArray() }; });
        api.MapGet("/{steamId64}", (string steamId64) =>
        {
            lock (gate)
                return accounts.TryGetValue(steamId64, out var account)
                    ? Results.Ok(new { success = true, account })
                    : Results.NotFound(new { success = false });
        });
        api.MapGet("/{steamId64}/bans", (string steamId64) => { lock (gate) return new { success = true, steamId64, bans = BansOf(steamId64) }; });

        // Posting a known account again updates it and keeps its id.
        api.MapPost("", (AccountPost body) =>
        {
            lock (gate)
            {
                var id = accounts.TryGetValue(body.SteamId64, out var known) ? known.Id : ++lastId;
                var createdAt = DateTime.TryParse(body.CreatedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var at) ? at : DateTime.UtcNow;
                var account = new Account(id, body.SteamId64, body.Name, body.ProfileUrl ?? "", body.AvatarUrl, createdAt);
                accounts[body.SteamId64] = account;
                return new { success = true, data = account };
            }
        });
        api.MapPost("/delete", (AccountDelete body) =>
        {
            lock (gate)
            {
                var removed = accounts.Remove(body.SteamId64);
                bans.RemoveAll(b => b.SteamId64 == body.SteamId64);
                return new { success = removed, data = removed };
            }
        });
        api.MapPost("/bans", (BanPost body) =>
        {
            lock (gate)
            {
                bans.Add(new Ban(++lastId, body.AccountId, body.SteamId64, body.StartAt, body.EndAt, body.Notes ?? "", DateTime.UtcNow));
                return new { success = true, data = new { success = true, steamId64 = body.SteamId64, bans = BansOf(body.SteamId64) } };
            }
        });
        api.MapDelete("/bans/{banId:long}", (long banId) =>
        {
            lock (gate)
            {
                var removed = bans.RemoveAll(b => b.Id == banId) > 0;
                return new { success = removed, data = removed };
            }
        });
    }
}
