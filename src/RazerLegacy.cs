using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

// 雷蛇老协议键盘(黑寡妇蜘蛛幻彩一代、灵刃内置键盘):91 字节 Feature 报文,
// 每行一包 03 0B,帧尾 03 0A 显示
static class RazerLegacy
{
const string Ext = "tuner_razer_legacy_", Lap = "tuner_razer_";
public const string Hint = "测试版（雷蛇老协议）：只支持插线；Windows 先彻底退出 Razer Synapse（托盘和 Razer 开头的后台服务都要停）；停止后停在最后一帧，拔插 USB 回原灯效；灯位不对请用校准";
public const string LaptopHint = "测试版（灵刃内置键盘）：先彻底退出 Razer Synapse / 雷蛇幻彩（托盘和 Razer 开头的后台服务都要停）；停止后停在最后一帧，重启或打开 Synapse 回原灯效；灯位不对请用校准";
public static string HintFor(string id) => Models.FirstOrDefault(m => m.Id == id) is { } b
    ? (b.Laptop ? LaptopHint : Hint) : null;

static int FeatLen(HidDevice d)
{
    try { return d.GetMaxFeatureReportLength(); }
    catch { return 0; }
}

static bool HasUsage(HidDevice d)
{
    try { return d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0x00010002u)); }
    catch { return false; }
}

public static HidDevice Find(Model m)
{
    try
    {
        // The length of 91 is the 90-byte body plus the report id byte.
        var list = DeviceList.Local.GetHidDevices(0x1532, m.Pid).Where(d => FeatLen(d) >= 91).ToList();
        // A path that DevGate reports busy is returned before the interface and usage checks are
        // applied.
        var busy = list.FirstOrDefault(d => DevGate.Busy(d.DevicePath));
        if (busy != null) return busy;
        // Otherwise only interface mi_02 is accepted, and it must declare the packed usage
        // 0x00010002.
        return list.FirstOrDefault(d => (d.DevicePath ?? "").Contains("mi_02", StringComparison.OrdinalIgnoreCase) && HasUsage(d));
    }
    catch { return null; }
}

// 白名单:只放行序列号查询(00 82)、整行写色(03 0B)和显示(03 0A)
public static bool Allowed(byte[] p, Model m)
{
    // Layout of the 90-byte body: status, transaction id, three zero bytes, size, class, command,
    // 80 argument bytes, checksum, then a trailing zero.
    if (p == null || p.Length != 90 || p[0] != 0 || !m.Tids.Contains(p[1]) || p[2] != 0 || p[3] != 0 || p[4] != 0 || p[89] != 0)
        return false;
    // The checksum is the XOR of bytes 2 through 87, so the transaction id and status byte are
    // outside it.
    byte crc = 0;
    for (int i = 2; i < 88; i++) crc ^= p[i];
    if (p[88] != crc) return false;
    int size = p[5];
    byte cls = p[6], cmd = p[7];
    var args = p[8..88];
    bool ZeroFrom(int n)
    {
        for (int i = Math.Min(n, 80); i < 80; i++)
            if (args[i] != 0) return false;
        return true;
    }
    if (cls == 0 && cmd == 0x82)
        return size == 22 && ZeroFrom(0);
    if (cls == 3 && cmd == 0x0B)
    {
        // Bytes used by a row write: 4 header bytes plus 3 per column. A full 22-column row gives
        // 4 + 22 * 3 = 70, and 25 columns give 79. Both fit in the 80 argument bytes, and
        // everything after them must be zero.
        int end = 4 + (args[3] - args[2] + 1) * 3;
        // The declared size must be 70 even when a row uses fewer bytes, so Frame always writes
        // 70.
        return size == 70 && args[0] == 0xFF && args[1] < m.Rows && args[2] <= args[3] && args[3] < m.Cols
            && end <= 80 && ZeroFrom(end);
    }
    return cls == 3 && cmd == 0x0A && size == 2 && args[0] == 5 && args[1] == 0 && ZeroFrom(2);
}

