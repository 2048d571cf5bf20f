// CanvasCore.cs — the device canvas: every connected LED board plus the mouse
// as one movable, rotatable, resizable block on a shared canvas.
//
// Layouts belong to a connection set and are keyed by the set of device ids.
// A new set starts from the positions its devices had in earlier sets and
// is arranged automatically when its devices would overlap.

using System.Drawing;
using System.Text.Json.Serialization;

namespace DeviceBattery;

public static class CanvasCore
{
    /// <summary>One key unit in canvas units.</summary>
    public const double U = 20.0;
    public const double DefW = 1000, DefH = 600;
    /// <summary>Mouse footprint on the canvas.</summary>
    public const double MouseW = 60;
    public const double MouseH = 100;
    public const double MinS = 0.3, MaxS = 3.0;
    public const string MouseId = "mouse";
    public const double Gap = U, Margin = U * 2;

    // ---- geometry -------------------------------------------------------

    /// <summary>The board's key unit: the median key height.</summary>
    public static double Unit(KeySlot[] keys)
    {
        // Falls back to 30 for an empty board or a zero median height, so callers can always
        // divide by the result. With an even count this takes the upper middle: heights {10, 20,
        // 20, 40} give index 2, so 20.
        if (keys == null || keys.Length == 0) return 30;
        double[] hs = new double[keys.Length];
        for (int i = 0; i < keys.Length; i++) hs[i] = keys[i].Rect.Height;
        Array.Sort(hs);
        double u = hs[hs.Length / 2];
        return u > 0 ? u : 30;
    }

    /// <summary>Bounding box of the keys in label space:
    /// (minX, minY, maxX, maxY).</summary>
    public static (double minx, double miny, double maxx, double maxy) LBox(KeySlot[] keys)
    {
        // An empty board gets a 30 by 30 box. Together with Unit's fallback of 30 this makes its
        // natural footprint 20 by 20 canvas units.
        if (keys == null || keys.Length == 0) return (0, 0, 30, 30);
        double minx = double.MaxValue, miny = double.MaxValue;
        double maxx = double.MinValue, maxy = double.MinValue;
        foreach (KeySlot k in keys)
        {
            minx = Math.Min(minx, k.Rect.X);
            miny = Math.Min(miny, k.Rect.Y);
            maxx = Math.Max(maxx, k.Rect.Right);
            maxy = Math.Max(maxy, k.Rect.Bottom);
        }
        return (minx, miny, maxx, maxy);
    }

    /// <summary>Unscaled footprint in canvas units (the mouse is its
    /// fixed size directly).</summary>
    public static (double w, double h) Natural(CanvasDev d)
        => d.Mouse ? (MouseW, MouseH) : Natural(d.Keys);

    /// <summary>Natural footprint of a device's keys: label bounding
    /// box converted from key units to canvas units.</summary>
    public static (double w, double h) Natural(KeySlot[] keys)
    {
        double u = Unit(keys);
        var (minx, miny, maxx, maxy) = LBox(keys);
        // Example: keys spanning 450 label units with a unit of 30 are 15 keys wide, so 15 * U =
        // 300 canvas units.
        return ((maxx - minx) / u * U, (maxy - miny) / u * U);
    }

    /// <summary>Half-extent of a canvas item's scaled, rotated bounding box.</summary>
    public static (double hx, double hy) Half(CanvasItem it, (double w, double h) nat)
    {
        double a = it.R * Math.PI / 180.0;
        double cs = Math.Abs(Math.Cos(a)), sn = Math.Abs(Math.Sin(a));
        double w = nat.w * it.S, h = nat.h * it.S;
        // This is the axis-aligned box around the rotated rectangle. Example: 100 by 50 at S = 1
        // and R = 90 gives hx 25 and hy 50. At 45 degrees both halves are about 53.
        return ((w * cs + h * sn) / 2, (w * sn + h * cs) / 2);
    }

    /// <summary>Key center → canvas position for a device's item.</summary>
    public static (double x, double y) ToCanvas(CanvasItem it, KeySlot[] keys,
                                                double px, double py)
    {
        double u = Unit(keys);
        var (minx, miny, maxx, maxy) = LBox(keys);
        return ToCanvas(it, u, (minx + maxx) / 2, (miny + maxy) / 2, px, py);
    }

