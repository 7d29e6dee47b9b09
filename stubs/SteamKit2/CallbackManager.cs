// Stand-in for the SteamKit2 package (not served here): hands a client's queued callbacks to
// the handlers subscribed to their type.
namespace SteamKit2;

/// <summary>
/// Delivers the callbacks of one <see cref="SteamClient"/> on the thread that pumps
/// <see cref="RunWaitCallbacks"/>.
/// </summary>
public sealed class CallbackManager
{
    private readonly SteamClient _client;
    private readonly List<Action<CallbackMsg>> _handlers = new();

    public CallbackManager(SteamClient client) => _client = client;

    /// <summary>Runs <paramref name="callback"/> for every later callback of type <typeparamref name="TCallback"/>.</summary>
    public void Subscribe<TCallback>(Action<TCallback> callback) where TCallback : CallbackMsg
    {
        lock (_handlers)
            _handlers.Add(msg => { if (msg is TCallback typed) callback(typed); });
    }

    /// <summary>Waits up to <paramref name="timeout"/> for one callback and hands it to its subscribers.</summary>
    public void RunWaitCallbacks(TimeSpan timeout)
    {
        if (!_client.Callbacks.TryTake(out var msg, timeout))
            return;
        Action<CallbackMsg>[] handlers;
        lock (_handlers)
            handlers = _handlers.ToArray();
        foreach (var handler in handlers)
            handler(msg);
    }
}
