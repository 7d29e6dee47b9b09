// Stand-in for the SteamKit2 package (not served here): the CM message that tells Steam which
// games the account is playing, with the field numbers of steammessages_clientserver.proto.
using ProtoBuf;

namespace SteamKit2.Internal;

[ProtoContract]
public sealed class CMsgClientGamesPlayed : Extensible
{
    [ProtoMember(1)] public List<GamePlayed> games_played { get; } = new();

    [ProtoContract]
    public sealed class GamePlayed : Extensible
    {
        [ProtoMember(2, DataFormat = DataFormat.FixedSize)] public ulong game_id { get; set; }
    }
}