    static (double x, double y) ToCanvas(CanvasItem it, double u,
                                         double bmx, double bmy, double px, double py)
    {
        // Offsets from the board's label-box center become canvas units, including the item's
        // scale. They are then rotated about that center, which is stored in X and Y.
        double f = U * it.S / u;
        double ux = (px - bmx) * f, uy = (py - bmy) * f;
        double a = it.R * Math.PI / 180.0;
        double cs = Math.Cos(a), sn = Math.Sin(a);
        return (it.X + ux * cs - uy * sn, it.Y + ux * sn + uy * cs);
    }

    /// <summary>Rotation is upright modulo 360: 0, ±360, ±720… are all still
    /// the natural orientation (a stored 90 is a real quarter turn).</summary>
    public static bool Upright(double r)
    {
        // The double modulo keeps negative angles in [0, 360). The 1e-6 slack on both ends absorbs
        // rounding near 0 and 360.
        double m = ((r % 360) + 360) % 360;
        return m < 1e-6 || m > 360 - 1e-6;
    }

    /// <summary>Device id from a lights prefix: "lights.k99." → "k99",
    /// plain "lights." → "k99" (the one base board), "frgb." → "frgb".</summary>
    public static string DevId(string prefix)
    {
        // Empty, null and the plain "lights." prefix all map to the base board. So does any prefix
        // that is left empty after trimming.
        if (string.IsNullOrEmpty(prefix) || prefix == "lights.") return "k99";
        string s = prefix.StartsWith("lights.") ? prefix[7..] : prefix;
        s = s.TrimEnd('.');
        return s.Length > 0 ? s : "k99";
    }

    /// <summary>Connection-set key: sorted device ids joined by '+'.</summary>
    public static string SetKey(IEnumerable<string> ids)
        => string.Join("+", ids.Distinct().OrderBy(x => x, StringComparer.Ordinal));

    /// <summary>Negative slot id for a device's key: -(1 + dev*1024 +
    /// slot), so each device owns a 1024-slot block.</summary>
    public static int ForeignSlot(int devIndex, int slot)
        => -(1 + devIndex * 1024 + slot);

    // ---- projection into the view ----------------------------------------

