using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using CS2Monitor.Services.SteamLocal;

namespace CS2Monitor.Services.Steam;

/// <summary>An account the local Steam client remembers, as loginusers.vdf lists it.</summary>
public sealed class LocalSteamAccount
{
    public ulong SteamId64 { get; init; }
    public string? AccountName { get; init; }
    public string? PersonaName { get; init; }
}

/// <summary>
/// Bridges the local Steam client's files and the stored sessions: it lists the accounts the client
/// remembers, reads their persona names, and completes a session with what the client knows, above
/// all the client sign-in token, so that accounts signed in on this PC need no extra QR sign-in.
/// </summary>
public sealed class SteamLocalSessionImporter
{
    private readonly SteamSessionStore _sessions;
    private readonly string? _steamRoot;

    /// <param name="steamRoot">A Steam folder used instead of the one the registry names.</param>
    public SteamLocalSessionImporter(SteamSessionStore sessions, string? steamRoot = null)
    {
        _sessions = sessions;
        _steamRoot = steamRoot;
    }

    /// <summary>The accounts in the local client's loginusers.vdf; empty when Steam is not installed.</summary>
    public IReadOnlyList<LocalSteamAccount> ListAccounts()
    {
        if (SteamLocalPaths.Resolve(_steamRoot) is not { } paths || SteamLocalWriter.Read(paths.LoginUsersVdf) is not { } users)
            return [];
        return users.Children
            .Where(u => ulong.TryParse(u.Name, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            .Select(u => new LocalSteamAccount
            {
                SteamId64 = ulong.Parse(u.Name, CultureInfo.InvariantCulture),
                AccountName = u["AccountName"]?.ToString(CultureInfo.InvariantCulture),
                PersonaName = u["PersonaName"]?.ToString(CultureInfo.InvariantCulture)
            })
            .ToList();
    }

    /// <summary>
    /// The persona name the local client last saw for the account: its own config first, then the
    /// remembered-accounts list; null when the client does not know the account.
    /// </summary>
    public string? ResolvePersonaName(string steamId64)
    {
        if (SteamLocalPaths.Resolve(_steamRoot) is { } paths && ulong.TryParse(steamId64, out var id64)
            && SteamLocalWriter.Read(paths.LocalConfigVdf((uint)(id64 & 0xFFFFFFFF)))?["friends"]?["PersonaName"]?.ToString(CultureInfo.InvariantCulture) is { Length: > 0 } persona)
            return persona;
        return Find(steamId64)?.PersonaName is { Length: > 0 } listed ? listed : null;
    }

    /// <summary>
    /// The account's stored session completed from the local client, or a session built from the
    /// client alone when none is stored; saved again when it gained anything. Null when neither
    /// knows the account.
    /// </summary>
    public SteamSession? LoadRepaired(string steamId64)
    {
        var stored = _sessions.TryLoad(steamId64);
        var session = stored ?? (Find(steamId64) is not null
            ? new SteamSession { SteamId64 = steamId64, CapturedUtc = DateTime.UtcNow }
            : null);
        if (session is null) return null;

        var hadToken = session.HasRefreshToken;
        var nameBefore = session.AccountName;
        EnsureRenewable(session);
        if (stored is null && !session.HasRefreshToken) return null;
        if (session.HasRefreshToken != hadToken || session.AccountName != nameBefore)
            _sessions.TrySave(session);
        return session;
    }

    /// <summary>
    /// Gives a session the account name and client refresh token it lacks: a new session keeps
    /// those of the session it replaces, and the local client's own token fills what is still
    /// missing. True when the session ends up with a refresh token.
    /// </summary>
    public bool EnsureRenewable(SteamSession session)
    {
        var stored = session.HasRefreshToken && !string.IsNullOrWhiteSpace(session.AccountName)
            ? null
            : _sessions.TryLoad(session.SteamId64);
        if (!session.HasRefreshToken && stored is { HasRefreshToken: true })
        {
            session.RefreshToken = stored.RefreshToken;
            session.RefreshTokenCapturedUtc = stored.RefreshTokenCapturedUtc;
        }
        if (string.IsNullOrWhiteSpace(session.AccountName))
            session.AccountName = stored?.AccountName ?? Find(session.SteamId64)?.AccountName;
        if (!session.HasRefreshToken && !string.IsNullOrWhiteSpace(session.AccountName)
            && ReadClientToken(session.AccountName) is { } token)
        {
            session.RefreshToken = token;
            session.RefreshTokenCapturedUtc = DateTime.UtcNow;
        }
        return session.HasRefreshToken;
    }

    private LocalSteamAccount? Find(string steamId64) =>
        ListAccounts().FirstOrDefault(a => a.SteamId64.ToString(CultureInfo.InvariantCulture) == steamId64);

    /// <summary>
    /// The client sign-in token the local client keeps for this account name, unprotected for this
    /// Windows user; null when there is none or it cannot be read here.
    /// </summary>
    private static string? ReadClientToken(string accountName)
    {
        try
        {
            var hex = SteamLocalWriter.Read(SteamLocalPaths.MachineConfigVdf)?["Software"]?["Valve"]?["Steam"]?["ConnectCache"]?[SteamLocalWriter.ConnectCacheKey(accountName)]
                ?.ToString(CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(hex)) return null;
            var token = ProtectedData.Unprotect(Convert.FromHexString(hex), Encoding.UTF8.GetBytes(accountName), DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(token);
        }
        catch
        {
            return null;
        }
    }
}
