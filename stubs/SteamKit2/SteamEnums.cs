// Stand-in for the SteamKit2 package (not served here): the values the app uses, numbered as in
// Steam's published enums (enums.proto, enums_clientserver.proto).
namespace SteamKit2;

/// <summary>Steam's result codes.</summary>
public enum EResult
{
    OK = 1,
    NoConnection = 3,
}

/// <summary>Steam's CM message types.</summary>
public enum EMsg
{
    ClientGamesPlayed = 742,
}

/// <summary>Names the job a message answers or starts; <see cref="Invalid"/> when there is none.</summary>
public sealed record JobID(ulong Value)
{
    public static JobID Invalid { get; } = new(ulong.MaxValue);
}
