using System;
using System.Drawing;
using CS2Monitor.Localization;
using WinForms = System.Windows.Forms;

namespace CS2Monitor.Services;

/// <summary>
/// Owns the system tray integration — the notify icon, its context menu (Open / Exit) and
/// notification balloons.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly WinForms.NotifyIcon _notifyIcon;
    private bool _disposed;

    public event Action? OpenRequested;
    public event Action? ExitRequested;

    public TrayIconService()
    {
        _notifyIcon = new WinForms.NotifyIcon
        {
            Text = "CS2Monitor",
            Icon = LoadIcon()
        };
        _notifyIcon.ContextMenuStrip = BuildMenu();
        // Only a left double-click opens the window; right click stays with the context menu.
        _notifyIcon.MouseDoubleClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left) OpenRequested?.Invoke();
        };
        _notifyIcon.BalloonTipClicked += (_, _) => OpenRequested?.Invoke();
    }

    /// <summary>Whether the tray icon is currently shown. Setting this turns the icon on or off.</summary>
    public bool Visible
    {
        get => _notifyIcon.Visible;
        set => _notifyIcon.Visible = value;
    }

    /// <summary>
    /// Shows a Windows notification balloon. Always enables the icon first — the tray must
    /// be visible for the balloon to appear at all.
    /// </summary>
    public void ShowBalloon(string title, string text, int durationMs = 4000)
    {
        if (_disposed) return;
        Visible = true;
        // Duration is clamped to 2–30 seconds, so 500 becomes 2000. Newer Windows versions may
        // handle the timeout themselves.
        _notifyIcon.ShowBalloonTip(Math.Clamp(durationMs, 2000, 30000), title, text, WinForms.ToolTipIcon.Info);
    }

    private WinForms.ContextMenuStrip BuildMenu()
    {
        var menu = new WinForms.ContextMenuStrip();
        // Menu labels are read once at construction, so a language change later does not retitle
        // them.
        menu.Items.Add(Loc.Get("L10N_Tray_Open")).Click += (_, _) => OpenRequested?.Invoke();
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(Loc.Get("L10N_Tray_Exit")).Click += (_, _) => ExitRequested?.Invoke();
        return menu;
    }

    private static Icon LoadIcon()
    {
        try
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "cs2monitor.ico");
            if (System.IO.File.Exists(path)) return new Icon(path);
        }
        catch
        {
        }
        // Falls back to the stock application icon when the file is missing or cannot be read as
        // an icon.
        return SystemIcons.Application;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Hiding before disposal takes the icon out of the tray at once instead of leaving it
        // until the mouse passes over it.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
    }
}
