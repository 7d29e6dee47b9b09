using CS2Monitor.Data.Models;

namespace CS2Monitor.ViewModels;

/// <summary>
/// Input for the existing-VAC overlay; only the remaining day count is derived, from EndAt against
/// local now.
/// </summary>
public sealed record ExistingVacInput(AccountCard Card, TimeSpan Duration, DateTime EndAt)
{
    /// <summary>
    /// The "N days remaining" text; the day count shapes plural agreement.
    /// </summary>
    public string RemainingText => Localization.Loc.Quantity("L10N_Dur_DayRemaining", Math.Max(0, (int)(EndAt - DateTime.Now).TotalDays));
}
