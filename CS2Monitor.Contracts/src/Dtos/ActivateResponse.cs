/*
 * Reports an activation result code with the license's plan, status, dates and device counts;
 * nickname and token default to null.
 */
using CS2Monitor.Contracts.Models;

namespace CS2Monitor.Contracts.Dtos;

public sealed record ActivateResponse(
    LicenseResultCode Code,
    string LicenseKey,
    string Plan,
    string Status,
    DateTime? ActivatedAt,
    DateTime? ExpiresAt,
    int MaxDevices,
    int RegisteredDevices,
    string Message,
    string? Nickname = null,
    string? JwtToken = null);
