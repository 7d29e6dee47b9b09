namespace CS2Monitor.ViewModels;

/// <summary>
/// Picks the status resource key for a Steam import depending on whether the account was already
/// tracked.
/// </summary>
public static class SteamImportStatus
{
    public const string AddedKey = "L10N_Steam_ImportAdded";

    public const string ReimportedKey = "L10N_Steam_ImportReimported";

    public static string KeyFor(bool alreadyTracked)
        => alreadyTracked ? ReimportedKey : AddedKey;
}