    /// <summary>Projects every visible device of the layout into the key box:
    /// key centers on the canvas, the content fitted and centered in the box,
    /// per-slot centers for every board and the keys nearest the mouse.</summary>
    public static CanvasBuild Build(IList<CanvasDev> devs, CanvasLayout? lay, RectangleF keyBox)
    {
        var b = new CanvasBuild();
        // Index is the device's position in this ordinal id order, not in devs.
        List<string> order = devs.Select(d => d.Id).Distinct()
            .OrderBy(x => x, StringComparer.Ordinal).ToList();
        var centers = new Dictionary<string, (double x, double y)[]>();
        double x0 = double.MaxValue, y0 = double.MaxValue;
        double x1 = double.MinValue, y1 = double.MinValue;
        // The content bounds cover key centers and the mouse point, not the key rectangles.
        void Grow(double x, double y)
        {
            x0 = Math.Min(x0, x);
            y0 = Math.Min(y0, y);
            x1 = Math.Max(x1, x);
            y1 = Math.Max(y1, y);
        }
        (double x, double y)? mouse = null;
        foreach (CanvasDev d in devs)
        {
            CanvasItem? it = lay?.Find(d.Id);
            // Devices with no stored item, or a hidden one, add nothing to the bounds or to
            // Visible.
            if (it == null || it.Hidden) continue;
            if (d.Mouse)
            {
                mouse = (it.X, it.Y);
                Grow(it.X, it.Y);
                b.Visible++;
            }
            else if (d.Keys.Length != 0)
            {
                double u = Unit(d.Keys);
                var (minx, miny, maxx, maxy) = LBox(d.Keys);
                double bmx = (minx + maxx) / 2, bmy = (miny + maxy) / 2;
                var pts = new (double x, double y)[d.Keys.Length];
                for (int i = 0; i < pts.Length; i++)
                {
                    KeySlot ks = d.Keys[i];
                    pts[i] = ToCanvas(it, u, bmx, bmy,
                        ks.Rect.X + ks.Rect.Width / 2.0, ks.Rect.Y + ks.Rect.Height / 2.0);
                    Grow(pts[i].x, pts[i].y);
                }
                centers[d.Id] = pts;
                b.Visible++;
                b.VisibleBoards++;
            }
        }

        // With nothing visible, the 1 by 1 content keeps the scale finite and Content keeps its
        // default.
        double cw = 1, ch = 1, cx = 0, cy = 0;
        if (b.Visible > 0)
        {
            // A content box of a single point, such as the mouse alone, still has extent 1, so the
            // divisions below never divide by zero.
            cw = Math.Max(1, x1 - x0);
            ch = Math.Max(1, y1 - y0);
            cx = (x0 + x1) / 2;
            cy = (y0 + y1) / 2;
            b.Content = new RectangleF((float)x0, (float)y0, (float)(x1 - x0), (float)(y1 - y0));
        }
        // One uniform scale fits the content inside keyBox while keeping its aspect ratio. The
        // content is centered on the box middle.
        double scale = Math.Min(keyBox.Width / cw, keyBox.Height / ch);
        double ox = keyBox.X + keyBox.Width / 2.0, oy = keyBox.Y + keyBox.Height / 2.0;
        b.Scale = scale;

        var union = new List<KeySlot>();
        foreach (CanvasDev d in devs)
        {
            if (b.Find(d.Id) != null) continue;
            CanvasItem? it = lay?.Find(d.Id);
            var od = new CanvasBuild.Dev
            {
                Id = d.Id,
                Index = order.IndexOf(d.Id),
                Mouse = d.Mouse,
                Keys = d.Keys,
                Hidden = it == null || it.Hidden || !d.Mouse && d.Keys.Length == 0,
            };
            b.Devs.Add(od);
            // The mouse and any board that was not projected keep their keys as given. Such boards
            // get per-slot centers from their own rects.
            if (d.Mouse || !centers.TryGetValue(d.Id, out var pts))
            {
                if (!d.Mouse) BaseCenters(od);
                continue;
            }
            od.Canvas = pts;
            // When the only visible board is upright, its own key rects and centers are used
            // untouched instead of the projected ones. centers holds only devices with an item, so
            // it is not null here.
            bool pass = b.VisibleBoards == 1 && Upright(it!.R);
            od.Pass = pass;
            if (pass)
            {
                BaseCenters(od);
                continue;
            }
            double f = U * it!.S / Unit(d.Keys);
            double a = it.R * Math.PI / 180.0;
            // Key rects stay axis-aligned. Past 45 degrees from upright their width and height
            // swap.
            bool swap = Math.Abs(Math.Sin(a)) > Math.Abs(Math.Cos(a));
            var keys = new KeySlot[d.Keys.Length];
            int n = SlotLen(d.Keys);
            od.Ex = new double[n];
            od.Ey = new double[n];
            Array.Fill(od.Ex, double.NaN);
            Array.Fill(od.Ey, double.NaN);
            for (int i = 0; i < keys.Length; i++)
            {
                KeySlot ks = d.Keys[i];
                double w = ks.Rect.Width * f * scale, h = ks.Rect.Height * f * scale;
                if (swap) (w, h) = (h, w);
                double ex = ox + (pts[i].x - cx) * scale, ey = oy + (pts[i].y - cy) * scale;
                keys[i] = ks with { Rect = new RectangleF((float)(ex - w / 2), (float)(ey - h / 2), (float)w, (float)h) };
                // The first key for a slot wins. Slots outside 0..n-1 are ignored, and NaN marks a
                // slot with no key.
                if (ks.Slot >= 0 && ks.Slot < n && double.IsNaN(od.Ex[ks.Slot]))
                {
                    od.Ex[ks.Slot] = ex;
                    od.Ey[ks.Slot] = ey;
                }
            }
            od.Keys = keys;
            union.AddRange(keys);
        }
        b.Union = union.ToArray();

        if (mouse.HasValue)
        {
            double mx = ox + (mouse.Value.x - cx) * scale, my = oy + (mouse.Value.y - cy) * scale;
            b.MouseE = (mx, my);
            var near = new List<(string id, int slot, double dist)>();
            foreach (CanvasBuild.Dev od in b.Devs)
            {
                if (od.Mouse || od.Hidden || !centers.TryGetValue(od.Id, out var pts)) continue;
                for (int i = 0; i < pts.Length; i++)
                {
                    KeySlot ks = od.Keys[i];
                    // Zero-size keys are never offered as mouse taps.
                    if (ks.Rect.Width <= 0 || ks.Rect.Height <= 0) continue;
                    double ex = ox + (pts[i].x - cx) * scale, ey = oy + (pts[i].y - cy) * scale;
                    near.Add((od.Id, ks.Slot, Math.Sqrt((ex - mx) * (ex - mx) + (ey - my) * (ey - my))));
                }
            }
            // Only the four nearest keys are kept, weighted 1 / (distance + 1). A key 0 px away
            // weighs 1, one 9 px away weighs 0.1.
            b.MouseTaps = near.OrderBy(x => x.dist).Take(4)
                .Select(x => (x.id, x.slot, 1.0 / (x.dist + 1))).ToArray();
            // Callers get null, not an empty array, when no key is near.
            if (b.MouseTaps.Length == 0) b.MouseTaps = null;
        }
        return b;
    }

