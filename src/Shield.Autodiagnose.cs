/*
 * Runs a scripted self-test of the running launcher once startup settles, driving its real windows
 * in a fixed order: search, docks, main panel, tray menu, each settings page, window previews,
 * themes and widgets. Each step records a pass or fail or a measurement, and some steps take
 * screenshots. The steps share the application's live state, so each one expects the windows left
 * by the step before it. The run ends by restoring the desktop and then quitting, or by reopening
 * the panel and signalling a waiting setup probe.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
partial class Shield : Application {
    async void Autodiagnose() {
        // Polls every 200 ms for at most 90 rounds (18 seconds) while a change is in progress or
        // there are no results yet, then goes on regardless.
        for (int i = 0; i < 90 && (changing || results.Items.Count == 0); i++) await Task.Delay(200);
        Check(search != null && search.IsVisible && !main.IsVisible && DockWindow.W.IsVisible, "Search visible on startup / bar / panel hidden");
        Check(index.Length >= 20, state);
        Report("Hotkey " + effective);
        Check(results.Items.Count > 0, "Results");
        // The guard skips this when no hotkey is registered, and zeroing keyId marks the hotkey as
        // released.
        if (keyId != 0) { Check(UnregisterHotKey(source.Handle, keyId), "Hotkey released"); keyId = 0; }
        await Task.Delay(700);
        Report("DPI factor " + dpi + " DIP " + Area(-1) + " Search " + search.ActualWidth + " x " + search.ActualHeight + " native transform " + PresentationSource.FromVisual(search).CompositionTarget.TransformToDevice + " | windows " + WindowsList().Count + " resolved " + WindowsList().Count(x => x.Path != ""));
        Shot(search, "Search");
        Shot(DockWindow, "Bar");
        Report("Game entries " + index.Count(x => x.Kind == "Jogos") + " Steam " + index.Count(x => x.Path.StartsWith("steam://")) + " Epic " + index.Count(x => x.Path.StartsWith("com.epicgames.launcher:")));
        await VerifySearch();
        CloseSearch();
        await AcceptanceTestRun();
        OpenMain();
        await Task.Delay(300);
        Shot(main, "Panel");
        TrayMenu();
        await Task.Delay(150);
        Shot(trayWindow, "Tray"); Dismiss(ref trayWindow);
        // Only failures from here on are caught: the exception text is reported and the process
        // exits with code 1.
        try {
            foreach (string option in pages) {
                // The page is set before Paint runs, and the 80 ms pause gives the body time to
                // fill before its children are counted.
                page = option; Paint(true); await Task.Delay(80);
                Check(body.Children.Count > 0, option);
            }
            await CheckPreview();
            await VerifyThemes();
            // All seven widget flags are turned on, which the count of 7 checked below relies on.
            Config.Stats = Config.Music = Config.Clock = Config.Meter = Config.Network = Config.Battery = Config.Quick = true;
            Widgets();
            await Task.Delay(2500);
            // After the fixed 2.5 seconds, this waits up to 50 rounds of 200 ms (10 seconds) while
            // sampling is busy.
            for (int i = 0; i < 50 && busy; i++) await Task.Delay(200);
            Report("Media " + (denied ? "access denied" : session == null ? "no current session" : "session"));
            Report("CPU " + cpu + " RAM " + ram + " GPU " + gpu + " Disk " + disk);
            Shot(widgets["Desempenho do sistema"], "Performance");
            Check(widgets.Count == 7 && cpu >= 0 && ram >= 0, "Widgets");
            await CheckDesktop();
            // Clock and battery start switched off with widgets paused, so the check passes only
            // if EnableClockBattery shows both, clears the pause and persists Battery.
            Config.PauseWidgets = true; Config.Clock = Config.Battery = false; EnableClockBattery();
            Check(widgets["Relógio"].IsVisible && widgets["Bateria"].IsVisible && !Config.Edit
                && !Config.PauseWidgets && Settings.Read().Battery, "Clock and battery quick activation");
            Restore(); main.Hide();
            Check(DockWindow == null && widgets.Count == 0 && !Config.WinSearch, "Restore");
            Check(!samples.IsEnabled && !windowsTimer.IsEnabled && !widgetTimer.IsEnabled, "Sampling stopped"); Report("END");
            if (setupProbe == null) Quit();
            else {
                OpenMain();
                if (!main.IsVisible) throw new Exception("Setup probe window");
                // OpenExisting throws if the named event is missing, and the catch below then ends
                // the run with code 1.
                using (EventWaitHandle ready = EventWaitHandle.OpenExisting(setupProbe + ".Ready"))
                    ready.Set();
            }
        } catch (Exception ex) { Report(ex.ToString()); exiting = true; Shutdown(1); }
    }
    /// <summary>
    /// Both targets carry this process's id and executable, so SameApp must group them together.
    /// </summary>
    async Task CheckPreview() {
        var target = new[] {
            new Target { H = new WindowInteropHelper(main).Handle, Id = ownProcessId, Title = main.Title, Path = Exe },
            new Target { H = new WindowInteropHelper(DockWindow).Handle, Id = ownProcessId, Title = DockWindow.W.Title, Path = Exe }
        };
        Check(SameApp(target, Exe.ToLowerInvariant()).Length == 2, "Grouped windows");
        // An 800×600 source in a 180×100 box is bound by height, which gives a width of about 133
        // centred from 23 to 156.
        Bounds fit = FitThumb(0, 0, 180, 100, 800, 600);
        Check(fit.Left == 23 && fit.Top == 0 && fit.Right == 156 && fit.Bottom == 100, "Thumbnail aspect fit");
        ShowPreview(docks[0].Start, target, 0); await Task.Delay(200);
        Check(previewWindow != null && previewWindow.IsVisible, "Window picker visible");
        Report($"DWM registrations {thumbnails.Count} of 2"); ClosePreview();
        Check(previewWindow == null && thumbnails.Count == 0, "Window picker closed");
        // The panel position is in DIPs, and multiplying by dpi gives the device pixels
        // AnimateGear receives.
        main.Hide(); AnimateGear(new Point((main.Left + 120) * dpi, (main.Top + 360) * dpi));
        Check(ripple != null && ripple.IsVisible, "Gear transition started");
        await Task.Delay(680);
        Check(ripple == null && main.IsVisible && main.Opacity == 1, "Gear transition completed");
        foreach (string effect in new[] { "Elevar", "Ampliar", "Gota" }) {
            // Each effect is saved and then read back through Settings to confirm it is persisted.
            Config.DockEffect = effect; Config.Save();
            Check(Settings.Read().DockEffect == effect, "Motion preference " + effect);
        }
    }
}
