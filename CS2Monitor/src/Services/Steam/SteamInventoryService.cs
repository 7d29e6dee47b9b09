using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CS2Monitor.Services.Steam;

public enum SteamInventoryOutcome
{
    Success,
    NoSession,
    PrivateInventory,
    RateLimited,
    BadResponse,
    NetworkError
}

/// <summary>
/// Reads an account's CS2 inventory (app 730, context 2) from the Steam Community inventory
/// endpoint, page by page, and joins each asset to its description. It never throws: a cancelled
/// or failed read comes back as an outcome, since the inventory page ignores stale answers itself.
/// </summary>
public sealed class SteamInventoryService
{
    /// <summary>
    /// The largest page requested. Later pages ask only for what maxCount still allows; e.g.
    /// maxCount 2500 asks for 2000, then 500.
    /// </summary>
    private const int PageSize = 2000;
    private const string IconBase = "https://community.cloudflare.steamstatic.com/economy/image/";

    private readonly HttpClient _http = new(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(20) };
    private readonly SteamSessionStore _sessions;
    private readonly string _baseUrl;

    public SteamInventoryService(SteamSessionStore sessions, string baseUrl = "https://steamcommunity.com")
    {
        _sessions = sessions;
        _baseUrl = baseUrl;
    }

    public async Task<(SteamInventoryOutcome Outcome, IReadOnlyList<InventoryItem> Items)> GetInventoryAsync(
        string steamId64, int maxCount, CancellationToken ct)
    {
        // Any stored session passes, even one without cookies. That request then goes without a
        // Cookie header, and a private inventory answers 403.
        if (_sessions.TryLoad(steamId64) is not { } session) return (SteamInventoryOutcome.NoSession, []);

        var items = new List<InventoryItem>();
        string? startAssetId = null;
        try
        {
            // A maxCount of 0 or less makes no request and returns Success with no items.
            while (items.Count < maxCount)
            {
                var url = $"{_baseUrl}/inventory/{Uri.EscapeDataString(steamId64)}/730/2?l=english&count={Math.Min(PageSize, maxCount - items.Count)}"
                          + (startAssetId is null ? string.Empty : "&start_assetid=" + startAssetId);
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // The owner's cookies also open an inventory that is private to others.
                if (session.Cookies.Count > 0)
                    request.Headers.Add("Cookie", string.Join("; ", session.Cookies.Select(c => c.Name + "=" + c.Value)));
                using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                // Steam answers 403 for a private inventory and 429 once it limits this address.
                if (response.StatusCode == HttpStatusCode.Forbidden) return (SteamInventoryOutcome.PrivateInventory, []);
                if (response.StatusCode == HttpStatusCode.TooManyRequests) return (SteamInventoryOutcome.RateLimited, []);
                if (!response.IsSuccessStatusCode) return (SteamInventoryOutcome.NetworkError, []);

                var page = JsonSerializer.Deserialize<InventoryPage>(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                if (page is not { Success: 1 }) return (SteamInventoryOutcome.BadResponse, []);

                // Rebuilt for each page, so an asset only joins descriptions sent on its own page.
                // The first duplicate (classid, instanceid) wins.
                var descriptions = new Dictionary<(string, string), Description>();
                foreach (var d in page.Descriptions ?? []) descriptions.TryAdd((d.ClassId, d.InstanceId), d);
                foreach (var asset in page.Assets ?? [])
                {
                    // Assets without a description are skipped, so Items can hold fewer entries
                    // than the assets returned.
                    if (!descriptions.TryGetValue((asset.ClassId, asset.InstanceId), out var d)) continue;
                    var icon = string.IsNullOrEmpty(d.IconUrlLarge) ? d.IconUrl : d.IconUrlLarge;
                    items.Add(new InventoryItem
                    {
                        AssetId = ulong.TryParse(asset.AssetId, out var id) ? id : 0,
                        MarketHashName = d.MarketHashName ?? string.Empty,
                        DisplayName = d.Name ?? d.MarketHashName ?? string.Empty,
                        Type = d.Type ?? string.Empty,
                        IconUrlLarge = string.IsNullOrEmpty(icon) ? string.Empty : IconBase + icon,
                        MarketUrl = d.Marketable == 1 && !string.IsNullOrEmpty(d.MarketHashName)
                            ? "https://steamcommunity.com/market/listings/730/" + Uri.EscapeDataString(d.MarketHashName)
                            : string.Empty,
                        Amount = Math.Max(1, asset.Amount),
                    });
                }

                // Stops when Steam reports no more items or sends no cursor. Otherwise
                // last_assetid becomes the start of the next page.
                if (page.MoreItems != 1 || string.IsNullOrEmpty(page.LastAssetId)) break;
                startAssetId = page.LastAssetId;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return (SteamInventoryOutcome.NetworkError, []);
        }
        catch (JsonException)
        {
            return (SteamInventoryOutcome.BadResponse, []);
        }
        return (SteamInventoryOutcome.Success, items);
    }

    private sealed record InventoryPage(
        [property: JsonPropertyName("success")] int Success,
        [property: JsonPropertyName("assets")] List<Asset>? Assets,
        [property: JsonPropertyName("descriptions")] List<Description>? Descriptions,
        [property: JsonPropertyName("more_items")] int MoreItems,
        [property: JsonPropertyName("last_assetid")] string? LastAssetId);

    /// <summary>An asset and a description of Steam's economy JSON, as the inventory and the trade offer API both send them.</summary>
    internal sealed record Asset(
        [property: JsonPropertyName("assetid")] string AssetId,
        [property: JsonPropertyName("classid")] string ClassId,
        [property: JsonPropertyName("instanceid")] string InstanceId,
        [property: JsonPropertyName("amount"), JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] int Amount);

    internal sealed record Description(
        [property: JsonPropertyName("classid")] string ClassId,
        [property: JsonPropertyName("instanceid")] string InstanceId,
        [property: JsonPropertyName("market_hash_name")] string? MarketHashName,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("type")] string? Type,
        [property: JsonPropertyName("icon_url")] string? IconUrl,
        [property: JsonPropertyName("icon_url_large")] string? IconUrlLarge,
        [property: JsonPropertyName("marketable")] int Marketable);
}
