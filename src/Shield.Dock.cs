/*
 * The first dock as Verify reads it: DockWindow is the DockView of the first dock, barItems its
 * pinned entries with their tiles, and Placement the slot and rectangle that Coordinates gives it
 * on a screen. Widgets are read as their dictionary pairs: W is the window, Id the name, Fixed
 * whether its saved Place is locked, and Snap the pair that Paint and SameMonitor take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

partial class Shield {
    partial class DockView {
        public string Side;
        public List<(Entry Entry, Button Tile)> Items = new List<(Entry Entry, Button Tile)>();
        public FrameworkElement Panel => W.Content as FrameworkElement;
        public static implicit operator Window(DockView d) => d?.W;
    }

    List<(Entry Entry, Button Tile)> barItems => docks.Count == 0 ? new List<(Entry Entry, Button Tile)>() : docks[0].Items;

    /// <summary>
    /// Folder windows opened from the dock, by pin; nothing opens one yet.
    /// </summary>
    Dictionary<string, KeyValuePair<string, Window>> startOpen = new Dictionary<string, KeyValuePair<string, Window>>();

    /// <summary>
    /// Set while previews from the bar's entries must not open.
    /// </summary>
    bool previewDisabled;

    /// <summary>
    /// Where a dragged pin would drop and the line that marks it; -1 and null while no drag runs.
    /// </summary>
    int dropIndex = -1;
    FrameworkElement dockLine;

    /// <summary>
    /// Shows the open windows of the entry's program over its tile, as hovering it does.
    /// </summary>
    void ShowPreview(Entry a, Button b) {
        Target[] open = SameApp(WindowsList(), a.Path);
        if (!previewDisabled && open.Length > 0) ShowPreview(b, open, 0);
    }

    /// <summary>
    /// The slot is the alignment's place among Início, Centro and Fim; the rectangle is where
    /// Coordinates puts the first dock's content on that screen.
    /// </summary>
    (int Index, Rect Rect) Placement(System.Drawing.Rectangle screen, int count) {
        FrameworkElement frame = docks[0].Panel;
        frame.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Size size = frame.DesiredSize;
        Point p = Coordinates(new Rect(screen.X / dpi, screen.Y / dpi, screen.Width / dpi, screen.Height / dpi), size.Width, size.Height, false);
        return (Array.IndexOf(new[] { "Início", "Centro", "Fim" }, Config.Align), new Rect(p, size));
    }

    /// <summary>
    /// True when the centre of the area and the centre of the widget fall in the same work area.
    /// </summary>
    bool SameMonitor(double x, double y, double width, double height, KeyValuePair<string, Window> d) {
        return Nearest(x + width / 2, y + height / 2) == Nearest(d.W.Left + d.W.ActualWidth / 2, d.W.Top + d.W.ActualHeight / 2);
    }

    /// <summary>
    /// Fits one widget again at its saved place, or at where it stands when it has none.
    /// </summary>
    void Paint(KeyValuePair<string, Window> d) {
        FitWidget(d.W, Config.Positions.FirstOrDefault(x => x.Name == d.Id) ?? new Place { Name = d.Id, X = d.W.Left, Y = d.W.Top }, false);
    }
}

static class WindowParts {
    extension(Window w) {
        public IntPtr Handle => new WindowInteropHelper(w).Handle;
    }

    extension(KeyValuePair<string, Window> p) {
        public Window W => p.Value;
        public string Id => p.Key;
        public bool Fixed => ((Shield)Application.Current).Config.Positions.Any(x => x.Name == p.Key && x.Locked);
        public KeyValuePair<string, Window> Snap => p;
    }
}
