using System.IO;
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

/// <summary>Agent FX: a user's effect file in the settings folder's fx/ chosen as a board's own effect.</summary>
public class AgentFxTests
{
    [Fact]
    public void AgentEffectInTheFxFolderIsFoundAndPlayedByLights()
    {
        var id = Guid.NewGuid().ToString("D");
        Directory.CreateDirectory(AgentFxStore.DirectoryPath);
        File.WriteAllText(Path.Combine(AgentFxStore.DirectoryPath, id + ".json"),
            """{"peldera":"fx","v":0,"meta":{"name":"green"},"layers":[{"type":"fill","color":"#00FF00"}]}""");
        AgentFxStore.Reload();
        var link = new CoreTests.KeepLink();
        var l = new Lights(new Board { Id = "agentfxtest", Title = "agentfxtest", P = "lights.agentfxtest.", DeviceTag = "", Keys = KeyMap.K99, Present = () => true, MakeLink = () => link });
        var r = l.Reactives.First(x => x.Name == "Agent:" + id);
        // Agent effects need Pro: this plays within the daily trial, behind the licence check.
        Assert.True(Pro.Locked(r));
        Assert.True(l.Play(r));
        var slot = KeyMap.K99[0].Slot * 3;
        CoreTests.Until(() => link.Count > 0 && link.Last[slot + 1] != 0);
        Assert.Equal(new byte[] { 0, 255, 0 }, link.Last.Skip(slot).Take(3).ToArray());
        Assert.Equal("Agent:" + id, l.LastName);
        l.Stop();
    }

    // A script that uses the screen paints c.screen.main: with a red window over the whole screen, the board turns red.
    [Fact]
    public void ScriptEffectPaintsTheScreensMainColour()
    {
        var id = Guid.NewGuid().ToString("D");
        Directory.CreateDirectory(AgentFxStore.DirectoryPath);
        File.WriteAllText(Path.Combine(AgentFxStore.DirectoryPath, id + ".json"),
            """{"peldera":"fx","v":0,"kind":"script","meta":{"name":"main"},"uses":["screen"],"code":"function render(c,o){var m=c.screen.main;for(var i=0;i<o.length;i++)o.set(i,m[0],m[1],m[2]);}"}""");
        AgentFxStore.Reload();
        using var red = new System.Windows.Forms.Form { FormBorderStyle = System.Windows.Forms.FormBorderStyle.None, StartPosition = System.Windows.Forms.FormStartPosition.Manual, Bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds, BackColor = System.Drawing.Color.Red };
        red.Show();
        var link = new CoreTests.KeepLink();
        var l = new Lights(new Board { Id = "agentfxscreen", Title = "agentfxscreen", P = "lights.agentfxscreen.", DeviceTag = "", Keys = KeyMap.K99, Present = () => true, MakeLink = () => link });
        Assert.True(l.Play(l.Reactives.First(x => x.Name == "Agent:" + id)));
        var slot = KeyMap.K99[0].Slot * 3;
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until && !(link.Count > 0 && link.Last[slot] > 240); Thread.Sleep(100))
            System.Windows.Forms.Application.DoEvents();
        l.Stop();
        Assert.Equal(new byte[] { 255, 0, 0 }, link.Last.Skip(slot).Take(3).ToArray());
    }
}
