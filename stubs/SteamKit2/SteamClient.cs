// Stand-in for the SteamKit2 package (not served here). Steam's CM network is not rebuilt:
// Connect() reaches no server and reports a disconnect through the callback queue, so the
// app's own code takes its not-connected path.
using System.Collections.Concurrent;

namespace SteamKit2;

/// <summary>
/// The client side of a Steam CM connection. Here there is never a connection: a connect
/// attempt ends in a <see cref="DisconnectedCallback"/> that <see cref="CallbackManager"/> delivers.
/// </summary>
public sealed class SteamClient
{
    private readonly object[] _handlers = [new SteamUser(), new SteamGameCoordinator()];

    /// <summary>Callbacks waiting for <see cref="CallbackManager.RunWaitCallbacks"/>.</summary>
    internal BlockingCollection<CallbackMsg> Callbacks { get; } = new();

    /// <summary>The handler of type <typeparamref name="T"/> that every client carries.</summary>
    public T? GetHandler<T>() where T : class => _handlers.OfType<T>().FirstOrDefault();

    /// <summary>Reaches no Steam server here, so the attempt is reported as a disconnect.</summary>
    public void Connect() => Callbacks.Add(new DisconnectedCallback());

    /// <summary>There is never an open connection to close.</summary>
    public void Disconnect()
    {
    }

    /// <summary>With no connection there is nowhere to send the message, so it is dropped.</summary>
    public void Send(IClientMsg msg)
    {
    }

    /// <summary>Posted once a CM connection is open.</summary>
    public sealed class ConnectedCallback : CallbackMsg;

    /// <summary>Posted when a connection attempt fails or an open connection ends.</summary>
    public sealed class DisconnectedCallback : CallbackMsg;
}

/// <summary>Base of every event a <see cref="SteamClient"/> reports through its callback queue.</summary>
public abstract class CallbackMsg;
