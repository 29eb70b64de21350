/*
 * Builds, places and refreshes one dock window per monitor, and switches between the original
 * taskbar, a complementary dock and a replacement dock. DockContent assembles the start, apps and
 * tray groups for the chosen model, MakeSurface wraps them in a scaled Viewbox, and Coordinates
 * with Position put the window on its edge. BuildBar always tears down the previous docks through
 * CloseDocks, asks Desktop for the lease when replacing, and wires each DockView's hide and edge
 * timers. Two shared timers created by InitBar refresh labels and apps and re-check the lease, and
 * FallBack returns to Original mode whenever acquiring, keeping or building fails.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;

partial class Shield {
  /// <summary>
  /// col selects a vertical bar, and max is the usable length in unscaled units. Only the wide
  /// layout reads max, where it sizes the spacers that keep the apps group centred.
  /// </summary>
  FrameworkElement DockContent(DockView d, string model, bool col, bool preview, double max) {
    // Model flags come from positions in Models. Models[0] and Models[6] are compared directly
    // further down.
    bool glass = model == Models[1];
    bool round = model == Models[2];
    bool cloud = model == Models[3];
    bool pro = model == Models[4];
    bool compact = model == Models[5];
    int icon = IconSize(model);
    StackPanel start = Axis(col), apps = Axis(col), tray = Axis(col);
    // Glyph tiles draw their icon at 72% of the model's icon size, so an icon size of 32 gives
    // 23.04.
    Func<string, string, Action, Button> tile = (code, label, click) => Tile(model, col, CreateIcon(code, icon * .72), label, click);
    Button startB = d.Start = Tile(model, col, Logo(icon + 4), "Iniciar • Shield Search", Search);
    Button search = tile("\uE721", "Pesquisar", Search);
    // Compact and pro put the start tile in the leading start group; the other models put it at
    // the head of the apps group.
    if (compact || pro) start.Children.Add(startB); else apps.Children.Add(startB);
    if (!glass && !cloud) apps.Children.Add(search);
    string explorer = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
    Entry explorerEntry = new Entry("Explorador de arquivos", explorer, "Aplicativos");
    Button explorerB = Tile(model, col, Picture(explorerEntry, icon), explorerEntry.Name, () => Open(explorerEntry, false));
    // Marking the event handled keeps it from bubbling to the window's right-click handler from
    // BuildBar, which would open DockMenu instead of the app menu.
    explorerB.MouseRightButtonUp += (s, e) => { e.Handled = true; AppMenu(explorerB, explorerEntry, targets.FirstOrDefault(t => TargetMatchesPath(t, explorer))); };
    apps.Children.Add(explorerB);
    if (!glass && !cloud && !compact && !round) apps.Children.Add(Rule(!col));
    // d.Apps is an inner stack nested in apps, so FillApps can refill the running apps later
    // without rebuilding the fixed tiles around them.
    d.Apps = Axis(col);
    apps.Children.Add(d.Apps);
    FillApps(d, model, col, preview);
    Button gamesB = tile("\uE7FC", "Biblioteca de jogos", Games);
    if (pro) {
      start.Children.Add(gamesB);
      if (Config.ProStats || Config.Fps) {
        d.Stats = CreateText(StatsText(col), 11, true);
        d.Stats.TextAlignment = TextAlignment.Center;
        Border stats = Box(d.Stats, tint, 6, null, 7);
        stats.Margin = SymmetricThickness(4, 0);
        start.Children.Add(stats);
      }
      // profile is assigned after declaration so the click lambda can use the button as the popup
      // anchor. A vertical bar shows an icon and a horizontal bar shows the upper-cased profile
      // name; choosing an item sets Config.Profile and calls Apply.
      Button profile = null; profile = Btn(col ? CreateIcon("\uE945", 17, onRed) : CreateText(Config.Profile.ToUpperInvariant(), 11, true, onRed), () => PopupMenu(profile, "Perfil", p => {
        foreach (string item in profiles) { string value = item; p.Children.Add(Item("\uE945", value, () => { Config.Profile = value; Apply(); }, value == Config.Profile)); } }), red, null, 5, 9, 7);
      profile.ToolTip = "Perfil de desempenho";
      tray.Children.Add(profile);
    } else apps.Children.Add(gamesB);
    if (!glass && !cloud && !pro) tray.Children.Add(Rule(!col));
    if (!glass) tray.Children.Add(tile("\uE767", "Volume", Volume));
    if (round || compact) tray.Children.Add(tile("\uE774", "Rede", () => Launch("ms-settings:network")));
    if (!glass && !cloud && !pro) {
      Button gear = null; gear = tile("\uE713", "Configurações", () => GearOpen(gear));
      tray.Children.Add(gear);
    }
    if (Config.Notifications) tray.Children.Add(tile("\uE7F4", "Central de notificações", Notifications));
    if (Config.DockClock && !glass) {
      // Only the initial text is set here; UpdateLabels refreshes d.Clock on every windowsTimer
      // tick.
      d.Clock = CreateText(DateTime.Now.ToString("HH:mm"), cloud ? 10 : 12, true);
      StackPanel wrap = new StackPanel { Margin = col ? SymmetricThickness(0, 4) : SymmetricThickness(6, 0) };
      d.Clock.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
      wrap.Children.Add(d.Clock);
      if ((compact || round) && !col) wrap.Children.Add(CreateText(DateTime.Now.ToString("dd MMM"), 10, false, muted));
      tray.Children.Add(Btn(wrap, () => Launch("ms-settings:dateandtime"), null, null, 6, 1, 1));
    }
    Button arrow = null; arrow = tile("\uE70E", "Aplicativos em segundo plano", () => BackgroundApps(arrow, false));
    d.TrayArrow = arrow;
    tray.Children.Add(arrow);
    Button more = null; more = tile(glass ? "\uE712" : "\uE70D", "Mais opções", () => OptionsMenu(more));
    tray.Children.Add(more);
    Grid outer = new Grid();
    // Compact is always wide; other models become wide only through Config.Wide.
    bool wide = compact || Config.Wide;
    StackPanel axis = Axis(col);
    if (wide) {
      Size requested = new Size(double.PositiveInfinity, double.PositiveInfinity);
      // Measuring with infinite space gives each group its natural length, which the spacer
      // arithmetic below needs.
      start.Measure(requested); tray.Measure(requested); apps.Measure(requested);
      double startSize = col ? start.DesiredSize.Height : start.DesiredSize.Width;
      double traySize = col ? tray.DesiredSize.Height : tray.DesiredSize.Width;
      double appsSize = col ? apps.DesiredSize.Height : apps.DesiredSize.Width;
      // track is at least max - 20 and never shorter than all three groups plus 8, so free space
      // is always at least 8.
      double track = Math.Max(max - 20, appsSize + startSize + traySize + 8);
      // side centres apps in the track but cannot exceed the free space, with a floor of 4.
      // Example: track 980, start 50, apps 300, tray 150 gives free 480 and centre offset
      // (980-300)/2-50 = 290, so side = 290 and apps span 340 to 640, centred on 490.
      double side = Math.Max(4, Math.Min(track - startSize - traySize - appsSize, (track - appsSize) / 2 - startSize));
      Border leftSpace = new Border(), rightSpace = new Border();
      if (col) {
        leftSpace.Height = side;
        // The right spacer takes whatever free space is left after side (190 in the example),
        // clamped at zero.
        rightSpace.Height = Math.Max(0, track - startSize - traySize - appsSize - side);
      } else {
        leftSpace.Width = side;
        rightSpace.Width = Math.Max(0, track - startSize - traySize - appsSize - side);
      }
      axis.Children.Add(start); axis.Children.Add(leftSpace); axis.Children.Add(apps);
      axis.Children.Add(rightSpace); axis.Children.Add(tray);
    } else if (model == Models[6]) {
      Border trayOnly = Box(tray, Alpha(Background, .16), 32, Alpha(Foreground, .13), 1);
      trayOnly.Margin = col ? SymmetricThickness(0, 3) : SymmetricThickness(3, 0);
      axis.Children.Add(apps); axis.Children.Add(trayOnly);
    } else if (round) { axis.Children.Add(apps); axis.Children.Add(Box(tray, Alpha(Foreground, .06), 9, null, 2)); }
    else { axis.Children.Add(start); axis.Children.Add(apps); axis.Children.Add(tray); }
    outer.Children.Add(axis);
    // Cross-axis size follows Config.Height less a model trim, but never drops below icon + 10.
    // With icon 32, Height 48 and cloud this is max(42, 31) = 42.
    int length = Math.Max(icon + 10, Config.Height - (cloud ? 17 : glass ? 3 : 0));
    if (col) outer.MinWidth = length; else outer.MinHeight = length;
    // Accent strip for Models[0] and pro: 3×44 on the left edge when vertical, otherwise 94 wide
    // at the top for pro or 42 wide at the bottom.
    if (model == Models[0] || pro) outer.Children.Add(new Border { Background = red, CornerRadius = new CornerRadius(2), Width = col ? 3 : pro ? 94 : 42, Height = col ? 44 : 3, VerticalAlignment = col ? System.Windows.VerticalAlignment.Center : pro ? System.Windows.VerticalAlignment.Top : System.Windows.VerticalAlignment.Bottom, HorizontalAlignment = col ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Center });
    // The light theme wins over every model; otherwise the first matching of round, pro and
    // compact picks the surface colour.
    Brush surface = light ? BrushFromHex("#F3F4F7") : round ? BrushFromHex("#242831") : pro ? BrushFromHex("#160B10") : compact ? BrushFromHex("#111216") : BrushFromHex("#0A0A0D");
    double opacity = Config.DockOpacity / 100.0;
    // DockOpacity is a percentage, and round scales it further, so 90 with Glass 2 gives 0.9 ×
    // 0.70 = 0.63.
    if (round) opacity *= Config.Glass == 2 ? .70 : .88;
    // Corner radius: compact is square, glass is 64, and pro and round are capped at 10 and 14
    // from Config.Curve.
    Border border = Box(outer, Alpha(surface, opacity), compact ? 0 : pro ? Math.Min(10, Config.Curve) : glass ? 64 : round ? Math.Min(14, Config.Curve) : Config.Curve, pro ? Alpha(red, .55) : line, 0);
    border.Padding = col ? SymmetricThickness(0, 8) : SymmetricThickness(cloud ? 5 : 9, 0);
    if (model == Models[6]) {
      // Frost opacity is clamped to 8–80 percent before being applied to the gradient.
      double frostOpacity = Math.Min(80, Math.Max(8, Config.FrostOpacity)) / 100.0;
      LinearGradientBrush gradient = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(.14, 1), Opacity = frostOpacity };
      gradient.GradientStops.Add(new GradientStop(light ? Colors.White : Color.FromRgb(72, 82, 99), 0));
      gradient.GradientStops.Add(new GradientStop(light ? Color.FromRgb(226, 234, 241) : Color.FromRgb(16, 23, 35), .47));
      gradient.GradientStops.Add(new GradientStop(light ? Colors.White : Color.FromRgb(31, 38, 54), 1));
      border.Background = gradient;
      // Models[6] overrides the background, radius, border and padding that the Box call above
      // set.
      border.CornerRadius = new CornerRadius(Math.Max(0, Config.Curve + 4));
      border.BorderBrush = new LinearGradientBrush(Color.FromArgb(112, 255, 255, 255), Color.FromArgb(34, 225, 237, 250), 90);
      border.Padding = col ? SymmetricThickness(0, 6) : SymmetricThickness(7, 0);
    }
    return border;
  }

  /// <summary>
  /// The length along the bar is the monitor span minus the inset at both ends (no inset for
  /// compact), divided by the dock scale because the LayoutTransform enlarges the Viewbox. For
  /// example (1920 - 16) / 1.25 = 1523.2, with a floor of 90.
  /// </summary>
  void MakeSurface(DockView d) {
    Rect area = DockArea(d.Monitor);
    double space = (vertical ? area.Height : area.Width) - (Config.Model == Models[5] ? 0 : 2 * Config.Inset);
    double max = Math.Max(90, space / d.Scale);
    FrameworkElement content = DockContent(d, Config.Model, vertical, false, max);
    // DownOnly lets content longer than max shrink to fit, but short content is never stretched.
    Viewbox frame = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = content, LayoutTransform = new ScaleTransform(d.Scale, d.Scale) };
    if (vertical) frame.MaxHeight = max; else frame.MaxWidth = max;
    d.W.Content = frame;
  }

  bool replacing => Config.Mode == Replacement;
  bool IsPro => Config.Bar && Config.Model == Models[4];
  bool vertical => Config.DockPos == "Esquerda" || Config.DockPos == "Direita";
  /// <summary>
  /// DockWindow and running look only at the first dock and are null when no dock exists.
  /// </summary>
  DockView DockWindow => docks.Count == 0 ? null : docks[0];
  StackPanel running => docks.Count == 0 ? null : docks[0].Apps;

  /// <summary>
  /// Must run before CloseDocks or BuildBar, which stop and start these timers. BuildBar overwrites
  /// the 3500 ms interval.
  /// </summary>
  void InitBar() {
    windowsTimer = Timer(3500, () => {
      if (DockWindow == null) return;
      UpdateLabels();
      // Apps are rescanned only while not paused and at least one dock is shown; labels update
      // regardless.
      if (!paused && docks.Any(x => !x.Hidden)) UpdateApps();
    });
    // While replacing, a false result from Desktop.Maintain on any tick drops back to the original
    // taskbar.
    leaseTimer = Timer(1800, () => { if (!test && replacing && !Desktop.Maintain()) FallBack(); });
    if (!test) SystemEvents.DisplaySettingsChanged += Displays;
  }

  /// <summary>
  /// Display changes trigger a full rebuild queued on the dispatcher, skipped once exiting has
  /// begun.
  /// </summary>
  void Displays(object s, EventArgs e) => Dispatcher.BeginInvoke(new Action(() => { if (!exiting) { BuildBar(); Widgets(); } }));

  void CloseDocks() {
    CloseBackground(); ClosePreview(); windowsTimer.Stop(); leaseTimer.Stop();
    // docks is cleared before the windows close because each window's Closing handler cancels the
    // close while its dock is still registered.
    var old = docks.ToArray(); docks.Clear();
    foreach (DockView d in old) { d.Delay.Stop(); d.EdgeTimer.Stop(); d.strip.Dispose(); d.W.Close(); }
  }

  void StopBar() {
    // The finally block means a lease release is attempted even when closing the docks throws; a
    // failed release is only logged.
    try { CloseDocks(); StopFps(); }
    finally { if (!test && Desktop.Lease && !Desktop.Release()) Settings.Log("Recuperação do Explorer pendente"); }
    SystemEvents.DisplaySettingsChanged -= Displays;
  }

  void BarVisibility(bool visible) {
    if (!visible) { CloseBackground(); ClosePreview(); }
    foreach (DockView d in docks.ToArray()) {
      // Showing repositions each dock and resumes the edge watch if it is hidden, or the auto-hide
      // delay if hiding is enabled.
      if (visible) { d.W.Show(); Position(d); if (d.Hidden) d.EdgeTimer.Start(); else if (Config.Hide) d.Delay.Start(); }
      else { d.Delay.Stop(); d.EdgeTimer.Stop(); d.W.Hide(); }
    }
  }

  void SetMode(string mode) {
    offer = false;
    Config.Approved = mode == Replacement;
    // Replacement forces a centred bottom bar that stays on top, and resets X and Y to -1.
    if (mode == Replacement) { Config.DockPos = "Base"; Config.Align = "Centro"; Config.X = Config.Y = -1; Config.Top = true; }
    // Only "Original" turns the bar off; pinned apps are imported whenever a bar mode is chosen.
    Config.Mode = mode; Config.Bar = mode != "Original";
    if (Config.Bar) ImportPinned(false);
    barKey = null; Apply();
  }

  /// <summary>
  /// Toggles only between Original and Complementar, so it never enters replacement.
  /// </summary>
  void Flip() => SetMode(Config.Bar ? "Original" : "Complementar");

  void FallBack() {
    Config.Approved = false;
    // Mode and Bar are reset before the docks close, so later rebuilds and saves see Original.
    Config.Mode = "Original"; Config.Bar = false; CloseDocks(); StopFps();
    bool ok = test || Desktop.Release();
    Config.Save();
    // Sampling runs whether or not the main window is visible.
    if (main.IsVisible) Paint(false); Sampling();
    Notice(ok ? "Substituição indisponível. A barra do Windows foi mantida ou restaurada." : "Recuperação pendente. Reinicie o Explorer e reabra o Shield.");
  }

  Rect DockArea(int id) {
    if (test && !replacing) return Area(id);
    // Screen bounds are in device pixels and are divided by dpi; an id outside AllScreens throws.
    System.Drawing.Rectangle r = System.Windows.Forms.Screen.AllScreens[id].Bounds;
    return new Rect(r.X / dpi, r.Y / dpi, r.Width / dpi, r.Height / dpi);
  }

  Point Coordinates(Rect r, double width, double height, bool hidden) {
    // u places the bar along its edge: 0 for Início, 1 for Fim, 0.5 otherwise. Centring an
    // 800-wide bar on a 1920 screen with inset 8 gives x = 8 + (1920 - 800 - 16) × 0.5 = 560.
    double u = Config.Align == "Início" ? 0 : Config.Align == "Fim" ? 1 : .5;
    double x = r.Left + Config.Inset + (r.Width - width - 2 * Config.Inset) * u;
    double y = r.Top + Config.Inset + (r.Height - height - 2 * Config.Inset) * u;
    double gap = Config.Inset;
    // When hidden, 5 units stay on screen at the edge.
    if (vertical) x = Config.DockPos == "Esquerda" ? hidden ? r.Left - width + 5 : r.Left + gap : hidden ? r.Right - 5 : r.Right - gap - width;
    else y = Config.DockPos == "Topo" ? hidden ? r.Top - height + 5 : r.Top + gap : hidden ? r.Bottom - 5 : r.Bottom - height - gap;
    return new Point(x, y);
  }

  void Position(DockView d) {
    Window w = d.W; Rect r = DockArea(d.Monitor);
    FrameworkElement frame = (FrameworkElement)w.Content;
    frame.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
    Size required = frame.DesiredSize;
    // Reserve receives the bar's thickness across its edge.
    Reserve(d, vertical ? required.Width : required.Height);
    Point p = Coordinates(r, required.Width, required.Height, false);
    double space = d.strip.offset / dpi;
    // The edge coordinate is recomputed from the strip offset. A hidden dock here is moved fully
    // off the edge, with no 5-unit margin.
    if (vertical) p.X = Config.DockPos == "Esquerda" ? r.Left + space + (d.Hidden ? -required.Width : Config.Inset) : r.Right - space - (d.Hidden ? 0 : required.Width + Config.Inset);
    else p.Y = Config.DockPos == "Topo" ? r.Top + space + (d.Hidden ? -required.Height : Config.Inset) : r.Bottom - space - (d.Hidden ? 0 : required.Height + Config.Inset);
    if (!test) { w.Opacity = d.Hidden ? 0 : 1; w.IsHitTestVisible = !d.Hidden; }
    if (!test) { w.Left = p.X; w.Top = p.Y; }
  }

  void BuildBar() {
    if (exiting) return;
    CloseDocks();
    // Outside replacement, a lease still held from before is released; if that fails the user is
    // told to restart Explorer.
    if (!test && !replacing && Desktop.Lease && !Desktop.Release()) Notice("Restauração pendente. Reinicie o Explorer.");
    if (!Config.Bar) { StopFps(); return; }
    try {
      if (replacing && !test && !Desktop.Acquire()) { FallBack(); return; }
      System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
      // Config.Screen is clamped to the available screens, so 3 with two screens selects 1. Mirror
      // includes every screen.
      int selected = Math.Max(0, Math.Min(Config.Screen, screens.Length - 1));
      bool include(int n) { return Config.Mirror || n == selected; }
      targets = WindowsList();
      // Storing the current window key here means the first UpdateApps tick rebuilds nothing
      // unless windows have changed.
      lastWindows = WindowsKey(targets);
      foreach (int n in Enumerable.Range(0, screens.Length).Where(include)) {
        Window w = Frame("Shield • " + Config.Model, false, false, Config.Glass != 0 && (Config.Model == Models[2] || Config.Model == Models[6]));
        // Two scale factors multiply, so 100 and 125 give 1.25.
        DockView d = new DockView { W = w, Monitor = n, Scale = Config.Zoom * Config.DockScale / 10000.0, Side = Config.DockPos };
        w.Topmost = (Config.Top || replacing || Config.Hide) && !test;
        d.Delay = Timer(1250, () => SetHidden(d));
        d.EdgeTimer = Timer(100, () => WatchEdge(d));
        docks.Add(d);
        AttachStrip(d);
        // After a resize, only the position along the edge is re-aligned; the edge coordinate is
        // left to Position.
        w.SizeChanged += (s, e) => { if (!test && !exiting && docks.Contains(d) && w.IsVisible) { Rect r = DockArea(d.Monitor); Point p = Coordinates(r, e.NewSize.Width, e.NewSize.Height, false); if (vertical) w.Top = p.Y; else w.Left = p.X; } };
        w.MouseEnter += (s, e) => { d.Delay.Stop(); Reveal(d); };
        w.MouseLeave += (s, e) => { if (Config.Hide) d.Delay.Start(); };
        w.MouseRightButtonUp += (s, e) => { e.Handled = true; DockMenu((FrameworkElement)w.Content); };
        // Closing is cancelled while the dock is still registered and the app is not exiting, so
        // only CloseDocks or an exit can close it.
        w.Closing += (s, e) => { if (exiting) d.strip.Dispose(); if (!exiting && docks.Contains(d)) e.Cancel = true; };
        MakeSurface(d);
        Position(d);
        // The lease is re-checked before showing; FallBack has already closed the docks, so the
        // loop must stop.
        if (replacing && !test && !Desktop.Maintain()) { FallBack(); return; }
        w.Show(); Position(d);
        if (Config.BarMotion && Config.Model != Models[3]) Fade(w, 0, 1);
        if (Config.Hide) d.Delay.Start();
      }
      if (replacing && !test) leaseTimer.Start();
      // The Padrão profile refreshes every 3 s (6 s for Models[3]); any other profile refreshes
      // every 9 s.
      windowsTimer.Interval = TimeSpan.FromSeconds(Config.Profile == "Padrão" ? (Config.Model == Models[3] ? 6 : 3) : 9);
      windowsTimer.Start();
      if (!IsPro || !Config.Fps) StopFps();
      UpdateLabels();
    } catch (Exception e) { Settings.Log(e.ToString()); if (test) throw; FallBack(); }
  }

  /// <summary>
  /// Sorting by handle makes the key independent of enumeration order, so only a real change in the
  /// window set or its ids alters it.
  /// </summary>
  static string WindowsKey(IEnumerable<Target> items) => string.Join("/", items.OrderBy(t => t.H.ToInt64()).Select(x => x.H + ":" + x.Id));

  void UpdateApps() {
    // Skipped while dragging or while a preview is open, so the app tiles under them are not
    // rebuilt.
    if (DockWindow == null || dragging || previewWindow != null) return;
    List<Target> all = WindowsList();
    string key = WindowsKey(all);
    // targets is refreshed on every tick, even when the key is unchanged.
    targets = all;
    if (lastWindows == key) return;
    lastWindows = key;
    foreach (DockView d in docks.ToArray()) {
      // Compact and wide surfaces need a full rebuild because their spacer lengths depend on the
      // apps width; other models refill d.Apps only.
      if (Config.Model == Models[5] || Config.Wide) MakeSurface(d);
      else FillApps(d, Config.Model, vertical, false);
      Position(d);
    }
  }

  void UpdateLabels() {
    if (IsPro && Config.Fps && !test) CheckFps();
    foreach (DockView d in docks.ToArray()) {
      // The clock text is assigned only when the minute changes.
      if (d.Clock != null) { string hour = DateTime.Now.ToString("HH:mm"); if (d.Clock.Text != hour) d.Clock.Text = hour; }
      if (d.Stats != null) d.Stats.Text = StatsText(vertical);
    }
  }

  string StatsText(bool column) {
    List<string> items = new List<string>();
    if (Config.Fps) items.Add("FPS " + FrameRate());
    if (Config.ProStats) { items.Add("CPU " + Pct(cpu)); items.Add("GPU " + Pct(gpu)); items.Add("RAM " + Pct(ram)); }
    // Items go one per line on a vertical bar and four spaces apart on a horizontal bar.
    return string.Join(column ? "\n" : "    ", items);
  }
  /// <summary>
  /// Negative readings show a dash; 37.6 shows as "38%".
  /// </summary>
  static string Pct(double n) => n < 0 ? "—" : Math.Round(n) + "%";

  void Navigate(string name) { page = name; if (main.IsVisible) Paint(true); OpenMain(); }
  void SetModel(string name) { Config.Model = name; barKey = null; Apply(); }
  void SetEdge(string name) { Config.DockPos = name; Config.X = Config.Y = -1; Apply(); }

  void DockMenu(FrameworkElement el) {
    PopupMenu(el, "Gaming Bar", p => {
      Add(p, TaskManagerItem(), Item("\uE790", "Personalizar barra", () => Navigate("Gaming Bar")),
      Item("\uE713", "Configurações", () => Navigate("Geral")), Rule(), CreateText("   Alterar modelo", 11, true, muted));
      foreach (string model in Models) { string value = model; Add(p, Item("\uE8A9", value, () => SetModel(value), Config.Model == value)); }
      Add(p, Rule(), CreateText("   Alterar posição", 11, true, muted));
      foreach (string edge in Edges) { string value = edge; Add(p, Item("\uE7C1", value, () => SetEdge(value), Config.DockPos == value)); }
      Add(p, Rule(), Item("\uE74F", "Ocultar barra", Flip), Item("\uE777", "Restaurar barra do Windows", () => SetMode("Original")));
    });
  }

  void AskReplace(FrameworkElement anchor) {
    // When already replacing, this only clears barKey and reapplies; otherwise it asks for
    // confirmation, and "Manter modo atual" does nothing.
    if (replacing) { barKey = null; Apply(); return; }
    PopupMenu(anchor, "Substituir a barra?", p => {
      TextBlock message = CreateText("O Shield ativará a ocultação automática e esconderá a barra nativa durante o uso, inclusive nos próximos inícios. Ao sair, a barra será restaurada. Clique com o botão direito na nova barra para voltar ao modo Original.", 12, false, muted);
      message.TextWrapping = TextWrapping.Wrap; message.Margin = SymmetricThickness(8, 5);
      Add(p, message, Item("\uE73E", "Autorizar substituição", () => SetMode(Replacement), true), Item("\uE8BB", "Manter modo atual", () => { }));
    });
  }
}
