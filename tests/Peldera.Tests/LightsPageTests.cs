/*
 * Drives the lighting window without WebView2 by invoking its private OnMessage handler through
 * reflection, passing JSON parsed the way the page would send it. Then it checks the effect
 * player, the preset store and the knob keymap. The preset test clears PresetStore's private
 * static cache so the next read of Items loads from disk again.
 */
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
        // The first effect that Pro does not lock is picked, so the test passes whatever trial
        // time is left.
        var r = l.Reactives.First(x => !Pro.Locked(x));
        Send(page, JsonSerializer.Serialize(new { t = "play", id = "r:" + r.Name }));
        // The test waits for at least two frames on the link before it checks the names.
        CoreTests.Until(() => link.Count >= 2);
        Assert.Equal(r.Name, l.Player.CurrentName);
        Assert.Equal(r.Name, l.LastName);
        l.Stop();
    }

    [Fact]
    public void PresetsFileThatCannotBeReadIsNotWrittenOver()
    {
        var items = typeof(PresetStore).GetField("items", BindingFlags.NonPublic | BindingFlags.Static)!;
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "presets.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, PresetCodec.Encode([new PelderaPreset { Name = "存着的组合", Base = new() { Effect = "纯色" } }], PresetStore.AppVersion, false));
        // Clearing the cached list makes the read inside the lock reach the file.
        items.SetValue(null, null);
        // Another program holds the file while the store first reads it; the next save comes after.
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None)) Assert.Empty(PresetStore.Items);
        // The save comes after a failed read, and the assertion below shows it left the file's
        // contents in place.
        PresetStore.Save();
        items.SetValue(null, null);
        // The unreadable flag is reset as well, so this read loads the file as a fresh start
        // would.
        typeof(PresetStore).GetField("unreadable", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        Assert.Contains(PresetStore.Items, x => x.Name == "存着的组合");
    }

    [Fact]
    public void KnobMenuBindsAPelderaActionByItsId()
    {
        Program.AppIcon ??= System.Drawing.SystemIcons.Application;
        var (p, _) = CoreTests.NewPlayer();
        using var page = new LightsWebForm(new Lights(p.Board));
        var id = KMPeldera.ListFor(null).First().Id;
        Send(page, JsonSerializer.Serialize(new { t = "knobAct", knob = 1, edge = "cw", v = "peldera:" + id }));
        // The knob binding is stored with the prefix stripped, so the cell for knob 1 clockwise
        // holds the bare id.
        Assert.Equal(id, KMKnobs.Cell(KeymapEngine.Shared.Profile("1EA7:0907"), 1, "cw").Action?.Action);
    }
}
