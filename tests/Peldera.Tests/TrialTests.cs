using System.Reflection;
using System.Windows.Forms;
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

/// <summary>The daily Pro trial while it lasts: the time a Pro effect plays is counted and stored signed.</summary>
public class TrialTests
{
    /// <summary>What a new start does: the trial is read again from what was stored.</summary>
    internal static void Restart() => typeof(Pro).GetField("trialLoaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);

    [Fact]
    public void PlayingAProEffectCountsTrialTimeAndStoresItSigned()
    {
        var l = new Lights(new Board { Id = "trialtest", Title = "trialtest", P = "lights.trialtest.", DeviceTag = "", Keys = KeyMap.K99, Present = () => true, MakeLink = () => new CoreTests.KeepLink() });
        double left = Pro.TrialLeft;
        Assert.True(l.Play(l.Reactives.First(Pro.Locked)));
        try { CoreTests.Until(() => { Application.DoEvents(); return Pro.TrialLeft < left; }); }   // the trial's one-second timer
        finally { l.Stop(); }
        Pro.FlushTrial();                                          // as at exit
        left = Pro.TrialLeft;
        Assert.Equal(Pro.TrialPerDay - left, Settings.Double("peldera.trial.used"), 3);
        Restart();
        Assert.Equal(left, Pro.TrialLeft, 3);                     // its signature holds: read back as it was
    }
}
