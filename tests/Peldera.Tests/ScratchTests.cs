using DeviceBattery;
using Xunit;
using Xunit.Abstractions;
namespace Peldera.Tests;
public class ScratchTests
{
    readonly ITestOutputHelper o; public ScratchTests(ITestOutputHelper o) => this.o = o;
    [Fact]
    public void AllEffectsDraw()
    {
        var ks = Board.All.First(b => b.Keys.Length > 80).Keys;
        var dark = new List<string>(); var still = new List<string>(); int n = 0;
        foreach (var e in ReactiveEffect.All)
        {
            n++;
            try {
                var frames = new[] { 3.0, 5.5, 9.1 }.Select(t => {
                    var ps = new List<Press> { new Press { X = ks[40].Cx, Y = ks[40].Cy, T = t - 0.3 } };
                    return e.RenderT != null ? e.RenderT(t, 1, ks, default) : e.Render(t, ps, new HashSet<int>(), 1, ks); }).ToArray();
                if (frames.All(f => f == null || f.All(b => b == 0))) dark.Add(e.Name);
                else if (frames[0].SequenceEqual(frames[1]) && frames[1].SequenceEqual(frames[2])) still.Add(e.Name);
            } catch (Exception ex) { dark.Add("EXC " + e.Name + " " + ex.GetType().Name); }
        }
        o.WriteLine($"{n} effects; dark {dark.Count}; still {still.Count}");
        o.WriteLine("DARK: " + string.Join(" | ", dark.Take(80)));
        o.WriteLine("STILL: " + string.Join(" | ", still.Take(120)));
    }
}
