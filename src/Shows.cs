using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceBattery;

/// <summary>
/// 灯光秀文件和分享码：让用户之间能互相送「灯光秀」。
/// 文件是 JSON（{"peldera":"lightshow","v":1,"shows":[…]}），用 Text.Json.Nodes；分享码是同一份 JSON 的
/// URL 安全 Base64，前面加上 <see cref="CodePrefix"/>。
/// </summary>
internal static class ShowCodec
{
    public const string Format = "lightshow";
    public const string Ext = "lumoshow";
    public const string CodePrefix = "LUMOSHOW1.";
    public const int Version = 1;
    private const int MaxText = 2_000_000;

    // ---- 写 ----
    /// <summary>一份或几份灯光秀写成 JSON 文本。</summary>
    public static string Encode(IEnumerable<ShowDef> shows)
    {
        var arr = new JsonArray();
        foreach (var d in shows) arr.Add(ShowCore.ToNode(d));
        var root = new JsonObject { ["peldera"] = Format, ["v"] = Version, ["shows"] = arr };
        return root.ToJsonString();
    }

    /// <summary>分享码：JSON 文件内容的 Base64 —— 一段文字，复制粘贴就能发（离线也行）。</summary>
    public static string ShareCode(IEnumerable<ShowDef> shows)
    {
        var b = System.Text.Encoding.UTF8.GetBytes(Encode(shows));
        // URL-safe Base64: padding stripped and '+' and '/' swapped for '-' and '_', so the code
        // survives links and chat. Decode reverses each step.
        return CodePrefix + Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>读文件或分享码。返回（灯光秀, 读不出来、跳过的份数）。</summary>
    public static (List<ShowDef> shows, int skipped) Decode(string text)
    {
        // Trim does not remove U+FEFF. The first Trim clears whitespace in front of a byte-order
        // mark, and the last clears whitespace behind it.
        text = (text ?? "").Trim().TrimStart('\uFEFF').Trim();
        if (text.Length == 0) throw new BadFile("内容是空的");
        if (text.Length > MaxText) throw new BadFile("内容太大，不像灯光秀");
        string body;
        // The prefix match ignores case, but the Base64 body after it is case-sensitive.
        if (text.StartsWith(CodePrefix, StringComparison.OrdinalIgnoreCase))
        {
            // Whitespace is dropped so a code that a chat app wrapped across lines still decodes.
            var b64 = new string(text[CodePrefix.Length..].Where(c => !char.IsWhiteSpace(c)).ToArray())
                .Replace('-', '+').Replace('_', '/');
            // Restores the padding stripped by ShareCode: a 10-char body gets 2 '=' (12 chars),
            // while a 12-char body gets none.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            try { body = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
            catch { throw new BadFile("分享码不完整或被改过"); }
        }
        else if (text.StartsWith("{")) body = text;
        else throw new BadFile("不是 Peldera 灯光秀文件或分享码");

        JsonNode? root;
        try { root = JsonNode.Parse(body); }
        catch { throw new BadFile("内容不是有效的 JSON"); }
        if (root is not JsonObject o) throw new BadFile("不是 Peldera 灯光秀文件或分享码");
        // A missing "peldera" tag is accepted. A tag that is present but not the string "lightshow"
        // is rejected. "v" is never checked.
        if (o["peldera"] is { } tag && (tag is not JsonValue jv || !jv.TryGetValue<string>(out var fmt) || fmt != Format))
            throw new BadFile("这是别的 Peldera 文件，不是灯光秀");
        if (o["shows"] is not JsonArray arr) throw new BadFile("里面没有灯光秀");

        var list = new List<ShowDef>();
        int skipped = 0;
        foreach (var n in arr)
        {
            // A bad entry counts as skipped rather than failing the whole file. Only a file with
            // no usable show is rejected.
            if (n is JsonObject jo && ShowCore.Parse(jo) is { } d) list.Add(d);
            else skipped++;
        }
        if (list.Count == 0) throw new BadFile("里面没有能用的灯光秀");
        return (list, skipped);
    }

    // ---- 这台电脑上能不能演这份灯光秀 ----
    /// <summary>挑出这台电脑上演得了的段：游戏效果的段去掉，其余段里只留 <paramref name="known"/> 认得的；
    /// 一段都认不得就留下全部非游戏段。全演得了就原样返回自己（下标 null），否则返回只含留下那些段的
    /// 副本和留下的段下标。</summary>
    public static (ShowDef def, int[]? lost) Playable(ShowDef d, Func<string, bool> known)
    {
        // Game segments are always dropped. Example: 5 segments, seg 1 is game and seg 3 unknown,
        // so ok = [0, 2, 4] and a 3-segment copy is returned.
        var keep = Enumerable.Range(0, d.Segs.Count)
            .Where(i => !ShowCore.IsGame(d.Segs[i].Effect))
            .ToArray();
        var ok = keep.Where(i => known(d.Segs[i].Effect)).ToArray();
        // If nothing is recognised, every non-game segment is kept rather than returning an empty
        // show.
        if (ok.Length == 0) ok = keep;
        // The original is returned only when no segment was dropped. If every segment is a game
        // one, the copy has no segments.
        if (ok.Length == d.Segs.Count) return (d, null);
        var c = d.Clone();
        c.Segs = ok.Select(i => d.Segs[i].Clone()).ToList();
        return (c, ok);
    }

    // ---- 导入：逐份落到列表里（起个不冲突的名字、标成自己的） ----
    public static List<ShowDef> Prepare(IEnumerable<ShowDef> shows, ISet<string> taken)
    {
        var list = new List<ShowDef>();
        foreach (var d0 in shows)
        {
            // Cloned so the decoded input is left untouched.
            var d = d0.Clone();
            d.Builtin = false;
            var name = ShowCore.Clean(d.Name);
            if (name.Length == 0) name = d.Music ? "导入的音乐灯光秀" : "导入的灯光秀";
            d.Name = UniqueName(name, taken);
            // Each new name goes into taken at once, so two shows in one import with the same name
            // still end up distinct.
            taken.Add(d.Name);
            list.Add(d);
        }
        return list;
    }
    public static string UniqueName(string b, ISet<string> taken)
    {
        if (!taken.Contains(b)) return b;
        for (int n = 2; ; n++)
        {
            var suffix = $" ({n})";
            // With the suffix, names are cut to 40 chars: a 39-char name becomes its first 36
            // chars plus " (2)". An unsuffixed name is not cut.
            var s = (b.Length + suffix.Length > 40 ? b[..(40 - suffix.Length)] : b) + suffix;
            if (!taken.Contains(s)) return s;
        }
    }
    public static string FileName(string n, IEnumerable<char> bad)
    {
        foreach (var c in bad) n = n.Replace(c, '-');
        return (n.Trim().Length == 0 ? "Peldera 灯光秀" : n.Trim()) + ".lumoshow";
    }

    public sealed class BadFile : Exception { public BadFile(string m) : base(m) { } }
}

/// <summary>灯光秀目录的缩略图：从几段的取样帧里挑出封面帧，或按灯位把几帧混成一帧。</summary>
internal static class ShowThumb
{
    /// <summary>
    /// Pick keeps the first and last slice. Example: n = 10 gives [0, 2, 4, 5, 7, 9].
    /// </summary>
    public const int MaxSlices = 6;   // 最多取 6 份
    public const int Samples = 8;     // 一段里的取样次数
    public const double Blend = 0.25; // 相邻两份画面之间过渡窗口的宽度

