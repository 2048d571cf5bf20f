using System.IO;
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

/// <summary>Agent FX: a user's effect file in the settings folder's fx/ chosen as a board's own effect.</summary>
public class AgentFxTests
{
    /// <summary>An effect saved as the user saves one; its name in the lists.</summary>
    static string SaveFx(string json)
    {
        var id = Guid.NewGuid().ToString("D");
        Directory.CreateDirectory(AgentFxStore.DirectoryPath);
        File.WriteAllText(Path.Combine(AgentFxStore.DirectoryPath, id + ".json"), json);
        AgentFxStore.Reload();
        return "Agent:" + id;
    }

    /// <summary>An effect that fills everything green.</summary>
    static string GreenFx() => SaveFx("""{"peldera":"fx","v":0,"meta":{"name":"green"},"layers":[{"type":"fill","color":"#00FF00"}]}""");

    [Fact]
    public void AgentEffectInTheFxFolderIsFoundAndPlayedByLights()
    {
        var name = GreenFx();
        var link = new CoreTests.KeepLink();
        var l = new Lights(new Board { Id = "agentfxtest", Title = "agentfxtest", P = "lights.agentfxtest.", DeviceTag = "", Keys = KeyMap.K99, Present = () => true, MakeLink = () => link });
        var r = l.Reactives.First(x => x.Name == name);
        // Agent effects need Pro: this plays within the daily trial, behind the licence check.
        Assert.True(Pro.Locked(r));
        Assert.True(l.Play(r));
        var slot = KeyMap.K99[0].Slot * 3;
        CoreTests.Until(() => link.Count > 0 && link.Last[slot + 1] != 0);
        Assert.Equal(new byte[] { 0, 255, 0 }, link.Last.Skip(slot).Take(3).ToArray());
        Assert.Equal(name, l.LastName);
        l.Stop();
    }

    // A script that uses the screen paints c.screen.main: with a red window over the whole screen, the board turns red.
    [Fact]
    public void ScriptEffectPaintsTheScreensMainColour()
    {
        var name = SaveFx("""{"peldera":"fx","v":0,"kind":"script","meta":{"name":"main"},"uses":["screen"],"code":"function render(c,o){var m=c.screen.main;for(var i=0;i<o.length;i++)o.set(i,m[0],m[1],m[2]);}"}""");
        using var red = InputsTests.RedScreen();
        var link = new CoreTests.KeepLink();
        var l = new Lights(new Board { Id = "agentfxscreen", Title = "agentfxscreen", P = "lights.agentfxscreen.", DeviceTag = "", Keys = KeyMap.K99, Present = () => true, MakeLink = () => link });
        Assert.True(l.Play(l.Reactives.First(x => x.Name == name)));
        var slot = KeyMap.K99[0].Slot * 3;
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until && !(link.Count > 0 && link.Last[slot] > 240); Thread.Sleep(100))
            System.Windows.Forms.Application.DoEvents();
        l.Stop();
        Assert.Equal(new byte[] { 255, 0, 0 }, link.Last.Skip(slot).Take(3).ToArray());
    }

    [Fact]
    public void AgentEffectChosenForAStripZoneLightsThatZone()
    {
        var name = GreenFx();
        var zone = new HiveZone { Id = "side", Name = "灯带", Leds = [0, 1, 2], LoopPos = [0, .5, 1], LocalPos = [0, .5, 1], Segs = [[0, 1, 2]] };
        var board = new Board { Id = "agentzone", Title = "agentzone", P = "lights.agentzone.", DeviceTag = "", Keys = KeyMap.K99, Strips = [zone], Present = () => true, MakeLink = () => new CoreTests.KeepLink() };
        _ = new Lights(board);
        // The zone's card: mode "灯效…" with the Agent effect (Pro: within the daily trial).
        var c = HiveStrip.Get(board.P, "side");
        c.Mode = "fx"; c.Fx = name;
        HiveStrip.Set(board.P, "side", c);
        // The board's link draws its strip zones through HiveStripRender, as the strip boards' links do.
        var strips = new HiveStripRender(board.Strips, board.P);
        var col = new byte[9];
        CoreTests.Until(() => { strips.Apply(col, Now.Seconds); return col[1] != 0; });
        Assert.Equal(new byte[] { 0, 255, 0, 0, 255, 0, 0, 255, 0 }, col);
    }

    // An Agent effect played on a board's keys also renders the board's zones: keys green, the side strip red.
    [Fact]
    public void AgentEffectOnTheKeysPaintsTheBoardsZones()
    {
        var name = SaveFx("""{"peldera":"fx","v":0,"meta":{"name":"zones"},"layers":[{"type":"fill","color":"#00FF00"}],"zones":{"side":{"mode":"solid","color":"#FF0000"}}}""");
        var zone = new HiveZone { Id = "side", Name = "灯带", Leds = [0, 1, 2], LoopPos = [0, .5, 1], LocalPos = [0, .5, 1], Segs = [[0, 1, 2]] };
        var link = new CoreTests.KeepLink();
        var board = new Board { Id = "agentkeyzone", Title = "agentkeyzone", P = "lights.agentkeyzone.", DeviceTag = "", Keys = KeyMap.K99, Strips = [zone], Present = () => true, MakeLink = () => link };
        var l = new Lights(board);
        Assert.True(l.Play(l.Reactives.First(x => x.Name == name)));
        // The strip zone in follow mode, drawn through HiveStripRender as the strip boards' links draw it.
        var strips = new HiveStripRender(board.Strips, board.P);
        var col = new byte[9];
        CoreTests.Until(() => { strips.Apply(col, Now.Seconds); return col[0] != 0; });
        l.Stop();
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 0, 255, 0, 0 }, col);
        var slot = KeyMap.K99[0].Slot * 3;
        Assert.Equal(new byte[] { 0, 255, 0 }, link.Last.Skip(slot).Take(3).ToArray());
    }
}
