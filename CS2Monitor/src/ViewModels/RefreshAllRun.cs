namespace CS2Monitor.ViewModels;

/// <summary>
/// Tracks one refresh-all pass so the counter reads Finished/Total and completion fires once, when
/// the last account finishes.
/// </summary>
public sealed class RefreshAllRun
{
    /// <summary>The steamids the run still waits for.</summary>
    private readonly HashSet<string> _pending;

    public RefreshAllRun(IEnumerable<string> steamIds)
    {
        // Null input yields an empty run; blank ids are dropped and duplicates collapse, so Total
        // counts distinct ids (e.g. "a","a"," " gives Total 1).
        _pending = new HashSet<string>((steamIds ?? Enumerable.Empty<string>()).Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.Ordinal);
        // Total is fixed here; later completions change only Pending and Finished.
        Total = _pending.Count;
    }

    /// <summary>Accounts in the run at start; the observable counter's denominator.</summary>
    public int Total { get; }

    /// <summary>Accounts not yet finished.</summary>
    public int Pending => _pending.Count;

    /// <summary>Accounts finished -- the first counter number, ticking 1..Total.</summary>
    public int Finished => Total - _pending.Count;

    /// <summary>LAST-completion predicate: zero pending.</summary>
    public bool IsComplete => _pending.Count == 0;

    /// <summary>
    /// Per-account completion transition. Returns true exactly once per account: a
    /// steamid that is not in the run, or was already completed, returns false.
    /// </summary>
    public bool Complete(string steamId64)
        => !string.IsNullOrWhiteSpace(steamId64) && _pending.Remove(steamId64);
}