    /// <summary>Length of a per-slot array covering every slot of the keys.</summary>
    static int SlotLen(KeySlot[] keys)
    {
        int n = 0;
        foreach (KeySlot k in keys)
            if (k.Slot + 1 > n) n = k.Slot + 1;
        // The length is capped at 65536, and a board with no keys gets 0. Keys at or beyond the
        // cap get no center.
        return Math.Min(n, 65536);
    }

    /// <summary>Per-slot centers straight from the board's own key rects.</summary>
    static void BaseCenters(CanvasBuild.Dev od)
    {
        int n = SlotLen(od.Keys);
        od.Ex = new double[n];
        od.Ey = new double[n];
        Array.Fill(od.Ex, double.NaN);
        Array.Fill(od.Ey, double.NaN);
        foreach (KeySlot k in od.Keys)
        {
            if (k.Slot >= 0 && k.Slot < n && double.IsNaN(od.Ex[k.Slot]))
            {
                od.Ex[k.Slot] = k.Rect.X + k.Rect.Width / 2.0;
                od.Ey[k.Slot] = k.Rect.Y + k.Rect.Height / 2.0;
            }
        }
    }

    // ---- layouts -----------------------------------------------------------

    /// <summary>Boards left to right by id, the mouse last, in one row
    /// centered on the canvas at a common scale that fits.</summary>
    public static void AutoArrange(CanvasLayout lay, IList<CanvasDev> devs)
    {
        // Boards come first in ordinal id order, and the mouse goes last.
        List<CanvasDev> order = devs.OrderBy(d => d.Mouse ? 1 : 0)
            .ThenBy(d => d.Id, StringComparer.Ordinal).ToList();
        List<(double w, double h)> nat = order.Select(d => Natural(d)).ToList();
        if (order.Count == 0) return;
        double totalW = nat.Sum(n => n.w) + Gap * (order.Count - 1);
        double maxH = nat.Max(n => n.h);
        // The fit never enlarges past 1, and the clamp to [MinS, MaxS] wins over the fit. Example:
        // 1000 wide minus two margins leaves 920, so a row 1840 wide gets s = 0.5.
        double s = Math.Min(1, Math.Min((lay.W - 2 * Margin) / Math.Max(1, totalW),
                                        (lay.H - 2 * Margin) / Math.Max(1, maxH)));
        s = Math.Clamp(s, MinS, MaxS);
        // The gaps scale with the devices, so the row is totalW * s wide and centered on W / 2.
        double x = lay.W / 2 - totalW * s / 2;
        for (int i = 0; i < order.Count; i++)
        {
            CanvasItem? it = lay.Find(order[i].Id);
            if (it == null)
            {
                it = new CanvasItem { Id = order[i].Id };
                lay.Items.Add(it);
            }
            it.S = s;
            // Every device is re-laid out: existing items lose their rotation and position, but
            // keep Hidden.
            it.R = 0;
            it.X = x + nat[i].w * s / 2;
            it.Y = lay.H / 2;
            x += (nat[i].w + Gap) * s;
        }
    }

