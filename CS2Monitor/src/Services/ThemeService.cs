/*
 * Switches the app between two colour sets by rewriting shared WPF resources. Effective resolves a
 * Dark, Light or System request to Dark or Light, reading the per-user Windows setting for System.
 * Paint walks the Palette table and writes each colour into the matching brush resource, and into
 * a paired Color resource when one exists. Apply records the resolved mode in _applied and
 * repaints, using the persisted theme from SettingsService when no request is given.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace CS2Monitor.Services;

/// <summary>
/// Retints the semantic palette between its Dark and Light value sets by painting the brush and
/// color resources of the live application resources.
/// </summary>
public sealed class ThemeService
{
    /// <summary>
    /// Each entry pairs a resource key with its Dark and Light hex value for ColorConverter,
    /// #RRGGBB or #AARRGGBB; a key here only has an effect if a SolidColorBrush or Color resource
    /// of that name already exists.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Dark, string Light)> Palette =
        new Dictionary<string, (string Dark, string Light)>
        {
            // Surfaces
            ["BgBrush"] = ("#070B14", "#F2F4F7"),
            ["BgDeepBrush"] = ("#080D18", "#E9EDF3"),
            ["PanelBrush"] = ("#0E1627", "#FFFFFF"),
            ["StatSurfaceBrush"] = ("#0B1220", "#F7F9FC"),
            ["PanelAltBrush"] = ("#0C1424", "#EDF0F5"),
            ["ElevatedBrush"] = ("#121C30", "#F7F9FC"),
            ["SidebarBrush"] = ("#0A101D", "#E8ECF3"),
            ["NavActiveBrush"] = ("#2F6BFF", "#DCE9FD"),
            ["NavHoverBrush"] = ("#0DFFFFFF", "#F2F5FA"),
            // Separators
            ["BorderBrush"] = ("#12FFFFFF", "#DCE2EC"),
            ["BorderStrongBrush"] = ("#1FFFFFFF", "#C2CBD9"),
            ["DividerBrush"] = ("#0AFFFFFF", "#E4E9F1"),
            // Text
            ["TextBrush"] = ("#FFFFFF", "#141A23"),
            ["MutedTextBrush"] = ("#B4BED2", "#526378"),
            ["SubtleTextBrush"] = ("#8E9AAF", "#586475"),
            // Accent family
            ["AccentBrush"] = ("#2F6BFF", "#2457D6"),
            ["AccentTextBrush"] = ("#6F9BFF", "#1D4ED8"),
            ["AccentLightBrush"] = ("#4E86FF", "#1D4ED8"),
            ["AccentDeepBrush"] = ("#1D4ED8", "#E3EDFD"),
            ["AccentSoftBrush"] = ("#2E2F6BFF", "#E8F0FE"),
            ["SuccessBrush"] = ("#22D37A", "#0F9D63"),
            ["SuccessSoftBrush"] = ("#1A22D37A", "#E2F7EE"),
            ["DangerBrush"] = ("#FF4757", "#DC2626"),
            ["DangerSoftBrush"] = ("#1AFF4757", "#FDE8E8"),
            ["WarningBrush"] = ("#F5A524", "#B4720B"),
            ["WarningSoftBrush"] = ("#1AF5A524", "#FDF1DF"),
            ["GoldBrush"] = ("#FBBF24", "#B8860B"),
            ["GoldSoftBrush"] = ("#29FBBF24", "#20B8860B"),
            ["SuccessTextBrush"] = ("#22D37A", "#087A4B"),
            ["WarningTextBrush"] = ("#F5A524", "#8A5600"),
            ["GoldTextBrush"] = ("#FBBF24", "#8A6500"),
            ["PurpleBrush"] = ("#A66BFF", "#7C4DE0"),
            ["PurpleSoftBrush"] = ("#29A66BFF", "#EFE8FD"),
            // Surface pairs
            ["SurfaceBrush"] = ("#0C1424", "#F7F9FC"),
            ["StatusBgBrush"] = ("#080D18", "#E9EDF3"),
            ["WhiteOverlayBrush"] = ("#0AFFFFFF", "#0A0D1A"),
            ["ChromeHoverBrush"] = ("#14FFFFFF", "#14101A"),
            ["TrackBrush"] = ("#14FFFFFF", "#14101A"),
            ["ChipBgBrush"] = ("#2B3548", "#DCE3EE"),
            ["SteamPanelStartBrush"] = ("#12254D", "#E3EDFD"),
            ["SteamPanelEndBrush"] = ("#0B1530", "#F5F8FC"),
            ["UpdateStartBrush"] = ("#2A2A7A", "#E7E5FD"),
            ["UpdateEndBrush"] = ("#5B2DA8", "#F3E8FD"),
            ["BlueGradientStartBrush"] = ("#2F6BFF", "#2F6BFF"),
            ["BlueGradientEndBrush"] = ("#1D4ED8", "#1D4ED8"),
            ["ThumbBrush"] = ("#263650", "#B7C1CE"),
            ["ThumbHoverBrush"] = ("#3A5170", "#9AA6B6"),
            ["RankExpiredBrush"] = ("#2B3548", "#98A2AE"),
            ["RankExpiredLabelBrush"] = ("#D5DCEA", "#182332"),
            ["InkBrush"] = ("#0B0E13", "#0B0E13"),
            ["OverlayBrush"] = ("#99070B14", "#990B1220"),
            ["ToggleOffBrush"] = ("#263650", "#CFD6E1"),
            ["ToggleOffHoverBrush"] = ("#33486B", "#B9C2CE"),
            ["ToggleOnBrush"] = ("#2F6BFF", "#2F6BFF"),
            ["ToggleOnHoverBrush"] = ("#4E86FF", "#1D4ED8"),
            ["PrimaryHoverBrush"] = ("#4E86FF", "#1D4ED8"),
            ["SecondaryHoverBrush"] = ("#121C30", "#DFE4EB"),
            ["DangerBgBrush"] = ("#1AFF4757", "#F7E3E3"),
            ["DangerBorderBrush"] = ("#B2FF4757", "#E4B6B6"),
            ["DangerHoverBgBrush"] = ("#29FF4757", "#F2D0D0"),
            ["DangerHoverBorderBrush"] = ("#FF4757", "#D99999"),
            ["RefreshBgBrush"] = ("#1A22D37A", "#E6F6EC"),
            ["RefreshBorderBrush"] = ("#B222D37A", "#9FD5B6"),
            ["RefreshHoverBgBrush"] = ("#2922D37A", "#D6F0E0"),
            ["RefreshHoverBorderBrush"] = ("#22D37A", "#6FBF95"),
        };

    public const string Dark = "Dark";
    public const string Light = "Light";
    public const string System = "System";

    private readonly SettingsService _settings;
    /// <summary>
    /// Holds the mode of the last Apply call; before any call it reads Dark even though nothing has
    /// been painted.
    /// </summary>
    private string _applied = Dark;

    public ThemeService(SettingsService settings) => _settings = settings;

    /// <summary>The Dark or Light value set that is currently painted.</summary>
    public string Applied => _applied;

    /// <summary>The effective Dark/Light value for a requested theme string; System follows the
    /// Windows app theme setting.</summary>
    public static string Effective(string? theme)
    {
        // Any value other than Light or System, including null, empty or misspelled names,
        // resolves to Dark; case is ignored, so "light" works.
        if (string.Equals(theme, Light, StringComparison.OrdinalIgnoreCase)) return Light;
        if (string.Equals(theme, System, StringComparison.OrdinalIgnoreCase))
            return SystemPrefersLight() ? Light : Dark;
        return Dark;
    }

    private static bool SystemPrefersLight()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // AppsUseLightTheme reads back as an int; a missing key, a missing value or a non-int
            // value all count as not light.
            return key?.GetValue("AppsUseLightTheme") is int value && value == 1;
        }
        catch
        {
            // Registry errors fall back to Dark instead of propagating out of Apply.
            return false;
        }
    }

    /// <summary>Repaints the palette for <paramref name="theme"/> (Dark/Light/System); a null
    /// request falls back to the persisted theme.</summary>
    /// <remarks>
    /// Unfrozen SolidColorBrush resources are repainted in place; frozen ones are replaced by a
    /// repainted clone in the application resources. Matching Color resources are updated too.
    /// </remarks>
    public void Apply(string? theme)
    {
        // A null request defers to the persisted theme, so System is checked against the current
        // Windows setting on every call.
        var mode = Effective(theme ?? _settings.Current.Theme);
        // Both branches repaint; they differ only in whether _applied changes, so Apply with an
        // unchanged mode still rewrites every palette resource.
        if (mode == _applied)
        {
            Paint(mode);
            return;
        }
        _applied = mode;
        Paint(mode);
    }

    /// <summary>Re-applies the persisted theme.</summary>
    public void ApplyCurrent() => Apply(_settings.Current.Theme);

    private static void Paint(string theme)
    {
        if (global::System.Windows.Application.Current is not { } app) return;
        var resources = app.Resources;
        foreach (var (key, pair) in Palette)
        {
            var value = theme == Light ? pair.Light : pair.Dark;
            var color = (Color)ColorConverter.ConvertFromString(value);
            // The lookup reaches merged dictionaries too, but the result is written to the
            // top-level resources, where it takes precedence over the dictionary entry.
            if (app.TryFindResource(key) is SolidColorBrush brush)
            {
                // A frozen brush cannot change Color, so a writable clone replaces it;
                // DynamicResource users pick up the clone, while holders of the old instance keep
                // the old colour.
                var target = brush.IsFrozen ? brush.Clone() : brush;
                target.Color = color;
                resources[key] = target;
            }
            // Derives the paired colour key: "BgBrush" becomes "BgColor", and a key not ending in
            // Brush just gets "Color" appended.
            var colorKey = key.EndsWith("Brush", StringComparison.Ordinal)
                ? key[..^"Brush".Length] + "Color"
                : key + "Color";
            // Only an existing Color entry is overwritten; a missing key reads back null, so no
            // new Color resources are created.
            if (resources[colorKey] is Color) resources[colorKey] = color;
        }
    }
}
