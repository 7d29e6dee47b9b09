using System;

namespace CS2Monitor.Services.Steam
{
    /// <summary>
    /// Race guard for the CS2 inventory fetch: an answer is ignored when the fetch's
    /// own token or the current token has been cancelled, or when the active account
    /// has changed since the fetch started.
    /// </summary>
    public static class InventoryFetchGate
    {
        public static bool ShouldIgnoreAnswer(
            System.Threading.CancellationToken capturedToken,
            System.Threading.CancellationToken currentToken,
            string? capturedSteamId,
            string? currentSteamId)
        {
            // An answer is ignored if either token is cancelled or the SteamID changed. The
            // SteamIDs are compared ordinally, and two nulls count as equal.
            return capturedToken.IsCancellationRequested
                || currentToken.IsCancellationRequested
                || !string.Equals(capturedSteamId, currentSteamId, StringComparison.Ordinal);
        }
    }
}
