/*
 * Reads CPU and memory load from system calls and GPU load and ACPI temperature from WMI, stores
 * them in shared fields, and has Measure push them to the visible dial closures held in meters.
 * Dials are 270-degree arcs that are only updated while they are shown. Hovering a docked button
 * opens a delayed window of DWM thumbnails of that app's windows, with the thumbnail handles kept
 * in thumbnails until they are cleared. The settings window can grow out of the gear button
 * through a temporary overlay, and a global hotkey toggles search, whose entries can be favourited
 * or pinned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;

internal partial class Shield : System.Windows.Application {
    /// <summary>
    /// Samples system times and memory load, updates the performance text when that page is shown,
    /// then repaints every registered dial.
    /// </summary>
    void Measure()
    {
        ulong idle, kernel, user;
        // The structure's length must be set to its own size before GlobalMemoryStatusEx will fill
        // it.
        Memory mem = new Memory { length = (uint)Marshal.SizeOf<Memory>() };
        if (GetSystemTimes(out idle, out kernel, out user))
        {
            ulong total = kernel + user;
            // Load is the share of non-idle time between two samples, since kernel time here
            // includes idle time: idle rising by 600 while kernel plus user rises by 1000 gives
            // 100 × (1 − 0.6) = 40%. The first call only seeds prevIdle and prevTotal, so cpu
            // keeps its old value until the second sample.
            if (prevTotal > 0 && total > prevTotal) cpu = 100.0 * (1.0 - (idle - prevIdle) / (double)(total - prevTotal));
            prevIdle = idle; prevTotal = total;
        }
        // A failed call sets ram to -1, which the dials show as a dash.
        ram = GlobalMemoryStatusEx(ref mem) ? mem.load : -1d;
        if (detail != null && main.IsVisible && page == "Desempenho")
            using (var p = System.Diagnostics.Process.GetCurrentProcess()) detail.Text = string.Format("Shield   {0:N1} MiB residentes    •    RAM   {1:N1} GiB instalados", p.WorkingSet64 / 1048576.0, mem.total / 1073741824.0);
        // Iterates a copy because a dial's visibility handler can add to or remove from meters
        // while this loop runs.
        foreach (var refresh in meters.ToArray()) refresh();
        if (IsPro) UpdateLabels();
    }
    
    /// <summary>
    /// Returns -1 on any exception or when no row has the key. Without engines it returns the first
    /// non-null value; with engines it sums rows per adapter and returns the busiest adapter,
    /// capped at 100.
    /// </summary>
    static double Wmi(string scope, string sql, string key, bool engines = false)
    {
        try
        {
            var values = new Dictionary<string, double>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, sql))
            {
                // Bounds how long a slow WMI provider can hold the worker thread.
                searcher.Options.Timeout = TimeSpan.FromSeconds(3);
                using (ManagementObjectCollection rows = searcher.Get())
                foreach (ManagementBaseObject o in rows)
                using (o)
                {
                    if (o[key] == null) continue;
                    double current = Convert.ToDouble(o[key]);
                    if (!engines) return current;

                    string name = Convert.ToString(o["Name"]);
                    int luid = name.IndexOf("luid_");
                    // Everything from "luid_" onward is the grouping key, so engines whose names
                    // share that suffix add together: two such engines at 30 and 50 give 80, and
                    // another adapter at 20 does not change the result of 80.
                    string id = luid >= 0 ? name.Substring(luid) : name;
                    double subtotal;
                    values.TryGetValue(id, out subtotal);
                    values[id] = subtotal + current;
                }
            }
            return values.Count == 0 ? -1 : Math.Min(100, values.Values.Max());
        }
        catch { return -1; }
    }

    /// <summary>
    /// HardwarePoller reads disk, GPU and temperature off the UI thread and refreshes the meters;
    /// after the await the code is back on the calling context, where it writes the labels.
    /// </summary>
    async void Hardware()
    {
        await HardwarePoller();
        if (!IsPro || double.IsNaN(temp)) return;
        UpdateLabels();
        if (Config.GpuTemperature) {
            // The tray icon is created on demand and is only used if creation succeeded.
            if (tray == null) CreateTray();
            if (tray != null) tray.Text = TrayText();
        }
    }

    string Thermal()
    {
        return double.IsNaN(temp) ? "Zona térmica ACPI indisponível" : string.Format("Zona térmica ACPI   {0:N1} °C", temp);
    }

    /// <summary>
    /// Builds four dial cells whose draw closures read cpu, gpu, ram and disk by column index.
    /// </summary>
    FrameworkElement Dials()
    {
        UniformGrid grid = new UniformGrid { Columns = 4, Margin = SymmetricThickness(0, 6) };
        string[] labels = { "CPU", "GPU", "RAM", "Disco" };
        for (int i = 0; i < labels.Length; i++) {
            // Copies the loop index so each closure keeps its own column instead of the final
            // value of i.
            int meter = i;
            StackPanel column = new StackPanel();
            Grid cell = new Grid { Width = 54, Height = 51 };
            TextBlock value = CreateText("—", 12, true);
            value.HorizontalAlignment = HorizontalAlignment.Center;
            Dial dial = new Dial(red);
            System.Windows.Shapes.Path track = new System.Windows.Shapes.Path { Stroke = Alpha(Foreground, 0.18), StrokeThickness = 4, Data = Arc(100), StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            Add(cell, track, dial, value);
            TextBlock label = CreateText(labels[i], 11.5, true, muted);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            Add(column, cell, label); Add(grid, column);
            // Starts at -2, a value Math.Round of any reading never gives, so the first draw
            // always paints.
            double previous = -2;
            Action draw = delegate {
                if (!cell.IsVisible) return;
                double percent = Math.Round(meter == 0 ? cpu : meter == 1 ? gpu : meter == 2 ? ram : disk);
                // Skips work when the rounded value has not changed, so an unchanged reading
                // restarts no dial animation.
                if (previous == percent) return;
                value.Text = percent < 0 ? "—" : percent + "%";
                // A zero duration makes the dial jump when animation is turned off.
                dial.Set(percent, Animated ? Config.Speed : 0);
                previous = percent;
            };
            // A dial is in meters only while its cell is visible, and it is painted at once when
            // it appears so it does not wait for the next sample.
            cell.IsVisibleChanged += delegate {
                if (cell.IsVisible) { meters.Add(draw); draw(); } else meters.Remove(draw);
            };
        }
        return grid;
    }

    /// <summary>
    /// Draws a clockwise arc centred at (27, 26) with radius 22, starting at 135° (lower left) and
    /// sweeping 2.7° per percent, so 100% covers 270°. For 50% the end angle is 270°, which puts
    /// the end at (27, 4), top centre.
    /// </summary>
    static System.Windows.Media.Geometry Arc(double percent)
    {
        // Zero or negative readings draw nothing, which leaves only the track.
        if (percent <= 0) return System.Windows.Media.Geometry.Empty;
        double radians = (135 + Math.Min(100, percent) * 2.7) * Math.PI / 180, radius = 22, center = 27;
        PathFigure figure = new PathFigure();
        figure.StartPoint = new System.Windows.Point(center - radius / Math.Sqrt(2), 26 + radius / Math.Sqrt(2));
        // The large-arc flag is needed past 66.666%, because 66.666 × 2.7 is 180°.
        figure.Segments.Add(new ArcSegment(new System.Windows.Point(center + radius * Math.Cos(radians), 26 + radius * Math.Sin(radians)), new System.Windows.Size(radius, radius), 0, percent > 66.666, SweepDirection.Clockwise, true));
        return new PathGeometry(new[] { figure });
    }

    void PerformancePage()
    {
        // Keeps detail and thermal in fields so Measure and the temperature update can rewrite
        // them later.
        StackPanel c = Group("Performance Center", "Percentual de uso atual. O traço indica leitura indisponível.");
        detail = CreateText("", 12, false, muted); thermal = CreateText(Thermal(), 12, false, muted);
        Add(c, Dials(), detail, thermal);
        Choices(Group("Perfil do Shield", "Econômico e Gaming reduzem a frequência de leitura e desativam transições. Em tela cheia as animações são suspensas."), Config.Profile, delegate(string v) { Config.Profile = v; }, profiles);
        Add(Group("Windows", ""), Item("\uE9D9", "Gerenciador de Tarefas", delegate { Launch(System.IO.Path.Combine(Environment.SystemDirectory, "Taskmgr.exe"), false); }));
    }

    void ClearThumbs()
    {
        // Each registered DWM thumbnail must be released before the list is emptied, otherwise it
        // stays drawn on the preview window.
        foreach (var thumbnail in thumbnails) DwmUnregisterThumbnail(thumbnail);
        thumbnails.Clear();
    }

    /// <summary>
    /// Stops both pending timers so none fires after closing, then drops the anchor, the thumbnails
    /// and the window.
    /// </summary>
    void ClosePreview()
    {
        if (previewWait != null) previewWait.Stop();
        if (previewExit != null) previewExit.Stop();
        anchor = null; ClearThumbs(); Dismiss(ref previewWindow);
    }

    void PreviewLeave()
    {
        // The timer is created once and closes the preview 340 ms after the mouse leaves, unless
        // by then the pointer is back over the button or over the preview window.
        if (previewExit == null) previewExit = Timer(340, delegate { previewExit.Stop(); if (anchor == null || !anchor.IsMouseOver) if (previewWindow == null || !previewWindow.IsMouseOver) ClosePreview(); });
        // Stopping before starting restarts the delay on every leave.
        previewExit.Stop(); previewExit.Start();
    }

    static Target[] SameApp(IEnumerable<Target> all, string path)
    {
        // Matches by executable path without regard to case, so every window of the same program
        // is shown.
        return all.Where(x => TargetMatchesPath(x, path)).ToArray();
    }

    /// <summary>
    /// Attaches hover handlers that show a preview of the app's open windows after a 300 ms pause.
    /// Any press, or unloading the button, closes the preview.
    /// </summary>
    void HoverWindows(System.Windows.Controls.Button b, Target t)
    {
        if (!Config.Previews || t == null) return;
        // Removes the tooltip so it does not overlap the preview.
        b.ToolTip = null;
        b.MouseEnter += delegate {
            if (dragging || menuOpen || exiting) return;
            ClosePreview(); anchor = b;
            // The conditions are checked again when the timer fires, because the pointer, drag or
            // menu state may have changed during the delay.
            previewWait = Timer(300, delegate { previewWait.Stop(); if (anchor != b || !b.IsLoaded || !b.IsMouseOver || dragging || menuOpen || exiting) return; Target[] open = SameApp(WindowsList(), t.Path); if (open.Length > 0) ShowPreview(b, open, 0); });
            previewWait.Start();
        };
        b.MouseLeave += delegate { if (anchor == b) PreviewLeave(); };
        b.PreviewMouseDown += delegate { ClosePreview(); };
        b.Unloaded += delegate { if (anchor == b) ClosePreview(); };
    }

    /// <summary>
    /// Scales the source to fit inside the box while keeping its aspect ratio, then centres it. A
    /// 1920×1080 source in a 200×100 box at (0, 0) gives scale 0.0926, size 177×100 and a left edge
    /// of 11.
    /// </summary>
    static Bounds FitThumb(int x, int y, int width, int height, int sw, int sh)
    {
        double scale = Math.Min((double)width / sw, (double)height / sh);
        int w = Math.Max(1, (int)(sw * scale)), h = Math.Max(1, (int)(sh * scale));
        x += (width - w) / 2; y += (height - h) / 2;
        return new Bounds { Left = x, Top = y, Right = x + w, Bottom = y + h };
    }

    /// <summary>
    /// Returns false, leaving nothing registered, whenever any step fails.
    /// </summary>
    bool BindThumb(Window w, FrameworkElement host, Target t)
    {
        uint pid;
        GetWindowThreadProcessId(t.H, out pid);
        // Rejects the handle if it now belongs to another process, because window handles can be
        // reused after a window closes.
        if (pid != t.Id) return false;
        IntPtr thumb;
        if (DwmRegisterThumbnail(new WindowInteropHelper(w).Handle, t.H, out thumb) != 0) return false;
        // Only a successful path sets keep, so the finally block releases the thumbnail on every
        // early return.
        bool keep = false;
        try {
            ThumbSize size;
            if (DwmQueryThumbnailSourceSize(thumb, out size) != 0 || size.width <= 0 || size.height <= 0) return false;
            System.Windows.Point p = host.TranslatePoint(new System.Windows.Point(), w);
            System.Windows.Media.Matrix m = PresentationSource.FromVisual(w).CompositionTarget.TransformToDevice;
            // DWM needs device pixels, so the host's position and size inside the window are
            // multiplied by the device transform before fitting.
            Bounds dest = FitThumb((int)Math.Round(p.X * m.M11), (int)Math.Round(p.Y * m.M22), (int)(host.ActualWidth * m.M11), (int)(host.ActualHeight * m.M22), size.width, size.height);
            ThumbProps props = new ThumbProps { flags = 13, dest = dest, opacity = 255, visible = 1 };
            if (DwmUpdateThumbnailProperties(thumb, ref props) != 0) return false;
            thumbnails.Add(thumb); keep = true; return true;
        } finally { if (!keep) DwmUnregisterThumbnail(thumb); }
    }

    /// <summary>
    /// Registers a temporary thumbnail only to read the source size and scale it into a 182×106
    /// box, releasing it in every case. If that fails it returns the full box.
    /// </summary>
    static System.Windows.Size ThumbLayout(Window owner, Target target)
    {
        System.Windows.Size fallback = new System.Windows.Size(182, 106);
        IntPtr preview; uint pid;
        GetWindowThreadProcessId(target.H, out pid);
        // EnsureHandle creates the window handle even when the preview window has not been shown
        // yet.
        if (pid != target.Id || DwmRegisterThumbnail(new WindowInteropHelper(owner).EnsureHandle(), target.H, out preview) != 0) return fallback;
        try { ThumbSize size; if (DwmQueryThumbnailSourceSize(preview, out size) != 0 || size.width <= 0 || size.height <= 0) return fallback; double scale = Math.Min(182.0 / size.width, 106.0 / size.height); return new System.Windows.Size(Math.Max(1, Math.Round(size.width * scale)), Math.Max(1, Math.Round(size.height * scale))); }
        finally { DwmUnregisterThumbnail(preview); }
    }

    /// <summary>
    /// Rebuilds the preview window for one page of windows, positions it beside the dock, and binds
    /// thumbnails last.
    /// </summary>
    void ShowPreview(System.Windows.Controls.Button b, Target[] all, int pageIndex)
    {
        ClearThumbs();
        System.Windows.Rect area = Area(-1);
        // Cards per page come from the work area width, at 210 units per card and clamped to 1 to
        // 4: 700 wide gives 3. The page count is rounded up, so 7 windows make 3 pages.
        int perPage = Math.Max(1, Math.Min(4, (int)((area.Width - 36) / 210.0))), pagesCount = (all.Length + perPage - 1) / perPage;
        Window w = previewWindow;
        // The window is reused across pages and created off-screen, so it never appears unplaced.
        // Its Closed handler clears the shared state only if it is still the current preview.
        if (w == null) { w = previewWindow = new Window { Title = "Janelas abertas", WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight, ShowActivated = false, ShowInTaskbar = false, Topmost = !test, Background = Background, Left = -20000, Top = -20000, WindowStartupLocation = WindowStartupLocation.Manual }; Auxiliary(w); w.MouseEnter += delegate { if (previewExit != null) previewExit.Stop(); }; w.MouseLeave += delegate { PreviewLeave(); }; w.PreviewKeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs k) { if (k.Key == System.Windows.Input.Key.Escape) ClosePreview(); }; w.Closed += delegate { if (w == previewWindow) { previewWindow = null; ClearThumbs(); } }; w.SourceInitialized += delegate { if (build >= 22000) { int corner = 2; DwmSetWindowAttribute(new WindowInteropHelper(w).Handle, 33, ref corner, 4); } }; }
        StackPanel content = new StackPanel(), row = Row();
        Add(content, row);
        List<Action> bindings = new List<Action>();
        foreach (Target t in all.Skip(pageIndex * perPage).Take(perPage)) {
            // Each closure captures its own copy of the loop item.
            Target snapshot = t;
            StackPanel card = new StackPanel();
            System.Windows.Size layout = ThumbLayout(w, snapshot);
            TextBlock title = CreateText(snapshot.Title, 12, true);
            title.Width = Math.Max(92, layout.Width);
            title.TextTrimming = TextTrimming.CharacterEllipsis; title.Margin = SymmetricThickness(0, 5);
            Grid host = new Grid { Width = layout.Width, Height = layout.Height, HorizontalAlignment = HorizontalAlignment.Center, Background = System.Windows.Media.Brushes.Transparent };
            Add(card, title, host);
            System.Windows.Controls.Button item = Btn(card, delegate { ClosePreview(); ActivateTarget(snapshot); }, panel, null, 8, 7, 6);
            item.Margin = SymmetricThickness(3, 0);
            Add(row, item);
            // Binding waits until the window is shown and placed, because the host's position
            // within the window and the window handle are needed first.
            bindings.Add(delegate { if (!BindThumb(w, host, snapshot)) Add(host, CreateText("Prévia indisponível", 11, false, muted)); });
        }
        // The buttons step through pages with wrap-around: going back from page 0 of 3 gives page
        // 2.
        if (pagesCount > 1) { StackPanel nav = Row(); nav.HorizontalAlignment = HorizontalAlignment.Center; Add(nav, Tool("\uE76B", "Anterior", delegate { ShowPreview(b, all, (pageIndex + pagesCount - 1) % pagesCount); }), CreateText((pageIndex + 1) + " / " + pagesCount, 12, true), Tool("\uE76C", "Próxima", delegate { ShowPreview(b, all, (pageIndex + 1) % pagesCount); })); Add(content, nav); }
        w.Content = Box(content, panel, 10, line, 5);
        if (!w.IsVisible) w.Show();
        // Forces layout so ActualWidth and ActualHeight are valid for the placement below.
        w.UpdateLayout();
        if (!test) {
            // PointToScreen returns device pixels, so the centre of the button is divided by dpi
            // to match the units of Left and Top before the preview is centred on it.
            System.Windows.Point center = b.PointToScreen(new System.Windows.Point(b.ActualWidth / 2.0, b.ActualHeight / 2.0)); Window owner = System.Windows.Window.GetWindow(b); double x = center.X / dpi - w.ActualWidth / 2.0, y = center.Y / dpi - w.ActualHeight / 2.0;
            // On the axis across the dock, the centred value is replaced so that the preview sits
            // 4 units outside the dock window, on the side given by the dock position.
            if (vertical) x = Config.DockPos == "Esquerda" ? owner.Left + owner.ActualWidth + 4 : owner.Left - w.ActualWidth - 4; else y = Config.DockPos == "Topo" ? owner.Top + owner.ActualHeight + 4 : owner.Top - w.ActualHeight - 4;
            // Confine keeps the final position inside the work area.
            System.Windows.Point p = Confine(area, w.RenderSize, x, y); w.Left = p.X; w.Top = p.Y;
        }
        foreach (Action bind in bindings) bind();
    }

    void GearOpen(System.Windows.Controls.Button sourceButton)
    {
        // Opens without animation when the window is already shown, in test mode, with motion or
        // animation off, with another dock effect, or when the button is not loaded.
        if (main.IsVisible || test || !Config.BarMotion || !Animated || Config.DockEffect != "Gota" || !sourceButton.IsLoaded) { OpenMain(); return; }
        AnimateGear(sourceButton.PointToScreen(new System.Windows.Point(sourceButton.ActualWidth / 2, sourceButton.ActualHeight / 2)));
    }

    /// <summary>
    /// Shows the main window hidden, then grows a snapshot of its content from the click point to
    /// its final rectangle in a transparent overlay, and reveals the real window when that
    /// finishes.
    /// </summary>
    void AnimateGear(System.Windows.Point point)
    {
        OpenMain();
        main.UpdateLayout();
        // Without a laid-out, visible window there is nothing to copy, so the window stays as
        // OpenMain left it.
        if (!main.IsVisible || main.ActualWidth <= 0 || main.ActualHeight <= 0) return;
        System.Windows.Point start = new System.Windows.Point(point.X / dpi, point.Y / dpi);
        System.Windows.Rect target = new System.Windows.Rect(main.Left, main.Top, main.ActualWidth, main.ActualHeight);
        // The overlay must cover both the final window and a 32-unit square around the click, so
        // the snapshot stays inside it during the whole animation.
        System.Windows.Rect frame = System.Windows.Rect.Union(target, new System.Windows.Rect(start.X - 16, start.Y - 16, 32, 32));
        Canvas layer = new Canvas { Width = frame.Width, Height = frame.Height, IsHitTestVisible = false };
        // A VisualBrush mirrors the live content, so the overlay shows the real window's look
        // without copying controls.
        Border content = new Border { Width = target.Width, Height = target.Height, CornerRadius = new CornerRadius(24), Background = new VisualBrush((Visual)main.Content) { Stretch = Stretch.Fill } };
        ScaleTransform scale = new ScaleTransform(1, 1); TranslateTransform move = new TranslateTransform(); TransformGroup group = new TransformGroup(); group.Children.Add(scale); group.Children.Add(move);
        content.RenderTransform = group; content.RenderTransformOrigin = new System.Windows.Point(.5, .5); Canvas.SetLeft(content, target.X - frame.X); Canvas.SetTop(content, target.Y - frame.Y);
        Add(layer, content);
        Window overlay = ripple = new Window { Content = layer, Left = frame.Left, Top = frame.Top, Width = frame.Width, Height = frame.Height, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent, IsHitTestVisible = false, ResizeMode = ResizeMode.NoResize, Topmost = !test, ShowActivated = false, ShowInTaskbar = false };
        // Duration follows the speed setting and is clamped to 180 to 450 ms: a speed of 200 gives
        // 330 ms.
        double milliseconds = Math.Max(180, Math.Min(450, Config.Speed * 1.65));
        Func<double, double, DoubleAnimation> create = delegate(double from, double to) { return new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } }; };
        // Starting scales shrink the copy to about 26 units on each axis.
        DoubleAnimation growX = create(26 / target.Width, 1);
        // The window is restored only if this overlay is still the current one and the app is not
        // exiting, so a newer animation is not cut short by an older one finishing.
        growX.Completed += delegate { if (exiting || ripple != overlay) return; main.BeginAnimation(System.Windows.UIElement.OpacityProperty, null); main.Opacity = 1; ripple = null; overlay.Close(); };
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, create(26 / target.Height, 1));
        // The starting offsets move the centre of the copy onto the click point, then ease back to
        // the window's own place.
        move.BeginAnimation(TranslateTransform.XProperty, create(start.X - target.X - target.Width / 2, 0)); move.BeginAnimation(TranslateTransform.YProperty, create(start.Y - target.Y - target.Height / 2, 0));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, growX);
        if (test) { overlay.Left = -21000; overlay.Top = -21000; }
        // The real window is made transparent only after the overlay is shown, so the two never
        // appear at the same time.
        Auxiliary(overlay); overlay.Show(); main.BeginAnimation(System.Windows.UIElement.OpacityProperty, null); main.Opacity = 0;
    }

    /// <summary>
    /// Parses a binding such as "Ctrl+Shift+K" and registers it as the global hotkey, returning
    /// false if it cannot be parsed or registered.
    /// </summary>
    bool Register(string binding)
    {
        string[] names = binding.Split('+').Select(v => v.Trim()).ToArray();
        string key = names.Last();
        // Only "Espaço" or a single character works as a key, and letters are uppercased: "K"
        // gives 75. Any other key yields 0 and is rejected.
        uint code = (uint)(key == "Espaço" ? 32 : key.Length == 1 ? char.ToUpperInvariant(key[0]) : 0);
        // The 0x4000 bit is always set, so a value equal to it alone means no Ctrl, Alt or Shift
        // was given, which the next line rejects.
        uint modifiers = 0x4000u | (names.Contains("Ctrl") ? 2u : 0) | (names.Contains("Alt") ? 1u : 0) | (names.Contains("Shift") ? 4u : 0);
        if (code == 0 || modifiers == 0x4000u) return false;
        if (effective == binding) return true;
        // Alternates between ids 41 and 42 so the new hotkey is registered before the old one is
        // removed. If registration fails, the previous binding stays active.
        int candidate = keyId == 41 ? 42 : 41;
        if (!RegisterHotKey(source.Handle, candidate, modifiers, code)) return false;
        if (keyId != 0) UnregisterHotKey(source.Handle, keyId);
        keyId = candidate; effective = binding; return true;
    }

    IntPtr Hook(IntPtr h, int msg, System.IntPtr w, IntPtr l, ref bool handled)
    {
        // A message carrying the current hotkey id toggles the search window.
        if (msg == 0x0312 && w.ToInt32() == keyId) { handled = true; if (search != null) CloseSearch(); else Search(); }
        return System.IntPtr.Zero;
    }

    void CloseSearch()
    {
        Window w = search;
        if (w == null) return;
        // The fields are cleared before the fade, so a hotkey pressed during it opens a new search
        // instead of closing this one again.
        search = null; refresh = null; input = null; results = null;
        if (query != null) query.Cancel();
        // The window is captured in a local so the fade closes this window even after the field
        // changes.
        Fade(w, w.Opacity, 0, delegate { w.Close(); });
    }

    void SetFavorite(Entry x)
    {
        // Remove returning false means the path was not a favourite, so it is added at the front.
        // A second call removes it again.
        if (!Config.Favorites.Remove(x.Path)) Config.Favorites.Insert(0, x.Path);
        // The cache is cleared so results are built again and show the new favourite state.
        Config.Save(); cache.Clear(); if (refresh != null) refresh();
    }

    void Pin(Entry x)
    {
        // The limit of 12 applies only when adding. Unpinning always succeeds.
        if (!Config.Pins.Remove(x.Path)) { if (Config.Pins.Count >= 12) { Notice("Limite de 12 itens fixados."); return; } Config.Pins.Add(x.Path); }
        // The bar is rebuilt at once, and the settings page is repainted only if it currently
        // shows the bar.
        Config.Save(); BuildBar(); if (main.IsVisible && page == "Gaming Bar") Paint(false);
    }

    void EntryMenu(FrameworkElement anchor, Entry x)
    {
        PopupMenu(anchor, "Ações", delegate(StackPanel p) {
            Add(p, Item("\uE8E5", "Abrir", delegate { Open(x, false); }));
            // The location entry appears only when the location exists on disk, and the
            // administrator entry only for an existing .exe or .lnk path.
            if (File.Exists(x.Location) || Directory.Exists(x.Location)) Add(p, Item("\uE8B7", "Abrir localização", delegate { Locate(x); }));
            if ((x.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || x.Path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) && File.Exists(x.Path)) Add(p, Item("\uEA18", "Executar como administrador", delegate { Open(x, true); }));
            // Labels are chosen when the menu is built, so they show the state at that moment.
            Add(p, Item("\uE8C8", "Copiar caminho", delegate { System.Windows.Clipboard.SetText(x.Path); }), Item("\uE734", Config.Favorites.Contains(x.Path) ? "Remover dos favoritos" : "Adicionar aos favoritos", delegate { SetFavorite(x); }), Item("\uE718", Config.Pins.Contains(x.Path) ? "Desafixar da barra" : "Fixar na Gaming Bar", delegate { Pin(x); }));
        });
    }
}
