using System;

namespace CS2Monitor.Services;

/// <summary>Record of an applied update.</summary>
public sealed class AppliedUpdateMarker
{
    /// <summary>When the update was applied.</summary>
    public DateTime AppliedAt { get; set; }

    /// <summary>The SHA-256 the applied update was verified by.</summary>
    public string VerifiedBySha256 { get; set; } = "";

    /// <summary>The version before the update.</summary>
    public string FromVersion { get; set; } = "";

    /// <summary>The version after the update.</summary>
    public string ToVersion { get; set; } = "";
}
