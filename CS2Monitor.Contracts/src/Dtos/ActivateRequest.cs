/*
 * Carries a license key and device identity; nickname and email default to null.
 */
namespace CS2Monitor.Contracts.Dtos;

public sealed record ActivateRequest(
    string Key,
    string DeviceId,
    string DeviceName,
    string? Nickname = null,
    string? Email = null);