public static byte[][] Frame(Model md, byte tid, byte[] m)
{
    var list = new List<byte[]>();
    // One packet per row, each covering columns 0 through Cols-1. The 03 0A packet goes last, so
    // the keyboard shows the whole frame at once.
    for (int r = 0; r < md.Rows; r++)
    {
        var args = new byte[4 + md.Cols * 3];
        args[0] = 0xFF;
        args[1] = (byte)r;
        args[2] = 0;
        args[3] = (byte)(md.Cols - 1);
        Array.Copy(m, r * md.Cols * 3, args, 4, md.Cols * 3);
        list.Add(RazerKb.Packet(tid, 3, 0x0B, 70, args));
    }
    list.Add(RazerKb.Packet(tid, 3, 0x0A, 2, new byte[] { 5, 0 }));
    return list.ToArray();
}

public static byte[] Matrix(Model md, byte[] rgb, (int, int)[] leds)
{
    int n = md.Rows * md.Cols;
    var m = new byte[n * 3];
    Array.Copy(rgb, m, Math.Min(m.Length, rgb.Length));
    // Zero every source cell that is moved away and that no pair writes into. This runs before the
    // copies, so a cell that is both a source and a destination keeps its moved colour.
    foreach (var (src, _) in leds)
        if ((src + 1) * 3 <= m.Length && !leds.Any(x => x.Item2 == src))
            m[src * 3] = m[src * 3 + 1] = m[src * 3 + 2] = 0;
    // Colours are read from the original rgb rather than from m, so chained moves do not cascade.
    // With 6 x 22, m is 132 * 3 = 396 bytes, and the pair (10, 11) copies rgb[30..33] into
    // m[33..36].
    foreach (var (src, dst) in leds)
        if (dst >= 0 && dst < n && (src + 1) * 3 <= rgb.Length)
            Array.Copy(rgb, src * 3, m, dst * 3, 3);
    return m;
}

