using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

namespace DeviceBattery;

// 雷蛇 Synapse 的 Chroma SDK。连上这个本机服务，Synapse 就把键盘交出来让我们直接控制。
internal static class RazerSdk
{
    public const string Key = "razer.chromaSdk";
    static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "lights.log");

    public static readonly ChromaSdkHub Hub = Make();
    public static readonly RazerSynapseWatch Watch = new(Probe) { Log = Log };

    // 用户有没有把这一条打开（不管这次有没有连上）。
    public static bool Enabled => OperatingSystem.IsWindows() && Settings.Bool(Key, true);

    // 写进 lights.log。
    public static void Log(string s)
    {
        // Logging failures are swallowed so that logging never throws into the caller.
        try { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
             File.AppendAllText(LogPath, $"[{DateTime.Now:MM-dd HH:mm:ss}] [雷蛇Chroma] {s}\n"); }
        catch { }
    }
    static ChromaSdkHub Make()
    {
        var h = new ChromaSdkHub(() => new ChromaSdkLink("http://127.0.0.1:54235/razer/chromasdk", 800))
        {
            Log = Log,
            // 探测先问一下 54235 有没有人在听。
            CanConnect = Listening,
        };
        // 连上 / 掉线都重贴一遍灯光。
        h.Changed += () => { try { RazerChroma.Poke(); } catch { } };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { h.Dispose(); } catch { } };
        return h;
    }
    static bool Listening()
    {
        // Any failure reading the TCP table counts as not listening.
        try { return System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
                   .GetActiveTcpListeners().Any(e => e.Port == 54235); }
        catch { return false; }
    }
    // Synapse 的快照：54235 有没有人在听，再加上当前的进程名册。
    static RazerSynapseWatch.Snap Probe()
    {
        bool listening = Listening();
        var names = new System.Collections.Generic.List<string>();
        try
        {
            // Each process handle is disposed. A process whose name cannot be read is skipped.
            foreach (var p in System.Diagnostics.Process.GetProcesses())
                using (p)
                    try { names.Add(p.ProcessName); } catch { }
        }
        catch { }
        return new RazerSynapseWatch.Snap(listening, RazerSynapseWatch.Join(names));
    }

    /// <summary>
    /// This needs the hub to be Ready and at least one page counted on the SDK.
    /// </summary>
    public static bool Active  => Hub.State == ChromaSdkHub.St.Ready && live > 0;
    // Synapse 的 SDK 在、可我们用不了——让人能问一句：是关没关？
    public static bool Refused => Hub.State == ChromaSdkHub.St.Disabled && live > 0;

    // 正在走 SDK 的页的计数（每页只调自己那一份 +1/-1）。
    static int live;
    public static bool InfoDismissed;   // 关了说明条就不再弹；留在应用的记忆里
    internal static void Live(int d)
    {
        // The count changes atomically, and the lights are re-applied so the new state shows.
        Interlocked.Add(ref live, d);
        try { RazerChroma.Poke(); } catch { }
    }
}

// 每页拿 Chroma SDK 上灯的那条路：按键位置表、键表够了就走 SDK，看 Synapse 有没有变化决定切不切路。
internal sealed class RazerSdkRoute
{
    public enum Via { Hid, Sdk }

    readonly string tag;
    readonly (int Slot, int Ode)[] map;
    readonly Func<bool> present;      // 这帧摆在桌上的键，够不够接上 SDK 的键表
    readonly bool eligible;
    bool acquired, counted;
    Via last = Via.Hid;
    bool presentOk;
    int gen = -1;
    DateTime presentAt = DateTime.MinValue;

    public bool OnSdk => last == Via.Sdk;
    public DateTime SettleUntil { get; private set; } = DateTime.MinValue;

    public RazerSdkRoute(string tag, IEnumerable<KeySlot>? keys, Func<bool> present, bool eligible = true)
    {
        this.tag = tag;
        this.present = present;
        map = ChromaKeyGrid.Build((keys ?? Array.Empty<KeySlot>()).Select(k => (k.Slot, k.Code, k.Name)));
        // Null or unmapped keys give a short map, and this route then always uses HID.
        this.eligible = eligible && map.Length >= 10;   // 凑不齐 10 颗就走不通，直接不该试
    }

