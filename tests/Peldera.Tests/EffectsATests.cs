using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

/// <summary>The effect catalogue (first half): the registry's effects render real frames.</summary>
public class EffectsATests
{
    // Six rows of fifteen 40-unit keys on the 655 × 240 canvas.
    static readonly KeySlot[] Layout = Enumerable.Range(0, 90)
        .Select(i => new KeySlot(i, "K" + i, 4 + i, new RectangleF(i % 15 * 43 + 2, i / 15 * 40, 40, 36))).ToArray();

    static ReactiveEffect Named(string name) => ReactiveEffect.All.First(e => e.Name == name);

    static byte[] Frame(ReactiveEffect fx, double now, params Press[] ps) => fx.Render(now, ps, new HashSet<int>(), 1, Layout);

    static Press PressOn(int slot, double t, double hue = 0.3)
    {
        var k = Layout[slot];
        return new Press { Slot = slot, X = k.Cx, Y = k.Cy, T = t, Hue = hue };
    }

    static int Lit(byte[] f) => Enumerable.Range(0, f.Length / 3).Count(s => f[s * 3] + f[s * 3 + 1] + f[s * 3 + 2] > 30);

    [Theory]
    [InlineData("扫描光带")]
    [InlineData("极光")]
    [InlineData("彩虹呼吸波")]
    [InlineData("霓虹边框")]
    [InlineData("逐行·原版")]
    [InlineData("迪斯科")]
    [InlineData("往复回弹")]
    public void AmbientEffectDrawsAFrameThatMovesOverTime(string name)
    {
        var fx = Named(name);
        Assert.True(fx.Ambient);
        var frames = Enumerable.Range(0, 8).Select(i => Frame(fx, 10 + i * 0.7)).ToList();
        Assert.All(frames, f => Assert.Equal(384, f.Length));
        Assert.Contains(frames, f => Lit(f) > 0);
        Assert.Contains(frames.Skip(1), f => !f.SequenceEqual(frames[0]));
    }

    [Theory]
    [InlineData("烟花")]
    [InlineData("射线")]
    [InlineData("菱形扩散(四圈)")]
    [InlineData("花瓣")]
    public void PressEffectLightsAroundThePressAndFadesOut(string name)
    {
        var fx = Named(name);
        Assert.Equal(0, Lit(Frame(fx, 5)));
        var p = PressOn(37, 5);
        byte[] early = Frame(fx, 5.15, p);
        Assert.True(Lit(early) > 0);
        Assert.Equal(0, Lit(Frame(fx, 9, p)));
    }

    [Fact]
    public void FloodSpreadsANewColourFromThePressOverTheOldOne()
    {
        var fx = Named("染色");
        var first = PressOn(0, 100, 0.0);
        // Long after the first press the whole board holds its colour (red).
        byte[] settled = Frame(fx, 110, first);
        Assert.Equal(90, Lit(settled));
        Assert.True(settled[89 * 3] > 200 && settled[89 * 3 + 2] < 30);
        // A second press spreads green from the far corner; the first key still shows red.
        var second = PressOn(89, 111, 1.0 / 3);
        byte[] spreading = Frame(fx, 111.1, first, second);
        Assert.True(spreading[89 * 3 + 1] > 200);
        Assert.True(spreading[0] > 200 && spreading[1] < 30);
    }

    [Fact]
    public void TypingFasterMakesTheBoardWarmerAndBrighter()
    {
        var fx = Named("打字速度");
        byte[] slow = Frame(fx, 50, PressOn(10, 49));
        var burst = Enumerable.Range(0, 12).Select(i => PressOn(i, 48.5 + i * 0.12)).ToArray();
        byte[] fast = Frame(fx, 50, burst);
        // Key 80 was never pressed: it shows only the typing-speed base colour.
        int s = 80 * 3;
        Assert.True(fast[s] + fast[s + 1] + fast[s + 2] > slow[s] + slow[s + 1] + slow[s + 2]);
        Assert.True(fast[s] - fast[s + 2] > slow[s] - slow[s + 2]);
    }

    [Fact]
    public void GifPickedInTheLightingWindowPlaysItsPictureOnTheBoard()
    {
        // A picture red on its left half and blue on its right, in the board's own GIF folder.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "giftest");
        Directory.CreateDirectory(dir);
        using (var bmp = new Bitmap(64, 24))
        using (var g = Graphics.FromImage(bmp))
        {
            g.FillRectangle(Brushes.Red, 0, 0, 32, 24);
            g.FillRectangle(Brushes.Blue, 32, 0, 32, 24);
            bmp.Save(Path.Combine(dir, "halves.gif"), ImageFormat.Gif);
        }
        var link = new CoreTests.KeepLink();
        var board = new Board { Id = "giftest", Title = "giftest", P = "lights.giftest.", DeviceTag = "", Keys = KeyMap.K99, Present = () => true, MakeLink = () => link };
        Settings.Set(board.P + "folder", dir);
        var l = new Lights(board);
        Program.AppIcon ??= SystemIcons.Application;   // as Program.Main sets it up
        using var form = new LightsForm(l);
        form.Controls.OfType<RadioButton>().Single(b => b.Text == "GIF").PerformClick();
        var list = form.Controls.OfType<ListBox>().Single();
        list.SelectedIndex = list.Items.Count - 1;      // the last row: the folder's own picture
        try
        {
            Assert.Equal("halves", l.Player.Current?.Name);
            var left = KeyMap.K99.OrderBy(k => k.Cx).First().Slot * 3;
            var right = KeyMap.K99.OrderBy(k => k.Cx).Last().Slot * 3;
            CoreTests.Until(() => link.Count > 0 && link.Last[left] > 200);
            var f = link.Last;
            Assert.True(f[left] > 200 && f[left + 1] < 30 && f[left + 2] < 30, "left key not red");
            Assert.True(f[right] < 30 && f[right + 1] < 30 && f[right + 2] > 200, "right key not blue");
            Assert.Equal("halves", l.LastName);

            // A picture whose file is gone by the time it plays gives a dark board, not a render error a frame.
            var gone = GifEffect.Load(Path.Combine(dir, "halves.gif"))!;
            File.Delete(gone.Path);
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "lights.log");
            var logged = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            var sent = link.Count;
            l.Player.Play(gone, default, 0);
            CoreTests.Until(() => link.Count > sent + 20 && link.Last[left] == 0);
            Assert.DoesNotContain("渲染出错", File.ReadAllText(log).Substring(logged));
        }
        finally { l.Stop(); }
    }
}
