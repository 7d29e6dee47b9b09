// Stand-in for the SteamKit2 package (not served here): the game coordinator's session and
// shared-object cache messages, with the field numbers of gcsdk_gcmessages.proto, so that the
// GC's own bytes decode. Only the fields the app reads or writes are declared.
using ProtoBuf;

namespace SteamKit2.GC.CSGO.Internal;

[ProtoContract]
public sealed class CMsgClientHello : Extensible
{
    [ProtoMember(1)] public uint version { get; set; }
}

[ProtoContract]
public sealed class CMsgClientWelcome : Extensible
{
    [ProtoMember(3)] public List<CMsgSOCacheSubscribed> outofdate_subscribed_caches { get; } = new();
}

[ProtoContract]
public sealed class CMsgSOCacheSubscribed : Extensible
{
    [ProtoMember(2)] public List<SubscribedType> objects { get; } = new();

    [ProtoContract]
    public sealed class SubscribedType : Extensible
    {
        [ProtoMember(1)] public int type_id { get; set; }
        [ProtoMember(2)] public List<byte[]> object_data { get; } = new();
    }
}

[ProtoContract]
public sealed class CMsgSOSingleObject : Extensible
{
    [ProtoMember(2)] public int type_id { get; set; }
    [ProtoMember(3)] public byte[] object_data { get; set; } = [];
}

[ProtoContract]
public sealed class CMsgSOMultipleObjects : Extensible
{
    [ProtoMember(2)] public List<SingleObject> objects_modified { get; } = new();

    [ProtoContract]
    public sealed class SingleObject : Extensible
    {
        [ProtoMember(1)] public int type_id { get; set; }
        [ProtoMember(2)] public byte[] object_data { get; set; } = [];
    }
}
