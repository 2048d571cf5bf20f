namespace DeviceBattery;

using System.Drawing.Imaging;
using System.Runtime.InteropServices;

/// <summary>A GIF as a lighting effect: the picture is stretched over
/// the keyboard, and each frame becomes a keyframe whose delay is the
/// one recorded in the file.</summary>
sealed class GifEffect
{
    public System.Drawing.Bitmap Thumb;
    public byte[] ThumbColors;

    static readonly Dictionary<string, string> Words = new()
    {
        ["rainbow"] = "彩虹", ["aurora"] = "极光", ["cyberpunk"] = "赛博朋克",
        ["fire"] = "火焰", ["neon"] = "霓虹", ["pulse"] = "脉冲",
        ["spectrum"] = "光谱", ["cycle"] = "循环", ["wave"] = "波浪",
        ["horizontal"] = "横向", ["vertical"] = "纵向", ["ocean"] = "海洋",
        ["lava"] = "熔岩", ["marquee"] = "跑马灯", ["gradient"] = "渐变",
        ["purple"] = "紫", ["cyan"] = "青", ["sunset"] = "日落",
        ["center"] = "中心", ["radial"] = "放射", ["rings"] = "圆环",
        ["pinwheel"] = "风车", ["nebula"] = "星云", ["water"] = "水面",
        ["caustics"] = "光斑", ["stripes"] = "条纹", ["4color"] = "四色",
        ["candy"] = "糖果", ["tropical"] = "热带",
        ["screenshot"] = "原版", ["spin"] = "旋转", ["swirl"] = "漩涡",
    };
    static readonly Dictionary<string, string> Fixed = new()
    {
        ["wave-horizontal"] = "横向波浪", ["wave-vertical"] = "纵向波浪",
        ["gradient-purple-cyan"] = "紫青渐变", ["gradient-sunset"] = "日落渐变",
        ["stripes-4color"] = "四色条纹", ["water-caustics"] = "水面光斑",
        ["center-wave"] = "中心波浪", ["radial-rings"] = "放射圆环",
        ["spectrum-cycle"] = "光谱循环", ["rainbow-wave"] = "彩虹波浪",
        ["qiuqiao-typing-heart"] = "打字爱心", ["qiuqiao-ripple-heart"] = "涟漪爱心",
        ["qiuqiao-thunder"] = "霹雳无敌", ["mhub-jntm"] = "鸡你太美",
    };

    /// <summary>Menu caption; the spin/swirl prefix and numeric suffixes are handled separately.</summary>
    public static string DisplayName(string file)
    {
        var parts = file.ToLowerInvariant().Split('-').ToList();
        string? prefix = null;
        if (parts.Count > 0 && (parts[0] is "spin" or "swirl"))
        {
            prefix = Words[parts[0]];
            parts.RemoveAt(0);
        }
        // Purely numeric parts are dropped, and trailing digits are trimmed except on known words
        // such as "4color". For example, "spin-rainbow-wave2" becomes prefix 旋转, key
        // "rainbow-wave", and then "旋转 · 彩虹波浪".
        parts = parts.Where(p => !int.TryParse(p, out _))
                     .Select(p => Words.ContainsKey(p) ? p : p.TrimEnd('0','1','2','3','4','5','6','7','8','9'))
                     .ToList();
        var key = string.Join("-", parts);
        // A Fixed phrase takes priority over a word-by-word join. If any part is unknown, the
        // whole file name is shown.
        var body = Fixed.TryGetValue(key, out var f) ? f
                 : parts.All(Words.ContainsKey) ? string.Concat(parts.Select(p => Words[p]))
                 : file;  // unparsed stems shown raw only as last resort
        return prefix is null ? body : prefix + " · " + body;
    }

    public string Name { get; }
    public string Path { get; }
    public int FrameCount { get; }
    public double[] Delays { get; }
    public bool Builtin { get; set; }
    public string Title => DisplayName(Name);
    public bool IsStatic => FrameCount == 1;

    GifEffect(string path, int n, double[] delays)
    {
        Path = path; Name = System.IO.Path.GetFileNameWithoutExtension(path);
        FrameCount = n; Delays = delays;
    }

