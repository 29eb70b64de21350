using NUnit.Framework;

[TestFixture]
public class WinKeyTests
{
    [Test]
    public void OnlyALoneWinTapOpensTheSearch()
    {
        var gesture = new WinGesture();
        Assert.IsFalse(gesture.Step(91, true, false));
        Assert.IsFalse(gesture.Step(91, true, false));
        Assert.IsTrue(gesture.Step(91, false, false));
        Assert.IsFalse(gesture.Step(91, false, false));

        gesture.Step(92, true, false); gesture.Step(69, true, false); gesture.Step(69, false, false);
        Assert.IsFalse(gesture.Step(92, false, false), "Win+E stays a shortcut");
        gesture.Step(91, true, true);
        Assert.IsFalse(gesture.Step(91, false, false), "Shift+Win stays a shortcut");
        gesture.Step(91, true, false);
        Assert.IsTrue(gesture.Step(91, false, false), "the next lone tap counts again");
    }
}
