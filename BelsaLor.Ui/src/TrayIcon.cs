/*
 * Shows the app's notification-area icon with a context menu and turns menu clicks and
 * double-clicks into the four request events for the caller to handle. The constructor loads one
 * icon per TrayIconKind, builds the menu, and starts the icon visible in the Idle look. Each later
 * Update call maps a StatusReport to an icon kind and a tooltip, and applies each one only when it
 * differs from what is shown. Dispose hides the icon, then releases it and every cached Icon.
 */
using System.Drawing;
using System.IO;
using WinFormsApp = System.Windows.Forms;

namespace BelsaLor.App;

sealed class TrayIcon : IDisposable
{
    private readonly WinFormsApp.NotifyIcon _ni;
    private readonly Dictionary<TrayIconKind, Icon> _icons = [];
    /// <summary>
    /// Starts null, so the first Update always assigns an icon, even when the mapped kind is Idle.
    /// </summary>
    private TrayIconKind? _kind;
    /// <summary>
    /// Holds the last tooltip the shell accepted, so a failed assignment is retried on the next
    /// Update.
    /// </summary>
    private string _tip = "";

    public event Action? OpenRequested, SyncRequested, HelpRequested, ExitRequested;

    public TrayIcon()
    {
        foreach (TrayIconKind k in Enum.GetValues<TrayIconKind>())
        {
            _icons[k] = Load(k);
        }

        var menu = new WinFormsApp.ContextMenuStrip();
        // A deployable copy's icon alone is ambiguous next to the installed product's (same orb).
        string profile = TrayPresentation.ProfileLabel();
        if (profile.Length > 0)
        {
            menu.Items.Add(new WinFormsApp.ToolStripMenuItem(
                $"Development copy — profile '{profile}'") { Enabled = false });
            menu.Items.Add(new WinFormsApp.ToolStripSeparator());
        }
        var openItem = new WinFormsApp.ToolStripMenuItem($"Open {Product.Current.Name}");
        openItem.Click += (_, _) => OpenRequested?.Invoke();
        // Bold marks the default action, which the double-click handler also raises.
        openItem.Font = new Font(openItem.Font, System.Drawing.FontStyle.Bold);
        var syncItem = new WinFormsApp.ToolStripMenuItem("Sync now");
        syncItem.Click += (_, _) => SyncRequested?.Invoke();
        var helpItem = new WinFormsApp.ToolStripMenuItem("Help");
        helpItem.Click += (_, _) => HelpRequested?.Invoke();
        var exitItem = new WinFormsApp.ToolStripMenuItem("Exit");
        exitItem.Click += (_, _) => ExitRequested?.Invoke();
        menu.Items.Add(openItem);
        menu.Items.Add(syncItem);
        menu.Items.Add(helpItem);
        menu.Items.Add(new WinFormsApp.ToolStripSeparator());
        menu.Items.Add(exitItem);

        _ni = new WinFormsApp.NotifyIcon
        {
            Icon = _icons[TrayIconKind.Idle],
            Text = profile.Length > 0 ? $"{Product.Current.Name} [{profile}]" : (Product.Current.Name ?? ""),
            ContextMenuStrip = menu,
            Visible = true
        };
        _ni.DoubleClick += (_, _) => OpenRequested?.Invoke();
    }

    public void Update(StatusReport st)
    {
        // Swap only on level change, so the tray does not flicker on every poll.
        TrayIconKind kind = TrayPresentation.KindFor(st.Level);
        // If a kind has no cached icon, _kind stays as it was and the icon is left unchanged.
        if (_kind != kind && _icons.TryGetValue(kind, out Icon? ic))
        {
            _ni.Icon = ic;
            _kind = kind;
        }

        // The tooltip must refresh exactly when it changes — re-setting an unchanged value
        // would be pure flicker.
        string tip = TrayPresentation.TooltipFor(st);
        if (tip != _tip)
        {
            try
            {
                _ni.Text = tip;
                // This is recorded only after the assignment succeeds, which is what makes the
                // retry below work.
                _tip = tip;
            }
            catch
            {
                // shell not ready / text too long: retry on the next update
            }
        }
    }

    private static Icon Load(TrayIconKind kind)
    {
        using Stream s = System.Windows.Application.GetResourceStream(IconAssets.UriFor(kind)).Stream;
        // Each icon is requested at the system small-icon size, which suits the notification area.
        return new Icon(s, WinFormsApp.SystemInformation.SmallIconSize);
    }

    public void Dispose()
    {
        // The icon is hidden first so it leaves the notification area; an exception here is
        // swallowed so the rest of the cleanup still runs.
        try { _ni.Visible = false; } catch { }
        _ni.Dispose();
        foreach (Icon ic in _icons.Values)
        {
            ic.Dispose();
        }
        _icons.Clear();
    }
}
