/*
 * Exercises LightPlayer and Lights end to end through a recording IFrameLink, and WinLook,
 * LegacyStrip, Box63PresetCtl and CalibForm through their entry points. Each test makes a board
 * with a fresh id, so settings keys and player state do not mix between tests. Frames arrive from
 * the player's sending loop, not the test thread, so tests poll with Until before asserting. A
 * frame holds RGB byte triples per slot, and Slot0 is the byte offset of the first K99 key.
 */
using System.Windows.Forms;
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

/// <summary>Part core: the player that runs an effect on a board through its IFrameLink, and the window look.</summary>
public class CoreTests
{
    /// <summary>A link of the test's own: keeps every frame it is sent and counts the hand-backs.</summary>
    internal sealed class KeepLink : IFrameLink, IDualLedLink
    {
        public (double Dx, double Dy)? DualDy { get; set; }
        public byte[]? AltFrame { get; set; }
        /// <summary>
        /// Locked by Send, Count, Last and the tests that enumerate it, because Send is called off
        /// the test thread while tests read.
        /// </summary>
        public readonly List<byte[]> Frames = new();
        /// <summary>
        /// These counters use Interlocked for the same reason; the tests read them after the
        /// triggering call returns.
        /// </summary>
        public int Stops, Resets, Releases;
        public bool Connected => true;
        /// <summary>
        /// Always returns true, so the player never sees a failed send from this link.
        /// </summary>
        public bool Send(byte[] rgb) { lock (Frames) Frames.Add(rgb); return true; }
        public void Release() => Interlocked.Increment(ref Releases);
        public void Stopped() => Interlocked.Increment(ref Stops);
        public void Reset() => Interlocked.Increment(ref Resets);
        public int FrameMs => 5;
        public int Count { get { lock (Frames) return Frames.Count; } }
        /// <summary>
        /// Frames[^1] throws on an empty list, so tests wait for Count before reading Last.
        /// </summary>
        public byte[] Last { get { lock (Frames) return Frames[^1]; } }
    }

    /// <summary>
    /// Counter behind unique board ids; Interlocked keeps tests running in parallel from sharing
    /// one.
    /// </summary>
    static int n;
    internal static (LightPlayer, KeepLink) NewPlayer()
    {
        var id = "coretest" + Interlocked.Increment(ref n);
        var link = new KeepLink();
        // The board gets its own settings prefix, lights.<id>., and MakeLink returns the same
        // KeepLink every time, so the test sees whatever the player sends.
        var board = new Board { Id = id, Title = id, P = $"lights.{id}.", DeviceTag = "", Keys = KeyMap.K99, Present = () => true, MakeLink = () => link };
        return (new LightPlayer(board, default), link);
    }

    /// <summary>Every key of the frame at one colour.</summary>
    static ReactiveEffect Solid(string name, byte r, byte g, byte b) =>
        new(name, (now, ps, held, sp, keys) => KeyMap.Pack(keys, _ => new RGB(r / 255.0, g / 255.0, b / 255.0)));

    /// <summary>
    /// Polls every 10 ms for up to five seconds; the final Assert evaluates ok again, so a
    /// condition that turns true right at the deadline still passes.
    /// </summary>
    internal static void Until(Func<bool> ok)
    {
        var end = DateTime.UtcNow.AddSeconds(5);
        while (!ok() && DateTime.UtcNow < end) Thread.Sleep(10);
        Assert.True(ok());
    }

    /// <summary>
    /// Three bytes per slot, red first, so this is the red byte of the first K99 key.
    /// </summary>
    static int Slot0 => KeyMap.K99[0].Slot * 3;

