using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

// ---------------------------------------------------------------- 侧边竖灯
// 把键盘帧的颜色按权重分到侧灯的每一段上。
sealed class SideSampler {
    public readonly SideBar Bar;
    readonly (int Slot, double W)[][] w;       // 第 i 段由哪些键按多少权重组成
    readonly string prefix;                     // 设备前缀(AgentFX 覆盖与灯带亮度)
    public SideSampler(SideBar bar, KeySlot[] keys, string? prefix = null) {
        Bar = bar; this.prefix = prefix;
        var ks = keys.Where(k => k.Rect.Width > 0 && k.Rect.Height > 0).ToArray();
        (int, double)[] all = ks.Select(k => (k.Slot, 1.0 / Math.Max(1, ks.Length))).ToArray();
        w = Enumerable.Range(0, bar.Count).Select(i => {
            if (i < bar.AvgFirst) return all;        // 前几段平分所有键
            PointF p = bar.Point(i);                 // 最近 4 个键按距离平方反比加权
            var nb = ks.Select(k => (k.Slot, D: Math.Sqrt(Math.Pow(k.Rect.X + k.Rect.Width / 2 - p.X, 2) + Math.Pow(k.Rect.Y + k.Rect.Height / 2 - p.Y, 2))))
                .OrderBy(x => x.D).Take(4).Select(x => (x.Slot, W: 1.0 / ((x.D + 8) * (x.D + 8)))).ToArray();
            double s = nb.Sum(x => x.W);
            return nb.Select(x => (x.Slot, W: s > 0 ? x.W / s : 0.0)).ToArray();
        }).ToArray();
    }
    public byte[] Colors(byte[] f) { // 每段一组 RGB
        var outp = new byte[w.Length * 3];
        for (int i = 0; i < w.Length; i++) {
            double r = 0, g = 0, b = 0;
            // A slot whose RGB triple lies past the end of the frame is skipped, so that segment
            // comes out darker instead of throwing.
            foreach (var (s, wt) in w[i]) if ((s + 1) * 3 <= f.Length) { r += f[s*3]*wt; g += f[s*3+1]*wt; b += f[s*3+2]*wt; }
            outp[i*3] = (byte)Math.Min(255, Math.Round(r)); outp[i*3+1] = (byte)Math.Min(255, Math.Round(g)); outp[i*3+2] = (byte)Math.Min(255, Math.Round(b));
        }
        // A non-null AgentFX result replaces the sampled colours. Strip brightness is then applied
        // to whichever array is kept.
        if (prefix != null) { outp = AgentFxDevice.Colors(prefix, "side", w.Length) ?? outp; StripBright.Apply(outp, 0, w.Length, prefix); }
        return outp;
    }
}

