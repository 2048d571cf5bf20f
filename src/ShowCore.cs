using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceBattery;

/// <summary>灯效演出：播单里每段 灯效 + 保留秒 + 过渡。
/// 本文件无 UI 依赖（可测试）；过渡算法见 Trans，双轨见 State。
/// 几何约定：g 为画布范围，cx 为中心横坐标；i 为按键下标。</summary>
static class ShowCore
{
    // 每段保留秒在 [MinSec, MaxSec]，按 StepSec 取整
    public const double MinSec  = 3, MaxSec = 300, StepSec = 0.5;
    public const double MinTr = 0.5, MaxTr = 3, DefTr = 1.6;   // 过渡时间 0.5~3 秒
    public const double BigFrom = 60, BigStep = 5;
    public const int MaxSegs = 40;
    // 按时间轮播的间隔（秒）
    public const double MinEvery = 3, MaxEvery = 300, DefEvery = 20;

    public const int FirstNewTrans = 8;
    public const string TransNewSince = "1.2.2";
    public const string TrRandom = "random";               // 过渡 = 随机

    public static int TransIndex(string id) => Array.FindIndex(TransInfo, t => t.id == id);
    /// <summary>规整单段过渡名："random" 与合法过渡名 → 原样；null / 非法 → null。</summary>
    public static string? CleanTr(string? t) => t == TrRandom || (t != null && TransIndex(t) >= 0) ? t : null;
    /// <summary>互动游戏类灯效。</summary>
    public static bool IsGame(string? effect) => effect != null && Games.Contains(effect);

    /// <summary>可设颜色的灯效，UI 据此显示颜色条。</summary>
    public static bool Colorable(string? effect) => effect != null && ColorFx.Contains(effect);
    /// <summary>规整色值 #RRGGBB（大小写/缺 # 都收）；非法 → null（= 用灯效自己的默认强调色）。</summary>
    public static string? CleanColor(string? c)
    {
        if (c == null) return null;
        c = c.Trim().ToUpperInvariant();
        if (!c.StartsWith("#")) c = "#" + c;
        // Accepts 6 hex digits only. Shorter forms such as #FFF return null.
        return c.Length == 7 && c.Skip(1).All(Uri.IsHexDigit) ? c : null;
    }

    /// <summary>速度系数：1 = 原速。范围 [0.25,3]；非数折到原速。</summary>
    public static double ClampSpeed(double v) => double.IsFinite(v) ? Clamp(v, 0.25, 3) : 1;

    /// <summary>一段的写盘数组：[灯效, 秒, 过渡, 颜色, 速度]，尾部缺省项省略。</summary>
    public static object?[] SegArr(ShowSeg s)
    {
        string? clean = Colorable(s.Effect) ? CleanColor(s.Color) : null;
        // Any speed other than 1 forces all five positions. Tr and colour are written as null
        // placeholders, because Parse reads entries by position.
        if (ClampSpeed(s.Speed) != 1) return [s.Effect, s.Sec, s.Tr, clean, ClampSpeed(s.Speed)];   // speed 非原速 → 补 5 元素数组
        return clean == null ? (s.Tr == null ? [s.Effect, s.Sec] : [s.Effect, s.Sec, s.Tr])
            : [s.Effect, s.Sec, s.Tr, clean];
    }