    [Fact]
    public void PlayingAnEffectSendsItsFramesThroughTheBoardsLink()
    {
        var (p, link) = NewPlayer();
        p.Play(Solid("red", 200, 0, 0));
        Until(() => link.Count >= 3);
        Assert.True(p.Playing);
        Assert.Equal("red", p.CurrentName);
        // A frame carries three bytes for every slot of the key map, not just the board's keys.
        Assert.Equal(KeyMap.Slots * 3, link.Last.Length);
        // Red 200 comes through unchanged at the default brightness.
        Assert.Equal(200, link.Last[Slot0]);
        Assert.True(Now.Seconds - p.LastSentAt < 2);
        p.Stop();
        Assert.False(p.Playing);
        // Stop() with no argument reports through Stopped exactly once.
        Assert.Equal(1, link.Stops);
        int sent = link.Count;
        // The pause confirms that no frame arrives after Stop.
        Thread.Sleep(100);
        Assert.Equal(sent, link.Count);
    }

    [Fact]
    public void BrightnessAndSaturationShapeTheFrameThatIsSent()
    {
        var (p, link) = NewPlayer();
        p.Brightness = 0.5;
        p.SatOverride = 0;                          // 0 = grey at the brightest channel
        p.Play(Solid("orange", 200, 100, 0));
        // Brightness 0.5 takes the brightest channel 200 to 100, and saturation 0 greys 200,100,0
        // at that channel, so the first key should read 100,100,100.
        Until(() => link.Count >= 2 && link.Last[Slot0] == 100);
        var f = link.Last;
        Assert.Equal(new byte[] { 100, 100, 100 }, f.Skip(Slot0).Take(3).ToArray());
        // keep: false hands the board back through the link's Reset.
        p.Stop(keep: false);
        Assert.Equal(1, link.Resets);
    }

    [Fact]
    public void OverlayOnlyDrawsTheOverlayOnBlackWithoutABaseEffect()
    {
        var (p, link) = NewPlayer();
        p.SetOverlay(Solid("blue", 0, 0, 90));
        Assert.Equal(0, link.Count);                // an overlay alone is not played
        p.OverlayOnly = true;
        // Turning on OverlayOnly starts sending with no base effect, so Playing stays false while
        // blue 90 goes out over black.
        Until(() => link.Count >= 2);
        Assert.False(p.Playing);
        Assert.Equal(new byte[] { 0, 0, 90 }, link.Last.Skip(Slot0).Take(3).ToArray());
        p.OverlayOnly = false;
        p.Stop();
    }

    [Fact]
    public void OverlayIsBlendedOnAnAmbientBaseByTheBrighterChannel()
    {
        var (p, link) = NewPlayer();
        // Takes the first ambient effect that is neither Music nor Screen.
        var amb = ReactiveEffect.All.First(r => r.Ambient && !r.Music && !r.Screen);
        p.SetOverlay(Solid("green", 0, 250, 0));
        p.Play(amb);
        Until(() => link.Count >= 3);
        // The overlay's green 250 wins the brighter-channel blend, so the green byte sent is at
        // least 250.
        Assert.True(link.Last[Slot0 + 1] >= 250);
        p.Stop();
    }

    [Fact]
    public void HoldKeepsFramesBackUntilUnholdWhichCountsThem()
    {
        var (p, link) = NewPlayer();
        p.Play(Solid("white", 255, 255, 255));
        Until(() => link.Count >= 1);
        // Hold by "test " succeeds, and HeldBy keeps the name as given, trailing space included.
        Assert.True(p.Hold("test ", 1000));
        Assert.Equal("test ", p.HeldBy);
        int at = link.Count;
        Thread.Sleep(150);
        // While held, no frame reaches the link for 150 ms.
        Assert.Equal(at, link.Count);
        // Unhold returns a positive count of the frames it kept back.
        Assert.True(p.Unhold() > 0);
        Assert.Null(p.HeldBy);
        Until(() => link.Count > at);
        p.Stop();
    }

