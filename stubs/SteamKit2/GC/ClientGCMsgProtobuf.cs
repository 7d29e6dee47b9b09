// Stand-in for the SteamKit2 package (not served here): game-coordinator messages framed as on
// the wire (the type with the protobuf bit, the header length, a CMsgProtoBufHeader, the body),
// read and written with protobuf-net.
using System.ComponentModel;
using ProtoBuf;

namespace SteamKit2.GC;

/// <summary>A message for an app's game coordinator.</summary>
public interface IClientGCMsg
{
    bool IsProto { get; }
    uint MsgType { get; }
    JobID TargetJobID { get; set; }
    JobID SourceJobID { get; set; }
    byte[] Serialize();
    void Deserialize(byte[] data);
}

/// <summary>A message received from a game coordinator, still in its wire bytes.</summary>
public interface IPacketGCMsg
{
    bool IsProto { get; }
    uint MsgType { get; }
    byte[] GetData();
}

/// <summary>A game-coordinator message whose body is the protobuf message <typeparamref name="TBody"/>.</summary>
public sealed class ClientGCMsgProtobuf<TBody> : IClientGCMsg where TBody : IExtensible, new()
{
    private const uint ProtoMask = 0x80000000u;

    public ClientGCMsgProtobuf(uint eMsg) => MsgType = eMsg;

    /// <summary>Reads the type, the job ids and the body out of a received packet.</summary>
    public ClientGCMsgProtobuf(IPacketGCMsg packet) => Deserialize(packet.GetData());

    public bool IsProto => true;
    public uint MsgType { get; private set; }
    public JobID TargetJobID { get; set; } = JobID.Invalid;
    public JobID SourceJobID { get; set; } = JobID.Invalid;
    public TBody Body { get; private set; } = new();

    public byte[] Serialize()
    {
        using var header = new MemoryStream();
        Serializer.Serialize(header, new CMsgProtoBufHeader { job_id_source = SourceJobID.Value, job_id_target = TargetJobID.Value });
        using var data = new MemoryStream();
        data.Write(BitConverter.GetBytes(MsgType | ProtoMask));
        data.Write(BitConverter.GetBytes((int)header.Length));
        header.WriteTo(data);
        Serializer.Serialize(data, Body);
        return data.ToArray();
    }

    public void Deserialize(byte[] data)
    {
        MsgType = BitConverter.ToUInt32(data, 0) & ~ProtoMask;
        int headerLength = BitConverter.ToInt32(data, 4);
        var header = Serializer.Deserialize<CMsgProtoBufHeader>(new MemoryStream(data, 8, headerLength));
        TargetJobID = new JobID(header.job_id_target);
        SourceJobID = new JobID(header.job_id_source);
        Body = Serializer.Deserialize<TBody>(new MemoryStream(data, 8 + headerLength, data.Length - 8 - headerLength));
    }
}

/// <summary>The part of the game coordinator's message header that names the jobs (steammessages.proto).</summary>
[ProtoContract]
internal sealed class CMsgProtoBufHeader
{
    [ProtoMember(10, DataFormat = DataFormat.FixedSize), DefaultValue(ulong.MaxValue)] public ulong job_id_source { get; set; } = ulong.MaxValue;
    [ProtoMember(11, DataFormat = DataFormat.FixedSize), DefaultValue(ulong.MaxValue)] public ulong job_id_target { get; set; } = ulong.MaxValue;
}
