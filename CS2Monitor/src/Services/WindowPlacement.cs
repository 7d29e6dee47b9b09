using System;
using System.Windows;

namespace CS2Monitor.Services;

/// <summary>
/// Pure helpers for resolving saved window geometry. All methods are side-effect free so they can be
/// unit-tested without creating windows.
/// </summary>
public static class WindowPlacement
{
    /// <summary>
    /// The screen-relative rectangle a window should occupy to fill a monitor's work area (the desktop
    /// minus the taskbar), expressed in the window's own left/top origin. Falls back to filling the whole
    /// monitor when work-area metrics are unavailable or degenerate.
    /// </summary>
    public static (int Left, int Top, int Width, int Height) MaximizedFor(
        int monitorLeft, int monitorTop, int monitorRight, int monitorBottom,
        int workLeft, int workTop, int workRight, int workBottom)
    {
        var width = workRight - workLeft;
        var height = workBottom - workTop;

        // Degenerate work area: fill the whole monitor instead; if that is degenerate too, all
        // zeros mean nothing usable.
        if (width <= 0 || height <= 0)
        {
            var monitorWidth = monitorRight - monitorLeft;
            var monitorHeight = monitorBottom - monitorTop;
            return monitorWidth <= 0 || monitorHeight <= 0 ? (0, 0, 0, 0) : (0, 0, monitorWidth, monitorHeight);
        }

        // Offsets are monitor-relative, e.g. monitor at (1920,0) with work area
        // (1920,0)-(3840,1040) gives (0,0,1920,1040).
        return (workLeft - monitorLeft, workTop - monitorTop, width, height);
    }

    /// <summary>
    /// The normal-state bounds to persist. WPF's <c>RestoreBounds</c> is the only reliable record of the
    /// normal-state geometry when a window closes while maximized (avoids fullscreen-on-relaunch); when the
    /// window is not maximized we keep its live bounds unchanged.
    /// </summary>
    public static Rect BoundsToPersist(bool maximized, Rect restoreBounds, Rect liveBounds)
    {
        if (!maximized)
            return liveBounds;

        // Empty, non-finite or non-positive restore bounds fall back to the live bounds.
        if (restoreBounds.IsEmpty)
            return liveBounds;

        if (!double.IsFinite(restoreBounds.Left) || !double.IsFinite(restoreBounds.Top)
            || !double.IsFinite(restoreBounds.Width) || !double.IsFinite(restoreBounds.Height))
            return liveBounds;

        if (restoreBounds.Width <= 0 || restoreBounds.Height <= 0)
            return liveBounds;

        return restoreBounds;
    }

    /// <summary>
    /// Clamp restored normal-state bounds into the work area (for example after the taskbar/monitor layout
    /// changes). Size is capped at the work area; position is kept fully on-screen.
    /// </summary>
    public static (double Left, double Top, double Width, double Height) FitNormalBounds(
        double left, double top, double width, double height,
        double workLeft, double workTop, double workRight, double workBottom,
        double minWidth = 0, double minHeight = 0)
    {
        var workWidth = workRight - workLeft;
        var workHeight = workBottom - workTop;
        if (workWidth <= 0 || workHeight <= 0)
            return (left, top, width, height);

        // An unusable saved size is returned untouched rather than replaced with invented
        // geometry.
        if (!double.IsFinite(width) || width <= 0 || !double.IsFinite(height) || height <= 0)
            return (left, top, width, height);

        // The minimum is applied first, but the work-area cap wins, so the result can fall below
        // the minimum.
        var w = Math.Max(minWidth, width);
        var h = Math.Max(minHeight, height);
        if (w > workWidth)
            w = workWidth;
        if (h > workHeight)
            h = workHeight;

        if (!double.IsFinite(left))
            left = workLeft;
        if (!double.IsFinite(top))
            top = workTop;

        // Clamp to the far edge first, then the near edge, so the window stays fully on-screen;
        // e.g. work 0..1920, w=800, left=1500 gives 1120.
        var maxLeft = workRight - w;
        var maxTop = workBottom - h;
        var clampedLeft = Math.Max(workLeft, Math.Min(left, maxLeft));
        var clampedTop = Math.Max(workTop, Math.Min(top, maxTop));

        return (clampedLeft, clampedTop, w, h);
    }
}
