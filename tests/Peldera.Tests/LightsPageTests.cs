using System.Reflection;
using System.Text.Json;
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

/// <summary>The lighting window's page: its messages go through the window's own handler (WebView2 itself does not run here).</summary>
public class LightsPageTests
{
    /// <summary>A message from the page, handed on as the window's WebMessageReceived hands it on.</summary>
    internal static void Send(LightsWebForm page, string json) =>
        typeof(LightsWebForm).GetMethod("OnMessage", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, [JsonDocument.Parse(json).RootElement]);

    [Fact]
    public void PickingAnEffectOnThePagePlaysItOnTheBoard()
    {
        Program.AppIcon ??= System.Drawing.SystemIcons.Application;
        var (p, link) = CoreTests.NewPlayer();
        var l = new Lights(p.Board);
        using var page = new LightsWebForm(l);
        var r = l.Reactives.First(x => !Pro.Locked(x));
        Send(page, JsonSerializer.Serialize(new { t = "play", id = "r:" + r.Name }));
        CoreTests.Until(() => link.Count >= 2);
        Assert.Equal(r.Name, l.Player.CurrentName);
        Assert.Equal(r.Name, l.LastName);
        l.Stop();
    }
}