    // Decoding a GIF to count its frames and read their delays is slow.
    // Results are cached by path and checked against length and write
    // time, so an edited file still reloads.
    static readonly Dictionary<string, (long, DateTime, int, double[])> loaded = new();

    public static GifEffect? Load(string path)
    {
        try
        {
            var f = new FileInfo(path);
            // A cache hit needs both the same length and the same UTC write time. Otherwise the
            // file is decoded again.
            lock (loaded)
                if (loaded.TryGetValue(path, out var c) && c.Item1 == f.Length && c.Item2 == f.LastWriteTimeUtc)
                    return new GifEffect(path, c.Item3, c.Item4);
            var g = LoadFile(path);
            lock (loaded) loaded[path] = (f.Length, f.LastWriteTimeUtc, g.FrameCount, g.Delays);
            return g;
        }
        catch { return null; }
    }

    static GifEffect LoadFile(string path)
    {
        using var img = System.Drawing.Image.FromFile(path);
        var n = img.FrameDimensionsList.Contains(FrameDimension.Time.Guid)
            ? img.GetFrameCount(FrameDimension.Time) : 1;
        // Frames default to 0.05 s. Frames beyond the end of the delay property keep that default.
        var delays = Enumerable.Repeat(0.05, n).ToArray();
        var pi = img.PropertyIdList.Contains(0x5100) ? img.GetPropertyItem(0x5100) : null;
        if (pi?.Value is not null)
            for (var i = 0; i < n && (i + 1) * 4 <= pi.Value!.Length; i++)
            {
                // Centiseconds; delays under 20 ms fall back to 50 ms.
                var d = BitConverter.ToInt32(pi.Value!, i * 4) / 100.0;
                delays[i] = d < 0.02 ? 0.05 : d;
            }
        // The reported frame count is at least 1.
        return new GifEffect(path, Math.Max(1, n), delays);
    }

    // Key regions for the "qiuqiao-" pictures on their 164x60 canvas:
    // rows are "y:slot,x0,x1 ...", separated by '|'.
    const string QqTable =
        "18:53,6,11 30,13,19 31,21,27 32,29,35 33,37,43 34,45,51 35,53,59 36,61,66 37,69,74" +
        " 38,76,82 39,85,90 45,92,98 46,100,106 42,108,120|26:43,6,14 20,17,22 26,25,30" +
        " 8,32,38 21,40,46 23,48,54 28,56,61 24,64,69 12,72,77 18,79,85 19,87,93 47,95,101" +
        " 48,103,109 49,111,120|34:57,6,16 4,19,24 22,27,32 7,34,40 9,42,48 10,50,56 11,58,63" +
        " 13,66,71 14,74,79 15,82,87 51,90,95 52,98,103 40,105,120|42:225,6,20 29,22,28" +
        " 27,30,35 6,38,43 25,46,51 5,54,59 17,61,67 16,69,75 54,77,83 55,85,91 56,93,98" +
        " 229,100,113 82,116,123|50:224,6,12 227,15,22 226,24,31 44,34,82 230,85,90" +
        " 228,100,106 80,109,114 81,116,122 79,124,130";

    /// <summary>
    /// Each entry is keyed by slot. X is the second number and Half is the third; the row's y is
    /// shared by all entries on that row.
    /// </summary>
    static readonly Dictionary<int, (double X, double Half, double Y)> QqKeys = (
        from row in QqTable.Split('|')
        let y = double.Parse(row.Split(':')[0], System.Globalization.CultureInfo.InvariantCulture)
        from key in row.Split(':')[1].Split(' ')
        let v = key.Split(',').Select(int.Parse).ToArray()
        select (Slot: v[0], X: (double)v[1], Y: y, Half: (double)v[2]))
        .ToDictionary(x => x.Slot, x => (x.X, x.Half, x.Y));

