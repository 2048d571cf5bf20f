/*
 * Loads the layout of an LED strip's zones from a JSON resource, keeps per-zone lighting settings
 * in in-memory caches over the settings store, and renders frames into an RGB888 byte buffer. Load
 * turns each zone's segment list into LED indices and two position arrays: loop positions along
 * the whole strip, and local positions spread only over the ranges the zone covers. The static
 * caches are keyed by settings prefix and share one lock, and the setters update the cache before
 * they persist. HiveStripRender re-reads every zone's cached config on each Apply call, so a
 * change made through Set appears on the next frame.
 */
using System.Text.Json.Nodes;

namespace DeviceBattery;

internal static class HiveStrip
{
    public const string NewSince = "1.1.3";
    // 模式表 + 渲染。设置键 <前缀>strip.<区域 id>.mode/color/bright/speed/rev/rainbow/
    // soft；<前缀>strip.loop 控循环，<前缀>strip.keys 控字母键开关。
    public static readonly string[] Modes = { "follow", "solid", "breathe", "rainbow", "chase", "music", "off" };
    public static readonly string[] ModeTitles =
        { "跟随灯效", "单色", "呼吸", "彩虹流动", "流光", "音乐律动", "关" };

    /// <summary>
    /// Apply uses this check to decide whether several zones may share one strip-wide phase.
    /// </summary>
    public static bool Flows(string m) =>
        m is "breathe" or "rainbow" or "chase" or "music";

    /// <summary>
    /// Drives HiveStripRender.Animated, which tells the caller whether frames must keep being
    /// redrawn.
    /// </summary>
    public static bool Animated(string m) => m is "breathe" or "rainbow" or "chase" or "music";

    /// <summary>
    /// Cfg is a value type, so a Cfg returned by Get is a copy and editing it does not change the
    /// cache until it is passed to Set.
    /// </summary>
    public struct Cfg
    {
        public string Mode;
        public double R, G, B;   // 单色/呼吸/流光 底色
        public double Bright;    // 0..1
        public double Speed;     // 速度倍率
        public bool Reverse;
        public bool Rainbow;
        public bool Soft;

        /// <summary>
        /// The defaults are follow mode, white, full brightness and normal speed, with Reverse,
        /// Rainbow and Soft all false.
        /// </summary>
        public static Cfg Default => new()
        { Mode = "follow", R = 1, G = 1, B = 1, Bright = 1, Speed = 1 };
    }

