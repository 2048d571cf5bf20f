/*
 * Keeps the data and timing maths for keyboard light shows, with no UI, audio or hardware calls.
 * FromJson and Parse turn stored settings into ShowDef lists, cleaning every field, and ToJson and
 * ToNode write them back in a form Parse reads again. For each pass through a show, MakePlan fixes
 * the segment order, the outgoing transition for each beat, and the beat start times. State looks
 * up that Plan at show time T and returns an At record; its P value and each key's coordinates
 * then go to Trans, which returns how far that key has turned to the new effect and how much white
 * lies over it. The only shared state is the static tables; the caller supplies the Random.
 */
using System.Text.Json.Nodes;

namespace DeviceBattery;

// 「节目编谱」的纯核心
//   无任何 UI / 音频 / 硬件 依赖，全部可单测。
//   本文件只装「数据形状」与「无状态的数学」：
//       ① 节目数据：校验 / JSON 读写
//       ② 时长编排 MakePlan + 时间查询 State + 整曲编辑器 / 试播定位 SoloAt
//       ③ 八种过渡的几何函数 Trans
internal static class ShowCore
{
    /// <summary>
    /// ClampSec keeps segment seconds in this range, snapped to half-second steps.
    /// </summary>
    public const double MinSec = 3.0, MaxSec = 300.0, StepSec = 0.5;   // 节目里每个灯效停留（5 分钟封顶）
    /// <summary>
    /// Parse clamps the stored transition seconds to MinTr..MaxTr and rounds them to two decimals,
    /// so a stored 5 becomes 3 and a missing value becomes 1.6.
    /// </summary>
    public const double MinTr = 0.5, MaxTr = 3.0, DefTr = 1.6;         // 编辑器里「过渡时长」滑块的可调范围 + 新建默认值
    /// <summary>
    /// DefEvery is also the fixed length of every segment that MakeMusic creates.
    /// </summary>
    public const double MinEvery = 3, MaxEvery = 300, DefEvery = 20;   // 编辑器里「间隔」滑块 + 新建默认值（秒）
    /// <summary>
    /// CleanTr accepts this marker, and PoolOf maps it to the show's checked pool even when the
    /// show is Fixed.
    /// </summary>
    public const string TrRandom = "random";                           // 交棒从「选中了的」里随机挑一款
    public const double BigFrom = 60, BigStep = 5;                     // 编辑器里时长滑块的粗档：BigFrom 秒以上按 BigStep 秒一格
    /// <summary>
    /// Parse uses this both as the segment cap and, through Clean, as the maximum name length in
    /// characters.
    /// </summary>
    public const int MaxSegs = 40;                                     // 一曲最多这么多节（节目名也截到这么长）

    // 过渡名录：稳定 Id / 中文名 / 一句思路（编辑器的弹窗用）。顺序即编辑器里出现的顺序。
    public static readonly (string id, string name, string desc)[] TransInfo = {
        ("fade","淡入淡出","整块慢慢从前一个换成后一个"),
        ("wipe","光刃横扫","一道白光从左扫到右，扫过的地方换成新灯效"),
        ("iris","中心绽开","从键盘中心一圈圈开出新灯效"),
        ("dissolve","像素溶解","一颗颗键随机翻面换成新灯效"),
        ("ripple","空格涟漪","从空格荡起一圈白色涟漪，涟漪过后是新灯效"),
        ("flash","闪白切换","全板亮成白光，再从白光里浮出新灯效"),
        ("blinds","百叶翻页","从上到下一排排翻过去"),
        ("spin","雷达扫过","像雷达一样从 12 点顺时针扫一圈"),
    };

    /// <summary>
    /// Returns -1 for an unknown id. The array position is the numeric id that Trans switches on (0
    /// fade through 6 blinds, then spin as the default), so reordering TransInfo changes which
    /// geometry each id draws.
    /// </summary>
    public static int TransIndex(string id) => Array.FindIndex(TransInfo, t => t.id == id);

