using System.Reflection;
using System.Text.Json;
using CS2Monitor.Contracts.Dtos;
using CS2Monitor.Contracts.Models;
using CS2Monitor.Services;

namespace CS2Monitor.Tests;

/// <summary>The licence client against the server stand-in, which refuses every key.</summary>
public sealed class LicenseServiceTests : IDisposable
{
    private const string Key = "ABCD-EFGH-JKMN-PQ23";
    private readonly string _dir = Directory.CreateTempSubdirectory("cs2m-lic-").FullName;
    /// <summary>
    /// The snapshot sits in a fresh per-test directory, so an empty directory proves nothing at all
    /// was written.
    /// </summary>
    private string SnapshotPath => Path.Combine(_dir, "license-snapshot.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A snapshot as an older install left it: plain JSON, which the service still reads.</summary>
    private void WritePlainSnapshot(DateTime lastVerifiedUtc) =>
        File.WriteAllText(SnapshotPath, JsonSerializer.Serialize(
            new LicenseSnapshot { Key = Key, DeviceId = DeviceIdentity.GetDeviceId(), LastVerifiedUtc = lastVerifiedUtc },
            new JsonSerializerOptions(JsonSerializerDefaults.Web)));

    [Fact]
    public async Task Activate_with_a_well_formed_key_is_refused_by_the_server_and_stores_nothing()
    {
        var license = new LicenseService(SnapshotPath, ServerStandIn.Url);

        var response = await license.ActivateAsync(Key, "test-pc");

        Assert.Equal(LicenseResultCode.Invalid, response.Code);
        // The directory must hold no snapshot and no partial or temporary file either.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_dir));
        Assert.Null(license.GetStoredLicenseKey());
        Assert.Null(license.LoadSnapshot());
    }

    [Fact]
    public async Task Activate_refuses_a_malformed_key_before_any_request()
    {
        // Against this address any request would fail, so an Invalid result shows the format check
        // ran first.
        var license = new LicenseService(SnapshotPath, ServerStandIn.UnreachableUrl());

        // This key differs from Key only in its last character.
        var response = await license.ActivateAsync("ABCD-EFGH-JKMN-PQ2O");

        // An attempted request would have ended in ServerUnavailable.
        Assert.Equal(LicenseResultCode.Invalid, response.Code);
        Assert.Contains("XXXX-XXXX-XXXX-XXXX", response.Message);
    }

    [Fact]
    public async Task Validate_without_a_stored_key_is_Invalid()
    {
        var license = new LicenseService(SnapshotPath, ServerStandIn.UnreachableUrl());

        var (result, snapshot) = await license.ValidateAsync();

        Assert.Equal(LicenseCheckResult.Invalid, result);
        Assert.Null(snapshot);
    }

    [Fact]
    public async Task Validate_offline_measures_the_grace_from_the_last_verification()
    {
        // 73 hours since the last verification is past the grace, and the server cannot be
        // reached.
        WritePlainSnapshot(DateTime.UtcNow.AddHours(-73));
        var license = new LicenseService(SnapshotPath, ServerStandIn.UnreachableUrl());

        var (result, snapshot) = await license.ValidateAsync();

        Assert.Equal(LicenseCheckResult.OfflineGraceExceeded, result);
        Assert.Equal(Key, snapshot?.Key);
    }

    [Fact]
    public async Task Validate_takes_the_server_refusal_over_the_offline_grace()
    {
        // The last verification is recent enough for the grace, yet the server refusal still wins.
        WritePlainSnapshot(DateTime.UtcNow.AddHours(-1));
        var license = new LicenseService(SnapshotPath, ServerStandIn.Url);

        var (result, _) = await license.ValidateAsync();

        Assert.Equal(LicenseCheckResult.Invalid, result);
    }

    [Theory]
    [InlineData(LicenseStateCode.Kicked, "Kicked")]
    [InlineData(LicenseStateCode.Revoked, "Revoked")]
    [InlineData(LicenseStateCode.Suspended, "Suspended")]
    [InlineData(LicenseStateCode.Expired, "Expired")]
    [InlineData(LicenseStateCode.DeviceNotAuthorized, "DeviceNotAuthorized")]
    public void HandleServerPush_raises_the_event_for_its_own_key_and_stops_the_heartbeat(LicenseStateCode code, string expectedEvent)
    {
        WritePlainSnapshot(DateTime.UtcNow);
        var license = new LicenseService(SnapshotPath, ServerStandIn.Url);
        var raised = new List<(string Event, string Message)>();
        license.Kicked += m => raised.Add(("Kicked", m));
        license.Revoked += m => raised.Add(("Revoked", m));
        license.Suspended += m => raised.Add(("Suspended", m));
        license.Expired += m => raised.Add(("Expired", m));
        license.DeviceNotAuthorized += m => raised.Add(("DeviceNotAuthorized", m));
        // The heartbeat timer field is non-null while the heartbeat runs and null once it has
        // stopped.
        var heartbeat = typeof(LicenseService).GetField("_heartbeatTimer", BindingFlags.NonPublic | BindingFlags.Instance)!;
        license.StartHeartbeat();

        // A push for a different key is ignored: no event is raised, and the heartbeat keeps
        // running.
        license.HandleServerPush(new LicenseStatePush("WXYZ-EFGH-JKMN-PQ23", "", code, "other licence"));
        Assert.Empty(raised);
        Assert.NotNull(heartbeat.GetValue(license));

        // Keys are matched without regard to case.
        license.HandleServerPush(new LicenseStatePush(Key.ToLowerInvariant(), "", code, "pushed"));
        Assert.Equal([(expectedEvent, "pushed")], raised);
        Assert.Null(heartbeat.GetValue(license));
    }
}
