/*
 * Describes one device registered under a license; LastSeenAt may be null.
 */
namespace CS2Monitor.Contracts.Dtos;

public sealed record DeviceDto(long Id, long LicenseId, string DeviceId, string DeviceName, DateTime ActivatedAt, DateTime? LastSeenAt);