    /// <summary>内置播单。音乐播单每段保留 DefEvery 秒。</summary>
    public static ShowDef[] Builtins() => new[]
    {
        Make("星河漫游", ("流星破晓", 12, "iris"), ("星门跃迁", 11, "wipe"), ("矩阵解码", 11, "blinds"), ("雷霆蓄能", 10, "flash"), ("像素重组", 12, "dissolve"), ("四季换装", 12, "fade")),
        Make("浪漫告白", ("流星破晓", 9, "iris"), ("心愿汇聚", 7.5, "fade"), ("双心相印", 7.5, "ripple"), ("心动告白", 7.5, "flash"), ("霓虹之心", 14, "fade")),
        MakeMusic("律动派对", ("频谱柱·光谱", "wipe"), ("镜像频谱·光谱", "iris"), ("声浪·光谱", "flash"), ("节拍闪光·光谱", "dissolve"), ("柔光频谱·原版", "spin")),
        Fixed(Make("深海潜行", ("水面光斑", 12, "ripple"), ("海浪", 12, "fade"), ("水面干涉", 12, "ripple"), ("冰晶", 10, "dissolve"), ("极光", 14, "blinds")), "ripple", 2.2),
        Fixed(Make("熔火之心", ("烛光", 10, "fade"), ("熔岩灯", 12, "dissolve"), ("岩浆", 12, "flash"), ("全板火焰", 12, "dissolve"), ("硫火余烬", 12, "iris")), "dissolve", 2),
        Fixed(Make("赛博夜城", ("合成波网格", 12, "wipe"), ("赛博朋克", 10, "blinds"), ("代码雨", 10, "iris"), ("时空隧道", 12, "spin"), ("蒸汽波", 12, "dissolve")), "wipe", 1.2),
        Fixed(Make("静谧时光", ("Lofi 慢调", 30, "ripple"), ("水彩晕染", 25, "iris"), ("丝绸", 25, "blinds"), ("马卡龙星光", 25, "dissolve"), ("樱花", 25, "fade")), "fade", 3),
        Fixed(Make("节日焰火", ("烟花秀", 12, "flash"), ("花火绽放", 10, "ripple"), ("星环涟漪", 10, "iris"), ("光球群", 12, "dissolve"), ("融球", 12, "wipe")), "flash", 1),
        Fixed(MakeMusic("电音风暴", ("冲击波·光谱", "ripple"), ("节拍涟漪·光谱", "iris"), ("放射频谱", "spin"), ("频谱圆环·光谱", "flash"), ("低音上涌", "iris")), "iris", 1.2),
    };
    static ShowDef MakeMusic(string name, params (string effect, string? tr)[] fx)
        => new() { Name = name, Builtin = true, Music = true,
                Segs = [.. fx.Select(e => new ShowSeg { Effect = e.effect, Sec = DefEvery, Tr = e.tr })] };
    static ShowDef Make(string name, params (string effect, double sec, string? tr)[] segs) =>
        new() { Name = name, Builtin = true, Segs = [.. segs.Select(s => new ShowSeg { Effect = s.effect, Sec = s.sec, Tr = s.tr })] };
    static ShowDef Fixed(ShowDef d, string tr, double sec) { d.Fixed = true; d.TrFix = tr; d.TrSec = sec; return d; }

    // ── 数学小工具
    public static double Clamp(double x, double a = 0, double b = 1) => Math.Min(b, Math.Max(a, x));
    /// <summary>
    /// Smoothstep from a to b. When a &gt; b it runs backwards. Sm(c+s, c-s, x) is 1 for x below
    /// c-s and 0 above c+s, so w = 1 on the side already swept.
    /// </summary>
    public static double Sm(double a, double b, double x) { double t = Clamp((x - a) / (b - a)); return t * t * (3 - 2 * t); }
    /// <summary>
    /// Deterministic pseudo-random value in [0,1) for a key index and seed.
    /// </summary>
    public static double Hash(double a, double b = 0) { double x = Math.Sin(a * 127.1 + b * 311.7) * 43758.5453; return x - Math.Floor(x); }
    static double Hypot(double a, double b) => Math.Sqrt(a * a + b * b);
    static double Sq(double x) => x * x;

    public readonly record struct Geo(double x0, double x1, double y0, double y1, double W, double H, double cx);