    // 这一页每帧要去的那条路。`raw` 是调用方的意思（要 HID 接管执行帧）。Synapse 有变化时重发一次；
    // `reinitHid` 告诉调用方 HID 那边该重建。
    public Via Pick(bool raw, out bool reinitHid)
    {
        reinitHid = false;
        if (!eligible || !RazerSdk.Enabled) return Via.Hid;

        var w = RazerSdk.Watch;
        w.Touch();
        // gen is -1 after construction or Release, so the first frame never counts as a change.
        bool changed = gen != -1 && w.Generation != gen;   // Synapse 这期间动过
        gen = w.Generation;
        // Every change pushes the 20-second window forward again.
        if (changed) SettleUntil = DateTime.UtcNow.AddSeconds(20);   // 变一次窗口就推后，一直变就一直不松

        bool want = !raw && w.SdkListening && !RazerChroma.Auto && !RazerChroma.IsPaused
                    && Present();
        var r = Via.Hid;
        if (want)
        {
            if (!acquired) { acquired = true; RazerSdk.Hub.Acquire(tag); }
            else if (changed && w.AppAppeared) RazerSdk.Hub.Restart("Synapse 重新打开");  // Synapse 重开了就重连
            else RazerSdk.Hub.Ensure();
            if (changed) RazerSdk.Hub.Resend();
            // Even after acquiring, this frame stays on HID until the hub reports Ready.
            if (RazerSdk.Hub.State == ChromaSdkHub.St.Ready) r = Via.Sdk;
        }
        else if (acquired) { acquired = false; RazerSdk.Hub.Release(tag); }

        // 走 HID，且 Synapse 刚变过或上一帧还在 SDK 上：HID 那边要重建。
        if (r == Via.Hid && (changed || last == Via.Sdk)) reinitHid = true;
        if (r != last) RazerSdk.Log(tag + ":" + (r == Via.Sdk ? "改走 Chroma SDK(Synapse 写键盘)" : "改走 HID 直写")
            + (changed ? "(Synapse / Chroma 有变化)" : ""));
        last = r;
        bool nc = acquired && r == Via.Sdk;
        // Live is called only when this route's contribution flips, so each route adds at most +1
        // to the shared count.
        if (nc != counted) { counted = nc; RazerSdk.Live(nc ? 1 : -1); }
        return r;
    }

    // 键表够不够，3 秒才重新问一次。
    bool Present()
    {
        // present() is re-evaluated at most every 3 seconds. An exception counts as not enough
        // keys until the next check.
        if ((DateTime.UtcNow - presentAt).TotalSeconds < 3) return presentOk;
        presentAt = DateTime.UtcNow;
        try { presentOk = present(); } catch { presentOk = false; }
        return presentOk;
    }

    // 走 HID、且 Synapse 变化后的 20 秒窗口还没过。
    public bool Settling => last == Via.Hid && DateTime.UtcNow < SettleUntil;

    // 不再摆灯：SDK 这份交还键盘。
    public void Release()
    {
        // Dropping the count before releasing means Active/Refused stop counting this page first.
        if (counted) { counted = false; RazerSdk.Live(-1); }
        if (acquired) { acquired = false; RazerSdk.Hub.Release(tag); }
        // Resetting gen means the next Pick does not treat the gap as a Synapse change.
        last = Via.Hid; gen = -1; SettleUntil = DateTime.MinValue;
    }

    // 摆上 SDK。
    public bool Send(byte[] rgb) => RazerSdk.Hub.Put(rgb, map, false);
}

// 各页共用的“对参考真机”算法：键盘归格（Matrix/RowY）+ 调色板、呼吸表（Stripes、Sunset、Fire、Cells）。
internal static class RefCore
{
    public const double RefGain = 0.6863;

