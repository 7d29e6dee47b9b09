using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// The parts of a Steam Desktop Authenticator .maFile that the app uses: the shared secret makes the
/// sign-in codes, the identity secret and device id sign mobile confirmations.
/// </summary>
public sealed class SteamGuardMaFile
{
    [JsonPropertyName("account_name")] public string? AccountName { get; set; }
    [JsonPropertyName("shared_secret")] public string SharedSecret { get; set; } = string.Empty;
    [JsonPropertyName("identity_secret")] public string? IdentitySecret { get; set; }
    [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
}

/// <summary>
/// Keeps each account's imported .maFile in memory and makes its current 5-character Steam Guard
/// code, as the mobile authenticator does: HMAC-SHA1 of the 30-second time step, written in
/// Steam's own code alphabet.
/// </summary>
public sealed class SteamGuardService
{
    private const string CodeAlphabet = "23456789BCDFGHJKMNPQRTVWXY";
    private const int StepSeconds = 30;

    private readonly ConcurrentDictionary<string, SteamGuardMaFile> _byAccount = new(StringComparer.Ordinal);

    /// <summary>Null when the text is not JSON or carries no usable shared secret, so nothing is stored.</summary>
    public static SteamGuardMaFile? ParseMaFile(string json)
    {
        try
        {
            var file = JsonSerializer.Deserialize<SteamGuardMaFile>(json);
            return file != null && Convert.FromBase64String(file.SharedSecret).Length > 0 ? file : null;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Protects the raw .maFile for the current Windows user before it goes into the database,
    /// in the same prefixed form LicenseService uses for its files.
    /// </summary>
    public static string Encrypt(string json) => ProtectedFile.Protect(json);

    /// <summary>Seconds until the code changes: 30 at the start of a step, 1 in its last second.</summary>
    public static int SecondsRemaining(DateTimeOffset? now = null)
        => StepSeconds - (int)((now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds() % StepSeconds);

    public void Cache(string steamId64, SteamGuardMaFile maFile) => _byAccount[steamId64] = maFile;

    /// <summary>
    /// Loads the stored data of an account. Data that is missing or can no longer be read drops the
    /// cached entry, so no code is shown for a guard the database does not hold.
    /// </summary>
    public void CacheFromEncrypted(string steamId64, string? encrypted)
    {
        SteamGuardMaFile? parsed = null;
        try
        {
            // Text without the prefix is plain JSON, as LicenseService also accepts it.
            if (!string.IsNullOrEmpty(encrypted))
                parsed = ParseMaFile(ProtectedFile.Unprotect(encrypted));
        }
        catch { }
        if (parsed is null) Clear(steamId64);
        else Cache(steamId64, parsed);
    }

    public SteamGuardMaFile? Get(string steamId64) => _byAccount.TryGetValue(steamId64, out var file) ? file : null;

    public void Clear(string steamId64) => _byAccount.TryRemove(steamId64, out _);

    /// <summary>Empty when the account has no guard imported.</summary>
    public string CurrentCode(string steamId64, DateTimeOffset? now = null)
    {
        if (Get(steamId64) is not { } file) return string.Empty;

        Span<byte> step = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(step,
            (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds() / StepSeconds);
        var hash = HMACSHA1.HashData(Convert.FromBase64String(file.SharedSecret), step);

        // Dynamic truncation as in RFC 4226, then five base-26 digits instead of decimal ones.
        var offset = hash[^1] & 0x0F;
        var value = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7FFFFFFF;
        var code = new char[5];
        for (var i = 0; i < code.Length; i++)
        {
            code[i] = CodeAlphabet[value % CodeAlphabet.Length];
            value /= CodeAlphabet.Length;
        }
        return new string(code);
    }
}