    /// <summary>
    /// TopIndex is the highest LED index seen in either "map" or the zone segments, or -1 if none.
    /// Any missing resource or parse exception, including a zone without "id", returns an empty
    /// result.
    /// </summary>
    public static (HiveZone[] Zones, int TopIndex, int? Leds) Load(string res)
    {
        try
        {
            using var s = KeyMap.Resource(res);
            if (s == null) return ([], -1, null);
            var root = JsonNode.Parse(s)!;
            int top = -1;
            // Only the first element of each "map" entry is read, and it counts as an LED index
            // for TopIndex.
            if (root["map"] is JsonArray maps)
                foreach (var m in maps) top = Math.Max(top, m![0]!.GetValue<int>());
            var list = new List<HiveZone>();
            if (root["zones"] is JsonArray zs)
                foreach (var z in zs)
                {
                    var ids = new List<int>();
                    var locs = new List<double>();
                    var segs = new List<int[]>();
                    var segRanges = new List<(double Lo, double Hi)>();
                    foreach (var sn in z!["segs"]!.AsArray())
                    {
                        // A segment is [first, last] or [first, last, a, b]. The run is inclusive
                        // and keeps the listed order, so 7,4 yields 7,6,5,4. The values a and b
                        // are the loop positions of the two ends and default to 0 and 1, and they
                        // are read only when the segment has at least four elements.
                        int d = sn![0]!.GetValue<int>(), e = sn[1]!.GetValue<int>();
                        double a = sn.AsArray().Count >= 4 ? sn[2]!.GetValue<double>() : 0;
                        double b = sn.AsArray().Count >= 4 ? sn[3]!.GetValue<double>() : 1;
                        var run = d <= e ? Enumerable.Range(d, e - d + 1).ToArray()
                            : Enumerable.Range(e, d - e + 1).Reverse().ToArray();
                        for (int j = 0; j < run.Length; j++)
                        {
                            ids.Add(run[j]);
                            // LEDs are spaced evenly from a to b. For example, a run of 5 with
                            // a=0.2 and b=0.4 gives 0.2, 0.25, 0.3, 0.35 and 0.4, while a
                            // single-LED run sits at the midpoint.
                            locs.Add(a + (b - a) * (run.Length > 1 ? j / (double)(run.Length - 1) : 0.5));
                            top = Math.Max(top, run[j]);
                        }
                        segs.Add(run);
                        // The range is stored with Lo <= Hi, so a segment running from 0.4 down to
                        // 0.2 covers the same span as one running from 0.2 up to 0.4.
                        segRanges.Add((Math.Min(a, b), Math.Max(a, b)));
                    }
                    // A zone whose "segs" array is empty produces no LEDs and is left out of the
                    // result.
                    if (ids.Count == 0) continue;
                    var merged = new List<(double Lo, double Hi)>();
                    // After sorting by Lo, overlapping or touching ranges (within 1e-6) are merged
                    // so that shared coverage is not counted twice in total.
                    foreach (var r in segRanges.OrderBy(r => r.Lo))
                        if (merged.Count > 0 && r.Lo <= merged[^1].Hi + 0.000001)
                            merged[^1] = (merged[^1].Lo, Math.Max(merged[^1].Hi, r.Hi));
                        else
                            merged.Add(r);
                    // The 1e-6 floor avoids division by zero when every range has zero width.
                    double total = Math.Max(1e-6, merged.Sum(r => r.Hi - r.Lo));
                    // A local position is the covered length before p divided by total, so gaps
                    // are skipped. With merged ranges [0,0.2] and [0.6,0.8], total is 0.4 and
                    // p=0.7 gives (0.2+0.1)/0.4=0.75. A p past every range gives 1.
                    var local = locs.Select(p =>
                    {
                        double c = 0;
                        foreach (var r in merged)
                        {
                            if (p <= r.Hi + 1e-6)
                                return Math.Min(1, Math.Max(0, (c + Math.Max(0, p - r.Lo)) / total));
                            c += r.Hi - r.Lo;
                        }
                        return 1;
                    }).ToArray();
                    list.Add(new HiveZone
                    {
                        Id = z["id"]!.GetValue<string>(),
                        Name = z["name"]?.GetValue<string>() ?? z["id"]!.GetValue<string>(),
                        Leds = ids.ToArray(),
                        LoopPos = locs.ToArray(),
                        LocalPos = local,
                        Segs = segs.ToArray(),
                    });
                }
            // Leds is the optional explicit "leds" count, and it is null when that key is absent.
            return (list.ToArray(), top, root["leds"]?.GetValue<int>());
        }
        catch { return ([], -1, null); }
    }

    /// <summary>
    /// Returns the largest of b, TopIndex+1 and the declared count. For example, b=60, TopIndex=71
    /// and leds=80 give 80. The resource is parsed again on every call, and a failed load leaves
    /// max(b, 0).
    /// </summary>
    public static int SendLeds(int b, string res)
    {
        var m = Load(res);
        return Math.Max(b, Math.Max(m.TopIndex + 1, m.Leds ?? 0));
    }

    /// <summary>
    /// This one lock guards the cache, loops, global and keysOn dictionaries, but the Settings
    /// writes happen outside it.
    /// </summary>
    static readonly object lk = new();
    static readonly Dictionary<string, Cfg> cache = new();
    static readonly Dictionary<string, bool> loops = new();

    public static Cfg Get(string p, string zone) => GetKey(p + "strip." + zone + ".");

    /// <summary>
    /// The key k is the full prefix ending in a dot. The first read loads from Settings and caches
    /// the result, and later reads never see Settings again, so only Set refreshes the cache. An
    /// unknown mode falls back to follow, brightness is clamped to 0..1 and speed to 0.25..3.
    /// </summary>
    public static Cfg GetKey(string k)
    {
        lock (lk)
            if (cache.TryGetValue(k, out var v)) return v;
            else
            {
                v = Cfg.Default;
                string m = Settings.String(k + "mode");
                if (m != null && Array.IndexOf(Modes, m) >= 0) v.Mode = m;
                (v.R, v.G, v.B) = RgbOf(Settings.String(k + "color") ?? "#FFFFFF");
                v.Bright = Math.Clamp(Settings.Double(k + "bright", 1), 0, 1);
                v.Speed = Math.Clamp(Settings.Double(k + "speed", 1), 0.25, 3);
                v.Reverse = Settings.Bool(k + "rev", false);
                v.Rainbow = Settings.Bool(k + "rainbow", false);
                v.Soft = Settings.Bool(k + "soft", false);
                cache[k] = v;
                return v;
            }
    }

