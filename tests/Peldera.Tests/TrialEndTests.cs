using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

/// <summary>The free tier once the day's Pro trial is used up. A used-up trial cannot come back within a run, so this
/// collection runs after every other (TestHome's orderer).</summary>
[Collection(Name)]
public class TrialEndTests
{
    public const string Name = "trial end";

    [Fact]
    public void WithNoTrialLeftFreeEffectsPlayAndProOnesFallBack()
    {
        var board = new Board { Id = "trialend", Title = "trialend", P = "lights.trialend.", DeviceTag = "", Keys = KeyMap.K99, Present = () => true, MakeLink = () => new CoreTests.KeepLink() };
        var l = new Lights(board);
        var pro = l.Reactives.First(x => x.Name == "环绕·极光");
        Assert.True(Pro.Locked(pro));
        Pro.ConsumeTrial(Pro.TrialPerDay);
        Assert.Equal(0, Pro.TrialLeft);

        foreach (var name in new[] { Pro.Fallback, "纯色", "涟漪" })
            Assert.True(l.Play(l.Reactives.First(x => x.Name == name)), name);
        Assert.False(l.Play(pro));
        Assert.Equal("涟漪", l.LastName);

        // a start that would resume a Pro effect plays the last free one instead
        l.Stop();
        Settings.Set(l.P + "stopped", false);
        Settings.Set(l.P + "last", "反应式:" + pro.Name);
        l.ResumeLast();
        Assert.Equal("涟漪", l.Player.CurrentName);
        l.Stop();
    }
}

/// <summary>A stored trial altered by hand counts as used up. Like the trial end, it cannot come back within a run, and it
/// must run while the trial still has time left: its collection runs after all others but before the trial end.</summary>
[Collection(Name)]
public class TrialTamperTests
{
    public const string Name = "trial tampered";

    [Fact]
    public void AStoredTrialAlteredByHandIsNotTrusted()
    {
        Pro.ConsumeTrial(1);
        Pro.FlushTrial();                                          // today's use, stored signed
        Assert.True(Pro.TrialLeft > 0);
        Settings.Set("peldera.trial.used", 0.0);                  // set back by hand, the signature left as it was
        TrialTests.Restart();
        Assert.Equal(0, Pro.TrialLeft);
    }
}
