namespace CS2Monitor.Services.Steam;

/// <summary>How linking an account to its Steam session ended.</summary>
public enum SteamConnectOutcome
{
    Connected,
    Cancelled,
    WrongAccount,
    Failed
}

/// <summary>The outcome of a connect, reconnect or silent session reuse, with the line the status bar shows.</summary>
public sealed class SteamConnectResult
{
    public SteamConnectOutcome Outcome { get; init; }
    public string Message { get; init; } = string.Empty;
}
