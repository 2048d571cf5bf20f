/*
 * Finds a connected keyboard on its vendor data interface and confirms its firmware model number
 * before anything drives it. Candidates lists devices under two VID/PID pairs and keeps those
 * whose report descriptor has usage FFFF/2 and a feature report of at least 65 bytes. Probe opens
 * each one, sends a read query through Query, decodes the reply with DidOf and caches the result
 * per device path. Find returns the first device whose number equals Did. VK99V2 also uses Query,
 * DidOf and the Io lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

/// <summary>
/// 腹灵 Air108 B 版的单键灯。瓦尔基里几把用同一套 HID 收发,共用这里的 Query / DidOf。
///
/// 校验和 = 255 - (前 7 字节求和 & 255)。
/// </summary>
internal static class Air108
{
    public const int Vid = 0x38A9, Pid = 0x17;
    public const int MacVid = 0x05AC, MacPid = 0x024F;
    public const int Did = 0x1010;    // 固件型号 4112 是 Air108 B 版
    public const string Tag = "fl-air108";

    /// <summary>
    /// Adds the first n bytes and returns 255 minus the low byte of the sum. For example, 0x8F
    /// followed by six zero bytes sums to 143, so the result is 112 (0x70).
    /// </summary>
    public static byte Ck(byte[] p, int n)
    {
        int s = 0;
        for (int i = 0; i < n; i++) s += p[i];
        return (byte)(255 - (s & 0xff));
    }

    public static void Log(string s)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Tag}] {s}\n");
        }
        catch { }
    }

    // 数据口:带 FFFF/2 用法,特性报告至少 65 字节。
    private static bool Fit(HidDevice d)
    {
        try
        {
            return d.GetMaxFeatureReportLength() >= 65
                && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFFFF0002u));
        }
        catch { return false; }
    }

    private static IEnumerable<HidDevice> Candidates()
    {
        IEnumerable<HidDevice> Of(int v, int p)
        {
            try { return DeviceList.Local.GetHidDevices(vendorID: v, productID: p).ToArray(); }
            catch { return Array.Empty<HidDevice>(); }
        }

        return Of(Vid, Pid).Concat(Of(MacVid, MacPid)).Where(Fit);
    }

    /// <summary>向口子问型号号。回包里命令字节可能在第 1 或第 2 位。</summary>
    public static byte[] Query(HidStream s, int featLen, byte cmd)
    {
        // Query 只许读
        if (cmd != 0x8F && cmd != 0x87) throw new InvalidOperationException("Air108 只许读 8F / 87");
        // The buffer starts zeroed, so byte 0 stays 0. The command goes in byte 1, and byte 8
        // holds the checksum of bytes 1..7.
        var b = new byte[featLen];
        b[1] = cmd;
        b[8] = Ck(b.AsSpan(1, 7).ToArray(), 7);
        // Makes at most five write/read rounds. Exceptions are swallowed and the loop pauses 35 ms
        // between tries. If no round succeeds, it returns null.
        for (int i = 0; i < 5; i++)
        {
            try
            {
                s.SetFeature(b);
                Thread.Sleep(30);
                var back = new byte[featLen];
                s.GetFeature(back);
                // The reply is accepted when the command is echoed at offset 1 or offset 2. The 64
                // bytes copied start at that echo, so the result's byte 0 is always cmd. With a
                // 65-byte report, only offset 1 fits.
                for (int off = 1; off <= 2; off++)
                    if (back[off] == cmd && back.Length >= off + 64) return back.AsSpan(off, 64).ToArray();
            }
            catch { }
            Thread.Sleep(35);
        }
        return null;
    }

    /// <summary>回包第 1、2 字节(低位在前)是固件型号号。Air108 B 是 4112。</summary>
    public static int DidOf(byte[] r) => r[1] | (r[2] << 8);

    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] D) Map = UnitMap.Load("fl_air108b_map.json");

    public static readonly object Io = new();   // 各型号的 Probe 共用这一把锁,读写不交错

    // 结果按路径缓存;没回包的也记着,10 秒后再试。
    private static readonly Dictionary<string, (int? Did, DateTime At)> seen = new();
    /// <summary>
    /// Holds the paths already logged once. A device that gives no reply is logged only on its
    /// first probe, while a successful read is logged every time.
    /// </summary>
    private static readonly HashSet<string> logged = new();

    public static readonly RyGen2Target Target = new(
        "fl-air108", new HashSet<int> { 4112 }, Find,
        "要插线,用前先完全退出腹灵驱动");

    public static Board Board = new()
    {
        Id = "fl-air108", Title = "Air108", P = "lights.fl-air108.",
        DeviceTag = "VID_38A9&PID_0017",
        Keys = Map.Keys, Leds = 126, MakeLink = () => new Air108Link(null), Present = Present,
    };

    private static int? Probe(HidDevice d)
    {
        lock (Io)
        {
        // A known model number is cached for the life of the process. A missing reply is reused
        // for 10 seconds and then queried again.
        if (seen.TryGetValue(d.DevicePath, out var c) && (c.Did != null || (DateTime.UtcNow - c.At).TotalSeconds < 10))
            return c.Did;
        int? did = null;
        try
        {
            // Uses at least 65 bytes even if the device reports a shorter feature length.
            int len = Math.Max(65, d.GetMaxFeatureReportLength());
            using var s = d.Open();
            var r = Query(s, len, 0x8F);
            if (r != null) did = DidOf(r);
        }
        catch { }
        seen[d.DevicePath] = (did, DateTime.UtcNow);
        if (logged.Add(d.DevicePath) || did != null)
            Log($"{d.VendorID:X4}:{d.ProductID:X4} FFFF/2 读 8F:" + (did.HasValue ? $"型号号 {did}" + (did == Did ? "(Air108 B 版)" : "(不是 Air108 B 版,不接)") : "没回包"));
        return did;
        }
    }

    /// <summary>接进来的 Air108 B 版;没有时返回 null。</summary>
    public static HidDevice Find()
    {
        // Probes the candidates in enumeration order. Devices with the wrong number are cached
        // too, so later calls skip re-querying them.
        foreach (var d in Candidates()) if (Probe(d) == Did) return d;
        return null;
    }

    /// <summary>
    /// Reports false instead of throwing if enumeration or probing fails.
    /// </summary>
    public static bool Present()
    {
        try { return Find() != null; }
        catch { return false; }
    }
}
