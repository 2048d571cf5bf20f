/*
 * Models the lighting protocol for the Asus 75 keyboards and declares their boards. Tx75Proto
 * holds a model's PID, its sorted LED numbers, an optional top bar and its colour-command variant,
 * and Allowed checks outgoing packets against these. Tx75.SideSources maps strip LEDs to weighted
 * key sources, which Packets uses to split an RGB frame into 15-LED packets. Each Board ties the
 * matching Tx75Proto to device lookup, presence and link creation.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 华硕 75 系(天选 TX75、ROG 魔导士 Ace 75 HE)的灯光接口协议(FF00 / 1,64 字节输出报告):
///   74 01 / 74 00 进 / 出软件控灯模式;
///   C0 81|82 n 00,再 n 组 [灯号 R G B],一包最多 15 颗,空位补 0。
/// </summary>
internal sealed class Tx75Proto
{
    public const int Vid = 0x0B05, Per = 15;
    public readonly int Pid;
    public readonly int[] All;
    public readonly HashSet<int> LedSet;
    /// <summary>顶部灯条的灯(各取最近 3 颗键混色);没有顶部灯条为 null。</summary>
    public readonly HashSet<int>? Top;
    /// <summary>推灯顺序;null 按灯号。</summary>
    public readonly int[]? Order;
    public readonly bool Cmd81, WatchC082;

    public Tx75Proto(int pid, IEnumerable<int> all, IEnumerable<int>? top, bool cmd81, bool watchC082, int[]? order = null)
    {
        // All is deduplicated and sorted, so Rainbow positions and the LedSet lookup follow LED
        // number order.
        Pid = pid; All = all.Distinct().OrderBy(l => l).ToArray(); LedSet = [.. All];
        Top = top == null ? null : [.. top]; Cmd81 = cmd81; WatchC082 = watchC082; Order = order;
    }

    public string CmdText => Cmd81 ? "C0 81" : "C0 82";
    public string PidText => $"{Vid:X4}:{Pid:X4}";

    /// <summary>
    /// Any exception from the lookup yields null, so Present and the feedback device simply report
    /// no keyboard.
    /// </summary>
    public HidDevice? Find() { try { return HidFind.Find(Vid, Pid, 0xFF000001u); } catch { return null; } }

    /// <summary>灯条不跟随灯效时的彩虹:色相沿灯号排开,随时间流动,乘上全局亮度。</summary>
    public (byte R, byte G, byte B) Rainbow(int led, double now, double bright)
    {
        int i = Array.IndexOf(All, led);
        // An LED's index in All spreads hue evenly across the LEDs, and unknown LEDs take index 0;
        // for example 10 LEDs, index 5, at now 0 gives hue 0.5.
        var c = ColorMath.Hsv(now * 0.1 + (i < 0 ? 0 : i) / (double)Math.Max(1, All.Length), 1, Math.Clamp(bright, 0, 1)).ToColor();
        return (c.R, c.G, c.B);
    }

    /// <summary>只放行 74 00 / 74 01 和本键盘灯号的发色包,余下的字节必须是 0。</summary>
    public bool Allowed(byte[] p)
    {
        // Only full 64-byte reports are accepted.
        if (p.Length != 64) return false;
        int tail;
        // Mode packets are 74 00 or 74 01, and every byte from index 2 on must be zero.
        if (p[0] == 0x74 && p[1] <= 1) tail = 2;
        else
        {
            // The command byte must match this model's variant, and the count must be between 1
            // and 15 with byte 3 zero.
            if (p[0] != 0xC0 || p[1] != (Cmd81 ? 0x81 : 0x82) || p[2] < 1 || p[2] > Per || p[3] != 0) return false;
            // Only LED numbers are checked here; colour bytes may take any value.
            for (int k = 0; k < p[2]; k++) if (!LedSet.Contains(p[4 + k * 4])) return false;
            tail = 4 + p[2] * 4;
        }
        // Trailing padding must be zero; for example a 3-LED packet needs bytes 16 to 63 to be
        // zero.
        for (int i = tail; i < 64; i++) if (p[i] != 0) return false;
        return true;
    }

    public static readonly Tx75Proto Tx75Default = new(0x1D68,
        Tx75.Map.Keys.Select(k => k.Slot).Concat(Tx75.Map.Extra.Select(e => e.FromSlot)).Concat(Tx75.Zones.SelectMany(z => z.Leds)), null, true, false);

    public static readonly Tx75Proto Falchion75 = new(0x1C7D,
        Fal75.Map.Keys.Select(k => k.Slot).Concat(Fal75.Bar), Fal75.Bar, false, true);
}

internal static class Tx75
{
    public const string Id = "asus-tx75";
    public static readonly (KeySlot[] Keys, int LedCount, (int FromSlot, int ToSlot)[] Extra) Map = UnitMap.Load("asus_tx75_map.json");
    public static readonly HiveZone[] Zones = HiveStrip.Load("asus_tx75_map.json").Zones;
    public static readonly string[] StripNotes =
    {
        "跟随灯效：灯条显示离它最近的按键的颜色。其他模式由 Peldera 实时生成，只在软件控灯模式里生效，停止后回到键盘原来的灯效。",
    };

    /// <summary>
    /// Leds is at least 128 even when the map lists fewer LEDs.
    /// </summary>
    public static readonly Board Board = new()
    {
        Id = Id, Title = "天选 TX75(实验)", P = "lights." + Id + ".", DeviceTag = "VID_0B05&PID_1D68",
        Keys = Map.Keys, Leds = Math.Max(Map.LedCount, 128),
        FeedbackDevice = () => Tx75Proto.Tx75Default.Find(),
        MakeLink = () => new Tx75Link(Id, [.. Map.Keys.Select(k => k.Slot)], [.. Map.Extra.Select(e => (e.FromSlot, e.ToSlot))], Map.Keys,
            "lights." + Id + ".", Tx75Proto.Tx75Default, Zones),
        Present = () => Tx75Proto.Tx75Default.Find() != null,
    };

    public static byte[] Mode(bool on) { var p = new byte[64]; p[0] = 0x74; p[1] = (byte)(on ? 1 : 0); return p; }

    /// <summary>
    /// 旧版只有一个开关「侧灯跟随灯效」(sideFollow);第一次用分区灯条时把它关着的意思带过去:
    /// 各分区改成彩虹流动。只做一次(strip.migrated)。
    /// </summary>
    public static void MigrateStrips(string prefix)
    {
        // The flag is set before sideFollow is read, so migration runs once even when it changes
        // nothing.
        if (Settings.Bool(prefix + "strip.migrated", false)) return;
        Settings.Set(prefix + "strip.migrated", true);
        // An unset sideFollow counts as on, which leaves the zones unchanged.
        if (Settings.Bool(prefix + "sideFollow", true)) return;
        foreach (var z in Zones) { var c = HiveStrip.Get(prefix, z.Id); c.Mode = "rainbow"; HiveStrip.Set(prefix, z.Id, c); }
    }

    /// <summary>
    /// 灯条灯 → 混色来源(键的灯号, 权重)。顶部灯条的灯沿键盘顶边均匀排开,取最近 3 颗键按距离加权
    /// (权重和为 1,竖向距离算 1.3 倍);其余灯条灯跟它在 extra 里配的那颗键。不在 ledSet 里的灯不要。
    /// </summary>
    public static Dictionary<int, (int Id, double W)[]> SideSources((int Id, int Strip)[] extra, KeySlot[] keys, HashSet<int> ledSet, HashSet<int>? top)
    {
        var res = new Dictionary<int, (int Id, double W)[]>();
        // Strip LEDs listed in extra follow their one key at full weight; top-bar LEDs are skipped
        // here and computed below.
        foreach (var (id, slot) in extra)
            if (ledSet.Contains(id) && (top == null || !top.Contains(id))) res[id] = [(slot, 1.0)];
        if (top is not { Count: > 0 } || keys.Length == 0) return res;
        double[] hs = [.. keys.Select(k => (double)k.Rect.Height).OrderBy(h => h)];
        // u is the median key height, at least 1, and serves as the distance unit.
        double u = Math.Max(1, hs[hs.Length / 2]);
        double left = keys.Min(k => k.Rect.Left), right = keys.Max(k => k.Rect.Right), topY = keys.Min(k => k.Rect.Top);
        var bar = top.Where(ledSet.Contains).OrderBy(l => l).ToArray();
        for (int i = 0; i < bar.Length; i++)
        {
            // Bar LEDs sit evenly across the key span, each at the centre of its segment, 0.6u
            // above the top row; with 4 LEDs the fractions are 0.125, 0.375, 0.625 and 0.875.
            double px = left + (right - left) * (i + 0.5) / bar.Length, py = topY - 0.6 * u;
            var ws = keys.Select(k => (k.Slot, d: Math.Sqrt(Math.Pow(k.Cx - px, 2) + Math.Pow((k.Cy - py) * 1.3, 2))))
                .OrderBy(x => x.d).Take(3).Select(x => (x.Slot, w: 1 / Math.Pow(x.d / u + 0.3, 2))).ToArray();
            double sum = ws.Sum(x => x.w);
            // Weights are divided by their sum, so the three sources always add up to 1.
            res[bar[i]] = [.. ws.Select(x => (x.Slot, x.w / sum))];
        }
        return res;
    }

    /// <summary>
    /// 分包,每包最多 15 颗。键灯取 rgb 里它灯号的颜色;灯条灯(extra 里有的)取 side(给了的话),
    /// 否则按 extra 的来源和权重从 rgb 混色。
    /// </summary>
    public static List<byte[]> Packets(int[] lights, byte[] rgb, Dictionary<int, (int Id, double W)[]> extra,
        Func<int, (byte R, byte G, byte B)>? side, bool cmd81)
    {
        (byte, byte, byte) At(int l) => rgb.Length >= (l + 1) * 3 ? (rgb[l * 3], rgb[l * 3 + 1], rgb[l * 3 + 2]) : ((byte)0, (byte)0, (byte)0);
        (byte, byte, byte) Mix((int Id, double W)[] src)
        {
            // Weighted channels are rounded and capped at 255 before the cast to byte.
            double r = 0, g = 0, b = 0;
            foreach (var (id, w) in src) { var c = At(id); r += c.Item1 * w; g += c.Item2 * w; b += c.Item3 * w; }
            return ((byte)Math.Min(255, Math.Round(r)), (byte)Math.Min(255, Math.Round(g)), (byte)Math.Min(255, Math.Round(b)));
        }
        var res = new List<byte[]>();
        // Lights are packed in order in groups of up to 15; for example 40 lights give packets of
        // 15, 15 and 10.
        for (int i = 0; i < lights.Length; i += Tx75Proto.Per)
        {
            int n = Math.Min(Tx75Proto.Per, lights.Length - i);
            var p = new byte[64];
            p[0] = 0xC0; p[1] = (byte)(cmd81 ? 0x81 : 0x82); p[2] = (byte)n;
            for (int k = 0; k < n; k++)
            {
                int l = lights[i + k];
                // When side is given it replaces mixing for every strip LED; LEDs not in extra
                // take their own colour from rgb, or black when rgb is too short.
                var c = extra.TryGetValue(l, out var src) ? (side != null ? side(l) : Mix(src)) : At(l);
                p[4 + k * 4] = (byte)l; p[5 + k * 4] = c.Item1; p[6 + k * 4] = c.Item2; p[7 + k * 4] = c.Item3;
            }
            res.Add(p);
        }
        return res;
    }
}

/// <summary>ROG 魔导士 Ace 75 HE:Tx75 协议,带顶部灯条(Bar,map 的 extra 里列的灯)和 C0 82 回执。</summary>
internal static class Fal75
{
    public const string Id = "asus-falchion75he";
    public static readonly (KeySlot[] Keys, int LedCount, (int FromSlot, int ToSlot)[] Extra) Map = UnitMap.Load("asus_falchion75he_map.json");
    /// <summary>
    /// Bar LEDs are deduplicated and sorted; Falchion75 uses them as its top set, so they are mixed
    /// from the nearest keys.
    /// </summary>
    public static readonly int[] Bar = [.. Map.Extra.Select(e => e.FromSlot).Distinct().OrderBy(l => l)];

    /// <summary>
    /// Unlike the TX75 board, no zones are passed to the link.
    /// </summary>
    public static readonly Board Board = new()
    {
        Id = Id, Title = "ROG 魔导士 Ace 75 HE(实验)", P = "lights." + Id + ".", DeviceTag = "VID_0B05&PID_1C7D",
        Keys = Map.Keys, Leds = Math.Max(Map.LedCount, 128),
        FeedbackDevice = () => Tx75Proto.Falchion75.Find(),
        MakeLink = () => new Tx75Link(Id, [.. Map.Keys.Select(k => k.Slot)], [.. Map.Extra.Select(e => (e.FromSlot, e.ToSlot))], Map.Keys,
            "lights." + Id + ".", Tx75Proto.Falchion75),
        Present = () => Tx75Proto.Falchion75.Find() != null,
    };
}
