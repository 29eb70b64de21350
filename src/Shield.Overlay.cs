/*
 * When the desktop widgets show, and the desktop layer behind them. RefreshVisibility shows or
 * hides every widget as CanShow allows for the foreground window and runs widgetTimer only while
 * they show; WatchDesktop calls it on every foreground change through a WinEvent hook, and the
 * quiet timer polls it. Dim lays a dark layer over the desktop as a child of the shell window, so
 * the widgets stand out above it; NoDim removes it. Also the few readers the widgets and panels
 * share: the Windows build number, JSON replies, the full-screen test and the work area nearest a
 * point.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

partial class Shield {
    /// <summary>
    /// The dimming layer; desktopChild tells whether it was made a child of the shell's desktop
    /// window, and clickThrough lets clicks pass through it to the desktop (WS_EX_TRANSPARENT).
    /// </summary>
    Window dimLayer;
    bool desktopChild, clickThrough;

    /// <summary>The selected result's picture, which PaintImage paints at the hover size.</summary>
    Image image = new Image();

    [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr child, IntPtr parent);

    /// <summary>
    /// The build number that Windows records, such as 22631; 0 when it cannot be read.
    /// </summary>
    static int ReadBuild() {
        return Convert.ToInt32(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", 0));
    }

    /// <summary>True while the foreground window fills its screen, as a game does.</summary>
    bool Full() { return ScreenFilled(GetForegroundWindow()); }

    /// <summary>The work area, in DIPs, of the screen nearest the point given in DIPs.</summary>
    Rect Nearest(double x, double y) {
        return Area(Array.IndexOf(Forms.Screen.AllScreens, Forms.Screen.FromPoint(new System.Drawing.Point((int)(x * dpi), (int)(y * dpi)))));
    }

    /// <summary>
    /// desktop is true when the desktop, or a window of Shield, has the foreground. Only desktop
    /// mode waits for it, unless the widgets are being edited; a full-screen app hides the widgets
    /// while Quiet is on, but the desktop itself is never taken for one.
    /// </summary>
    bool CanShow(bool desktop) {
        return desktop || !(paused && Config.Quiet) && (Config.WidgetMode != DesktopMode || Config.Edit);
    }

    /// <summary>
    /// Test runs take testDesktop for the foreground test. Returns true when widgetsShown changed,
    /// so the caller can adjust sampling.
    /// </summary>
    bool RefreshVisibility() {
        IntPtr h = GetForegroundWindow(); uint pid; GetWindowThreadProcessId(h, out pid);
        bool show = widgets.Count > 0 && CanShow(test ? testDesktop : IsDesktopSurface(h) || pid == ownProcessId);
        foreach (Window w in widgets.Values) if (w.IsVisible != show) { if (show) w.Show(); else w.Hide(); }
        if (widgetTimer != null) widgetTimer.IsEnabled = show;
        bool changed = show != widgetsShown;
        widgetsShown = show;
        return changed;
    }

    /// <summary>
    /// Hooks EVENT_SYSTEM_FOREGROUND (3) out of context, so the callback runs on this thread; a
    /// burst of changes is coalesced through queuedDesktop into one RefreshVisibility.
    /// </summary>
    void WatchDesktop() {
        foregroundCallback = (hook, evt, hwnd, obj, child, thread, time) => {
            if (queuedDesktop) return;
            queuedDesktop = true;
            Dispatcher.BeginInvoke(new Action(() => { queuedDesktop = false; if (RefreshVisibility()) Sampling(); }));
        };
        foregroundHook = SetWinEventHook(3, 3, IntPtr.Zero, foregroundCallback, 0, 0, 0);
    }

    void DisconnectDesktop() {
        if (foregroundHook != IntPtr.Zero) UnhookWinEvent(foregroundHook);
        foregroundHook = IntPtr.Zero; foregroundCallback = null;
    }

    /// <summary>
    /// Covers the virtual screen with a half-dark layer made a child of the shell's desktop
    /// window, so it lies on the desktop and under every top-level window, the widgets included.
    /// </summary>
    void Dim() {
        dimLayer = Frame("Shield", false, false, false);
        dimLayer.Content = new Border { Background = Alpha(Brushes.Black, .5), Width = SystemParameters.VirtualScreenWidth, Height = SystemParameters.VirtualScreenHeight };
        dimLayer.Left = dimLayer.Top = 0;
        IntPtr h = new WindowInteropHelper(dimLayer).EnsureHandle();
        if (clickThrough) SetWindowLongPtr(h, -20, new IntPtr(GetWindowLongPtr(h, -20).ToInt64() | Native.ExtendedStyles.Transparent));
        desktopChild = SetParent(h, GetShellWindow()) != IntPtr.Zero;
        dimLayer.Show();
    }

    void NoDim() { Dismiss(ref dimLayer); desktopChild = false; }

    /// <summary>Completes once no picture waits for the icon worker.</summary>
    async Task Remaining() { while (waiting.Count > 0) await Task.Delay(50); }

    /// <summary>The line the background-apps panel shows when no tile is listed.</summary>
    static string NoAppsText(List<NotificationArea.Entry> living, string term) {
        return living.Count == 0 ? "Nenhum aplicativo em segundo plano" : "Nenhum aplicativo corresponde a “" + term + "”";
    }

    /// <summary>
    /// Gets a JSON reply as dynamic: objects answer their keys as members, null when absent, and
    /// arrays stay arrays.
    /// </summary>
    static async Task<dynamic> Json(Uri uri) {
        return JsonValue.Of(new JavaScriptSerializer().DeserializeObject(await web.GetStringAsync(uri)));
    }

    sealed class JsonValue : DynamicObject {
        readonly Dictionary<string, object> values;
        JsonValue(Dictionary<string, object> values) { this.values = values; }

        public static object Of(object v) {
            var map = v as Dictionary<string, object>;
            if (map != null) return new JsonValue(map);
            var list = v as object[];
            return list != null ? Array.ConvertAll(list, Of) : v;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result) {
            object v;
            result = values.TryGetValue(binder.Name, out v) ? Of(v) : null;
            return true;
        }
    }
}
