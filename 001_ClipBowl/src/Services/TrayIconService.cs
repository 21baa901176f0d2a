/*
 * The notification-area icon. A left click (each click of a double-click too) runs the click
 * action; the right-click menu offers Snip, Settings, Safe rendering as a check item, and Quit,
 * each running the action the app handed in. ShowNotification shows a balloon from the icon.
 * Actions run on the UI thread, and a throwing one is logged rather than passed to WinForms.
 */
using Forms = System.Windows.Forms;

namespace ClipBowl.Services;

/// <summary>ClipBowl's tray icon and its menu. Create and dispose it on the UI thread.</summary>
public sealed class TrayIconService : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ContextMenuStrip _menu;
    private readonly Forms.ToolStripMenuItem _safeRenderItem;

    /// <param name="onClick">Left click on the icon.</param>
    /// <param name="onSnip">The Snip item.</param>
    /// <param name="onSettings">The Settings item.</param>
    /// <param name="onSafeRender">The Safe rendering item, with its new checked state.</param>
    /// <param name="onQuit">The Quit item.</param>
    public TrayIconService(Action onClick, Action onSnip, Action onSettings, Action<bool> onSafeRender, Action onQuit)
    {
        _safeRenderItem = new Forms.ToolStripMenuItem("Safe rendering");
        _safeRenderItem.Click += (_, _) =>
        {
            var on = !_safeRenderItem.Checked;
            _safeRenderItem.Checked = on;
            Run(() => onSafeRender(on));
        };

        _menu = new Forms.ContextMenuStrip();
        _menu.Items.Add("Snip", null, (_, _) => Run(onSnip));
        _menu.Items.Add("Settings", null, (_, _) => Run(onSettings));
        _menu.Items.Add(new Forms.ToolStripSeparator());
        _menu.Items.Add(_safeRenderItem);
        _menu.Items.Add(new Forms.ToolStripSeparator());
        _menu.Items.Add("Quit", null, (_, _) => Run(onQuit));

        _icon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "ClipBowl",
            ContextMenuStrip = _menu,
        };
        // The second click of a double-click raises MouseDoubleClick instead of MouseClick; the
        // click action tells single from double clicks itself, so both go to it.
        _icon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) Run(onClick); };
        _icon.MouseDoubleClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) Run(onClick); };
        _icon.Visible = true;
    }

    /// <summary>Sets the Safe rendering check without running its action.</summary>
    public void SetSafeRenderChecked(bool on) => _safeRenderItem.Checked = on;

    /// <summary>Shows a balloon notification from the tray icon.</summary>
    public void ShowNotification(string title, string message)
    {
        try
        {
            // An empty balloon text throws, so the title stands in for it.
            _icon.ShowBalloonTip(5000, title, string.IsNullOrWhiteSpace(message) ? title : message,
                                 Forms.ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            Log.Warn("TrayIconService.ShowNotification failed", ex);
        }
    }

    /// <summary>Removes the icon from the notification area.</summary>
    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }

    private static void Run(Action action)
    {
        try { action(); }
        catch (Exception ex) { Log.Error("Tray action failed", ex); }
    }
}
