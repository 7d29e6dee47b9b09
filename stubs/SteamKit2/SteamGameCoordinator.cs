// Stand-in for the SteamKit2 package (not served here). The game coordinators are reached only
// through a CM connection, which the stand-in never has: sends are dropped, nothing arrives.
using SteamKit2.GC;

namespace SteamKit2;

/// <summary>Carries game-coordinator messages of an app over the client's CM connection.</summary>
public sealed class SteamGameCoordinator
{
    /// <summary>Dropped: there is no connection to carry the message.</summary>
    public void Send(IClientGCMsg msg, uint appId)
    {
    }

    /// <summary>A message from an app's game coordinator.</summary>
    public sealed class MessageCallback : CallbackMsg
    {
        public uint EMsg { get; init; }
        public uint AppID { get; init; }
        public required IPacketGCMsg Message { get; init; }
    }
}
