using System;
using System.IO;
using System.Linq;
using System.Threading;
using NUnit.Framework;

[TestFixture]
public class CatalogTests
{
    string root;

    [SetUp]
    public void Fresh() { root = Path.Combine(Path.GetTempPath(), "shield-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root); }

    [TearDown]
    public void Clean() { Directory.Delete(root, true); }

    static string[] Find(Entry[] index, string text, string kind, string mode = "", string[] pins = null, params Usage[] usage) =>
        Catalog.Find(index, text, kind, mode, pins ?? new string[0], usage, CancellationToken.None).Select(x => x.Path).ToArray();

    [Test]
    public void AccentsFoldAndTheKindFilters()
    {
        Assert.AreEqual("acao", Catalog.Fold("AÇÃO"));
        var index = new[] { new Entry("Ação.txt", "a", "Arquivos"), new Entry("Ação", "b", "Pastas"), new Entry("Shield", "c", "Jogos") };
        CollectionAssert.AreEqual(new[] { "a" }, Find(index, "acao", "Arquivos"));
        CollectionAssert.AreEquivalent(new[] { "a", "b" }, Find(index, "ação", "Tudo"));
    }

    [Test]
    public void AMisspeltOrTransposedTermStillFinds()
    {
        var index = new[] { new Entry("Shield", "s", "Jogos"), new Entry("Bluetooth", "ms-settings:bluetooth", "Configurações"), new Entry("Shell", "x", "Jogos"), new Entry("Wi-Fi", "ms-settings:network-wifi", "Configurações") };
        CollectionAssert.AreEqual(new[] { "s" }, Find(index, "sheild", "Jogos"));
        CollectionAssert.AreEqual(new[] { "ms-settings:bluetooth" }, Find(index, "bluetooh", "Tudo"));
        CollectionAssert.AreEqual(new[] { "ms-settings:network-wifi" }, Find(index, "wifi", "Tudo"));
        Assert.IsEmpty(Find(index, "zzz", "Tudo"));
    }

    [Test]
    public void PinsThenUsageRankHigher()
    {
        var index = new[] { new Entry("Nota A", "a", "Arquivos"), new Entry("Nota B", "b", "Arquivos"), new Entry("Nota C", "c", "Arquivos") };
        var use = new Usage { Path = "b", Count = 4 };
        CollectionAssert.AreEqual(new[] { "c", "b", "a" }, Find(index, "nota", "Tudo", "", new[] { "c" }, use));
        CollectionAssert.AreEqual(new[] { "c" }, Find(index, "", "Tudo", "Favoritos", new[] { "c" }, use));
        CollectionAssert.AreEqual(new[] { "b" }, Find(index, "", "Tudo", "Frequentes", new[] { "c" }, use));
    }

    [Test]
    public void ScanWalksSubfoldersSkipsHiddenFilesAndKindsEachEntry()
    {
        string sub = Path.Combine(root, "Sub"), picture = Path.Combine(sub, "foto.png"), game = Path.Combine(root, "Jogos", "jogo.exe"), hidden = Path.Combine(root, ".oculto.txt");
        Directory.CreateDirectory(sub); Directory.CreateDirectory(Path.GetDirectoryName(game));
        foreach (string file in new[] { picture, game, hidden }) File.WriteAllText(file, "");
        File.SetAttributes(hidden, FileAttributes.Hidden);
        var kinds = Catalog.Scan(new[] { root }, new string[0], CancellationToken.None, out _).ToDictionary(x => x.Path, x => x.Kind);
        Assert.AreEqual(("Pastas", "Imagens", "Jogos", "Configurações"), (kinds[sub], kinds[picture], kinds[game], kinds["ms-settings:network-wifi"]));
        Assert.IsFalse(kinds.ContainsKey(hidden));
    }

    [Test]
    public void EachStoreGivesItsGamesAndAPlainFolderNone()
    {
        Directory.CreateDirectory(Path.Combine(root, "steamapps"));
        File.WriteAllText(Path.Combine(root, "steamapps", "appmanifest_7.acf"), "\"AppState\" { \"appid\" \"7\" \"name\" \"Jogo\" \"installdir\" \"J\" }");
        var steam = Catalog.Games(Path.Combine(root, "steamapps")).Single();
        Assert.AreEqual(("Jogo", "steam://run/7", "Jogos"), (steam.Name, steam.Path, steam.Kind));

        Directory.CreateDirectory(Path.Combine(root, "Epic"));
        File.WriteAllText(Path.Combine(root, "Epic", "x.item"), "{\"DisplayName\": \"Épico\", \"InstallLocation\": \"" + root.Replace("\\", "\\\\") +
            "\", \"LaunchExecutable\": \"e.exe\", \"CatalogNamespace\": \"a\", \"CatalogItemId\": \"b\", \"AppName\": \"c\"}");
        var epic = Catalog.Games(Path.Combine(root, "Epic")).Single();
        Assert.AreEqual("Épico", epic.Name);
        StringAssert.StartsWith("com.epicgames.launcher://apps/a%3Ab%3Ac", epic.Path);

        var content = Path.Combine(root, "XboxGames", "Halo", "Content");
        Directory.CreateDirectory(content);
        File.WriteAllText(Path.Combine(content, "halo.exe"), "");
        File.WriteAllText(Path.Combine(content, "MicrosoftGame.config"), "<Game><ExecutableList><Executable Name=\"halo.exe\"/></ExecutableList></Game>");
        var xbox = Catalog.Games(Path.Combine(root, "XboxGames")).Single();
        Assert.AreEqual(("Halo", Path.Combine(content, "halo.exe")), (xbox.Name, xbox.Path));

        var plain = Path.Combine(root, "Plain");
        Directory.CreateDirectory(Path.Combine(plain, "Sub", "Content"));
        File.WriteAllText(Path.Combine(plain, "notas.txt"), "");
        Assert.IsEmpty(Catalog.Games(plain));
    }
}