    // 参考按键矩阵：HID 用法码 → (列, 行)。
    static Dictionary<int, (double, int)> BuildMatrix()
    {
        var rows = new[]
        {
            new[]{ 41, 58, 59, 60, 61, 62, 63, 64, 65, 66, 67, 68, 69, 70, 71, 72 },              // ROW 0
            new[]{ 53, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 45, 46, 42, 73, 74, 75 },          // ROW 1
            new[]{ 43, 20, 26, 8, 21, 23, 28, 24, 12, 18, 19, 47, 48, 49, 76, 77, 78 },           // ROW 2
            new[]{ 57, 4, 22, 7, 9, 10, 11, 13, 14, 15, 51, 52, 40 },                              // ROW 3
            new[]{ 225, 29, 27, 6, 25, 5, 17, 16, 54, 55, 56, 229 },                               // ROW 4
        };
        var m = new Dictionary<int, (double, int)>();
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length; c++)
                m[rows[r][c]] = (c, r);
        m[82] = (14, 4);   // 上方向键归到第 4 行
        foreach (var (code, col) in new[] { (224, 0), (227, 1), (226, 2), (44, 6), (230, 10), (231, 11), (101, 12), (228, 13), (80, 14), (81, 15), (79, 16) })
            m[code] = (col, 5);   // 底行按列归格
        return m;
    }
    public static readonly Dictionary<int, (double, int)> Matrix = BuildMatrix();

    // 行的物理 y（HID raw 单位）
    static readonly double[] RowY = { 36.5, 75.5, 107.5, 139.5, 171.5, 203.5 };

    // 表内键直接取矩阵列；表外键由同一行的邻居插定（列间距 32 raw）
    public static Dictionary<int, Cell> Cells(KeySlot[] keys, double ax, double bx, double ay, double by)
    {
        var cells = new Dictionary<int, Cell>();
        // Returning early also keeps Min/Max from throwing on an empty array.
        if (keys.Length == 0) return cells;
        double x0 = keys.Min(k => k.Cx), x1 = keys.Max(k => k.Cx), y0 = keys.Min(k => k.Cy), y1 = keys.Max(k => k.Cy);
        var prov = keys.Select(k =>
        {
            double x = k.Cx * ax + bx, y = k.Cy * ay + by;
            int row = 0;
            // Picks the RowY entry nearest to the mapped y. Ties keep the lower row.
            for (int i = 1; i < RowY.Length; i++) if (Math.Abs(y - RowY[i]) < Math.Abs(y - RowY[row])) row = i;
            // A key named Space with code 0 is treated as usage 44.
            int code = k.Code == 0 && k.Name == "Space" ? 44 : k.Code;
            // The matrix column is used only when the key's matrix row matches the nearest
            // physical row. Otherwise the key is interpolated like an unlisted key.
            double? col = Matrix.TryGetValue(code, out var hit) && hit.Item2 == row ? hit.Item1 : null;
            // Nx/Ny are normalised to the key bounding box. They fall back to 0.5 when all keys
            // share that coordinate.
            return (k.Slot, X: x, Row: row, Col: col, Nx: x1 > x0 ? (k.Cx - x0) / (x1 - x0) : 0.5, Ny: y1 > y0 ? (k.Cy - y0) / (y1 - y0) : 0.5);
        }).ToArray();
        var anchors = prov.Where(p => p.Col.HasValue).ToArray();
        for (int i = 0; i < prov.Length; i++) if (prov[i].Col is null)
        {
            var p = prov[i];
            var rowAnch = anchors.Where(a => a.Row == p.Row).ToArray();
            var left = rowAnch.Where(a => a.X < p.X).ToArray();   // 只取中心在 p 左边、右边的矩阵锚, 比较各自矩阵列 C 做线性插值
            var right = rowAnch.Where(a => a.X > p.X).ToArray();
            bool hasL = left.Length != 0, hasR = right.Length != 0;
            var l = hasL ? left.MaxBy(a => a.X) : default;
            var r = hasR ? right.MinBy(a => a.X) : default;
            // For example, a left anchor at X=100 (col 3) and a right anchor at X=164 (col 5) put
            // p.X=132 at col 4.
            if (hasL && hasR) prov[i].Col = l.Col!.Value + (r.Col!.Value - l.Col!.Value) * (p.X - l.X) / (r.X - l.X);
            else if (hasL || hasR) { var a = hasL ? l : r; prov[i].Col = a.Col!.Value + (p.X - a.X) / 32; }
            else prov[i].Col = (p.X - 36.5) / 32;   // 这一行没有锚时的兜底
        }
        foreach (var p in prov)
            cells[p.Slot] = new Cell { C = p.Col!.Value, R = p.Row, Nx = p.Nx, Ny = p.Ny };
        return cells;
    }

    static RGB Clip(RGB c) => new(Math.Clamp(c.R, 0, 1), Math.Clamp(c.G, 0, 1), Math.Clamp(c.B, 0, 1));   // 钳到 [0,1]

    // `stripes` 的参考四色与每槽的呼吸表（下限、幅度、周期、相位）
    public static readonly RGB[] StripeRef =
        { new(0.9959, 0.7474, 0.0539), new(0.0033, 0.7076, 0.8182), new(0.6841, 0.2437, 0.9928), new(0.9992, 0.1425, 0.233) };
    static readonly (double Lo, double Amp, double Per, double Phase)[] StripeBreath =
        { (0.5918, 0.4021, 8.9583, 0.4329), (0.6539, 0.429, 7.8667, -1.1228), (0.5903, 0.411, 9.2417, -3.9692), (0.541, 0.4619, 10.5417, 2.3078) };
    // `stripes` 调色预设
    public static readonly (string Name, string[] Hex)[] StripeSets =
    {
        ("马卡龙", new[]{ "#FFB3C7", "#A8E6CF", "#FFD3A5", "#B5B9FF" }),   // 樱花粉+薄荷绿+香草橙+薰衣草
        ("莫兰迪", new[]{ "#C9A9A6", "#9DB4AB", "#D8C3A5", "#8E9AAF" }),   // 豆沙+鼠尾草+燕麦+灰蓝
        ("复古", new[]{ "#E07A5F", "#F2CC8F", "#81B29A", "#3D405B" }),
        ("电竞", new[]{ "#FF0040", "#00FF66", "#0080FF", "#FFE600" }),   // 高饱和 R/G/B/Y
        ("圣诞", new[]{ "#E3001B", "#00A651", "#FFD700", "#FFFFFF" }),   // 红+绿+金+白
        ("万圣", new[]{ "#FF7518", "#7F00FF", "#39FF14", "#2B0A3D" }),   // 南瓜橙+荧紫+荧绿+深紫
        ("海盐", new[]{ "#00B4D8", "#90E0EF", "#CAF0F8", "#0077B6" }),
        ("可可", new[]{ "#7B3F00", "#C68642", "#FFDDA1", "#F28C28" }),
        ("黑白", new[]{ "#FFFFFF", "#7A7A7A", "#2A2A2A", "#C8C8C8" }),
        ("玫瑰金", new[]{ "#B76E79", "#E8C4B8", "#F7E7CE", "#D4A373" }),
    };

    // `sunset` 的色阶，从暗到亮
    static readonly RGB[] SunsetStops =
    {
        new(0.1757, 0.027, 0.0114), new(0.2638, 0.0509, 0.0089), new(0.3423, 0.1079, 0.0162), new(0.4189, 0.1682, 0.0195), new(0.4868, 0.2381, 0.0186), new(0.5559, 0.3055, 0.0242), new(0.6217, 0.3873, 0.0268),
        new(0.6857, 0.4662, 0.0282), new(0.7471, 0.5551, 0.0334), new(0.8054, 0.6413, 0.0394), new(0.8624, 0.7413, 0.049), new(0.9212, 0.8337, 0.0491), new(0.9815, 0.9439, 0.0582), new(1, 1, 0.0637),
    };
    public static RGB Stripes(RGB[] cols, double t, double c, double r, bool hard = false, double gain = 1)
    {
        RGB Lit(int j)   // 每槽按自己的呼吸表明暗
        {
            var (lo, amp, per, ph) = StripeBreath[j];
            // Brightness is clamped to [0,1] before gain. For slot 0 it swings between about 0.19
            // and 0.99.
            return cols[j].Scale(Math.Clamp(lo + amp * Math.Cos(Math.Tau * (t - ph) / per), 0, 1)).Scale(gain);
        }
        double idx = 0.8 * c - 1.12 * r + 0.6 + 0.612 * t;
        double n = Math.Floor(idx);
        double u = idx - n;
        // The index can go negative because of the row term, so a non-negative modulo is needed
        // here. For example, c=2, r=1, t=0 gives idx=1.08, n=1, u=0.08, i=1.
        int i = (int)ColorMath.FmodP(n, 4) % 4;
        int inext = (i + 1) % 4;
        if (hard) return Lit(i);
        // The next stripe's colour only blends in over the last 35% of each stripe. At u=0.825 the
        // raw weight is 0.5, and smoothstep keeps it at 0.5.
        double a = u < 0.65 ? 0 : Math.Min(1.0, (u - 0.65) / 0.35);
        a = a <= 0 ? 0 : (a >= 1 ? 1 : a * a * (3 - 2 * a));
        return a > 0 ? RGB.Lerp(Lit(i), Lit(inext), a) : Lit(i);
    }

    // `sunset` 单元颜色：行加上随列与时钟移动的余弦波，落在色阶上插值；t 是页时钟。
    public static RGB Sunset(double t, double c, double r, double gain = 1)
    {
        double tid = 4.95 - t * 20d / 24d;
        double d = r + 0.76 * Math.Cos(Math.Tau * (c - tid) / 20);
        // Each 0.5 of d moves one stop, and the result is clamped to [0, 13]. So d=-0.75 gives the
        // first stop and d≥5.75 gives the last.
        double q = Math.Min(SunsetStops.Length - 1, Math.Max(0, (d + 0.75) / 0.5));
        // k is capped one below the end so that k+1 stays in range. At q=13, k=12 with fraction 1,
        // which is the last stop.
        int k = Math.Min(SunsetStops.Length - 2, (int)q);
        return RGB.Lerp(SunsetStops[k], SunsetStops[k + 1], q - k).Scale(gain);
    }

    // `fire_stripes`：起伏的火焰上缘、两层正弦扰动，每颗键再带一点自己的闪烁，落在调色板上插值。
    public static RGB Fire(RGB[] st, double t, double nx, double ny, int slot)
    {
        double h = 1 - ny;
        double top = 0.62 + 0.2 * Math.Sin(nx * 10.7 + t * 2.3 + Math.Sin(t * 0.9 + nx * 3) * 1.2)
                   + 0.14 * Math.Sin(nx * 23.1 - t * 3.7) + 0.08 * Math.Sin(nx * 41 + t * 5.3);
        double wobble = Math.Sin(nx * 17 + h * 7 - t * 4.6) * 0.5 + Math.Sin(nx * 9 - h * 4 - t * 3.1) * 0.3;
        // Because the divisor is at least 0.2, a low flame edge cannot blow v up. v is then
        // smoothstepped into [0,1].
        double v = (top - h) / Math.Max(0.2, top) + 0.18 * wobble;
        double s = v <= 0 ? 0 : (v >= 1 ? 1 : v * v * (3 - 2 * v));
        // This is a per-key ±5% brightness wobble with a rate and phase seeded from the slot. It
        // can push values past 1, which Clip then removes.
        double flicker = 1 + 0.05 * Math.Sin(t * 2 * Math.PI * (1.2 + 1.3 * ColorMath.Hash(slot, 71)) + ColorMath.Hash(slot, 72) * 6.28);
        double q = s * (st.Length - 1);
        // The palette needs at least two colours. With five colours, s=1 gives q=4, k=3 and
        // fraction 1, which is the brightest colour.
        int k = Math.Min(st.Length - 2, (int)q);
        return Clip(RGB.Lerp(st[k], st[k + 1], q - k).Scale(flicker));
    }

    // `fire_stripes` 调色板，从暗到亮
    public static readonly (string, RGB[])[] FireSets = new[]
    {
        ("原版", new[] { "#6B0F00", "#C21E00", "#FF5A00", "#FFA000", "#FFE890" }.Select(ColorMath.Hex).ToArray()),
        ("冰蓝火", new[] { "#0A2A6B", "#1F5FD0", "#2FA8FF", "#7FE0FF", "#E8FCFF" }.Select(ColorMath.Hex).ToArray()),
        ("紫焰", new[] { "#3A0A6B", "#7A1FD0", "#C040FF", "#FF80F0", "#FFE6FF" }.Select(ColorMath.Hex).ToArray()),
    };

    public struct Cell
    {
        public double C;
        public double R;
        public double Nx;
        public double Ny;
    }
}
