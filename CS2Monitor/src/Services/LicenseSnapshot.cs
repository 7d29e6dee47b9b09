/*
 * Holds the license state kept between runs as a mutable set of properties, with Key and DeviceId
 * starting as empty strings rather than null.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

using CS2Monitor.Contracts.Dtos;

namespace CS2Monitor.Services;

/// <summary>Persisted license state.</summary>
public sealed class LicenseSnapshot
{
    public string Key { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string? Plan { get; set; }
    public string? Nickname { get; set; }
    public DateTime? ActivatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int MaxDevices { get; set; }
    /// <summary>
    /// Left unset, this holds DateTime.MinValue.
    /// </summary>
    public DateTime LastVerifiedUtc { get; set; }

    /// <summary>State token from the server.</summary>
    public string? JwtToken { get; set; }
}
