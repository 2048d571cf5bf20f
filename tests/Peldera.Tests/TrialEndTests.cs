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
