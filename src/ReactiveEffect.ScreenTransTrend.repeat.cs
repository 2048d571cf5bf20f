using System.Drawing;

namespace DeviceBattery;

// From ReactiveEffect.ScreenTransTrend.cs. OriginalHeartSlots: nothing calls it, and it reads KeySlot.Material, which stands nowhere.
// TransAmb: another form of its body, on KeyFit.Unit, TransFx.FromLay, SpecialHalo and GmmkPro, which stand nowhere;
// the closure class TransClip (ReactiveEffect.RunClosures.cs) renders it.
public sealed partial class ReactiveEffect
{
        private static HashSet<int> OriginalHeartSlots(KeySlot[] keys, KeySlot[] dots, TransFx.G g, double unit, string name)
        {
            var slots = new HashSet<int>(); if (dots.Length == 0) return slots;
            var minX = dots.Min(d => d.Cx); var maxX = dots.Max(d => d.Cx); var bottom = dots.Max(d => d.Cy); var lobeCx = (minX + maxX) / 2;
            var lobes = dots.Select(k => (k.Cx, k.Cy)).ToList();
            // When more than one dot sits on the bottom row, one extra point is added a unit lower
            // and centred, so the heart ends in a tip.
            if (lobes.Count(o => Math.Abs(o.Item2 - bottom) < unit) > 1) { bottom += unit; lobes.Add((lobeCx, bottom)); }
            var heart = keys.Where(k => k.Material.Type is not KeyMaterialType.Column and not KeyMaterialType.Stabiliser).ToArray();
            var ys = new List<double>(); var heights = new List<double>();
            // Y values closer than unit·KgFade collapse into a single row, for both the dots and
            // the keys.
            foreach (var y in lobes.Select(o => o.Item2).OrderBy(y => y))
                if (ys.Count == 0 || y - ys[^1] > unit * KgFade) ys.Add(y);
            foreach (var cy in heart.Select(k => k.Cy).OrderBy(k => k))
                if (heights.Count == 0 || cy - heights[^1] > unit * KgFade) heights.Add(cy);
            // The lowest key row is never used.
            if (heights.Count > 1) heights.RemoveAt(heights.Count - 1);
            // Vertical scale is key rows over dot rows, capped at 1. For example, 4 key rows and 7
            // dot rows give 3/6 = .5.
            var height = Math.Min(1, (double)Math.Max(1, heights.Count - 1) / Math.Max(1, ys.Count - 1));
            var ht = keys.Where(k => k.Material.Type is not KeyMaterialType.Column and not KeyMaterialType.Stabiliser).ToArray();
            var left = ht.Length == 0 ? g.x0 * unit : ht.Min(k => k.Cx);
            var right = ht.Length == 0 ? g.x1 * unit : ht.Max(k => k.Cx);
            var hcx = name == "丘比特之箭" ? left + (right - left) * .76 : g.cx * unit;
            // Clamping by half the scaled width keeps the whole heart inside the key area.
            var offset = (maxX - minX) * height / 2; var centreX = TransFx.Clamp(hcx, left + offset, right - offset);
            foreach (var lobe in lobes)
            {
                var sy = 0;
                var ds = double.PositiveInfinity;
                for (var i = 0; i < ys.Count; i++)
                {
                    var dy = Math.Abs(ys[i] - lobe.Item2);
                    if (dy < ds) { sy = i; ds = dy; }
                }
                // Maps the dot row proportionally onto the key rows, rounding halves up. For
                // example, row 3 of 7 onto 4 rows gives 1.5, which becomes 2.
                var hy = (int)Math.Round((double)sy * Math.Max(0, heights.Count - 1) / Math.Max(1, ys.Count - 1), MidpointRounding.AwayFromZero);
                int? b = null; var bd = double.PositiveInfinity;
                var px = centreX + (lobe.Item1 - (minX + maxX) / 2) * height;
                var py = heights.Count == 0 ? lobe.Item2 : heights[hy];
                // Nearest key wins. The 1e-5 margin keeps the first key found on ties.
                foreach (var k in heart) { var dx=(k.Cx-px)/unit; var dy2=(k.Cy-py)/unit; var d=dx*dx+dy2*dy2; if(d<bd-1e-5){bd=d;b=k.Slot;} }
                if (b is int slot) slots.Add(slot);
            }
            return slots;
        }
        private static ReactiveEffect TransAmb(string name, double period, Func<double, TransFx.K, TransFx.G, RGB> f, bool heart = false)
        {
            byte[] Render(double t, KeySlot[] keys)
            {
                KeyFit.Use(keys);
                var unit = KeyFit.Unit;
                var g = new TransFx.G();
                // Bounds are in key units. An empty layout gives 0..1, and W and H are floored at
                // 1 below.
                g.x0 = keys.Select(x => x.Cx / unit).DefaultIfEmpty(0).Min();
                g.x1 = keys.Select(x => x.Cx / unit).DefaultIfEmpty(1).Max();
                g.y0 = keys.Select(x => x.Cy / unit).DefaultIfEmpty(0).Min();
                g.y1 = keys.Select(x => x.Cy / unit).DefaultIfEmpty(1).Max();
                g.W = Math.Max(1, g.x1 - g.x0); g.H = Math.Max(1, g.y1 - g.y0);
                g.cx = (g.x0 + g.x1) / 2; g.cy = (g.y0 + g.y1) / 2;
                return Pack(keys, slot =>
                {
                    var k = new TransFx.K { Unit = unit };
                    TransFx.FromLay(k, slot);
                    // Time wraps at the period so the show loops.
                    var c = f(t % period, k, g);
                    // Heart shows add the halo to every key. The two named shows add it only on
                    // optical columns, with opposite side signs.
                    if (heart) return TransFx.Clamp01(c + SpecialHalo(slot, t, 0, keys, k));
                    if (name == "心之涟漪" && slot.LightOnly is GmmkPro.OpticalColumn side) return TransFx.Clamp01(c + SpecialHalo(slot, t, side.Left ? 1 : -1, keys, k));
                    if (name == "流星破晓" && slot.LightOnly is GmmkPro.OpticalColumn hotel) return TransFx.Clamp01(c + SpecialHalo(slot, t, hotel.Left ? -1 : 1, keys, k));
                    return TransFx.Clamp01(c);
                });
            }
            return new(name, (now, _, _, _, keys) => Render(now, keys)) { Ambient = true, RenderT = (t, _, keys, _) => Render(t, keys) };
        }
    // Another form of ScreenEffect, on a ScreenSampler hook and Surface* bounds that stand nowhere; ScreenRender
    // (moved here from ReactiveEffect.12.2.cs) samples ScreenMeter for it.
        private static ReactiveEffect ScreenEffect(string name, int mode) => new(name, (now, _, _, _, keys) =>
            Pack(keys, k => ScreenVivid(ScreenMonet(ScreenSampler?.Invoke(now, k) ?? RGB.Black, k.Cx / SurfaceW, (k.Cy - SurfaceTop) / Math.Max(1, SurfaceH)), 1.28)))
        { Ambient = true, Screen = true, RenderT = (t, _, keys, _) => Pack(keys, k => ScreenVivid(ScreenMonet(ScreenSampler?.Invoke(t, k) ?? RGB.Black, k.Cx / SurfaceW, (k.Cy - SurfaceTop) / Math.Max(1, SurfaceH)), 1.28)) };
}