static readonly byte[] KbTids = { 0x3F, 0xFF };
static readonly byte[] LapTids = { 0x3F, 0xFF };
static readonly byte[] LapTids1F = { 0x1F, 0x3F, 0xFF };
public static readonly RazerLegacy.Model[] Models =
{
    new(0x0203, "razer-legacy-0203", "雷蛇 黑寡妇蜘蛛幻彩版 · 测试", 6, 22, "tuner_razer_legacy_0203_map.json", KbTids),
    new(0x0209, "razer-legacy-0209", "雷蛇 黑寡妇蜘蛛幻彩竞技版 · 测试", 6, 22, "tuner_razer_blackwidow_chroma_te_map.json", KbTids),
    new(0x0211, "razer-legacy-0211", "雷蛇 黑寡妇蜘蛛幻彩 守望先锋版 · 实验", 6, 22, "tuner_razer_legacy_0203_map.json", KbTids),
    new(0x0216, "razer-legacy-0216", "雷蛇 黑寡妇蜘蛛 X 幻彩版 · 测试", 6, 22, "tuner_razer_blackwidow_x_chroma_map.json", KbTids),
    new(0x021A, "razer-legacy-021a", "雷蛇 黑寡妇蜘蛛 X 幻彩竞技版 · 测试", 6, 22, "tuner_razer_legacy_021a_map.json", KbTids),
    new(0x0221, "razer-legacy-0221", "雷蛇 黑寡妇蜘蛛幻彩 V2 · 测试", 6, 22, "tuner_razer_legacy_0221_map.json", KbTids),
    new(0x0276, "razer-blade-0276", "雷蛇 灵刃 15 (2021 末 精英版) · 测试", 6, 16, "tuner_razer_blade_15_2021_advanced_map.json", LapTids, Laptop:true),
    new(0x026D, "razer-blade-026d", "雷蛇 灵刃 15 (2021 精英版) · 实验", 6, 16, "tuner_razer_blade_15_2021_advanced_map.json", LapTids, Laptop:true),
    new(0x0253, "razer-blade-0253", "雷蛇 灵刃 15 (2020 精英版) · 实验", 6, 16, "tuner_razer_blade_15_2021_advanced_map.json", LapTids, Laptop:true),
    new(0x0268, "razer-blade-0268", "雷蛇 灵刃 15 (2020 末) · 实验", 6, 16, "tuner_razer_blade_15_2021_advanced_map.json", LapTids, Laptop:true),
    new(0x023A, "razer-blade-023a", "雷蛇 灵刃 15 (2019 精英版) · 实验", 6, 16, "tuner_razer_blade_15_2021_advanced_map.json", LapTids, Laptop:true),
    new(0x0245, "razer-blade-0245", "雷蛇 灵刃 15 (2019 水银版) · 实验", 6, 16, "tuner_razer_blade_15_2021_advanced_map.json", LapTids, Laptop:true),
    new(0x024D, "razer-blade-024d", "雷蛇 灵刃 15 (2019 Studio) · 实验", 6, 16, "tuner_razer_blade_15_2021_advanced_map.json", LapTids, Laptop:true),
    new(0x0233, "razer-blade-0233", "雷蛇 灵刃 15 (2018 精英版) · 实验", 6, 16, "tuner_razer_blade_15_2021_advanced_map.json", LapTids, Laptop:true),
    new(0x0240, "razer-blade-0240", "雷蛇 灵刃 15 (2018 水银版) · 实验", 6, 16, "tuner_razer_blade_15_2021_advanced_map.json", LapTids, Laptop:true),
    new(0x028A, "razer-blade-028a", "雷蛇 灵刃 15 (2022) · 测试", 6, 16, "tuner_razer_blade_15_2022_map.json", LapTids1F, Laptop:true),
    new(0x0270, "razer-blade-0270", "雷蛇 灵刃 14 (2021) · 测试", 6, 16, "tuner_razer_laptop_common_map.json", LapTids, Laptop:true),
    new(0x028C, "razer-blade-028c", "雷蛇 灵刃 14 (2022) · 测试", 6, 16, "tuner_razer_laptop_with_spacebar_map.json", LapTids1F, Laptop:true),
    new(0x029D, "razer-blade-029d", "雷蛇 灵刃 14 (2023) · 测试", 6, 16, "tuner_razer_laptop_with_spacebar_map.json", LapTids1F, Laptop:true),
    new(0x026A, "razer-blade-026a", "雷蛇 Book 13 (2020) · 测试", 6, 16, "tuner_razer_laptop_common_map.json", LapTids, Laptop:true),
    new(0x0279, "razer-blade-0279", "雷蛇 灵刃 Pro 17 (2021) · 测试", 6, 16, "tuner_razer_blade_17_pro_2021_map.json", LapTids, Laptop:true),
    new(0x0256, "razer-blade-0256", "雷蛇 灵刃 Pro 17 (2020) · 实验", 6, 16, "tuner_razer_blade_17_pro_2021_map.json", LapTids, Laptop:true),
    new(0x024C, "razer-blade-024c", "雷蛇 灵刃 Pro (2019 末) · 实验", 6, 16, "tuner_razer_blade_17_pro_2021_map.json", LapTids, Laptop:true),
    new(0x0234, "razer-blade-0234", "雷蛇 灵刃 Pro (2019) · 实验", 6, 16, "tuner_razer_blade_17_pro_2021_map.json", LapTids, Laptop:true),
    new(0x0225, "razer-blade-0225", "雷蛇 灵刃 Pro (2017) · 测试", 6, 25, "tuner_razer_blade_pro_2017_map.json", LapTids, Laptop:true),
    new(0x022F, "razer-blade-022f", "雷蛇 灵刃 Pro (2017 FHD) · 实验", 6, 25, "tuner_razer_blade_pro_2017_map.json", LapTids, Laptop:true),
    new(0x0210, "razer-blade-0210", "雷蛇 灵刃 Pro (2016) · 实验", 6, 25, "tuner_razer_blade_pro_2017_map.json", LapTids, Laptop:true),
    new(0x0205, "razer-blade-0205", "雷蛇 灵刃潜行版 (2016) · 测试", 6, 16, "tuner_razer_blade_stealth_2016_map.json", LapTids, Laptop:true),
    new(0x0220, "razer-blade-0220", "雷蛇 灵刃潜行版 (2016 末) · 实验", 6, 16, "tuner_razer_blade_stealth_2016_map.json", LapTids, Laptop:true),
    new(0x022D, "razer-blade-022d", "雷蛇 灵刃潜行版 (2017) · 实验", 6, 16, "tuner_razer_blade_stealth_2016_map.json", LapTids, Laptop:true),
    new(0x0232, "razer-blade-0232", "雷蛇 灵刃潜行版 (2017 末) · 实验", 6, 16, "tuner_razer_blade_stealth_2016_map.json", LapTids, Laptop:true),
    new(0x0239, "razer-blade-0239", "雷蛇 灵刃潜行版 (2019) · 实验", 6, 16, "tuner_razer_blade_stealth_2016_map.json", LapTids, Laptop:true),
    new(0x020F, "razer-blade-020f", "雷蛇 灵刃 (2016) · 实验", 6, 16, "tuner_razer_laptop_common_map.json", LapTids, Laptop:true),
    new(0x0224, "razer-blade-0224", "雷蛇 灵刃 (2016 末) · 实验", 6, 16, "tuner_razer_laptop_common_map.json", LapTids, Laptop:true),
};
/// <summary>
/// A model whose key map loads with no keys is left out of Boards.
/// </summary>
public static readonly Board[] Boards = Models.Select(m =>
{
    var map = CMK87.Load(m.Map);
    var (rows, cols) = (m.Rows, m.Cols);
    return new Board { Id = m.Id, Title = m.Title, P = $"lights.{m.Id}.", DeviceTag = $"VID_1532&PID_{m.Pid:X4}",
        Keys = map.Item1, Leds = rows * cols,
        MakeLink = () => new RazerLegacyLink(m, RazerKb.LoadLeds(m.Map), map.Item1),
        Present = () => Find(m) != null };
}).Where(b => b.Keys.Length > 0).ToArray();

