using System;
using System.IO;
using System.Linq;
using NUnit.Framework;

[TestFixture]
public class SettingsTests
{
    string saved;

    // Each test gets a settings folder that does not exist yet, so Save must create it.
    [SetUp]
    public void Fresh() { saved = Settings.Root; Settings.Root = Path.Combine(Path.GetTempPath(), "shield-" + Guid.NewGuid().ToString("N")); }

    [TearDown]
    public void Clean() { if (Directory.Exists(Settings.Root)) Directory.Delete(Settings.Root, true); Settings.Root = saved; }

    [Test]
    public void SaveThenReadGivesBackWhatAJobChanged()
    {
        var config = Settings.Read();
        config.Pins.AddRange(new[] { @"C:\b.exe", @"C:\a.exe", @"C:\c.lnk" });
        config.Favorites.Insert(0, @"C:\Ação.txt");
        config.Used.Add(new Usage { Path = @"C:\a.exe", Count = 3, Last = 638000000000000000 });
        config.Positions.Add(new Place { Name = "Relógio", X = -1900.5, Y = 42, Scale = 1.1, Locked = true });
        config.WinSearch = false;
        config.Save();

        var read = Settings.Read();
        CollectionAssert.AreEqual(config.Pins, read.Pins);
        CollectionAssert.AreEqual(new[] { @"C:\Ação.txt" }, read.Favorites);
        var use = read.Used.Single();
        Assert.AreEqual((@"C:\a.exe", 3, 638000000000000000L), (use.Path, use.Count, use.Last));
        var place = read.Positions.Single();
        Assert.AreEqual(("Relógio", -1900.5, 42d, 1.1, true), (place.Name, place.X, place.Y, place.Scale, place.Locked));
        Assert.IsFalse(read.WinSearch);
    }

    [Test]
    public void ReadWithoutAFileGivesTheDefaults()
    {
        var config = Settings.Read();
        Assert.IsTrue(config.WinSearch);
        Assert.AreEqual("", config.Mode);
        Assert.IsEmpty(config.Pins);
        Assert.IsEmpty(config.Positions);
    }
}