    [Fact]
    public void ShutdownReleasesTheLinkAndTheNextPlayMakesANewOne()
    {
        var (p, link) = NewPlayer();
        p.Play(Solid("red", 10, 0, 0));
        Until(() => link.Count >= 1);
        p.Shutdown();
        // Shutdown hands the link back once through Release.
        Assert.Equal(1, link.Releases);
        int at = link.Count;
        Thread.Sleep(100);
        Assert.Equal(at, link.Count);
        // Play after Shutdown asks MakeLink again; here that returns the same KeepLink, so its
        // count keeps climbing.
        p.Play(Solid("red", 10, 0, 0));
        Until(() => link.Count > at);
        p.Stop();
    }

    [Fact]
    public void FreezeKeepsSendingTheHeldFrameUntilItIsToggledAgain()
    {
        var (p, link) = NewPlayer();
        // Red is now*5 mod 1, so it changes from frame to frame; at now 10.1, for example, red is
        // 0.5.
        p.Play(new ReactiveEffect("ramp", (now, ps, held, sp, keys) => KeyMap.Pack(keys, _ => new RGB(now * 5 % 1, 0, 0))));
        Until(() => link.Count >= 2);
        // ToggleFreeze returns the new state: true when frozen, false when thawed, null when
        // nothing is playing.
        Assert.True(p.ToggleFreeze());
        Thread.Sleep(50);
        int at = link.Count;
        var held = link.Last;
        Until(() => link.Count > at + 5);
        // Assert.Equal compares arrays element by element, so each frame after the freeze must
        // match held byte for byte.
        lock (link.Frames) Assert.All(link.Frames.Skip(at), f => Assert.Equal(held, f));
        Assert.False(p.ToggleFreeze());
        Until(() => !link.Last.SequenceEqual(held));
        p.Stop();
        Assert.Null(p.ToggleFreeze());              // nothing to freeze once stopped
    }

    [Fact]
    public void LightsPlayRemembersTheEffectAndStopMarksItStopped()
    {
        var (p, link) = NewPlayer();
        var l = new Lights(p.Board);
        // A Pro effect plays within the daily trial, behind the licence check.
        var r = l.Reactives.First(x => Pro.Locked(x));
        // These asserts pin the preconditions: no licence and trial time left.
        Assert.False(Pro.Unlocked);
        Assert.True(Pro.TrialLeft > 0);
        Assert.True(l.Play(r));
        Until(() => l.Player.Playing);
        Assert.Equal(r.Name, l.LastName);
        l.Stop();
        Assert.False(l.Player.Playing);
        // Stop leaves a stopped flag under the board's settings prefix l.P.
        Assert.True(Settings.Bool(l.P + "stopped"));
    }

    [Fact]
    public void WindowBoundsComeBackOnlyWhenSavedAndOnScreen()
    {
        using var f = new Form { StartPosition = FormStartPosition.CenterScreen, Bounds = new System.Drawing.Rectangle(40, 50, 500, 400) };
        f.Show();
        // Stores this form's bounds under the name coretest, in the same comma-separated form as
        // the entry written by hand below.
        WinLook.SaveBounds(f, "coretest");
        using var g = new Form();
        Assert.True(WinLook.RestoreBounds(g, "coretest"));
        Assert.Equal(new System.Drawing.Size(500, 400), g.Size);
        Assert.False(WinLook.RestoreBounds(g, "coretest-never-saved"));
        // A saved position of 90000,90000 lies off every screen, so RestoreBounds refuses it.
        Settings.Set("win.coretest", "90000,90000,500,400,0");
        Assert.False(WinLook.RestoreBounds(g, "coretest"));
    }

