/*
 * Hides the Windows taskbar under a lease and makes sure it comes back. Acquire records the
 * current app-bar state and a random key in a per-session file, starts this same executable with
 * --guard, and waits for the guard's ready event. It then turns on auto-hide and hides every
 * taskbar window owned by the shell process, and a WinEvent hook hides any bar the shell shows
 * again. Release restores the recorded state, deletes the file and signals the guard to stop; if
 * the owner dies first, the guard restores the state itself. Counters separately samples disk idle
 * time and graphics engine load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

internal partial class Shield : Application {
    [StructLayout(LayoutKind.Sequential)] private struct Bounds { public int Left; public int Top; public int Right; public int Bottom; }
    private delegate void DesktopChanged(IntPtr hook, uint evt, IntPtr hwnd, int obj, int child, uint thread, uint time);
    private delegate bool EachWindow(IntPtr h, IntPtr param);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Info {
        public IntPtr Icon; public int Index; public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string Type;
    }

    /// <summary>
    /// Explicit offsets follow the 64-bit INPUT layout for a keyboard event: type at 0, the union
    /// from 8, and Size 40 covering the whole union.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct KeyStroke {
        [FieldOffset(0)] public uint Kind;
        [FieldOffset(8)] public ushort Code;
        [FieldOffset(12)] public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Memory {
        public uint length, load;
        public ulong total, free, pageTotal, pageFree, virtualTotal, virtualFree, extended;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StripData {
        public uint cb; public IntPtr hwnd; public uint callback, edge;
        public int left, top, right, bottom; public IntPtr param;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ThumbProps {
        public uint flags; public Bounds dest, source; public byte opacity; public int visible, client;
    }

    [StructLayout(LayoutKind.Sequential)] private struct ThumbSize { public int width, height; }
}

/// <summary>
/// Holds at most one lease per process: guard is non-null while a helper runs, and the state file
/// exists while a change waits to be undone.
/// </summary>
internal static class Desktop {
    private delegate bool Callback(IntPtr h, IntPtr extra);
    private delegate void EventProc(IntPtr hook, uint evt, IntPtr hwnd, int obj, int child, uint tid, uint time);

    [StructLayout(LayoutKind.Sequential)]
    private struct Data {
        public uint Size;
        public IntPtr Window;
        public uint callback;
        public uint edge;
        public int left;
        public int top;
        public int right;
        public int bottom;
        public IntPtr param;
    }

    [DllImport("shell32.dll")] private static extern UIntPtr SHAppBarMessage(uint msg, ref Data data);
    [DllImport("user32.dll")] private static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint id);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, StringBuilder buffer, int max);
    [DllImport("user32.dll")] private static extern bool EnumWindows(Callback cb, IntPtr extra);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(IntPtr h, int mode);
    [DllImport("user32.dll")] private static extern IntPtr SetWinEventHook(uint first, uint last, IntPtr dll, EventProc callback, uint pid, uint tid, uint flags);
    [DllImport("user32.dll")] private static extern bool UnhookWinEvent(IntPtr hook);

    private static readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalmevio Storm", "Shield");
    /// <summary>
    /// One file per Windows session, holding the original state bits and the lease key separated by
    /// a bar.
    /// </summary>
    private static readonly string file = Path.Combine(root, "desktop-" + Process.GetCurrentProcess().SessionId + ".state");
    private static Process guard;
    private static EventWaitHandle stop;
    private static IntPtr observer = IntPtr.Zero;
    private static uint ownerPid;
    /// <summary>
    /// Kept in a static field so the garbage collector cannot reclaim the delegate while the native
    /// hook still calls it.
    /// </summary>
    private static readonly EventProc onShow = OnShow;

    /// <summary>
    /// Dock slots per screen edge, one for each alignment (Início, Centro, Fim).
    /// </summary>
    internal const uint Slots = 3;
    internal static bool Pending { get { return File.Exists(file); } }
    internal static bool Lease { get { return guard != null; } }
    internal static bool Accessible { get { return Bars().Length > 0; } }

    /// <summary>
    /// Message 4 (ABM_GETSTATE) reads the app-bar state; the mask keeps auto-hide (1) and
    /// always-on-top (2), so the result is 0 to 3.
    /// </summary>
    private static uint State() {
        Data data = new Data { Size = (uint)Marshal.SizeOf(typeof(Data)) };
        return (uint)SHAppBarMessage(4, ref data).ToUInt64() & 3U;
    }

    private static void Set(uint bits) {
        Data data = new Data { Size = (uint)Marshal.SizeOf(typeof(Data)), param = new IntPtr(bits) };
        SHAppBarMessage(10, ref data);
    }

    /// <summary>
    /// A window counts only if it has a primary or secondary tray class and belongs to the shell
    /// process; a zero shell id matches nothing.
    /// </summary>
    private static bool IsBar(IntPtr h, uint shell) {
        StringBuilder name = new StringBuilder(96);
        GetClassName(h, name, name.Capacity);
        uint pid;
        GetWindowThreadProcessId(h, out pid);
        return shell != 0 && pid == shell && (name.ToString() == "Shell_TrayWnd" || name.ToString() == "Shell_SecondaryTrayWnd");
    }

    private static IntPtr[] Bars() {
        uint shell;
        GetWindowThreadProcessId(GetShellWindow(), out shell);
        List<IntPtr> found = new List<IntPtr>();
        if (shell != 0)
            EnumWindows((h, p) => { if (IsBar(h, shell)) found.Add(h); return true; }, IntPtr.Zero);
        return found.ToArray();
    }

    /// <summary>
    /// Sends show-without-activate (8) or hide (0) only to bars not already in that state.
    /// ShowWindowAsync returns at once, so this polls 20 times at 25 ms, about half a second; false
    /// means no bars or not all settled.
    /// </summary>
    private static bool Show(bool visible) {
        IntPtr[] bars = Bars();
        if (bars.Length == 0) return false;
        foreach (IntPtr h in bars) if (IsWindowVisible(h) != visible) ShowWindowAsync(h, visible ? 8 : 0);
        for (int i = 0; i < 20; i++) {
            if (bars.All(h => IsWindowVisible(h) == visible)) return true;
            Thread.Sleep(25);
        }
        return false;
    }

    /// <summary>
    /// obj 0 and child 0 limit this to whole windows; a stale hook, a null window or a lost lease
    /// is ignored. A taskbar the shell shows again is hidden at once.
    /// </summary>
    private static void OnShow(IntPtr hook, uint evt, IntPtr h, int obj, int child, uint tid, uint time) {
        if (hook != observer || observer == IntPtr.Zero || obj != 0 || child != 0 || h == IntPtr.Zero || !Lease) return;
        if (IsBar(h, ownerPid) && IsWindowVisible(h)) ShowWindowAsync(h, 0);
    }

    /// <summary>
    /// Fields are cleared before unhooking so a callback arriving meanwhile fails the observer
    /// check in OnShow.
    /// </summary>
    private static void StopObserving() {
        IntPtr hook = observer;
        observer = IntPtr.Zero;
        ownerPid = 0;
        if (hook != IntPtr.Zero) UnhookWinEvent(hook);
    }

    /// <summary>
    /// Hooks show events (0x8002) from the shell process only, out of context, so callbacks arrive
    /// on this thread's message loop. If the shell restarted under a new id, the old hook is
    /// dropped and a new one made.
    /// </summary>
    private static void Observe() {
        uint shell;
        GetWindowThreadProcessId(GetShellWindow(), out shell);
        if (shell == ownerPid) return;
        StopObserving();
        ownerPid = shell;
        if (shell != 0) observer = SetWinEventHook(0x8002, 0x8002, IntPtr.Zero, onShow, shell, 0, 0);
    }

    private static string Event(string key, string what) { return "Local\\Jalmevio.Shield." + key + "." + what; }

    /// <summary>
    /// Returns true when nothing is left to restore. With an owner key, a file from another lease
    /// is left alone and counted as done. For example, text 0|ab12 shows all bars, clears auto-hide
    /// if it is set, then deletes the file. A bad number, a failed show or any exception keeps the
    /// file and returns false.
    /// </summary>
    internal static bool Recover(string owner = null) {
        if (!Pending) return true;
        try {
            string[] parts = File.ReadAllText(file).Split('|');
            if (owner != null && (parts.Length != 2 || parts[1] != owner)) return true;
            uint original;
            if (!uint.TryParse(parts[0], out original) || original > 3) return false;
            if (!Show(true)) return false;
            // Only the auto-hide bit is compared; the set writes the whole recorded value, and the
            // second check confirms that it took.
            if ((State() & 1) != (original & 1)) Set(original);
            if ((State() & 1) != (original & 1)) return false;
            File.Delete(file);
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// a[1] is the owner's process id and a[2] the lease key. Exit code 2 means bad arguments, no
    /// state file, or an owner from another session or executable. 0 means restored, and 1 means
    /// restoring kept failing or something threw.
    /// </summary>
    internal static int Guard(string[] a) {
        try {
            if (a.Length != 3 || !Pending) return 2;
            using (Process owner = Process.GetProcessById(int.Parse(a[1])))
            using (EventWaitHandle ready = EventWaitHandle.OpenExisting(Event(a[2], "ready")))
            using (EventWaitHandle quit = EventWaitHandle.OpenExisting(Event(a[2], "stop"))) {
                if (owner.SessionId != Process.GetCurrentProcess().SessionId ||
                    owner.MainModule.FileName != Process.GetCurrentProcess().MainModule.FileName) return 2;
                ready.Set();
                while (!quit.WaitOne(300)) if (owner.HasExited) break;
            }
            // Retries up to ten times, 600 ms apart. After a normal Release the file is already
            // gone, so the first Recover returns true.
            for (int i = 0; i < 10; i++) { if (Recover(a[2])) return 0; Thread.Sleep(600); }
        } catch { }
        return 1;
    }

    /// <summary>
    /// Leftovers from an earlier run are restored first. It refuses unless every taskbar is
    /// visible, so the recorded state is the one to return to.
    /// </summary>
    internal static bool Acquire() {
        if (Lease) return Maintain();
        try {
            if (!Recover(null)) return false;
            IntPtr[] bars = Bars();
            if (bars.Length == 0 || bars.Any(x => !IsWindowVisible(x))) return false;
            uint original = State();
            Directory.CreateDirectory(root);
            string key = Guid.NewGuid().ToString("N");
            // Writing a temporary file and then moving it means Pending never sees a half-written
            // record.
            File.WriteAllText(file + ".tmp", original + "|" + key);
            File.Move(file + ".tmp", file);
            // Both events exist before the guard starts, because the guard opens them with
            // OpenExisting. The guard then has 4.5 s to signal ready.
            using (EventWaitHandle ready = new EventWaitHandle(false, EventResetMode.ManualReset, Event(key, "ready"))) {
                stop = new EventWaitHandle(false, EventResetMode.ManualReset, Event(key, "stop"));
                using (Process self = Process.GetCurrentProcess())
                    guard = Process.Start(new ProcessStartInfo(self.MainModule.FileName,
                        "--guard " + self.Id + " " + key) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
                if (!ready.WaitOne(4500) || guard.HasExited) { Release(); return false; }
            }
            Observe();
            // Turns auto-hide on and keeps the other bit; for example, original 2 becomes 3.
            // Success needs the bit to read back set and all bars hidden.
            if ((original & 1) == 0) Set(original | 1);
            if ((State() & 1) != 0 && Show(false)) return true;
        } catch { }
        Release();
        return false;
    }

    /// <summary>
    /// A lease holds only while the guard runs, the file exists and auto-hide is still on. Observe
    /// runs again in case the shell restarted, and reappearing bars are hidden again.
    /// </summary>
    internal static bool Maintain() {
        try {
            if (guard == null || guard.HasExited || !Pending || (State() & 1) == 0) return false;
            Observe();
            IntPtr[] bars = Bars();
            return bars.Length > 0 && (bars.All(h => !IsWindowVisible(h)) || Show(false));
        } catch { return false; }
    }

    /// <summary>
    /// The hook goes first so OnShow cannot hide bars during the restore. The taskbar is restored
    /// before the guard is told to stop, and the guard retries Recover itself if this attempt
    /// failed. Release waits up to 2.1 s for the guard to exit.
    /// </summary>
    internal static bool Release() {
        StopObserving();
        bool restored = Recover(null);
        if (stop != null) { stop.Set(); stop.Dispose(); stop = null; }
        if (guard != null) { guard.WaitForExit(2100); guard.Dispose(); guard = null; }
        return restored || !Pending;
    }
}

internal static class Counters {
    private struct Value { public uint Status; public double Number; }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhOpenQueryW(string source, IntPtr tag, out IntPtr query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhAddEnglishCounterW(IntPtr query, string path, IntPtr tag, out IntPtr handle);
    [DllImport("pdh.dll")] private static extern uint PdhCollectQueryData(IntPtr query);
    [DllImport("pdh.dll")] private static extern uint PdhGetFormattedCounterValue(IntPtr handle, uint format, IntPtr type, out Value result);
    [DllImport("pdh.dll")] private static extern uint PdhCloseQuery(IntPtr query);

    private static Dictionary<string, CounterSample> Engines() {
        var values = new Dictionary<string, CounterSample>();
        try {
            PerformanceCounterCategory category = new PerformanceCounterCategory("GPU Engine");
            InstanceDataCollection collection = category.ReadCategory()["Utilization Percentage"];
            if (collection != null) foreach (InstanceData item in collection.Values) values[item.InstanceName] = item.Sample;
        } catch (Exception e) { Settings.Log("GPU " + e.GetType().Name); }
        return values;
    }

    /// <summary>
    /// d[0] gets the disk idle percent and d[1] the engine load. Only negative slots are sampled,
    /// and a failed sample leaves its slot unchanged.
    /// </summary>
    public static void Read(double[] d) {
        IntPtr query = IntPtr.Zero, counter = IntPtr.Zero;
        try {
            // The first collect primes the query; the idle-time rate needs a second collect after
            // the 650 ms sleep.
            if (d[0] < 0 && PdhOpenQueryW(null, IntPtr.Zero, out query) == 0 &&
                PdhAddEnglishCounterW(query, @"\PhysicalDisk(_Total)\% Idle Time", IntPtr.Zero, out counter) == 0) PdhCollectQueryData(query);
            Dictionary<string, CounterSample> before = d[1] < 0 ? Engines() : null;
            Thread.Sleep(650);
            Value value;
            // Format 0x200 asks for a double; a status of 0 or 1 means valid or new data.
            if (counter != IntPtr.Zero && PdhCollectQueryData(query) == 0 &&
                PdhGetFormattedCounterValue(counter, 0x00000200, IntPtr.Zero, out value) == 0 && value.Status <= 1U)
                d[0] = value.Number;
            // Engines present in both snapshots become percentages over the interval. These are
            // summed by the name from luid_ onward, so the process part is dropped and all
            // processes on one engine add up. For example, 30% plus 30% on one engine and 10% on
            // another gives 60.
            if (before != null && before.Count > 0) {
                Dictionary<string, double> luid = new Dictionary<string, double>();
                foreach (var item in Engines()) {
                    CounterSample old;
                    if (!before.TryGetValue(item.Key, out old)) continue;
                    int luidAt = item.Key.IndexOf("luid_");
                    if (luidAt < 0) continue;
                    string key = item.Key.Substring(luidAt); double sum;
                    luid.TryGetValue(key, out sum);
                    luid[key] = sum + CounterSample.Calculate(old, item.Value);
                }
                // Reports the busiest engine, capped at 100 because summed shares can exceed it.
                if (luid.Count > 0) d[1] = Math.Min(100, luid.Values.Max());
            }
        } catch (Exception e) { Settings.Log("PDH " + e.Message); }
        finally { if (query != IntPtr.Zero) PdhCloseQuery(query); }
    }
}
