using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace DeviceBattery;

/// <summary>正在跑的那个灯光秀：当前这份安排（Cur）加上它演完就接上的下一份（Next）。
/// 循环的灯光秀一轮跑完就接 Next，再接着定下一份。</summary>
internal sealed class ShowRun
{
    public ShowCore.Plan Cur;
    public ShowCore.Plan Next;
    public double T;       // 这一轮里已经演了多久
    public double LastNow;
    public double SoloT = 0;
    public int SoloGen = -1;
    public readonly int Seed;
    public ShowDef Def { get; private set; }
    private readonly Random rng;

    public ShowRun(ShowDef d, int seed)
    {
        // The same seed always yields the same sequence of plans.
        Def = d; Seed = seed; rng = new Random(seed);
        Cur = ShowCore.MakePlan(d, rng, -1, -1, 0);
        // State reads both Cur and Next, so the following plan is made ahead of time.
        Next = NextOf(Cur);
    }
    /// <summary>接着这份安排的最后一段定下一份安排；这份是空的就从头定。</summary>
    private ShowCore.Plan NextOf(ShowCore.Plan p)
    {
        // The next plan is started from the last entries of Tr, Order and TrLen, so it carries on
        // from where this one ends.
        return p.Order.Length > 0
            ? ShowCore.MakePlan(Def, rng, p.Tr[^1], p.Order[^1], p.TrLen[^1])
            : ShowCore.MakePlan(Def, rng, -1, -1, 0);
    }
    public void Advance(double dt)
    {
        // A negative dt is ignored, so time never runs backwards.
        T += Math.Max(0, dt);
        // 演过一轮（不循环的灯光秀不往下接）：时间减掉这一轮、接着下一份
        while (Def.Loop && Cur.Total > 0 && T >= Cur.Total)
        {
            T -= Cur.Total;
            Cur = Next; Next = NextOf(Cur);
        }
    }
    public ShowCore.At State => ShowCore.State(Def, Cur, Next, T);

    /// <summary>换灯光秀时接着演下去：段的编排没变（PlanSig 相同）就只换 Def、接着现在这份演；
    /// 编排变了就重新定安排，时间超出新的一轮时循环的灯光秀按一轮长度取余。</summary>
    public void Rebind(ShowDef d)
    {
        // The signature must be compared before Def is replaced.
        bool same = d.PlanSig == Def.PlanSig;
        Def = d;
        if (same) return;
        // The shared rng carries on from its current state instead of restarting.
        Cur = ShowCore.MakePlan(d, rng, -1, -1, 0); Next = NextOf(Cur);
        // Example: T = 25 and Total = 10 on a looping show gives 5. A non-looping show keeps T as
        // is.
        if (T >= Cur.Total) T = d.Loop && Cur.Total > 0 ? T % Cur.Total : T;
    }
}

/// <summary>SMART875 的 VIA 固件：只能整板单色。按 VID/PID/Usage 找设备，只放行整板单色会用到的
/// 几种报文，灯效的每一帧由 <see cref="Mixer"/> 混成整板一个颜色。</summary>
internal static class Smart875Via
{
    public const int Vid = 0x414B; public static readonly int[] Pids = { 0x6390, 0x6391 };
    public const uint Usage = 0xFF60_0061;

    public static HidSharp.HidDevice? Find(int pid)
    {
        // Any failure in the lookup counts as no device.
        try { return HidFind.Find(Vid, pid, Usage, null, null, null); }
        catch { return null; }
    }

    /// <summary>只放行的报文：首字节 0x01；或第二字节为 0x03 时，首字节 0x08 配第三字节 1–4、
    /// 首字节 0x07 配第三字节 1、2、4。</summary>
    public static bool Allowed(byte[] p)
    {
        if (p.Length == 0) return false;
        // 0x01 packets pass whatever their length.
        if (p[0] == 0x01) return true;
        if (p.Length < 3 || p[1] != 0x03) return false;
        if (p[0] == 0x08) return p[2] is >= 1 and <= 0x04;
        return p[0] == 0x07 && p[2] is 1 or 2 or 4;
    }
    public const string Hint = "只支持整板单色：只支持插线（CABLE 档）；大部分逐键灯效会变成整板一个颜色，音乐律动只会整板明暗变色";
    public static readonly string[] Note = { "只支持整板单色", "大部分逐键灯效会变成整板一个颜色，音乐律动只会整板明暗变色" };

    public static DateTime NoteUntil = DateTime.MinValue;

    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("smart875via_map.json");

    public static readonly Board[] Boards = Pids.Select(pid =>
    {
        // Each pid needs its own board id: the first keeps the plain id and the other gets "-b".
        string id = pid == 0x6390 ? "smart875via" : "smart875via-b";
        return new Board
        {
            Id = id,
            Title = "SMART875 VIA（单色）",
            P = "lights.smart875via.",
            DeviceTag = $"VID_414B&PID_{pid:X4}",
            Keys = Map.Item1,
            Leds = Map.Item1.Length,
            MakeLink = () => new Smart875ViaLink(pid, Map.Item1, id),
            Present = () => Find(pid) != null,
        };
    }).ToArray();