    // 过渡标记：只留 "random" 或已知过渡的 id，别的（含游戏 id）→ null
    public static string? CleanTr(string? t) => t == TrRandom || (t is not null && TransIndex(t) >= 0) ? t : null;

    // ---------------- ① 数据形状 + JSON 读写 ----------------
    // 设定形状：
    //   { v,
    //     shows:[ { name, kind:"light"|"music"(缺省=light), builtin, segs:[[effect,sec,trSpec,color?]…],
    //               trans:<交棒池>, tr:<时长>, loop:<末节后回到开头?>, shuffle:<乱序?>, every:<间隔?>,
    //               trMode:"random"(交棒从池里随机挑)/ "fixed"(每次交棒都用 trFixed 指的那款), trFixed:<固定的那款> } ] }
    //   trSpec = 这一节结束后交给下一节时用哪款（null=整首用池的 trans）：
    //       "random" | "fade" | "ripple" | "wipe" | "spin" | … 任一过渡的 id（别的 id 读进来会被丢弃）

    public static bool IsGame(string? effect) => effect is not null && Games.Contains(effect);
    /// <summary>
    /// Game names are not transition ids, so CleanTr drops them when they appear as a transition
    /// marker.
    /// </summary>
    public static readonly HashSet<string> Games = new() { "打地鼠", "节奏下落", "记忆跟随", "反应测试", "小蜜蜂(互动)" };

    // 纯色 / 纯色爱心 / 正弦波 / 单色涟漪 吃一种颜色（设定里存 effect=原名 + 紧跟一项颜色 #RRGGBB），
    // 别的灯效单存一种颜色接不住。
    //   读 JSON：四元组的第 4 项只对 Colorable（顺 ColorFx 集合）留；
    //   写 JSON：Colorable + 有合格颜色才多写第 4 项——否则写成旧三元组（旧版配置直通）。
    public static readonly HashSet<string> ColorFx = new() { "纯色", "纯色爱心", "正弦波", "单色涟漪" };
    /// <summary>
    /// Gates the optional fourth segment element both in SegArr when writing and in Parse when
    /// reading.
    /// </summary>
    public static bool Colorable(string? effect) => effect is not null && ColorFx.Contains(effect);

    // 规整成 #RRGGBB 大写（trim、补前导 #、6 位 hex），不合格 → null
    public static string? CleanColor(string? c)
    {
        if (c is null) return null;
        // Trimming happens before the '#' is added. For example, " ff8800 " becomes "FF8800" and
        // then "#FF8800".
        c = c.Trim().ToUpperInvariant();
        if (!c.StartsWith("#")) c = "#" + c;
        // Rejects anything that is not exactly '#' plus six hex digits. For example, "#FFF" fails
        // the length check.
        if (c.Length != 7 || !c.Skip(1).All(Uri.IsHexDigit)) return null;
        return c;
    }

    // 一曲里的一节 = effect 名 + 停留秒 + 过渡标记（null = 用整首的交棒设定）
    //                             + 可选第 4 项颜色（只 Colorable 灯效写得出来，不合格也丢）
    public static object?[] SegArr(ShowSeg s)
    {
        // A color is kept only when the effect is colorable and the color cleans successfully.
        string? c = Colorable(s.Effect) ? CleanColor(s.Color) : null;
        // Writes two elements when there is no transition marker and three when there is one.
        if (c is null) return s.Tr is null ? new object?[] { s.Effect, s.Sec } : new object?[] { s.Effect, s.Sec, s.Tr };
        // With a color present, the third slot is written even when Tr is null; Parse reads that
        // null back as "no marker".
        return new object?[] { s.Effect, s.Sec, s.Tr, c };
    }