    /// <summary>从 n 份里均匀选 ≤ MaxSlices 个下标。</summary>
    public static int[] Pick(int n)
        => n > MaxSlices
            ? Enumerable.Range(0, MaxSlices).Select(i => (int)Math.Round(i * (n - 1) / (double)(MaxSlices - 1))).ToArray()
            : Enumerable.Range(0, n).ToArray();

    /// <summary>一段的取样时刻（均匀分成 <see cref="Samples"/> 份，各取正中）。</summary>
    public static double[] Times(double dur) => Enumerable.Range(0, Samples).Select(j => (j + 0.5) / Samples * Math.Max(0.1, dur)).ToArray();

    /// <summary>一帧画面的封面分数：平均亮度 ×（Blend + 平均饱和度），又亮又有色彩的帧分数高；
    /// 没有可算的灯位时返回 -1。</summary>
    public static double Score(byte[]? f, IReadOnlyList<int> slots)
    {
        // Frames hold 3 bytes per slot. Slots whose triple runs past the frame are skipped.
        if (f == null || slots.Count == 0) return -1;
        double v = 0, m = 0;
        int n = 0;
        foreach (var i in slots)
        {
            int o = i * 3;
            if (o + 2 >= f.Length) continue;
            int mx = Math.Max(f[o], Math.Max(f[o + 1], f[o + 2]));
            int mn = Math.Min(f[o], Math.Min(f[o + 1], f[o + 2]));
            v += mx / 255.0;
            m += (mx - mn) / 255.0;
            n++;
        }
        // Saturated colour outranks grey: pure red scores 1 × (0.25 + 1) = 1.25, and white scores
        // 1 × 0.25 = 0.25.
        return n == 0 ? -1 : v / n * (Blend + m / n);
    }

    /// <summary>一帧里亮着的灯（最亮的分量超过满亮的 1/4）的占比（0..1）。</summary>
    public static double Lit(byte[]? f, IReadOnlyList<int> slots)
    {
        if (f == null || slots.Count == 0) return 0;
        int lit = 0, n = 0;
        foreach (var i in slots)
        {
            int o = i * 3;
            if (o + 2 >= f.Length) continue;
            n++;
            // 63.75 is 255 / 4.
            if (Math.Max(f[o], Math.Max(f[o + 1], f[o + 2])) > 63.75) lit++;
        }
        return n == 0 ? 0 : (double)lit / n;
    }

