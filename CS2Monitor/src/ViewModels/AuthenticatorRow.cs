/*
 * Holds one account's authenticator code and countdown for a list row. SetCode derives a seconds
 * label, a 0–30 progress value and a brush that turns to the warning color in the last five
 * seconds.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CS2Monitor.ViewModels;

public sealed partial class AuthenticatorRow : ObservableObject
{
    /// <summary>
    /// Frozen so that the shared static brushes are read-only and usable from any thread.
    /// </summary>
    private static readonly SolidColorBrush MutedBrush = Frozen(Color.FromRgb(151, 161, 176));
    private static readonly SolidColorBrush WarningBrush = Frozen(Color.FromRgb(245, 180, 90));

    public AuthenticatorRow(string accountName, string steamId64, string accountLoginName = "")
    {
        AccountName = accountName;
        SteamId64 = steamId64;
        AccountLoginName = accountLoginName;
    }

    public string AccountName { get; }
    public string SteamId64 { get; }
    public string AccountLoginName { get; }

    [ObservableProperty]
    private string _code = string.Empty;

    [ObservableProperty]
    private string _secondsLeft = string.Empty;

    [ObservableProperty]
    private int _secondsRemaining;

    [ObservableProperty]
    private SolidColorBrush _countdownBrush = MutedBrush;

    /// <summary>
    /// Computed over a 30-second window with no backing field, so the hook below raises its change
    /// notification.
    /// </summary>
    public double SecondsFraction => Math.Clamp(SecondsRemaining / 30d, 0, 1);

    partial void OnSecondsRemainingChanged(int value) => OnPropertyChanged(nameof(SecondsFraction));

    public void SetCode(string? code, int secondsRemaining)
    {
        Code = code ?? string.Empty;
        if (string.IsNullOrEmpty(Code))
        {
            SecondsLeft = string.Empty;
            SecondsRemaining = 0;
            CountdownBrush = MutedBrush;
            return;
        }

        // The label shows the raw seconds while SecondsRemaining is clamped. An input of 45 shows
        // 45s with a full bar, and an input of 4 shows 4s, a fraction of about 0.13 and the
        // warning brush.
        SecondsLeft = $"{secondsRemaining}s";
        SecondsRemaining = Math.Clamp(secondsRemaining, 0, 30);
        CountdownBrush = secondsRemaining <= 5 ? WarningBrush : MutedBrush;
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var b = new SolidColorBrush(color);
        b.Freeze();
        return b;
    }

    public override string ToString() =>
        string.IsNullOrWhiteSpace(Code) ? AccountName : $"{AccountName} {Code}";
}
