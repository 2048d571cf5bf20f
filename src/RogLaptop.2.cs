/*
 * Drives per-key RGB on VID 0x0B05 laptop keyboards through 64-byte feature reports with ID 0x5D.
 * Find picks the lighting interface by usage and report ID. ProbeOf asks the backlight type once
 * per path, falls back to a board-name list when there is no echo, and stores the reason a machine
 * is unusable in Issue for Hint. ToHw maps 128 slots onto a 534-byte hardware buffer using tables
 * built by the static constructor. Packets splits that buffer into key and bar reports, and
 * Allowed accepts only those shapes plus Probe and Enter.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using F87V1;
using HidSharp;

namespace DeviceBattery;


// 只放行白名单里的 Feature 包。
internal static class RogLaptop
{
    public const int Vid = 0x0B05;
    public static readonly int[] Pids = { 0x19B6, 0x1866 };
    public const uint Usage = 0xFF310079;
    public const byte Rid = 0x5D;
    public const int Len = 64;
    public const int KeyLeds = 167; // 整块键盘
    public const int PerPacket = 16;
    public const int BarFirst = 167; // 灯条的灯
    public const int BarLeds = 11;

    public const string Id = "rog-laptop";
    public const string Title = "ROG 笔记本键盘 · 测试(逐键 RGB 机型)";
    public const string HintBase = "先在 Armoury Crate 里关掉 Aura Sync / 灯光效果，或退出 Armoury Crate(它会在睡眠唤醒、插拔电源时改回灯效)；装了 G-Helper 的话关掉它的灯光模式";
    public const string UnsupportedText = "这台是 4 区 / 单色键盘灯，Peldera 只支持逐键 RGB 的机型";

    /// <summary>
    /// ProbeOf sets this to the probe note for a non-per-key machine and clears it to null for a
    /// per-key one.
    /// </summary>
    public static volatile string Issue; // 当前这台不行的原因，给「哪儿不行」菜单用

    public static string Hint => HintBase + (Issue is not null ? "。现在：" + Issue : "");

    /// <summary>
    /// Accepts only 64-byte ID 0x5D reports equal to Probe or Enter, or starting with the key or
    /// bar header and zero after their colours. Example: a key packet at LED 160 must carry n=7, so
    /// bytes 30 to 63 must be zero; bar colours end at byte 42.
    /// </summary>
    public static bool Allowed(byte[] p)
    {
        if (p == null || p.Length != Len || p[0] != Rid) return false;
        if (p.AsSpan().SequenceEqual(Probe) || p.AsSpan().SequenceEqual(Enter)) return true;
        int data;
        if (p.AsSpan(0, KeyHead.Length).SequenceEqual(KeyHead))
        {
            var led = p[6];
            var n = p[7];
            // The start LED must be a multiple of 16 below 167, so a packet starting at 8 fails
            // even with a valid count.
            if (led % PerPacket != 0 || led >= KeyLeds || n != Math.Min(PerPacket, KeyLeds - led) ||
                p[8] != 0) return false;
            data = 9 + n * 3;
        }
        else if (p.AsSpan(0, BarHead.Length).SequenceEqual(BarHead))
        {
            data = 9 + BarLeds * 3;
        }
        else return false;

        for (var i = data; i < Len; i++)
            if (p[i] != 0) return false;
        return true;
    }

    // hw 是 534 字节(键盘 501 + 灯条 33)；bar 为 false 时不发灯条包。
    public static System.Collections.Generic.List<byte[]> Packets(byte[] hw, bool bar)
    {
        // Key LEDs go out in 11 packets starting at 0, 16 … 160, each with 16 colours except the
        // last with 7; the optional bar packet makes 12.
        var list = new System.Collections.Generic.List<byte[]>(12);
        for (var led = 0; led < KeyLeds; led += PerPacket)
        {
            var n = Math.Min(PerPacket, KeyLeds - led);
            var p = Pk(KeyHead);
            p[6] = (byte)led;
            p[7] = (byte)n;
            p[8] = 0;
            Array.Copy(hw, led * 3, p, 9, n * 3);
            list.Add(p);
        }

        if (bar)
        {
            var p = Pk(BarHead);
            Array.Copy(hw, BarFirst * 3, p, 9, BarLeds * 3);
            list.Add(p);
        }

        return list;
    }

    static readonly string[] PerKeyBoards =
        { "G713RW", "G713RM", "G713RS", "G513RW", "G513RM", "G513RS", "G533Z", "G733Z", "G733Q", "G733P" };

    public static readonly byte[] Probe = Pk(0x5D, 0x05, 0x20, 0x31, 0x00, 0x20);
    public static readonly byte[] Enter = Pk(0x5D, 0xBC, 0x00);
    static readonly byte[] KeyHead = { 0x5D, 0xBC, 0x00, 0x01, 0x01, 0x01 };
    static readonly byte[] BarHead = { 0x5D, 0xBC, 0x00, 0x01, 0x04, 0x00, 0x00, 0x00, 0x00 };

    public static readonly (KeySlot[] Keys, int Leds, (int Led, int Slot)[] HwExtra) Map = UnitMap.Load("rog_g713_map.json");

    // 单元 -> 灯号，没有灯的单元为 -1。
    public static readonly int[] LedOf;
    public static readonly (int Led, int Slot)[] HwExtra;
    public static readonly (int T, int S)[] Bar;

    static readonly ConcurrentDictionary<string, ProbeResult> probed = new();

    public static readonly Board Board = new()
    {
        Id = Id, Title = Title, P = "lights.rog-laptop.",
        DeviceTag = "VID_0B05&PID_1",
        Pids = Pids,
        Keys = Map.Keys, Leds = Map.Leds,
        MakeLink = () => new RogLaptopLink(),
        Present = Present
    };

    /// <summary>
    /// Every table starts empty, so a missing or malformed resource leaves ToHw writing nothing.
    /// Keys with a slot outside 0..127 or an LED outside 0..166 are dropped. Extra pairs are kept
    /// only when the LED is in the given range, and the bar range 167..177 covers the 11 bar LEDs.
    /// </summary>
    static RogLaptop()
    {
        LedOf = Array.Empty<int>();
        HwExtra = Array.Empty<(int, int)>();
        Bar = Array.Empty<(int, int)>();
        try
        {
            using var s = KeyMap.Resource("rog_g713_map.json");
            if (s == null) return;
            var root = JsonNode.Parse(s)!;

            (int Led, int Slot)[] Extra(string name, int lo, int hi) =>
                root[name]?.AsArray().Select(e => (e![0]!.GetValue<int>(), e[1]!.GetValue<int>()))
                    .Where(e => e.Item1 >= lo && e.Item1 < hi && e.Item2 >= 0 && e.Item2 < 128).ToArray()
                ?? Array.Empty<(int, int)>();

            var ledOf = Enumerable.Repeat(-1, 128).ToArray();
            foreach (var k in root["keys"]!.AsArray())
            {
                var slot = k!["slot"]!.GetValue<int>();
                var led = k["led"]?.GetValue<int>() ?? -1;
                if (slot >= 0 && slot < 128 && led >= 0 && led < KeyLeds) ledOf[slot] = led;
            }

            LedOf = ledOf;
            HwExtra = Extra("hwExtra", 0, KeyLeds);
            Bar = Extra("bar", 167, 178);
        }
        catch
        {
        }
    }

    static byte[] Pk(params byte[] head)
    {
        var p = new byte[Len];
        head.CopyTo(p, 0);
        return p;
    }

    /// <summary>
    /// Produces 501 key bytes then 33 bar bytes. Slots past the end of rgb are skipped, and HwExtra
    /// runs after the main map, so it overwrites a shared LED. Bar bytes stay zero when bar is
    /// false. Example: LedOf[s]=21 copies slot s to hw[63..65].
    /// </summary>
    public static byte[] ToHw(byte[] rgb, bool bar)
    {
        var hw = new byte[KeyLeds * 3 + BarLeds * 3];
        void Cp(int slot, int led)
        {
            if ((slot + 1) * 3 <= rgb.Length) Array.Copy(rgb, slot * 3, hw, led * 3, 3);
        }

        for (var s = 0; s < LedOf.Length; s++)
            if (LedOf[s] >= 0) Cp(s, LedOf[s]);
        foreach (var (t, s) in HwExtra) Cp(s, t);
        if (bar)
            foreach (var (t, s) in Bar) Cp(s, t);
        return hw;
    }

    static void Log(string s)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Peldera");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "lights.log"),
                $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Id}] {s}\n");
        }
        catch
        {
        }
    }

    public static void LogLine(string s) => Log(s);

    // 必须选到正确的 HID interface，不能靠 PID 随手取 DevicePaths[0]
    static bool IsLightIface(HidDevice d)
    {
        if (d.GetMaxFeatureReportLength() < Len) return false;
        var rd = d.GetReportDescriptor();
        return rd.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(Usage)) &&
               rd.FeatureReports.Any(r => r.ReportID == Rid);
    }

    public static HidDevice Find()
    {
        // PIDs are tried in listed order and the first matching interface wins; an exception on
        // one PID just moves to the next.
        foreach (var pid in Pids)
            try
            {
                var d = HidFind.Find(Vid, pid, null, null, null, IsLightIface);
                if (d != null) return d;
            }
            catch
            {
            }

        return null;
    }

    static string BoardName()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            // A missing BIOS key gives " / ", while an exception gives an empty string.
            return $"{k?.GetValue("BaseBoardProduct")} / {k?.GetValue("SystemProductName")}";
        }
        catch
        {
            return "";
        }
    }

    // 按接口路径缓存，只探测一次。
    public static ProbeResult ProbeOf(HidDevice d)
    {
        // Results, failures included, are cached per path for the process lifetime, so each path
        // is probed and logged once.
        if (probed.TryGetValue(d.DevicePath, out var r)) return r;
        r = DoProbe(d);
        probed[d.DevicePath] = r;
        Issue = r.PerKey ? null : r.Note;
        Log($"探测 0B05:{d.ProductID:X4}:{r.Note}");
        return r;
    }

    static ProbeResult DoProbe(HidDevice d)
    {
        string raw = null;
        try
        {
            if (!d.TryOpen(out var s))
                return new ProbeResult(false, "打不开键盘灯光接口（可能被别的程序独占），Peldera 没有发任何灯光指令");
            using (s)
            {
                if (!Allowed(Probe))
                    return new ProbeResult(false, "探测包没过白名单");
                // The probe fills the first 64 bytes of a buffer as long as the interface's
                // feature report, with zeros after.
                var buf = new byte[Math.Max(Len, d.GetMaxFeatureReportLength())];
                Array.Copy(Probe, buf, Len);
                s.SetFeature(buf);
                var rx = new byte[buf.Length];
                // Byte 0 selects the feature report that GetFeature reads.
                rx[0] = Rid;
                s.GetFeature(rx);
                raw = BitConverter.ToString(rx, 0, 20);
                // A valid reply echoes probe bytes 1 to 4. Type byte 3 is accepted; 0, 2 and 4 are
                // refused with a named reason, and any other value as unknown.
                if (rx[1] == 5 && rx[2] == 0x20 && rx[3] == 0x31 && rx[4] == 0)
                {
                    var type = rx[9];
                    var year = rx[10];
                    var layout = rx[12];
                    var zone = rx[13];
                    var info = $"类型 0x{type:X2} 年份 0x{year:X2} 布局 0x{layout:X2} 区域 0x{zone:X2}(回包 {raw})";
                    if (type == 3) return new ProbeResult(true, "逐键 RGB,可以用;" + info);
                    if (type is 0 or 2 or 4)
                        return new ProbeResult(false,
                            "这台是 4 区 / 单色键盘灯，Peldera 只支持逐键 RGB 的机型（" + (type == 2 ? "4 区" : "单色") + "）；" + info);
                    return new ProbeResult(false, $"没见过的背光类型 0x{type:X2}，先不支持；" + info);
                }
            }
        }
        catch (Exception e)
        {
            raw = "出错:" + e.Message;
        }

        // Reached on a missing echo or an exception. A board name containing a listed model,
        // ignoring case, then counts as per-key. Example: a name containing G713RW returns PerKey
        // true.
        var board = BoardName();
        var known = PerKeyBoards.FirstOrDefault(m => board.Contains(m, StringComparison.OrdinalIgnoreCase));
        if (known != null) return new ProbeResult(true, $"探测没回显({raw}),按主板名 {board} 当逐键机型({known})");
        return new ProbeResult(false, "键盘没回应背光类型查询（主板名 " + board + "），认不出是不是逐键 RGB，Peldera 没有发任何灯光指令；回包 " + raw);
    }

    // 找到灯光接口即算在位，顺带探测一次背光类型。
    public static bool Present()
    {
        var d = Find();
        if (d == null) return false;
        // Probe errors are swallowed; finding the interface alone counts as present, even when the
        // probe rules the machine out.
        try { ProbeOf(d); } catch { }
        return true;
    }

    /// <summary>
    /// Checks tables and packet builders without hardware, throwing on the first mismatch. Esc
    /// (code 41) must map to LED 21, which is offset 5 in the packet starting at 16, so its red
    /// byte sits at 9+5*3 of packet 1.
    /// </summary>
    public static string SelfTest()
    {
        if (Map.Keys.Length < 100 || LedOf.Count(l => l >= 0) != Map.Keys.Length) throw new Exception($"rog_g713_map.json 键数不对:{Map.Keys.Length} / {LedOf.Count(l => l >= 0)}");
        var taken = LedOf.Where(l => l >= 0).ToList();
        if (taken.Distinct().Count() != taken.Count) throw new Exception("灯号重复");
        var esc = Map.Keys.First(k => k.Code == 41).Slot;
        if (LedOf[esc] != 21) throw new Exception("Esc 不是 21 号灯");
        var rgb = new byte[128 * 3];
        rgb[esc * 3] = 255;
        var hw = ToHw(rgb, true);
        if (hw[21 * 3] != 255) throw new Exception("Esc 没换到 21 号灯");
        var pk = Packets(hw, true);
        if (pk.Count != 12 || (!pk.All(Allowed)) || pk[1][9 + 5 * 3] != 255) throw new Exception("组包不对");
        if (pk[10][6] != 160 || pk[10][7] != 7) throw new Exception("最后一包不是 160 起 7 颗");
        if (Packets(hw, false).Count != BarLeds) throw new Exception("关灯条还发灯条包");
        if (!Allowed(Probe) || !Allowed(Enter)) throw new Exception("探测 / 进直驱被拦");
        // Each has a different second or third byte, or a wrong report ID, and must be refused.
        byte[][] bad =
        {
            Pk(0x5D, 0xB5), Pk(0x5D, 0xBD, 1), Pk(0x5D, 0xB3), Pk(0x5D, 0xB4), Pk(0x5D, 0xBA, 0xC5, 0xC4, 3),
            Pk(0x5D, 0xBC, 1), Pk(0x5D, 0xB9), Pk(0x5A, 0xBC, 0)
        };
        foreach (var x in bad)
            if (Allowed(x)) throw new Exception("白名单放过了 " + BitConverter.ToString(x, 0, 4));
        var q = Pk(KeyHead);
        q[6] = 8;
        q[7] = PerPacket;
        if (Allowed(q)) throw new Exception("起始灯号不对齐也放过了");
        // A valid packet with one non-zero tail byte must fail the zero-padding check.
        var e = (byte[])pk[0].Clone();
        e[63] = 1;
        if (Allowed(e)) throw new Exception("包尾不是 0 也放过了");
        return $"rog-laptop 自检通过:{Map.Keys.Length} 键,hwExtra {HwExtra.Length},灯条 {Bar.Length}";
    }

    public sealed record ProbeResult(bool PerKey, string Note);
}