// ---------------------------------------------------------------- 颜色校正
// 每台键盘/灯带各自的 RGB 校正:各路增益·暗部校正查找表·鲜艳度。
static class WhiteBalance {
    static bool St63(string p) => p is not null && p.StartsWith("lights.keyverse-st63");
    public static int[] Default(string p) => St63(p) ? new[]{ 100, 70, 100 } : new[]{ 100, 100, 100 };
    static bool FullTable(string p) => St63(p) || p == "lights.irok-mg75v2." || p == "lights.keyverse-et65u.";
    static readonly object lk = new();
    static readonly Dictionary<string,int[]> cache = new();
    static readonly Dictionary<string,bool> lowCache = new();
    static readonly HashSet<string> firmwareLow = new();
    /// <summary>
    /// The cached Low value is dropped so that the next Low() call picks up the new default.
    /// </summary>
    public static void FirmwareDefault(string p, bool on) { lock (lk) { if (on) firmwareLow.Add(p); else firmwareLow.Remove(p); lowCache.Remove(p); } }
    public static bool LowDefault(string p) { lock (lk) return FullTable(p) || p == "lights.mr-moon75." || firmwareLow.Contains(p); }
    // 校正后的精确值(浮点):和写进键盘的同一条流程
    public static (double r, double g, double b) Precise(double r, double g, double b, string p) {
        var c = Get(p); bool lo = Low(p); double vk = Vivid(p) / 100.0;
        byte[] t = LowTable(p);
        double Curve(double x) { double f = Math.Clamp(x, 0, 255); if (!lo) return f;
            // Fractional inputs interpolate between neighbouring table entries. Min keeps i+1
            // inside the 256-entry table.
            int i = (int)Math.Floor(f); double fr = f - i; return t[i] * (1 - fr) + t[Math.Min(255, i + 1)] * fr; }
        double mx = Math.Max(Curve(r), Math.Max(Curve(g), Curve(b)));
        // Vividness lowers each channel in proportion to how far it sits below the brightest one,
        // and the brightest stays unchanged. With x=128, mx=255 and vk=1, the result is about 64.
        double C(double x, int q) { double v = mx > 0 ? x * (1 - vk * (1 - x / mx)) : 0; return v * c[q] / 100.0; }
        double R = Curve(r), G = Curve(g), B = Curve(b);
        return (C(R, 0), C(G, 1), C(B, 2));
    }
    static byte[] LowTable(string p) { lock (lk) return FullTable(p) || firmwareLow.Contains(p) ? Full : Mad60QLow.Table; }
    public static int[] Get(string p) { lock (lk) { if (cache.TryGetValue(p, out var c)) return c;
        c = Parse(Settings.String(p + "wb"), Default(p)); cache[p] = c; return c; } }
    static int[] Parse(string s, int[] v) {
        var parts = (s ?? "").Split(',');
        // Only an exact three-part value is used. Parts that fail to parse keep the default and
        // the rest are clamped to 0–100.
        if (parts.Length == 3) for (int i = 0; i < 3; i++) if (int.TryParse(parts[i].Trim(), out int x)) v[i] = Math.Clamp(x, 0, 100);
        return v;
    }
    public static void Set(string p, int r, int g, int b) {
        var v = new[]{ Math.Clamp(r,0,100), Math.Clamp(g,0,100), Math.Clamp(b,0,100) };
        var d = Default(p);
        lock (lk) cache[p] = v;
        // A value equal to the default is stored as null, so the setting keeps following the
        // default.
        Settings.Set(p + "wb", v[0]==d[0] && v[1]==d[1] && v[2]==d[2] ? null : $"{v[0]},{v[1]},{v[2]}");
    }
    public static string? Note(string p) {
        var c = Get(p); var d = Default(p);
        bool lo = Low(p), loD = LowDefault(p); int vk = Vivid(p);
        if (c[0]==d[0] && c[1]==d[1] && c[2]==d[2] && lo==loD && vk==0) return null;
        string zero = string.Join(" / ", new[]{"R","G","B"}.Where((_, i) => c[i]==0));
        return $"颜色校正不是默认:R {c[0]}% · G {c[1]}% · B {c[2]}%(默认 {d[0]} / {d[1]} / {d[2]})· 暗部校正{(lo?"开":"关")} · 鲜艳度 {vk}%" +
            (zero.Length > 0 ? $";{zero} 是 0:键盘上这几路完全不亮(预览不受影响),要还原点「更多 → 颜色校正 → 默认」" : "");
    }
    public static bool Low(string p) { lock (lk) { if (lowCache.TryGetValue(p, out var c)) return c;
        c = Settings.Bool(p + "wbLow", LowDefault(p)); lowCache[p] = c; return c; } }
    public static void SetLow(string p, bool on) { lock (lk) lowCache[p] = on; Settings.Set(p + "wbLow", on); }
    // 鲜艳度·默认 0(0 时字节不变)
    static readonly Dictionary<string,int> vividCache = new();
    public static int Vivid(string p) { lock (lk) { if (vividCache.TryGetValue(p, out var c)) return c;
        c = Math.Clamp(Settings.Int(p + "wbVivid", 0), 0, 100); vividCache[p] = c; return c; } }
    public static void SetVivid(string p, int x) {
        x = Math.Clamp(x, 0, 100); lock (lk) vividCache[p] = x;
        if (x == 0) Settings.Set(p + "wbVivid", null); else Settings.Set(p + "wbVivid", x);
    }
    /// <summary>
    /// This is the integer form of the same vividness formula. Adding 50·m rounds to nearest, so
    /// c=128, m=255, k=100 gives 64.
    /// </summary>
    public static int VividC(int c, int m, int k) => m == 0 ? c : c - (k * c * (m - c) + 50 * m) / (100 * m);
    // 校正预览用的测试色
    public static readonly byte[][] TestColors = [[255,255,255],[255,0,0],[0,255,0],[0,0,255],[255,255,0],[255,0,255]];
    static int testC;
    static string? testP; static long testAt;
    public static int TestColor { get { lock (lk) return testC; } }
    // 开启或关闭某台设备的校正预览
    public static void Test(string p, bool on, int c = 0) {
        // Switching off clears the preview only if this device is the one being previewed.
        lock (lk) { testP = on ? p : (testP==p ? null : testP); testAt = Environment.TickCount64; if (on) testC = Math.Clamp(c, 0, TestColors.Length-1); }
    }
    /// <summary>
    /// The preview lapses 180000 ms (3 minutes) after the last Test call.
    /// </summary>
    public static bool Testing(string p) { lock (lk) return testP == p && Environment.TickCount64-testAt < 180000; }
    // 校正预览帧:当前测试色按亮度缩放后填满
    public static byte[] TestFrame(int len, double bright) {
        var t = TestColors[TestColor];
        var o = new byte[len];
        for (int i = 0; i < len; i++) o[i] = (byte)Math.Clamp(Math.Round(t[i % 3] * bright), 0, 255);
        return o;
    }
    // 伽马 2.2 查找表
    public static readonly byte[] Full = Enumerable.Range(0, 256)
        .Select(v => (byte)Math.Round(255.0 * Math.Pow(v / 255.0, 2.2), MidpointRounding.AwayFromZero)).ToArray();