    /// <summary>
    /// The Cfg is cached exactly as passed, without the clamping GetKey applies, and then every
    /// field is persisted, with the color stored as hex.
    /// </summary>
    public static void Set(string p, string zone, Cfg c)
    {
        string k = p + "strip." + zone + ".";
        lock (lk) cache[k] = c;
        Settings.Set(k + "mode", c.Mode);
        Settings.Set(k + "color", HexOf(c.R, c.G, c.B));
        Settings.Set(k + "bright", c.Bright);
        Settings.Set(k + "speed", c.Speed);
        Settings.Set(k + "rev", c.Reverse);
        Settings.Set(k + "rainbow", c.Rainbow);
        Settings.Set(k + "soft", c.Soft);
    }

    /// <summary>
    /// Looping defaults to on when nothing has been stored, and the first value read is cached for
    /// the prefix.
    /// </summary>
    public static bool Loop(string p)
    {
        lock (lk)
            if (loops.TryGetValue(p, out var v)) return v;
            else { v = Settings.Bool(p + "strip.loop", true); loops[p] = v; return v; }
    }

    public static void SetLoop(string p, bool on)
    {
        lock (lk) loops[p] = on;
        Settings.Set(p + "strip.loop", on);
    }

    static readonly Dictionary<string, double> global = new();
    /// <summary>
    /// The global brightness lives only in memory and is never persisted, and GlobalBright returns
    /// 1 until it is set. Apply clamps it to 0..2.
    /// </summary>
    public static void SetGlobal(string p, double v) { lock (lk) global[p] = v; }
    public static double GlobalBright(string p) { lock (lk) return global.TryGetValue(p, out var v) ? v : 1; }

    // 字母键开关：未存过的键视为打开。
    static readonly Dictionary<string, bool> keysOn = new();
    public static bool KeysOn(string p)
    {
        lock (lk)
            if (keysOn.TryGetValue(p, out var v)) return v;
            else { v = Settings.Bool(p + "strip.keys", true); keysOn[p] = v; return v; }
    }
    public static void SetKeysOn(string p, bool on) { lock (lk) keysOn[p] = on; Settings.Set(p + "strip.keys", on); }
    /// <summary>
    /// Returns the new state after flipping the cached value and persisting it.
    /// </summary>
    public static bool ToggleKeys(string p) { bool on = !KeysOn(p); SetKeysOn(p, on); return on; }

    // 单灯带开关：记住上一个不是“关”的模式，下一次再次勾选时恢复。
    public static string ToggleZone(string p, string zone)
    {
        // The previous mode is written only to Settings, not to the cache. Restoring falls back to
        // follow when no valid mode other than off was saved.
        var c = Get(p, zone);
        string prevKey = p + "strip." + zone + ".prevMode";
        if (c.Mode != "off") { Settings.Set(prevKey, c.Mode); c.Mode = "off"; }
        else { string prev = Settings.String(prevKey); c.Mode = prev != null && prev != "off" && Array.IndexOf(Modes, prev) >= 0 ? prev : "follow"; }
        Set(p, zone, c);
        return c.Mode;
    }

    public static string ModeTitle(string m)
    {
        int i = Array.IndexOf(Modes, m);
        // A mode that is not in Modes is returned unchanged as its own title.
        return i < 0 ? m : ModeTitles[i];
    }

    // 十六进制色 / RGB（0..1）互转
    public static (double R, double G, double B) RgbOf(string hex)
    {
        int v;
        // A string that fails to parse falls back to white, and only the low 24 bits are used. For
        // example, "#FF8000" gives (1, 128/255 ≈ 0.502, 0).
        try { v = Convert.ToInt32(hex.TrimStart('#'), 16); } catch { v = 0xFFFFFF; }
        return ((v >> 16 & 255) / 255.0, (v >> 8 & 255) / 255.0, (v & 255) / 255.0);
    }
    public static string HexOf(double r, double g, double b)
    {
        // Each channel is clamped to 0..1, scaled and rounded. For example, 0.5 becomes 127.5,
        // which rounds to 128, written as "80".
        int R = (int)Math.Round(Math.Clamp(r, 0, 1) * 255), G = (int)Math.Round(Math.Clamp(g, 0, 1) * 255),
            B = (int)Math.Round(Math.Clamp(b, 0, 1) * 255);
        return $"#{R:X2}{G:X2}{B:X2}";
    }

