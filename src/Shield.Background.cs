/*
 * Window setup and keyboard/arrow reordering for the background-apps panel built in Shield.cs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

internal partial class Shield : Application {
    /// <summary>
    /// Keeps the panel off the taskbar, places it like the main window and lets Escape or the
    /// Back key run back with the panel.
    /// </summary>
    void BackgroundWindow(Window w, Action<Window> back) {
        Auxiliary(w);
        w.PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape || e.Key == Key.BrowserBack) { e.Handled = true; back(w); } };
        PlaceWindow(w, Area(-1), 0.5);
    }

    /// <summary>
    /// Moves entry one place up (delta -1) or down (+1) among the named tray icons. The panel box
    /// is disabled while the drag runs; a refused move is reported.
    /// </summary>
    async Task<bool> BackgroundMove(NotificationArea.Entry entry, int delta, StackPanel box, Button anchorButton) {
        List<NotificationArea.Entry> list = await NotificationArea.ReadAsync();
        NotificationArea.Entry now = NotificationArea.Resolve(list, entry);
        int position = now == null ? -1 : list.Where(x => x.Order >= 0).OrderBy(x => x.Order).ToList().IndexOf(now);
        bool moved = false;
        box.IsEnabled = false;
        try { if (position >= 0 && position + delta >= 0) moved = await NotificationArea.MoveAsync(now.Index, position + delta); }
        finally { box.IsEnabled = true; }
        if (!moved) Notice("A bandeja não permitiu mover " + TrayLabel(entry.Name) + ".");
        return moved;
    }
}
