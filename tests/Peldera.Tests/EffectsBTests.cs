/*
 * Renders entries of the shared ReactiveEffect registry, with no presses, on a hand-built board of
 * 75 keys and reads the frames back by HID code. Frame, At and LitKeys are the common path: look
 * up an effect by name, render it at a time, then pick one key's three bytes or count the keys
 * that show any light. The family and dual-LED tests run through Lights or a player with a
 * CoreTests.KeepLink instead. The last test swaps CustomFxStore's private static fields by
 * reflection and puts them back when it finishes.
 */
using System.Drawing;
using System.Reflection;
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

/// <summary>Effects, half B: the registry's animated, static, ECG and family entries, drawn on a small board.</summary>
public class EffectsBTests
{
    // Six rows of HID codes laid out like a full-size board on the 655 × 240 canvas.
    static readonly int[][] Rows =
    {
        new[] { 41, 58, 59, 60, 61, 62, 63, 64, 65, 66, 67, 68, 69 },
        new[] { 53, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 45, 46, 42 },
        new[] { 43, 20, 26, 8, 21, 23, 28, 24, 12, 18, 19, 47, 48, 49 },
        new[] { 57, 4, 22, 7, 9, 10, 11, 13, 14, 15, 51, 52, 40 },
        new[] { 225, 29, 27, 6, 25, 5, 17, 16, 54, 55, 56, 229, 82 },
        new[] { 224, 227, 226, 44, 230, 80, 81, 79 },
    };

    /// <summary>
    /// Slots run in reading order across all rows, with 36-unit keys on a 38-unit pitch. Example:
    /// code 4 is row 3, column 1, so its slot is 13 + 14 + 14 + 1 = 42 and its rect starts at (58,
    /// 122).
    /// </summary>
    static readonly KeySlot[] Board = Rows.SelectMany((row, r) => row.Select((code, c) => (code, r, c)))
        .Select((k, slot) => new KeySlot(slot, "K" + k.code, k.code, new RectangleF(20 + k.c * 38, 8 + k.r * 38, 36, 36)))
        .ToArray();

    /// <summary>
    /// First throws when no entry has exactly this name, so a renamed effect fails here rather than
    /// in an assertion.
    /// </summary>
    static ReactiveEffect Fx(string name) => ReactiveEffect.All.First(e => e.Name == name);

    /// <summary>
    /// Renders with an empty press list, an empty held set and 1 in the fourth argument.
    /// </summary>
    static byte[] Frame(string name, double now) => Fx(name).Render(now, new List<Press>(), new HashSet<int>(), 1, Board);

    /// <summary>
    /// Throws if the code is not on Board; the slot times three gives the red, green and blue
    /// bytes.
    /// </summary>
    static (byte R, byte G, byte B) At(byte[] f, int code)
    {
        int s = Board.First(k => k.Code == code).Slot;
        return (f[s * 3], f[s * 3 + 1], f[s * 3 + 2]);
    }

    /// <summary>
    /// Any non-zero channel counts as lit.
    /// </summary>
    static int LitKeys(byte[] f) => Board.Count(k => f[k.Slot * 3] + f[k.Slot * 3 + 1] + f[k.Slot * 3 + 2] > 0);

    [Theory]
    [InlineData("跑马灯")] [InlineData("风车")] [InlineData("星云")] [InlineData("四色斜纹")] [InlineData("悠悠球")]
    [InlineData("河流")] [InlineData("像素流")] [InlineData("太阳")] [InlineData("贪吃蛇")] [InlineData("色彩擦除")]
    [InlineData("瀑布擦除")] [InlineData("百叶擦除·彩虹")] [InlineData("逐行擦除·经典")] [InlineData("DNA 双螺旋")]
    [InlineData("弹球")] [InlineData("自动涟漪")] [InlineData("烟花秀")] [InlineData("扎染")] [InlineData("蒸汽波")]
    [InlineData("彩色玻璃")] [InlineData("熔岩灯")] [InlineData("故障艺术")] [InlineData("丝绸")] [InlineData("波普拼块")]
    [InlineData("波浪·海洋")] [InlineData("湖面波光·光谱")] [InlineData("多色正弦波")]
    public void AnimatedEffectLightsKeysAndMoves(string name)
    {
        var frames = new[] { 4.0, 7.3, 11.9 }.Select(t => Frame(name, t)).ToArray();
        Assert.Contains(frames, f => LitKeys(f) > 0);
        // One differing pair of neighbouring frames is enough; an effect only has to fail to hold
        // still across all three.
        Assert.False(frames[0].SequenceEqual(frames[1]) && frames[1].SequenceEqual(frames[2]), name + " drew the same frame at every time");
    }