    /// <summary>
    /// Returns null when there are no zones. Otherwise it returns an anonymous object carrying the
    /// loop and key switches, the mode lists and each zone's cached config, with the color written
    /// as hex.
    /// </summary>
    public static object? State(string p, HiveZone[] zones, string[]? notes = null) => zones.Length == 0 ? null : new
    {
        notes,
        loop = Loop(p),
        keys = KeysOn(p),
        modes = Modes,
        titles = ModeTitles,
        zones = zones.Select(z => { var c = Get(p, z.Id); return new { z.Id, z.Name, mode = c.Mode, color = HexOf(c.R, c.G, c.B), bright = c.Bright, speed = c.Speed, rev = c.Reverse, rainbow = c.Rainbow, soft = c.Soft }; }).ToArray(),
    };
}

// 灯带分区渲染器：n 灯 RGB888。
internal sealed class HiveStripRender
{
    public readonly HiveZone[] Zones;
    readonly string prefix;
    /// <summary>
    /// These settings-key prefixes share their index with Zones and cfgs, and they are the keys
    /// passed to GetKey on every frame.
    /// </summary>
    readonly string[] keys;
    public int KeyLeds;             // >0 表示前 KeyLeds 灯是字母键，受 KeysOn 开关控制
    readonly HiveStrip.Cfg[] cfgs;    // 每区域当前配置，每帧刷新
    /// <summary>
    /// Three bytes per LED of the longest segment plus three spare. For example, a longest segment
    /// of 30 gives 93 entries, and with no segments the size is based on a length of 1.
    /// </summary>
    readonly double[] tmp;            // 涂抹中间缓冲，最长分段一次开好
    /// <summary>
    /// The field is volatile so that Animated can be read without taking lk while Apply updates it.
    /// </summary>
    volatile bool animated;
    public bool Animated => animated; // 含动效模式时需持续重绘
    readonly object lk = new();      // 串行保护 cfgs
    /// <summary>
    /// There are 18 bands, and music mode interpolates between bands b0 and b0+1 with b0 at most
    /// 16.
    /// </summary>
    readonly double[] bands = new double[18];  // 音乐模式频带，由 AudioMeter.Peek 填充
    public HiveStripRender(HiveZone[] zones, string prefix)
    {
        Zones = zones;
        this.prefix = prefix;
        keys = zones.Select(z => prefix + "strip." + z.Id + ".").ToArray();
        cfgs = keys.Select(HiveStrip.GetKey).ToArray();
        tmp = new double[zones.SelectMany(z => z.Segs).Select(s => s.Length).DefaultIfEmpty(1).Max() * 3 + 3];
        animated = cfgs.Any(c => HiveStrip.Animated(c.Mode));
    }

    // 单灯 RGB 写入，超过 255 时按比例压暗以保持色相
    static void Put(byte[] col, int led, double r, double g, double b)
    {
        // Negative channels become 0. If the largest channel exceeds 255, all three are scaled by
        // 255/max, so (510, 255, 0) becomes (255, 128, 0) after rounding.
        r = Math.Max(0, r); g = Math.Max(0, g); b = Math.Max(0, b);
        double m = Math.Max(r, Math.Max(g, b));
        if (m > 255) { double k = 255 / m; r *= k; g *= k; b *= k; }
        col[led * 3] = (byte)Math.Round(r);
        col[led * 3 + 1] = (byte)Math.Round(g);
        col[led * 3 + 2] = (byte)Math.Round(b);
    }

    static (double r, double g, double b) Hue(double h)
    {
        // The hue wraps into [0,1) and is split into six sectors at full saturation. For example,
        // h=0.25 gives x=1.5, so i=1, f=0.5 and the result is (0.5, 1, 0).
        double x = (h - Math.Floor(h)) * 6;
        int i = (int)x % 6;
        double f = x - (int)x;
        return i switch
        {
            0 => (1, f, 0), 1 => (1 - f, 1, 0), 2 => (0, 1, f),
            3 => (0, 1 - f, 1), 4 => (f, 0, 1), _ => (1, 0, 1 - f),
        };
    }

