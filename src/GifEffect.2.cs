/*
 * Reads a GIF's frame count and per-frame delays, and turns each frame into one RGB buffer of
 * per-key colours for the current keyboard layout. Load first checks a static cache shared by all
 * instances, under a lock; only when the file's size or write time differs does it call LoadFile
 * to decode the image. Sample draws every frame onto a canvas-sized bitmap. For names starting
 * with "qiuqiao-" it averages the pixels in key rectangles from QqRegions; for other names it
 * averages a small box around each key centre. It then applies the flips, NearBlack.Clean and
 * optional frame reversal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace DeviceBattery;

/// GIF 灯效：1 帧静止色、≥2 帧逐帧读延时
internal sealed class GifEffect
{
    public Bitmap Thumb;
    public byte[] ThumbColors;
    public string Name { get; }
    public string Path { get; }
    public bool Builtin { get; set; }
    public string Title => DisplayName(Name);
    /// <summary>
    /// Keys are single dash-separated tokens. DisplayName uses these translations only when every
    /// remaining token is listed here.
    /// </summary>
    static readonly Dictionary<string, string> Words = new()
    {
        ["rainbow"]="彩虹",["aurora"]="极光",["cyberpunk"]="赛博朋克",["fire"]="火焰",["neon"]="霓虹",["pulse"]="脉冲",
        ["spectrum"]="光谱",["cycle"]="循环",["wave"]="波浪",["horizontal"]="横向",["vertical"]="纵向",["ocean"]="海洋",
        ["lava"]="熔岩",["marquee"]="跑马灯",["gradient"]="渐变",["purple"]="紫",["cyan"]="青",["sunset"]="日落",
        ["center"]="中心",["radial"]="放射",["rings"]="圆环",["pinwheel"]="风车",["nebula"]="星云",["water"]="水面",
        ["caustics"]="光斑",["stripes"]="条纹",["4color"]="四色",["candy"]="糖果",["tropical"]="热带",
        ["screenshot"]="原版",["spin"]="旋转",["swirl"]="漩涡"
    };
    /// <summary>
    /// Whole-name titles, checked before Words. The key is the token string after the spin/swirl
    /// prefix is removed, number tokens are dropped and trailing digits are trimmed.
    /// </summary>
    static readonly Dictionary<string, string> Fixed = new()
    {
        ["wave-horizontal"]="横向波浪",["wave-vertical"]="纵向波浪",["gradient-purple-cyan"]="紫青渐变",
        ["gradient-sunset"]="日落渐变",["stripes-4color"]="四色条纹",["water-caustics"]="水面光斑",
        ["center-wave"]="中心波浪",["radial-rings"]="放射圆环",["spectrum-cycle"]="光谱循环",["rainbow-wave"]="彩虹波浪",
        ["qiuqiao-typing-heart"]="打字爱心",["qiuqiao-ripple-heart"]="涟漪爱心",["qiuqiao-thunder"]="霹雳无敌",
        ["mhub-jntm"]="鸡你太美",
    };

    /// <summary>
    /// Example: "spin-wave-horizontal-2" splits to [spin, wave, horizontal, 2], takes the prefix 旋转
    /// and drops "2", leaving key "wave-horizontal". That key is found in Fixed, so the result is
    /// "旋转 · 横向波浪". If any token is unknown, the untouched file name is used, with the prefix still
    /// added.
    /// </summary>
    public static string DisplayName(string file)
    {
        var parts = file.ToLowerInvariant().Split('-').ToList();
        string prefix = null;
        if (parts.Count > 0 && (parts[0] == "spin" || parts[0] == "swirl"))
        {
            prefix = Words[parts[0]];
            parts.RemoveAt(0);
        }
        // Tokens that are whole integers are removed. Unknown tokens lose their trailing digits,
        // so "neon3" becomes "neon", while a listed token such as "4color" is kept as is.
        parts = parts.Where(p => !int.TryParse(p, out _)).Select(p => Words.ContainsKey(p) ? p : p.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9')).ToList();
        var key = string.Join('-', parts);
        var title = Fixed.TryGetValue(key, out var f) ? f
            : parts.All(Words.ContainsKey) ? string.Concat(parts.Select(p => Words[p])) : file;
        return prefix == null ? title : prefix + " · " + title;
    }
    public int FrameCount { get; }
    public double[] Delays { get; }
    public bool IsStatic => FrameCount == 1;

    // 帧数和延时缓存，只在文件变更时重读
    static readonly Dictionary<string, (long Size, DateTime Time, int N, double[] Delays)> loaded = new();

    /// <summary>
    /// Private, so instances are created only through Load and LoadFile.
    /// </summary>
    GifEffect(string path, int n, double[] delays)
    {
        Path = path; Name = System.IO.Path.GetFileNameWithoutExtension(path);
        FrameCount = n; Delays = delays;
    }

    /// <summary>
    /// A cache hit needs both the byte length and the UTC last-write time to match. Hits build a
    /// new instance that refers to the same cached Delays array. Any exception, including a missing
    /// file, returns null.
    /// </summary>
    public static GifEffect Load(string path)
    {
        try
        {
            var fi = new System.IO.FileInfo(path);
            lock (loaded) if (loaded.TryGetValue(path, out var c) && c.Size == fi.Length && c.Time == fi.LastWriteTimeUtc)
                    return new GifEffect(path, c.N, c.Delays);
            // Decoding runs outside the lock, so concurrent loads of one path may both decode it,
            // and the later cache write stays.
            var g = LoadFile(path);
            lock (loaded) loaded[path] = (fi.Length, fi.LastWriteTimeUtc, g.FrameCount, g.Delays);
            return g;
        }
        catch { return null; }
    }

    static GifEffect LoadFile(string path)
    {
        using var img = Image.FromFile(path);
        // Images without a time dimension count as a single frame.
        var n = img.FrameDimensionsList.Contains(FrameDimension.Time.Guid)
            ? img.GetFrameCount(FrameDimension.Time) : 1;
        var delays = Enumerable.Repeat(0.05, n).ToArray();
        var prop = img.PropertyIdList.Contains(0x5100) ? img.GetPropertyItem(0x5100) : null; // FrameDelay，单位 1/100 秒
        if (prop?.Value != null)
            for (var i = 0; i < n && i * 4 + 3 < prop.Value.Length; i++)
            {
                // Example: a stored 10 gives 0.1 s, while a stored 1 gives 0.01 s, which is below
                // 0.02 and is replaced by 0.05.
                var d = BitConverter.ToInt32(prop.Value, i * 4) / 100.0;
                delays[i] = d < 0.02 ? 0.05 : d; // 0/很小的延时保守取 50ms
            }
        return new GifEffect(path, Math.Max(1, n), delays);
    }

    /// <summary>
    /// Rows are separated by '|'. Each row is "y:" followed by space-separated "code,x0,x1"
    /// entries, and the parse below relies on exactly that shape.
    /// </summary>
    const string QqTable = "18:53,6,11 30,13,19 31,21,27 32,29,35 33,37,43 34,45,51 35,53,59 36,61,66 37,69,74 38,76,82 39,85,90 45,92,98 46,100,106 42,108,120|26:43,6,14 20,17,22 26,25,30 8,32,38 21,40,46 23,48,54 28,56,61 24,64,69 12,72,77 18,79,85 19,87,93 47,95,101 48,103,109 49,111,120|34:57,6,16 4,19,24 22,27,32 7,34,40 9,42,48 10,50,56 11,58,63 13,66,71 14,74,79 15,82,87 51,90,95 52,98,103 40,105,120|42:225,6,20 29,22,28 27,30,35 6,38,43 25,46,51 5,54,59 17,61,67 16,69,75 54,77,83 55,85,91 56,93,98 229,100,113 82,116,123|50:224,6,12 227,15,22 226,24,31 44,34,82 230,85,90 228,100,106 80,109,114 81,116,122 79,124,130";

    // 秋秋 GIF 是 99 键预览图：每行纵坐标 + 按 KeyCode 的键帽起止横坐标 → 映射到当前键盘的 slot
    static readonly Dictionary<int, (double X0, double X1, double Y)> QqKeys =
        QqTable
        .Split('|').SelectMany(row => { var b = row.Split(':'); var y = double.Parse(b[0], System.Globalization.CultureInfo.InvariantCulture);
            // ToDictionary throws during type initialisation if a key code appears twice across
            // rows.
            return b[1].Split(' ').Select(k => k.Split(',').Select(int.Parse).ToArray())
                .Select(v => (v[0], (double)v[1], (double)v[2], y)); })
        .ToDictionary(x => x.Item1, x => (x.Item2, x.Item3, x.Item4));

    /// <summary>
    /// Returns inclusive pixel rectangles keyed by slot. Keys that map outside the 164×60 space get
    /// no entry, so Sample leaves them black.
    /// </summary>
    static Dictionary<int, (int X0, int X1, int Y0, int Y1)> QqRegions(KeySlot[] keys, int W, int H)
    {
        // 秋秋坐标系 164×60：表内按键取固定矩形，其余按键按 K99 位置线性映射
        double ppx = W / 164.0, pmm = H / 60.0;
        var k53 = KeyMap.K99.First(k => k.Code == 53);   // Esc → (8.5, 18)
        var k46 = KeyMap.K99.First(k => k.Code == 46);   // = → 103
        var kLm = KeyMap.K99.First(k => k.Code == 224);  // LCtrl → 纵坐标 50
        // Linear map chosen so that Esc's centre lands on 8.5 and '=' lands on 8.5 + 94.5 = 103.
        double qs = 94.5 / (k46.Cx - k53.Cx), qo = 8.5 - qs * k53.Cx;
        // Same idea vertically: Esc maps to 18 and LCtrl maps to 18 + 32 = 50.
        double qy = 32.0 / (kLm.Cy - k53.Cy), qv = 18.0 - qy * k53.Cy;
        var fit = KeyFit.For(keys);
        var r = new Dictionary<int, (int, int, int, int)>();
        foreach (var k in keys)
        {
            // Code 0 never uses the table. Example with a hypothetical W of 328 (ppx = 2): an
            // entry spanning 6..11 gives pixels 12 to (12·2)−1 = 23, and every table key is 6
            // units tall, from Y−2.5 to Y+3.5.
            if (k.Code != 0 && QqKeys.TryGetValue(k.Code, out var c))
                r[k.Slot] = ((int)(c.X0 * ppx), (int)((c.X1 + 1) * ppx) - 1, (int)((c.Y - 2.5) * pmm), (int)((c.Y + 3.5) * pmm) - 1);
            else // 竖长键帽取靠底部的方块
            {
                // A key counts as tall when its height exceeds 1.5 times its width. For such keys
                // the sample point sits half a width above the bottom edge.
                var by = k.Rect.Height > k.Rect.Width * 1.5 ? k.Rect.Bottom - k.Rect.Width / 2.0 : k.Cy;
                // The key centre is moved through the layout fit and then through the qs/qo
                // scaling, giving a 6×5-unit box around that point.
                var qx = (k.Cx * fit.Ax + fit.Bx) * qs + qo;
                var ry = (by * fit.Ay + fit.By) * qy + qv;
                if (qx <= 0 || qx >= 164 || ry <= 0 || ry >= 60) continue;
                r[k.Slot] = ((int)((qx - 3) * ppx), (int)((qx + 3) * ppx), (int)((ry - 2.5) * pmm), (int)((ry + 2.5) * pmm));
            }
        }
        return r;
    }

    /// 每帧的当前键盘 RGB（键盘朝向已应用）
    /// onlyFirst：只取第一帧
    public List<byte[]> Sample(Transform t, KeySlot[] keys, bool onlyFirst = false)
    {
        var frames = new List<byte[]>();
        // Frames are always rendered at the canvas size, so key coordinates can be used directly
        // as pixel positions.
        int W = (int)KeyMap.Canvas.Width, H = (int)KeyMap.Canvas.Height;
        // On any failure, whatever frames were sampled so far are returned, possibly none.
        try
        {
            using var img = Image.FromFile(Path);
            using var bmp = new Bitmap(W, H, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            // Reused for every frame and holds bytes in B,G,R,A order.
            var px = new byte[W * H * 4];
            // 秋秋 GIF 是 99 键预览图形状 → 按键帽像素区域采样
            var qq = Name.StartsWith("qiuqiao-") ? QqRegions(keys, W, H) : null;
            bool[] bg = null; // 秋秋图形的复古米白底色（亮度>75）不参与采样
            for (var fi = 0; fi < (onlyFirst ? 1 : FrameCount); fi++)
            {
                // Static images skip frame selection.
                if (FrameCount > 1) img.SelectActiveFrame(FrameDimension.Time, fi);
                // Clearing to black keeps transparent areas from showing the previous frame.
                g.Clear(Color.Black);
                g.DrawImage(img, 0, 0, W, H);
                var data = bmp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(data.Scan0, px, 0, px.Length);
                bmp.UnlockBits(data);
                // Holds 128 slots × 3 bytes. Slots beyond that are dropped by the bounds checks
                // below.
                var rgb = new byte[384];
                if (qq != null)
                {
                    // The mask is built from the first sampled frame only and reused for every
                    // later frame.
                    if (bg == null)
                    {
                        bg = new bool[W * H];
                        for (var p = 0; p < W * H; p++) bg[p] = px[p * 4] + px[p * 4 + 1] + px[p * 4 + 2] > 75;
                    }
                    foreach (var k in keys)
                        if (qq.TryGetValue(k.Slot, out var r))
                        {
                            // 取区域内非底色像素的平均色
                            int rr = 0, gn = 0, bb = 0, n = 0;
                            // Math.Max keeps at least one row or column when a rectangle is
                            // inverted, and the loop range is clamped to the canvas.
                            for (var y = Math.Max(0, r.Y0); y <= Math.Min(H - 1, Math.Max(r.Y0, r.Y1)); y++)
                            for (var x = Math.Max(0, r.X0); x <= Math.Min(W - 1, Math.Max(r.X0, r.X1)); x++)
                            {
                                // Flips are applied to the source pixel, so the rectangle itself
                                // stays in key-layout coordinates.
                                int ix = t.FlipH ? W - 1 - x : x, iy = t.FlipV ? H - 1 - y : y;
                                int p = iy * W + ix;
                                if (bg[p]) continue;
                                bb += px[p * 4]; gn += px[p * 4 + 1]; rr += px[p * 4 + 2]; n++; // b,g,r
                            }
                            if (n > 0 && k.Slot * 3 + 2 < rgb.Length) { rgb[k.Slot*3] = (byte)(rr/n); rgb[k.Slot*3+1] = (byte)(gn/n); rgb[k.Slot*3+2] = (byte)(bb/n); }
                        }
                    NearBlack.Clean(rgb);
                    frames.Add(rgb);
                    continue;
                }
                foreach (var k in keys)
                {
                    // Non-qiuqiao path: averages a 7×7 box around the key centre, clipped to the
                    // canvas, with flips applied to the centre point.
                    double kx = k.Cx, ky = k.Cy;
                    int pxx = (int)kx, pyy = (int)ky;
                    if (t.FlipH) pxx = W - 1 - pxx;
                    if (t.FlipV) pyy = H - 1 - pyy;
                    int b = 0, gn = 0, r = 0, n = 0;
                    for (int dy = -3; dy <= 3; dy++)
                        for (int dx = -3; dx <= 3; dx++)
                        {
                            int x2 = pxx + dx, y2 = pyy + dy;
                            if (x2 < 0 || y2 < 0 || x2 >= W || y2 >= H) continue;
                            int idx = (y2 * W + x2) * 4;
                            // Here r sums byte 0 and b sums byte 2, and b is written first. The
                            // slot layout therefore ends up R,G,B, the same as the other branch.
                            r += px[idx]; gn += px[idx + 1]; b += px[idx + 2]; n++;
                        }
                    // A centre more than 3 pixels off the canvas has no samples, and its slot
                    // stays black.
                    if (n == 0) continue;
                    if (k.Slot * 3 + 2 < rgb.Length)
                    { rgb[k.Slot * 3] = (byte)(b / n); rgb[k.Slot * 3 + 1] = (byte)(gn / n); rgb[k.Slot * 3 + 2] = (byte)(r / n); }
                }
                NearBlack.Clean(rgb);
                frames.Add(rgb);
            }
        }
        catch { }
        // Applied after sampling, so with onlyFirst the single frame is unaffected.
        if (t.Reverse) frames.Reverse(); // 逆序 = 帧序翻转
        return frames;
    }
}
