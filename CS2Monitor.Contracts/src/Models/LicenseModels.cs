/*
 * Status and result enums with fixed values; Kicked is 5 as a status but 7 as a result code.
 */
namespace CS2Monitor.Contracts.Models;

public enum LicenseStatus
{
    Active = 0,
    Expired = 1,
    Suspended = 2,
    Revoked = 3,
    Invalid = 4,
    Kicked = 5,
}

public enum LicenseResultCode
{
    Ok = 0,
    Expired = 1,
    Suspended = 2,
    Revoked = 3,
    DeviceNotAuthorized = 4,
    Invalid = 5,
    ServerUnavailable = 6,
    Kicked = 7,
}