    // 内置预设。
    // 段时长 ≥3s 让每种灯效有开始→展开→回落的完整起伏。
    public static ShowDef[] Builtins() => new[] {
        Make("星河漫游", ("流星破晓",12,"iris"), ("星门跃迁",11,"wipe"), ("矩阵解码",11,"blinds"),
                         ("雷霆蓄能",10,"flash"), ("像素重组",12,"dissolve"), ("四季换装",12,"fade")),
        Make("浪漫告白", ("流星破晓",9,"iris"), ("心愿汇聚",7.5,"fade"), ("双心相印",7.5,"ripple"),
                         ("心动告白",7.5,"flash"), ("霓虹之心",14,"fade")),
        MakeMusic("律动派对", ("频谱柱·光谱","wipe"), ("镜像频谱·光谱","iris"), ("声浪·光谱","flash"),
                         ("节拍闪光·光谱","dissolve"), ("柔光频谱·原版","spin")),
        Fixed(Make("深海潜行", ("水面光斑",12,"ripple"), ("海浪",12,"fade"), ("水面干涉",12,"ripple"),
                         ("冰晶",10,"dissolve"), ("极光",14,"blinds")), "ripple", 2.2),
        Fixed(Make("熔火之心", ("烛光",10,"fade"), ("熔岩灯",12,"dissolve"), ("岩浆",12,"flash"),
                          ("全板火焰",12,"dissolve"), ("硫火余烬",12,"iris")), "dissolve", 2),
        Fixed(Make("赛博夜城", ("合成波网格",12,"wipe"), ("赛博朋克",10,"blinds"), ("代码雨",10,"iris"),
                          ("时空隧道",12,"spin"), ("蒸汽波",12,"dissolve")), "wipe", 1.2),
        Fixed(Make("静谧时光", ("Lofi 慢调",30,"ripple"), ("水彩晕染",25,"iris"), ("丝绸",25,"blinds"),
                          ("马卡龙星光",25,"dissolve"), ("樱花",25,"fade")), "fade", 3),
        Fixed(Make("节日焰火", ("烟花秀",12,"flash"), ("花火绽放",10,"ripple"), ("星环涟漪",10,"iris"),
                          ("光球群",12,"dissolve"), ("融球",12,"wipe")), "flash", 1),
        Fixed(MakeMusic("电音风暴", ("冲击波·光谱","ripple"), ("节拍涟漪·光谱","iris"), ("放射频谱","spin"),
                          ("频谱圆环·光谱","flash"), ("低音上涌","iris")), "iris", 1.2),
    };
    // 音乐节目每节一律 DefEvery 秒。
    static ShowDef MakeMusic(string name, params (string fx, string tr)[] fx) => new()
    {
        Name = name, Builtin = true, Music = true,
        Segs = fx.Select(e => new ShowSeg { Effect = e.fx, Sec = DefEvery, Tr = e.tr }).ToList(),
    };
    // 在 Make 基础上额外声明「固定过渡」：`fixed` = 每次交棒都用 `tr` 这款，`sec` = 那一款的过渡时长
    // （会写进 TrSec）。普通预设走 Make 且轮起来（Fixed=false）。
    static ShowDef Fixed(ShowDef d, string tr, double sec)
    { d.Fixed = true; d.TrFix = tr; d.TrSec = sec; return d; }
    /// <summary>
    /// Built-in shows get Builtin set here; every other ShowDef field keeps the value it starts
    /// with.
    /// </summary>
    static ShowDef Make(string name, params (string fx, double sec, string tr)[] segs) => new()
    {
        Name = name, Builtin = true,
        Segs = segs.Select(s => new ShowSeg { Effect = s.fx, Sec = s.sec, Tr = s.tr }).ToList(),
    };

