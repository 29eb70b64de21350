/*
 * The WPF side of the search: Results is the virtualised result list whose rows Make builds, Match
 * runs Catalog.Find for the current tab and mode through the shared cache, and Categories names the
 * tabs. QueueNext feeds the icon worker one picture ahead of the list, within PictureCache.Size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// A ListBox of Entry items; each container shows the row that Make builds for its entry.
/// </summary>
class Results : ListBox {
    public Func<Entry, FrameworkElement> Make;

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item) {
        base.PrepareContainerForItemOverride(element, item);
        ((ListBoxItem)element).Content = Make((Entry)item);
    }
}

partial class Shield : Application {
    /// <summary>
    /// The icons cache holds at most this many pictures before IconWork empties it.
    /// </summary>
    static class PictureCache { public const int Size = 384; }

    static string[] Categories() { return new[] { "Tudo", "Aplicativos", "Arquivos", "Pastas", "Jogos", "Imagens", "Configurações" }; }

    // The Start page, reached through the Win key, keeps the tabs a start menu offers.
    static string[] CategoriesFor(string page) { return page == "Start" ? new[] { "Tudo", "Aplicativos", "Configurações", "Arquivos" } : Categories(); }

    /// <summary>
    /// The ranked entries for text in the current category and mode, cached under the same
    /// category|mode|text key that RunSearch uses.
    /// </summary>
    Entry[] Match(string text) {
        string key = category + "|" + mode + "|" + text;
        Entry[] rows;
        if (!cache.TryGetValue(key, out rows)) {
            if (cache.Count > 48) cache.Clear();
            cache[key] = rows = Catalog.Find(index, text, category, mode, Config.Favorites.ToArray(), Config.Used.ToArray(), CancellationToken.None);
        }
        return rows;
    }

    /// <summary>
    /// The entries the search window lists for its typed text, or for no text when it is closed.
    /// </summary>
    Entry[] Entries() { return Match(input != null ? input.Text : ""); }

    /// <summary>
    /// Queues the picture of the first listed entry that has none cached or pending. False when
    /// none is left, the cache is full or the worker has stopped.
    /// </summary>
    Task<bool> QueueNext() {
        Entry next = results == null ? null : results.Items.Cast<Entry>().FirstOrDefault(x => x.Kind != "Configurações" && !string.IsNullOrEmpty(x.Image) && !icons.ContainsKey(x.Image) && !waiting.ContainsKey(x.Image));
        if (next == null || icons.Count >= PictureCache.Size || jobs.IsAddingCompleted) return Task.FromResult(false);
        waiting[next.Image] = new List<Image>();
        jobs.Add(next.Image);
        return Task.FromResult(true);
    }
}
