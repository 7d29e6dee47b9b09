namespace CS2Monitor.ViewModels;

/// <summary>
/// The colour band of a restriction timeline marker: quarters of a running restriction, Severe for
/// a public ban, None when there is nothing to mark.
/// </summary>
public enum RestrictionTimelineTone
{
    None,
    Early,
    Progressing,
    Late,
    Finishing,
    Severe
}
