// Stand-in for the SteamKit2 package (not served here): CS2's item messages, with the field
// numbers of base_gcmessages.proto and econ_gcmessages.proto, so that the GC's own bytes decode.
// Only the fields the app reads or writes are declared.
using ProtoBuf;

namespace SteamKit2.GC.CSGO.Internal;

[ProtoContract]
public sealed class CSOEconItem : Extensible
{
    [ProtoMember(1)] public ulong id { get; set; }
    [ProtoMember(4)] public uint def_index { get; set; }
    [ProtoMember(7)] public uint quality { get; set; }
    [ProtoMember(8)] public uint flags { get; set; }
    [ProtoMember(9)] public uint origin { get; set; }
    [ProtoMember(10)] public string custom_name { get; set; } = "";
    [ProtoMember(12)] public List<CSOEconItemAttribute> attribute { get; } = new();
    [ProtoMember(19)] public uint rarity { get; set; }
}

[ProtoContract]
public sealed class CSOEconItemAttribute : Extensible
{
    [ProtoMember(1)] public uint def_index { get; set; }
    [ProtoMember(3)] public byte[] value_bytes { get; set; } = [];
}

[ProtoContract]
public sealed class CMsgUpdateItemSchema : Extensible
{
    [ProtoMember(2, DataFormat = DataFormat.FixedSize)] public uint item_schema_version { get; set; }
    [ProtoMember(4)] public string items_game_url { get; set; } = "";
}

[ProtoContract]
public sealed class CMsgCasketItem : Extensible
{
    [ProtoMember(1)] public ulong casket_item_id { get; set; }
    [ProtoMember(2)] public ulong item_item_id { get; set; }
}

[ProtoContract]
public sealed class CMsgGCItemCustomizationNotification : Extensible
{
    [ProtoMember(2)] public uint request { get; set; }
}
