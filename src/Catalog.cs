/*
 * Builds and searches the launcher's index without any WPF type, so the tests can load it. Roots
 * and LaunchRoots name the folders to index (start menus, desktops, documents, pictures or
 * Config.Folder) and the game-store folders (Steam, Epic, Xbox). Scan walks them into entries,
 * together with the Windows settings pages; Local makes one entry from a path and Games reads a
 * store folder. Find filters the index by kind and mode and ranks what matches the typed text,
 * with pins (favourites) and usage counts raised, tolerating one typo or transposition per term.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Microsoft.Win32;

static class Catalog {
    // The same cap that Merge and Publish apply to the index.
    public const int Limit = 30000;
    // The catalog file beside the program, whose text VerifyThemes checks.
    public static readonly string File = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Shield.catalog");
    static readonly Regex Words = new Regex(@"[\p{L}\p{N}]+"), Pairs = new Regex("\"(\\w+)\"\\s+\"([^\"]*)\"");
    static readonly string[] Shortcuts = { ".lnk", ".url", ".exe", ".appref-ms" };
    static readonly string[] Pictures = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".heic", ".tif", ".tiff", ".ico" };
    static readonly string[] GameFolders = { "jogos", "games", "steamapps" };
    static readonly string[,] Pages = {
        { "Bluetooth", "bluetooth" }, { "Som", "sound" }, { "Tela", "display" }, { "Personalização", "personalization" },
        { "Tela de fundo", "personalization-background" }, { "Cores", "colors" }, { "Barra de tarefas", "taskbar" },
        { "Aplicativos", "appsfeatures" }, { "Aplicativos padrão", "defaultapps" }, { "Inicialização", "startupapps" },
        { "Digitação e teclado", "typing" }, { "Mouse", "mousetouchpad" }, { "Energia e suspensão", "powersleep" },
        { "Bateria", "batterysaver" }, { "Rede e Internet", "network" }, { "Wi-Fi", "network-wifi" },
        { "Notificações", "notifications" }, { "Armazenamento", "storagesense" }, { "Impressoras e scanners", "printers" },
        { "Data e hora", "dateandtime" }, { "Idioma e região", "regionlanguage" }, { "Contas", "yourinfo" },
        { "Privacidade", "privacy" }, { "Modo de jogo", "gaming-gamemode" }, { "Xbox Game Bar", "gaming-gamebar" },
        { "Área de transferência", "clipboard" }, { "Windows Update", "windowsupdate" }, { "Sobre", "about" }
    };

    /// <summary>
    /// The lookup key of a name: accents removed and lower case, so "Ação" gives "acao".
    /// </summary>
    public static string Fold(string text) {
        StringBuilder b = new StringBuilder(text.Length);
        foreach (char c in text.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) b.Append(char.ToLowerInvariant(c));
        return b.ToString();
    }

    /// <summary>
    /// Entries of the given kind ("Tudo" keeps all) and mode ("Favoritos", "Recentes",
    /// "Frequentes" or "") whose key holds every term of text, best first, at most 200.
    /// </summary>
    public static Entry[] Find(Entry[] index, string text, string kind, string mode, string[] pins, Usage[] usage, CancellationToken token) {
        string[] terms = Fold(text).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        HashSet<string> pinned = new HashSet<string>(pins, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, Usage> used = new Dictionary<string, Usage>(StringComparer.OrdinalIgnoreCase);
        foreach (Usage u in usage) used[u.Path] = u;
        var found = new List<KeyValuePair<double, Entry>>();
        for (int i = 0; i < index.Length; i++) {
            if ((i & 1023) == 0) token.ThrowIfCancellationRequested();
            Entry x = index[i];
            if (kind != "Tudo" && x.Kind != kind) continue;
            if (mode == "Favoritos" ? !pinned.Contains(x.Path) : mode != "" && !used.ContainsKey(x.Path)) continue;
            double score = 1;
            foreach (string term in terms) {
                double s = Score(x.Key, term);
                if (s == 0) { score = 0; break; }
                score += s;
            }
            if (score == 0) continue;
            Usage use;
            // Pins weigh more than use: a pin adds 5, each launch 0.5 up to 10 launches.
            if (pinned.Contains(x.Path)) score += 5;
            if (used.TryGetValue(x.Path, out use)) score += Math.Min(use.Count, 10) * 0.5;
            found.Add(new KeyValuePair<double, Entry>(score, x));
        }
        var ranked = mode == "Recentes" ? found.OrderByDescending(p => used[p.Value.Path].Last)
            : mode == "Frequentes" ? found.OrderByDescending(p => used[p.Value.Path].Count)
            : found.OrderByDescending(p => p.Key);
        return ranked.ThenBy(p => p.Value.Name, StringComparer.CurrentCultureIgnoreCase).Take(200).Select(p => p.Value).ToArray();
    }

    // 3 for a match at the start, 2 at a word start, 1 inside a word, 0.5 for a word, or the key
    // from a word start on (so "wifi" meets "wi-fi"), one typo away (terms of 4 or more letters),
    // 0 for no match.
    static double Score(string key, string term) {
        int at = key.IndexOf(term, StringComparison.Ordinal);
        if (at == 0) return 3;
        if (at > 0) return char.IsLetterOrDigit(key[at - 1]) ? 1 : 2;
        if (term.Length < 4) return 0;
        foreach (System.Text.RegularExpressions.Match w in Words.Matches(key))
            if (Near(term, w.Value) || w.Length > term.Length && Near(term, w.Value.Substring(0, term.Length)) || Near(term, key.Substring(w.Index, Math.Min(term.Length + 1, key.Length - w.Index)))) return 0.5;
        return 0;
    }

    /// <summary>
    /// True when a and b differ by at most one insertion, deletion, substitution or swap of two
    /// neighbours: "sheild" and "shield", "bluetooh" and "bluetooth".
    /// </summary>
    static bool Near(string a, string b) {
        int i = 0;
        while (i < a.Length && i < b.Length && a[i] == b[i]) i++;
        string x = a.Substring(i), y = b.Substring(i);
        if (x == y || x.Length > 0 && x.Substring(1) == y || y.Length > 0 && y.Substring(1) == x) return true;
        if (x.Length == 0 || y.Length == 0) return false;
        return x.Substring(1) == y.Substring(1) || x.Length > 1 && y.Length > 1 && x[0] == y[1] && x[1] == y[0] && x.Substring(2) == y.Substring(2);
    }

    /// <summary>
    /// Folders whose files are indexed: only the chosen folder when isolated; otherwise the start
    /// menus plus either the chosen folder or, when none is set, desktops, documents and pictures.
    /// </summary>
    public static string[] Roots(string folder, bool isolated) {
        if (isolated) return new[] { folder };
        List<string> roots = new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Environment.GetFolderPath(Environment.SpecialFolder.Programs) };
        if (folder != "") roots.Add(folder);
        else roots.AddRange(new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyPictures }.Select(Environment.GetFolderPath));
        return roots.Where(x => x != "").Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Store folders that Games reads: every Steam library's steamapps, the Epic manifests folder
    /// and XboxGames on each fixed drive. Some may not exist.
    /// </summary>
    public static IEnumerable<string> LaunchRoots() {
        string steam = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
        steam = Path.GetFullPath(steam ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
        List<string> roots = new List<string> { Path.Combine(steam, "steamapps") };
        string libraries = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (System.IO.File.Exists(libraries))
            foreach (System.Text.RegularExpressions.Match m in Pairs.Matches(System.IO.File.ReadAllText(libraries)))
                if (m.Groups[1].Value == "path") roots.Add(Path.Combine(Path.GetFullPath(m.Groups[2].Value.Replace(@"\\", @"\")), "steamapps"));
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests"));
        foreach (DriveInfo d in DriveInfo.GetDrives())
            if (d.DriveType == DriveType.Fixed) roots.Add(Path.Combine(d.Name, "XboxGames"));
        return roots;
    }

    /// <summary>
    /// The settings pages, then the games of each store, then every visible file and folder under
    /// dirs, up to 30000 entries. A folder or store that cannot be read is counted in errors.
    /// </summary>
    public static Entry[] Scan(string[] dirs, string[] stores, CancellationToken token, out int errors) {
        errors = 0;
        Dictionary<string, Entry> found = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < Pages.GetLength(0); i++) {
            Entry page = new Entry(Pages[i, 0], "ms-settings:" + Pages[i, 1], "Configurações");
            found[page.Path] = page;
        }
        foreach (string store in stores) {
            token.ThrowIfCancellationRequested();
            try { foreach (Entry game in Games(store)) found[game.Path] = game; } catch (Exception) { errors++; }
        }
        Stack<string> pending = new Stack<string>(dirs.Where(Directory.Exists));
        while (pending.Count > 0 && found.Count < Limit) {
            token.ThrowIfCancellationRequested();
            string dir = pending.Pop();
            try {
                foreach (string path in Directory.EnumerateFileSystemEntries(dir)) {
                    Entry x = Local(path);
                    if (x == null) continue;
                    found[path] = x;
                    if (x.Kind == "Pastas") pending.Push(path);
                }
            } catch (Exception) { errors++; }
        }
        return found.Values.Take(Limit).ToArray();
    }

    /// <summary>
    /// The entry of one file or folder, or null when it is hidden or a system file. Shortcuts and
    /// programs lose their extension; a program inside a games folder counts as a game.
    /// </summary>
    public static Entry Local(string path) {
        FileAttributes attributes = System.IO.File.GetAttributes(path);
        if ((attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) return null;
        if ((attributes & FileAttributes.Directory) != 0) return new Entry(Path.GetFileName(path), path, "Pastas");
        string extension = Path.GetExtension(path).ToLowerInvariant();
        bool shortcut = Shortcuts.Contains(extension);
        string kind = extension == ".exe" && Path.GetDirectoryName(path).Split('\\', '/').Any(x => GameFolders.Contains(Fold(x))) ? "Jogos"
            : shortcut ? "Aplicativos" : Pictures.Contains(extension) ? "Imagens" : "Arquivos";
        return new Entry(shortcut ? Path.GetFileNameWithoutExtension(path) : Path.GetFileName(path), path, kind);
    }

    /// <summary>
    /// The games a store folder holds: Steam appmanifest_*.acf files, Epic .item manifests, and
    /// Xbox game folders whose Content has a MicrosoftGame.config naming an existing executable.
    /// </summary>
    public static Entry[] Games(string folder) {
        List<Entry> games = new List<Entry>();
        foreach (string file in Directory.GetFiles(folder, "appmanifest_*.acf")) {
            Dictionary<string, string> values = new Dictionary<string, string>();
            // Nested blocks repeat some keys, so only the first (top-level) value is kept.
            foreach (System.Text.RegularExpressions.Match m in Pairs.Matches(System.IO.File.ReadAllText(file)))
                if (!values.ContainsKey(m.Groups[1].Value)) values[m.Groups[1].Value] = m.Groups[2].Value;
            games.Add(new Entry(values["name"], "steam://run/" + values["appid"], "Jogos", null, Path.Combine(folder, "common", values["installdir"])));
        }
        foreach (string file in Directory.GetFiles(folder, "*.item")) {
            Dictionary<string, object> item = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(file));
            string location = (string)item["InstallLocation"];
            games.Add(new Entry((string)item["DisplayName"],
                "com.epicgames.launcher://apps/" + item["CatalogNamespace"] + "%3A" + item["CatalogItemId"] + "%3A" + item["AppName"] + "?action=launch&silent=true",
                "Jogos", Path.Combine(location, (string)item["LaunchExecutable"]), location));
        }
        foreach (string dir in Directory.GetDirectories(folder)) {
            string content = Path.Combine(dir, "Content"), config = Path.Combine(content, "MicrosoftGame.config");
            if (!System.IO.File.Exists(config)) continue;
            XElement executable = XDocument.Load(config).Descendants().FirstOrDefault(x => x.Name.LocalName == "Executable");
            string program = executable == null ? null : Path.Combine(content, (string)executable.Attribute("Name"));
            if (program != null && System.IO.File.Exists(program)) games.Add(new Entry(Path.GetFileName(dir), program, "Jogos", null, dir));
        }
        return games.ToArray();
    }
}
