using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// USD unit prices of CS2 items from the Steam Community Market. Answers are kept on disk for some
/// hours, because the market's price endpoint allows only a few requests a minute and an inventory
/// holds hundreds of names.
/// </summary>
public sealed class SteamMarketPriceService
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(6);
    private static readonly TimeSpan RequestGap = TimeSpan.FromSeconds(3);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string _baseUrl;
    private readonly string _cachePath;
    private readonly ConcurrentDictionary<string, CachedPrice> _cache;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTime _lastRequestUtc = DateTime.MinValue;

    private sealed record CachedPrice(decimal Usd, DateTime FetchedUtc);

    public SteamMarketPriceService(string? cachePath = null, string baseUrl = "https://steamcommunity.com")
    {
        _baseUrl = baseUrl;
        _cachePath = cachePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CS2Monitor", "market-prices.json");
        try
        {
            _cache = new(JsonSerializer.Deserialize<Dictionary<string, CachedPrice>>(File.ReadAllText(_cachePath))!, StringComparer.Ordinal);
        }
        catch
        {
            // A missing or damaged cache only costs fresh requests.
            _cache = new(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Null when the market has no price or cannot be reached. Cancellation throws
    /// <see cref="OperationCanceledException"/>, also while waiting for the request gap.
    /// </summary>
    public async Task<decimal?> GetPriceAsync(string marketHashName, CancellationToken ct)
    {
        if (_cache.TryGetValue(marketHashName, out var cached) && DateTime.UtcNow - cached.FetchedUtc < MaxAge)
            return cached.Usd;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var wait = _lastRequestUtc + RequestGap - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, ct).ConfigureAwait(false);
            _lastRequestUtc = DateTime.UtcNow;

            string json;
            try
            {
                json = await _http.GetStringAsync(
                    $"{_baseUrl}/market/priceoverview/?appid=730&currency=1&market_hash_name={Uri.EscapeDataString(marketHashName)}",
                    ct).ConfigureAwait(false);
            }
            catch (HttpRequestException) { return null; }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return null; }

            var price = ParseUsd(json);
            if (price is decimal usd) _cache[marketHashName] = new CachedPrice(usd, DateTime.UtcNow);
            return price;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Writes the cache beside the app's other local data; a failed write is skipped.</summary>
    public void SaveCache()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            File.WriteAllText(_cachePath, JsonSerializer.Serialize(new Dictionary<string, CachedPrice>(_cache)));
        }
        catch { }
    }

    /// <summary>Reads "$1,234.56" from lowest_price, or from median_price when there is no listing.</summary>
    private static decimal? ParseUsd(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("success", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
            foreach (var name in new[] { "lowest_price", "median_price" })
            {
                var digits = new string((root.TryGetProperty(name, out var p) ? p.GetString() ?? "" : "")
                    .Where(c => char.IsAsciiDigit(c) || c == '.').ToArray());
                if (decimal.TryParse(digits, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var usd))
                    return usd;
            }
        }
        catch (JsonException) { }
        return null;
    }
}
