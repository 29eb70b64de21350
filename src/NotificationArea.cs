/*
 * Reads the taskbar notification area through UI Automation: the icons of the taskbar's own
 * toolbar (Shell_TrayWnd > TrayNotifyWnd > SysPager > ToolbarWindow32) come first, then those of
 * the overflow window (NotifyIconOverflowWindow > ToolbarWindow32). When the classic toolbar is
 * missing, the XAML tray of the bar is searched for NotifyItemIcon buttons instead. Clicks go
 * through the Invoke pattern, or through mouse input for right and double clicks and drags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using Drawing = System.Drawing;

internal static class NotificationArea {
    /// <summary>
    /// One tray icon. Index is its position in the whole read (taskbar first, then overflow) and
    /// Order its position among the named icons, or -1 for an unnamed one.
    /// </summary>
    internal class Entry {
        public string Name = "";
        public int Order = -1, Index;
        public bool CanMove, Overflow;
        public IntPtr Bar;
        public Drawing.Rectangle Bounds;
        internal AutomationElement Element;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindWindow(string cls, string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string name);
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern void mouse_event(uint flags, uint dx, uint dy, uint data, UIntPtr extra);
    private const uint LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008, RightUp = 0x0010;

    private static readonly List<EventHandler> watchers = new List<EventHandler>();
    private static Timer poll;
    private static string snapshot;

    /// <summary>
    /// The toolbar that holds the icons of a tray window, or the window itself when it has no
    /// classic toolbar.
    /// </summary>
    private static IntPtr Toolbar(IntPtr top, bool overflow) {
        if (top == IntPtr.Zero) return IntPtr.Zero;
        IntPtr parent = overflow ? top : FindWindowEx(FindWindowEx(top, IntPtr.Zero, "TrayNotifyWnd", null), IntPtr.Zero, "SysPager", null);
        IntPtr bar = parent == IntPtr.Zero ? IntPtr.Zero : FindWindowEx(parent, IntPtr.Zero, "ToolbarWindow32", null);
        return bar == IntPtr.Zero ? top : bar;
    }

    internal static List<Entry> Read() {
        var list = new List<Entry>();
        int order = 0;
        foreach (bool overflow in new[] { false, true }) {
            IntPtr top = FindWindow(overflow ? "NotifyIconOverflowWindow" : "Shell_TrayWnd", null);
            IntPtr bar = Toolbar(top, overflow);
            if (bar == IntPtr.Zero) continue;
            AutomationElement root;
            try { root = AutomationElement.FromHandle(bar); } catch (ElementNotAvailableException) { continue; }
            Condition buttons = bar == top
                ? new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button), new PropertyCondition(AutomationElement.AutomationIdProperty, "NotifyItemIcon"))
                : (Condition)new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button);
            foreach (AutomationElement button in root.FindAll(bar == top ? TreeScope.Descendants : TreeScope.Children, buttons)) {
                try {
                    string name = button.Current.Name ?? "";
                    System.Windows.Rect r = button.Current.BoundingRectangle;
                    var entry = new Entry { Name = name, Bar = bar, Index = list.Count, Overflow = overflow, Element = button,
                        Order = string.IsNullOrWhiteSpace(name) ? -1 : order++ };
                    if (!r.IsEmpty && r.Width > 0 && r.Height > 0) entry.Bounds = new Drawing.Rectangle((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
                    // Only an icon that is on screen can be pressed and dragged.
                    entry.CanMove = !entry.Bounds.IsEmpty && !button.Current.IsOffscreen;
                    list.Add(entry);
                } catch (ElementNotAvailableException) { }
            }
        }
        return list;
    }

    internal static Task<List<Entry>> ReadAsync() { return Task.Run(() => Read()); }

    /// <summary>
    /// An entry is the same item when its bar, index and name are unchanged.
    /// </summary>
    internal static bool Matches(Entry a, Entry b) {
        return a != null && b != null && a.Bar == b.Bar && a.Index == b.Index && a.Name == b.Name;
    }

    /// <summary>
    /// Returns the item that matches entry exactly, or else the only item with its bar and name;
    /// null when there is none or more than one.
    /// </summary>
    internal static Entry Resolve(List<Entry> list, Entry entry) {
        Entry same = list.FirstOrDefault(x => Matches(x, entry));
        if (same != null) return same;
        var moved = list.Where(x => x.Bar == entry.Bar && x.Name == entry.Name).Take(2).ToList();
        return moved.Count == 1 ? moved[0] : null;
    }

    private static Drawing.Point Center(Entry e) { return new Drawing.Point(e.Bounds.Left + e.Bounds.Width / 2, e.Bounds.Top + e.Bounds.Height / 2); }

    private static void Press(Entry e, uint down, uint up, int times) {
        Drawing.Point p = Center(e);
        SetCursorPos(p.X, p.Y);
        for (int i = 0; i < times; i++) { mouse_event(down, 0, 0, 0, UIntPtr.Zero); mouse_event(up, 0, 0, 0, UIntPtr.Zero); }
    }

    /// <summary>
    /// Clicks the current form of icon: a plain left click through the Invoke pattern, a right or
    /// double click by mouse input at its centre. False when the icon is gone or cannot be reached.
    /// </summary>
    internal static bool Click(Entry icon, bool right, bool twice = false) {
        Entry now = Resolve(Read(), icon);
        if (now == null) return false;
        if (!right && !twice && now.Element.TryGetCurrentPattern(InvokePattern.Pattern, out object pattern)) {
            ((InvokePattern)pattern).Invoke();
            return true;
        }
        if (now.Bounds.IsEmpty) return false;
        if (right) Press(now, RightDown, RightUp, 1); else Press(now, LeftDown, LeftUp, twice ? 2 : 1);
        return true;
    }

    /// <summary>
    /// Opens the icon's own context menu.
    /// </summary>
    internal static bool Show(Entry icon) { return Click(icon, true); }

    /// <summary>
    /// Invokes the first item of an open context menu whose caption, without its access key and
    /// shortcut, equals one of names. The owner of icon opened that menu through Show.
    /// </summary>
    internal static bool Choose(Entry icon, params string[] names) {
        var menus = AutomationElement.RootElement.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Menu));
        foreach (AutomationElement menu in menus) {
            foreach (AutomationElement item in menu.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.MenuItem))) {
                string caption = item.Current.Name.Split('\t')[0].Replace("&", "").Trim();
                if (!names.Any(n => caption.Equals(n, StringComparison.OrdinalIgnoreCase))) continue;
                if (!item.TryGetCurrentPattern(InvokePattern.Pattern, out object pattern)) continue;
                ((InvokePattern)pattern).Invoke();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Drags the icon at sourceIndex onto the named icon at position before, on the same bar, with
    /// the left button held.
    /// </summary>
    internal static async Task<bool> MoveAsync(int sourceIndex, int before) {
        List<Entry> list = await ReadAsync();
        Entry source = list.FirstOrDefault(x => x.Index == sourceIndex);
        Entry target = list.Where(x => x.Order >= 0).OrderBy(x => x.Order).ElementAtOrDefault(before);
        if (source == null || target == null || source == target || !source.CanMove || !target.CanMove || source.Bar != target.Bar) return false;
        Drawing.Point from = Center(source), to = Center(target);
        SetCursorPos(from.X, from.Y);
        mouse_event(LeftDown, 0, 0, 0, UIntPtr.Zero);
        for (int step = 1; step <= 10; step++) {
            await Task.Delay(20);
            SetCursorPos(from.X + (to.X - from.X) * step / 10, from.Y + (to.Y - from.Y) * step / 10);
        }
        await Task.Delay(60);
        mouse_event(LeftUp, 0, 0, 0, UIntPtr.Zero);
        await Task.Delay(150);
        return true;
    }

    private static string Signature(List<Entry> list) { return string.Join("\n", list.Select(x => x.Bar + "|" + x.Name + "|" + x.Bounds)); }

    private static void Raise() {
        EventHandler[] all;
        lock (watchers) all = watchers.ToArray();
        foreach (EventHandler h in all) h(null, EventArgs.Empty);
    }

    /// <summary>
    /// While at least one handler is registered, the tray is read every 1.5 s and the handlers run
    /// on a pool thread whenever the icons, names or places changed.
    /// </summary>
    internal static void Watch(EventHandler changed) {
        lock (watchers) {
            watchers.Add(changed);
            if (poll != null) return;
            snapshot = null;
            poll = new Timer(_ => {
                string now;
                try { now = Signature(Read()); } catch (Exception) { return; }
                // The first read only records the state the panel was built from.
                string before = Interlocked.Exchange(ref snapshot, now);
                if (before == null || before == now) return;
                Raise();
            }, null, 1500, 1500);
        }
    }

    internal static void Unwatch(EventHandler changed) {
        lock (watchers) {
            watchers.Remove(changed);
            if (watchers.Count > 0 || poll == null) return;
            poll.Dispose(); poll = null;
        }
    }

    /// <summary>
    /// Hands a fresh read to the watchers when it differs from the last one they saw, so an open
    /// panel redraws itself. False when nothing changed.
    /// </summary>
    internal static bool NotifyChanged(List<Entry> entries) {
        string now = Signature(entries);
        if (now == Interlocked.Exchange(ref snapshot, now)) return false;
        lock (watchers) if (watchers.Count == 0) return false;
        Raise();
        return true;
    }
}

/// <summary>
/// The tray icons whose program is running: an icon's label has to name a running process, by its
/// executable name, file description or main window title.
/// </summary>
internal static class TrayLive {
    internal static List<NotificationArea.Entry> Cached;
    /// <summary>
    /// File descriptions by process id, read once per process because opening the main module is slow.
    /// </summary>
    private static readonly Dictionary<int, string> descriptions = new Dictionary<int, string>();

    private static bool Names(string label, string name) {
        return !string.IsNullOrWhiteSpace(name) && name.Length > 2
            && (label.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase) || label.StartsWith(name.Trim() + " ", StringComparison.OrdinalIgnoreCase));
    }

    internal static Task<List<NotificationArea.Entry>> LivingAsync() {
        return Task.Run(() => {
            var names = new List<string>();
            foreach (Process p in Process.GetProcesses()) {
                try {
                    names.Add(p.ProcessName);
                    names.Add(p.MainWindowTitle);
                    lock (descriptions) if (!descriptions.ContainsKey(p.Id)) descriptions[p.Id] = p.MainModule.FileVersionInfo.FileDescription;
                } catch (Exception) { } finally { p.Dispose(); }
            }
            lock (descriptions) names.AddRange(descriptions.Values);
            var living = NotificationArea.Read().Where(e => {
                string label = e.Name.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim() ?? "";
                return names.Any(n => Names(label, n));
            }).ToList();
            if (living.Count > 0) Cached = living;
            return living;
        });
    }
}
