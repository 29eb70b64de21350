/*
 * The notification-area icon of the app. InitTray creates it at start outside test runs;
 * CreateTray is also called on demand and leaves tray null if the icon cannot be made. A left click
 * opens the search and a right click opens TrayMenu, a small borderless menu at the cursor.
 * TrayText is the tooltip, with the ACPI temperature when that option is on. TrayDetails shows the
 * detail card of one entry of the background-apps panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

internal partial class Shield {
    void InitTray() {
        if (!test) CreateTray();
    }

    void CreateTray() {
        try {
            var t = new System.Windows.Forms.NotifyIcon { Icon = icon, Text = TrayText(), Visible = true };
            t.MouseUp += (s, e) => {
                if (exiting) return;
                if (e.Button == System.Windows.Forms.MouseButtons.Right) TrayMenu();
                else if (e.Button == System.Windows.Forms.MouseButtons.Left) Search();
            };
            tray = t;
        } catch (Exception e) { Settings.Log("Bandeja: " + e.Message); }
    }

    void StopTray() {
        if (trayWindow != null) Dismiss(ref trayWindow);
        if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; }
    }

    /// <summary>
    /// NotifyIcon text is limited to 63 characters; the name and the thermal line stay well under it.
    /// </summary>
    string TrayText() {
        return Config.GpuTemperature ? "Jalmevio Shield\n" + Thermal() : "Jalmevio Shield";
    }

    /// <summary>
    /// Opens the tray menu above and beside the cursor, kept inside the work area. Losing focus
    /// closes it; only the current menu clears trayWindow.
    /// </summary>
    void TrayMenu() {
        if (trayWindow != null) Dismiss(ref trayWindow);
        var box = new StackPanel { Margin = SymmetricThickness(2, 4) };
        Add(box, Item("\uE721", "Shield Search", Search, false),
            Item("\uE713", "Configurações", () => { Dismiss(ref trayWindow); OpenMain(); }, false),
            Rule(false),
            Item("\uE7E8", "Sair do Shield", Quit, false));
        Window w = trayWindow = new Window {
            Title = "Jalmevio Shield", WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = false, Topmost = true, AllowsTransparency = true, Background = Brushes.Transparent, Left = -20000, Top = -20000,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Content = new Border { Background = bg, BorderBrush = line, BorderThickness = new Thickness(1), Padding = SymmetricThickness(8, 8), MinWidth = 240, Child = box }
        };
        Auxiliary(w);
        w.Deactivated += (s, e) => { if (w == trayWindow) Dismiss(ref trayWindow); };
        w.Show();
        w.UpdateLayout();
        Rect area = Area(-1);
        var cursor = System.Windows.Forms.Cursor.Position;
        w.Left = Math.Max(area.Left, Math.Min(cursor.X / dpi, area.Right - w.ActualWidth));
        w.Top = Math.Max(area.Top, Math.Min(cursor.Y / dpi, area.Bottom) - w.ActualHeight);
        w.Activate();
    }

    /// <summary>
    /// Replaces the background-apps panel with the card from TrayActions. close dismisses this card
    /// (it becomes backgroundWindow); back returns to the list; Open or exit go through TrayCommand.
    /// </summary>
    void TrayDetails(NotificationArea.Entry icon, Action back, Action close) {
        Window card = null;
        var box = TrayActions(icon, () => { close(); back(); }, exit => { close(); TrayCommand(icon, exit); });
        card = new Window {
            Width = 352, SizeToContent = SizeToContent.Height, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Topmost = true,
            AllowsTransparency = true, Background = Brushes.Transparent,
            Content = new Border { Background = bg, BorderBrush = line, BorderThickness = new Thickness(1), Padding = SymmetricThickness(20, 18), Child = box }
        };
        SetSystemMenu(card);
        BackgroundWindow(card, ignored => { close(); back(); });
        card.Closed += (s, e) => { if (ReferenceEquals(card, backgroundWindow)) backgroundWindow = null; };
        backgroundWindow = card;
        card.Show(); card.Activate();
    }
}