    /// <summary>
    /// Frac also wraps negative values, so Frac(-0.25) is 0.75, which keeps the reversed phases
    /// inside [0,1).
    /// </summary>
    static double Frac(double x) => x - Math.Floor(x);

    // 每帧渲染到 col（n 灯 RGB888）。
    public void Apply(byte[] col, double now)
    {
        // The lock ensures that concurrent calls do not interleave the cfgs refresh or the use of
        // Blur's tmp. The keys-off clearing runs last, so it overrides any zone's mode on the
        // first KeyLeds LEDs.
        lock (lk)
        {
            // Every LED index at or beyond n is skipped, so a layout longer than the buffer is
            // silently cut off.
            int n = col.Length / 3;
            // 每帧刷新配置与动效性。
            bool fs = false, music = false;
            // These reads hit the cache, so a change written through HiveStrip.Set shows up on the
            // next frame.
            for (int j = 0; j < keys.Length; j++)
                cfgs[j] = HiveStrip.GetKey(keys[j]);
            foreach (var c in cfgs)
            {
                if (HiveStrip.Animated(c.Mode)) fs = true;
                if (c.Mode == "music") music = true;
            }
            animated = fs;
            // 多个区域同为一种流动模式且开启循环时，整条灯带按循环位置一起动。
            var f = cfgs[0];
            // Strip-wide flow needs more than one zone, every zone in the same flowing mode, and
            // looping enabled. Each zone then takes the first zone's settings except its own
            // brightness, and uses loop positions instead of local ones.
            bool stripFlow = cfgs.Length > 1 && HiveStrip.Flows(f.Mode) && HiveStrip.Loop(prefix)
                          && cfgs.All(c => c.Mode == f.Mode);
            double amp = 0;
            // The audio meter is queried only when some zone is in music mode. Peek fills bands
            // and returns the overall amplitude.
            if (music) { AudioMeter.Shared.Touch(); amp = AudioMeter.Shared.Peek(bands); }
            // The global scale can reach 2×255, and Put brings any channel above 255 back down
            // while keeping the hue.
            double G = Math.Clamp(HiveStrip.GlobalBright(prefix), 0, 2) * 255;
            for (int i = 0; i < Zones.Length; i++)
            {
                var z = Zones[i];
                var o = cfgs[i]; var c = stripFlow ? f : o;
                c.Bright = o.Bright;
                var pos = stripFlow ? z.LoopPos : z.LocalPos;
                double sgn = c.Reverse ? -1 : 1;
                var leds = z.Leds;
                // Every case ends with continue, so the Soft blur and brightness scaling below run
                // only for modes without a case, such as follow, which keep the colors already in
                // col.
                switch (c.Mode)
                {
                    case "off":
                        foreach (int led in leds) if (led < n) { col[led * 3] = col[led * 3 + 1] = col[led * 3 + 2] = 0; }
                        continue;
                    case "solid":
                        {
                            double a = G * c.Bright;
                            foreach (int led in leds) if (led < n) Put(col, led, c.R * a, c.G * a, c.B * a);
                            continue;
                        }
                    case "breathe":
                        {
                            // One breath lasts 4/Speed seconds. The value v goes from 0 to 1 and
                            // is squared, with a 5% floor, so at Speed 1 the light is full at
                            // now=2 and at 5% at now=0.
                            double v = 0.5 - 0.5 * Math.Cos(2 * Math.PI * now * 0.25 * c.Speed);
                            double a = G * c.Bright * (0.05 + 0.95 * v * v);
                            foreach (int led in leds) if (led < n) Put(col, led, c.R * a, c.G * a, c.B * a);
                            continue;
                        }
                    case "rainbow":
                        {
                            // The hue pattern shifts by 0.12 cycles per second times Speed, and
                            // Reverse flips its direction.
                            double a = G * c.Bright, off = now * 0.12 * c.Speed * sgn;
                            for (int j = 0; j < leds.Length; j++)
                            {
                                int led = leds[j]; if (led >= n) continue;
                                var (r, g, b) = Hue(Frac(pos[j] - off));
                                Put(col, led, r * a, g * a, b * a);
                            }
                            continue;
                        }
                    case "chase":
                        {
                            // The head moves 0.3 of the loop per second times Speed. In the loop,
                            // d is how far an LED trails the head in the direction of travel, and
                            // brightness falls quadratically within the tail. For example, d=0.11
                            // gives s=0.5 and v=(0.04+0.24)·a, while LEDs outside the tail stay at
                            // 4%.
                            double a = G * c.Bright, cph = Frac(now * 0.3 * c.Speed * sgn);
                            const double tail = 0.22;   // 尾巴长度（环周比例）
                            for (int j = 0; j < leds.Length; j++)
                            {
                                int led = leds[j]; if (led >= n) continue;
                                double d = Frac((cph - pos[j]) * sgn);
                                double s = d < tail ? (1 - d / tail) : 0;
                                double v = (0.04 + 0.96 * s * s) * a;
                                if (c.Rainbow)
                                {
                                    // In rainbow chase the hue drifts at 0.05 per second, which
                                    // does not depend on Speed or Reverse.
                                    var (r, g, b) = Hue(Frac(pos[j] + now * 0.05));
                                    Put(col, led, r * v, g * v, b * v);
                                }
                                else Put(col, led, c.R * v, c.G * v, c.B * v);
                            }
                            continue;
                        }
                    case "music":
                        {
                            double a = G * c.Bright;
                            for (int j = 0; j < leds.Length; j++)
                            {
                                int led = leds[j]; if (led >= n) continue;
                                // 中心=低频，两端=高频
                                double fq = Math.Abs(pos[j] * 2 - 1) * 17;
                                int b0 = Math.Min(16, (int)fq); double fr = fq - b0;
                                double h = bands[b0] * (1 - fr) + bands[b0 + 1] * fr;
                                // The level is the larger of the band value and half the
                                // amplitude, capped at 1 and given an 8% floor.
                                double lum = (0.08 + 0.92 * Math.Min(1, Math.Max(h, amp * 0.5))) * a;
                                if (c.Rainbow)
                                {
                                    var (r, g, b) = Hue(Frac(pos[j] * 0.8 + now * 0.03));
                                    Put(col, led, r * lum, g * lum, b * lum);
                                }
                                else Put(col, led, c.R * lum, c.G * lum, c.B * lum);
                            }
                            continue;
                        }
                }
                if (c.Soft) Blur(col, z, n);
                // 跟随模式的亮度档：灯效渲染之后整体按比例衰减
                if (c.Bright < 0.999)
                    foreach (int led in leds)
                        if (led < n)
                            for (int k = 0; k < 3; k++)
                                col[led * 3 + k] = (byte)Math.Round(col[led * 3 + k] * c.Bright);
            }
            // 字母键独立开关：关时把前 KeyLeds 灯归零。
            if (KeyLeds > 0 && !HiveStrip.KeysOn(prefix))
                Array.Clear(col, 0, Math.Min(KeyLeds, n) * 3);
        }
    }

