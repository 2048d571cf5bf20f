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
}
