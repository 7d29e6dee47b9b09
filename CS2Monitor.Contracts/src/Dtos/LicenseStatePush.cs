/*
 * Describes a licence state code for a key and device; message, plan, expiry and nickname default
 * to null.
 */
using CS2Monitor.Contracts.Models;

namespace CS2Monitor.Contracts.Dtos;

public sealed record LicenseStatePush(
    string Key,
    string DeviceId,
    LicenseStateCode Code,
    string? Message = null,
    string? Plan = null,
    DateTime? ExpiresAt = null,
    string? Nickname = null);
