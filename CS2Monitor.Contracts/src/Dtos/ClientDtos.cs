/*
 * Records for an update manifest and for a license validation request and response, plus enums for
 * license state and target operating system.
 */
using System;
using CS2Monitor.Contracts.Models;

namespace CS2Monitor.Contracts.Dtos;

/// <summary>Update manifest.</summary>
public sealed record UpdateManifest(
    bool UpdateAvailable,
    string CurrentVersion,
    string LatestVersion,
    string MinRequired,
    string DownloadUrl,
    string Sha256,
    string ReleaseNotes,
    bool IsMandatory,
    long? FileSizeBytes,
    string Channel = "release",
    string? Changelog = null,
    string? ReleaseDate = null,
    string? OptionalMessage = null,
    string Status = "published");

public sealed record ValidateRequest(string Key, string DeviceId);

/// <summary>
/// Code takes LicenseResultCode values, and Nickname and JwtToken default to null when omitted.
/// </summary>
public sealed record ValidateResponse(
    LicenseResultCode Code,
    string Plan,
    string Status,
    DateTime? ExpiresAt,
    DateTime? ActivatedAt,
    TimeSpan? Remaining,
    string Message,
    string? Nickname = null,
    string? JwtToken = null);

/// <summary>
/// Values are implicit, from 0 to 5, so they don't line up with LicenseResultCode; for example,
/// Revoked is 1 here but 3 there.
/// </summary>
public enum LicenseStateCode
{
    Refresh,
    Revoked,
    Suspended,
    Kicked,
    Expired,
    DeviceNotAuthorized,
}

public enum UpdateOs
{
    Windows,
    Linux,
    macOS,
}