public sealed record Model(int Pid, string Id, string Title, int Rows, int Cols,
    string Map, byte[] Tids, bool Laptop = false);
}

sealed class RazerLegacyLink : IFrameLink
{
    readonly RazerLegacy.Model model;
    readonly (int, int)[] leds;
    readonly string tag;
    F87V1.Dev dev;
    byte tid;
    byte[] prev;
    bool logged;
    bool chroma;
    readonly RazerSdkRoute route;
    DateTime lastTry = DateTime.MinValue;
    DateTime lastSend = DateTime.MinValue;
    readonly object io = new();

    public RazerLegacyLink(RazerLegacy.Model m, (int, int)[] leds, KeySlot[] keys = null)
    {
        model = m;
        tag = m.Id;
        this.leds = leds ?? Array.Empty<(int, int)>();
        tid = m.Tids[0];
        route = new RazerSdkRoute(tag, keys, () => RazerLegacy.Find(m) != null, keys != null);
    }

    public bool Connected => dev != null || route.OnSdk;
    public int FrameMs => 33;
    public string OfflineNote => model.Laptop
        ? "没连上灵刃内置键盘的灯光接口（先退出 Razer Synapse）"
        : "只支持插线；先退出 Razer Synapse";

    void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch { }
    }

    void Set(byte[] p)
    {
        if (!RazerLegacy.Allowed(p, model)) throw new Exception("白名单拦下一包,不发");
        // Report id 0 is placed in front, giving the 91 bytes that Find required.
        var buf = new byte[91];
        Array.Copy(p, 0, buf, 1, 90);
        dev.Set(buf);
        Delay.Ms(0.6);
    }

    byte[] Ask(byte[] p)
    {
        try
        {
            Set(p);
            // Polls at most 10 times, 1 ms first and then 5 ms each, which is about 46 ms in
            // total. Only a reply with the same class and command, and a status other than 0 or 1,
            // is accepted.
            for (int i = 0; i < 10; i++)
            {
                Thread.Sleep(i == 0 ? 1 : 5);
                var r = dev.Get(0).Skip(1).Take(90).ToArray();
                if (r.Length >= 90 && r[6] == p[6] && r[7] == p[7] && r[0] != 0 && r[0] != 1) return r;
            }
        }
        catch (Exception e) { Log("查询失败:" + e.Message); }
        return null;
    }

    void Drop()
    {
        try { dev?.Dispose(); } catch { }
        dev = null;
        // Clearing prev makes the first frame after a reconnect go out in full.
        prev = null;
    }

    bool EnsureOpen()
    {
        if (dev != null) return true;
        // Open attempts are spaced at least 3 seconds apart.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 3) return false;
        lastTry = DateTime.UtcNow;
        var d = RazerLegacy.Find(model);
        try { dev = d == null ? null : new F87V1.Dev(d, tag, null); }
        catch { dev = null; }
        if (dev == null)
        {
            // A failure is logged once per streak, and the flag is reset when a handshake
            // succeeds.
            if (!logged)
            {
                logged = true;
                Log("找不到 / 打不开灯光接口(interface 2,91 字节 Feature;先退出 Razer Synapse)");
            }
            return false;
        }
        // No colour is sent until one transaction id gets a reply with status 2 that echoes the
        // same id.
        foreach (var t in model.Tids)
        {
            var r = Ask(RazerKb.Packet(t, 0, 0x82, 22, Array.Empty<byte>()));
            if (r != null && r[0] == 2 && r[1] == t && r[6] == 0 && r[7] == 0x82)
            {
                tid = t;
                logged = false;
                prev = null;
                Log($"灯光接口已连上(1532:{model.Pid:X4},tid {t:X2},老协议 03 0B + 03 0A NOSTORE);停止时不写回");
                return true;
            }
        }
        Log("00 82 序列号没有对上的回包(tid " + string.Join("/", model.Tids.Select(x => x.ToString("X2"))) + "),一包颜色都不发");
        Drop();
        // After a failed handshake the next attempt waits 27 + 3 = 30 seconds.
        lastTry = DateTime.UtcNow.AddSeconds(27);
        return false;
    }

    public bool Send(byte[] rgb)
    {
        if (route.Pick(false, out bool changed) == RazerSdkRoute.Via.Sdk)
        {
            // While the route is on the SDK, the HID handle is closed so it does not compete for
            // the device.
            lock (io) Drop();
            if (chroma)
            {
                chroma = false;
                RazerChroma.Linked(tag, false);
            }
            return route.Send(rgb);
        }
        lock (io)
        {
            if (changed)
            {
                Drop();
                // After a route change, reconnect at once instead of waiting for the 3-second
                // spacing.
                lastTry = DateTime.MinValue;
                Log("Synapse / Chroma 有变化:断开重连,重新进 custom 模式");
            }
            // While the route is settling, a gap of at least 1 second forces the next frame to be
            // resent in full.
            if (route.Settling && (DateTime.UtcNow - lastSend).TotalSeconds >= 1) prev = null;
            if (!EnsureOpen()) return false;
            var m = RazerLegacy.Matrix(model, rgb, leds);
            // An identical frame is skipped, but it is still resent every 2 seconds as a
            // keep-alive.
            if (prev != null && m.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSend).TotalSeconds < 2) return true;
            try
            {
                if (!chroma)
                {
                    chroma = true;
                    RazerChroma.Linked(tag, true);
                }
                foreach (var p in RazerLegacy.Frame(model, tid, m)) Set(p);
                prev = m;
                lastSend = DateTime.UtcNow;
                return true;
            }
            catch (Exception e)
            {
                Log("发送失败:" + e.Message);
                Drop();
                return false;
            }
        }
    }

    public void Release()
    {
        lock (io)
        {
            // This runs under the same lock as Send, so a frame cannot be half written while the
            // link is released.
            Drop();
            route.Release();
            if (chroma)
            {
                chroma = false;
                RazerChroma.Linked(tag, false);
            }
        }
    }
}
