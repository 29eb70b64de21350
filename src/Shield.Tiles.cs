/*
 * What the dock's app tiles, the search's Enter key and the media buttons call. A pinned tile
 * brings its running window forward through TargetMatchesPath, or opens its entry; running windows
 * of ExcludedApp get no tile of their own; Focus activates the dock before a tile's menu opens;
 * Activate opens the selected result; AppIcon is the small clickable icon tile of the widgets.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

partial class Shield {
    /// <summary>
    /// A window belongs to a path when its executable is that path, compared without regard to
    /// case.
    /// </summary>
    static bool TargetMatchesPath(Target t, string path) { return string.Equals(t.Path, path, StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// The window list may have changed since the tile was drawn, so the running window is looked
    /// up again by the resolved path; the tile's own target is the fallback. Without one, the pin
    /// is opened.
    /// </summary>
    void OpenPinned(string pin, Entry x, string path, Target t) {
        t = targets.FirstOrDefault(item => TargetMatchesPath(item, path)) ?? t;
        if (t != null) ActivateTarget(t); else Open(x, false);
    }

    /// <summary>
    /// Explorer has its own fixed tile in every dock, so its windows are not added again.
    /// </summary>
    static bool ExcludedApp(string path) { return string.Equals(path, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// Docks are shown without activation. The dock under the pointer is activated, so the menu
    /// that opens next takes the keyboard and closes on a click elsewhere.
    /// </summary>
    void Focus() {
        DockView d = docks.FirstOrDefault(item => item.W.IsMouseOver);
        if (d != null) d.W.Activate();
    }

    /// <summary>
    /// Opens the selected result; nothing happens while no result is selected.
    /// </summary>
    void Activate() {
        Entry x = results.SelectedItem as Entry;
        if (x != null) Open(x, false);
    }

    /// <summary>
    /// A Config.Size square with corners of the given radius, showing the entry's picture or, with
    /// no entry, the glyph; a left click runs click.
    /// </summary>
    Border AppIcon(Entry x, string glyph, Action click, double radius) {
        FrameworkElement content = x != null ? Picture(x, Config.Size * .7) : CreateIcon(glyph, Config.Size * .5);
        content.HorizontalAlignment = HorizontalAlignment.Center;
        Border b = Box(content, panel, radius, line);
        b.Width = b.Height = Config.Size; b.Cursor = Cursors.Hand;
        b.MouseLeftButtonUp += delegate { click(); };
        return b;
    }
}