    /// <summary>The layout for the connection set: the stored one (pruned and
    /// completed), or a new one seeded from the devices' positions in the last
    /// and then the most recent other sets.</summary>
    public static CanvasLayout ForSet(CanvasStore st, IList<CanvasDev> devs, out bool created)
    {
        string key = SetKey(devs.Select(d => d.Id));
        created = false;
        if (st.Sets.TryGetValue(key, out CanvasLayout? lay))
        {
            // Items of disconnected devices are dropped. created reports that new devices were
            // placed, so the caller knows the layout changed.
            lay.Items.RemoveAll(i => !devs.Any(d => d.Id == i.Id));
            List<CanvasDev> missing = devs.Where(d => lay.Find(d.Id) == null).ToList();
            if (missing.Count > 0)
            {
                PlaceRest(lay, devs, missing);
                created = true;
            }
            return lay;
        }
        created = true;
        lay = new CanvasLayout();
        var sources = new List<CanvasLayout>();
        // The last used set is searched first, then the other sets in reverse enumeration order.
        // The first match wins.
        if (st.Last != null && st.Sets.TryGetValue(st.Last, out CanvasLayout? last)) sources.Add(last);
        sources.AddRange(st.Sets.Where(kv => kv.Key != st.Last).Select(kv => kv.Value).Reverse());
        var rest = new List<CanvasDev>();
        foreach (CanvasDev d in devs)
        {
            CanvasItem? found = null;
            foreach (CanvasLayout src in sources)
                if ((found = src.Find(d.Id)) != null) break;
            // The copy lets edits here leave the source set's item unchanged.
            if (found != null) lay.Items.Add(found.Clone());
            else rest.Add(d);
        }
        if (lay.Items.Count == 0) AutoArrange(lay, devs);
        else if (rest.Count > 0) PlaceRest(lay, devs, rest);
        // Positions taken from different sets can collide, and any overlap rearranges the whole
        // set.
        if (Overlaps(lay, devs)) AutoArrange(lay, devs);
        st.Sets[key] = lay;
        return lay;
    }

    /// <summary>Appends the unplaced devices to the right of the placed ones;
    /// rearranges everything if they leave the canvas or overlap.</summary>
    static void PlaceRest(CanvasLayout lay, IList<CanvasDev> all, List<CanvasDev> rest)
    {
        Dictionary<string, (double w, double h)> nat = all.ToDictionary(d => d.Id, d => Natural(d));
        double right = double.MinValue;
        foreach (CanvasItem it in lay.Items)
            if (nat.TryGetValue(it.Id, out var n))
                right = Math.Max(right, it.X + Half(it, n).hx);
        // Items without a connected device are skipped. With nothing placed, the first new device
        // starts one Gap from x = Gap.
        if (right == double.MinValue) right = Gap;
        foreach (CanvasDev d in rest)
        {
            var n = nat[d.Id];
            var it = new CanvasItem { Id = d.Id, S = 1, Y = lay.H / 2 };
            // New devices go edge to edge, one Gap apart, at scale 1 and unrotated, vertically
            // centered.
            it.X = right + Gap + n.w / 2;
            right = it.X + n.w / 2;
            lay.Items.Add(it);
        }
        if (!InBounds(lay, all) || Overlaps(lay, all)) AutoArrange(lay, all);
    }

