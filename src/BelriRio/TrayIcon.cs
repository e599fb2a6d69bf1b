using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelriRio;

/// <summary>The system-tray icon shown while the launcher is hidden during a play session.</summary>
internal sealed class TrayIcon : IDisposable
{
    /// <summary>A left click, or the menu's Show, asked to bring the launcher back.</summary>
    public event Action? ShowRequested;
    /// <summary>
    /// Raised only from the menu's Exit item; a click on the icon never raises it.
    /// </summary>
    public event Action? ExitRequested;

    private NotifyIcon? _icon;

    /// <summary>Created lazily on first use.</summary>
    public void Show()
    {
        Ensure();
        // Ensure creates the icon hidden, so this is the only place it becomes visible.
        _icon!.Visible = true;
    }

    public void HideIcon()
    {
        if (_icon is not null) _icon.Visible = false;
    }

    public void Dispose()
    {
        if (_icon is null) return;
        // Hidden before disposal so it leaves the tray at once; a later Show builds a fresh icon.
        _icon.Visible = false;
        _icon.Dispose();
        _icon = null;
    }

    private void Ensure()
    {
        if (_icon is not null) return;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Show launcher", null, (_, _) => ShowRequested?.Invoke());
        menu.Items.Add("Exit", null, (_, _) => ExitRequested?.Invoke());

        _icon = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "Ixvabex",
            Visible = false,
            ContextMenuStrip = menu,
        };
        _icon.MouseClick += (_, e) =>
        {
            // Right clicks are left to the context menu.
            if (e.Button == MouseButtons.Left) ShowRequested?.Invoke();
        };
    }

    private static Icon LoadIcon()
    {
        try
        {
            // The built exe carries the app icon – reuse it for the tray.
            var path = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(path) && Icon.ExtractAssociatedIcon(path) is { } icon)
                return icon;
        }
        catch { }
        // Any failure reading the exe's icon falls back to a copy of the stock application icon.
        return (Icon)SystemIcons.Application.Clone();
    }
}