    /// <summary>把一帧 RGB 混成整板一个颜色 (h, s, v)：亮度取全体平均和最亮 1/4 平均的混合；
    /// 色彩够强时取「力量」（亮度 × 饱和度）最大的色相区（连左右邻区）里那些灯的平均色，
    /// 并尽量沿用上一帧选中的色相区，免得颜色来回跳；否则取全体按亮度加权的平均色。
    /// 取不到亮着的灯时沿用上一帧的色相和饱和度、亮度为 0。</summary>
    public sealed class Mixer
    {
        /// <summary>色彩力量占亮度的比例至少这么多，才按色相区挑颜色。</summary>
        const double HueMinArea = 0.3;
        int? LastBin; byte LastH, LastS; // 跨帧状态：上一帧选中的色相区 / 上一帧输出
        public void Reset() { LastBin = null; LastH = LastS = 0; }

        public (byte h, byte s, byte v) Mix(byte[] rgb, int[] slots)
        {
            // 24 个色相区，每区 15°
            var bins = new double[24];
            var vs = new List<double>(slots.Length);
            var colored = new List<(double r, double g, double b, double v, int bin)>(slots.Length);
            double cnt = 0, sr = 0, sg = 0, sb = 0, strength = 0; // 亮度权重和、加权的 RGB 和、色彩力量和
            foreach (var i in slots)
            {
                if ((i + 1) * 3 > rgb.Length) continue;
                double r = rgb[i * 3], g = rgb[i * 3 + 1], b = rgb[i * 3 + 2];
                double v = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
                double d = v / 255.0; vs.Add(d);
                // Black lights still count toward the brightness average, but not toward colour.
                if (v <= 0) continue; // 黑灯不算进色相区
                cnt += d; sr += r * d; sg += g * d; sb += b * d;
                double str = (v - min) / v;
                // Rounding can make Hue return exactly 360, which would be bin 24, so it is
                // clamped to 23.
                int bin = Math.Min(23, (int)(Hue(r, g, b) / 15.0)); // 色相区序号（0..23）
                bins[bin] += d * str; strength += d * str; // 力量 = 亮度 × 饱和度
                colored.Add((r, g, b, d, bin));
            }
            if (vs.Count == 0) return (LastH, LastS, 0); // 一个灯位都没取到
            double[] sorted = [.. vs.OrderByDescending(x => x)];
            double Score(int k) => bins[(k + 23) % 24] + bins[k] + bins[(k + 1) % 24];
            // Example: 10 slots average the top 2, and 3 slots average only the brightest.
            int topN = Math.Max(1, sorted.Length / 4);
            double mean = vs.Average(), peak = sorted.Take(topN).Average();
            // 亮度：全体平均和最亮 1/4 平均的混合
            byte v2 = (byte)Math.Clamp(Math.Round((0.4 * mean + 0.6 * peak) * 255.0), 0, 255);
            if (cnt <= 0) return (LastH, LastS, 0); // 没有亮着的灯
            (double r, double g, double b) rgb2 = (sr / cnt, sg / cnt, sb / cnt);

            // strength / cnt is the brightness-weighted mean saturation (0..1).
            bool reliable = strength / cnt >= HueMinArea;
            if (reliable)
            {
                // 选力量最大的色相区；上一帧的那一区还够强（≥ 75%）就接着用它
                int bestBin = 0; for (int k = 1; k < 24; k++) if (Score(k) > Score(bestBin)) bestBin = k;
                // The hue changes only when a new bin scores more than about 1.33× the previous
                // one.
                if (LastBin is int prev && Score(prev) >= 0.75 * Score(bestBin)) bestBin = prev;
                LastBin = bestBin;
                double rr = 0, gg = 0, bb = 0, rn = 0; // 只取 bestBin 左右各一区以内的灯
                foreach (var px in colored)
                    if (Math.Min((px.bin - bestBin + 24) % 24, (bestBin - px.bin + 24) % 24) <= 1)
                    {
                        rn += px.v; rr += px.r * px.v; gg += px.g * px.v; bb += px.b * px.v;
                    }
                if (rn > 0) rgb2 = (rr / rn, gg / rn, bb / rn);
            }
            else LastBin = null;

            double cmax = Math.Max(rgb2.Item1, Math.Max(rgb2.Item2, rgb2.Item3)), cmin = Math.Min(rgb2.Item1, Math.Min(rgb2.Item2, rgb2.Item3));
            // Hue 0..360 is scaled to 0..255. Example: 180° gives 128, and 360° gives 256, which
            // wraps to 0.
            byte h = (byte)((int)Math.Round(Hue(rgb2.Item1, rgb2.Item2, rgb2.Item3) / 360.0 * 256) & 0xff);
            byte s = (byte)Math.Clamp(Math.Round(cmax > 0 ? (cmax - cmin) / cmax * 255.0 : 0), 0, 255);
            LastH = h; LastS = s;
            return (h, s, v2);
        }

        private static double Hue(double r, double g, double b)
        {
            double mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b)), d = mx - mn;
            if (d <= 0) return 0;
            // Each 60° sector is measured from the channel that is the maximum.
            double h = (mx == r ? (g - b) / d : mx == g ? (b - r) / d + 2 : (r - g) / d + 4) * 60;
            return h < 0 ? h + 360 : h;
        }
    }
}