    /// <summary>过渡几何 → 新灯效的覆盖权重 w 与附加光/暗幕 d。</summary>
    public static (double w, double d) Trans(int id, double p, double u, double v, double i, Geo g)
    {
        double cy = (g.y0 + g.y1) / 2, dx = u - g.cx, dy = (v - cy) * 1.1, nx = (u - g.x0) / g.W;
        // The angle is normalised to [0,1), measured from +x.
        double r = Hypot(dx, dy), th = (((Math.Atan2(dy, dx) / (2 * Math.PI)) % 1) + 1) % 1;
        double rMax = Hypot(g.W / 2, g.H * 0.55), e = Sm(0, 1, p);
        double fy = (v - g.y0) / g.H;
        switch (id)
        {
            case 0: return (Sm(0, 1, p), 0);                              // 淡入淡出
            case 1: {                                                     // 光刃横扫
                // c runs from -0.12 to 1.12 so the soft band (±0.06) sits fully off the canvas at
                // both ends. At p = 0, c+s = -0.06 and every key gives w = 0. At p = 1, c-s = 1.06
                // and every key gives w = 1.
                double c = -.12 + 1.24 * p, s = .06;
                return (Sm(c + s, c - s, nx), Math.Exp(-Sq((nx - c) / .05)) * .85); }
            case 2: {                                                     // 中心绽开
                double rn = r / rMax, c = -.1 + 1.25 * p, s = .08;
                return (Sm(c + s, c - s, rn), Math.Exp(-Sq((rn - c) / .07)) * .7); }
            case 3: {                                                     // 像素溶解：随机翻面
                // thr is fixed per key, in [0,1). A key flips between p = thr/1.25 and
                // (thr+0.25)/1.25, so thr = 0.5 flips from 0.4 to 0.6. Every key is done by p = 1.
                double thr = Hash(i, 909), t = Clamp((p * 1.25 - thr * 1.0) / .25);
                return (t, t > 0 && t < 1 ? .9 * Math.Sin(t * Math.PI) : 0); }
            case 4: {                                                     // 空格涟漪
                double rn = Hypot(u - g.cx, (v - (g.y1 - .5)) * 1.2) / Hypot(g.W / 2, g.H * 1.2);
                double c = -.08 + 1.2 * p, s = .05;
                return (Sm(c + s, c - s, rn), Math.Exp(-Sq((rn - c) / .06))); }
            // Before p = 0.42 only the old effect shows while white rises to 0.9. After that the
            // new effect shows and the white fades out.
            case 5: return p < .42                               // 闪白切换
                    ? (0, Sm(0, .42, p) * .9) : (1, (1 - Sm(.42, 1, p)) * .9);
            // Rows lower down start later. The top row (fy = 0) turns over for p in [0, 0.233],
            // the bottom row (fy = 1) for p in [0.333, 0.567].
            case 6: { double t = Clamp((p * 1.5 - fy * .5) / .35);        // 百叶翻页
                return (t, t > 0 && t < 1 ? .5 * Math.Sin(t * Math.PI) : 0); }
            // The +0.25 shifts where the sweep starts in angle. The light is scaled by r/3, so it
            // fades out near the centre.
            case 7: { double tc = (th + .25) % 1, c = -.05 + 1.1 * p, s = .03;   // 雷达扫过
                return (Sm(c + s, c - s, tc), Math.Exp(-Sq((tc - c) / .03)) * .8 * Math.Min(1, r / 3)); }
            case 8: return (Edge(nx, e, .12, -.15, 1.15), 0);             // 柔光推移：从左往右
            case 9: return (Edge(fy, e, .14, -.17, 1.17), 0);             // 垂帘落下：从上往下
            // The edge light is scaled by sin(pπ), which is zero at both ends of the transition.
            case 10: { double nd = (u - g.x0 + (v - g.y0)) / (g.W + g.H), c = -.13 + 1.26 * e, s = .1; // 斜向扫过(左上→右下)
                return (Sm(c + s, c - s, nd), Math.Exp(-Sq((nd - c) / .06)) * .25 * Math.Sin(p * Math.PI)); }
            case 11: return (Edge(Math.Abs(u - g.cx) / (g.W / 2), e, .12, -.15, 1.15), 0);   // 两侧拉开：从中线往两端
            case 12: return (Edge(Clamp(1 - r / rMax, 0, 1), e, .1, -.12, 1.12), 0);      // 四周合拢：从四周往中心
            // The swap sits around p = 0.5, where Dim is 0, so the change happens while the board
            // is dark.
            case 13: return (Sm(.46, .54, p), 0);                         // 渐黑再亮：暗幕见 Dim
            // The key delay t is in [0,1). The ramp ends at p = (0.6t + 0.6)/1.6, at most 0.75, so
            // every key has finished well before p = 1.
            case 14: { double t = Hash(i, 517), a = Clamp((p * DefTr - t * .6) / .6); return (a * a * (3 - 2 * a), 0); }   // 点点晕染
            default: return (Edge(nx + .08 * Math.Sin(fy * 2 * Math.PI + .6), e, .1, -.25, 1.25), 0);  // 波浪推移(边缘正弦扰动)
        }
    }

    /// <summary>带软缘的 0→1 进度：s = 位置标量，e = 进度 [0,1] → 边缘起于 (lo + (hi-lo)e)，soft 半软带宽。</summary>
    static double Edge(double s, double e, double soft, double lo, double hi)
        => Sm(lo + (hi - lo) * e + soft, lo + (hi - lo) * e - soft, s);

