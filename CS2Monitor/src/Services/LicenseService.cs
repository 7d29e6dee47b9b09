/*
 * Manages a license key for this app against a licensing server over HTTP and keeps a cached
 * snapshot of the last good check on disk. ActivateAsync and ValidateAsync post the key and device
 * id, and on success they save both the key file and the snapshot. A timer-driven heartbeat then
 * polls the server. A terminal status stops the timer and raises one of the status events, while
 * an Ok status refreshes the snapshot and raises StatusRefreshed. HandleServerPush applies
 * server-pushed state with the same rules. Every successful save stamps a monotonic timestamp and
 * a wall-clock time, which drive the hosted-server lease check and the offline grace period.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using CS2Monitor.Contracts.Common;
using CS2Monitor.Contracts.Dtos;
using CS2Monitor.Contracts.Models;

namespace CS2Monitor.Services;

public sealed class LicenseService
{
    private const string HostedServerUrl = "https://licensing.example";
    /// <summary>
    /// How long a cached snapshot keeps validating offline, measured from its LastVerifiedUtc. It
    /// is compared in OfflineResult.
    /// </summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromHours(72);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching. Every request body
    /// and response body in this class goes through these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _snapshotPath;
    private readonly string _keyPath;
    /// <summary>
    /// In-memory copy of the last saved or loaded snapshot. SaveSnapshot replaces it even when the
    /// disk write fails, so later reads in the same process see the newest data.
    /// </summary>
    private LicenseSnapshot? _snapshot;
    public static string DefaultServerUrl { get; } =
        Environment.GetEnvironmentVariable("CS2MONITOR_SERVER_URL") is { Length: > 0 } url ? url.TrimEnd('/') : HostedServerUrl;
    internal static bool UsesHostedServer => string.Equals(DefaultServerUrl, HostedServerUrl, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Compares this instance's actual base address, which a constructor argument may have
    /// overridden, rather than DefaultServerUrl. AbsoluteUri adds a trailing slash to a host-only
    /// URI, so the slash is trimmed before comparing.
    /// </summary>
    private bool IsHosted => string.Equals(_http.BaseAddress?.AbsoluteUri.TrimEnd('/'), HostedServerUrl, StringComparison.OrdinalIgnoreCase);
    private System.Threading.Timer? _heartbeatTimer;
    private readonly System.Threading.SemaphoreSlim _heartbeatGate = new(1, 1);
    /// <summary>
    /// Stopwatch timestamp of the last successful snapshot save, or 0 if none has happened in this
    /// process. The timer thread and callers both touch it, so it is read and written with
    /// Interlocked.
    /// </summary>
    private long _lastOnlineVerification;
    /// <summary>
    /// How long a hosted-server client may go without a successful save before CheckOnlineLease
    /// stops the heartbeat.
    /// </summary>
    private static readonly TimeSpan HostedHeartbeatGrace = TimeSpan.FromMinutes(15);

    public event Action<string>? Revoked, Kicked, Suspended, DeviceNotAuthorized, Expired;
    public event Action<string>? VerificationRequired;
    public event Action<LicenseSnapshot>? StatusRefreshed;

    public LicenseService(string? snapshotPath = null, string? serverUrl = null)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CS2Monitor");
        _snapshotPath = snapshotPath ?? Path.Combine(dir, "license-snapshot.json");
        // A custom snapshot path gets a sibling key file named after it. For example,
        // "data/snap.json" pairs with "data/snap-key.json".
        _keyPath = snapshotPath == null
            ? Path.Combine(dir, "license-key.json")
            : Path.Combine(Path.GetDirectoryName(snapshotPath) ?? dir, Path.GetFileNameWithoutExtension(snapshotPath) + "-key.json");
        // The 10-second timeout surfaces as a TaskCanceledException while the caller's token is
        // not cancelled. The catch filters below use that to tell a timeout apart from caller
        // cancellation.
        _http = new HttpClient { BaseAddress = new Uri(serverUrl ?? DefaultServerUrl), Timeout = TimeSpan.FromSeconds(10) };
        _snapshot = LoadSnapshotFromDisk();
    }

    public string SnapshotPath => _snapshotPath;

    public async Task<ActivateResponse> ActivateAsync(string key, string? deviceName = null, string? nickname = null, CancellationToken ct = default, string? email = null)
    {
        var normalizedKey = LicenseKey.Normalize(key);
        // A badly formatted key is rejected locally, without any network call.
        if (normalizedKey is null)
            return new ActivateResponse(LicenseResultCode.Invalid, null, null, null, null, null, 0, 0,
                "That is not a valid license key format (XXXX-XXXX-XXXX-XXXX).", null, null);

        try
        {
            var req = new ActivateRequest(normalizedKey, DeviceIdentity.GetDeviceId(), deviceName, nickname, email);
            using var resp = await _http.PostAsJsonAsync("/api/license/activate", req, ct).ConfigureAwait(false);
            var dto = await resp.Content.ReadFromJsonAsync<ActivateResponse>(Json, ct).ConfigureAwait(false);
            // A body that deserializes to null is reported as server unavailable rather than as a
            // license result.
            if (dto is null) return ServerUnavailable("The licensing server returned an empty response.");
            if (dto.Code == LicenseResultCode.Ok)
            {
                // Cache the key (envelope-protected JSON) so the app keeps this license across restarts,
                // and stamp LastVerifiedUtc — a successful activation is a real online verification.
                StoreLicenseKey(normalizedKey);
                // Storing the key and saving the snapshot both swallow their own I/O errors, so
                // the server's Ok is still returned if the disk writes fail.
                SaveSnapshot(new LicenseSnapshot
                {
                    Key = normalizedKey, DeviceId = DeviceIdentity.GetDeviceId(), Plan = dto.Plan,
                    Nickname = dto.Nickname ?? nickname,
                    ActivatedAt = dto.ActivatedAt,
                    ExpiresAt = dto.ExpiresAt?.ToUniversalTime(),
                    MaxDevices = dto.MaxDevices,
                    JwtToken = dto.JwtToken,
                });
            }
            return dto;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return ServerUnavailable("The licensing server is not responding.");
        }
        catch (HttpRequestException)
        {
            return ServerUnavailable("The licensing server could not be reached.");
        }
    }

    /// <returns>(result, cached-snapshot-if-any). Offline > OfflineGrace ⇒ OfflineGraceExceeded.</returns>
    public async Task<(LicenseCheckResult Result, LicenseSnapshot? Snapshot)> ValidateAsync(
        bool refreshSnapshot = true, CancellationToken ct = default)
    {
        // The stored key falls back to the snapshot's key, so a missing or unreadable key file
        // still allows validation.
        var key = LicenseKey.Normalize(GetStoredLicenseKey());
        // The snapshot is returned only when it actually carries a key.
        if (key is null) return (LicenseCheckResult.Invalid, _snapshot?.Key is null ? null : _snapshot);

        try
        {
            var req = new ValidateRequest(key, DeviceIdentity.GetDeviceId());
            using var resp = await _http.PostAsJsonAsync("/api/license/validate", req, ct).ConfigureAwait(false);
            var dto = await resp.Content.ReadFromJsonAsync<ValidateResponse>(Json, ct).ConfigureAwait(false);
            if (dto is null) return (LicenseCheckResult.ServerUnavailable, InlineSnapshotFor(key));

            if (dto.Code == LicenseResultCode.Ok)
            {
                var snap = new LicenseSnapshot
                {
                    Key = key, DeviceId = DeviceIdentity.GetDeviceId(), Plan = dto.Plan,
                    Nickname = dto.Nickname ?? _snapshot?.Nickname,
                    ActivatedAt = dto.ActivatedAt, ExpiresAt = dto.ExpiresAt?.ToUniversalTime(),
                    MaxDevices = 0, JwtToken = dto.JwtToken,
                };
                // When refreshSnapshot is false, the fresh snapshot is returned but not saved. In
                // that case neither LastVerifiedUtc nor the lease timestamp advances.
                if (refreshSnapshot)
                {
                    // Rewrites the key file if it is not yet in ProtectedFile format, then
                    // persists the validated snapshot.
                    MigrateLicenseKey(key);
                    SaveSnapshot(snap);
                }
                return (LicenseCheckResult.Valid, snap);
            }
            // The server's answer is authoritative here, so no offline fallback applies. The
            // cached snapshot is returned only if it belongs to the same key.
            var authoritative = MapCode(dto.Code);
            return (authoritative, InlineSnapshotFor(key));
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Network failure or timeout falls back to the cached snapshot and the offline grace
            // rules.
            return OfflineResult(key);
        }
        catch (HttpRequestException)
        {
            return OfflineResult(key);
        }
    }

    public void StartHeartbeat()
    {
        // The hosted server is polled every 2 minutes and any other server every 30 seconds. The
        // first tick fires after one interval.
        var interval = IsHosted ? TimeSpan.FromMinutes(2) : TimeSpan.FromSeconds(30);
        // The ??= makes repeated calls a no-op while a timer exists. StopHeartbeat sets the field
        // to null so that a later start creates a new timer.
        _heartbeatTimer ??= new System.Threading.Timer(_ => TryHeartbeat(), null, interval, interval);
    }

    public void StopHeartbeat()
    {
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;
    }

    public async Task HeartbeatAsync(CancellationToken ct = default)
    {
        var key = LicenseKey.Normalize(GetStoredLicenseKey());
        if (key is null) return;
        // Serializes overlapping timer ticks, so a slow request cannot run concurrently with the
        // next one. The wait sits outside the try, so Release only runs once the gate is held.
        await _heartbeatGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var req = new HeartbeatRequest(key, DeviceIdentity.GetDeviceId());
            using var resp = await _http.PostAsJsonAsync("/api/license/heartbeat", req, ct).ConfigureAwait(false);
            var dto = await resp.Content.ReadFromJsonAsync<HeartbeatResponse>(Json, ct).ConfigureAwait(false);
            // A null body counts as a failed check-in. Only the lease check can stop the timer
            // here.
            if (dto is null)
            {
                CheckOnlineLease();
                return;
            }
            switch (dto.Code)
            {
                // Each terminal status stops the timer before raising its event, so no further
                // ticks report the same state. The server's message is preferred over the default
                // text.
                case LicenseResultCode.Kicked:
                    StopHeartbeat();
                    Kicked?.Invoke(dto.Message ?? "This license was kicked by an administrator.");
                    break;
                case LicenseResultCode.Revoked:
                // Invalid is reported through Revoked, with its own default message.
                case LicenseResultCode.Invalid:
                    StopHeartbeat();
                    Revoked?.Invoke(dto.Message ?? (dto.Code == LicenseResultCode.Revoked
                        ? "This license was revoked by an administrator."
                        : "This license no longer exists. It was removed by an administrator."));
                    break;
                case LicenseResultCode.Suspended:
                    StopHeartbeat();
                    Suspended?.Invoke(dto.Message ?? "This license has been suspended by an administrator.");
                    break;
                case LicenseResultCode.DeviceNotAuthorized:
                    StopHeartbeat();
                    DeviceNotAuthorized?.Invoke(dto.Message ?? "This device is no longer authorized for this license. Ask your provider to re-add it.");
                    break;
                case LicenseResultCode.Expired:
                    StopHeartbeat();
                    Expired?.Invoke(dto.Message ?? "This license has expired.");
                    break;
                // Ok renews the lease, because ApplyHeartbeatSnapshot goes through SaveSnapshot.
                case LicenseResultCode.Ok:
                    ApplyHeartbeatSnapshot(key, dto);
                    break;
                default:
                    CheckOnlineLease();
                    break;
            }
        }
        catch
        {
            // Any exception counts as a failed check-in unless the caller cancelled.
            if (!ct.IsCancellationRequested) CheckOnlineLease();
        }
        finally { _heartbeatGate.Release(); }
    }

    /// <summary>
    /// The lease check applies only to the hosted server while the heartbeat is running. It does
    /// nothing if no snapshot was saved in this process, because last is then 0. For example, with
    /// the last save at time T, a failure at T+14 min returns, while one at T+16 min stops the
    /// timer and raises VerificationRequired once.
    /// </summary>
    private void CheckOnlineLease()
    {
        if (!IsHosted || _heartbeatTimer == null) return;
        var last = Interlocked.Read(ref _lastOnlineVerification);
        if (last == 0 || Stopwatch.GetElapsedTime(last) < HostedHeartbeatGrace) return;
        StopHeartbeat();
        VerificationRequired?.Invoke("CS2Monitor could not verify your license online. Check your connection and reopen the app.");
    }

    /// <summary>
    /// Applies a license state change pushed by the server (revoke / kick / suspension / expiry / device removal)
    /// with the same status handling as the heartbeat outcomes above. Routes by license key so a push meant
    /// for a different license is ignored; any other state just refreshes the cached snapshot.
    /// </summary>
    public void HandleServerPush(LicenseStatePush push)
    {
        if (push is null) return;
        var key = LicenseKey.Normalize(GetStoredLicenseKey());
        // Keys are matched case-insensitively, and pushes for any other key are dropped.
        if (key is null || !string.Equals(key, push.Key, StringComparison.OrdinalIgnoreCase)) return;
        switch (push.Code)
        {
            case LicenseStateCode.Kicked:
                StopHeartbeat();
                Kicked?.Invoke(push.Message ?? "This license was kicked by an administrator.");
                break;
            case LicenseStateCode.Revoked:
                StopHeartbeat();
                Revoked?.Invoke(push.Message ?? "This license was revoked by an administrator.");
                break;
            case LicenseStateCode.Suspended:
                StopHeartbeat();
                Suspended?.Invoke(push.Message ?? "This license has been suspended by an administrator.");
                break;
            case LicenseStateCode.Expired:
                StopHeartbeat();
                Expired?.Invoke(push.Message ?? "This license has expired.");
                break;
            case LicenseStateCode.DeviceNotAuthorized:
                StopHeartbeat();
                DeviceNotAuthorized?.Invoke(push.Message ?? "This device is no longer authorized for this license. Ask your provider to re-add it.");
                break;
            // A non-terminal push goes through SaveSnapshot, so it also renews the online lease
            // and LastVerifiedUtc. Each field prefers the pushed value, then the prior snapshot.
            default:
                // no status change — refresh the cached snapshot with the pushed details
                var prior = _snapshot ?? InlineSnapshotFor(key);
                var refreshed = new LicenseSnapshot
                {
                    Key = key, DeviceId = DeviceIdentity.GetDeviceId(),
                    Plan = push.Plan ?? prior?.Plan,
                    Nickname = push.Nickname ?? prior?.Nickname,
                    ActivatedAt = prior?.ActivatedAt,
                    ExpiresAt = (push.ExpiresAt ?? prior?.ExpiresAt)?.ToUniversalTime(),
                    MaxDevices = prior?.MaxDevices ?? 0,
                    JwtToken = prior?.JwtToken ?? GetStoredJwtToken(),
                };
                SaveSnapshot(refreshed);
                StatusRefreshed?.Invoke(refreshed);
                break;
        }
    }

    /// <summary>
    /// Builds the new snapshot from heartbeat values, keeping prior values wherever the heartbeat
    /// sends null. ActivatedAt and MaxDevices always come from the prior snapshot.
    /// </summary>
    private void ApplyHeartbeatSnapshot(string key, HeartbeatResponse hb)
    {
        var prior = _snapshot ?? InlineSnapshotFor(key);
        var refreshed = new LicenseSnapshot
        {
            Key = key, DeviceId = DeviceIdentity.GetDeviceId(),
            Plan = hb.Plan ?? prior?.Plan,
            Nickname = hb.Nickname ?? prior?.Nickname,
            ActivatedAt = prior?.ActivatedAt,
            ExpiresAt = LicensePlans.IsLifetime(hb.Plan) ? null : (hb.ExpiresAt ?? prior?.ExpiresAt)?.ToUniversalTime(),
            MaxDevices = prior?.MaxDevices ?? 0,
            JwtToken = hb.JwtToken ?? prior?.JwtToken,
        };
        SaveSnapshot(refreshed);
        StatusRefreshed?.Invoke(refreshed);
    }

    /// <summary>
    /// Timer callback. The async void wrapper swallows every exception so that nothing escapes onto
    /// the timer thread.
    /// </summary>
    private async void TryHeartbeat() { try { await HeartbeatAsync().ConfigureAwait(false); } catch { } }

    public async Task<bool> AdminAuthAsync(string secretKey, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(secretKey)) return false;
        try
        {
            var response = await _http.PostAsJsonAsync("/api/admin/login",
                new AdminLoginRequest("admin", secretKey), ct).ConfigureAwait(false);
            var parsed = await response.Content.ReadFromJsonAsync<AdminLoginResponse>(Json, ct).ConfigureAwait(false);
            // Success requires both Ok and a non-blank token.
            return parsed?.Ok == true && !string.IsNullOrWhiteSpace(parsed.Token);
        }
        catch { return false; }
    }

    public async Task<(bool Ok, string? Token, string? Message)> UserLoginAsync(string username, string password, CancellationToken ct = default)
    {
        // Blank input is rejected without contacting the server.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)) return (false, null, "Enter your username and password.");
        try
        {
            var response = await _http.PostAsJsonAsync("/api/user/login", new UserLoginRequest(username, password), ct).ConfigureAwait(false);
            var parsed = await response.Content.ReadFromJsonAsync<UserLoginResponse>(Json, ct).ConfigureAwait(false);
            return parsed is null ? (false, null, "The server returned an empty response.") : (parsed.Ok, parsed.Token, parsed.Message);
        }
        catch (HttpRequestException) { return (false, null, "Unable to connect to CS2Monitor Server."); }
        catch (TaskCanceledException) { return (false, null, "Unable to connect to CS2Monitor Server."); }
    }

    public async Task<(bool Ok, string? Message)> UserRegisterAsync(string username, string? email, string password, CancellationToken ct = default)
    {
        // The length rule of at least 8 characters is checked locally before any request is made.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password) || password.Length < 8)
            return (false, "Username and password are required. Password must be at least 8 characters.");
        try
        {
            var response = await _http.PostAsJsonAsync("/api/user/register",
                new CreateUserRequest(username, password, false), ct).ConfigureAwait(false);
            var parsed = await response.Content.ReadFromJsonAsync<OpResponse>(Json, ct).ConfigureAwait(false);
            return parsed is null ? (false, "The server returned an empty response.") : (parsed.Ok, parsed.Message);
        }
        catch (HttpRequestException) { return (false, "Unable to connect to CS2Monitor Server."); }
        catch (TaskCanceledException) { return (false, "Unable to connect to CS2Monitor Server."); }
    }

    /// <summary>The last cached check-in snapshot.</summary>
    public LicenseSnapshot? LoadSnapshot() => _snapshot;

    public void ClearSnapshot()
    {
        _snapshot = null;
        try { if (File.Exists(_snapshotPath)) File.Delete(_snapshotPath); }
        catch { }
    }

    public string? GetStoredLicenseKey()
    {
        try
        {
            // The key file wins when it holds a non-blank key. A missing file, a blank key or any
            // read or parse failure falls back to the snapshot's key.
            if (!File.Exists(_keyPath)) return _snapshot?.Key;
            var stored = JsonSerializer.Deserialize<KeyStorage>(ProtectedFile.Read(_keyPath), Json);
            return string.IsNullOrWhiteSpace(stored?.Key) ? _snapshot?.Key : stored.Key;
        }
        catch { return _snapshot?.Key; }
    }

    public string? GetStoredJwtToken()
    {
        try
        {
            // Lazily reloads the snapshot from disk if it was never loaded or was cleared.
            _snapshot ??= LoadSnapshotFromDisk();
            return _snapshot?.JwtToken;
        }
        catch { return null; }
    }

    /// <summary>
    /// Removes the key file first, then the snapshot from memory and disk. Deletion errors are
    /// ignored.
    /// </summary>
    public void ClearStoredLicense()
    {
        try { if (File.Exists(_keyPath)) File.Delete(_keyPath); }
        catch { }
        ClearSnapshot();
    }

    /// <summary>
    /// Write failures are swallowed. GetStoredLicenseKey then falls back to the snapshot's key.
    /// </summary>
    public void StoreLicenseKey(string key)
    {
        try
        {
            var dir = Path.GetDirectoryName(_keyPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            ProtectedFile.Write(_keyPath, JsonSerializer.Serialize(new KeyStorage { Key = key }, Json));
        }
        catch { }
    }

    private void MigrateLicenseKey(string key)
    {
        try
        {
            // Only a key file that exists and does not start with ProtectedFile.Prefix is
            // rewritten. A missing file is left missing.
            if (File.Exists(_keyPath) && !File.ReadAllText(_keyPath).StartsWith(ProtectedFile.Prefix, StringComparison.Ordinal))
                StoreLicenseKey(key);
        }
        catch { }
    }

    private (LicenseCheckResult, LicenseSnapshot?) OfflineResult(string key)
    {
        // The snapshot must belong to the same key, or no offline verdict is given.
        var snap = _snapshot ?? LoadSnapshotFromDisk();
        if (snap is null || !string.Equals(snap.Key, key, StringComparison.Ordinal))
            return (LicenseCheckResult.ServerUnavailable, snap);

        // Even offline, a hard expiry in the cached snapshot still wins.
        if (snap.ExpiresAt.HasValue && snap.ExpiresAt.Value.ToUniversalTime() <= DateTime.UtcNow)
            return (LicenseCheckResult.Expired, snap);

        // Grace is measured from the last successful save. For example, a LastVerifiedUtc 70 h ago
        // gives OfflineGraceValid, while 73 h ago gives OfflineGraceExceeded.
        return (DateTime.UtcNow - snap.LastVerifiedUtc <= OfflineGrace)
            ? (LicenseCheckResult.OfflineGraceValid, snap)
            : (LicenseCheckResult.OfflineGraceExceeded, snap);
    }

    /// <summary>
    /// Returns the in-memory snapshot only when its key matches exactly (ordinal), and otherwise
    /// null.
    /// </summary>
    private LicenseSnapshot? InlineSnapshotFor(string key) =>
        _snapshot is not null && string.Equals(_snapshot.Key, key, StringComparison.Ordinal) ? _snapshot : null;

    /// <summary>
    /// Every successful save counts as an online verification. The monotonic timestamp feeds
    /// CheckOnlineLease, and the wall-clock time feeds OfflineResult across restarts.
    /// </summary>
    private void SaveSnapshot(LicenseSnapshot snapshot)
    {
        Interlocked.Exchange(ref _lastOnlineVerification, Stopwatch.GetTimestamp());
        snapshot.LastVerifiedUtc = DateTime.UtcNow;
        _snapshot = snapshot;
        try
        {
            var dir = Path.GetDirectoryName(_snapshotPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            ProtectedFile.Write(_snapshotPath, JsonSerializer.Serialize(snapshot, Json));
        }
        catch { }
    }

    private LicenseSnapshot? LoadSnapshotFromDisk()
    {
        try
        {
            if (!File.Exists(_snapshotPath)) return null;
            // Dates are normalized to UTC after reading, so expiry comparisons use UTC. Any read
            // or parse failure yields null, the same as having no snapshot.
            var snap = JsonSerializer.Deserialize<LicenseSnapshot>(ProtectedFile.Read(_snapshotPath), Json);
            if (snap != null)
            {
                snap.ActivatedAt = snap.ActivatedAt?.ToUniversalTime();
                snap.ExpiresAt = snap.ExpiresAt?.ToUniversalTime();
            }
            return snap;
        }
        catch { return null; }
    }

    /// <summary>
    /// Unknown codes are treated as server unavailable rather than as a license verdict.
    /// </summary>
    private static LicenseCheckResult MapCode(LicenseResultCode code) => code switch
    {
        LicenseResultCode.Ok => LicenseCheckResult.Valid,
        LicenseResultCode.Expired => LicenseCheckResult.Expired,
        LicenseResultCode.Suspended => LicenseCheckResult.Suspended,
        LicenseResultCode.Revoked => LicenseCheckResult.Revoked,
        LicenseResultCode.Kicked => LicenseCheckResult.Kicked,
        LicenseResultCode.DeviceNotAuthorized => LicenseCheckResult.DeviceNotAuthorized,
        LicenseResultCode.Invalid => LicenseCheckResult.Invalid,
        LicenseResultCode.ServerUnavailable => LicenseCheckResult.ServerUnavailable,
        _ => LicenseCheckResult.ServerUnavailable,
    };

    /// <summary>
    /// Builds an ActivateResponse carrying only the ServerUnavailable code and the message, with
    /// every other field null or 0.
    /// </summary>
    private static ActivateResponse ServerUnavailable(string message) =>
        new(LicenseResultCode.ServerUnavailable, null, null, null, null, null, 0, 0, message, null, null);

    /// <summary>
    /// JSON shape of the key file. An empty Key is treated as absent by GetStoredLicenseKey.
    /// </summary>
    public sealed class KeyStorage
    {
        public string Key { get; set; } = "";
    }
}