    public static bool Overlaps(CanvasLayout lay, IList<CanvasDev> devs)
    {
        var boxes = Boxes(lay, devs);
        for (int i = 0; i < boxes.Count; i++)
            for (int j = i + 1; j < boxes.Count; j++)
                if (boxes[i].x0 < boxes[j].x1 - 1e-6 && boxes[j].x0 < boxes[i].x1 - 1e-6
                    && boxes[i].y0 < boxes[j].y1 - 1e-6 && boxes[j].y0 < boxes[i].y1 - 1e-6)
                    return true;
        return false;
    }

    public static bool InBounds(CanvasLayout lay, IList<CanvasDev> devs)
        => Boxes(lay, devs).All(b => b.x0 >= -1e-6 && b.y0 >= -1e-6
                                     && b.x1 <= lay.W + 1e-6 && b.y1 <= lay.H + 1e-6);

    /// <summary>Bounding boxes of the visible items: (x0, y0, x1, y1).</summary>
    public static List<(double x0, double y0, double x1, double y1)> Boxes(CanvasLayout lay, IList<CanvasDev> devs)
    {
        var boxes = new List<(double x0, double y0, double x1, double y1)>();
        foreach (CanvasDev d in devs)
        {
            CanvasItem? it = lay.Find(d.Id);
            if (it == null || it.Hidden) continue;
            var (hx, hy) = Half(it, Natural(d));
            boxes.Add((it.X - hx, it.Y - hy, it.X + hx, it.Y + hy));
        }
        return boxes;
    }

    // ---- snapping ----------------------------------------------------------

    /// <summary>Snaps a move of item <paramref name="id"/> to the canvas center
    /// and the edges and centers of the other visible items. Returns the
    /// snapped position and the guide lines hit, if any.</summary>
    public static (double x, double y, double? gx, double? gy) SnapMove(CanvasLayout lay,
        IList<CanvasDev> devs, string id, double x, double y, double tol)
    {
        CanvasItem? it = lay.Find(id);
        CanvasDev? dev = devs.FirstOrDefault(d => d.Id == id);
        if (it == null || dev == null) return (x, y, null, null);
        var (hx, hy) = Half(it, Natural(dev));
        // The canvas center is always a snap target, even with no other items.
        var xs = new List<double> { lay.W / 2 };
        var ys = new List<double> { lay.H / 2 };
        foreach (CanvasDev d in devs)
        {
            if (d.Id == id) continue;
            CanvasItem? o = lay.Find(d.Id);
            if (o == null || o.Hidden) continue;
            var (ohx, ohy) = Half(o, Natural(d));
            xs.Add(o.X - ohx);
            xs.Add(o.X);
            xs.Add(o.X + ohx);
            ys.Add(o.Y - ohy);
            ys.Add(o.Y);
            ys.Add(o.Y + ohy);
        }
        // The moving item's center and both edges are tried. Each axis snaps on its own.
        var (dx, gx) = Snap1(new[] { x, x - hx, x + hx }, xs, tol);
        var (dy, gy) = Snap1(new[] { y, y - hy, y + hy }, ys, tol);
        return (x + dx, y + dy, gx, gy);
    }

    /// <summary>The shift bringing the closest edge onto the closest target
    /// within the tolerance, and that target; (0, null) when none is near.</summary>
    public static (double delta, double? target) Snap1(IList<double> edges, IList<double> targets, double tol)
    {
        // Starting just above tol lets a distance exactly equal to tol still snap. Strict < keeps
        // the first pair among equal distances.
        double best = tol + 1e-9;
        double delta = 0;
        double? target = null;
        foreach (double e in edges)
            foreach (double t in targets)
            {
                double dist = Math.Abs(t - e);
                if (dist < best)
                {
                    best = dist;
                    delta = t - e;
                    target = t;
                }
            }
        return (delta, target);
    }

    /// <summary>Rotation normalised to [0, 360), in 15° steps unless free.</summary>
    public static double SnapAngle(double deg, bool free)
    {
        // Math.Round rounds halves to even: 22.5 snaps to 30, and 7.5 snaps to 0.
        double a = free ? deg : Math.Round(deg / 15) * 15;
        a = ((a % 360) + 360) % 360;
        // A value that rounds up to 360 collapses to 0, so the result stays in [0, 360).
        return a >= 359.999999999 ? 0 : a;
    }
}
