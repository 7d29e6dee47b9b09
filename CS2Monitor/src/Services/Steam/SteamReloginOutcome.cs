namespace CS2Monitor.Services.Steam;

/// <summary>How one automatic re-login with a saved login ended.</summary>
public enum SteamReloginOutcome
{
    Success,
    NoSavedLogin,
    LockedOut,
    Busy,
    Skipped,
    GuardCodeCancelled,
    BadCredentials,
    WrongAccount,
    EmailCodeRequired,
    CaptchaRequired,
    RateLimited,
    NetworkError,
    HeadlessNoCookie,
    SessionSaveFailed,
    Failed
}
