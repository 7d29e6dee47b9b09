/*
 * Defines a heartbeat request made of a key and a device id, and a response whose fields beyond
 * code and message default to null.
 */
using CS2Monitor.Contracts.Models;

namespace CS2Monitor.Contracts.Dtos;

public sealed record HeartbeatRequest(string Key, string DeviceId);

public sealed record HeartbeatResponse(
    LicenseResultCode Code,
    string Message,
    string? Plan = null,
    DateTime? ExpiresAt = null,
    TimeSpan? Remaining = null,
    string? Nickname = null,
    string? JwtToken = null);