    // 逐字节校正:暗部查表·鲜艳度·各路增益
    public static byte[] Apply(byte[] f, string p) {
        if (f is null) return f!;
        int[] c = Get(p); bool low = Low(p); int vk = Vivid(p);
        // With nothing to change, the input array itself is returned rather than a copy.
        if (!low && vk == 0 && c[0] == 100 && c[1] == 100 && c[2] == 100) return f;
        var t = low ? LowTable(p) : null;
        var o = new byte[f.Length];
        int n3 = f.Length / 3 * 3;
        for (int i = 0; i < n3; i += 3) {
            int r = t is null ? f[i] : t[f[i]]; int g = t is null ? f[i+1] : t[f[i+1]]; int b = t is null ? f[i+2] : t[f[i+2]];
            if (vk > 0) { int m = Math.Max(r, Math.Max(g, b)); r = VividC(r, m, vk); g = VividC(g, m, vk); b = VividC(b, m, vk); }
            // Integer division truncates, so 255 at a gain of 70 gives 178.
            o[i] = (byte)(r * c[0] / 100); o[i+1] = (byte)(g * c[1] / 100); o[i+2] = (byte)(b * c[2] / 100);
        }
        // Bytes left over after the last whole triple get the table and gain by position, but no
        // vividness.
        for (int i = n3; i < f.Length; i++) o[i] = (byte)((t is null ? f[i] : t[f[i]]) * c[i % 3] / 100);
        return o;
    }
}

// ---------------------------------------------------------------- 灯带亮度(每台灯带各自)
static class StripBright {
    static readonly object lk = new();
    static readonly Dictionary<string,double> cache = new();
    public static double Get(string p) { lock (lk) { if (cache.TryGetValue(p, out var c)) return c;
        c = Math.Clamp(Settings.Double(p + "stripBright", 1), 0, 2); cache[p] = c; return c; } }
    public static void Set(string p, double v) {
        v = Math.Clamp(v, 0, 2); lock (lk) cache[p] = v;
        Settings.Set(p + "stripBright", v);
    }
    public static void Apply(byte[] col, int from, int to, string p) {
        double k = Get(p);
        // The range is clamped to whole LEDs in col. If LegacyStrip handles it, nothing more is
        // done here.
        if (ApplyLegacy(col, Enumerable.Range(Math.Max(0, from), Math.Max(0, Math.Min(to, col.Length / 3) - Math.Max(0, from))), p, k)) return;
        if (k == 1) return;                      // 亮度 100% 不改
        // 低亮度时按时间抖动
        double now = k <= 0.5 ? Now.Seconds : 0;
        bool dith = k <= 0.5 && LowBright.Enabled(p);
        for (int i = Math.Max(0, from); i < to && (i + 1) * 3 <= col.Length; i++) Scale(col, i, k, now, dith);
    }
    public static void Apply(byte[] col, IEnumerable<int> leds, string p) {
        double k = Get(p);
        if (ApplyLegacy(col, leds, p, k)) return;
        if (k == 1) return;
        double now = k <= 0.5 ? Now.Seconds : 0;
        bool dith = k <= 0.5 && LowBright.Enabled(p);
        foreach (int i in leds) if (i >= 0 && (i + 1) * 3 <= col.Length) Scale(col, i, k, now, dith);
    }

    // 交给 LegacyStrip 处理;"lights." 的前 6 灯不参与
    static bool ApplyLegacy(byte[] col, IEnumerable<int> leds, string p, double k) {
        if (p == "lights.aurora80." || p == "lights.pmo-p75.") return false;
        // For prefix "lights.", LEDs 0–5 are never passed on.
        return LegacyStrip.Apply(col, leds.Where(i => p != "lights." || !(i < 6)).ToArray(), p, Now.Seconds, k);
    }
    static void Scale(byte[] col, int i, double k, double now, bool dither) {
        // At 50% or below, each byte goes through LowBright.Quantize, keyed by its byte index.
        // Above that, a plain rounded product is used, capped at 255 because k can reach 2.
        if (k <= 0.5) for (int c = 0; c < 3; c++) col[i*3+c] = LowBright.Quantize(col[i*3+c] * k, i * 3 + c, now, dither);
        else for (int c = 0; c < 3; c++) col[i*3+c] = (byte)Math.Min(255, Math.Round(col[i*3+c] * k));
    }
    // 这台设备的设置页上是否显示灯带亮度
    public static bool Shown(Board b) => b.Side != null ? b.Side.Available : b.Id switch {
        "nut108" or "nut65" or "aurora80" or "pmo-p75" => true,
        "welnora-nova98" => Nova98.StripFwSeen(),
        _ => false,
    };
}