    /// <summary>暗场里挑封面用的分数：只对亮着的灯算亮度 ×（Blend + 饱和度）的平均，
    /// 再乘上（0.15 + 亮灯占比），所以只有一两个灯亮着的帧分数低。</summary>
    public static double HeroScore(byte[]? f, IReadOnlyList<int> slots)
    {
        if (f == null || slots.Count == 0) return -1;
        double s = 0;
        int lit = 0, n = 0;
        foreach (var i in slots)
        {
            int o = i * 3;
            if (o + 2 >= f.Length) continue;
            n++;
            int mx = Math.Max(f[o], Math.Max(f[o + 1], f[o + 2]));
            if (mx <= 63.75) continue;
            lit++;
            int mn = Math.Min(f[o], Math.Min(f[o + 1], f[o + 2]));
            s += mx / 255.0 * (Blend + (mx - mn) / 255.0); // = 一帧的 Score（只对亮着的灯算）
        }
        // An all-dark frame scores 0, not -1. Example: 1 red light of 10 gives 1.25 × (0.15 + 0.1)
        // = 0.3125.
        return n == 0 || lit == 0 ? 0 : s / lit * (0.15 + (double)lit / n);
    }

    /// <summary>做封面：每份样本先挑出分数最高的一帧；这些帧的亮灯占比中位数够高（≥ 0.5）就按
    /// x 逐灯混成一帧（Ok = true）；否则是暗场，取所有样本里 HeroScore 最高的那一帧（Ok = false）。</summary>
    public static (byte[] Frame, bool Ok) Build(IReadOnlyList<IReadOnlyList<byte[]?>> samples, double[] x, IReadOnlyList<int> slots, int len)
    {
        // 每份样本先各自收成分数最高的那一帧
        var stills = samples.Select(fs => fs.Where(f => f != null).OrderByDescending(f => Score(f!, slots)).FirstOrDefault()).ToList();
        var lits = stills.Where(f => f != null).Select(f => Lit(f!, slots)).OrderBy(v => v).ToArray();
        // Median of the sorted lit shares: [0.2, 0.6, 0.7, 0.9] gives (0.6 + 0.7) / 2 = 0.65.
        double mid = lits.Length == 0 ? 0 : lits.Length % 2 == 1 ? lits[lits.Length / 2] : (lits[lits.Length / 2 - 1] + lits[lits.Length / 2]) / 2;
        // With no non-null frame at all, Compose yields an all-black frame marked Ok.
        if (lits.Length == 0 || mid >= 0.5) return (Compose(stills, x, len), true);
        // 暗场：取所有取样里 HeroScore 最高的那一帧
        var hero = samples.SelectMany(fs => fs).Where(f => f != null).OrderByDescending(f => HeroScore(f!, slots)).First();
        var frame = new byte[len];
        // The chosen frame is cut to len, or zero-filled when shorter.
        Array.Copy(hero!, frame, Math.Min(len, hero!.Length));
        return (frame, false);
    }

    /// <summary>把几帧按灯位逐灯混成一帧：x[i] = 第 i 灯取第几份画面的位置（0..1），
    /// NaN = 这个灯位不碰（留黑）。落在两份画面交界附近时在两份之间平滑过渡；缺的帧或越界的
    /// 分量按黑算。</summary>
    public static byte[] Compose(IReadOnlyList<byte[]?> frames, double[] x, int len)
    {
        var o = new byte[len];
        int n = frames.Count;
        if (n == 0) return o;
        double edge = Blend / 2; // 交界两侧各占的过渡宽度
        // Slots beyond x, or whose triple doesn't fit in len, stay black.
        for (int i = 0; i < x.Length && i * 3 + 2 < len; i++)
        {
            double xx = x[i];
            if (double.IsNaN(xx)) continue; // 这个灯位没有灯：不要碰它
            double p = Math.Clamp(xx, 0, 1) * n;
            int lo = Math.Min(n - 1, (int)p), hi = lo, nb = lo;
            double t = p - lo;
            // Example: n = 4 and x = 0.49 give p = 1.96 and t = 0.96, which is past 0.875, so
            // frames 1→2 blend with t = 0.34. x = 1 clamps to the last frame with no blend.
            if (t > 1 - edge && lo < n - 1) { hi = lo + 1; nb = lo; t = (t - (1 - edge)) / Blend; }
            else if (t < edge && lo > 0) { hi = lo; nb = lo - 1; t = (t + edge) / Blend; }
            // Smoothstep: 0.34 becomes about 0.27, so the blend eases in and out instead of moving
            // linearly.
            t = t * t * (3 - 2 * t);
            byte[]? fa = frames[nb], fb = frames[hi];
            for (int k = 0; k < 3; k++)
            {
                int idx = i * 3 + k;
                double a = fa != null && idx < fa.Length ? fa[idx] : 0, b = fb != null && idx < fb.Length ? fb[idx] : 0;
                o[idx] = (byte)Math.Clamp(Math.Round(a + (b - a) * t), 0, 255);
            }
        }
        return o;
    }
}