    /// <summary>亮度系数：渐黑再亮(13)先暗后亮，其余为 1。</summary>
    public static double Dim(int id, double p) =>
        id == 13 ? (p < .5 ? 1 - Sm(0, .5, p) : Sm(.5, 1, p))
                 : 1;

    // ── 播单轮换（双轨 crossfade：A 放着 B 盖上）

    /// <summary>固定过渡时为该过渡，否则为勾选的过渡。</summary>
    static int[] Enabled(ShowDef d) => d.Fixed ? [Math.Max(0, TransIndex(d.TrFix))] : Checked(d);

    /// <summary>勾选的过渡下标；一个都没有时全部可用。</summary>
    static int[] Checked(ShowDef d)
    {
        // Unknown names are dropped and duplicates removed. An empty result enables all
        // transitions.
        int[] ids = [.. d.Trans.Select(TransIndex).Where(x => x >= 0).Distinct()];
        return ids.Length == 0 ? [.. Enumerable.Range(0, TransInfo.Length)] : ids;
    }

    /// <summary>一段的可选过渡：未指定 → Enabled；"random" → 勾选的；合法名 → 仅它。</summary>
    static int[] PoolOf(ShowDef d, string? tr)
    {
        if (tr == null) return Enabled(d);
        if (tr == TrRandom) return Checked(d);
        int k = TransIndex(tr);
        // An unknown name falls back to Enabled rather than failing.
        return k < 0 ? Enabled(d) : [k];
    }

    /// <summary>随机抽一个，尽量不与 exclude 相同。</summary>
    static int Pick(int[] en, Random rng, int exclude)
    {
        int k;
        do k = en[rng.Next(en.Length)];
        while (en.Length > 1 && k == exclude);
        return k;
    }

    /// <summary>一轮播放计划：Order = 播放顺序（段下标），Tr[k] = 第 k 段切出时的过渡，
    /// Starts / TrLen = 各段起点与过渡时长，Total = 一轮总长，InOff = 首段起始偏移。</summary>
    public sealed class Plan { public int[] Order = [], Tr = []; public double[] Starts = [], TrLen = []; public double Total, InOff; }

