/*
 * Win32 interop that the other parts call. Native answers style questions about a window handle:
 * Of reads the style and extended style, and the nested constant classes name the bits and the
 * GetWindow relation the checks compare against. The Shield part adds the process, key-state and
 * appbar calls and constants, the desktop surface test and the system menu of a borderless window.
 * Strip is one dock's appbar reservation, WinBinding the Windows-key binding that SyncWin creates,
 * and WinGesture the key logic that decides when a Win press counts as a lone tap.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

internal static partial class Native {
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern IntPtr GetWindowLongPtr(IntPtr h, int index);

    /// <summary>
    /// GetWindow commands. Top-level windows have no parent, so the owner (GW_OWNER, 4) is the
    /// relation a floating window must not have.
    /// </summary>
    internal static class WindowRelation {
        public const uint Owner = 4;
    }

    internal static class WindowStyles {
        public const long Child = 0x40000000L;
    }

    internal static class ExtendedStyles {
        public const long Transparent = 0x20L, Toolwindow = 0x80L, Layered = 0x80000L, Noactivate = 0x8000000L;
    }

    internal struct Styles { public long Style, Extended; }

    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, uint msg, IntPtr wParam, IntPtr lParam);

    /// <summary>A window handle that HandleMessage sends to.</summary>
    internal struct Window { public IntPtr Handle; public Window(IntPtr h) { Handle = h; } }

    /// <summary>A drag is a mouse move with the left button down (WM_MOUSEMOVE, MK_LBUTTON); Resume is its release (WM_LBUTTONUP).</summary>
    internal enum WindowMessage : uint { Dragging = 0x200, Resume = 0x202 }
    internal enum DragFlag { Cursor = 1 }

    /// <summary>MAKELPARAM of the point: x in the low word, y in the high word.</summary>
    internal static IntPtr Pack(Point p) { return new IntPtr(((int)p.Y << 16) | ((int)p.X & 0xFFFF)); }

    internal static IntPtr HandleMessage(Window w, WindowMessage msg, IntPtr wParam, IntPtr lParam) { return SendMessage(w.Handle, (uint)msg, wParam, lParam); }

    /// <summary>A message left to default handling answers 0.</summary>
    internal static bool IsCallbackSafe(IntPtr result) { return result == IntPtr.Zero; }

    /// <summary>
    /// Reads GWL_STYLE (-16) and GWL_EXSTYLE (-20) of the window.
    /// </summary>
    internal static Styles Of(IntPtr h) {
        return new Styles { Style = GetWindowLongPtr(h, -16).ToInt64(), Extended = GetWindowLongPtr(h, -20).ToInt64() };
    }
}

internal partial class Shield {
    [StructLayout(LayoutKind.Sequential)] private struct FILETIME { public uint Low; public uint High; }

    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetProcessTimes(IntPtr process, out FILETIME created, out FILETIME exited, out FILETIME kernel, out FILETIME user);

    const uint ABM_NEW = 0, ABM_REMOVE = 1, ABM_QUERYPOS = 2, ABM_SETPOS = 3;
    const uint ABE_LEFT = 0, ABE_TOP = 1, ABE_RIGHT = 2;

    /// <summary>
    /// Progman and WorkerW are the classes of the desktop window and the wallpaper layer behind it.
    /// </summary>
    static bool DesktopClass(string name) { return name == "Progman" || name == "WorkerW"; }

    static bool IsDesktopSurface(IntPtr h) {
        StringBuilder name = new StringBuilder(64);
        return GetClassName(h, name, name.Capacity) > 0 && DesktopClass(name.ToString());
    }

    /// <summary>
    /// A borderless window has no system menu, so WS_SYSMENU (0x80000) is added to its style once
    /// the handle exists; Alt+Space then opens the window menu.
    /// </summary>
    static void SetSystemMenu(Window w) {
        w.SourceInitialized += (s, e) => {
            IntPtr handle = new WindowInteropHelper(w).Handle;
            SetWindowLongPtr(handle, -16, new IntPtr(GetWindowLongPtr(handle, -16).ToInt64() | 0x80000L));
        };
    }

    /// <summary>
    /// One dock's appbar. AttachStrip fills data, source and hook and sets registered; Reserve keeps
    /// the last rectangle, thickness and offset. busy and queued keep repositioning from re-entering
    /// or piling up. Dispose removes the hook and the reservation, and a second call does nothing.
    /// </summary>
    sealed class Strip : IDisposable {
        public StripData data;
        public HwndSource source;
        public HwndSourceHook hook;
        public bool registered, busy, queued;
        public int offset, thickness;

        public void Dispose() {
            if (source != null && hook != null && !source.IsDisposed) source.RemoveHook(hook);
            hook = null;
            if (registered) { registered = false; SHAppBarMessage(ABM_REMOVE, ref data); }
        }
    }

    partial class DockView {
        public Strip strip = new Strip();
    }
}

/// <summary>
/// Step gets each key event (virtual key, pressed, another modifier already down) and returns true
/// only for the release of a Win key (91 or 92) that was pressed with no modifier and with no other
/// key pressed while it was held.
/// </summary>
internal sealed class WinGesture {
    private int held;
    private bool spoiled;

    public bool Step(int key, bool down, bool modifier) {
        if ((key == 91 || key == 92) && (held == 0 || held == key)) {
            if (down) {
                // A repeated key-down while held changes nothing.
                if (held == key) return false;
                held = key;
                spoiled = modifier;
                return false;
            }
            if (held != key) return false;
            bool lone = !spoiled;
            held = 0;
            spoiled = false;
            return lone;
        }
        if (held != 0 && down) spoiled = true;
        return false;
    }
}

/// <summary>
/// A low-level keyboard hook (WH_KEYBOARD_LL) on the creating thread, which must pump messages.
/// A lone Win tap calls the action instead of opening Start: the real Win release is swallowed,
/// and an unassigned key (0xE8) is tapped before the release is sent again, so the shell sees a
/// combination. Injected events pass through untouched. Active is false if the hook was refused.
/// </summary>
internal sealed class WinBinding : IDisposable {
    private delegate IntPtr KeyboardProc(int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int id, KeyboardProc proc, IntPtr module, uint thread);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern void keybd_event(byte key, byte scan, uint flags, UIntPtr extra);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);

    private const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
    private const uint LLKHF_INJECTED = 0x10, KEYEVENTF_EXTENDEDKEY = 1, KEYEVENTF_KEYUP = 2;

    private readonly Action tap;
    private readonly WinGesture gesture = new WinGesture();
    // Kept in a field so the garbage collector cannot reclaim the delegate the hook calls.
    private readonly KeyboardProc proc;
    private IntPtr hook;

    public WinBinding(Action tap) {
        this.tap = tap;
        proc = OnKey;
        hook = SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(null), 0);
    }

    public bool Active { get { return hook != IntPtr.Zero; } }

    private IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam) {
        int msg = wParam.ToInt32();
        // KBDLLHOOKSTRUCT: vkCode at 0, flags at 8.
        if (code >= 0 && (msg == WM_KEYDOWN || msg == WM_KEYUP || msg == WM_SYSKEYDOWN || msg == WM_SYSKEYUP) &&
            ((uint)Marshal.ReadInt32(lParam, 8) & LLKHF_INJECTED) == 0) {
            int key = Marshal.ReadInt32(lParam);
            bool down = msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN;
            // Shift (0x10), Ctrl (0x11) or Alt (0x12) already down when Win goes down.
            bool modifier = down && (GetAsyncKeyState(0x10) < 0 || GetAsyncKeyState(0x11) < 0 || GetAsyncKeyState(0x12) < 0);
            if (gesture.Step(key, down, modifier)) {
                keybd_event(0xE8, 0, 0, UIntPtr.Zero);
                keybd_event(0xE8, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                keybd_event((byte)key, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, UIntPtr.Zero);
                tap();
                return new IntPtr(1);
            }
        }
        return CallNextHookEx(hook, code, wParam, lParam);
    }

    public void Dispose() {
        if (hook != IntPtr.Zero) { UnhookWindowsHookEx(hook); hook = IntPtr.Zero; }
    }
}
