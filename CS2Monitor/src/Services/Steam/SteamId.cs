using System.Globalization;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// Converts between the SteamID64 the app stores and the 32-bit account id the game coordinator
/// speaks: an individual account's SteamID64 is this base plus its account id.
/// </summary>
public static class SteamId
{
    private const ulong IndividualBase = 76561197960265728UL;

    /// <summary>The account id, or 0 when the text is not an individual account's SteamID64.</summary>
    public static uint ToAccountId32(string steamId64) =>
        ulong.TryParse(steamId64, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
        && id > IndividualBase && id - IndividualBase <= uint.MaxValue
            ? (uint)(id - IndividualBase)
            : 0;

    public static string ToSteamId64(uint accountId) =>
        (IndividualBase + accountId).ToString(CultureInfo.InvariantCulture);
}
