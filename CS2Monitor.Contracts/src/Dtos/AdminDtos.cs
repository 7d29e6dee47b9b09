/*
 * Immutable records carry admin request and response data: login results, creating licenses and
 * users, setting a license's status, extending it by days and resetting a device.
 */
using System;
using  CS2Monitor.Contracts.Models;

namespace CS2Monitor.Contracts.Dtos;

public sealed record AdminLoginResponse(
    bool Ok,
    string? Token,
    DateTime? Expires,
    string? Username,
    string? Message);

/// <summary>
/// The last four values are optional and default to null, so callers may pass only the first four.
/// </summary>
public sealed record CreateLicenseRequest(
    string UserName,
    string Plan,
    int DurationDays,
    int MaxDevices,
    string? Notes = null,
    string? InternalReference = null,
    string? DurationUnit = null,
    int? Duration = null);

/// <summary>
/// Message is the only string here that cannot be null.
/// </summary>
public sealed record CreateLicenseResponse(
    bool Ok,
    long? LicenseId,
    string? LicenseKey,
    string Message,
    string? Plan = null,
    string? TypeLabel = null,
    DateTime? ExpiresAt = null,
    int? MaxDevices = null,
    string? StatusText = null);

public sealed record SetLicenseStatusRequest(LicenseStatus Status);

public sealed record ExtendLicenseRequest(int Days);

public sealed record ResetDeviceRequest(string DeviceId);

public sealed record CreateUserRequest(string Username, string Password, bool IsAdmin);
