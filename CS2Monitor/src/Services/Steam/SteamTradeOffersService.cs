using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using CS2Monitor.Data.Models;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// Fetches an account's active sent and received trade offers from Steam's IEconService and keeps
/// them as the account's cached <see cref="TradeOfferRow"/>s. The web API wants an access token,
/// which is minted from the stored session's refresh token, so no browser cookies are needed.
/// </summary>
public sealed class SteamTradeOffersService
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly SteamSessionStore _sessions;
    private readonly DatabaseService _db;
    private readonly SteamCmWebTokenService _tokens;
    private readonly string _baseUrl;

    public SteamTradeOffersService(SteamSessionStore sessions, DatabaseService db, SteamCmWebTokenService tokens,
        string baseUrl = "https://api.steampowered.com")
    {
        _sessions = sessions;
        _db = db;
        _tokens = tokens;
        _baseUrl = baseUrl;
    }

    /// <summary>
    /// Replaces the account's cached offers with Steam's current ones, valued by
    /// <paramref name="estimate"/>. Null, with the cache left as it was, when the account has no
    /// refresh token, no access token could be minted or Steam gave no usable answer.
    /// </summary>
    public async Task<List<TradeOfferRow>?> RefreshAsync(string steamId64, string accountName,
        Func<SteamTradeOffer, CancellationToken, Task<(decimal? Give, decimal? Receive)>> estimate, CancellationToken ct)
    {
        // Returning before any database call keeps the cached offers as they were when the
        // session, token or Steam answer is missing.
        var offers = await GetOffersAsync(steamId64, ct).ConfigureAwait(false);
        if (offers is null) return null;

        // One timestamp for the whole batch, so every row of a refresh carries the same
        // FetchedAtUtc.
        var fetchedAt = DateTime.UtcNow;
        var rows = new List<TradeOfferRow>();
        foreach (var offer in offers)
        {
            // Offers are valued one at a time. An exception from the estimate escapes before the
            // replace below, so the old cache stays.
            var (give, receive) = await estimate(offer, ct).ConfigureAwait(false);
            rows.Add(new TradeOfferRow
            {
                AccountSteamId64 = steamId64,
                AccountName = accountName,
                OfferId = offer.OfferId,
                Direction = offer.IsOurOffer ? TradeOfferDirection.Sent : TradeOfferDirection.Received,
                PartnerSteamId64 = offer.PartnerSteamId64,
                State = offer.State,
                Message = offer.Message,
                ItemSummary = Summary(offer.ItemsToGive) + " → " + Summary(offer.ItemsToReceive),
                CreatedUtc = offer.CreatedUtc,
                UpdatedUtc = offer.UpdatedUtc,
                ExpiresUtc = offer.ExpiresUtc,
                FetchedAtUtc = fetchedAt,
                ValueGiveUsd = give,
                ValueReceiveUsd = receive,
                Items = [.. offer.ItemsToGive, .. offer.ItemsToReceive],
            });
        }
        await _db.ReplaceTradeOffersAsync(steamId64, rows).ConfigureAwait(false);
        return rows;
    }

    private async Task<List<SteamTradeOffer>?> GetOffersAsync(string steamId64, CancellationToken ct)
    {
        // Needs a stored session whose HasRefreshToken is true. A missing session and a session
        // without a token both give null.
        if (_sessions.TryLoad(steamId64) is not { HasRefreshToken: true } session) return null;
        var token = await _tokens.MintAsync(session.RefreshToken, steamId64, ct).ConfigureAwait(false);
        if (!token.Ok)
        {
            SteamLog.Auth($"Trade offers of {steamId64}: no access token ({token.Error})");
            return null;
        }

        try
        {
            var json = await _http.GetStringAsync(
                $"{_baseUrl}/IEconService/GetTradeOffers/v1/?access_token={Uri.EscapeDataString(token.AccessToken!)}" +
                "&get_sent_offers=1&get_received_offers=1&get_descriptions=1&active_only=1&language=english", ct).ConfigureAwait(false);
            // A body without a "response" object counts as no usable answer.
            var answer = JsonSerializer.Deserialize<Envelope>(json)?.Response;
            if (answer is null) return null;

            var names = new Dictionary<(string, string), string>();
            // For a duplicate class/instance pair the first description wins. A description
            // without a market hash name maps to an empty name.
            foreach (var d in answer.Descriptions ?? []) names.TryAdd((d.ClassId, d.InstanceId), d.MarketHashName ?? string.Empty);
            // Assets with no matching description are dropped, so they appear neither in the
            // summary nor in Items.
            List<TradeOfferItem> Items(List<SteamInventoryService.Asset>? assets, bool toGive) =>
                (assets ?? []).Where(a => names.ContainsKey((a.ClassId, a.InstanceId)))
                    .Select(a => new TradeOfferItem { MarketHashName = names[(a.ClassId, a.InstanceId)], Amount = Math.Max(1, a.Amount), ToGive = toGive })
                    .ToList();
            // Zero or negative seconds mean Steam set no time, so the value becomes null.
            static DateTime? Utc(long seconds) => seconds > 0 ? DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime : null;

            // Sent offers come first, then received ones. A missing list counts as empty.
            return (answer.Sent ?? []).Concat(answer.Received ?? []).Select(o => new SteamTradeOffer
            {
                OfferId = o.OfferId,
                PartnerSteamId64 = SteamId.ToSteamId64(o.PartnerAccountId),
                IsOurOffer = o.IsOurOffer,
                State = o.State,
                Message = o.Message ?? string.Empty,
                CreatedUtc = Utc(o.TimeCreated),
                UpdatedUtc = Utc(o.TimeUpdated),
                ExpiresUtc = Utc(o.ExpirationTime),
                ItemsToGive = Items(o.ItemsToGive, true),
                ItemsToReceive = Items(o.ItemsToReceive, false),
            }).ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            SteamLog.Check($"Trade offers of {steamId64} could not be read: {ex.GetType().Name}");
            return null;
        }
    }

    /// <summary>"2× Name, Other" for one side; a dash for a side with nothing on it.</summary>
    private static string Summary(List<TradeOfferItem> items) => items.Count == 0
        ? "—"
        : string.Join(", ", items.GroupBy(i => i.MarketHashName).Select(g =>
            g.Sum(i => i.Amount) is var n && n > 1 ? $"{n}× {g.Key}" : g.Key));

    private sealed record Envelope([property: JsonPropertyName("response")] OffersAnswer? Response);

    private sealed record OffersAnswer(
        [property: JsonPropertyName("trade_offers_sent")] List<Offer>? Sent,
        [property: JsonPropertyName("trade_offers_received")] List<Offer>? Received,
        [property: JsonPropertyName("descriptions")] List<SteamInventoryService.Description>? Descriptions);

    private sealed record Offer(
        [property: JsonPropertyName("tradeofferid")] string OfferId,
        [property: JsonPropertyName("accountid_other")] uint PartnerAccountId,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("trade_offer_state")] int State,
        [property: JsonPropertyName("is_our_offer")] bool IsOurOffer,
        [property: JsonPropertyName("time_created")] long TimeCreated,
        [property: JsonPropertyName("time_updated")] long TimeUpdated,
        [property: JsonPropertyName("expiration_time")] long ExpirationTime,
        [property: JsonPropertyName("items_to_give")] List<SteamInventoryService.Asset>? ItemsToGive,
        [property: JsonPropertyName("items_to_receive")] List<SteamInventoryService.Asset>? ItemsToReceive);
}
