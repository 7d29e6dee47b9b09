// Stand-in for the SteamKit2 package (not served here). Steam's sign-in is not rebuilt: with
// no CM connection a logon is never sent, so no LoggedOnCallback follows.
namespace SteamKit2;

/// <summary>Signs an account in over the client's CM connection.</summary>
public sealed class SteamUser
{
    /// <summary>Nothing is sent: the stand-in client never holds a connection to sign in over.</summary>
    public void LogOn(LogOnDetails details)
    {
    }

    /// <summary>What a logon with a token carries.</summary>
    public sealed class LogOnDetails
    {
        public string? Username { get; set; }
        public string? AccessToken { get; set; }
        public string? MachineName { get; set; }
        public bool ShouldRememberPassword { get; set; }
    }

    /// <summary>Steam's answer to a logon.</summary>
    public sealed class LoggedOnCallback : CallbackMsg
    {
        public EResult Result { get; init; }
    }
}