    // 整份节目单 → { v:1, shows:[…] }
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
            var row = new JsonArray();
            // Strings and doubles become JSON values, and anything else (the null Tr slot of a
            // four-element row) becomes JSON null.
            foreach (var x in SegArr(s))
                row.Add(x switch { string str => JsonValue.Create(str), double n => JsonValue.Create(n), _ => null });
            segs.Add(row);
        }
        var trans = new JsonArray();
        foreach (var t in d.Trans) trans.Add(t);
        var o = new JsonObject
        {
            ["name"] = d.Name, ["builtin"] = d.Builtin, ["segs"] = segs, ["trans"] = trans,
            ["tr"] = d.TrSec, ["loop"] = d.Loop, ["shuffle"] = d.Shuffle,
        };
        // Parse checks only for "music", so any other kind reads back as a light show.
        o["kind"] = d.Music ? "music" : "light";
        // A null Every is written as JSON null, and Parse turns that back into null.
        o["every"] = d.Every is double e ? JsonValue.Create(e) : null;
        // Parse checks only for "fixed", so "random" here simply means "not fixed".
        o["trMode"] = d.Fixed ? "fixed" : TrRandom;
        // TrFix is written even when Fixed is false. Parse keeps it only if it is a known id and
        // otherwise uses "fade".
        o["trFixed"] = d.TrFix;
        return o;
    }

    // 读档：坏档 / 坏节目一律跳过，读出多少算多少
    public static List<ShowDef> FromJson(string? json)
    {
        var list = new List<ShowDef>();
        // A null or empty input returns an empty list without parsing.
        if (string.IsNullOrEmpty(json)) return list;
        try
        {
            // JsonNode.Parse reads the whole text up front, so malformed JSON throws here and the
            // catch returns an empty list. Entries in shows that are not objects are skipped.
            if (JsonNode.Parse(json)?["shows"] is not JsonArray arr) return list;
            foreach (var o in arr.OfType<JsonObject>())
                if (Parse(o) is { } d) list.Add(d);
        }
        catch { }
        return list;
    }

    // 单个节目：字段逐一净化，一节都没有 → null
    public static ShowDef? Parse(JsonNode o)
    {
        try
        {
            // GetValue throws when the name is not a string, which drops the whole show through
            // the catch. A missing name becomes "".
            var d = new ShowDef { Name = Clean(o["name"]?.GetValue<string>()) };
            // Builtin is true only for a real JSON true.
            d.Builtin = o["builtin"] is JsonValue b && b.TryGetValue(out bool bi) && bi;
            // Take counts every array row, including the short or empty ones skipped below, so
            // invalid rows still use up the 40-row budget.
            if (o["segs"] is JsonArray segs)
                foreach (var n in segs.OfType<JsonArray>().Take(MaxSegs))
                {
                    // A row needs at least an effect and a seconds value.
                    if (n.Count < 2) continue;
                    // A non-string effect throws and discards the whole show, while a null effect
                    // only skips the row.
                    string? fx = n[0]?.GetValue<string>();
                    if (string.IsNullOrEmpty(fx)) continue;
                    // Seconds default to 10 and are snapped by ClampSec, which uses banker's
                    // rounding: 7.3 becomes 7.5, 7.25 becomes 7.0, and 1 becomes 3.
                    d.Segs.Add(new ShowSeg
                    {
                        Effect = fx, Sec = ClampSec(Num(n[1], 10)),
                        Tr = n.Count >= 3 ? CleanTr(Str(n[2])) : null,
                        Color = n.Count >= 4 && Colorable(fx) ? CleanColor(Str(n[3])) : null,
                    });
                }
            if (o["trans"] is JsonArray tr)
            {
                // Keeps known ids only, without duplicates. A non-string entry throws and discards
                // the show.
                d.Trans = tr.Select(x => x?.GetValue<string>()).OfType<string>().Where(x => TransIndex(x) >= 0).Distinct().ToList();
                // An explicit list with nothing valid in it means all eight transitions.
                if (d.Trans.Count == 0) d.Trans = TransInfo.Select(t => t.id).ToList();
            }
            d.TrSec = Math.Round(Clamp(Num(o["tr"], DefTr), MinTr, MaxTr), 2);
            // Loop defaults to true: it is off only when the value is an explicit false.
            d.Loop = o["loop"] is not JsonValue lp || !lp.TryGetValue(out bool l) || l;
            // Shuffle is the opposite of Loop and is on only when the value is an explicit true.
            d.Shuffle = o["shuffle"] is JsonValue sh && sh.TryGetValue(out bool s) && s;
            d.Music = Str(o["kind"]) == "music";
            // Any finite number is rounded and clamped, so 1.4 becomes 3 and 900 becomes 300.
            // Anything else leaves the show without an interval.
            d.Every = o["every"] is JsonValue ev && ev.TryGetValue(out double k) && double.IsFinite(k) ? ClampEvery(k) : null;
            d.Fixed = Str(o["trMode"]) == "fixed";
            string? fix = Str(o["trFixed"]);
            d.TrFix = fix is not null && TransIndex(fix) >= 0 ? fix : "fade";
            // A show with no usable segment is returned as null, and FromJson then leaves it out.
            return d.Segs.Count == 0 ? null : d;
        }
        catch { return null; }
    }

    /// <summary>
    /// Unlike GetValue, returns null for a missing or non-string node instead of throwing.
    /// </summary>
    static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    /// <summary>
    /// Returns def when the node is missing, cannot be read as a double, or is NaN or infinite.
    /// </summary>
    static double Num(JsonNode? n, double def) => n is JsonValue v && v.TryGetValue(out double x) && double.IsFinite(x) ? x : def;

    // 节目名：去控制字符、trim、截长
    public static string Clean(string? n)
    {
        // Control characters are removed before trimming, so whitespace hidden behind them is
        // trimmed too.
        n = new string((n ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return n.Length <= MaxSegs ? n : n.Substring(0, MaxSegs);
    }

    // ---------------- ② 时长编排：MakePlan + 时间查询 + 整曲编辑器 / 试播定位 ----------------
    // 一整曲的预算表：当前这轮是什么顺序、每段停多久、每个交棒从什么切到什么
    // segs = 轮换还是乱序 → 顺序 ord；交棒池（若 tr 指定了具体款式就只剩那一款）→ tro
    // 乱序时若 ord[0] 恰是上一轮的末段 → 与随机另一段交换
    static int[] Enabled(ShowDef d) => d.Fixed ? new[] { Math.Max(0, TransIndex(d.TrFix!)) } : Checked(d);
    /// <summary>
    /// Checked gives the show's distinct, valid checked transitions and falls back to all eight.
    /// Enabled, above it, gives just TrFix when the show is Fixed, with an unknown TrFix mapping to
    /// index 0.
    /// </summary>
    static int[] Checked(ShowDef d)
    {
        int[] e = d.Trans.Select(TransIndex).Where(x => x >= 0).Distinct().ToArray();
        return e.Length == 0 ? Enumerable.Range(0, TransInfo.Length).ToArray() : e;
    }
    /// <summary>
    /// Every path returns at least one index, so Pick always has something to draw from.
    /// </summary>
    static int[] PoolOf(ShowDef d, string? tr)
    {
        if (tr is null) return Enabled(d);                     // 整首交棒：池 = 选中的那几款
        if (tr == TrRandom) return Checked(d);                 // 池 = 这首节目自己的勾选
        int i = TransIndex(tr);                                // 具体款式：过渡的 id
        // An unrecognised marker falls back to the show-level pool.
        return i < 0 ? Enabled(d) : new[] { i };
    }
    static int Pick(int[] en, Random rng, int exclude)
    { int i; do { i = en[rng.Next(en.Length)]; } while (en.Length > 1 && i == exclude); return i; }

    public sealed class Plan
    {
        public int[] Order;   // 每拍停的段（轮换 / Fisher-Yates 乱序）
        /// <summary>
        /// Tr[k] is the TransInfo index used when leaving the beat at position k.
        /// </summary>
        public int[] Tr;      // 每段结束后交棒的过渡
        /// <summary>
        /// Starts[k] is the sum of the durations of the earlier positions, so Starts[0] is 0.
        /// </summary>
        public double[] Starts;
        /// <summary>
        /// For example, with TrSec at 1.6 a 3-second segment gets min(1.6, 1.5) = 1.5.
        /// </summary>
        public double[] TrLen;   // = min(d.TrSec, Dur/2)：一拍前后交棒互不重叠
        public double Total;
        public double InOff;     // 开头第一拍已从上一轮尾延续来的交棒时长
    }

    // 某拍的时间状态：停在哪一段 + 拍内计数
    //  Tr=-1 表示停在某一段上没有交棒；Tr≥0 表示正把 Order[Pos] 切到 B 那段上，TB 是 B 已播的时长，P 是交棒内 0~1 进度
    public readonly record struct At(int A, double TA, int B, double TB, double P, int Tr, int Pos);

    // 某曲在节目时间 T 处的状态（T < 0 按 0 算）；末拍的交棒只在循环时才有，切到下一轮（next，缺省沿用 cur）的开头那段
    public static At State(ShowDef d, Plan cur, Plan? next, double T)
    {
        int n = cur.Order.Length;
        // An empty plan returns all -1 as a sentinel.
        if (n == 0) return new At(-1, 0, -1, 0, 0, -1, -1);
        T = Math.Max(0, T);
        // Scans back from the last beat to the last start at or before T. A T past Total stays in
        // the last beat.
        int i = n - 1;
        while (i > 0 && T < cur.Starts[i]) i--;
        double e = T - cur.Starts[i];
        // The new segment was already showing as B during the previous transition, so TA continues
        // from there. If the previous TrLen was 1.5, TA is 1.5 at e = 0, which matches TB at the
        // end of that transition.
        double ph = i == 0 ? cur.InOff : cur.TrLen[i - 1];                   // 拍 i 前那次交棒留下的时长（首拍含 InOff）
        double rem = d.Dur(cur.Order[i]) - e;                                // 这拍剩余时长
        double L = cur.TrLen[i];                                             // 这次交棒长
        // A transition fills the last L seconds of a beat, and for the last beat only when
        // looping. L > 0 also prevents division by zero. For example, with a duration of 12, L of
        // 1.6 and e of 11: rem is 1, TB is 0.6 and P is 0.375.
        if ((i < n - 1 || d.Loop) && rem < L && L > 0)                       // 拍尾：渲染这次交棒
        {
            // At the wrap, B is the first segment of the next pass's plan.
            int nextIdx = i < n - 1 ? cur.Order[i + 1] : (next ?? cur).Order[0];
            // Past Total, rem goes negative, so P is clamped to 1.
            return new At(cur.Order[i], e + ph, nextIdx, Math.Max(0, L - rem),
                          Clamp(1 - rem / L), cur.Tr[i], i);
        }
        return new At(cur.Order[i], e + ph, -1, 0, 0, -1, i);                // 拍内
    }

    // 编辑器试播：直接对某「段」在裸时间 t 循环——不受交棒影响，按段时长取余
    public static At SoloAt(ShowDef d, int seg, double t)
    {
        if (seg < 0 || seg >= d.Segs.Count) return new At(-1, 0, -1, 0, 0, -1, -1);
        double dur = d.Dur(seg);
        t = Math.Max(0, t);
        // Wraps t by the segment's duration, so t = 30 with a 12-second segment gives 6. A
        // non-positive duration gives 0. Pos holds the segment index here.
        return new At(seg, dur > 0 ? t - Math.Floor(t / dur) * dur : 0, -1, 0, 0, -1, seg);
    }

    // ---------------- ③ 八种过渡的几何函数 Trans ----------------
    // 形参：id 过渡，p 交棒进度 0~1，(u, v) 键的坐标，i 键序号（溶解的随机种子），g 几何组
    // 出参：(inNew, overlayAlpha)

    // 小工具：
    public static double Clamp(double x, double a = 0, double b = 1) => Math.Min(b, Math.Max(a, x));
    /// <summary>
    /// Smoothstep. With a &gt; b the ramp reverses, giving 1 on the low side, which Trans uses so
    /// that points already passed by the edge show the new effect.
    /// </summary>
    public static double Sm(double a, double b, double x) { double c = Clamp((x - a) / (b - a)); return c * c * (3 - 2 * c); }
    /// <summary>
    /// The fractional part of a scaled sine: a repeatable value in [0,1) for each input.
    /// </summary>
    public static double Hash(double a, double b = 0) { double c = Math.Sin(a * 127.1 + b * 311.7) * 43758.5453; return c - Math.Floor(c); }
    static double Hypot(double a, double b) => Math.Sqrt(a * a + b * b);
    static double Sq(double x) => x * x;

    // 几何组：键盘的范围与中心，预算一次并传入
    public readonly record struct Geo(double x0, double x1, double y0, double y1, double W, double H, double cx);

    // (id, p, u, v, i, g) → (inNew = 这格已是新灯效 0~1, overlayAlpha = 覆盖一层白)
    public static (double inNew, double ov) Trans(int id, double p, double u, double v, double i, Geo g)
    {
        double cy = (g.y0 + g.y1) / 2;                                // 垂直中线
        double x = u - g.cx, y = (v - cy) * 1.1;                      // 相对中心的分量
        double col = (u - g.x0) / g.W;                                // 0=左 → 1=右
        // ang is the angle measured in whole turns within [0,1), with 0 along +x. rMax matches the
        // 1.1 vertical scale, so a corner key has norm 1.
        double r = Hypot(x, y), ang = (Math.Atan2(y, x) / (2 * Math.PI) + 1) % 1, rMax = Hypot(g.W / 2, g.H * .55);
        switch (id)
        {
            // Fade uses only p, with no overlay.
            case 0: return (Sm(0, 1, p), 0);   // fade
            case 1:                            // wipe
            {
                // The edge s runs from -0.12 to 1.12, so its ±0.06 soft band is fully off the
                // board at both ends. For example, at p = 0 every col ≥ 0 gives 0. The white line
                // is a Gaussian peaking at 0.85 on the edge.
                double s = -.12 + 1.24 * p; return (Sm(s + .06, s - .06, col), Math.Exp(-Sq((col - s) / .05)) * .85);
            }
            case 2:                            // iris（覆盖环 + 新灯效由中心向外开）
            {
                double norm = r / rMax, s = -.1 + 1.25 * p;
                // The ring runs from -0.1 to 1.15, past norm 1, so corner keys finish by p = 1.
                return (Sm(s + .08, s - .08, norm), Math.Exp(-Sq((norm - s) / .07)) * .7);
            }
            case 3:                            // dissolve
            {
                // Each key turns over between p = h/1.25 and p = (h + 0.25)/1.25. Since h < 1,
                // every key has finished by p = 1.
                double h = Hash(i, 909), a = Clamp((p * 1.25 - h * 1) / .25);
                // The white peaks at 0.9 halfway through each key's own turn.
                return (a, a > 0 && a < 1 ? .9 * Math.Sin(a * Math.PI) : 0);
            }
            case 4:                            // ripple（从底部中心荡开）
            {
                // The centre sits half a unit above the bottom edge, and the vertical axis is
                // scaled by 1.2.
                double pl = Hypot(u - g.cx, (v - (g.y1 - .5)) * 1.2), max = Hypot(g.W / 2, g.H * 1.2);
                double s = -.08 + 1.2 * p, norm = pl / max;
                return (Sm(s + .05, s - .05, norm), Math.Exp(-Sq((norm - s) / .06)));
            }
            case 5:                            // flash（前段闪白，后段从白光里浮出新灯效）
            {
                // inNew stays 0 while the white rises to 0.9, then jumps to 1 at p = 0.42 under
                // full white, and the white then fades to 0.
                var (ph, t) = p < .42 ? (0, Sm(0, .42, p) * .9) : (1, (1 - Sm(.42, 1, p)) * .9);
                return (ph, t);
            }
            case 6:                            // blinds（每行 0.35 重叠错峰翻过去）
            {
                // The row at y0 starts at p = 0 and is done by about 0.23, while the row at y1
                // starts at 0.33 and is done by about 0.57.
                double row = (v - g.y0) / g.H, a = Clamp((p * 1.5 - row * .5) / .35);
                return (a, a > 0 && a < 1 ? .5 * Math.Sin(a * Math.PI) : 0);
            }
            default:  // spin（按角度从 12 点扫一圈，中心附近的白边淡掉）
            {
                // norm is 0 where ang is 0.75 (y negative on the vertical axis) and grows with
                // ang. The edge runs from -0.05 to 1.05.
                double norm = (ang + .25) % 1, s = -.05 + 1.1 * p;
                // White is scaled down within 3 units of the centre, where angles crowd together.
                return (Sm(s + .03, s - .03, norm), Math.Exp(-Sq((norm - s) / .03)) * .8 * Math.Min(1, r / 3));
            }
        }
    }

    // prevTr = 上一轮最后一次交棒用过的款，prevLast = 上一轮的末段
    // inOff：首段开头已经过去的交棒时长
    public static Plan MakePlan(ShowDef d, Random rng, int prevTr = -1, int prevLast = -1, double inOff = 0)
    {
        int n = d.Segs.Count;
        var ord = Enumerable.Range(0, n).ToArray();
        if (d.Shuffle && n > 1)
        {
            // Fisher-Yates shuffle.
            for (int i = n - 1; i > 0; i--) { int j = rng.Next(i + 1); (ord[i], ord[j]) = (ord[j], ord[i]); }
            // Avoids repeating the previous pass's last segment across the wrap. ord is a
            // permutation, so ord[k] for k ≥ 1 cannot equal prevLast.
            if (ord[0] == prevLast) { int k = 1 + rng.Next(n - 1); (ord[0], ord[k]) = (ord[k], ord[0]); }
        }
        var tro = new int[n];
        // Seeding with prevTr lets the first pick avoid repeating the last transition of the
        // previous pass. A value of -1 excludes nothing.
        int prev = prevTr;
        for (int k = 0; k < n; k++)
        {
            // Uses the marker of the segment being left, so a segment's marker controls its
            // outgoing transition.
            int[] en = PoolOf(d, d.Segs[ord[k]].Tr);                  // 若某段指定了具体款式，池就剩那一个（≥1）
            // Pick redraws until the result differs from the previous transition. With one entry
            // there is nothing to exclude, and Checked's entries are distinct, so the loop ends.
            tro[k] = en.Length == 1 ? en[0] : Pick(en, rng, prev);    // 只一款时不必抽签
            prev = tro[k];
        }
        var p = new Plan { Order = ord, Tr = tro, Starts = new double[n], TrLen = new double[n] };
        double acc = 0;
        // For example, durations of 12, 11 and 11 with TrSec at 1.6 give Starts of 0, 12 and 23, a
        // Total of 34, and TrLen of 1.6 for each beat.
        for (int k = 0; k < n; k++) { double dk = d.Dur(ord[k]); p.Starts[k] = acc; acc += dk; p.TrLen[k] = Math.Min(d.TrSec, dk / 2); }
        p.Total = acc;
        // State uses this only for the first beat's TA.
        p.InOff = inOff;
        return p;
    }

    // 节目编辑器的「时长」：按 0.5 秒吸附并夹在 MinSec~MaxSec
    public static double ClampSec(double s) => Clamp(Math.Round(s / 0.5) * 0.5, ShowCore.MinSec, ShowCore.MaxSec);

    // 「间隔」：取整秒并夹在 MinEvery~MaxEvery
    public static double ClampEvery(double s) =>
        Clamp(Math.Round(s), MinEvery, MaxEvery);
}
