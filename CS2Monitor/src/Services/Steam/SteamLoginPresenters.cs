using CS2Monitor.Data.Models;

namespace CS2Monitor.Services.Steam;

/// <summary>
/// Shows the browser sign-in for the account with this SteamID64 and hands back its session
/// cookies, or null when the window was closed.
/// </summary>
public delegate Task<SteamLoginResult?> SteamLoginPresenter(string expectedSteamId64, CancellationToken ct);

/// <summary>Shows the QR sign-in for this account; null when the window could not be shown.</summary>
public delegate Task<SteamQrLoginResult?> SteamQrLoginPresenter(Account expectedAccount, CancellationToken ct);

/// <summary>Asks for the account name and password to save; null or Cancelled when the user declined.</summary>
public delegate Task<SteamCredentialsResult?> SteamCredentialsPresenter(string expectedAccountName, CancellationToken ct);

/// <summary>Asks for the Steam Guard code of this account; null or blank means cancelled.</summary>
public delegate Task<string?> SteamGuardCodePresenter(string steamId64, CancellationToken ct);
