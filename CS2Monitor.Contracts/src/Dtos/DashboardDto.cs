/*
 * Holds summary counts of users, licenses by state, devices, versions and recent events.
 */
namespace CS2Monitor.Contracts.Dtos;

public sealed record DashboardDto(
    int TotalUsers, int TotalLicenses, int ActiveLicenses,
    int ExpiredLicenses, int SuspendedLicenses, int RevokedLicenses,
    uint TotalDevices, int TotalVersions, int RecentEvents);
