/*
 * Holds the switches for which details an account card and list show; every Show flag starts on
 * and both Hide flags start off.
 */
namespace CS2Monitor.ViewModels;

public sealed class CardDisplayOptions
{
    public bool ShowVac { get; set; } = true;
    public bool ShowSteamLevel { get; set; } = true;
    public bool ShowOwnedGames { get; set; } = true;
    public bool ShowSteamId { get; set; } = true;
    public bool ShowPremier { get; set; } = true;
    public bool ShowWingman { get; set; } = true;
    public bool ShowCooldown { get; set; } = true;
    public bool ShowWeeklyDrop { get; set; } = true;
    public bool ShowListCooldownMarker { get; set; } = true;

    public bool HideNotes { get; set; }

    public bool HideListAccountName { get; set; }
}
