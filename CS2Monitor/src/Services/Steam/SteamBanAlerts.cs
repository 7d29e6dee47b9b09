using CS2Monitor.Data.Models;

namespace CS2Monitor.Services.Steam;

/// <summary>The changes between two checks that are worth a notification.</summary>
[Flags]
public enum SteamAlertFlags
{
    None = 0,
    CooldownChanged = 1,
    LoginExpired = 2
}

/// <summary>
/// Decides which alert flags are warranted by comparing an account's before and after
/// check state.
/// </summary>
public static class SteamBanAlerts
{
    /// <summary>
    /// Compute the flags that should be raised given the account's aggregate state before
    /// and after a check. Passing <c>null</c> for either account is valid and produces no
    /// flag (a newly-added account is not itself an alert).
    /// </summary>
    public static SteamAlertFlags Diff(Account? before, Account? after)
    {
        if (before is null || after is null) return SteamAlertFlags.None;
        return Diff(
            before.CooldownExpirationUtc, before.AuthenticationRequired,
            after.CooldownExpirationUtc, after.AuthenticationRequired);
    }

    /// <summary>
    /// The comparison itself, on plain values so the alert path can be tested without an
    /// <see cref="Account"/>.
    /// </summary>
    public static SteamAlertFlags Diff(
        DateTime? beforeCooldown, bool beforeAuthRequired,
        DateTime? afterCooldown, bool afterAuthRequired)
    {
        var flags = SteamAlertFlags.None;

        // A cooldown that was not active before and is active now has started.
        var wasInCooldown = beforeCooldown is { } b && b > DateTime.UtcNow;
        var isInCooldown  = afterCooldown  is { } a && a > DateTime.UtcNow;
        if (!wasInCooldown && isInCooldown)
        {
            flags |= SteamAlertFlags.CooldownChanged;
        }
        // A cooldown still active whose expiry moved more than a minute later was extended.
        else if (wasInCooldown && isInCooldown
            && afterCooldown!.Value > beforeCooldown!.Value + TimeSpan.FromMinutes(1))
        {
            flags |= SteamAlertFlags.CooldownChanged;
        }

        // Login expired: the session now needs reauthentication, so cooldown state can no
        // longer be trusted until the account is signed back in.
        if (afterAuthRequired && !beforeAuthRequired)
        {
            flags |= SteamAlertFlags.LoginExpired;
        }

        return flags;
    }
}
