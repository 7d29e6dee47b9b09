// Stand-in for the SteamKit2 package (not served here): CS2's own game-coordinator messages and
// shared objects, with the field numbers of cstrike15_gcmessages.proto, so that the GC's own
// bytes decode. Only the fields the app reads or writes are declared.
using ProtoBuf;

namespace SteamKit2.GC.CSGO.Internal;

[ProtoContract]
public sealed class CMsgGCCStrike15_v2_MatchmakingGC2ClientHello : Extensible
{
    [ProtoMember(1)] public uint account_id { get; set; }
    [ProtoMember(17)] public int player_level { get; set; }
    [ProtoMember(18)] public int player_cur_xp { get; set; }
}

[ProtoContract]
public sealed class CMsgGCCStrike15_v2_ClientRequestPlayersProfile : Extensible
{
    [ProtoMember(3)] public uint account_id { get; set; }
    [ProtoMember(4)] public uint request_level { get; set; }
}

[ProtoContract]
public sealed class CMsgGCCStrike15_v2_PlayersProfile : Extensible
{
    [ProtoMember(2)] public List<CMsgGCCStrike15_v2_MatchmakingGC2ClientHello> account_profiles { get; } = new();
}

[ProtoContract]
public sealed class CMsgRequestRecurringMissionSchedule : Extensible;

[ProtoContract]
public sealed class CMsgRecurringMissionSchema : Extensible
{
    [ProtoMember(1)] public List<MissionTemplateList> missions { get; } = new();

    [ProtoContract]
    public sealed class MissionTemplateList : Extensible
    {
        [ProtoMember(1)] public uint period { get; set; }
        [ProtoMember(2)] public List<byte[]> mission_templates { get; } = new();
    }
}

[ProtoContract]
public sealed class CSOAccountItemPersonalStore : Extensible
{
    [ProtoMember(1)] public uint generation_time { get; set; }
    [ProtoMember(2)] public uint redeemable_balance { get; set; }
    [ProtoMember(3)] public List<ulong> items { get; } = new();
}

[ProtoContract]
public sealed class CSOAccountRecurringMission : Extensible
{
    [ProtoMember(1)] public uint account_id { get; set; }
    [ProtoMember(2)] public uint mission_id { get; set; }
    [ProtoMember(3)] public uint period { get; set; }
    [ProtoMember(4)] public uint progress { get; set; }
}