    [Fact]
    public void ZonesGiveEachKindOfKeyItsColour()
    {
        var f = Frame("分区配色", 3);
        // Codes 4 and 22 sit in the same letter block; 58 is on the top row and 30 on the number
        // row.
        Assert.Equal(At(f, 4), At(f, 22));          // A and S: both letters
        Assert.NotEqual(At(f, 4), At(f, 58));       // F1 is another zone
        Assert.NotEqual(At(f, 4), At(f, 30));       // so is the number row
    }

    [Fact]
    public void EsportsLightsWasdAboveTheRest()
    {
        var f = Frame("电竞高亮", 3);
        var w = At(f, 26);
        var p = At(f, 19);
        Assert.True(w.R > w.B, "W should be red");
        Assert.True(p.B > p.R, "P should be the dim blue base");
    }

    [Fact]
    public void StaticWhiteHoldsStill()
    {
        // Eight seconds apart the bytes must match exactly, and each of the 75 keys must be lit.
        var a = Frame("纯白", 1);
        Assert.Equal(a, Frame("纯白", 9));
        Assert.Equal(Board.Length, LitKeys(a));
    }

    [Fact]
    public void EcgLightsItsRouteAndLeavesOtherKeysDark()
    {
        // Forty frames at 0.1 s steps cover 0 to 3.9 s.
        var frames = Enumerable.Range(0, 40).Select(i => Frame("心电扫描", i * 0.1)).ToArray();
        Assert.Contains(frames, f => At(f, 4) != (0, 0, 0));          // A lies on the route
        Assert.All(frames, f => Assert.True(At(f, 41) == (0, 0, 0))); // Esc is neither route nor heart
    }

    [Fact]
    public void FamilyRowShowsTheVariantLastPlayedOnTheBoard()
    {
        // Its own board Id and settings prefix keep the remembered variant separate from other
        // tests.
        var l = new Lights(new DeviceBattery.Board { Id = "effectsb-family", Title = "effectsb-family", P = "lights.effectsb-family.", DeviceTag = "", Keys = KeyMap.K99, Present = () => true, MakeLink = () => new CoreTests.KeepLink() });
        // Takes a variant other than the one already chosen, so the later assertion cannot pass on
        // the stored default alone.
        var pick = ReactiveEffect.Variants("波浪").Last(v => v.Name != l.ChosenVariant("波浪"));
        Assert.True(l.Play(l.Reactives.First(r => r.Name == pick.Name)));
        l.Stop();
        // Read after Stop, so the choice has to outlast playback.
        Assert.Equal(pick.Name, l.ChosenVariant("波浪"));
    }

    [Fact]
    public void DigitalClockLightsDigitKeys()
    {
        var f = Frame("数字时钟", 5);
        // Codes 30 to 39 form the number row; one lit key among them passes.
        Assert.Contains(Enumerable.Range(30, 10), code => At(f, code) != (0, 0, 0));
    }

    [Fact]
    public void DualLedBoardGetsTheLowerLayerInItsOwnColour()
    {
        // A board with two LEDs a key: the player hands the lower layer (cyan by default) to its link beside the frame.
        var (p, link) = CoreTests.NewPlayer();
        // Two offsets on the link make the player treat the board as having two LEDs per key.
        link.DualDy = (-0.25, 0.25);
        p.Play(Fx("上下流光"));
        CoreTests.Until(() => link.Count >= 3 && link.AltFrame != null);
        var alt = link.AltFrame!;
        p.Stop();
        // Only keys with a clearly lit blue byte are checked, and each must show more blue than
        // red.
        var lit = KeyMap.K99.Where(k => alt[k.Slot * 3 + 2] > 30).ToArray();
        Assert.NotEmpty(lit);
        Assert.All(lit, k => Assert.True(alt[k.Slot * 3 + 2] > alt[k.Slot * 3], k.Name));
    }

    [Fact]
    public void SavingACustomEffectLeavesAnUnreadableStoreFileAsItWas()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "customfx.json");
        var cache = typeof(CustomFxStore).GetField("defs", BindingFlags.NonPublic | BindingFlags.Static)!;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // A store file cut off mid-array, which cannot be parsed.
        File.WriteAllText(file, "{\"presets\": [");   // cut off part-way
        cache.SetValue(null, null);                      // read afresh, as at start
        CustomFxStore.Put(new CustomDef { Name = "新的" }, null);
        Assert.Contains("新的", CustomFxStore.Names);
        Assert.Equal("{\"presets\": [", File.ReadAllText(file));
        File.Delete(file);
        cache.SetValue(null, null);
        // Resetting the flag and the cache keeps later tests in the process from inheriting this
        // test's store state.
        typeof(CustomFxStore).GetField("unreadable", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
    }
}