    [Fact]
    public void LookKeysAreCheckedAndAnEmptyValuePutsTheDefaultBack()
    {
        int changed = 0;
        Action h = () => changed++;
        WinLook.Changed += h;
        try
        {
            Assert.True(WinLook.Set("zoom", "1.5"));
            Assert.Equal(1.5, WinLook.Zoom, 3);
            Assert.True(WinLook.Set("zoom", "9"));
            Assert.Equal(2, WinLook.Zoom, 3);       // clamped
            // An empty value puts the default zoom of 1 back.
            Assert.True(WinLook.Set("zoom", ""));
            Assert.Equal(1, WinLook.Zoom, 3);
            // A key with path characters is refused.
            Assert.False(WinLook.Set("../x", "1"));
            Assert.False(WinLook.Set("bg", "a.jpg"));   // the background goes through PickBackground only
            // Only the three accepted zoom sets raise Changed; refused keys raise nothing.
            Assert.Equal(3, changed);
            // A file name that climbs out with .. gives null.
            Assert.Null(WinLook.BgFile("../secret.txt"));
        }
        finally { WinLook.Changed -= h; }
    }

    [Fact]
    public void LegacyStripLeavesFollowToTheCallerAndDrawsItsOtherModes()
    {
        string p = "lights.coretest-strip.";
        // Four LEDs at 200 each, 12 bytes in all.
        var col = Enumerable.Repeat((byte)200, 12).ToArray();
        Assert.False(LegacyStrip.Apply(col, [0, 1, 2], p, Now.Seconds));   // default mode: follow the effect
        Assert.All(col, b => Assert.Equal(200, b));
        var c = HiveStrip.Get(p, LegacyStrip.ZoneId);
        c.Mode = "off";
        // With the strip zone set to off, Apply draws the colours itself and returns true.
        HiveStrip.Set(p, LegacyStrip.ZoneId, c);
        Assert.True(LegacyStrip.Apply(col, [0, 1, 2], p, Now.Seconds));
        // LED indices 0, 1 and 2 cover bytes 0 to 8, and those are cleared.
        Assert.All(col.Take(9), b => Assert.Equal(0, b));
        Assert.All(col.Skip(9), b => Assert.Equal(200, b));                 // LED 3 is not the strip's
    }

    [Fact]
    public void MatrixPresetRequestWithoutTheKeyboardFailsAndHandsTheChannelBack()
    {
        var (p, _) = NewPlayer();
        Box63PresetCtl.Outcome? got = null;
        using var done = new ManualResetEventSlim();
        // Asks for a preset on a keyboard that is not connected; 0x2730 and 4 are passed as they
        // stand.
        Box63PresetCtl.Request(p, "coretest-box63", 0x2730, Box63PresetCtl.Op.Preset, 4, o => { got = o; done.Set(); });
        // The callback still fires, within five seconds, when the request fails.
        Assert.True(done.Wait(5000));
        Assert.False(got!.Ok);
        // A failed request leaves the player unheld and no current request recorded.
        Assert.Null(p.HeldBy);
        Assert.Null(Box63PresetCtl.Current("coretest-box63"));
    }

    [Fact]
    public void CalibrationSkipLightsTheNextSlot()
    {
        var link = new KeepLink();
        var l = new Lights(new Board { Id = "coretest-calib", Title = "coretest-calib", P = "lights.coretest-calib.", DeviceTag = "", Keys = KeyMap.K99, Present = () => true, MakeLink = () => link });
        Program.AppIcon ??= System.Drawing.SystemIcons.Application;   // as Program.Main and the tray set them up
        KeyInput.Start();
        CalibForm.Open(l, null);
        var form = Application.OpenForms.OfType<CalibForm>().Single();
        // A slot counts as lit when all three of its bytes are 255; DoEvents pumps the form's
        // messages, since the form runs on the test thread.
        bool Lit(int slot) { Application.DoEvents(); return link.Count > 0 && link.Last.Skip(slot * 3).Take(3).All(b => b == 255); }
        try
        {
            Until(() => Lit(0));
            // Clicks the one button in the form's single flow panel whose text is the localized
            // skip label.
            form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == L10n.L("跳过")).PerformClick();
            Until(() => Lit(1));
            // After the skip, slot 0's red byte is 0, so slot 0 is no longer lit.
            Assert.Equal(0, link.Last[0]);
        }
        finally { form.Close(); }
    }
}