    static Dictionary<int, (int X0, int X1, int Y0, int Y1)> QqRegions(
        KeySlot[] keys, int W, int H)
    {
        // Project the 164x60 table into this run's canvas. Keys missing
        // from the table are placed through two anchor keys of the K99
        // layout: key 53 sits at (8.5, 18), key 46 is 94.5 units to its
        // right, and key 224 is on the row at y 50.
        const double Cw = 164, Ch = 60;
        var sx = W / Cw; var sy = H / Ch;
        var anchorP = KeyMap.K99.First(k => k.Code == 53);
        var anchorQ = KeyMap.K99.First(k => k.Code == 46);
        // The scales map K99 units onto the table's units. Key 53's box spans 6..11 (centre 8.5)
        // and key 46's box spans 100..106 (centre 103), which is 94.5 apart.
        var ax = 94.5 / (anchorQ.Cx - anchorP.Cx);
        var bx = 8.5 - ax * anchorP.Cx;
        var menu = KeyMap.K99.First(k => k.Code == 224);
        var ay = (50.0 - 18.0) / (menu.Cy - anchorP.Cy);
        var by = 18.0 - ay * anchorP.Cy;
        var fit = KeyFit.For(keys);
        var r = new Dictionary<int, (int, int, int, int)>();
        foreach (var k in keys)
        {
            if (k.Code != 0 && QqKeys.TryGetValue(k.Code, out var a))
            {
                // Table boxes are inclusive. For W=164 (sx=1), key 53 becomes x 6..11 and y
                // 15..20.
                r[k.Slot] = ((int)((a.X) * sx),
                             (int)((a.Half + 1) * sx) - 1,
                             (int)((a.Y - 2.5) * sy),
                             (int)((a.Y + 3.5) * sy) - 1);
                continue;
            }
            // Tall keys are sampled near their bottom rather than their middle.
            var cy = k.Rect.Height > k.Rect.Width * 1.5
                ? k.Rect.Bottom - k.Rect.Width / 2.0
                : k.Cy;
            // Keys are first passed through the fit for this key set, then through the
            // K99-to-table mapping.
            var kx = (k.Cx * fit.Ax + fit.Bx) * ax + bx;
            var ky = (cy * fit.Ay + fit.By) * ay + by;
            // Keys that land on or outside the table edge get no region, so they stay black.
            if (kx <= 0 || kx >= Cw || ky <= 0 || ky >= Ch) continue;
            // The fallback box is 6 table units wide and 5 tall, centred on the key.
            r[k.Slot] = ((int)((kx - 3) * sx), (int)((kx + 3) * sx), (int)((ky - 2.5) * sy), (int)((ky + 2.5) * sy));
        }
        return r;
    }

