/*
 * Builds the search pop-up and its result rows, loads result icons on a background worker, sets up
 * file-system watchers that record changed paths, and launches items. Search keeps one window at a
 * time in shared fields (search, input, results, status, refresh), and its Closed handler clears
 * them all. The refresh delegate reruns Match on the typed text and rebinds the virtualised list;
 * Publish calls it whenever a new index arrives. Each row's Picture shows a glyph and queues the
 * item's image path on jobs; IconWork drains that queue off the UI thread and posts finished
 * bitmaps back to fill every waiting Image and the icons cache. Watch records each changed path in
 * changes with a value of 1 or 2.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.IO;

internal partial class Shield : Application {
    #region Search
    FrameworkElement Result(Entry x) {
        DockPanel r = new DockPanel { Margin = SymmetricThickness(11, 6), Background = Brushes.Transparent, Height = 42 };
        FrameworkElement icon = Picture(x, 34);
        icon.Margin = new Thickness(0, 0, 13, 0);
        Docked(r, icon, Dock.Left);
        // The "more" button and a right-click on the row both open the same EntryMenu for this
        // entry.
        Button more = Tool("\uE712", "Mais ações", delegate { EntryMenu(r, x); }, 13); Docked(r, more, Dock.Right);
        Button open = Pill(x.Kind == "Pastas" ? "Abrir pasta  ›" : "Abrir  ›", delegate { Open(x, false); });
        Docked(r, open, Dock.Right);
        // Favourites get an extra marker glyph docked right, between the Open pill and the text.
        if (Config.Favorites.Contains(x.Path)) {
            TextBlock s = CreateIcon("\uE735", 13, red); s.Margin = SymmetricThickness(6, 0);
            Docked(r, s, Dock.Right);
        }
        StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The expanded user-profile path is replaced by the literal %USERPROFILE% token to shorten
        // the shown location, while the tooltip keeps the full path.
        TextBlock location = CreateText(x.Kind + "  ·  " + x.Location.Replace(System.Environment.ExpandEnvironmentVariables("%USERPROFILE%"), "%USERPROFILE%"), 11.5, false, muted);
        location.Margin = new Thickness(0, 2, 4, 0); location.ToolTip = x.Location;
        Add(text, CreateText(x.Name, 14.5, true), location); Add(r, text);
        // The event is marked handled so the right-click stops at the row once the menu is opened.
        r.MouseRightButtonUp += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) {
            e.Handled = true; EntryMenu(r, x);
        };
        // Only a double-click opens the entry; a single click is left to the list so it just
        // changes the selection.
        r.MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) {
            if (e.ClickCount == 2) { e.Handled = true; Open(x, false); }
        };
        return r;
    }
    
    void Search() {
        // Only one search window exists: a second call just reactivates it and reselects the typed
        // text. In test mode it does nothing.
        if (search != null) {
            if (!test) { search.Activate(); input.Focus(); input.SelectAll(); }
            return;
        }
        if (trayWindow != null) Dismiss(ref trayWindow);
        Window w = search = Frame("Shield Search", true, false, true);
        // The scale is capped by both the zoom setting and the screen. Example: zoom 100 on a
        // 1920x1080 area gives min(0.84, min(2.78, 2.12)) = 0.84; on a 1280x400 area, 400/509 =
        // 0.786 wins.
        Rect area = Area(-1); double fit = Math.Min(0.84 * Config.Zoom / 100.0, Math.Min(area.Width / 690, area.Height / 509));

        DockPanel root = new DockPanel { Width = 648, Height = 445, Margin = SymmetricThickness(4, 2) };
        DockPanel top = new DockPanel { Margin = new Thickness(14, 9, 9, 7), Height = 44 };
        TextBlock glyph = CreateIcon("\uE721", 24, red); glyph.Margin = SymmetricThickness(6, 0);
        Docked(top, glyph, Dock.Left);
        Docked(top, Tool("\uE8BB", "Fechar · Esc", CloseSearch, 15), Dock.Right); Docked(top, Rule(true), Dock.Right);
        Border scope = Box(CreateText(WinActive ? "Win  ·  " + effective : effective, 11.5, true), panel, 9, line, 0);
        scope.Padding = SymmetricThickness(9, 4); scope.VerticalAlignment = VerticalAlignment.Center; Docked(top, scope, Dock.Right);
        Grid box = new Grid { Margin = SymmetricThickness(8, 0) };
        TextBlock hint = CreateText("Pesquise aqui…  (Apps, arquivos, jogos, configurações)", 14, false, muted);
        hint.Margin = SymmetricThickness(7, 0); hint.IsHitTestVisible = false;
        input = Field(""); input.FontSize = 17; input.MaxLength = 160;
        Add(box, hint, input); Add(top, box);
        Docked(root, top, Dock.Top);
        Border rule1 = Rule(false); rule1.Margin = SymmetricThickness(14, 0); Docked(root, rule1, Dock.Top);

        StackPanel tabs = Row(); tabs.Margin = SymmetricThickness(13, 10); Docked(root, tabs, Dock.Top);
        DockPanel foot = new DockPanel { Margin = SymmetricThickness(15, 6) };
        Docked(foot, CreateIcon("\uE945", 18, red), Dock.Left);
        Docked(foot, Tool("\uE713", "Configurações", delegate { CloseSearch(); OpenMain(); }, 16), Dock.Right);
        var library = Pill("Biblioteca  ⌄", delegate { new SearchContext { Host = this, footer = foot, edit = input }.ShowLibraryMenu(); });
        
        Docked(foot, library, Dock.Right);
        if (offer) Docked(foot, Pill("Configurar Gaming Bar", delegate { dockPage = "Integração"; Navigate("Gaming Bar"); }, true), Dock.Right);
        TextBlock footText = CreateText(state, 12, false, muted); footText.Margin = SymmetricThickness(8, 0);
        Add(foot, footText); Docked(root, foot, Dock.Bottom);
        Border rule2 = Rule(false); rule2.Margin = SymmetricThickness(14, 0); Docked(root, rule2, Dock.Bottom);

        results = new Results {
            Make = Result, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Margin = SymmetricThickness(9, 0), HorizontalContentAlignment = HorizontalAlignment.Stretch, Focusable = false
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(results, ScrollBarVisibility.Disabled);
        ScrollViewer.SetCanContentScroll(results, true);
        VirtualizingPanel.SetIsVirtualizing(results, true);
        VirtualizingPanel.SetVirtualizationMode(results, VirtualizationMode.Recycling);
        // The selection highlight is a horizontal gradient of the accent colour, fading from alpha
        // 70 to alpha 22. It is spliced into the XAML text through AlphaHex. The whole item style
        // is parsed at runtime.
        results.ItemContainerStyle = (Style)System.Windows.Markup.XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ListBoxItem'><Setter Property='Focusable' Value='False'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ListBoxItem'><Border Name='surface' CornerRadius='11' Background='Transparent' Margin='2,1'><ContentPresenter/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='surface' Property='Background' Value='#1B888888'/></Trigger><Trigger Property='IsSelected' Value='True'><Setter TargetName='surface' Property='Background'><Setter.Value><LinearGradientBrush StartPoint='0,0' EndPoint='1,0'><GradientStop Color='" + AlphaHex(red, 70) + "' Offset='0'/><GradientStop Color='" + AlphaHex(red, 22) + "' Offset='1'/></LinearGradientBrush></Setter.Value></Setter></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
        Grid mid = new Grid();
        TextBlock blank = CreateText("", 14, false, muted);
        blank.HorizontalAlignment = HorizontalAlignment.Center;
        Add(mid, results, blank); Add(root, mid);
        category = "Tudo"; mode = "";
        Action repaintTabs = delegate {
            tabs.Children.Clear();
            // The tab set switches to the Start-specific categories only while WinActive is set
            // and the dock page is "Start".
            string[] cats = WinActive && dockPage == "Start" ? CategoriesFor(dockPage) : Categories();
            foreach (string name in cats)
                Add(tabs, Pill(name, delegate { category = name; refresh(); }, name == category));
        };
        bool enterPending = false;
        // Stored in a shared field so Publish can rerun the search after a new index arrives. The
        // tabs are rebuilt each time so the highlighted pill follows category.
        refresh = delegate {
            status = footText; repaintTabs();
            string req = input.Text, term = req.Trim();
            blank.Visibility = input.Text.Trim().Length == 0 && category == "Tudo" && mode.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // A query starting with "#" shows no results, only a hint line.
            if (term.StartsWith("#")) { results.ItemsSource = null; status.Text = "Encontre apps, jogos e arquivos · configure em Atalhos"; return; }
            var rows = Match(req);
            // With matches, the first row is selected. With no matches and non-empty text the
            // selection is cleared (-1). With an empty query it stays at 0.
            results.ItemsSource = rows; results.SelectedIndex = rows.Length > 0 ? 0 : (req.Length > 0 ? -1 : 0);
            results.ScrollIntoView(results.SelectedItem);
            status.Text = term.Length > 0 ? rows.Length + " resultado(s)  ·  Enter / clique para abrir" : WinActive ? rows.Length + " atalhos do Windows" : rows.Length + " itens  ·  Digite para filtrar";
        };
        input.TextChanged += delegate {
            // Editing the text re-arms Enter, so a new query can be activated again.
            enterPending = false;
            // Typing leaves the library mode before the list is filtered.
            mode = ""; refresh();
        };
        w.PreviewKeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e) {
            if (e.Key == System.Windows.Input.Key.Escape) { CloseSearch(); e.Handled = true; return; }
            if (e.Key == System.Windows.Input.Key.Down) { if (results.Items.Count > 0) results.SelectedIndex = Math.Min(results.Items.Count - 1, results.SelectedIndex + 1); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Up) { if (results.Items.Count > 0) results.SelectedIndex = Math.Max(0, results.SelectedIndex - 1); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Tab) { if (results.Items.Count > 0) results.SelectedIndex = (results.SelectedIndex + (input.Text.ToLowerInvariant().StartsWith("look:") ? 20 : 1)) % results.Items.Count; e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Enter) { if (!enterPending) Activate(); enterPending = true; e.Handled = true; }
        };
        // Losing focus closes the pop-up. On close, the shared fields are nulled so the next
        // Search builds a fresh window and Publish skips the refresh.
        w.Deactivated += delegate { CloseSearch(); }; w.Closed += delegate { refresh = null; search = null; input = null; results = null; status = null; };
        Surface(w, root, -1, fit);
        // The vertical placement fraction is 0.12 for "Topo", 0.9 for "Base", and 0.5 for any
        // other value.
        PlaceWindow(w, area, Config.SearchPos == "Topo" ? .12 : Config.SearchPos == "Base" ? .9 : .5);
        Present(w);
        refresh();
        // Focus is deferred to Input priority so it runs after the window has been presented. The
        // caret is placed at the end of the text.
        if (!test) Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)delegate { input.Focus(); input.CaretIndex = input.Text.Length; });
    }

    /// <summary>
    /// b must be a SolidColorBrush, because the cast throws for any other brush. The result is the
    /// same colour with the given alpha, as a string usable in XAML.
    /// </summary>
    static string AlphaHex(Brush b, byte a) { Color c = ((SolidColorBrush)b).Color; return Color.FromArgb(a, c.R, c.G, c.B).ToString(); }

    // Ícone indicado num atalho .lnk (ou o do destino dele), lido pelo WScript.Shell.
    static IntPtr LinkIcon(string path) {
        if (!path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return IntPtr.Zero;
        object shell = null, link = null;
        try {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            link = shell.GetType().InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
            string icon = (string)link.GetType().InvokeMember("IconLocation",
                System.Reflection.BindingFlags.GetProperty, null, link, null);
            // IconLocation holds "path,index" and is split at the last comma. For
            // "C:\app\x.exe,2", index is 2; if the part after the comma does not parse, TryParse
            // leaves index at 0.
            int comma = icon.LastIndexOf(',');
            int index = 0;
            if (comma >= 0) { int.TryParse(icon.Substring(comma + 1), out index); icon = icon.Substring(0, comma); }
            icon = Environment.ExpandEnvironmentVariables(
                icon.Trim().Trim('"'));
            // When the stated icon file is empty, a UNC path or missing, the shortcut's target is
            // tried instead with index 0.
            if (string.IsNullOrEmpty(icon) || icon.StartsWith(@"\\") || !File.Exists(icon)) {
                icon = (string)link.GetType().InvokeMember("TargetPath",
                    System.Reflection.BindingFlags.GetProperty, null, link, null);
                index = 0;
            }
            if (!string.IsNullOrEmpty(icon) && !icon.StartsWith(@"\\") && File.Exists(icon)) {
                IntPtr big;
                // Only the large icon is requested, and a handle is returned only when exactly one
                // was extracted. The caller owns the handle and must destroy it, as IconWork does.
                if (ExtractIconExW(icon, index, out big, IntPtr.Zero, 1) == 1) return big;
            }
        } catch { } finally {
            if (link != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
            if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
        return IntPtr.Zero;
    }

    void IconWork() {
        // The loop blocks until a path is queued and ends only once jobs is marked complete. This
        // runs on its own thread, so the UI never waits for icon extraction.
        foreach (string file in jobs.GetConsumingEnumerable()) {
            ImageSource source = null;
            Info info = new Info();
            try {
                info.Icon = LinkIcon(file);
                if (info.Icon == IntPtr.Zero)
                    SHGetFileInfo(file, 0, out info, (uint)Marshal.SizeOf(info), 0x100);
                if (info.Icon != IntPtr.Zero) {
                    // The bitmap is frozen so it can be handed from this worker thread to the UI
                    // thread.
                    source = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    source.Freeze();
                }
            } catch (Exception e) { Settings.Log(e.Message); } finally {
                // The native icon handle is destroyed on success and on failure alike, since the
                // bitmap no longer needs it.
                if (info.Icon != IntPtr.Zero) DestroyIcon(info.Icon);
            }
            string key = file; ImageSource result = source;
            // icons and waiting are read and written only on the UI thread: here through the
            // dispatcher, and in Picture's Loaded handler.
            Dispatcher.BeginInvoke((Action)delegate {
                if (result != null) {
                    // The cache is bounded by clearing it entirely: when it already holds 384
                    // images, adding the next one leaves it holding just 1.
                    if (icons.Count >= PictureCache.Size) icons.Clear();
                    icons[key] = result;
                }
                List<Image> pending;
                if (waiting.TryGetValue(key, out pending)) {
                    if (result != null) {
                        foreach (Image i in pending) {
                            i.Source = result; i.Visibility = Visibility.Visible; ((Grid)i.Parent).Children[0].Visibility = Visibility.Hidden;
                        }
                    }
                    // The waiting entry is removed even when no icon was found, so a later Picture
                    // for the same path can queue it again.
                    waiting.Remove(key);
                }
            });
        }
    }
    FrameworkElement Picture(Entry x, double size) {
        Grid box = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        // The kind-specific glyph is always child 0. It stays as the fallback and is hidden once a
        // real image arrives.
        Add(box, CreateIcon(x.Kind == "Configurações" ? "\uE713" : x.Kind == "Pastas" ? "\uE8B7" : x.Kind == "Jogos" ? "\uE7FC" : "\uE8A5", size * .75, x.Kind == "Pastas" ? BrushFromHex("#FFB729") : Foreground));
        // Settings entries and entries without an image path keep just the glyph.
        if (x.Kind == "Configurações" || string.IsNullOrEmpty(x.Image)) return box;

        Image img = new Image { Visibility = Visibility.Hidden };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        // Loaded can fire again when a recycled row re-enters the tree. The Source check stops
        // repeat work, and nothing is queued once jobs is closed.
        Add(box, img); box.Loaded += delegate {
            if (img.Source != null || jobs.IsAddingCompleted) return;
            ImageSource ready;
            if (icons.TryGetValue(x.Image, out ready)) { img.Source = ready; img.Visibility = Visibility.Visible; box.Children[0].Visibility = Visibility.Hidden; }
            else {
                List<Image> pend;
                // A path is queued only the first time it is requested. Later Images for the same
                // path just join its waiting list, so each file is extracted once.
                if (!waiting.TryGetValue(x.Image, out pend)) { waiting[x.Image] = pend = new List<Image>(); jobs.Add(x.Image); }
                if (!pend.Contains(img)) pend.Add(img);
            }
        };
        return box;
    }
    /// <summary>
    /// The text is stored even when no search window exists, so the next window's footer starts
    /// with it.
    /// </summary>
    void State(string s) { state = s; if (status != null) status.Text = s; }

    void Publish(Entry[] data) {
        // generation is incremented and cache cleared together with the index swap, so results
        // computed against the old index are not reused.
        index = data; generation++; cache.Clear();
        // The status line adds the count of skipped entries when there are any. It also flags when
        // the index holds 30000 items or more.
        State(data.Length.ToString("N0") + " itens" + (missed > 0 ? "  •  " + missed + " entradas ignoradas" : "") + (data.Length >= Catalog.Limit ? "  •  limite atingido" : ""));
        if (refresh != null) refresh();
        if (DockWindow != null && Config.Pins.Count > 0) { lastWindows = "!"; UpdateApps(); }
    }

    void Watch(string[] dirs, string[] stores) {
        // Existing watchers are disposed before new ones are made. Calling Watch again therefore
        // replaces the set rather than adding to it.
        foreach (FileSystemWatcher old in watchers) old.Dispose();
        var made = new List<FileSystemWatcher>();
        // A folder listed in both arrays is watched once, matched case-insensitively, and is
        // treated as a store because stores.Contains finds it.
        foreach (string dir in dirs.Concat(stores).Distinct(StringComparer.OrdinalIgnoreCase)) {
            try {
                if (!Directory.Exists(dir)) continue;
                bool store = stores.Contains(dir, StringComparer.OrdinalIgnoreCase);
                // Store folders are watched without subfolders but with LastWrite. Other folders
                // are watched recursively for names only.
                var w = new FileSystemWatcher(dir) {
                    IncludeSubdirectories = !store,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | (store ? NotifyFilters.LastWrite : 0)
                };
                FileSystemEventHandler change = delegate(object s, FileSystemEventArgs e) {
                    // Changes under Settings.Root are ignored unless isolated is set. Store paths
                    // are recorded as 2 and others as 1.
                    if (isolated || !e.FullPath.StartsWith(Settings.Root + "\\", StringComparison.OrdinalIgnoreCase)) changes[e.FullPath] = store ? 2 : 1;
                };
                w.Created += change; w.Deleted += change;
                if (store) w.Changed += change;
                // A rename records the old path and then, through change, the new one, so both
                // sides are seen.
                w.Renamed += delegate(object s, RenamedEventArgs e) { changes[e.OldFullPath] = store ? 2 : 1; change(s, e); };
                // A watcher error marks the whole folder with 2. A folder that fails to be set up
                // is logged and skipped.
                w.Error += delegate { changes[dir] = 2; }; made.Add(w); w.EnableRaisingEvents = true;
            } catch (Exception e) { Settings.Log("Monitor " + e.Message); }
        }
        watchers = made.ToArray();
    }

    bool Launch(string path, bool admin = false) {
        try {
            // UseShellExecute lets documents, folders and shortcuts open through their
            // associations. The "runas" verb requests elevation.
            var startInfo = new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true };
            if (admin) startInfo.Verb = "runas";
            // The Process object is disposed at once; the launched program keeps running. Any
            // failure, such as a refused elevation prompt, is shown through Notice and returns
            // false.
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo)) { }
            return true;
        } catch (Exception e) { Notice(e.Message); return false; }
    }
    #endregion
}
