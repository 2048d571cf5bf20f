using System.Reflection;
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

/// <summary>Part p20: the music meter, the screen meter and the game layer reach the frames LightPlayer sends.</summary>
public class PlayerTests
{
    static (LightPlayer, CoreTests.KeepLink) Play(ReactiveEffect fx)
    {
        var (p, link) = CoreTests.NewPlayer();
        p.Play(fx);
        CoreTests.Until(() => link.Count >= 3);
        return (p, link);
    }

    static int Lit(byte[] f) => f.Sum(b => (int)b);

    [Fact]
    public void MusicEffectDrawsFromTheMetersLiveSamples()
    {
        var (p, link) = Play(ReactiveEffect.All.First(e => e.Name == "频谱柱·光谱"));
        var meter = AudioMeter.Shared;
        try
        {
            // The player's touch tries to open capture: no WASAPI here, so it fails and the live path, not the demo, stays dark.
            CoreTests.Until(() => !meter.Running && File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "lights.log")).Contains("采集打不开"));
            Thread.Sleep(300);
            Assert.Equal(0, Lit(link.Last));
            // Samples reach the meter as its capture hands them on: a loud 120 Hz tone for one second.
            typeof(AudioMeter).GetField("running", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(meter, true);
            var push = typeof(AudioMeter).GetMethod("Push", BindingFlags.NonPublic | BindingFlags.Instance)!;
            for (int i = 0; i < 48000; i++) push.Invoke(meter, [(float)(0.8 * Math.Sin(2 * Math.PI * 120 * i / 48000))]);
            CoreTests.Until(() => Lit(link.Last) > 500);
        }
        finally
        {
            p.Stop();
            typeof(AudioMeter).GetMethod("Stop", BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null)!.Invoke(meter, null);
        }
    }

    [Fact]
    public void ScreenEffectStartsTheScreenMeter()
    {
        // Untouched, the meter serves its generated 32×18 gradient; touched, its own capture (or an empty frame).
        Assert.Equal(32, ScreenMeter.Read(0).W);
        var (p, _) = Play(ReactiveEffect.All.First(e => e.Name == "屏幕跟随"));
        try { CoreTests.Until(() => ScreenMeter.Read(0).W != 32); }
        finally { p.Stop(); }
    }

    [Fact]
    public void GameLayerCoversTheEffectWhileAGameIsLiveAndLeavesAfter()
    {
        var blue = new ReactiveEffect("blue", (now, ps, held, sp, keys) => KeyMap.Pack(keys, _ => new RGB(0, 0, 0.8)));
        var (p, link) = Play(blue);
        var plain = link.Last;
        GameLink.Simulate("lol");
        try { CoreTests.Until(() => !link.Last.SequenceEqual(plain)); }
        finally { GameLink.StopSim(); }
        // About one second of fade, then the effect beneath comes back as it was.
        CoreTests.Until(() => !GameLink.Live && link.Last.SequenceEqual(plain));
        p.Stop();
    }
}
