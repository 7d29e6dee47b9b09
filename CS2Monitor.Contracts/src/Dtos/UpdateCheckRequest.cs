/*
 * Pairs a current version string with an operating system for an update check.
 */
using CS2Monitor.Contracts.Models;

namespace CS2Monitor.Contracts.Dtos;

public sealed record UpdateCheckRequest(string CurrentVersion, UpdateOs Os);
