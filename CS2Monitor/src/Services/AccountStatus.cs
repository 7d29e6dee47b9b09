/*
 * Holds the outcome of a single account's status check: its kind, whether a ban is active, the
 * optional start and end times, and the progress shown for the restriction.
 */
namespace CS2Monitor.Services;

public readonly record struct AccountStatus(
    AccountStatusKind Kind,
    bool HasActiveBan,
    DateTime? Start,
    DateTime? End,
    bool StartIsEstimated,
    double Progress,
    bool ProgressVisible)
{
    public bool IsCooldown => Kind == AccountStatusKind.Cooldown;

    public bool IsVac => Kind == AccountStatusKind.Vac;

    /// <summary>
    /// The two public ban kinds count together here; IsPublicVac and IsPublicGameBan tell them
    /// apart.
    /// </summary>
    public bool IsPublicBan => Kind is AccountStatusKind.PublicVac or AccountStatusKind.PublicGameBan;

    public bool IsPublicVac => Kind == AccountStatusKind.PublicVac;

    public bool IsPublicGameBan => Kind == AccountStatusKind.PublicGameBan;
}
