/*
 * Runs built-in diagnostics on the launcher's own state. Bench applies a fixed series of profile,
 * model and mode changes and times each phase with BenchPeriod, which samples the process once a second
 * and reports its CPU share and working set. SelfTest has two branches: when not isolated it
 * drives pinning, reordering, favourites and search through the live UI; when isolated it checks
 * search matching, index watching and game-library parsing against fixture files. Both branches
 * end with the startup-shortcut check. Themes cycles every theme and three zoom levels and checks
 * the layout each time. All three change the shared Config, pass each condition and label to
 * Check, and reset the settings they touch.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using WinApplication = System.Windows.Application;

internal partial class Shield : WinApplication
{
    /// <summary>
    /// The method is async void, so the whole body sits in try. A failure is logged, exiting is set
    /// and the application shuts down with code 1. Quit runs only when every phase finishes.
    /// </summary>
    private async void Bench()
    {
        try
        {
            // Empties bench21.txt under work before the first log line, so each run starts from an
            // empty file.
            File.WriteAllText(Path.Combine(work, "bench21.txt"), "");
            BenchLog($"Início • {Environment.ProcessorCount} processadores lógicos");
            while (changing) await Task.Delay(200);
            // Logged only after the changing flag clears, so the first period does not overlap a
            // transition still in progress.
            BenchLog(state);
            // Apply comes after all four settings are assigned, so the Gaming Pro phase measures
            // the combined configuration.
            Config.Profile = "Gaming"; Config.Model = "Gaming Pro"; Config.ProStats = true; Config.Fps = false; Apply();
            await BenchPeriod("Gaming Pro • perfil Gaming", 100);
            Config.Profile = "Padrão"; Config.Model = Models[0]; Apply();
            await BenchPeriod("Signature • barra ociosa", 90);
            Search();
            var terms = new[] { "bluetooh", "som", "personalizacao", "aplicativos", "teclado", "energia", "controle", "documentos", "chrome", "wifi", "rede", "explorador" };
            // The callback gets the second index and cycles through the 12 terms, so second 13
            // types terms[1], "som".
            await BenchPeriod("Uso • pesquisa e navegação", 80, i => input.Text = terms[i % terms.Length]);
            CloseSearch();
            // ReindexPeriodically is called as the per-second callback with the loop index.
            await BenchPeriod("Indexação • atualização a cada 10 s", 80, ReindexPeriodically);
            SetMode("Original");
            await BenchPeriod("Repouso • barra e painel fechados", 90);
            BenchLog("Fim");
            Quit();
        }
        catch (Exception e) { BenchLog(e.ToString()); exiting = true; Shutdown(1); }
    }

    /// <summary>
    /// Runs for seconds one-second samples. The optional everySecond callback runs after each sample, so
    /// its cost shows up in the next reading.
    /// </summary>
    private async Task BenchPeriod(string label, int seconds, Action<int> everySecond = null)
    {
        using var self = Process.GetCurrentProcess();
        // Process caches its counters, so each reading is taken after a Refresh.
        self.Refresh();
        var watch = Stopwatch.StartNew();
        // Baseline CPU time. The report uses only the difference from this value.
        var start = self.TotalProcessorTime;
        double memory = 0, peak = 0;
        for (var i = 0; i < seconds; i++)
        {
            await Task.Delay(1000);
            self.Refresh();
            // Working set in bytes divided by 2^20 gives MiB.
            var current = self.WorkingSet64 / 1048576.0;
            memory += current;
            peak = Math.Max(peak, current);
            everySecond?.Invoke(i);
        }
        var wall = watch.Elapsed.TotalSeconds;
        // CPU seconds used by the process during the period.
        var cpu = (self.TotalProcessorTime - start).TotalSeconds;
        // CPU is a share of all logical processors: 2 s of CPU over 100 s of wall time on 8
        // processors gives 100*2/800 = 0.250%. The average divides the sample sum by seconds, so
        // seconds must be positive or the average is NaN.
        Report($"PERF {label} | {wall:N2}s | CPU {100 * cpu / (wall * Environment.ProcessorCount):N3}% do total ({Environment.ProcessorCount} processadores lógicos) | {memory / seconds:N1} MiB média | {peak:N1} MiB máximo amostrado");
    }

    private async Task SelfTest()
    {
        // Start-menu style .lnk app entries. The bool ordering puts Public\Desktop links first,
        // then sorts by name.
        var start = index.Where(x => x.Kind == "Aplicativos" && x.Path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Path.Contains("Public\\Desktop")).ThenBy(x => x.Name).ToList();
        if (!isolated)
        {
            // Pins up to four app entries taken from the results now on screen.
            foreach (var x in results.Items.Cast<Entry>().Where(x => x.Kind == "Aplicativos").Take(4)) Pin(x);
            await Task.Delay(600);
            Check(Config.Pins.Count > 1 && running.Children.Count > 1, "Pins / icons");
            // Holds the first pin so the next check can find it at index 1 in the settings that
            // Settings.Read returns after MovePin(0, 1).
            var first = Config.Pins[0];
            MovePin(0, 1);
            Check(Settings.Read().Pins[1] == first, "Reorder / XML");
            await Task.Delay(400);
            Shot(DockWindow, "Pinned");
            // Calls Pin again on the same entry, and the check that follows expects it to be gone
            // from Config.Pins.
            Pin(GetEntry(first));
            Check(!Config.Pins.Contains(first), "Unpin");
            if (start.Count > 0)
            {
                SetFavorite(start[0]);
                // In favourites mode the list must then hold exactly the one favourite, and
                // Settings.Read must contain its path.
                mode = "Favoritos"; refresh();
                await Task.Delay(450);
                Check(results.Items.Count == 1 && Settings.Read().Favorites.Contains(start[0].Path), "Favorites");
            }
            // The misspelt term must still bring up the Bluetooth entry.
            mode = ""; input.Text = "bluetooh"; await Task.Delay(550);
            Check(results.Items.Cast<Entry>().Any(x => x.Name == "Bluetooth"), "Fuzzy input / Windows settings");
            input.Clear(); await Task.Delay(250);
            // An empty query lists more than 20 items, and the last one must have no container
            // generated yet.
            Check(results.Items.Count > 20 && results.ItemContainerGenerator.ContainerFromIndex(results.Items.Count - 1) == null, "Virtualized list");
        }
        else
        {
            // Calls Catalog.Find directly with empty pin and usage arrays, so only the text and
            // the kind filter decide the single match.
            Check(Catalog.Find(index, "acao", "Arquivos", "", new string[0], new Usage[0], CancellationToken.None).Length == 1, "Accent / filter");
            Check(Catalog.Find(index, "sheild", "Jogos", "", new string[0], new Usage[0], CancellationToken.None).Length == 1, "Transposition");

            var file = Path.Combine(Config.Folder, "Incremental.txt");
            File.WriteAllText(file, "teste");
            // Polls for at most 30 × 150 ms = 4.5 s for the watcher to add the new file to index.
            for (var i = 0; i < 30 && !index.Any(x => x.Path == file); i++) await Task.Delay(150);
            Check(index.Any(x => x.Path == file), "Watcher create");
            File.Delete(file);
            for (var i = 0; i < 30 && index.Any(x => x.Path == file); i++) await Task.Delay(150);
            Check(!index.Any(x => x.Path == file), "Watcher delete");

            var steam = Path.Combine(Settings.Root, "steamapps");
            Directory.CreateDirectory(Path.Combine(steam, "common", "Test"));
            File.WriteAllText(Path.Combine(steam, "appmanifest_1.acf"), "\"appid\" \"1\" \"name\" \"Test\" \"installdir\" \"Test\"");
            Check(Catalog.Games(steam).Single().Path == "steam://run/1", "Steam parser (fixture)");
            var epic = Path.Combine(Settings.Root, "Epic"); Directory.CreateDirectory(epic);
            File.WriteAllText(Path.Combine(epic, "test.item"), new JavaScriptSerializer().Serialize(new
            {
                DisplayName = "Test", InstallLocation = epic, LaunchExecutable = "Test.exe",
                CatalogNamespace = "a", CatalogItemId = "b", AppName = "c"
            }));
            Check(Catalog.Games(epic).Single().Path.StartsWith("com.epicgames.launcher:"), "Epic parser (fixture)");
            var gaming = Path.Combine(Settings.Root, "XboxGames"); var game = Path.Combine(gaming, "Test", "Content");
            Directory.CreateDirectory(game);
            // The running executable serves as the fixture game binary named in
            // MicrosoftGame.config.
            File.Copy(Exe, Path.Combine(game, "Shield.exe"));
            File.WriteAllText(Path.Combine(game, "MicrosoftGame.config"), "<Game><Executable Name=\"Shield.exe\"/></Game>");
            Check(Catalog.Games(gaming).Single().Name == "Test", "Xbox parser (fixture)");
        }

        // Runs in both branches. The shortcut must exist after creation and be gone after removal.
        StartupLink(true);
        Check(File.Exists(StartupPath), "Login shortcut sandbox");
        StartupLink(false);
        Check(!File.Exists(StartupPath), "Login shortcut removed");
    }

    private async Task Themes()
    {
        page = "Geral";
        foreach (var theme in themes)
        {
            Config.Theme = theme;
            Palette(); Paint(false);
            await Task.Delay(90);
            Check(main.Content != null, "Theme " + theme);
        }
        // Restores the first theme before the zoom checks so only the scale changes.
        Config.Theme = themes[0]; Palette();
        foreach (var scale in new[] { 100, 125, 150 })
        {
            Config.Zoom = scale; Paint(false);
            await Task.Delay(140);
            // At each zoom the main window must fit within Area, with 1 pixel of tolerance for
            // rounding.
            Check(main.ActualWidth <= Area().Width + 1 && main.ActualHeight <= Area().Height + 1, $"UI scale {scale}% / {main.ActualWidth} x {main.ActualHeight}");
        }
        Config.Zoom = 100; Paint(false);
        // With Motion on and the Gaming profile, Animated must be false. The profile and motion
        // are then set back.
        Config.Motion = true; Config.Profile = "Gaming"; Check(!Animated, "Gaming transition policy"); Config.Profile = "Padrão"; Config.Motion = false;
    }
}
