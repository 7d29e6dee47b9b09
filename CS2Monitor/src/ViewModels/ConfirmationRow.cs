namespace CS2Monitor.ViewModels;

/// <summary>
/// One waiting confirmation in the shared inbox, which mixes every account, so the row names the
/// account it belongs to.
/// </summary>
public sealed record ConfirmationRow(string AccountSteamId64, string AccountName, string? TypeName, string? Detail);