    public List<byte[]> Sample(Transform t, KeySlot[] keys, bool onlyFirst = false)
    {
        var samples = new List<byte[]>();
        var W = (int)KeyMap.Canvas.Width; var H = (int)KeyMap.Canvas.Height;
        try
        {
            using var img = System.Drawing.Image.FromFile(Path);
            using var bmp = new System.Drawing.Bitmap(W, H, PixelFormat.Format32bppArgb);
            using var g = System.Drawing.Graphics.FromImage(bmp);
            var buf = new byte[W * H * 4];
            var regions = Name.StartsWith("qiuqiao-") ? QqRegions(keys, W, H) : null;
            bool[]? solid = null;
            var n = Math.Min(25, FrameCount);
            // With onlyFirst, up to 25 frames are spread evenly from first to last, both ends
            // included. For 100 frames this gives i*99/24 = 0, 4, 8, … 99. A single-frame picture
            // gives 0 only.
            foreach (var i in onlyFirst ? Enumerable.Range(0, n).Select(i => i * (FrameCount - 1) / Math.Max(1, n - 1))
                                        : Enumerable.Range(0, FrameCount))
            {
                if (FrameCount > 1) img.SelectActiveFrame(FrameDimension.Time, i);
                // Clearing to black first makes transparent pixels read as black, not as the
                // previous frame.
                g.Clear(System.Drawing.Color.Black);
                g.DrawImage(img, 0, 0, W, H);
                // Draw the frame at the keyboard's canvas size and sample it
                // at each key's own position.
                var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, W, H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(data.Scan0, buf, 0, buf.Length);
                bmp.UnlockBits(data);
                // There are 128 slots of 3 bytes each. Keys with a higher slot are left out.
                var colors = new byte[128 * 3];
                if (regions is not null)
                {
                    // The mask of bright pixels is taken once, from the first
                    // frame sampled; each key averages the other pixels of its box.
                    if (solid is null)
                    {
                        // Format32bppArgb is stored as B, G, R, A in memory. A pixel is masked
                        // when B+G+R exceeds 75, and this mask is kept for every later frame.
                        solid = new bool[W * H];
                        for (var p = 0; p < W * H; p++)
                            solid[p] = buf[p * 4] + buf[p * 4 + 1] + buf[p * 4 + 2] > 75;
                    }
                    foreach (var k in keys)
                    {
                        if (!regions.TryGetValue(k.Slot, out var r)) continue;
                        int rr = 0, gg = 0, bb = 0, count = 0;
                        for (var y = Math.Max(0, r.Y0); y <= Math.Min(H - 1, Math.Max(r.Y0, r.Y1)); y++)
                        for (var x = Math.Max(0, r.X0); x <= Math.Min(W - 1, Math.Max(r.X0, r.X1)); x++)
                        {
                            // Flipping moves where the frame is read, not the box. The mask is
                            // indexed at the same flipped position.
                            var px = t.FlipH ? W - 1 - x : x;
                            var py = t.FlipV ? H - 1 - y : y;
                            var o = py * W + px;
                            if (solid[o]) continue;
                            bb += buf[o * 4];
                            gg += buf[o * 4 + 1];
                            rr += buf[o * 4 + 2];
                            count++;
                        }
                        if (count > 0 && k.Slot * 3 + 2 < colors.Length)
                        {
                            colors[k.Slot * 3] = (byte)(rr / count);
                            colors[k.Slot * 3 + 1] = (byte)(gg / count);
                            colors[k.Slot * 3 + 2] = (byte)(bb / count);
                        }
                    }
                    NearBlack.Clean(colors);
                    samples.Add(colors);
                    continue;
                }
                foreach (var k in keys)
                {
                    var x = k.Cx; var y = k.Cy;
                    var px = (int)x; var py = (int)y;
                    if (t.FlipH) px = W - 1 - px;
                    if (t.FlipV) py = H - 1 - py;
                    int rr = 0, gg = 0, bb = 0, count = 0;
                    // The 7x7 block is clipped to the canvas, so a key near the edge averages
                    // fewer pixels.
                    for (var dy = -3; dy <= 3; dy++)
                    for (var dx = -3; dx <= 3; dx++)
                    {
                        var x2 = px + dx; var y2 = py + dy;
                        if (x2 < 0 || y2 < 0 || x2 >= W || y2 >= H) continue;
                        var o = (y2 * W + x2) * 4;
                        bb += buf[o]; gg += buf[o + 1]; rr += buf[o + 2]; count++;
                    }
                    if (count == 0 || k.Slot * 3 + 2 >= colors.Length) continue;
                    colors[k.Slot * 3] = (byte)(rr / count);
                    colors[k.Slot * 3 + 1] = (byte)(gg / count);
                    colors[k.Slot * 3 + 2] = (byte)(bb / count);
                }
                NearBlack.Clean(colors);
                samples.Add(colors);
            }
        }
        catch { /* an unreadable file yields no frames */ }
        // With onlyFirst, only the sampled frame with the highest summed key luminance is kept
        // (weights 0.2126, 0.7152, 0.0722). On a tie the earlier frame wins because the sort is
        // stable. An unreadable file yields an empty list.
        if (onlyFirst) return samples.OrderByDescending(f =>
            keys.Sum(k => k.Slot >= 0 && k.Slot*3+2 < f.Length ? f[k.Slot*3]*0.2126 + f[k.Slot*3+1]*0.7152 + f[k.Slot*3+2]*0.0722 : 0))
            .Take(1).ToList();
        // Reversing happens after the onlyFirst selection, so it only changes the order of full
        // playback.
        if (t.Reverse) samples.Reverse();
        return samples;
    }
}
