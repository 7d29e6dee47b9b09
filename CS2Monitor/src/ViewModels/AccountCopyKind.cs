namespace CS2Monitor.ViewModels;

/// <summary>Which value of an account the copy actions put on the clipboard.</summary>
public enum AccountCopyKind
{
    Login,
    Password,
    GuardCode,
    SteamId,
    ProfileUrl,
    FriendCode,
    TradeLink
}