    public static Plan MakePlan(ShowDef d, Random rng, int prevTr = -1, int prevLast = -1, double inOff = 0)
    {
        int n = d.Segs.Count;
        int[] order = [.. Enumerable.Range(0, n)];
        if (d.Shuffle && n > 1)
        {
            for (int i = n - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            // 避免与上一轮最后一段相接重复
            if (order[0] == prevLast)
            {
                // k is in [1, n-1]. Since order is a permutation, the swapped-in value cannot
                // equal prevLast.
                int k = 1 + rng.Next(n - 1);
                (order[0], order[k]) = (order[k], order[0]);
            }
        }
        var tr = new int[n];
        // Seeded with the previous plan's last transition, so Pick also avoids a repeat across the
        // boundary between rounds.
        int last = prevTr;
        for (int p = 0; p < n; p++)
        {
            int[] pool = PoolOf(d, d.Segs[order[p]].Tr);
            // Pools are never empty: Checked falls back to all transitions, and a fixed show
            // yields exactly one.
            tr[p] = pool.Length == 1 ? pool[0] : Pick(pool, rng, last);
            last = tr[p];
        }
        var starts = new double[n];
        var trLen = new double[n];
        double total = 0;
        for (int p = 0; p < n; p++)
        {
            double dur = d.Dur(order[p]);
            starts[p] = total;
            total += dur;
            // A transition never takes more than half its segment. A 3 s segment with TrSec 3 gets
            // 1.5 s.
            trLen[p] = Math.Min(d.TrSec, dur / 2);
        }
        return new Plan { Order = order, Tr = tr, Starts = starts, TrLen = trLen, Total = total, InOff = inOff };
    }

    /// <summary>T 时刻的双轨状态：A 段及其内部时间；过渡中时 B 段、B 的时间、进度 P 与过渡 Tr。</summary>
    public readonly record struct At(int A, double TA, int B, double TB, double P, int Tr, int Pos);

    public static At State(ShowDef d, Plan cur, Plan? next, double T)
    {
        int n = cur.Order.Length;
        if (n == 0) return new At(-1, 0, -1, 0, 0, -1, -1);
        T = Math.Max(0, T);
        // Linear scan from the end. T past Total stays in the last segment.
        int k = n - 1;
        while (k > 0 && T < cur.Starts[k]) k--;
        double t = T - cur.Starts[k];
        // The outgoing segment already ran as track B during the previous crossfade, so its clock
        // starts at that crossfade's length. With TrLen[k-1] = 1.6, t = 0 maps to TA = 1.6. The
        // first segment uses InOff instead.
        double off = k == 0 ? cur.InOff : cur.TrLen[k - 1];
        double left = d.Dur(cur.Order[k]) - t;
        double len = cur.TrLen[k];
        // A crossfade runs only in the last len seconds of a segment. The final segment gets one
        // only when looping. P rises from 0 to 1 as left falls from len to 0, and TB starts at 0
        // when the crossfade starts.
        if ((k < n - 1 || d.Loop) && left < len && len > 0)
        {
            // The final segment of a looping show hands over to the next plan's first segment, or
            // to its own first segment when no next plan is given.
            int b = k < n - 1 ? cur.Order[k + 1] : (next ?? cur).Order[0];
            return new At(cur.Order[k], t + off, b, Math.Max(0, len - left), Clamp(1 - left / len), cur.Tr[k], k);
        }
        return new At(cur.Order[k], t + off, -1, 0, 0, -1, k);
    }

    /// <summary>单段循环预览。</summary>
    public static At SoloAt(ShowDef d, int seg, double t)
    {
        if (seg < 0 || seg >= d.Segs.Count) return new At(-1, 0, -1, 0, 0, -1, -1);
        double dur = d.Dur(seg);
        t = Math.Max(0, t);
        // The time wraps modulo dur, so 25 s in a 10 s segment plays at 5 s.
        return new At(seg, dur > 0 ? t - Math.Floor(t / dur) * dur : 0, -1, 0, 0, -1, seg);
    }

    // ── 存取

    public static string ToJson(IEnumerable<ShowDef> shows)
    {
        var arr = new JsonArray();
        foreach (var d in shows) arr.Add(ToNode(d));
        return new JsonObject { ["v"] = 1, ["shows"] = arr }.ToJsonString();
    }

    public static JsonObject ToNode(ShowDef d)
    {
        var segs = new JsonArray();
        foreach (var s in d.Segs)
        {
            var arr = new JsonArray();
            foreach (var x in SegArr(s))
                arr.Add(x is string str ? JsonValue.Create(str) : x is double num ? JsonValue.Create(num) : null);
            segs.Add(arr);
        }
        var trans = new JsonArray();
        foreach (var t in d.Trans) trans.Add(t);
        return new JsonObject
        {
            ["name"] = d.Name,
            ["builtin"] = d.Builtin,
            ["segs"] = segs,
            ["trans"] = trans,
            ["tr"] = d.TrSec,
            ["loop"] = d.Loop,
            ["shuffle"] = d.Shuffle,
            ["kind"] = d.Music ? "music" : "light",
            ["every"] = d.Every is double every ? JsonValue.Create(every) : null,
            ["trMode"] = d.Fixed ? "fixed" : TrRandom,
            ["trFixed"] = d.TrFix,
        };
    }

    public static List<ShowDef> FromJson(string? json)
    {
        var list = new List<ShowDef>();
        if (string.IsNullOrEmpty(json)) return list;
        try
        {
            // Any parse error returns the shows collected so far.
            if (JsonNode.Parse(json)?["shows"] is not JsonArray shows) return list;
            foreach (var o in shows.OfType<JsonObject>())
            {
                var d = Parse(o);
                if (d != null) list.Add(d);
            }
        }
        catch { }
        return list;
    }

    public static ShowDef? Parse(JsonNode o)
    {
        try
        {
            var d = new ShowDef
            {
                Name = Clean(o["name"]?.GetValue<string>()),
                Builtin = o["builtin"] is JsonValue b && b.TryGetValue(out bool builtin) && builtin,
            };
            if (o["segs"] is JsonArray segs)
            {
                // The 40-entry cap counts arrays before invalid entries are skipped, so skipped
                // entries still use up slots.
                foreach (var n in segs.OfType<JsonArray>().Take(MaxSegs))
                {
                    if (n.Count < 2) continue;
                    string? fx = n[0]?.GetValue<string>();
                    if (string.IsNullOrEmpty(fx)) continue;
                    d.Segs.Add(new ShowSeg
                    {
                        Effect = fx,
                        Sec = ClampSec(Num(n[1], 10)),
                        Tr = n.Count >= 3 ? CleanTr(Str(n[2])) : null,
                        Color = n.Count >= 4 && Colorable(fx) ? CleanColor(Str(n[3])) : null,
                        Speed = n.Count >= 5 ? ClampSpeed(Num(n[4], 1)) : 1,
                    });
                }
            }
            if (o["trans"] is JsonArray trans)
            {
                d.Trans = [.. trans.Select(x => x?.GetValue<string>()).OfType<string>().Where(x => TransIndex(x) >= 0).Distinct()];
                // A list with no known names falls back to every transition. A missing "trans" key
                // keeps the default.
                if (d.Trans.Count == 0) d.Trans = [.. TransInfo.Select(t => t.id)];
            }
            // Rounded to hundredths after clamping to [0.5, 3].
            d.TrSec = Math.Round(Clamp(Num(o["tr"], DefTr), MinTr, MaxTr), 2);
            // Loop defaults to true when the key is absent or not a boolean.
            d.Loop = !(o["loop"] is JsonValue l && l.TryGetValue(out bool loop)) || loop;
            d.Shuffle = o["shuffle"] is JsonValue sh && sh.TryGetValue(out bool shuffle) && shuffle;
            d.Music = Str(o["kind"]) == "music";
            d.Every = o["every"] is JsonValue ev && ev.TryGetValue(out double every) && double.IsFinite(every) ? ClampEvery(every) : null;
            d.Fixed = Str(o["trMode"]) == "fixed";
            string? trFix = Str(o["trFixed"]);
            d.TrFix = trFix != null && TransIndex(trFix) >= 0 ? trFix : "fade";
            // Shows with no usable segment are dropped.
            return d.Segs.Count == 0 ? null : d;
        }
        catch
        {
            return null;
        }
    }

    static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>
    /// Whole seconds in [3, 300].
    /// </summary>
    public static double ClampEvery(double s) => Clamp(Math.Round(s), MinEvery, MaxEvery);

    static double Num(JsonNode? n, double def) => n is JsonValue v && v.TryGetValue(out double x) && double.IsFinite(x) ? x : def;

    public static double ClampSec(double s) => Clamp(Math.Round(s / StepSec) * StepSec, MinSec, MaxSec);

    /// <summary>播单名：去掉控制字符、去首尾空白，最长 40 字。</summary>
    public static string Clean(string? n)
    {
        n = new string((n ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        // The length is counted in UTF-16 chars.
        return n.Length <= 40 ? n : n.Substring(0, 40);
    }

    /// <summary>过渡：id / 显示名 / 说明。下标即 Trans 的 id。</summary>
    public static readonly (string id, string name, string desc)[] TransInfo =
    [
        ("fade", "淡入淡出", "整块慢慢从前一个换成后一个"),
        ("wipe", "光刃横扫", "一道白光从左扫到右，扫过的地方换成新灯效"),
        ("iris", "中心绽开", "从键盘中心一圈圈开出新灯效"),
        ("dissolve", "像素溶解", "一颗颗键随机翻面换成新灯效"),
        ("ripple", "空格涟漪", "从空格荡起一圈白色涟漪，涟漪过后是新灯效"),
        ("flash", "闪白切换", "全板亮成白光，再从白光里浮出新灯效"),
        ("blinds", "百叶翻页", "从上到下一排排翻过去"),
        ("spin", "雷达扫过", "像雷达一样从 12 点顺时针扫一圈"),
        ("slide", "柔光推移", "新灯效从左往右柔柔地推过来，边缘没有白光"),
        ("drop", "垂帘落下", "新灯效像帘子一样从上往下慢慢落下"),
        ("diag", "斜向扫过", "从左上角斜着扫到右下角，边缘柔和"),
        ("split", "两侧拉开", "从中间一条线往左右两边拉开"),
        ("close", "四周合拢", "新灯效从四周往中心慢慢合拢"),
        ("dip", "渐黑再亮", "先慢慢暗下去，再从暗处亮起新灯效"),
        ("melt", "点点晕染", "一颗颗键错开着慢慢晕成新灯效，不闪"),
        ("wave", "波浪推移", "一道波浪形的边从左往右推过去"),
    ];

    public static readonly HashSet<string> Games = ["打地鼠", "节奏下落", "记忆跟随", "反应测试", "小蜜蜂(互动)"];

    public static readonly HashSet<string> ColorFx = ["纯色", "纯色爱心", "正弦波", "单色涟漪"];
}
