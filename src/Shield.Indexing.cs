/*
 * Runs the search, indexing and dock-strip repositioning paths of the app. Each search cancels the
 * previous one through a shared token source, reads the shared index snapshot and result cache,
 * and shows results only if it is still the latest search. Reindex rebuilds the whole index and
 * holds the changing flag, which ApplyChanges checks so incremental merges wait until a full scan
 * ends. A merge is dropped if generation moved on while it ran. Strip notifications are coalesced
 * through a queued flag into one background-priority reposition on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

partial class Shield : Application {
    sealed partial class SearchContext {
        // Debounced search: results are cached per category|mode|query key.
        async void RunSearch() {
            // A context whose window is no longer the active search does nothing.
            if (Host.search != Window) return;
            if (previous != Host.category) {
                repaintTabs();
                previous = Host.category;
            }
            // Cancelling the old token stops its delay, its worker and its display step, so only
            // the latest keystroke's results reach the list.
            if (Host.query != null) Host.query.Cancel();
            Host.query = new CancellationTokenSource();
            CancellationToken ct = Host.query.Token;
            string q = edit.Text;
            string kind = Host.category;
            string filter = Host.mode;
            // For example, category "Pastas", mode "" and query "doc" give the key "Pastas||doc".
            string key = kind + "|" + filter + "|" + q;
            // ready stays false until this query's results are shown, so a pending Enter is
            // handled only below.
            ready = false;
            try {
                Entry[] entries;
                if (!Host.cache.TryGetValue(key, out entries)) {
                    // The 80 ms delay is the debounce, and an empty query skips it. Cancelling
                    // during the delay throws OperationCanceledException, which the empty catch
                    // swallows.
                    if (q != "") await Task.Delay(80, ct);
                    Entry[] snapshot = Host.index;
                    // The lists are copied on the UI thread so the worker reads fixed arrays.
                    string[] stars = Host.Config.Favorites.ToArray();
                    Usage[] uses = Host.Config.Used.ToArray();
                    entries = await Task.Run(() => Catalog.Find(snapshot, q, kind, filter, stars, uses, ct), ct);
                    if (ct.IsCancellationRequested) return;
                    // Once the cache holds more than 48 keys it is emptied in one step rather than
                    // evicting single entries.
                    if (Host.cache.Count > 48) Host.cache.Clear();
                    Host.cache[key] = entries;
                }
                // Checked again after the awaits because a newer query or window may have taken
                // over.
                if (ct.IsCancellationRequested || Window != Host.search) return;
                list.ItemsSource = entries;
                blank.Text = entries.Length == 0 ? (Host.changing ? Host.state : "Nenhum resultado nesta seleção") : "";
                // A count of exactly 200 is treated as the result limit and asks for a narrower
                // query.
                count.Text = (Host.mode == "" ? "Resultados" : Host.mode) + "   " + entries.Length + (entries.Length == 200 ? "  •  refine para ver mais" : "");
                if (entries.Length > 0) {
                    list.SelectedIndex = 0;
                    list.ScrollIntoView(entries[0]);
                }
                ready = true;
                // An Enter pressed while results were loading opens the first hit now.
                if (enterPending) {
                    enterPending = false;
                    if (list.SelectedItem != null) Host.Open((Entry)list.SelectedItem, false);
                }
            } catch (OperationCanceledException) {
            }
        }
    }

    async void Reindex() {
        // A new reindex cancels any scan still running.
        if (scan != null) scan.Cancel();
        scan = new CancellationTokenSource();
        CancellationToken token = scan.Token;
        string folder = Config.Folder;
        State("Atualizando índice…");
        int errors = 0;
        changing = true;
        try {
            try {
                string[] dirs = Catalog.Roots(folder, isolated);
                string[] stores = isolated
                    ? new string[0]
                    : await Task.Run(() => Catalog.LaunchRoots().Where(Directory.Exists).Distinct().ToArray());
                // Watchers start before the scan so changes made during it are queued.
                if (token.IsCancellationRequested) return;
                Watch(dirs, stores);
                Entry[] entries = await Task.Run(() => Catalog.Scan(dirs, stores, token, out errors), token);
                if (!token.IsCancellationRequested) {
                    missed = errors;
                    Publish(entries);
                    Settings.Log(state);
                }
            } catch (OperationCanceledException) {
            } catch (Exception e) {
                State("Não foi possível concluir a indexação");
                Settings.Log(e.ToString());
                if (refresh != null) refresh();
            }
        } finally {
            // A cancelled scan leaves changing set, because the newer Reindex that cancelled it
            // owns the flag.
            if (!token.IsCancellationRequested) changing = false;
        }
    }

    // Applies queued file-system changes to the index; a removal of a
    // watched root or a large batch falls back to a full reindex.
    async void ApplyChanges() {
        // While a scan runs, queued changes stay in place for a later call.
        if (changing || changes.IsEmpty) return;
        List<string> paths = new List<string>();
        bool rebuild = false;
        foreach (string path in changes.Keys) {
            int kind;
            if (changes.TryRemove(path, out kind)) {
                paths.Add(path);
                if (kind == 2) rebuild = true;
            }
        }
        // More than 512 changed paths costs less as one full scan.
        if (rebuild || paths.Count > 512) {
            Reindex();
            return;
        }
        Entry[] data = index;
        // If generation changes while merging, the merged array is stale and is not published.
        int current = generation;
        changing = true;
        try {
            try {
                Entry[] merged = await Task.Run(() => Merge(paths, data));
                if (current == generation && !exiting) Publish(merged);
            } catch (Exception e) {
                Settings.Log(e.Message);
            }
        } finally {
            changing = false;
        }
    }

    static Entry[] Merge(List<string> paths, Entry[] data) {
        Dictionary<string, Entry> entries = data.ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase);
        foreach (string path in paths) {
            Entry existing;
            entries.TryGetValue(path, out existing);
            // The path is removed first and added back below only if it still exists.
            entries.Remove(path);
            if (existing != null && existing.Kind == "Pastas") {
                // The trailing backslash limits this to descendants, so removing C:\a drops
                // C:\a\b.txt but keeps C:\ab.
                foreach (string key in entries.Keys.Where(x => x.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)).ToArray())
                    entries.Remove(key);
            }
            try {
                if (!File.Exists(path) && !Directory.Exists(path)) continue;
                Entry local = Catalog.Local(path);
                if (local == null) continue;
                entries[path] = local;
                if (local.Kind == "Pastas") {
                    int errors;
                    // A folder that appears is scanned again. Entries of kind "Configurações" are
                    // skipped, and no more are added once 30000 entries are reached.
                    foreach (Entry item in Catalog.Scan(new[] { path }, new string[0], CancellationToken.None, out errors)) {
                        if (item.Kind != "Configurações" && entries.Count < Catalog.Limit) entries[item.Path] = item;
                    }
                }
            } catch (Exception e) {
                Settings.Log(e.Message);
            }
        }
        return entries.Values.Take(Catalog.Limit).ToArray();
    }

    sealed class StripContext {
        public Strip DockStrip;
        public Shield Host;
        public DockView Dock;

        // Shell notification for the strip: coalesced into one queued reposition.
        public IntPtr WindowProc(IntPtr h, int msg, IntPtr wp, IntPtr lp, ref bool handled) {
            // Only wParam 1 on a registered, idle strip queues work, and the queued flag collapses
            // bursts into one reposition.
            if (msg == StripMessage && wp.ToInt32() == 1 && DockStrip.registered && !DockStrip.busy && !DockStrip.queued) {
                DockStrip.queued = true;
                Host.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Reposition));
            }
            return IntPtr.Zero;
        }

        public void OnStripDisposed(object sender, EventArgs args) {
            DockStrip.Dispose();
        }

        public void Reposition() {
            // Cleared first so later notifications can queue again.
            DockStrip.queued = false;
            if (!DockStrip.registered || Host.exiting || !Host.docks.Contains(Dock)) return;
            try {
                Host.Position(Dock);
            } catch (Exception e) {
                Settings.Log(e.Message);
                // If placing the dock throws, the error is logged and FallBack runs.
                Host.FallBack();
            }
        }
    }
}