    // 柔和：每个分段内做滑动平均，半径为段长的 1/10（至少 1）。
    void Blur(byte[] col, HiveZone z, int n)
    {
        // Each segment is copied into tmp first, so the averages read the original colors and not
        // ones already blurred. For example, a segment of 25 LEDs gets rad=2 and a window of five
        // LEDs, which shrinks at the segment ends. LEDs beyond n count as black in the averages.
        foreach (var seg in z.Segs)
        {
            int len = seg.Length;
            if (len <= 2) continue;
            int rad = Math.Max(1, len / 10);
            for (int j = 0; j < len; j++)
                for (int k = 0; k < 3; k++)
                    tmp[j * 3 + k] = seg[j] >= n ? 0 : col[seg[j] * 3 + k];
            for (int j = 0; j < len; j++)
            {
                int led = seg[j]; if (led >= n) continue;
                int lo = Math.Max(0, j - rad), hi = Math.Min(len - 1, j + rad);
                double cnt = hi - lo + 1, r = 0, g = 0, b = 0;
                for (int q = lo; q <= hi; q++)
                {
                    r += tmp[q * 3];
                    g += tmp[q * 3 + 1];
                    b += tmp[q * 3 + 2];
                }
                col[led * 3] = (byte)Math.Round(r / cnt);
                col[led * 3 + 1] = (byte)Math.Round(g / cnt);
                col[led * 3 + 2] = (byte)Math.Round(b / cnt);
            }
        }
    }
}
