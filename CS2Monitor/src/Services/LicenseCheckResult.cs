namespace CS2Monitor.Services;

/// <summary>
/// Local outcome of a licence check. It holds the server's verdicts plus the offline states that only
/// the client can know, so it is kept apart from the contracts' LicenseResultCode that
/// LicenseService.MapCode translates from.
/// </summary>
public enum LicenseCheckResult
{
    Valid,
    OfflineGraceValid,
    OfflineGraceExceeded,
    NoCache,
    ServerUnavailable,
    Invalid,
    Expired,
    Suspended,
    Revoked,
    Kicked,
    DeviceNotAuthorized,
}
