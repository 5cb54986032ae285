/*
 * Manages one process-wide Windows Forms notification-area icon that stands in for a hidden WPF
 * window. HideToTray records the window as owner, creates the icon lazily through Ensure, shows it
 * and hides the window. A left click or the menu's Open item calls Restore, which brings the
 * window back and hides the icon again. A right click opens a WPF context menu whose Exit item
 * invokes ExitRequested. Dispose clears the icon, menu and owner, and a later HideToTray creates a
 * new icon. Labels come from application resources, and the key itself is used when a label is
 * missing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WpfControls = System.Windows.Controls;

namespace BatchPrintCN;

public static class TrayIcon
{
    private static System.Windows.Forms.NotifyIcon? _icon;
    private static Window? _owner;
    /// <summary>
    /// Set by the host. While it is null, choosing Exit from the menu does nothing.
    /// </summary>
    public static System.Action? ExitRequested;
    private static ContextMenu? _menu;

    public static bool IsCreated => _icon != null;
    public static bool IsVisible => _icon is { Visible: true };
    public static string TipText => L("s.TrayTip");

    public static void HideToTray(Window w)
    {
        if (w == null) return;
        _owner = w;
        Ensure();
        // The tooltip is re-read from resources on every hide, so it follows the current resource
        // value rather than the one present when the icon was created.
        _icon!.Text = TipText;
        _icon.Visible = true;
        w.Hide();
    }

    public static void Restore()
    {
        var w = _owner;
        if (w != null)
        {
            w.Show();
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            w.ShowInTaskbar = true;
            w.Activate();
            // Setting Topmost on and then off raises the window above the others without leaving
            // it pinned on top.
            w.Topmost = true;
            w.Topmost = false;
            try { w.Focus(); } catch { }
        }
        SetVisible(false);
    }

    public static void Dispose()
    {
        try
        {
            if (_icon != null) { _icon.Visible = false; _icon.Dispose(); }
        }
        catch { }
        _icon = null;
        _menu = null;
        _owner = null;
    }

    private static void SetVisible(bool v)
    {
        try { if (_icon != null) _icon.Visible = v; } catch { }
    }

    private static void Ensure()
    {
        // Repeat calls reuse the existing icon. A new one is created only after Dispose has
        // cleared it.
        if (_icon != null) return;
        var ni = new System.Windows.Forms.NotifyIcon();
        try { ni.Icon = LoadIcon(); } catch { }
        ni.Text = TipText;
        // The icon is created hidden, and only HideToTray makes it visible.
        ni.Visible = false;
        ni.MouseClick += (_, e) => HandleClick(e.Button == System.Windows.Forms.MouseButtons.Left);
        _icon = ni;
    }

    private static void HandleClick(bool left)
    {
        if (left) Restore(); else ShowMenu();
    }

    internal static void HandleClickForTest(bool left) => HandleClick(left);

    private static System.Drawing.Icon LoadIcon()
    {
        try
        {
            var p = Path.Combine(AppContext.BaseDirectory, "app.ico");
            if (File.Exists(p)) return new System.Drawing.Icon(p);
        }
        catch { }
        // Used when app.ico is absent or fails to load. The icon associated with the running
        // executable is taken instead.
        return System.Drawing.Icon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName!)!;
    }

    private static ContextMenu BuildMenu()
    {
        var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        var open = new WpfControls.MenuItem { Header = L("s.TrayOpen") };
        open.Click += (_, _) => Restore();
        var exit = new WpfControls.MenuItem { Header = L("s.TrayExit") };
        exit.Click += (_, _) => ExitRequested?.Invoke();
        menu.Items.Add(open);
        menu.Items.Add(new WpfControls.Separator());
        menu.Items.Add(exit);
        return menu;
    }

    private static void ShowMenu()
    {
        // A menu that is still open is reused. Otherwise a fresh menu is built on each right
        // click.
        if (_menu == null || !_menu.IsOpen)
            _menu = BuildMenu();
        _menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        _menu.IsOpen = true;
    }

    internal static ContextMenu MenuForTest() { Ensure(); _menu = BuildMenu(); return _menu; }
    internal static bool IconHandleForTest
    {
        get
        {
            Ensure();
            return _icon != null && _icon.Icon != null && !_icon.Icon.Handle.Equals(IntPtr.Zero);
        }
    }
    internal static bool IconFileForTest => File.Exists(Path.Combine(AppContext.BaseDirectory, "app.ico"));

    private static string L(string key)
    {
        // If there is no running Application or no string resource under the key, the key itself
        // is returned, so labels show the raw key instead of failing.
        try { return System.Windows.Application.Current?.TryFindResource(key) as string ?? key; }
        catch { return key; }
    }
}
