/*
 * Runs an end-to-end self-test of the shell companion and supplies the hardware polling and
 * search-window behaviour that the test exercises. AcceptanceTestRun drives the real shared state
 * (Config, docks, search, page fields), then rebuilds the dock and main window and reports each
 * outcome through Check. Settings it changes are restored afterwards, and Config.Save is called
 * before each Settings.Read so that the round-trip is real. HardwarePoller gathers disk, GPU and
 * temperature readings off the UI thread and pushes them into the label and meter callbacks.
 * SearchContext holds one search window's controls and routes its keyboard, focus and menu events
 * back to the owning Shield.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Drawing = System.Drawing;

internal partial class Shield : Application
{
    /// <summary>
    /// Steps are ordered: the pure-logic checks run first, then persistence, then the
    /// window-building checks, each of which needs BuildBar to rerun after its Config change.
    /// </summary>
    async Task AcceptanceTestRun()
    {
        StepCounter actions = new StepCounter();
        WinGesture gesture = new WinGesture();
        Check(new Settings().WinSearch, "Win padrão");
        foreach (int win in new[] { 91, 92 })
        {
            // A lone Win tap must report exactly once, on release. A repeated key-down is ignored,
            // and a second release reports nothing.
            Check(!gesture.Step(win, true, false) && !gesture.Step(win, true, false) && gesture.Step(win, false, false) && !gesture.Step(win, false, false), "Toque único Win " + win);
            foreach (int key in new[] { 69, 82, 76, 68, 9, 16, 83 })
            {
                // Pressing any other key while Win is held turns the later Win release into a
                // non-event.
                gesture.Step(win, true, false);
                gesture.Step(key, true, false);
                gesture.Step(key, false, false);
                Check(!gesture.Step(win, false, false), "Combinação preservada (lógica) " + win + " + " + key);
            }

            // A true third argument on the Win press marks that another modifier was already down,
            // so the release must not trigger.
            gesture.Step(win, true, true);
            Check(!gesture.Step(win, false, false), "Modificador anterior a Win " + win);
        }

        // The user's own choices, restored at the end together with the pins.
        bool userWin = Config.WinSearch, userHide = Config.Hide, userBar = Config.Bar, userApproved = Config.Approved;
        int userFrost = Config.FrostOpacity, userScale = Config.DockScale;
        string userModel = Config.Model, userPos = Config.DockPos, userMode = Config.Mode;
        Config.WinSearch = false;
        Config.FrostOpacity = 18;
        Config.Save();
        Settings reloaded = Settings.Read();
        // Saves a non-default pair and reads it back from storage. The next two lines return the
        // in-memory values to the defaults, without saving.
        Check(!reloaded.WinSearch && reloaded.FrostOpacity == 18, "Persistência Win desligada e vidro 18%");
        Config.WinSearch = true;
        Config.FrostOpacity = 24;

        Drawing.Rectangle workArea = new Drawing.Rectangle(0, 0, 1920, 1080);
        // A window counts as covering only if it matches the work area exactly: a 1012-high
        // window, or one offset 81 down, is rejected.
        Check(Covers(workArea, 0, 0, 1920, 1080) && !Covers(workArea, 0, 0, 1920, 1012) && !Covers(workArea, 0, 81, 1920, 999), "Fullscreen vs work area and maximized");

        NotificationArea.Entry fixture = new NotificationArea.Entry { Bar = (IntPtr)5, Index = 2, Name = "Fixture", Bounds = workArea };
        NotificationArea.Entry changed = new NotificationArea.Entry { Bar = (IntPtr)5, Index = 2, Name = "Other", Bounds = workArea };
        // Same bar and index but a different name is not accepted as the same item.
        Check(!NotificationArea.Matches(fixture, changed), "Changed tray item rejected");
        NotificationArea.Entry moved = new NotificationArea.Entry { Bar = fixture.Bar, Index = 4, Name = fixture.Name, Bounds = new Drawing.Rectangle(10, 10, 20, 20) };
        List<NotificationArea.Entry> trayItems = new List<NotificationArea.Entry> { changed, moved };
        // Resolve finds the item by bar and name even after its index and bounds changed, but only
        // when exactly one candidate qualifies.
        Check(NotificationArea.Resolve(trayItems, fixture) == moved, "Tray item moved");
        trayItems.Add(new NotificationArea.Entry { Bar = fixture.Bar, Index = 5, Name = fixture.Name });
        Check(NotificationArea.Resolve(trayItems, fixture) == null, "Ambiguous relocated tray item rejected");
        Check(NotificationArea.Resolve(new List<NotificationArea.Entry> { changed }, fixture) == null, "Replaced tray item rejected");

        actions.sent = 0;
        StackPanel trayPanel = TrayActions(fixture, () => { }, actions.Advance);
        Button[] trayButtons = trayPanel.Children.OfType<Button>().ToArray();
        // Building the tray panel must not trigger any action or open search; only a click may.
        Check(actions.sent == 0 && trayButtons.Length == 3 && search == null, "Tray actions displayed without dispatch or search");
        trayButtons[0].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Check(actions.sent == 1, "Open routes to left button");
        trayButtons[1].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // The second button moves the counter from 1 to 11 and must leave search closed.
        Check(actions.sent == 11 && search == null, "Exit routes to app context menu only");

        List<string> savedPins = Config.Pins;
        Config.Pins = new List<string>();
        int imported = MergePinned(PinFolder());
        // A second import of the same folder must add nothing, and the File Explorer link is never
        // imported.
        Check(MergePinned(PinFolder()) == 0 && !Config.Pins.Any(p => Path.GetFileName(p) == "File Explorer.lnk"), "Windows pinned links deduplicated, imported " + imported);
        Config.Pins = savedPins;

        Drawing.Rectangle stripArea = new Drawing.Rectangle(-1920, 0, 1920, 1080);
        for (uint edge = 0u; edge < 4u; edge++)
        {
            StripData strip = new StripData { edge = edge, left = -1920, top = 0, right = 0, bottom = 1080 };
            // With edge%2==0 the width is clamped to 68, otherwise the height: edges 0 and 2 are
            // side strips, 1 and 3 are top and bottom strips.
            LimitStrip(ref strip, 68);
            Check((edge % 2u == 0u ? strip.right - strip.left : strip.bottom - strip.top) == 68, "Reserva " + edge);
            // Probe points sit on the matching border of the monitor left of the primary: x=-1920
            // for edge 0, x=-1 for edge 2, y=0 for edge 1, y=1079 for edge 3. The point (-400,
            // 390) is interior and must never trigger.
            Drawing.Point probe = new Drawing.Point(edge == 2u ? -1 : edge == 0u ? -1920 : -800, edge == 3u ? 1079 : edge == 1u ? 0 : 550);
            Check(AtEdge(stripArea, probe, edge, 0, 7) && !AtEdge(stripArea, new Drawing.Point(-400, 390), edge, 0, 7), "Sensor de borda " + edge);
        }

        // At 150% scaling the hidden strip is 2 and the shown strip is 68, the same reservation
        // LimitStrip enforces above.
        Check(StripSize(42d, 2d, 1.5, true) == 2 && StripSize(42d, 2d, 1.5, false) == 68, "Faixa com escala 150%");

        Config.Hide = true;
        Config.DockScale = 76;
        Config.Save();
        Settings hideCheck = Settings.Read();
        Check(hideCheck.Hide && hideCheck.DockScale == 76, "Persistência da escala e ativação pelo mouse");
        Config.Hide = false;
        Config.DockScale = 78;

        Report("Explorer surfaces accessible to test process = " + Desktop.Accessible + " (read only)");

        List<string> pinsBackup = Config.Pins;
        // Only system programs that exist on disk are pinned, so the dock layouts are measured
        // with a fixed, small icon set.
        Config.Pins = new[] { "notepad.exe", "mspaint.exe", "Taskmgr.exe" }
            .Select(x => Path.Combine(Environment.SystemDirectory, x))
            .Where(File.Exists)
            .ToList();

        for (int model = 0; model < Models.Length; model++)
        {
            Config.Model = Models[model];
            BuildBar();
            Sampling();
            // Model 4 gets a longer wait, then up to 32 polls of 200 ms (6.4 s) while busy is set,
            // so a HardwarePoller run in progress can finish before UpdateLabels.
            await Task.Delay(model == 4 ? 2400 : 380);
            if (model == 4)
            {
                for (int poll = 0; poll < 32 && busy; poll++)
                {
                    await Task.Delay(200);
                }

                UpdateLabels();
                await Task.Delay(180);
            }

            DockView dock = docks[0];
            Window dockWindow = dock.W;
            Rect dockBounds = DockArea(0);
            Point dockPoint = Coordinates(dockBounds, dockWindow.ActualWidth, dockWindow.ActualHeight, false);
            // Each dock must be visible and at least 100 DIP wide, must fit the area, be centred
            // within 1 DIP, and have its bottom sit Config.Inset above the area's bottom.
            Check(dockWindow.IsVisible
                && dockWindow.ActualWidth >= 100d
                && dockWindow.ActualWidth <= dockBounds.Width + 1d
                && Math.Abs(dockPoint.X + dockWindow.ActualWidth * 0.5 - dockBounds.Left - dockBounds.Width * 0.5) < 1d
                && Math.Abs(dockPoint.Y + dockWindow.ActualHeight - dockBounds.Bottom + Config.Inset) < 1d,
                Models[model] + " • " + Math.Round(dockWindow.ActualWidth) + " × " + Math.Round(dockWindow.ActualHeight) + " DIP");
            if (model == 6)
            {
                Brush background = ((Border)((Viewbox)dockWindow.Content).Child).Background;
                // The expected 0.24 comes from FrostOpacity 24, restored earlier. Only the
                // gradient background carries the opacity.
                Check(background is LinearGradientBrush && Math.Abs(background.Opacity - 0.24) < 0.001, "Frost Glass • opacidade de 24% apenas no fundo");
            }

            long exStyle = GetWindowLongPtr(new WindowInteropHelper(dockWindow).Handle, -20).ToInt64();
            // The value read with index -20 must have bit 128 set and bit 262144 clear, as the
            // tool-window check in the label expects.
            Check((exStyle & Native.ExtendedStyles.Toolwindow) != 0L && (exStyle & 262144L) == 0L && dock.TrayArrow != null, "Alt+Tab tool window and tray arrow " + Models[model]);
            Shot(dockWindow, "Modelo-" + model);
        }

        Config.Model = Models[0];
        BuildBar();
        Sampling();
        Button startButton = docks[0].Start;
        // Clicking Start must create the search window, which is closed again so that later steps
        // start without one.
        startButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        await Task.Delay(120);
        Check(search != null, "Iniciar abre Shield Search");
        CloseSearch();

        foreach (string position in Edges)
        {
            Config.DockPos = position;
            BuildBar();
            await Task.Delay(70);
            Window barWindow = DockWindow;
            Rect barBounds = DockArea(0);
            Point barPoint = Coordinates(barBounds, barWindow.ActualWidth, barWindow.ActualHeight, false);
            // For every edge position the dock's top-left corner must lie in the area and its far
            // corner must stay within 1 DIP of the area's right and bottom.
            Check(barBounds.Contains(barPoint) && barPoint.X + barWindow.ActualWidth <= barBounds.Right + 1d && barPoint.Y + barWindow.ActualHeight <= barBounds.Bottom + 1d, "Geometria " + position);
        }

        Config.DockPos = "Base";
        Config.Save();
        Settings modelCheck = Settings.Read();
        // Checks that the model, the pin order and the dock position all survive a save and read.
        Check(modelCheck.Model == Config.Model && modelCheck.Pins.SequenceEqual(Config.Pins) && modelCheck.DockPos == "Base", "Modelo e preferências");

        SetMode("Original");
        // "Original" mode removes the dock window, and "Complementar" brings it back.
        Check(DockWindow == null, "Original");
        SetMode("Complementar");
        Check(DockWindow != null, "Complementar");

        page = "Gaming Bar";
        dockPage = "Modelos";
        Config.Model = Models[6];
        BuildBar();
        OpenMain();
        Paint(true);
        await Task.Delay(550);
        Shot(main, "Modelos");

        foreach (string pageName in new[] { "Integração", "Layout", "Opções" })
        {
            dockPage = pageName;
            Paint(true);
            await Task.Delay(95);
            // Each settings page must render more than one child into body after Paint.
            Check(body.Children.Count > 1, pageName);
        }

        dockPage = "Modelos";
        page = "Geral";
        Config.Pins = pinsBackup;
        Config.WinSearch = userWin; Config.Hide = userHide; Config.Bar = userBar; Config.Approved = userApproved;
        Config.FrostOpacity = userFrost; Config.DockScale = userScale;
        Config.Model = userModel; Config.DockPos = userPos; Config.Mode = userMode;
        Config.Save();
        BuildBar();
        Paint(true);

        // Only rows whose ProcessID is 54 count. The header line is fed first, the way a real
        // capture starts.
        pmPid = 54u;
        ParseFrame("ProcessID,msBetweenPresents");
        ParseFrame("54,10");
        ParseFrame("54,15");
        // The expected 80 equals 1000 / 12.5, the mean of the 10 ms and 15 ms samples.
        Check(FrameRate() == "80", "Leitura de CSV FPS (teste sintético)");
        StopFps();
    }

    async Task HardwarePoller()
    {
        // Runs at most once every 5 seconds, and never while a previous run still holds busy.
        if (busy || (DateTime.UtcNow - lastCheck).TotalSeconds < 5d)
        {
            return;
        }

        busy = true;
        // The timestamp is taken at the start of the run, so a slow query still cannot start a
        // second run within 5 seconds.
        lastCheck = DateTime.UtcNow;
        try
        {
            // All three queries run on a worker thread to keep the UI responsive. A negative entry
            // marks a reading that could not be obtained.
            double[] data = await Task.Run(() => new double[]
            {
                Wmi("root\\cimv2", "SELECT PercentIdleTime FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk WHERE Name='_Total'", "PercentIdleTime", false),
                Wmi("root\\cimv2", "SELECT Name,UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine", "UtilizationPercentage", true),
                Wmi("root\\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature", "CurrentTemperature", false)
            });
            if (data[0] < 0d || data[1] < 0d)
            {
                // When disk or GPU is missing, the same array is passed to Counters.Read for
                // another attempt.
                await Task.Run(() => Counters.Read(data));
            }

            // The value read is idle time, so load is 100 minus it, floored at 0: for example, 30%
            // idle becomes 70% load. A missing reading stays at -1.
            disk = data[0] >= 0d ? Math.Max(0d, 100d - data[0]) : -1d;
            gpu = data[1];
            // The sensor reports tenths of a kelvin: 3032 gives 303.2 - 273.15 = 30.05 °C. A
            // non-positive value becomes NaN.
            temp = data[2] > 0d ? data[2] / 10d - 273.15 : double.NaN;
            if (thermal != null)
            {
                thermal.Text = Thermal();
            }

            // Iterates a snapshot, so a meter callback that changes meters does not break the
            // loop.
            foreach (Action meter in meters.ToArray())
            {
                meter();
            }
        }
        finally
        {
            // Cleared in finally, so a failed query cannot block all later polls.
            busy = false;
        }
    }

    private sealed partial class SearchContext
    {
        public Window Window;
        public TextBlock hint;
        public TextBox edit;
        public StackPanel tabs;
        public DockPanel footer;
        public TextBlock count;
        public Results list;
        public TextBlock blank;
        public Action repaintTabs;
        public string previous;
        public bool ready;
        public bool enterPending;
        public Shield Host;

        public void ShowLibraryMenu()
        {
            // The menu is anchored to the footer and filled by PopulateFilterMenu.
            Host.PopupMenu(footer, "Biblioteca", PopulateFilterMenu);
        }

        public void BuildCategoryPills()
        {
            // Cleared first, so repeated rebuilds never duplicate pills. The pill whose name
            // equals Host.category is drawn as selected.
            tabs.Children.Clear();
            foreach (string name in new[] { "Tudo", "Aplicativos", "Arquivos", "Pastas", "Jogos", "Imagens", "Configurações" })
            {
                Button pill = Host.Pill(name, () =>
                {
                    Host.category = name;
                    Host.refresh();
                    edit.Focus();
                }, name == Host.category);
                pill.Padding = SymmetricThickness(11d, 6d);
                Add(tabs, pill);
            }
        }

        public void OnTextChanged(object s, TextChangedEventArgs e)
        {
            // Any edit cancels an Enter that was pressed before results were ready.
            enterPending = false;
            hint.Visibility = edit.Text == "" ? Visibility.Visible : Visibility.Hidden;
            if (Host.refresh != null)
            {
                Host.refresh();
            }
        }

        public void OnKeyDown(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Host.CloseSearch();
                e.Handled = true;
            }

            // Enter before ready is stored in enterPending and swallowed, not used to open a stale
            // selection.
            if (!ready && e.Key == Key.Return)
            {
                enterPending = true;
                e.Handled = true;
                return;
            }

            if (ready && e.Key == Key.Return && list.SelectedItem != null)
            {
                Host.Open((Entry)list.SelectedItem, false);
                e.Handled = true;
            }

            if ((e.Key == Key.Down || e.Key == Key.Up) && list.Items.Count > 0)
            {
                // Clamped to the list: with 5 items, Up from -1 gives 0 and Down from 4 stays at
                // 4.
                list.SelectedIndex = Math.Max(0, Math.Min(list.Items.Count - 1, list.SelectedIndex + (e.Key == Key.Down ? 1 : -1)));
                list.ScrollIntoView(list.SelectedItem);
                e.Handled = true;
            }
        }

        public void OnDeactivated(object s, EventArgs e)
        {
            if (!Host.test)
            {
                // The 85 ms delay lets focus settle, for example into a popup menu, before
                // CloseIfInactive checks again. Under test the window stays open.
                Later(85, CloseIfInactive);
            }
        }

        public void OnClosed(object s, EventArgs e)
        {
            // Host state is cleared only if this window is still the current search, so a late
            // close of an older window leaves a newer one intact.
            if (Window == Host.search)
            {
                Host.search = null;
                Host.input = null;
                Host.refresh = null;
                Host.results = null;
            }
        }

        public void FocusSearchBox()
        {
            if (Host.search == Window)
            {
                edit.Focus();
                Keyboard.Focus(edit);
            }
        }

        public void PopulateFilterMenu(StackPanel p)
        {
            foreach (string label in new[] { "Todos", "Favoritos", "Recentes", "Frequentes" })
            {
                string icon = label == "Favoritos" ? "\uE734" : label == "Recentes" ? "\uE81C" : label == "Frequentes" ? "\uE9D9" : "\uE80A";
                Add(p, Host.Item(icon, label, () =>
                {
                    // Cleared first: the box's TextChanged resets Host.mode.
                    edit.Clear();
                    Host.mode = label == "Todos" ? "" : label;
                    Host.category = "Tudo";
                    Host.refresh();
                }, false));
            }

            if (Host.Config.History.Count > 0)
            {
                Add(p, Host.Rule(false), Host.CreateText("   Últimas pesquisas", 11d, true, Host.muted));
                foreach (string query in Host.Config.History.Take(5))
                {
                    // Shows up to five recent queries. Longer ones are cut to 24 characters plus
                    // "…", while clicking restores the full text with the caret at its end.
                    Add(p, Host.Item("\uE721", query.Length > 24 ? query.Substring(0, 24) + "…" : query, () =>
                    {
                        Host.mode = "";
                        edit.Text = query;
                        edit.CaretIndex = query.Length;
                        edit.Focus();
                    }, false));
                }
            }
        }

        public void CloseIfInactive()
        {
            // Closes only when this window is still the current search, is not active, and no menu
            // is open.
            if (Window == Host.search && !Window.IsActive && !Host.menuOpen)
            {
                Host.CloseSearch();
            }
        }
    }
}
