/*
 * Hosts the entry point and lifecycle of the application. Main picks an instance name, holds a
 * named mutex for the whole run, starts the WPF application, then cleans up and may relaunch.
 * Begin loads and normalizes settings and builds the windows, tray, timers and hotkey, and it
 * registers an Exit handler that tears them down. Apply compares composite setting keys so the
 * dock and widgets are rebuilt only when relevant values change. The strip methods reserve a
 * screen edge for the dock through SHAppBarMessage and hide or reveal the dock from the cursor
 * position, and Verify scripts a settings sequence that records PASS/FAIL lines and screenshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;

partial class Shield
{
    /// <summary>
    /// Launches the entry, and only if Launch reports success does it record history and usage and
    /// close the search. A failed launch returns early and leaves the search open. With NoHistory
    /// set, nothing is recorded or saved.
    /// </summary>
    void Open(Entry x, bool admin = false)
    {
        if (!Launch(x.Path, admin)) { return; }
        if (!Config.NoHistory)
        {
            var q = input == null ? "" : input.Text.Trim();
            // Moves the query to the front without duplicating it, then trims the list to 30. For
            // example, history [a, b, c] with query b becomes [b, a, c].
            if (q.Length > 0) { Config.History.Remove(q); Config.History.Insert(0, q); Config.History = Config.History.Take(30).ToList(); }
            // Usage is matched by exact path string. A first launch creates a record with Count 0,
            // which the next line raises to 1.
            var u = Config.Used.FirstOrDefault(t => t.Path == x.Path);
            if (u == null) { u = new Usage { Path = x.Path }; Config.Used.Add(u); }
            u.Count++; u.Last = DateTime.UtcNow.Ticks;
            // Keeps only the 250 records with the most recent Last ticks, so older paths drop out
            // once that limit is exceeded.
            Config.Used = Config.Used.OrderByDescending(t => t.Last).Take(250).ToList();
            Config.Save();
            cache.Clear();
        }
        CloseSearch();
    }

    /// <summary>
    /// Folders are opened directly. For anything else, explorer.exe from the Windows directory is
    /// started with /select, so Explorer opens the containing folder with the item selected. The
    /// location is quoted so paths with spaces stay one argument.
    /// </summary>
    void Locate(Entry x)
    {
        if (Directory.Exists(x.Location)) { Launch(x.Location, false); return; }
        System.Diagnostics.Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "/select,\"" + x.Location + "\"");
    }

    /// <summary>
    /// Every notice is logged. The balloon (3700 ms) is skipped in test runs and when the tray icon
    /// does not exist.
    /// </summary>
    void Notice(string text)
    {
        Settings.Log(text);
        if (test) { return; }
        if (tray != null) { tray.ShowBalloonTip(3700, "Jalmevio Shield", text, System.Windows.Forms.ToolTipIcon.Info); }
    }

    /// <summary>
    /// Creates a named auto-reset event from the instance id and waits on it once on the thread
    /// pool. When another process sets it, the callback moves to the dispatcher and quits without
    /// restarting. When setupProbe is set, the wait times out after 120000 ms (two minutes), and
    /// the expired branch shuts down with exit code 2. Otherwise the wait is infinite (-1).
    /// </summary>
    void ListenForSetup(string instance)
    {
        setupExit = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, instance + ".ExitForSetup");
        setupListener = System.Threading.ThreadPool.RegisterWaitForSingleObject(setupExit, delegate(object state, bool expired)
        {
            Dispatcher.BeginInvoke((Action)delegate
            {
                // A signal or timeout arriving during shutdown is ignored, so Quit or Shutdown is
                // not run a second time.
                if (exiting) { return; }
                if (expired) { Shutdown(2); return; }
                restart = false;
                Quit();
            });
        }, null, setupProbe == null ? -1 : 120000, true);
    }

    /// <summary>
    /// Returns the process exit code. "--guard" as the first argument is handed to Desktop.Guard
    /// before any other setup. Any of --test, --verify or --bench turns on testing.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--guard") { return Desktop.Guard(args); }
        var iso = args.Contains("--test");
        var testing = iso || args.Contains("--verify") || args.Contains("--bench");
        Guid probe;
        // A setup name exists only for exactly two arguments where "--test" is present and the
        // second parses as a GUID in "N" format, so in practice "--test <guid>".
        var setup = iso && args.Length == 2 && Guid.TryParseExact(args[1], "N", out probe) ? @"Local\JalmevioStorm.Shield.Test." + probe.ToString("N") : null;
        // The instance name is the setup name when given. Other test runs get a fresh random GUID,
        // so they never collide with a running copy or with each other. Normal runs use the shared
        // mutex name.
        var id = setup ?? (testing ? Guid.NewGuid().ToString() : mutex);
        // The work folder is resolved two levels above the executable's base directory.
        work = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "work"));
        if (testing)
        {
            Directory.CreateDirectory(work);
            // Each test run gets its own new settings root. The report file v21.txt is emptied, so
            // Report appends only this run's lines.
            Settings.Root = Path.Combine(work, "test-" + Guid.NewGuid());
            Directory.CreateDirectory(Settings.Root);
            File.WriteAllText(Path.Combine(work, "v21.txt"), "");
        }
        try
        {
            bool owner;
            int result;
            bool again;
            // Asks for initial ownership. If another process already holds the name, owner is
            // false: this process signals that one and exits with 0.
            using (var instanceMutex = new System.Threading.Mutex(true, id, out owner))
            {
                if (!owner) { Signal(); return 0; }
                // Outside tests, when Desktop reports a pending state, Recover runs before the
                // application starts. A false result is only logged.
                if (!testing && Desktop.Pending && !Desktop.Recover(null)) { Settings.Log("Recuperação da barra pendente"); }
                // OnExplicitShutdown keeps the process alive when windows close. This is required
                // because the main window only hides on close, and only Shutdown/Quit end Run.
                var app = new Shield
                {
                    ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown,
                    test = testing,
                    isolated = iso,
                    bench = args.Contains("--bench")
                };
                // Dispatcher exceptions are marked handled so the UI keeps running. In tests, the
                // trace goes to the report and the app ends with code 1. Otherwise the message
                // appears as a tray notice.
                app.DispatcherUnhandledException += delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
                {
                    Settings.Log(e.Exception.ToString());
                    e.Handled = true;
                    if (testing) { Report(e.Exception.ToString()); app.Shutdown(1); }
                    else { app.Notice(e.Exception.Message); }
                };
                app.setupProbe = setup;
                // Begin runs on Startup, once Run has started the dispatcher, and receives whether
                // "--login" was passed.
                app.Startup += delegate { app.Begin(args.Contains("--login")); };
                try
                {
                    // The setup listener is armed for normal runs and for setup-probe tests, but
                    // not for plain test runs, whose random id no other process knows.
                    if (!testing || setup != null) { app.ListenForSetup(id); }
                    result = app.Run();
                    again = app.restart;
                }
                finally
                {
                    // This cleanup runs even when Run throws, while the mutex is still held: the
                    // wait is unregistered, the event disposed and the dock lease released.
                    if (app.setupListener != null) { app.setupListener.Unregister(null); }
                    if (app.setupExit != null) { app.setupExit.Dispose(); }
                    if (!testing && Desktop.Lease) { Desktop.Release(); }
                }
            }
            // The relaunch happens only after the mutex is disposed, so the new process can become
            // its owner.
            if (again) { System.Diagnostics.Process.Start(Exe); }
            return result;
        }
        catch (Exception exception)
        {
            if (testing) { Report(exception.ToString()); }
            else { Settings.Log(exception.ToString()); }
            // Any exception, including one from mutex creation, ends the process with code 1.
            return 1;
        }
    }

    /// <summary>
    /// Order matters here: settings are normalized before Styles and Palette, and the main window's
    /// handle and hook exist before the tray, bar and hotkey are set up.
    /// </summary>
    void Begin(bool login)
    {
        Config = Settings.Read();
        // The old "Escuro" theme is migrated to "Jalmevio Red", and an accent equal to "#F51837"
        // is cleared along with it. Apply does not repeat this migration.
        if (Config.Theme == "Escuro")
        {
            Config.Theme = "Jalmevio Red";
            if (Config.Accent == "#F51837") { Config.Accent = ""; }
        }
        // The offer is made only outside tests and only when no mode has ever been stored (empty
        // string).
        offer = !test && Config.Mode == "";
        // An empty mode, or Replacement without approval, falls back to "Original". Every other
        // mode turns the bar on, and tests force "Complementar" with the bar on and Motion off.
        if (Config.Mode == "" || (Config.Mode == Replacement && !Config.Approved)) { Config.Mode = "Original"; }
        Config.Bar = Config.Mode != "Original";
        if (test) { Config.Mode = "Complementar"; Config.Bar = true; Config.Motion = false; }
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");
        // The scale factor is the screen's horizontal DPI over 96; for example, 144 DPI gives 1.5.
        // StripSize and Shot use it to convert to pixels.
        using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) { dpi = g.DpiX / 96.0; }
        Styles();
        Palette();
        logo = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
            icon.Handle,
            System.Windows.Int32Rect.Empty,
            System.Windows.Media.Imaging.BitmapSizeOptions.FromWidthAndHeight(64, 64));
        // Freezing makes the 64×64 logo immutable, so it can be shared across threads.
        logo.Freeze();
        main = Frame("Jalmevio Shield", true, true, true);
        MainWindow = main;
        // Closing is cancelled unless exiting is set, so the close button only hides the panel.
        // Quit sets exiting first so shutdown can really close the window.
        main.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e)
        {
            if (!exiting) { e.Cancel = true; HidePanel(); }
        };
        main.StateChanged += delegate { Sampling(); };
        main.IsVisibleChanged += delegate { Sampling(); };
        // EnsureHandle creates the HWND before the window is shown, so Hook receives messages
        // early and UnregisterHotKey has a handle at exit.
        source = System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(main).EnsureHandle());
        source.AddHook(Hook);
        // The icon thread is a background thread, so it does not keep the process alive after
        // shutdown.
        var worker = new System.Threading.Thread(IconWork) { IsBackground = true, Name = "Ícones do Windows" };
        worker.SetApartmentState(System.Threading.ApartmentState.STA);
        worker.Start();
        InitTray();
        SyncWin();
        InitPerformance();
        InitBar();
        // Calls ApplyChanges every 1800 ms until the Exit handler stops the timer.
        update = Timer(1800, ApplyChanges);
        update.Start();
        // Tries the configured hotkey, then Ctrl+Alt+Space. Benchmark runs register none, and
        // failure of both is only logged.
        if (!bench && !Register(Config.Hot) && !Register("Ctrl + Alt + Espaço")) { Settings.Log("Atalho indisponível"); }
        if (!test)
        {
            // Theme tracking is skipped in tests. The unconditional unsubscribe at exit is
            // harmless, since removing a handler that was never added has no effect.
            SystemEvents.UserPreferenceChanged += Preference;
            // A second start sets eventName (Signal in Main); each signal opens the search, as a
            // left click on the tray icon does.
            wake = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, eventName);
            listener = System.Threading.ThreadPool.RegisterWaitForSingleObject(wake, delegate { Dispatcher.BeginInvoke((Action)delegate { if (!exiting) { Search(); } }); }, null, -1, false);
        }
        Exit += delegate
        {
            // Setting exiting first makes the Closing handler and the pending dispatcher callbacks
            // stand down while teardown runs. CompleteAdding then ends the jobs queue so its
            // consumers can finish.
            exiting = true;
            StopWin();
            if (scan != null) { scan.Cancel(); }
            if (query != null) { query.Cancel(); }
            if (keyId != 0 && source != null && !source.IsDisposed) { UnregisterHotKey(source.Handle, keyId); }
            foreach (var f in watchers) { f.Dispose(); }
            update.Stop();
            jobs.CompleteAdding();
            StopBar();
            StopPerformance();
            StopTray();
            if (listener != null) { listener.Unregister(null); }
            if (wake != null) { wake.Dispose(); }
            SystemEvents.UserPreferenceChanged -= Preference;
            Settings.Log("Saída");
        };
        Settings.Log("Início 2.1.8 • " + effective);
        // Isolated tests build a Jogos folder holding a copy of the executable and a text file, so
        // indexing has known entries to find.
        if (isolated)
        {
            Config.Folder = Path.Combine(Settings.Root, "Jogos");
            Directory.CreateDirectory(Config.Folder);
            File.Copy(Exe, Path.Combine(Config.Folder, "Shield.exe"));
            File.WriteAllText(Path.Combine(Config.Folder, "Ação.txt"), "teste");
        }
        // Pinned items are imported only when the bar is on. Benchmark runs stop after the first
        // index, and a "--login" start with Minimized set skips opening the search.
        if (Config.Bar) { ImportPinned(false); }
        BuildBar();
        Widgets();
        Reindex();
        if (bench) { Bench(); return; }
        if (!login || !Config.Minimized) { Search(); }
        if (test) { Verify(); }
    }

    void Preference(object s, UserPreferenceChangedEventArgs e)
    {
        // Only the Automático theme reacts to system preference changes. Apply is posted to the
        // dispatcher because SystemEvents raises this event off the UI thread, and it is skipped
        // if shutdown began in the meantime.
        if (Config.Theme == "Automático") { Dispatcher.BeginInvoke((Action)delegate { if (!exiting) { Apply(); } }); }
    }

    void Quit()
    {
        // Setting exiting before Shutdown lets the main window's Closing handler allow the close.
        exiting = true;
        Shutdown();
    }

    /// <summary>
    /// Saves and repaints, then rebuilds the dock or widgets only when their inputs changed. The
    /// stored keys are updated after the comparisons, so the next call compares against this state.
    /// </summary>
    void Apply()
    {
        SyncWin();
        Config.Save();
        Palette();
        if (main.IsVisible)
        {
            Paint();
            main.UpdateLayout();
            if (!test)
            {
                // Clamps the visible window into the work area. For example, with an area of 0 to
                // 1920, a width of 600 and a Left of 1500, Left becomes min(1500, 1320) = 1320,
                // and the max with 0 keeps it there.
                var area = Area(-1);
                main.Left = Math.Max(area.Left, Math.Min(main.Left, area.Right - main.ActualWidth));
                main.Top = Math.Max(area.Top, Math.Min(main.Top, area.Bottom - main.ActualHeight));
            }
        }
        var themeKey = string.Join("|", Config.Theme, Config.Accent, Config.Radius, Config.Zoom, Config.Opacity, Config.Top, Config.Profile, light, Config.Quiet);
        var nextBarKey = string.Join("|", Config.Mode, Config.Model, Config.DockEffect, Config.Previews, Config.DockScale, Config.FrostOpacity, Config.Align, Config.Gap, Config.Height, Config.Inset, Config.DockOpacity, Config.Curve, Config.Mirror, Config.Notifications, Config.DockClock, Config.Indicators, Config.BarMotion, Config.ProStats, Config.Fps, Config.Wide, Config.Glass, Config.Bar, Config.Screen, Config.Size, Config.Hide, Config.DockPos, Config.X, Config.Y, string.Join(",", Config.Pins));
        // Widget positions count only by number, so moving a widget does not trigger a rebuild,
        // but adding or removing a saved position does.
        var nextWidgetKey = string.Join("|", Config.WidgetMode, Config.Clock, Config.Stats, Config.Meter, Config.Network, Config.Battery, Config.Music, Config.Quick, Config.City, Config.PauseWidgets, Config.Edit, Config.Positions.Count);
        // Rebuilds the bar when the theme or bar key differs, or when Bar on/off disagrees with
        // whether a dock window exists. Widgets rebuild the same way when the wish for widgets
        // disagrees with whether any exist.
        if (styleKey != themeKey || barKey != nextBarKey || (((Config.Bar) != (DockWindow != null)))) { BuildBar(); }
        if (styleKey != themeKey || widgetKey != nextWidgetKey || ((AnyWidget && !Config.PauseWidgets) != (widgets.Count > 0))) { Widgets(); }
        styleKey = themeKey;
        barKey = nextBarKey;
        widgetKey = nextWidgetKey;
        Sampling();
    }

    /// <summary>
    /// Returns to the Original mode with the bar off and widgets paused. Apply then sees Bar
    /// disagreeing with the existing dock and calls BuildBar and Widgets.
    /// </summary>
    void Restore()
    {
        Config.WinSearch = false;
        Config.Approved = false;
        Config.Mode = "Original";
        Config.Bar = false;
        Config.PauseWidgets = true;
        Config.Edit = false;
        Apply();
        CloseSearch();
    }

    /// <summary>
    /// Maps the Portuguese side names to the Windows appbar edge order (left, top, right, bottom).
    /// Any unknown name falls back to 0, like "Esquerda".
    /// </summary>
    static uint EdgeId(string side)
    {
        switch (side)
        {
            case "Esquerda": return 0;
            case "Topo": return 1;
            case "Direita": return 2;
            case "Base": return 3;
            default: return 0;
        }
    }

    /// <summary>
    /// Keeps the outer side of the rectangle and moves the inner side to the given thickness. For
    /// example, a bottom edge with top 0, bottom 1080 and size 60 gets top 1020. Any edge value
    /// other than left, top or right is treated as bottom.
    /// </summary>
    static void LimitStrip(ref StripData a, int size)
    {
        switch (a.edge)
        {
            case Shield.ABE_LEFT: a.right = a.left + size; break;
            case Shield.ABE_TOP: a.bottom = a.top + size; break;
            case Shield.ABE_RIGHT: a.left = a.right - size; break;
            default: a.top = a.bottom - size; break;
        }
    }

    /// <summary>
    /// Registers the dock window as an appbar, except in tests. Failure throws, and closing the
    /// window releases the reservation.
    /// </summary>
    void AttachStrip(DockView d)
    {
        if (test) { return; }
        var s = d.strip;
        var handle = new System.Windows.Interop.WindowInteropHelper(d.W).EnsureHandle();
        s.data = new StripData
        {
            cb = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(StripData)),
            hwnd = handle,
            callback = StripMessage,
            edge = EdgeId(Config.DockPos)
        };
        s.source = System.Windows.Interop.HwndSource.FromHwnd(handle);
        // The shell's notifications (StripMessage, code in wParam) go to StripContext, which
        // coalesces them into one reposition.
        var context = new StripContext { DockStrip = s, Host = this, Dock = d };
        s.hook = context.WindowProc;
        s.source.AddHook(s.hook);
        s.registered = SHAppBarMessage(ABM_NEW, ref s.data) != UIntPtr.Zero;
        if (!s.registered) { throw new InvalidOperationException("O Windows recusou a reserva para a barra."); }
        d.W.Closed += context.OnStripDisposed;
    }

    /// <summary>
    /// A hidden dock reserves 2 pixels. Otherwise the size is ceil((cross + margin + 1) × scale);
    /// for example, cross 64, inset 18 and scale 1.25 give ceil(103.75) = 104.
    /// </summary>
    static int StripSize(double cross, double margin, double scale, bool hidden)
    {
        return hidden ? 2 : (int)Math.Ceiling((cross + margin + 1) * scale);
    }

    /// <summary>
    /// Starts from the full monitor bounds and cuts them to the thickness. ABM_QUERYPOS lets the
    /// shell move the strip past other appbars, so the cut is redone afterwards. ABM_SETPOS is sent
    /// only when the thickness or rectangle differs from the last one set, which avoids repeated
    /// position changes.
    /// </summary>
    void Reserve(DockView d, double cross)
    {
        var s = d.strip;
        if (!s.registered || s.busy) { return; }
        var monitor = System.Windows.Forms.Screen.AllScreens[d.Monitor].Bounds;
        var requested = s.data;
        var thickness = StripSize(cross, Config.Inset, dpi, d.Hidden);
        requested.left = monitor.Left;
        requested.right = monitor.Right;
        requested.top = monitor.Top;
        requested.bottom = monitor.Bottom;
        s.busy = true;
        try
        {
            LimitStrip(ref requested, thickness);
            SHAppBarMessage(ABM_QUERYPOS, ref requested);
            LimitStrip(ref requested, thickness);
            if (s.thickness != thickness || requested.left != s.data.left || requested.top != s.data.top || requested.right != s.data.right || requested.bottom != s.data.bottom)
            {
                SHAppBarMessage(ABM_SETPOS, ref requested);
                s.data = requested;
                s.thickness = thickness;
            }
            // The offset is the distance between the monitor edge and the strip's outer side,
            // never below zero. For example, another 40-pixel bar at the bottom gives an offset of
            // 40, which AtEdge uses as its hot zone start.
            s.offset = Math.Max(0, requested.edge == ABE_LEFT ? requested.left - monitor.Left : requested.edge == ABE_TOP ? requested.top - monitor.Top : requested.edge == ABE_RIGHT ? monitor.Right - requested.right : monitor.Bottom - requested.bottom);
        }
        finally { s.busy = false; }
    }

    /// <summary>
    /// Returns true when the point is inside the rectangle and its inward distance from the edge
    /// lies in [offset, offset + depth). Right and bottom use -1 because Rectangle's Right and
    /// Bottom are exclusive. For example, bottom 1080, offset 40, depth 7 and Y 1035 give 44, which
    /// is true.
    /// </summary>
    static bool AtEdge(System.Drawing.Rectangle rect, System.Drawing.Point pt, uint edge, int offset, int depth = 7)
    {
        if (!rect.Contains(pt)) { return false; }
        int inward = edge == ABE_LEFT ? pt.X - rect.Left : edge == ABE_TOP ? pt.Y - rect.Top : edge == ABE_RIGHT ? rect.Right - 1 - pt.X : rect.Bottom - 1 - pt.Y;
        return inward >= offset && inward < offset + depth;
    }

    /// <summary>
    /// Acts only for a hidden, visible dock. It stops edge polling, restores the full position,
    /// refreshes the apps and starts the Delay timer.
    /// </summary>
    void Reveal(DockView d)
    {
        if (!d.Hidden || !d.W.IsVisible) { return; }
        d.Hidden = false;
        d.EdgeTimer.Stop();
        Position(d);
        UpdateApps();
        d.Delay.Start();
    }

    void SetHidden(DockView d)
    {
        // Hiding is refused while hiding is disabled, in tests, and while the mouse, a menu, a
        // drag or a preview or background window involves the dock.
        if (!Config.Hide || test || d.W.IsMouseOver || backgroundWindow != null || menuOpen || dragging || previewWindow != null) { return; }
        var screens = System.Windows.Forms.Screen.AllScreens;
        // An unknown monitor index, or a cursor still inside the strip zone (at least 7 pixels, or
        // the current thickness), keeps the dock shown.
        if (d.Monitor >= screens.Length || AtEdge(screens[d.Monitor].Bounds, System.Windows.Forms.Cursor.Position, EdgeId(Config.DockPos), d.strip.offset, Math.Max(7, d.strip.thickness))) { return; }
        d.Delay.Stop();
        d.Hidden = true;
        Position(d);
        d.EdgeTimer.Start();
    }

    void WatchEdge(DockView d)
    {
        // Polls while hidden. It uses the default 7-pixel depth from the offset, so the cursor
        // must reach the outer edge to reveal the dock.
        if (!d.Hidden || !d.W.IsVisible || !Config.Hide || exiting) { return; }
        var screens = System.Windows.Forms.Screen.AllScreens;
        if (d.Monitor >= screens.Length) { return; }
        if (AtEdge(screens[d.Monitor].Bounds, System.Windows.Forms.Cursor.Position, EdgeId(Config.DockPos), d.strip.offset)) { Reveal(d); }
    }

    /// <summary>
    /// Appends one line to the per-run report in the work folder.
    /// </summary>
    static void Report(string line)
    {
        File.AppendAllText(Path.Combine(work, "v21.txt"), line + Environment.NewLine);
    }

    /// <summary>
    /// A failure throws after being recorded. Inside the async Verify, the exception reaches the
    /// dispatcher's unhandled handler, which in tests reports it and shuts down with code 1.
    /// </summary>
    static void Check(bool ok, string s)
    {
        Report((ok ? "PASS " : "FAIL ") + s);
        if (!ok) { throw new Exception(s); }
    }

    /// <summary>
    /// Runs only in test mode. Each Apply is followed by screenshots or checks, and the final Quit
    /// ends the process with the exit code from Run.
    /// </summary>
    async void Verify()
    {
        await System.Threading.Tasks.Task.Delay(750);
        // SelfTest runs first in both branches; an isolated run (--test) goes on with Autodiagnose,
        // which answers a waiting setup probe, and the others with Themes and AcceptanceTestRun.
        await SelfTest();
        if (isolated) { Autodiagnose(); return; }
        // OpenMain closes the search and shows the main window: Themes measures that window and
        // AcceptanceTestRun starts without a search.
        OpenMain();
        await Themes();
        await AcceptanceTestRun();
        // Themes left themes[0]; the V21 steps start from Automático with the search open.
        Config.Theme = "Automático";
        Apply();
        Search();
        // An empty Invoke at Render priority waits until pending layout and rendering have run, so
        // the first screenshot shows the drawn window.
        Dispatcher.Invoke(new Action(() => { }), System.Windows.Threading.DispatcherPriority.Render);
        Shot(main, "V21-Automático");
        Check(light, "Fundo claro");
        // "Escuro" is set directly. The migration in Begin does not run in Apply, so the raw value
        // reaches Palette and the dark check.
        Config.Theme = "Escuro";
        Apply();
        Shot(main, "V21-Escuro");
        Check(!light, "Fundo escuro");
        Config.Theme = themes[0];
        Config.Hide = false;
        Config.Mode = Settings.Modes[0];
        Apply();
        input.Text = "shot";
        Paint();
        results.SelectedIndex = 0;
        main.UpdateLayout();
        Shot(main, "V21-Pesquisa");
        Config.Hide = true;
        Config.Mode = Settings.Modes[1];
        Config.DockPos = Edges[0];
        Config.Approved = true;
        Apply();
        if (AnyWidget) { Shot(widgets.First().W, "V21-Widget-" + Config.WidgetMode); }
        Config.DockPos = Edges[1];
        Apply();
        if (AnyWidget) { Shot(widgets.First().W, "V21-Widget-Topo-" + Config.WidgetMode); }
        Config.DockPos = Edges[3];
        Apply();
        Shot(DockWindow.W, "V21-Barra");
        await CheckBarPreview();
        await CheckOverlay();
        Check(Config.Bar && Config.Pins.Count == 2 && barItems.Count == 2, "Importação segura dos fixados");
        var screen = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(DockWindow.W).Handle);
        // Screen packs edge and slot as edge × Desktop.Slots + slot index, for the dock's current
        // monitor.
        Config.Screen = (int)(EdgeId(DockWindow.Side) * Desktop.Slots + (uint)Placement(screen.Bounds, barItems.Count).Index);
        Config.DockOpacity = 150;
        Config.DockScale = 170;
        Config.Curve = 120;
        Config.Mirror = false;
        Config.Presence = 120;
        Config.FrostOpacity = 140;
        Config.WidgetOpacity = 130;
        Config.AreaOpacity = 90;
        Config.Notifications = true;
        Config.DockClock = false;
        Config.Indicators = true;
        Config.BarMotion = false;
        Config.ProStats = true;
        Config.Fps = true;
        Config.Wide = false;
        Config.Align = "Fim";
        Config.Gap = 120;
        Config.Inset = 18;
        Config.Height = 86;
        Config.DockEffect = Settings.Effects[0];
        Config.Glass = 0;
        Apply();
        var rect = Placement(screen.Bounds, barItems.Count).Rect;
        // Position and size must match Placement within 2 units on each side.
        Check(Math.Abs(DockWindow.W.Left - rect.Left) < 2 && Math.Abs(DockWindow.W.Top - rect.Top) < 2 &&
            Math.Abs(DockWindow.W.ActualWidth - rect.Width) < 2 && Math.Abs(DockWindow.W.ActualHeight - rect.Height) < 2, "Layout independente da barra nativa");
        Shot(DockWindow.W, "V21-Barra-Ajustes");
        Config.DockEffect = Settings.Effects[1];
        Config.Glass = 1;
        Config.Accent = "#244BFF";
        Config.ProStats = !Config.ProStats;
        Apply();
        Shot(DockWindow.W, "V21-Barra-Liquid");
        Check(Math.Abs(DockWindow.W.ActualWidth - rect.Width) < 2 && Math.Abs(DockWindow.W.ActualHeight - rect.Height) < 2, "Vidro preserva o tamanho do encaixe");
        Check(Settings.BrightTexture(Config.Accent), "Dimensionamento no vidro usa textura escura em cor clara");
        Paint();
        Config.Accent = "#F51837";
        Config.ProStats = !Config.ProStats;
        Config.DockEffect = Settings.Effects[0];
        Config.Glass = 0;
        Apply();
        var view = barItems.First();
        var node = barItems.Last().Tile;
        // Simulates a drag message aimed at the screen point of an unselected item. The drop state
        // must be set, and the Resume message then ends the drag.
        var h = Native.HandleMessage(new Native.Window(source.Handle),
            Native.WindowMessage.Dragging, (IntPtr)Native.DragFlag.Cursor, Native.Pack(node.PointToScreen(default)));
        Check(dropIndex >= 0 && dockLine != null, "Arraste dos ícones");
        Check(!Native.IsCallbackSafe(h), "Arraste do Windows protegido");
        Native.HandleMessage(new Native.Window(source.Handle),
            Native.WindowMessage.Resume, IntPtr.Zero, IntPtr.Zero);
        Paint();
        Reindex();
        Config.DockPos = Edges[2];
        Apply();
        foreach (var d in widgets.Where(t => !t.Fixed).Select(t => t.Snap))
        {
            Paint(d);
            d.W.UpdateLayout();
            d.W.Left = d.W.Top = 400;
            // Each movable widget is placed at 400,400, then compared with an 80×80 area at
            // 360,360 through SameMonitor.
            Check(SameMonitor(360, 360, 80, 80, d), "Relevo do widget " + d.Id);
        }
        // ToList iterates a copy, so removing pins and reindexing inside the loop cannot disturb
        // the enumeration.
        foreach (var pair in startOpen.ToList())
        {
            Config.Pins = Config.Pins.Where(t => t != pair.Key).ToList();
            Config.Save();
            Paint();
            Reindex();
            if (SameMonitor(360, 360, 80, 80, pair.Value))
            {
                pair.Value.W.Left = 400;
                pair.Value.W.Top = 400;
                Check(SameMonitor(360, 360, 80, 80, pair.Value), "Relevo da pasta");
            }
        }
        Config.AllWidgets = false;
        Config.WidgetMode = Settings.Widgets[0];
        Apply();
        if (AnyWidget) { Shot(widgets.First().W, "V21-Widget-Minimal"); widgets.First().W.Close(); }
        Shot(DockWindow.W, "V21-Barra-Final");
        Settings.Log("Verificação aprovada: v21");
        Quit();
    }

    /// <summary>
    /// Shows a preview over the first bar item and captures it if one appeared. It then types a
    /// query, restores the earlier foreground window and moves the cursor to 0,0 before checking
    /// that the preview left no selection.
    /// </summary>
    async System.Threading.Tasks.Task CheckBarPreview()
    {
        var entry = Entries().FirstOrDefault();
        Config.Previews = true;
        previewDisabled = false;
        Paint();
        await System.Threading.Tasks.Task.Delay(120);
        IntPtr before = System.Windows.Interop.HwndSource.FromHwnd(main.Handle).Handle;
        if (entry != null) { ShowPreview(entry, barItems.First().Tile); }
        await System.Threading.Tasks.Task.Delay(540);
        if (previewWindow != null) { Shot(previewWindow, "V21-Prévia"); }
        ClosePreview();
        input.Text = "Zfa";
        Paint();
        await System.Threading.Tasks.Task.Delay(900);
        SetForegroundWindow(before);
        System.Windows.Forms.Cursor.Position = new System.Drawing.Point(0, 0);
        if (search != null) { Check(!search.PointFromScreen(new System.Windows.Point(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y)).Equals(results.PointFromScreen(default)), "Prévia não seleciona itens"); }
    }

    /// <summary>
    /// With dimming on, checks that the background, the preview prompt, the dock and every widget
    /// are top-level windows without a parent or child style. It then pins two items, previews a
    /// folder and checks its styles and removal.
    /// </summary>
    async System.Threading.Tasks.Task CheckOverlay()
    {
        Dim();
        await System.Threading.Tasks.Task.Delay(1000);
        Check(dimLayer != null && IsWindow(dimLayer.Handle) && desktopChild, "Fundo em segundo plano");
        Check(backgroundWindow != null && GetWindow(backgroundWindow.Handle, Native.WindowRelation.Owner) == IntPtr.Zero &&
            (Native.Of(backgroundWindow.Handle).Style & Native.WindowStyles.Child) == 0, "Prompt da prévia em janela suspensa");
        Check(DockWindow != null && DockWindow.Panel != null && GetWindow(DockWindow.W.Handle, Native.WindowRelation.Owner) == IntPtr.Zero, "Barra de atalho autônoma");
        foreach (var d in widgets)
        {
            Check(GetWindow(d.W.Handle, Native.WindowRelation.Owner) == IntPtr.Zero &&
                (Native.Of(d.W.Handle).Style & Native.WindowStyles.Child) == 0, "Widget suspenso " + d.Id);
        }
        NoDim();
        await System.Threading.Tasks.Task.Delay(150);
        Config.Bar = true;
        Config.Pins = new List<string> { work, Path.Combine(work, "Ação.txt") };
        ImportPinned(false);
        BuildBar();
        Reindex();
        Paint();
        Dim();
        await System.Threading.Tasks.Task.Delay(300);
        // The foreground window is recorded before the preview so the check can confirm the
        // preview does not take focus.
        IntPtr was = GetForegroundWindow();
        var folder = barItems.First(t => t.Entry.Location == work);
        ShowPreview(folder.Entry, folder.Tile);
        await System.Threading.Tasks.Task.Delay(650);
        Check(backgroundWindow != null && backgroundWindow.IsVisible && GetForegroundWindow() == was &&
            GetWindow(backgroundWindow.Handle, Native.WindowRelation.Owner) == IntPtr.Zero, "Prompt único da prévia durante a sobreposição");
        if (backgroundWindow != null) { Shot(backgroundWindow, "V21-Prévia-Final"); }
        clickThrough = true;
        Check(backgroundWindow.WindowStyle == System.Windows.WindowStyle.None && backgroundWindow.Owner == null &&
            (Native.Of(backgroundWindow.Handle).Extended & Native.ExtendedStyles.Layered) != 0 &&
            (Native.Of(backgroundWindow.Handle).Extended & Native.ExtendedStyles.Toolwindow) != 0 &&
            (Native.Of(backgroundWindow.Handle).Extended & Native.ExtendedStyles.Noactivate) != 0 &&
            (Native.Of(backgroundWindow.Handle).Extended & Native.ExtendedStyles.Transparent) != 0,
            "Prévia sem moldura ou borda clicável, nem coroa da barra");
        ClosePreview();
        await System.Threading.Tasks.Task.Delay(180);
        Check(backgroundWindow == null, "Restauração da prévia");
        Shot(DockWindow.W, "Final-Barra");
        await System.Threading.Tasks.Task.Delay(1800);
        NoDim();
    }

    /// <summary>
    /// Isolated runs measure the window but save only "Modelo-6" and "Modelos". Files are named
    /// "V21-" plus the name, so "V21-Barra" becomes V21-V21-Barra.png.
    /// </summary>
    void Shot(System.Windows.Window w, string name)
    {
        w.UpdateLayout();
        var handle = new System.Windows.Interop.WindowInteropHelper(w).Handle;
        Bounds bounds;
        GetWindowRect(handle, out bounds);
        if (isolated && name != "Modelo-6" && name != "Modelos") { return; }
        var file = Path.Combine(work, "V21-" + name + ".png");
        using (var image = new System.Drawing.Bitmap(bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
        {
            using (var g = System.Drawing.Graphics.FromImage(image))
            {
                var hdc = g.GetHdc();
                var printed = PrintWindow(handle, hdc, 2);
                g.ReleaseHdc(hdc);
                var center = image.GetPixel(image.Width / 2, image.Height / 2);
                // A PrintWindow capture is kept only if the call succeeded and the centre pixel is
                // not fully transparent. Otherwise it falls through to WPF rendering, which is
                // always used for "Modelo-6".
                if (printed && center.A > 0 && name != "Modelo-6")
                {
                    image.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                    Report("PrintWindow " + name);
                    return;
                }
            }
        }
        // Renders at 96 × scale DPI so the bitmap is in physical pixels; for example, a width of
        // 400 at scale 1.5 becomes 600 pixels.
        var render = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)Math.Ceiling(w.ActualWidth * dpi),
            (int)Math.Ceiling(w.ActualHeight * dpi),
            96.0 * dpi,
            96.0 * dpi,
            System.Windows.Media.PixelFormats.Pbgra32);
        render.Render(w);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(render));
        using (var stream = File.Create(file)) { encoder.Save(stream); }
        Report("WPF composition " + name);
    }

    /// <summary>
    /// Sets the existing named event if it can be opened; if no event with that name exists,
    /// nothing happens.
    /// </summary>
    static void Signal()
    {
        System.Threading.EventWaitHandle signal;
        if (System.Threading.EventWaitHandle.TryOpenExisting(eventName, out signal))
        {
            using (signal) { signal.Set(); }
        }
    }
}
