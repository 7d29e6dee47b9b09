using CS2Monitor.Services;

namespace CS2Monitor.ViewModels;

public static class RestrictionTimelineToneRules
{
    /// <summary>
    /// Maps a 0..1 progress to a quarter band; out-of-range values are clamped first, so 1.4 is
    /// Finishing and -0.2 is Early.
    /// </summary>
    public static RestrictionTimelineTone ForProgress(double progress)
    {
        var percent = Math.Clamp(progress, 0d, 1d) * 100d;
        // Bands are inclusive at their lower edge: 0.75 is Finishing, 0.5 is Late, 0.25 is
        // Progressing.
        if (percent >= 75d) return RestrictionTimelineTone.Finishing;
        if (percent >= 50d) return RestrictionTimelineTone.Late;
        if (percent >= 25d) return RestrictionTimelineTone.Progressing;
        return RestrictionTimelineTone.Early;
    }

    /// <summary>
    /// Cooldown and VAC keep the progress gradient, every public ban kind is Severe,
    /// and all other kinds render None.
    /// </summary>
    public static RestrictionTimelineTone ForStatus(AccountStatusKind kind, double progress)
        => kind switch
        {
            AccountStatusKind.Cooldown => ForProgress(progress),
            AccountStatusKind.Vac => ForProgress(progress),
            AccountStatusKind.PublicVac => RestrictionTimelineTone.Severe,
            AccountStatusKind.PublicGameBan => RestrictionTimelineTone.Severe,
            _ => RestrictionTimelineTone.None,
        };
}
