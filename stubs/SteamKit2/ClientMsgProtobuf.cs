// Stand-in for the SteamKit2 package (not served here): a CM message with a protobuf body,
// built by the app and handed to SteamClient.Send.
using ProtoBuf;

namespace SteamKit2;

/// <summary>A message for Steam's CM servers.</summary>
public interface IClientMsg
{
    EMsg MsgType { get; }
}

/// <summary>A CM message whose body is the protobuf message <typeparamref name="TBody"/>.</summary>
public sealed class ClientMsgProtobuf<TBody> : IClientMsg where TBody : IExtensible, new()
{
    public ClientMsgProtobuf(EMsg eMsg) => MsgType = eMsg;

    public EMsg MsgType { get; }
    public TBody Body { get; } = new();
}
