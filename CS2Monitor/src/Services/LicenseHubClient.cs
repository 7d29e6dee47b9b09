/*
 * Keeps the app informed of license changes pushed by the server, using a raw WebSocket loop when
 * LicenseService.UsesHostedServer is set and a SignalR hub connection otherwise. Start creates at
 * most one of these under a lock, and does nothing if no license key is stored. Stop tears down
 * whichever one exists, and Dispose calls Stop. On the hosted path a "recheck" text message
 * triggers a heartbeat. On the SignalR path "StateChanged" pushes go straight to HandleServerPush.
 */
using System.Net.WebSockets;
using System.Text;

using Microsoft.AspNetCore.SignalR.Client;

namespace CS2Monitor.Services;

/// <summary>
/// Real-time revocation/change push from the license server.
///
/// In hosted mode this listens on a plain WebSocket for recheck signals.
/// In self-hosted mode the SignalR endpoint is used.
/// </summary>
public sealed class LicenseHubClient : IDisposable
{
    private readonly LicenseService _license;
    private readonly string _hubUrl;

    private HubConnection? _connection; // self-hosted SignalR connection
    private CancellationTokenSource? _hostedLoop; // hosted WebSocket lifetime
    private readonly object _gate = new();

    public LicenseHubClient(LicenseService license)
    {
        _license = license;
        _hubUrl = LicenseService.DefaultServerUrl + "/hubs/license";
    }

    public void Start()
    {
        lock (_gate)
        {
            // A second Start while either transport exists returns at once, so repeated calls
            // never open a second connection.
            if (_connection is not null || _hostedLoop is not null)
                return;

            string key = _license.GetStoredLicenseKey();
            if (string.IsNullOrWhiteSpace(key))
                return; // no license key → nothing to subscribe to

            string deviceId = DeviceIdentity.GetDeviceId();

            if (LicenseService.UsesHostedServer)
            {
                var cts = new CancellationTokenSource();
                _hostedLoop = cts;
                // Runs without being awaited and keeps running until Stop cancels this token
                // source.
                _ = RunHostedAsync(key, deviceId, cts.Token);
                return;
            }

            // The key rides on the connection query so OnConnectedAsync can
            // join the right group; the device header routes heartbeat /kick.
            _connection = new HubConnectionBuilder()
                .WithUrl($"{_hubUrl}?key={Uri.EscapeDataString(key)}&device={Uri.EscapeDataString(deviceId)}")
                .WithAutomaticReconnect()
                .Build();

            _connection.On<CS2Monitor.Contracts.Dtos.LicenseStatePush>("StateChanged", push =>
            {
                try
                {
                    _license.HandleServerPush(push);
                }
                catch
                {
                    /* never let a bad push take the connection down */
                }
            });

            // Copied into a local so the background start uses this instance even if Stop sets
            // _connection to null first.
            HubConnection connection = _connection;
            // The network connect runs off the lock, so Start returns without waiting for the
            // server.
            _ = Task.Run(async () =>
            {
                try
                {
                    await connection.StartAsync();
                }
                catch
                {
                    /* offline — automatic reconnect + the next heartbeat/open recover */
                }
            });
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            // The field is cleared before cancelling, so a later Start can create a fresh loop.
            // Cancelling is what makes RunHostedAsync leave its receive, delay or connect call.
            CancellationTokenSource? hostedLoop = _hostedLoop;
            if (hostedLoop is not null)
            {
                _hostedLoop = null;
                hostedLoop.Cancel();
                hostedLoop.Dispose();
            }

            HubConnection? c = _connection;
            _connection = null;
            if (c is null)
                return;

            try
            {
                // Blocks while holding the lock until the hub connection has been disposed.
                c.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch
            {
                /* best effort on shutdown */
            }
        }
    }

    private async Task RunHostedAsync(string key, string deviceId, CancellationToken stop)
    {
        Uri url = new UriBuilder(LicenseService.DefaultServerUrl)
        {
            Scheme = "wss",
            Path = "/api/license/events",
        }.Uri;

        // Reconnect backoff in seconds. It doubles after each failed or closed connection and is
        // capped at 60, so the waits run 2, 4, 8, 16, 32, 60, 60 and so on.
        int delaySeconds = 2;
        // Sized for the short "recheck" signal. A longer message arrives over several reads, and
        // only a final read whose bytes are exactly "recheck" triggers a heartbeat.
        byte[] buffer = new byte[64];
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket();
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                socket.Options.SetRequestHeader("Authorization", "CS2License " + key);
                socket.Options.SetRequestHeader("X-CS2Monitor-Device", deviceId);
                // The 10-second limit covers only the connect call. Stop can still cancel it
                // earlier through the linked token.
                using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
                connectTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                await socket.ConnectAsync(url, connectTimeout.Token).ConfigureAwait(false);
                // A successful connect resets the backoff, so the next drop waits only 2 seconds.
                delaySeconds = 2;
                while (socket.State == WebSocketState.Open && !stop.IsCancellationRequested)
                {
                    ValueWebSocketReceiveResult result =
                        await socket.ReceiveAsync(buffer.AsMemory(), stop).ConfigureAwait(false);
                    // A close from the server ends this connection, and the outer loop waits out
                    // the backoff and reconnects.
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    if (
                        result.EndOfMessage
                        && result.MessageType == WebSocketMessageType.Text
                        && Encoding.ASCII.GetString(buffer, 0, result.Count) == "recheck"
                    )
                    {
                        // The envelope says whether an admin deleted or disabled
                        // this installation; never infer that from a transport close.
                        await _license.HeartbeatAsync(stop).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception) when (!stop.IsCancellationRequested)
            {
                /* offline — retry after the backoff below */
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                // Cancellation caused by Stop ends the loop instead of retrying. The first catch's
                // filter lets these exceptions pass through to here.
                break;
            }
            catch (WebSocketException) when (stop.IsCancellationRequested)
            {
                break;
            }

            try
            {
                // Stop cancels this wait as well, so shutdown does not sit out a full backoff.
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            delaySeconds = Math.Min(delaySeconds * 2, 60);
        }
    }

    public void Dispose() => Stop();
}
